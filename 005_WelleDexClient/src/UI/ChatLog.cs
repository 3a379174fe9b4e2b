using System.Text.RegularExpressions;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.DM;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>
/// Bottom-left feed, Hytale-style: channel tabs across the top, log below,
/// and the whole thing fades out when you stop looking at it.
/// </summary>
public partial class ChatLog : PanelContainer
{
    public enum Category
    {
        Chat = 0,
        Combat = 1,
        System = 2,
    }

    public ClientSession Session = null!;

    /// <summary>
    /// Holds every category so a tab switch can rebuild the log from it.
    /// </summary>
    private readonly List<(Category Cat, string BB)> _lines = [];
    private readonly List<Button> _tabs = [];
    private RichTextLabel _log = null!;
    private Category? _filter;
    /// <summary>
    /// Starts well in the past so the panel opens faded. Near startup, idle is about 0 - (-100) =
    /// 100 s, which is past the 8 s limit.
    /// </summary>
    private double _lastActivity = -100.0;
    private bool _hover;

    // Every message and feedback line, unfiltered, with the message itself
    // kept alongside its text and colour. Capped at 200 entries; the oldest
    // 50 are dropped when it overflows.
    public readonly List<(ChatMessage Msg, string Text, string Color)> Recent = [];

    /// <summary>Every word addressed to the player reaches the chat dropwindow too, whatever tab it was shown on.</summary>
    public event Action<string, string>? FeedbackAdded;

