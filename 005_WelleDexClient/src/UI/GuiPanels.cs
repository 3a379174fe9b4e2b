/*
 * Keeps the server's view of the game's GUI windows in step with what the client shows. Every
 * panel Control in the scene tree is found and tagged with a panel number, and its visibility
 * changes are watched. gui-disable notifications fill a table of blocked panels and target
 * objects; opening a blocked window is undone and reported as an attempt. gui-panel notifications
 * open a panel and let it through the block for a few frames. Minimap, journal and options states,
 * chat focus, compass clicks, radial menus and load-screen completion go out as gui-event
 * requests, and only once a character is controlled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.Views;
using WelleDex.Net;
using static WelleDex.Client.UI.DM.ChatInput;
using Vector3 = System.Numerics.Vector3;
namespace WelleDex.Client.UI;

/// <summary>
/// GUI panel protocol. Panels are children of the UI layer; presentation
/// renders from <see cref="ClientSession"/> and sends <c>gui-event</c>
/// intent. Server <c>gui-*</c> notifications drive autoclose and autopen.
/// </summary>
public partial class GuiPanels : Node
{
    /// <summary>
    /// Must be assigned before the node enters the tree, because _Ready subscribes to its events at
    /// once.
    /// </summary>
    public ClientSession Session;
    public PlayerInput Input_;

    // Panel identities match the server's PanelType enum and SendGUIEvent.
    public const int Minimap = 2, Compass = 3, Inventory = 4, PlayerList = 5, Journal = 6, Spellbook = 7,
        CharacterSheet = 8, LevelUp = 9, GoldInventory = 10, GoldBarter = 11,
        ExamineCreature = 12, ExamineItem = 13, ExaminePlaceable = 14, ExamineDoor = 15;
    public const int ChatFocus = 1, ChatUnfocus = 2, MinimapOpen = 8, MinimapClose = 9,
        JournalOpen = 10, JournalClose = 11, AttemptOpen = 14, CompassClick = 15,
        LoadScreenFinished = 17, OptionsOpen = 24, OptionsClose = 25, RadialOpen = 26;
    /// <summary>
    /// Sentinel for "no object": as a disable target it blocks the panel for every subject, and as
    /// a subject it is blocked by any disable entry.
    /// </summary>
    const uint Invalid = 0x7F000000;
    /// <summary>
    /// Negative ids group client-only windows outside the server's positive panel numbers, so they
    /// never match a server panel; 0 from PanelOf means "not a panel".
    /// </summary>
    const int Options = -1, Examine = -2;

    /// <summary>
    /// Panel number to disabled target object; a missing entry means the panel is enabled.
    /// </summary>
    readonly Dictionary<int, uint> _disabled = new();
    readonly Dictionary<Control, int> _windows = new();
    /// <summary>
    /// Windows shown but refused, still visible until their deferred close runs; IsOpen and Allowed
    /// ignore them.
    /// </summary>
    readonly HashSet<Control> _rejected = new();
    /// <summary>
    /// Panel to the last frame in which a server-requested open may pass the block.
    /// </summary>
    readonly Dictionary<int, ulong> _forced = new();
    readonly Dictionary<int, ulong> _closedFrame = new();
    /// <summary>
    /// Last open state sent for each panel, so Report sends only changes.
    /// </summary>
    readonly Dictionary<int, bool> _reported = new();
    (int type, uint id) _examined = (0, Invalid);
    /// <summary>
    /// _evaluating stops Report being queued more than once per frame; _loadPending holds a
    /// load-screen event back until a character appears.
    /// </summary>
    bool _evaluating, _loadPending;

    public static GuiPanels Current { get; private set; }

    public override void _Ready()
    {
        Current = this;
        Session.NotifyReceived += OnNotify;
        Session.AreaPresented += AreaLoaded;
        Session.ModuleCleared += Forget;
        Session.ControlledChanged += ControlledChanged;
        FocusChanged += Chat;
        ClassicCompass.Clicked = CompassClicked;
        GetTree().NodeAdded += Watch;
        WatchAll(GetTree().Root);
        TreeExiting += () => {
            Session.NotifyReceived -= OnNotify;
            Session.AreaPresented -= AreaLoaded;
            Session.ModuleCleared -= Forget;
            Session.ControlledChanged -= ControlledChanged;
            FocusChanged -= Chat;
            if (ClassicCompass.Clicked == CompassClicked) ClassicCompass.Clicked = null;
            GetTree().NodeAdded -= Watch;
            if (Current == this) Current = null;
        };
    }

    // ---- discovery --------------------------------------------------------

    static int PanelOf(Node n) => n switch {
        InventoryPanel or ClassicInventoryWindow => Inventory,
        CharacterPanel or Classic.Sheets.ClassicCharacterSheet => CharacterSheet,
        JournalPanel or Classic.Sheets.ClassicJournal => Journal,
        MapPanel or Classic.Sheets.ClassicMiniMap or Classic.Sheets.ClassicAreaMap => Minimap,
        SpellbookPanel or Classic.Sheets.ClassicSpellbookWindow or Classic.Sheets.ClassicMemorizeWindow => Spellbook,
        PlayerListPanel or ClassicPlayerList => PlayerList,
        FrontEnd.GameMenu or ClassicGameMenu => Options,
        ExaminePanel or Classic.Sheets.ClassicExamine or ClassicExamineItem => Examine,
        _ => 0,
    };

    /// <summary>
    /// NodeAdded only reports nodes added later, so nodes already in the tree at _Ready are walked
    /// here by recursion.
    /// </summary>
    void WatchAll(Node n) { Watch(n); foreach (var child in n.GetChildren()) WatchAll(child); }
    void Watch(Node n)
    {
        if (n is not Control c) return;
        int p = PanelOf(n);
        // A node can reach here from both the walk and NodeAdded; the check keeps handlers from
        // being attached twice.
        if (p == 0 || _windows.ContainsKey(c)) return;
        _windows[c] = p;
        c.VisibilityChanged += () => Changed(c);
        c.TreeExiting += () => { _windows.Remove(c); _rejected.Remove(c); };
    }
    // ---- gating -----------------------------------------------------------

    // Panels whose visibility gui-disable is authoritative.
    bool Gated(int panel)
        => panel == Minimap || (panel >= Inventory && panel <= CharacterSheet);

    /// <summary>
    /// Only the character sheet has a subject, the controlled character; other panels use Invalid,
    /// which any disable entry blocks.
    /// </summary>
    uint Subject(int panel) => panel == CharacterSheet ? Session.ControlledId : Invalid;
    /// <summary>
    /// Blocked when an entry exists and it targets everything (Invalid or 0), the subject is
    /// Invalid, or the ids match. For example, with the character sheet disabled for 42,
    /// controlling 42 is blocked and controlling 7 is not.
    /// </summary>
    bool Blocked(int panel, uint subject)
        => _disabled.TryGetValue(panel, out var target) && (target == Invalid || target == 0 || subject == Invalid || target == subject);
    bool IsOpen(int panel) => _windows.Any(w => w.Value == panel && w.Key.Visible && !_rejected.Contains(w.Key));
    void Changed(Control c)
    {
        if (!_windows.TryGetValue(c, out int panel)) return;
        // A gated window becoming visible while not allowed is marked rejected, closed later
        // through the deferred call queue, and reported as an AttemptOpen with its subject.
        if (c.Visible && Gated(panel) && !Allowed(panel, c))
        {
            _rejected.Add(c);
            Callable.From(() => CloseWindow(c)).CallDeferred();
            Event(AttemptOpen, panel, Subject(panel));
            return;
        }
        if (!c.Visible)
        {
            // The close that follows a rejection is swallowed here, so it records no close frame
            // and queues no report.
            if (_rejected.Remove(c)) return; // don't echo a rejection as a close
            // Allowed reads this to let a reopen in the same frame pass.
            _closedFrame[panel] = Engine.GetProcessFrames();
        }
        // Many visibility changes in one frame are merged into a single deferred Report.
        if ((panel == Options || panel == Minimap || panel == Journal) && !_evaluating)
        {
            _evaluating = true;
            Callable.From(Report).CallDeferred();
        }
    }

    bool Allowed(int panel, Control c)
    {
        if (!Blocked(panel, Subject(panel))) return true;
        // gui-panel opened it in response to this attempt; trust the
        // server for those frames whatever the state model says.
        ulong now = Engine.GetProcessFrames();
        // A gui-panel sets at to its frame plus 2, so that frame and the next two pass.
        if (_forced.TryGetValue(panel, out ulong at) && now <= at) return true;
        // A toggle closing a state the panel's close gui-event would also
        // change: the server already knows the final state.
        if (_closedFrame.TryGetValue(panel, out ulong closed) && closed == now) return true;
        // Another visible, unrejected window of the same panel means it is already open, so this
        // one is let through too.
        return _windows.Any(w => w.Key != c && w.Value == panel && w.Key.Visible && !_rejected.Contains(w.Key));
    }

    void Report()
    {
        _evaluating = false;
        (int panel, int open, int close)[] checks = {
            (Minimap, MinimapOpen, MinimapClose), (Journal, JournalOpen, JournalClose), (Options, OptionsOpen, OptionsClose),
        };
        foreach (var (panel, open, close) in checks)
        {
            bool state = IsOpen(panel);
            if (state == _reported.GetValueOrDefault(panel)) continue;
            _reported[panel] = state;
            Event(state ? open : close);
        }
    }

    static void CloseWindow(Control c)
    {
        // The window may have been freed or hidden before the deferred call runs.
        if (!GodotObject.IsInstanceValid(c) || !c.Visible) return;
        if (c is UiTheme.Window w) w.Close();
        else if (c is ClassicWindow cw) cw.Close();
        else if (c is FrontEnd.GameMenu fm) fm.Close();
        else c.Visible = false;
    }

    void OnNotify(NotifyMessage m)
    {
        switch (m.Kind)
        {
            case "gui-disable":
                using (var document = JsonDocument.Parse(m.Json))
                {
                    var root = document.RootElement;
                    int panel = root.GetProperty("panel").GetInt32();
                    uint target = root.TryGetProperty("target", out var t) && t.TryGetUInt32(out var id) ? id : Invalid;
                    // A notification that enables the panel clears its entry and does nothing
                    // more.
                    if (!root.GetProperty("disabled").GetBoolean()) { _disabled.Remove(panel); break; }
                    _disabled[panel] = target;
                    // A fresh disable ends any grace period from an earlier gui-panel.
                    _forced.Remove(panel);
                    if (panel is >= 9 and <= 11) break; // level-up and barter are not gated; disable is inert
                    if (Gated(panel) && Blocked(panel, Subject(panel)))
                        foreach (var w in _windows.Where(w => w.Value == panel).Select(w => w.Key).ToArray()) CloseWindow(w);
                    // An examine window closes only if the last examine notice was for this panel
                    // type and its object is now blocked.
                    if (panel is >= ExamineCreature and <= ExamineDoor && _examined.type == panel && Blocked(panel, _examined.id))
                        foreach (var w in _windows.Where(w => w.Value == Examine).Select(w => w.Key).ToArray()) CloseWindow(w);
                }
                break;
            case "gui-panel":
                using (var document = JsonDocument.Parse(m.Json))
                {
                    int panel = document.RootElement.GetProperty("panel").GetInt32();
                    // Opens only gated panels that are not yet visible, so a repeat notice doesn't
                    // toggle the panel shut.
                    if (!Gated(panel) || IsOpen(panel)) break;
                    _forced[panel] = Engine.GetProcessFrames() + 2;
                    (panel switch {
                        Inventory => Input_.ToggleInventory,
                        CharacterSheet => Input_.ToggleCharacter,
                        Journal => Input_.ToggleJournal,
                        Minimap => Input_.ToggleMap,
                        Spellbook => Input_.ToggleSpellbook,
                        PlayerList => Input_.OpenPlayerList,
                        _ => null,
                    })?.Invoke();
                }
                break;
            case "examine":
                using (var document = JsonDocument.Parse(m.Json))
                {
                    var root = document.RootElement;
                    string kind = root.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "";
                    // Without a readable "object" field, the message's own subject is the examined
                    // object.
                    uint target = root.TryGetProperty("object", out var o) && o.TryGetUInt32(out var id) ? id : m.Subject;
                    _examined = (ExaminePanelFor(kind), target);
                }
                break;
        }
    }

    static int ExaminePanelFor(string kind) => kind switch {
        "creature" => ExamineCreature,
        "item" => ExamineItem,
        "placeable" => ExaminePlaceable,
        "door" => ExamineDoor,
        _ => 0,
    };

    /// Examine is served from what the client already sees; the targeted
    /// query's reply is not reliably displayable (docs/protocol.md).
    public bool AllowExamine(uint id)
    {
        // Ids not in Session.Objects are checked as items; kinds without an examine panel skip the
        // block check.
        int type = Session.Objects.TryGetValue(id, out var view) ? view.Kind switch {
            ObjectKind.Creature => ExamineCreature, ObjectKind.Placeable => ExaminePlaceable,
            ObjectKind.Door => ExamineDoor, ObjectKind.Item => ExamineItem, _ => 0,
        } : ExamineItem;
        if (type != 0 && Blocked(type, id))
        {
            // Sends event type 14, the same value as AttemptOpen, carrying the examine panel type
            // and object id, and refuses the examine.
            Event(ExaminePlaceable, type, id);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Integer 1 with the ground point as vector; no object.
    /// </summary>
    public void GroundRadialOpened(Vector3 point) => Event(RadialOpen, 1, Invalid, point);

    /// <summary>
    /// Checked with subject Invalid, so any compass disable entry suppresses the click event.
    /// </summary>
    void CompassClicked() { if (!Blocked(Compass, Invalid)) Event(CompassClick); }

    void Chat(bool focused, ChatChannel channel)
        => Event(focused ? ChatFocus : ChatUnfocus, channel switch { ChatChannel.Talk => 0, ChatChannel.Shout => 1, ChatChannel.Tell => 3, ChatChannel.Party => 4, _ => 2 });

    void AreaLoaded()
    {
        // A character outside this world has no load screen to finish
        // (docs/protocol.md); the membership event opens one.
        _loadPending = Session.ControlledId == 0;
        // While no character is controlled, Event drops this, and ControlledChanged sends it once
        // a nonzero id arrives.
        Event(LoadScreenFinished);
    }
    void ControlledChanged(uint id)
    {
        // Sends at most one pending event, and only for a real character id.
        if (!_loadPending || id == 0) return;
        _loadPending = false;
        Event(LoadScreenFinished);
    }
    /// <summary>
    /// Clears disable, grace and reported state; _closedFrame, _examined and the window tables are
    /// kept.
    /// </summary>
    void Forget() { _disabled.Clear(); _forced.Clear(); _reported.Clear(); }

    void Event(int type, int integer = 0, uint obj = Invalid, Vector3 vector = default)
    {
        // Nothing is sent before a character is in the world.
        if (Session.ControlledId == 0) return;
        // The anonymous object goes out with an "object" key and the vector as a three-float
        // array, zeros when no point is given.
        Session.Request("gui-event", new { type, integer, @object = obj, vector = new[] { vector.X, vector.Y, vector.Z } });
    }
}
