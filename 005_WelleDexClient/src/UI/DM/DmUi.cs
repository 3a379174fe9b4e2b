/*
 * Builds and runs the Dungeon Master layer: a hidden toolbox bar, a possession banner, child
 * windows for creating, examining, listing and time, and DM entries in the object and ground
 * context menus. Nothing DM-specific appears until the server sends a "dm-state" notification; the
 * first one calls Enable, which shows the bar and installs this class's callbacks on Interaction.
 * Every later "dm-state" refreshes the cached avatar, possessed and hidden values that drive the
 * banner and button labels. Most user choices end in a "dm-action" request through Session, either
 * directly or through Act, which flattens extra arguments into the request dictionary. Capture
 * drives the same paths in a scripted sequence and takes screenshots.
 */
using Godot;
using WelleDex.Net;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Net.Nwn;
using static WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.UI.DM;

/// <summary>The Dungeon Master tools, visible only to DMs: the DM chat channel, a toolbox
/// (creator, possess, time, lists), extended context menus (goto, summon, give xp/gold/level/
/// items, mute, boot...), and possession mode, where you walk/cast/attack as the creature and
/// a banner says so.</summary>
public partial class DmUi : CanvasLayer
{
    /// <summary>
    /// Create must set these public references before the node enters the tree, because _Ready uses
    /// Session and Interaction immediately.
    /// </summary>
    public ClientSession Session = null!;
    public OrbitCamera Camera = null!;
    public Interaction Interaction = null!;
    public ChatLog Chat = null!;
    public ChatInput ChatInput = null!;
    public DmCreatorWindow Creator = null!;
    public DmExamineWindow DmExamine = null!;
    private DmPrompt _prompt = null!;
    private DmTimeWindow _time = null!;
    private DmListWindow _list = null!;
    private PanelContainer _bar = null!;
    private Button _possessButton = null!;
    private Button _appearButton = null!;
    private bool _hidden = true;
    private Label _banner = null!;
    private PopupMenu _groundMenu = null!;
    private System.Numerics.Vector3 _groundPoint;
    /// <summary>
    /// Both ids are copied from each "dm-state" message; while nothing is possessed, _possessed
    /// equals _avatar or one of the sentinel values that TogglePossess checks.
    /// </summary>
    private uint _avatar, _possessed;
    /// <summary>
    /// Set only by Enable, and nothing shown here resets it, so once a client becomes a DM it stays
    /// one for the life of this node.
    /// </summary>
    public bool IsDM { get; private set; }

    /// <summary>
    /// ExtendMenu adds items with these ids and MenuChosen matches them.
    /// </summary>
    private const int IdPossess = 1000, IdHeal = 1001, IdKill = 1002, IdInvulnerable = 1003,
        IdImmortal = 1004, IdAI = 1005, IdRest = 1006, IdGoto = 1007, IdSummon = 1008,
        IdXP = 1009, IdLevel = 1010, IdGold = 1011, IdGiveItem = 1012, IdLimbo = 1013,
        IdDestroy = 1014, IdExamine = 1015, IdVfx = 1016, IdMute = 1017, IdUnmute = 1018,
        IdBoot = 1019, IdLock = 1020;

    /// <summary>
    /// Layer 4 is the CanvasLayer draw order, so this UI draws above layers with lower numbers.
    /// </summary>
    public static DmUi Create(ClientSession session, OrbitCamera camera, Interaction interaction,
        ChatLog chat, ChatInput chatInput) => new()
        {
            Session = session, Camera = camera, Interaction = interaction,
            Chat = chat, ChatInput = chatInput, Layer = 4,
        };