    public override void _Ready()
    {
        // Pinned to the bottom edge: 16 to 424 gives a width of 408, and -300 to -56 gives a
        // height of 244 above the bottom.
        AnchorTop = 1f;
        AnchorBottom = 1f;
        OffsetLeft = 16;
        OffsetRight = 424;
        OffsetTop = -300;
        OffsetBottom = -56;
        Ui.Glass(this, Styles.Hud(radius: 8, pad: 10), 0.80f);
        // Clicks pass through to the world. Hover is therefore found by a rect test in _Process
        // rather than by mouse signals.
        MouseFilter = MouseFilterEnum.Ignore;

        var stack = Ui.VBox(4);
        stack.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(stack);

        var tabs = Ui.HBox(2);
        tabs.MouseFilter = MouseFilterEnum.Ignore;
        stack.AddChild(tabs);
        foreach (var (label, cat) in new (string, Category?)[]
        { ("All", null), ("Chat", Category.Chat), ("Combat", Category.Combat), ("System", Category.System) })
        {
            var b = Ui.Ghost(label);
            b.ToggleMode = true;
            b.ButtonPressed = cat == null;
            b.AddThemeFontSizeOverride("font_size", 12);
            b.AddThemeColorOverride("font_pressed_color", Palette.AccentBright);
            var captured = cat;
            b.Pressed += () => SetFilter(captured);
            tabs.AddChild(b);
            _tabs.Add(b);
        }

        stack.AddChild(new Divider { Color = Palette.LineStrong,
            Fade = Divider.FadeMode.End, CustomMinimumSize = new Vector2(0, 1) });

        _log = new RichTextLabel
        {
            BbcodeEnabled = true,
            ScrollFollowing = true,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _log.AddThemeFontSizeOverride("normal_font_size", 14);
        _log.AddThemeFontSizeOverride("bold_font_size", 14);
        _log.AddThemeConstantOverride("line_separation", 3);
        _log.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.6f));
        _log.AddThemeConstantOverride("outline_size", 3);
        stack.AddChild(_log);
    }

    private void SetFilter(Category? cat)
    {
        _filter = cat;
        for (int i = 0; i < _tabs.Count; i++)
            _tabs[i].SetPressedNoSignal(i == (cat == null ? 0 : (int)cat.Value + 1));
        _log.Clear();
        foreach (var (c, bb) in _lines)
            if (_filter == null || c == _filter) _log.AppendText(bb + "\n");
    }

    private void Append(Category cat, string bbcode)
    {
        _lines.Add((cat, bbcode));
        // Past 400 lines the oldest 100 are dropped. The label is rebuilt from the remaining 300,
        // since it still shows the dropped ones.
        if (_lines.Count > 400)
        {
            _lines.RemoveRange(0, 100);
            SetFilter(_filter);
        }
        else if (_filter == null || _filter == cat)
            _log.AppendText(bbcode + "\n");
        // Every line resets the idle clock, even one hidden by the current tab.
        _lastActivity = Time.GetTicksMsec() / 1000.0;
    }

    private void Remember(ChatMessage? m, string text, string color)
    {
        // Feedback entries carry a null message. Chat entries carry empty text and colour.
        Recent.Add((m!, text, color));
        // 201 entries shrink to 151.
        if (Recent.Count > 200)
            Recent.RemoveRange(0, 50);
    }

    public void Add(ChatMessage m)
    {
        Remember(m, "", "");

        var color = m.Channel switch
        {
            ChatChannel.Shout => Palette.ChatShout,
            ChatChannel.Whisper => Palette.ChatWhisper,
            ChatChannel.Server => Palette.ChatServer,
            ChatChannel.Party => Palette.ChatParty,
            ChatChannel.Dm => Palette.ChatDm,
            ChatChannel.Tell => Palette.ChatTell,
            _ => Palette.ChatTalk,
        };
        var tag = m.Channel switch
        {
            ChatChannel.Dm => Tag("DM", Palette.ChatDm),
            ChatChannel.Party => Tag("Party", Palette.ChatParty),
            ChatChannel.Shout => Tag("Shout", Palette.ChatShout),
            ChatChannel.Whisper => Tag("Whisper", Palette.ChatWhisper),
            ChatChannel.Tell => Tag("Tell", Palette.ChatTell),
            _ => "",
        };
        // The name is escaped so a bracket in it can't open a BBCode tag.
        var who = m.SpeakerName.Length > 0
            ? $"[b][color={Palette.Hex(Palette.AccentBright)}]{Escape(NwnText.Strip(m.SpeakerName))}[/color][/b]: "
            : "";

        // No sender and it reads like the game's own play-by-play: own tab.
        // Any other nameless server line stays in system.
        if (m.Channel == ChatChannel.Server && m.SpeakerName.Length == 0
            && CombatLine.IsMatch(NwnText.Strip(m.Text)))
        {
            Append(Category.Combat, Combat(m.Text));
            return;
        }

        // Only nameless server lines count as system. Everything else, including named server
        // lines, goes to chat.
        var cat = m.Channel == ChatChannel.Server && m.SpeakerName.Length == 0
            ? Category.System : Category.Chat;
        Append(cat, tag + who + NwnText.ToBbcode(m.Text, Palette.Hex(color)));
    }

    /// <summary>
    /// [lb] prints a literal opening bracket, so the tag reads as [Name].
    /// </summary>
    private static string Tag(string name, Color c) => $"[color={Palette.Hex(c)}][lb]{name}][/color] ";

    public void Feedback(string text, string color = "#e8d080", Category category = Category.System)
    {
        Append(category, NwnText.ToBbcode(text, color));
        Remember(null, text, color);
        FeedbackAdded?.Invoke(text, color);
    }

    /// <summary>A "who killed whom" line: no colon before " killed ", none after it, and no closing punctuation.</summary>
    public static readonly Regex KillLine = new(@"^[^:]+ killed [^:]*[^:.!?]$", RegexOptions.Compiled);

    /// <summary>Play-by-play turns up on the server channel with no speaker.</summary>
    private static readonly Regex CombatLine = new(
        @"( attacks | damages |\*hit\*|\*miss\*|\*critical hit\*|\*parried\*|Saving Throw|Spell Resistance|Spell Immunity| casts | : Immune|\*success\*|\*failure\*|\*resisted\*)",
        RegexOptions.Compiled);

    /// <summary>
    /// Wider than the test in Add, which leaves kill lines in the system tab.
    /// </summary>
    public static bool IsCombatLine(string text) => CombatLine.IsMatch(text) || KillLine.IsMatch(text);

    /// <summary>Play-by-play is shown in the secondary text colour, with the outcome tokens coloured by what they mean.</summary>
    private static string Combat(string text)
    {
        string bb = NwnText.ToBbcode(text, null);
        bb = bb.Replace("*critical hit*", "[color=" + Palette.Hex(new Color("ff9a3c")) + "]*critical hit*[/color]")
               .Replace("*hit*", "[color=" + Palette.Hex(Palette.Success) + "]*hit*[/color]")
               .Replace("*miss*", "[color=" + Palette.Hex(Palette.TextMuted) + "]*miss*[/color]")
               .Replace("*success*", "[color=" + Palette.Hex(Palette.Success) + "]*success*[/color]")
               .Replace("*failure*", "[color=" + Palette.Hex(Palette.Danger) + "]*failure*[/color]")
               .Replace("*resisted*", "[color=" + Palette.Hex(Palette.Info) + "]*resisted*[/color]");
        return $"[color={Palette.Hex(Palette.TextSecondary)}]{bb}[/color]";
    }

    public override void _Process(double delta)
    {
        // Within 8 s of the last line the panel stays fully shown.
        double idle = Time.GetTicksMsec() / 1000.0 - _lastActivity;
        _hover = GetGlobalRect().HasPoint(GetGlobalMousePosition());
        bool show = _hover || ChatInput.Typing || idle < 8.0;
        float target = show ? 1f : 0.3f;
        // At 2.5 per second, fading from 1 to 0.3 takes 0.28 s. The log's own fade, from 1 to 0.75
        // at 2.0 per second, takes 0.125 s.
        float a = Mathf.MoveToward(SelfModulate.A, target, (float)delta * 2.5f);
        // Once settled, the modulate is left untouched rather than rewritten every frame.
        if (Mathf.Abs(a - SelfModulate.A) > 0.001f) { var m = SelfModulate; m.A = a; SelfModulate = m; }
        // The log is what reads over the world, so it stays mostly visible
        // while the frame around it fades — otherwise it is unreadable.
        _log.Modulate = _log.Modulate with { A = Mathf.MoveToward(_log.Modulate.A, show ? 1f : 0.75f, (float)delta * 2.0f) };
    }

    private static string Escape(string s) => s.Replace("[", "[lb]");
}
