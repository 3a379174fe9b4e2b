using System;
using Godot;
using WelleDex.Net;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;

namespace WelleDex.Client.UI.DM;

/// <summary>Chat line at the bottom of the game view. A channel can be picked from the
/// small dropdown or typed as a prefix - /s, /w, /p, /dm.
/// The `chat` binding focuses the line.</summary>
public partial class ChatInput : HBoxContainer
{
    public ClientSession Session;
    LineEdit _line;
    OptionButton _channel;

    /// <summary>True while the player is composing chat — Game gates its hotkeys on this
    /// so typing a chat line doesn't also fire command bindings.</summary>
    public static bool Typing { get; set; }

    /// <summary>Raised when the line gains or loses focus, so a view embedded in another
    /// can yield its own keyboard bindings to whichever chat line has the cursor.</summary>
    public static event System.Action<bool, ChatChannel>? FocusChanged;

    /// <summary>
    /// Typing and FocusChanged are static, so every ChatInput shares them.
    /// </summary>
    public static void ReportFocus(bool focused, ChatChannel channel) => FocusChanged?.Invoke(focused, channel);

    static readonly (string Label, ChatChannel Channel)[] Channels =
    [
        ("Talk", ChatChannel.Talk),
        ("Shout", ChatChannel.Shout),
        ("Whisper", ChatChannel.Whisper),
        ("Party", ChatChannel.Party),
        ("DM", ChatChannel.Dm),
    ];

    public override void _Ready()
    {
        // Pinned to the bottom-left: 408 px wide (424 - 16) and 34 px tall (50 - 16), sitting 16
        // px above the bottom edge.
        AnchorTop = 1; AnchorBottom = 1;
        OffsetLeft = 16; OffsetRight = 424;
        OffsetTop = -50; OffsetBottom = -16;
        AddThemeConstantOverride("separation", 4);

        // Never takes keyboard focus itself, so the line is the only focus target here.
        _channel = new OptionButton { FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(92, 0) };
        foreach (var (label, _) in Channels) _channel.AddItem(label);
        AddChild(_channel);

        _line = new LineEdit
        {
            PlaceholderText = "Press Enter to chat",
            TooltipText = "Channels: /s shout · /w whisper · /p party · /dm Dungeon Master",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MaxLength = 1000,
        };
        _line.TextSubmitted += Submit;
        _line.FocusEntered += () =>
        {
            Typing = true;
            // Selected is -1 when no item is chosen. Clamping falls back to the first entry, Talk.
            ReportFocus(true, Channels[Math.Max(0, _channel.Selected)].Channel);
        };
        _line.FocusExited += () =>
        {
            Typing = false;
            ReportFocus(false, Channels[Math.Max(0, _channel.Selected)].Channel);
        };
        AddChild(_line);
    }

    public void SetChannel(ChatChannel channel)
    {
        var i = Array.FindIndex(Channels, c => c.Channel == channel);
        // A channel missing from the list leaves the dropdown unchanged.
        if (i >= 0) _channel.Select(i);
    }

    /// <summary>The `chat` binding focuses the line when it doesn't already have focus.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // Only input nothing else consumed arrives here. Marking the press handled keeps it from
        // reaching later handlers.
        if (!_line.HasFocus() && InputBindings.Pressed(e, "chat"))
        {
            _line.GrabFocus();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Input(InputEvent e)
    {
        // _Input runs before the focused LineEdit sees the key. Escape throws the draft away and
        // is consumed.
        if (_line.HasFocus() && e is InputEventKey { Pressed: true, PhysicalKeycode: Key.Escape })
        {
            _line.Text = "";
            _line.ReleaseFocus();
            GetViewport().SetInputAsHandled();
        }
    }

    void Submit(string text)
    {
        // Releasing focus raises FocusExited, which clears Typing. The text was already passed in.
        _line.Text = "";
        _line.ReleaseFocus();
        Send(text);
    }

    public void Send(string text)
    {
        var (channel, body) = Parse(text, Channels[Math.Max(0, _channel.Selected)].Channel);
        // Only a blank or whitespace-only line leaves the body empty.
        if (body.Length > 0)
            Session.Send(new ChatSendMessage { Channel = channel, Text = body }.Write(), reliable: true);
    }

    /// <summary>Recognises /s, /w, /p, /dm, /t and /tk. Public so the routing is unit-testable.</summary>
    public static (ChatChannel Channel, string Text) Parse(string text, ChatChannel channel)
    {
        // For example, " /W  hi there " becomes (Whisper, "hi there").
        text = text.Trim();
        (string Prefix, ChatChannel Channel)[] prefixes =
        [
            ("/dm ", ChatChannel.Dm),
            ("/s ", ChatChannel.Shout),
            ("/w ", ChatChannel.Whisper),
            ("/p ", ChatChannel.Party),
            ("/tk ", ChatChannel.Talk),
            ("/t ", ChatChannel.Talk),
        ];
        // Every prefix ends in a space, so none is a prefix of another and order doesn't matter. A
        // bare "/s" matches nothing and goes out as text on the given channel.
        foreach (var (prefix, c) in prefixes)
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return (c, text[prefix.Length..].Trim());
        return (channel, text);
    }
}
