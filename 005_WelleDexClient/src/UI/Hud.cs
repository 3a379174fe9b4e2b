/*
 * Builds and runs the in-game heads-up display on a Godot canvas layer. _Ready creates each panel
 * once and wires it to the session, camera, interaction and shared HUD state. Panel buttons call
 * the Hud's own Open* actions through lambdas, so the owner can assign those actions later. Each
 * frame, _Process re-lays out the bottom row only when the viewport size changes, and shows or
 * hides the world-only pieces only when the in-world state flips. It then refreshes the area name,
 * clock and FPS label. Session, Camera and State are used directly in _Ready, so they must be set
 * before the node enters the tree; Interaction may stay null.
 */
using Godot;
using static Godot.Control;
using System;
using System.Collections.Generic;
using WelleDex.Aurora;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI;

public partial class Hud : CanvasLayer
{
    public ClientSession Session = null!;
    public Camera3D Camera = null!;
    public Interaction? Interaction;
    public HudState State = null!;

    /// <summary>
    /// These actions are read when a button is clicked, not when it is built, so setting or
    /// replacing them after _Ready still takes effect.
    /// </summary>
    public Action? OpenCharacter, OpenInventory, OpenSpellbook, OpenJournal, OpenMap, Rest, OpenMenu;
    public Action? OpenLevelUp;

    public PlayerFrame Player = null!;
    public PartyFrames Party = null!;
    public ActionQueuePanel Queue = null!;
    public TargetFrame Target = null!;
    public Toasts Toasts = null!;
    public AreaTitle AreaTitle = null!;
    public HudMenu Menu = null!;
    public VBoxContainer TopRight = null!;
    public QuestTracker Tracker = null!;
    public CenterContainer ActionBarSlot = null!;

    private Label _area = null!, _clock = null!, _fps = null!;
    private TextureRect _dayIcon = null!;
    /// <summary>
    /// Static, so one switch covers every Hud; _Process reads it each frame.
    /// </summary>
    public static bool ShowFps;

