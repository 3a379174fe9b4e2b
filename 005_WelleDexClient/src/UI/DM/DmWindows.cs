/*
 * Three DM windows built on UiTheme.Window. The examine panel asks the server about an object and
 * rebuilds itself from the "dm-examine" notification. A centered one-line prompt hands its trimmed
 * answer to a callback. A time and weather panel sends "dm-action" requests. Each window is made
 * through its static Create factory, which sets size, position and, where used, the session, while
 * the controls are built in _Ready, so Examine, Ask and the buttons need _Ready to have run first.
 */
using System;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;

namespace WelleDex.Client.UI.DM;

/// Examine window: an object's class/appearance, inventory, everything.
public partial class DmExamineWindow : UiTheme.Window
{
    public ClientSession Session;
    VBoxContainer _content;
    /// <summary>
    /// Id of the object last requested or last shown; it filters quiet updates and is re-examined
    /// after a Take.
    /// </summary>
    uint _target;

    public static DmExamineWindow Create(ClientSession session)
    {
        var w = Create<DmExamineWindow>("DM Examine", new Vector2(460, 520));
        w.Session = session;
        w.OffsetLeft = 40;
        w.OffsetTop = 120;
        return w;
    }

    public override void _Ready()
    {
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        Body.AddChild(scroll);
        _content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _content.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_content);
        // _content is created before subscribing because OnNotify adds rows to it.
        Session.NotifyReceived += OnNotify;
    }

    public void Examine(uint id)
    {
        _target = id;
        // Only sends the request; the window fills and shows itself when the matching notification
        // arrives in OnNotify.
        Session.Request("dm-examine", new { target = id });
    }

    void OnNotify(Net.NotifyMessage m)
    {
        if (m.Kind != "dm-examine") return;
        var x = JsonDocument.Parse(m.Json).RootElement;
        uint target = x.GetProperty("target").GetUInt32();
        // A quiet update is applied only while the window is visible and showing that same target:
        // quiet data for id 7 is dropped if the window is hidden or showing id 9. Non-quiet
        // replies always replace the view and make the window visible.
        if (x.GetProperty("quiet").GetBoolean() && (!Visible || target != _target)) return;
        _target = target;
        // QueueFree deletes the old rows at the end of the frame, so the new rows below are added
        // before the old ones disappear.
        foreach (Node child in _content.GetChildren()) child.QueueFree();
        TitleLabel.Text = x.GetProperty("name").GetString() + "  ·  " + x.GetProperty("kind").GetString();
        foreach (var l in x.GetProperty("lines").EnumerateArray())
        {
            var label = UiTheme.Label(l.GetString() ?? "");
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.CustomMinimumSize = new Vector2(400, 0);
            _content.AddChild(label);
        }
        var itemsJson = x.GetProperty("items");
        // The Inventory heading appears only when at least one item is listed.
        if (itemsJson.GetArrayLength() > 0)
        {
            _content.AddChild(UiTheme.Label("Inventory", 15, UiTheme.Title));
            foreach (var it in itemsJson.EnumerateArray())
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 6);
                var icons = it.GetProperty("icon").EnumerateArray().Select(i => i.GetString() ?? "").ToArray();
                // Without loaded content the row skips the icon but still shows the name and Take
                // button.
                if (Session.Content != null)
                    row.AddChild(UiTheme.Icon(Session.Content, icons, it.GetProperty("stack").GetInt32(), 28));
                var label = UiTheme.Label(it.GetProperty("name").GetString() ?? "");
                label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                row.AddChild(label);
                // Copied into a local so each Take handler keeps its own row's item id.
                uint itemId = it.GetProperty("id").GetUInt32();
                var take = new Button { Text = "Take", FocusMode = FocusModeEnum.None };
                take.Pressed += () =>
                {
                    Session.Request("dm-action", new { action = "take-item", item = itemId });
                    // Requests a fresh examine of the same target right after the take request, so
                    // the shown inventory can be rebuilt.
                    Examine(_target);
                };
                row.AddChild(take);
                _content.AddChild(row);
            }
        }
        Visible = true;
    }
}

