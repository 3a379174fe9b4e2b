/*
 * Two HUD panels that redraw whenever HudState raises Changed: PlayerFrame shows the controlled
 * character's name, level, health, experience and portrait, and PartyFrames shows one compact row
 * per party member. Both read Session and State and subscribe in _Ready, so those fields must be
 * set before the node enters the tree. A left click on a portrait is offered first to the
 * TargetPortrait hook, and the panel's own action runs only if the hook does not return true.
 * PlayerFrame also pulses its level badge every frame while a level-up is available.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.HudParts;

/// <summary>The controlled character: a glass panel with portrait, name + level, pooled bars and the effect row.</summary>
public partial class PlayerFrame : PanelContainer
{
    public ClientSession Session = null!;
    public HudState State = null!;
    public HBoxContainer Effects = null!;
    /// <summary>Plugin hooks consulted first in portrait clicks; returning true claims the click.</summary>
    public System.Func<uint, bool>? TargetPortrait;

    public override void _Ready()
    {
        // Refresh runs only when the state reports a change, not every frame.
        State.Changed += Refresh;
        MouseFilter = MouseFilterEnum.Stop;
        GuiInput += OnPortraitInput;
    }

    private void OnPortraitInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // A missing hook gives null, which is not true, so the click falls through to opening
            // the character pane.
            if (TargetPortrait?.Invoke(Session.ControlledId) == true) return;
            OpenCharacter?.Invoke();
        }
    }

    private void OnBadgeInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && State.CanLevelUp)
        {
            OpenLevelUp?.Invoke();
        }
    }

    /// <summary>Opens the character pane on a portrait click.</summary>
    public System.Action? OpenCharacter;

    /// <summary>"You can level up" ring: the HUD already knows the XP threshold.</summary>
    public System.Action? OpenLevelUp;

    private TextureRect? _portrait;
    private Label? _name, _level;
    private PanelContainer? _badge;
    private Bar? _hp, _xp;
    /// <summary>
    /// Starts at a sentinel so the first Refresh with a character loads its portrait, unless the
    /// real key equals it.
    /// </summary>
    private string _shownPortrait = "\0";

    private void Refresh()
    {
        var me = State.Self;
        // With no controlled character the frame hides and returns before touching any widget.
        Visible = me != null;
        if (me == null) return;
        _name!.Text = me.Name;
        _level!.Text = State.CanLevelUp ? $"LEVEL {State.Level}  ▲" : $"LEVEL {State.Level}";
        _badge!.TooltipText = State.CanLevelUp ? "A new level is waiting: click to level up" : $"Level {State.Level}";
        // The bar fill is floored at 0, but the text below shows the raw Hp, which may be
        // negative.
        _hp!.Set(System.Math.Max(0, me.Hp), me.MaxHp, me.TempHp);
        _hp.TextOverride = me.TempHp > 0 ? $"{me.Hp} (+{me.TempHp}) / {me.MaxHp}" : $"{me.Hp} / {me.MaxHp}";
        // The bar shows progress within the current level: with XpLevel 1000, XpNext 3000 and Xp
        // 1800, span is 2000 and fill is 800. Max(1) keeps span positive if XpNext is not above
        // XpLevel, and Clamp keeps the fill within 0..span.
        int span = System.Math.Max(1, State.XpNext - State.XpLevel);
        _xp!.Set(System.Math.Clamp(State.Xp - State.XpLevel, 0, span), span);
        _xp.TooltipText = $"Experience {State.Xp:N0} / {State.XpNext:N0}";
        // The dead marker is part of the key, so dying or reviving reloads the portrait even when
        // the image name is unchanged.
        string key = me.Portrait + (me.Dead ? "!" : "");
        if (key != _shownPortrait)
        {
            _shownPortrait = key;
            Portraits.Show(_portrait!, Session.Content, me.Portrait, me.Dead);
        }
    }
    private double _pulse;
    private StyleBoxFlat? _glow;

    public override void _Process(double delta)
    {
        if (!State.CanLevelUp)
        {
            // Restores the dim badge once and clears _glow, so later frames skip this branch's
            // work.
            if (_glow != null) { _glow = null; _badge!.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, .45f), 10, Palette.AccentDim, borderWidth: 1, padX: 8)); }
            return;
        }
        _pulse += delta * 3;
        // _pulse advances 3 radians per second, so v swings between 0.3 and 1.0 and the glow alpha
        // between 0.31 and 0.45.
        float v = 0.65f + 0.35f * Mathf.Sin((float)_pulse);
        _glow ??= Styles.Box(Palette.Accent, 10, Palette.AccentBright, borderWidth: 1, padX: 8);
        _glow.BgColor = Palette.Accent with { A = 0.25f + 0.2f * v };
        // The same glow box is mutated each frame and only re-assigned when the badge is showing a
        // different stylebox.
        if (_badge!.GetThemeStylebox("panel") != _glow) _badge.AddThemeStyleboxOverride("panel", _glow);
    }
}

/// <summary>The compact party rows, stacked.</summary>
public partial class PartyFrames : VBoxContainer
{
    public ClientSession Session = null!;
    public HudState State = null!;
    /// <summary>Portrait-click hook for plugins (see PlayerFrame.TargetPortrait).</summary>
    public System.Func<uint, bool>? TargetPortrait;
    /// <summary>Right-clicked a member row.</summary>
    public System.Action<uint, Godot.Vector2>? OpenRadial;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 6);
        // The stack itself lets clicks through; only the rows, which Stop the mouse, react.
        MouseFilter = MouseFilterEnum.Ignore;
        State.Changed += Refresh;
    }

    /// <summary>
    /// Comma-joined member ids in party order, e.g. "4,7,9", used to spot membership or order
    /// changes.
    /// </summary>
    private string _layout = "";
    private readonly System.Collections.Generic.Dictionary<uint, (Bar Hp, TextureRect Face, Label Name, PanelContainer Row)> _rows = new();

    private void Refresh()
    {
        string layout = string.Join(",", System.Linq.Enumerable.Select(State.Party, p => p.Id));
        if (layout != _layout)
        {
            _layout = layout;
            // Any change of ids or order frees every row and rebuilds them all; QueueFree defers
            // the actual deletion to the end of the frame.
            foreach (var child in GetChildren()) child.QueueFree();
            _rows.Clear();
            foreach (var p in State.Party) _rows[p.Id] = Build(p);
        }
        foreach (var p in State.Party)
        {
            if (!_rows.TryGetValue(p.Id, out var r)) continue;
            r.Hp.Set(System.Math.Max(0, p.Hp), p.MaxHp);
            r.Name.Text = (p.Id == State.Leader ? "★ " : "") + p.Name;
            // A fresh Hud stylebox is made on each refresh; only the selected member's copy gets
            // the accent border.
            r.Row.AddThemeStyleboxOverride("panel", State.Selected == p.Id ? WithBorder(Styles.Hud(pad: 8)) : Styles.Hud(pad: 8));
            Portraits.Show(r.Face, Session.Content, p.Portrait, p.Dead);
        }
    }

    private static StyleBoxFlat WithBorder(StyleBoxFlat s) { s.BorderColor = Palette.Accent; return s; }

    private (Bar Hp, TextureRect Face, Label Name, PanelContainer Row) Build(Vitals p)
    {
        var row = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(214, 0) };
        Ui.Glass(row, Styles.Hud(pad: 8));
        // Each row's handler keeps its own member id.
        uint id = p.Id;
        row.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                // Plugins get first claim on a portrait click
                if (TargetPortrait?.Invoke(id) != true) State.Select(id);
            }
            else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } rb)
            {
                OpenRadial?.Invoke(id, rb.GlobalPosition);
                // Marks the right click handled so it goes no further up the tree.
                row.AcceptEvent();
            }
        };
        var box = Ui.HBox(8);
        row.AddChild(box);
        var face = Portraits.View(new Vector2(30, 38), 5);
        box.AddChild(face);
        var col = Ui.VBox(4);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        box.AddChild(col);
        var name = Ui.Text(p.Name, Ui.TextStyle.Small, Palette.Text, 13);
        name.ClipText = true;
        col.AddChild(name);
        var hp = new Bar { CustomMinimumSize = new Vector2(0, 7), ShowText = false, Radius = 3 };
        col.AddChild(hp);
        // The tooltip comes from the associate kind; any other kind says "Party member" for a
        // player character and is empty otherwise.
        row.TooltipText = (Associate)p.Associate switch
        {
            Associate.Henchman => "Henchman",
            Associate.Companion => "Animal companion",
            Associate.Familiar => "Familiar",
            Associate.SummonedCreature => "Summoned",
            Associate.Domination => "Dominated",
            _ => p.Pc ? "Party member" : "",
        };
        AddChild(row);
        return (hp, face, name, row);
    }
}
