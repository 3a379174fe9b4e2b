using Godot;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

// Classic's chat palette: a colour per channel, with the text the chat is set in.
public static class ClassicChatStyle
{
    // A 14px line plus the gap between lines: 16.25px a line.
    public const float Line = 16.25f;

    // The 14px size when high-resolution fonts are on.
    public static ClassicText Text(ClassicAssets assets) => ClassicText.For(assets, FontName, Size);
    public static Font Font(ClassicAssets assets) => Text(assets).Font;
    public static string FontName => ClassicText.DefaultTextFont;
    /// <summary>
    /// This is read on each call, so a settings change applies to the next Text call.
    /// </summary>
    public static int Size => Settings.Current.Interface.HighResolutionFont ? 14 : 11;
    public static float LinePitch => Settings.Current.Interface.HighResolutionFont ? 16 : 15;

    /// <summary>
    /// Channels run 0–255 and map to 0–1. Alpha stays at its default of 1.
    /// </summary>
    private static Color Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);

    public static readonly Color Talk = Rgb(240, 240, 240);
    public static readonly Color Shout = Rgb(255, 239, 80);
    public static readonly Color Whisper = Rgb(128, 128, 128);
    public static readonly Color Tell = Rgb(32, 255, 32);
    public static readonly Color Server = Rgb(176, 176, 176);
    public static readonly Color Message = Rgb(255, 255, 0);
    public static readonly Color Party = Rgb(255, 102, 1);
    public static readonly Color Dm = Rgb(16, 223, 255);
    public static readonly Color Prompt = Rgb(166, 166, 166);
    public static readonly Color Name = Rgb(143, 127, 255);
    public static readonly Color Combat = Rgb(255, 102, 1);
    public static readonly Color CombatSelf = Rgb(153, 255, 255);
    public static readonly Color CombatOther = Rgb(204, 153, 204);
    public static readonly Color Save = Rgb(102, 204, 255);
    public static readonly Color SkillCheck = Rgb(1, 102, 255);

    /// <summary>
    /// Talk and any channel not listed here share Talk's colour.
    /// </summary>
    public static Color Of(ChatChannel c) => c switch
    {
        ChatChannel.Shout => Shout, ChatChannel.Whisper => Whisper, ChatChannel.Tell => Tell,
        ChatChannel.Server => Message, ChatChannel.Party => Party, ChatChannel.Dm => Dm,
        _ => Talk
    };

    // Talk and messages carry no tag; the other channels name themselves.
    public static string Tag(ChatChannel c) => c switch
    {
        ChatChannel.Shout => "[Shout] ", ChatChannel.Whisper => "[Whisper] ", ChatChannel.Tell => "[Tell] ",
        ChatChannel.Party => "[Party] ", ChatChannel.Dm => "[DM] ",
        _ => ""
    };
}