/// Word prompt.
public partial class DmPrompt : UiTheme.Window
{
    LineEdit _line;
    Label _text;
    System.Action<string> _done;

    public static DmPrompt Create()
    {
        var w = Create<DmPrompt>("", new Vector2(340, 150));
        // Centre anchors with offsets of ±170 and ±75 centre the 340 by 150 window on screen.
        w.AnchorLeft = w.AnchorRight = 0.5f;
        w.AnchorTop = w.AnchorBottom = 0.5f;
        w.OffsetLeft = -170;
        w.OffsetRight = 170;
        w.OffsetTop = -75;
        w.OffsetBottom = 75;
        return w;
    }

    public override void _Ready()
    {
        _text = UiTheme.Label("", color: UiTheme.Muted);
        Body.AddChild(_text);
        var row = new HBoxContainer();
        Body.AddChild(row);
        _line = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _line.TextSubmitted += Submit;
        _line.FocusEntered += () => ChatInput.Typing = true;
        _line.FocusExited += () => ChatInput.Typing = false;
        row.AddChild(_line);
        var ok = new Button { Text = "OK", CustomMinimumSize = new Vector2(64, 0) };
        ok.Pressed += () => Submit(_line.Text);
        row.AddChild(ok);
    }

    /// <summary>
    /// Reuses the one window; calling Ask again before a submit replaces the callback, so only the
    /// latest caller receives the answer. Selecting the initial text lets typing overwrite it.
    /// </summary>
    public void Ask(string title, string text, string initial, System.Action<string> done)
    {
        TitleLabel.Text = title;
        _text.Text = text;
        _line.Text = initial;
        _done = done;
        Visible = true;
        _line.GrabFocus();
        _line.SelectAll();
    }

    void Submit(string value)
    {
        // The callback is cleared before it runs, so a second submit does nothing. Because Close
        // runs first, the callback may call Ask again to reopen the prompt.
        var cb = _done;
        _done = null;
        // Releasing focus fires FocusExited, which resets ChatInput.Typing.
        _line.ReleaseFocus();
        Close();
        cb?.Invoke(value.Trim());
    }
}

/// Hour + weather presets for the DM's current area.
public partial class DmTimeWindow : UiTheme.Window
{
    public ClientSession Session;
    SpinBox _hour;

    public static DmTimeWindow Create(ClientSession session)
    {
        var w = Create<DmTimeWindow>("Time & Weather", new Vector2(330, 200));
        w.Session = session;
        // Horizontally centred by offsets of ±165, and placed 70 units below the top anchor.
        w.AnchorLeft = w.AnchorRight = 0.5f;
        w.OffsetLeft = -165;
        w.OffsetRight = 165;
        w.OffsetTop = 70;
        return w;
    }

    public override void _Ready()
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        Body.AddChild(row);
        row.AddChild(UiTheme.Label("Hour", 15));
        _hour = new SpinBox { MinValue = 0, MaxValue = 23, Value = 12, CustomMinimumSize = new Vector2(90, 0) };
        row.AddChild(_hour);
        var set = new Button { Text = "Set time" };
        // Sends the spin box hour, limited to 0 through 23, with minute fixed at 0; choosing 14
        // sends value 14 and minute 0.
        set.Pressed += () => Session.Request("dm-action", new { action = "set-time", value = (int)_hour.Value, minute = 0 });
        row.AddChild(set);

        Body.AddChild(UiTheme.Label("Weather in this area", 15, UiTheme.Title));
        var wrow = new HBoxContainer();
        wrow.AddThemeConstantOverride("separation", 6);
        Body.AddChild(wrow);
        // 0 clear, 1 rain, 2 snow, -1 use the area's own setting.
        (string, int)[] modes = [("Clear", 0), ("Rain", 1), ("Snow", 2), ("Area default", -1)];
        foreach (var (name, value) in modes)
        {
            var b = new Button { Text = name, FocusMode = FocusModeEnum.None };
            // Each handler captures its own tuple value, so "Area default" sends -1.
            b.Pressed += () => Session.Request("dm-action", new { action = "set-weather", value });
            wrow.AddChild(b);
        }
    }
}