    /// <summary>
    /// Child windows are created after the toolbox buttons. The button lambdas only read the window
    /// fields when pressed, so by the time the user can click, all of them are assigned.
    /// </summary>
    public override void _Ready()
    {
        // The toolbox.
        _bar = new PanelContainer { Visible = false };
        // Both anchors sit at the horizontal centre, so the offsets of -330 and 330 make a bar 660
        // pixels wide, centred, 8 pixels from the top.
        _bar.AnchorLeft = _bar.AnchorRight = 0.5f;
        _bar.OffsetLeft = -330;
        _bar.OffsetRight = 330;
        _bar.OffsetTop = 8;
        _bar.AddThemeStyleboxOverride("panel", UiTheme.Frame(new Color(0.09f, 0.05f, 0.11f, 0.9f)));
        AddChild(_bar);
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 6);
        _bar.AddChild(row);
        var dmTitle = UiTheme.Label("DM", 16, new Color(0.88f, 0.56f, 1f));
        row.AddChild(dmTitle);
        // A local helper that makes an unfocusable button, wires its action and appends it to the
        // row. Because the button takes no focus, clicking it does not pull keyboard focus away
        // from the game or chat.
        Button Tool(string text, string tip, Action act)
        {
            var b = new Button { Text = text, TooltipText = tip, FocusMode = Control.FocusModeEnum.None };
            b.Pressed += act;
            row.AddChild(b);
            return b;
        }
        Tool("Creator", "Blueprint palettes: place creatures, items, placeables, encounters...",
            () => { if (Creator.Visible) Creator.Close(); else Creator.Open("creature"); });
        _possessButton = Tool("Possess", "Possess the creature under the cursor (or right-click it)",
            TogglePossess);
        // This sends only the opposite of the cached _hidden state. The label and _hidden change
        // later, when the server's next "dm-state" arrives.
        _appearButton = Tool("Appear", "Let players see your avatar",
            () => Session.Request("dm-action", new { action = _hidden ? "appear" : "disappear" }));
        Tool("Limbo", "Creatures taken out of the world", () => _list.Open("dm-limbo"));
        Tool("Players", "Connected players: go to, summon, mute, boot", () => _list.Open("dm-players"));
        Tool("Time", "Time of day and weather",
            () => _time.Visible = !_time.Visible);
        // Does nothing when the cursor is over no object, and unlike TogglePossess it does not
        // check that the hovered object is a creature.
        Tool("Examine", "Full examine of the creature under the cursor",
            () => { if (Interaction.Hovered is { } h) DmExamine.Examine(h.ObjectId); });

        _banner = UiTheme.Label("", 20, new Color(0.95f, 0.7f, 1f));
        _banner.AnchorLeft = _banner.AnchorRight = 0.5f;
        _banner.OffsetLeft = -300;
        _banner.OffsetRight = 300;
        // The banner sits at 56, below the 8-pixel toolbar offset, and is 600 pixels wide and
        // centred, like the bar.
        _banner.OffsetTop = 56;
        _banner.HorizontalAlignment = HorizontalAlignment.Center;
        _banner.AddThemeColorOverride("font_outline_color", Colors.Black);
        _banner.AddThemeConstantOverride("outline_size", 7);
        AddChild(_banner);

        Creator = DmCreatorWindow.Create(Session, Interaction);
        AddChild(Creator);
        DmExamine = DmExamineWindow.Create(Session);
        AddChild(DmExamine);
        _prompt = DmPrompt.Create();
        AddChild(_prompt);
        _time = DmTimeWindow.Create(Session);
        AddChild(_time);
        _list = DmListWindow.Create(Session, "Players");
        AddChild(_list);

