/*
 * Shows a scrollable list of limbo creatures or players, built from a server notify reply. Open
 * records the list kind, shows the window and requests that kind. OnNotify, subscribed in _Ready,
 * rebuilds the rows only when a notify of the same kind arrives while the window is visible. Each
 * row button sends a dm-action request and then asks for the list again, so the reply redraws it.
 */
using System.Text.Json;
using Godot;
using WelleDex.Net;

namespace WelleDex.Client.UI.DM;

/// <summary>A DM list window: one row per creature in limbo or per player, each with its action buttons.</summary>
public partial class DmListWindow : UiTheme.Window
{
    public Gameplay.ClientSession Session = null!;

    /// <summary>
    /// Set by Open; it is both the request kind sent and the only notify kind OnNotify accepts.
    /// </summary>
    private string _kind = "";
    private VBoxContainer _rows = null!;

    public static DmListWindow Create(Gameplay.ClientSession session, string title)
    {
        DmListWindow w = Create<DmListWindow>(title, new Vector2(420, 360));
        w.Session = session;
        w.OffsetLeft = 40;
        w.OffsetTop = 120;
        return w;
    }

    public override void _Ready()
    {
        ScrollContainer scroll = new() { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        Body.AddChild(scroll);
        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(_rows);
        // Session must already be set, as Create does, because the handler is attached to it here.
        Session.NotifyReceived += OnNotify;
    }

    /// <summary>Opens the list and asks for fresh data.</summary>
    public void Open(string kind)
    {
        _kind = kind;
        TitleLabel.Text = kind == "dm-limbo" ? "Limbo" : "Players";
        Visible = true;
        Session.Request(kind, new { });
    }

    private void OnNotify(NotifyMessage m)
    {
        // Replies of other kinds, or replies arriving while the window is hidden, leave the rows
        // untouched.
        if (m.Kind != _kind || !Visible)
        {
            return;
        }

        JsonElement data = JsonDocument.Parse(m.Json).RootElement;
        // Old rows are only queued for freeing, so they stay in the container until the frame
        // ends.
        foreach (Node child in _rows.GetChildren())
        {
            child.QueueFree();
        }

        JsonElement arr = data.GetProperty(_kind == "dm-limbo" ? "creatures" : "players");
        if (arr.GetArrayLength() == 0)
        {
            _rows.AddChild(UiTheme.Label(_kind == "dm-limbo" ? "Nobody is in limbo." : "No players.", 14, UiTheme.Muted));
        }
        foreach (JsonElement e in arr.EnumerateArray())
        {
            uint id = e.GetProperty("id").GetUInt32();
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", 4);
            string name = e.GetProperty("name").GetString() ?? "";
            if (_kind == "dm-players")
            {
                // Player rows append the player name, DM and muted flags, and area, e.g. "Name
                // (acct, DM)  Area".
                name += $"  ({e.GetProperty("player").GetString()}{(e.GetProperty("dm").GetBoolean() ? ", DM" : "")}{(e.GetProperty("muted").GetBoolean() ? ", muted" : "")})  {e.GetProperty("area").GetString()}";
            }
            Label label = UiTheme.Label(name, 14);
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            label.ClipText = true;
            row.AddChild(label);
            if (_kind == "dm-limbo")
            {
                Action("Bring here", new { action = "from-limbo", target = id }, row);
            }
            else
            {
                Action("Go to", new { action = "goto", target = id }, row);
                Action("Summon", new { action = "summon", target = id }, row);
                // A muted player gets an Unmute button sending "unmute"; otherwise the button is
                // Mute, sending "mute".
                Action(e.GetProperty("muted").GetBoolean() ? "Unmute" : "Mute", new { action = e.GetProperty("muted").GetBoolean() ? "unmute" : "mute", target = id }, row);
                Action("Boot", new { action = "boot", target = id, reason = "Booted by a Dungeon Master." }, row);
            }
            _rows.AddChild(row);
        }
    }

    private void Action(string caption, object request, HBoxContainer row)
    {
        Button b = new() { Text = caption, FocusMode = Control.FocusModeEnum.None };
        // The list request follows the action so that the next reply shows the action's result.
        b.Pressed += () => { Session.Request("dm-action", request); Session.Request(_kind, new { }); };
        row.AddChild(b);
    }
}