    public override void _Ready()
    {
        // The backdrop covers the screen but ignores the mouse, and ShowWorldPieces shows it only
        // while outside the world.
        _backdrop = new Atmosphere { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore, LeftShade = 0f, Embers = 0.6f };
        AddChild(_backdrop);

        var combat = new CombatText { Session = Session, Camera = Camera };
        AddChild(combat);

        AreaTitle = new AreaTitle { AnchorLeft = 0, AnchorRight = 1, AnchorTop = 0.2f, AnchorBottom = 0.2f, OffsetBottom = 90 };
        AddChild(AreaTitle);
        // Runs on every area load; with no area the title falls back to an empty name.
        Session.AreaLoaded += () =>
        {
            AreaTitle.Show(NwnText.Strip(Session.Area?.Info.Name ?? "").Trim(), NwnText.Strip(Session.ModuleName));
        };

        var stack = Ui.VBox(10);
        stack.Position = new Vector2(16, 16);
        stack.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(stack);
        Player = new PlayerFrame { Session = Session, State = State,
            OpenCharacter = () => OpenCharacter?.Invoke(),
            OpenLevelUp = () => OpenLevelUp?.Invoke() };
        stack.AddChild(Player);
        // Yields false while no Interaction is attached, so portrait clicks then do nothing.
        Player.TargetPortrait = id => Interaction?.TargetPortrait(id) ?? false;
        Queue = new ActionQueuePanel { Session = Session, State = State };
        stack.AddChild(Queue);
        Party = new PartyFrames { Session = Session, State = State };
        Party.TargetPortrait = id => Interaction?.TargetPortrait(id) ?? false;
        // Ids no longer present in Session.Objects are ignored, so stale party entries open no
        // menu.
        Party.OpenRadial = (id, at) =>
        {
            if (Session.Objects.TryGetValue(id, out var obj)) Interaction?.ShowMenu(obj, at);
        };
        stack.AddChild(Party);

        var topCenter = Ui.VBox(10);
        topCenter.AnchorLeft = topCenter.AnchorRight = 0.5f;
        // A 400-pixel column centred on the screen's middle, 16 pixels from the top.
        topCenter.OffsetLeft = -200; topCenter.OffsetRight = 200;
        topCenter.OffsetTop = 16;
        topCenter.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(topCenter);
        Target = new TargetFrame { Session = Session, State = State, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        topCenter.AddChild(Target);
        Toasts = new Toasts();
        topCenter.AddChild(Toasts);

        TopRight = Ui.VBox(8);
        TopRight.AnchorLeft = TopRight.AnchorRight = 1;
        // A 220-pixel column inset 16 pixels from the right edge; ShowWorldPieces hides it outside
        // the world.
        TopRight.OffsetLeft = -236; TopRight.OffsetRight = -16;
        TopRight.OffsetTop = 16;
        TopRight.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(TopRight);
        var locPanel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        Ui.Glass(locPanel, Styles.Hud(radius: 8, pad: 10), opacity: 0.84f);
        TopRight.AddChild(locPanel);
        var locInner = Ui.VBox(2);
        locPanel.AddChild(locInner);
        _area = Ui.Text("", Ui.TextStyle.Title, Palette.Text, 14);
        _area.HorizontalAlignment = HorizontalAlignment.Center;
        _area.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        locInner.AddChild(_area);
        var hourRow = Ui.HBox(6);
        hourRow.Alignment = BoxContainer.AlignmentMode.Center;
        locInner.AddChild(hourRow);
        _dayIcon = Icons.Rect("sun", 14, Palette.AccentBright);
        hourRow.AddChild(_dayIcon);
        _clock = Ui.Text("", Ui.TextStyle.Caption, Palette.TextSecondary, 12);
        hourRow.AddChild(_clock);
        _fps = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted, 11);
        _fps.HorizontalAlignment = HorizontalAlignment.Right;
        TopRight.AddChild(_fps);
        Tracker = new QuestTracker { Session = Session, OpenJournal = () => OpenJournal?.Invoke() };
        TopRight.AddChild(Tracker);

        // An 800 by 72 slot, 12 pixels above the bottom edge; LayoutBottomRow derives the bar
        // height from these offsets.
        ActionBarSlot = new CenterContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 1, AnchorBottom = 1,
            OffsetLeft = -400, OffsetRight = 400, OffsetTop = -84, OffsetBottom = -12,
        };
        ActionBarSlot.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(ActionBarSlot);