        // Subscribing here, after every child window exists, means OnNotify can rely on _banner
        // and the buttons already being built.
        Session.NotifyReceived += OnNotify;
    }

    private void OnNotify(NotifyMessage m)
    {
        // The message JSON must contain avatar, possessed, hidden and possessedName; if any is
        // missing, GetProperty throws.
        if (m.Kind == "dm-state")
        {
            var s = System.Text.Json.JsonDocument.Parse(m.Json).RootElement;
            // The IsDM guard ensures Enable runs only on the first dm-state, so the callbacks are
            // installed once.
            if (!IsDM) Enable();
            _avatar = s.GetProperty("avatar").GetUInt32();
            _possessed = s.GetProperty("possessed").GetUInt32();
            _hidden = s.GetProperty("hidden").GetBoolean();
            string possessedName = s.GetProperty("possessedName").GetString() ?? "";
            // For example, avatar 10, possessed 42 and name "Goblin" give the banner "Possessing
            // Goblin". Possessed 10 equal to avatar, an empty name, or 0x7F000000 all clear it.
            _banner.Text = _possessed != _avatar && possessedName.Length > 0 && _possessed != 0x7F000000
                ? "Possessing " + possessedName : "";
            // The button label is derived from the banner rather than from the ids, so the two
            // always agree.
            _possessButton.Text = _banner.Text.Length > 0 ? "Unpossess" : "Possess";
            _appearButton.Text = _hidden ? "Appear" : "Disappear";
            _appearButton.TooltipText = _hidden
                ? "You are invisible to players. Let them see you."
                : "Players can see you. Become invisible again.";
        }
        else if (m.Kind == "login-refused")
            Chat.Feedback("Login refused: " + System.Text.Json.JsonDocument.Parse(m.Json).RootElement
                .GetProperty("reason").GetString(), "#ff8080", ChatLog.Category.System);
    }

    private void Enable()
    {
        IsDM = true;
        _bar.Visible = true;
        // Switches the chat input to the DM channel, so messages go there until the channel is
        // changed.
        ChatInput.SetChannel(ChatChannel.Dm);
        // Replacing these delegates hands the object and ground right-click menus to this class;
        // any handler assigned earlier is overwritten.
        Interaction.ExtendMenu = ExtendMenu;
        Interaction.MenuChosen = MenuChosen;
        Interaction.GroundMenu = ShowGroundMenu;
        Chat.Feedback("You are a Dungeon Master. Right-click creatures and the ground for DM "
                      + "tools; /dm talks on the DM channel.", "#e090ff", ChatLog.Category.System);
    }

    public override void _Process(double delta)
    {
        // When we possess something, the camera follows them.
        if (IsDM && Session.ControlledId != _lastControlled && Session.Controlled is { } c)
        {
            _lastControlled = Session.ControlledId;
            Camera.Target = c;
        }
    }
    private uint _lastControlled;

    private void TogglePossess()
    {
        // A possessed id that is neither 0x7F000000, the avatar nor 0 counts as a possession, so
        // the button releases it; otherwise it tries to possess the hovered creature.
        if (_possessed != 0x7F000000 && _possessed != _avatar && _possessed != 0)
            Session.Request("dm-action", new { action = "unpossess" });
        else if (Interaction.Hovered is { Kind: ObjectKind.Creature } t)
            Session.Request("dm-action", new { action = "possess", target = t.ObjectId });
        else
            Chat.Feedback("Right-click a creature and choose Possess.", "#e090ff", ChatLog.Category.System);
    }

    /// <summary>
    /// Runs for every DM right-click on an object and appends items whose ids match the cases in
    /// MenuChosen. Creatures get the full list; doors and placeables get lock, heal and item
    /// insertion. Every kind gets examine, go to, visual effect and destroy.
    /// </summary>
    private void ExtendMenu(PopupMenu menu, ObjectView t)
    {
        void Item(string text, int id) => menu.AddItem(text, id);
        menu.AddSeparator("Dungeon Master");
        Item("DM Examine", IdExamine);
        Item("Go to", IdGoto);
        if (t.Kind == ObjectKind.Creature)
        {
            Item("Possess", IdPossess);
            Item("Summon here", IdSummon);
            Item("Heal", IdHeal);
            Item("Kill", IdKill);
            Item("Toggle invulnerable", IdInvulnerable);
            Item("Toggle immortal", IdImmortal);
            Item("Toggle AI", IdAI);
            Item("Force rest", IdRest);
            Item("Give experience...", IdXP);
            Item("Give level", IdLevel);
            Item("Give gold...", IdGold);
            // Creator.Selected is read as kind, resref and display name. Give-item is offered only
            // when the palette selection is an item, and its name shows in the label.
            if (Creator.Selected is { } selected && selected.Item1 == "item") Item("Give " + selected.Item3, IdGiveItem);
            Item("Limbo", IdLimbo);
            Item("Mute", IdMute);
            Item("Unmute", IdUnmute);
            Item("Boot...", IdBoot);
        }
        if (t.Kind is ObjectKind.Door or ObjectKind.Placeable)
        {
            Item("Toggle lock", IdLock);
            Item("Heal", IdHeal);
            // Uses the same IdGiveItem id as the creature case, so MenuChosen sends "give-item" in
            // both cases and the difference exists only in the label.
            if (Creator.Selected is { } selected2 && selected2.Item1 == "item")
                Item("Put " + selected2.Item3 + " inside", IdGiveItem);
        }
        Item("Visual effect...", IdVfx);
        Item("Destroy", IdDestroy);
    }

    /// <summary>
    /// Copies each public property of the anonymous extra object into the request beside action and
    /// target. For example, Act("give-xp", 42, new { amount = 500 }) sends {action: "give-xp",
    /// target: 42, amount: 500}. A property named action or target would replace those keys.
    /// </summary>
    private void Act(string action, uint target, object? extra = null)
    {
        var dict = new Dictionary<string, object?> { ["action"] = action, ["target"] = target };
        if (extra != null)
            foreach (var p in extra.GetType().GetProperties())
                dict[p.Name] = p.GetValue(extra);
        Session.Request("dm-action", dict);
    }

    private void MenuChosen(long id, ObjectView t)
    {
        uint target = t.ObjectId;
        switch (id)
        {
            case IdPossess: Act("possess", target); break;
            case IdHeal: Act("heal", target); break;
            case IdKill: Act("kill", target); break;
            case IdInvulnerable: Act("invulnerable", target); break;
            case IdImmortal: Act("immortal", target); break;
            case IdAI: Act("ai", target); break;
            case IdRest: Act("rest", target); break;
            case IdGoto: Act("goto", target); break;
            case IdSummon: Act("summon", target); break;
            case IdXP: Ask("Give experience", "Experience points (negative takes):", "1000",
                v => Act("give-xp", target, new { amount = v })); break;
            case IdLevel: Act("give-level", target, new { amount = 1 }); break;
            case IdGold: Ask("Give gold", "Gold pieces (negative takes):", "100",
                v => Act("give-gold", target, new { amount = v })); break;
            // The selection is read again when the item is chosen, not when the menu was built, so
            // a palette change in between sends the new resref. If nothing is selected, nothing is
            // sent.
            case IdGiveItem: if (Creator.Selected is { } selected) Act("give-item", target, new { resref = selected.Item2 }); break;
            case IdLimbo: Act("limbo", target); break;
            case IdDestroy: Act("destroy", target); break;
            case IdLock: Act("lock", target); break;
            case IdMute: Act("mute", target); break;
            case IdUnmute: Act("unmute", target); break;
            case IdExamine: DmExamine.Examine(target); break;
            case IdVfx: Ask("Visual effect", "visualeffects.2da row:", "20",
                v => Act("vfx", target, new { value = v })); break;
            // Boot uses _prompt directly rather than Ask, because the reason is free text and must
            // not be parsed as an integer.
            case IdBoot: _prompt.Ask("Boot player", "Reason:", "Booted by a Dungeon Master.",
                r => Act("boot", target, new { reason = r })); break;
        }
    }

    /// <summary>
    /// The callback runs only when the input parses as an int. "-50" gives -50, while "abc" or an
    /// empty entry closes the prompt silently with no request.
    /// </summary>
    private void Ask(string title, string text, string initial, Action<int> done) => _prompt.Ask(title, text, initial,
        v => { if (int.TryParse(v, out int n)) done(n); });

    private void ShowGroundMenu(Vector2 at, System.Numerics.Vector3 point)
    {
        if (!IsDM) return;
        // The ground menu is built once on first use and then cleared and refilled each time, so
        // IdPressed is hooked only once.
        if (_groundMenu == null)
        {
            _groundMenu = new PopupMenu();
            _groundMenu.IdPressed += GroundChosen;
            AddChild(_groundMenu);
        }
        // Stored because the IdPressed handler receives only the item id, not the clicked point.
        _groundPoint = point;
        _groundMenu.Clear();
        _groundMenu.AddSeparator("Dungeon Master");
        // The ids 1 to 5 belong to this separate PopupMenu and do not clash with the constants
        // from 1000 up. Item 1 exists only while something is selected in the creator.
        if (Creator.Selected is { } selected)
            _groundMenu.AddItem("Create " + selected.Item3 + " here", 1);
        _groundMenu.AddItem("Jump here", 2);
        _groundMenu.AddItem("Jump all players here", 3);
        _groundMenu.AddItem("Visual effect here...", 4);
        _groundMenu.AddItem("Open creator", 5);
        _groundMenu.Position = (Vector2I)at;
        _groundMenu.Popup();
    }

    private void GroundChosen(long id)
    {
        // The position is copied into a plain float array so it serialises as [x, y, z] inside the
        // request.
        float[] p = [_groundPoint.X, _groundPoint.Y, _groundPoint.Z];
        switch (id)
        {
            case 1:
                Creator.SpawnAt(_groundPoint);
                break;
            case 2: Session.Request("dm-action", new { action = "jump-point", pos = p }); break;
            case 3: Session.Request("dm-action", new { action = "jump-all", pos = p }); break;
            case 4:
                Ask("Visual effect", "visualeffects.2da row:", "20",
                    v => Session.Request("dm-action", new { action = "vfx", value = v, pos = p }));
                break;
            case 5: Creator.Open("creature"); break;
        }
    }

    /// <summary>The DM demo: every toolbox feature exercised and shot for real.</summary>
    public async Task Capture(string dir, Func<string, string, Task> shot,
        Func<double, Task> wait, Action quit)
    {
        Directory.CreateDirectory(dir);
        // Steps run strictly in order, each followed by a wait so the server and scene can update
        // before the next screenshot; the numbered shot names keep the files in sequence.
        await wait(2);
        Camera.Distance = 11f;
        await shot(dir, "30_dm_toolbar");
        Creator.Open("creature");
        await wait(1.5);
        await shot(dir, "31_dm_creator");
        Creator.Search("commoner");
        await wait(0.5);
        Creator.SelectFirst();
        await wait(0.5);
        await shot(dir, "32_dm_creator_search");
        // Spawn a commoner.
        var me = Session.Controlled;
        if (me != null)
        {
            // Spawns 3 units along X from the controlled object's position, converted to a
            // System.Numerics vector, which is the type SpawnAt takes. With nothing controlled, no
            // spawn is made.
            var spawnAt = N(me.Position) + new System.Numerics.Vector3(3, 0, 0);
            Creator.SpawnAt(spawnAt);
        }
        await wait(1.5);
        Creator.Close();
        // Right-click menu on a nearby creature: possess it.
        var npc = Session.Objects.Values
            .Where(v => v.Kind == ObjectKind.Creature && v.ObjectId != Session.ControlledId && me != null)
            .OrderBy(v => v.GlobalPosition.DistanceTo(me!.GlobalPosition))
            .FirstOrDefault();
        if (npc != null)
        {
            // Projects a point 1.1 units above the creature's origin to screen coordinates, so the
            // context menu opens over its body rather than at its feet.
            Vector2 at = Camera.UnprojectPosition(npc.GlobalPosition + Godot.Vector3.Up * 1.1f);
            Interaction.ShowMenu(npc, at);
            await wait(0.6);
            await shot(dir, "33_dm_context_menu");
            // Closes the menu through the optional callback before possessing, so the menu does
            // not show in the next shot.
            Interaction.CloseRadial?.Invoke();
            Session.Request("dm-action", new { action = "possess", target = npc.ObjectId });
            await wait(1.5);
            Session.Send(new ChatSendMessage { Text = "Grr! Who goes there?" }.Write());
            await wait(1);
            await shot(dir, "34_dm_possessed");
            Session.Request("dm-action", new { action = "unpossess" });
            await wait(1);
            DmExamine.Examine(npc.ObjectId);
            await wait(1);
            await shot(dir, "35_dm_examine");
            DmExamine.Close();
        }
        // The DM chat channel, the time window, and a ground menu.
        ChatInput.Send("/dm The goblins attack at dusk.");
        _time.Visible = true;
        await wait(1);
        // With no controlled object, the menu falls back to screen point (600, 400) with world
        // point zero. Otherwise it projects a spot 1.5 units beside the character and opens 80 by
        // 40 pixels away from it.
        Vector2 ground = Session.Controlled is { } c
            ? Camera.UnprojectPosition(c.GlobalPosition + new Godot.Vector3(1.5f, 0, 0))
            : new Vector2(600, 400);
        ShowGroundMenu(ground + new Vector2(80, 40), Session.Controlled is { } c2
            ? N(c2.Position) : System.Numerics.Vector3.Zero);
        await wait(0.6);
        await shot(dir, "36_dm_chat_time_ground");
        quit();
    }
}