        // Anchored to the bottom-right corner and growing up and left, so the offsets keep it 16
        // pixels inside the corner.
        Menu = new HudMenu
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            GrowHorizontal = GrowDirection.Begin, GrowVertical = GrowDirection.Begin,
            OffsetRight = -16, OffsetBottom = -16,
        };
        // Menu.Attention below targets "Character", the label text of the first entry.
        Menu.Entries.AddRange(new[]
        {
            ("character", "Character", "C", (Action)(() => OpenCharacter?.Invoke())),
            ("inventory", "Inventory", "I", (Action)(() => OpenInventory?.Invoke())),
            ("spellbook", "Spellbook", "B", (Action)(() => OpenSpellbook?.Invoke())),
            ("journal", "Journal", "J", (Action)(() => OpenJournal?.Invoke())),
            ("map", "Map", "M", (Action)(() => OpenMap?.Invoke())),
            ("rest", "Rest", "R", (Action)(() => Rest?.Invoke())),
            ("menu", "Game menu", "Esc", (Action)(() => OpenMenu?.Invoke())),
        });
        AddChild(Menu);

        State.LevelUpAvailable += () =>
        {
            Toasts.Show("New level available", "Open your character sheet (C) or click your level to level up.",
                "levelup", Palette.AccentBright, 6);
            Menu.Attention("Character", true);
        };
        // Recomputed on every state change, so the highlight clears once levelling up is no longer
        // possible.
        State.Changed += () => Menu.Attention("Character", State.CanLevelUp);
    }

    /// <summary>
    /// The minimap goes first in the right column. The area label is hidden, but _Process still
    /// writes its text.
    /// </summary>
    public void AttachMinimap(Control minimap)
    {
        TopRight.AddChild(minimap);
        TopRight.MoveChild(minimap, 0);
        _area.Visible = false;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only left presses that no GUI control consumed reach here; the controlled creature and
        // unselectable objects are never selected.
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
        {
            var hovered = Interaction?.Hovered;
            if (hovered != null && hovered.ObjectId != Session.ControlledId && Interaction!.HoveredSelectable)
                State.Select(hovered.ObjectId);
        }
    }

    /// <summary>
    /// Starts as the zero vector, so the first frame with a real viewport always runs the layout.
    /// </summary>
    private Vector2 _laidOutFor;
    private Control _backdrop = null!;

    private void LayoutBottomRow()
    {
        var screen = GetViewport().GetVisibleRect().Size;
        if (screen == _laidOutFor) return;
        _laidOutFor = screen;

        float bar = 0;
        foreach (var child in ActionBarSlot.GetChildren(false))
            if (child is Control c && c.Visible) bar = Mathf.Max(bar, c.GetCombinedMinimumSize().X);
        // Falls back to 740 pixels when no visible child reports a width.
        if (bar <= 0) bar = 740f;
        // Space on each side of the bar, minus a 16-pixel edge margin and a 12-pixel gap; for
        // example, 1920 wide with a 740 bar gives 590 - 28 = 562.
        float free = (screen.X - bar) * 0.5f - 16f - 12f;

        // With the current offsets this is 72 + 12 = 84.
        float barH = ActionBarSlot.OffsetBottom - ActionBarSlot.OffsetTop + 12f;
        var menu = Menu.GetCombinedMinimumSize();
        // The menu stays on the bottom row if it fits beside the bar; otherwise it is lifted above
        // the bar.
        Menu.OffsetBottom = menu.X <= free ? -16f : -16f - barH;

        float chatWidth = Mathf.Min(460f, free);
        // For example, 1280 wide with a 740 bar gives free = 242, so the chat stacks above the bar
        // at min(460, 460.8) = 460 wide and shifts up by 84.
        bool stack = chatWidth < 300f;
        if (stack) chatWidth = Mathf.Min(460f, screen.X * 0.36f);
        float shift = stack ? barH : 0f;
        // Chat log and chat input are found among this layer's direct children.
        foreach (var node in GetChildren(false))
        {
            if (node is ChatLog chat)
            {
                chat.OffsetRight = 16f + chatWidth;
                chat.OffsetBottom = -56f - shift;
                chat.OffsetTop = -300f - shift;
            }
            else if (node is DM.ChatInput input)
            {
                input.OffsetRight = 16f + chatWidth;
                input.OffsetBottom = -16f - shift;
                input.OffsetTop = -50f - shift;
            }
        }
    }

    /// <summary>
    /// Clearing the cache makes the next _Process reapply visibility even if the in-world state has
    /// not changed.
    /// </summary>
    public void RefreshWorldPieces() => _inWorld = null;

    private void ShowWorldPieces()
    {
        bool inWorld = Session.Controlled != null && Session.Area != null;
        if (inWorld == _inWorld) return;
        _inWorld = inWorld;
        _backdrop.Visible = !inWorld;
        ActionBarSlot.Visible = Menu.Visible = TopRight.Visible = inWorld;
        foreach (var node in GetChildren(false))
            if (node is ChatLog or DM.ChatInput) ((Control)node).Visible = inWorld;
    }

    /// <summary>
    /// Null means nothing has been applied yet, so the first frame always sets visibility.
    /// </summary>
    private bool? _inWorld;

    public override void _Process(double delta)
    {
        LayoutBottomRow();
        ShowWorldPieces();

        _area.Text = NwnText.Strip(Session.Area?.Info.Name ?? "");
        if (Session.Area is { } area)
        {
            // Minutes are truncated to whole minutes; for example, 754 shows "12:34". Daytime is
            // 360 through 1079, that is 06:00 up to 18:00.
            int m = (int)area.ClockMinutes;
            _clock.Text = $"{m / 60:00}:{m % 60:00}";
            bool day = m >= 360 && m < 1080;
            _dayIcon.Texture = Icons.Get(day ? "sun" : "moon", 32);
            _dayIcon.SelfModulate = day ? Palette.AccentBright : Palette.Info;
        }
        // The FPS text is updated only while it is shown.
        _fps.Visible = ShowFps;
        if (ShowFps) _fps.Text = $"{Godot.Engine.GetFramesPerSecond()} FPS";
    }
}
