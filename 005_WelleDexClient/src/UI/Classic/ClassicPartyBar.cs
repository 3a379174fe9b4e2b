/*
 * Builds the party bar from a GUI frame model. The controlled character's portrait, health gauge
 * and command buttons are placed at named nodes of that frame, and party members are listed below
 * in a scrollable column. Refresh runs once on ready and again on every HUD state or journal
 * attention change. It updates the self portrait and button highlights, rebuilds member rows only
 * when the ordered party id list changes, and then pushes each member's vitals. LayoutMembers
 * positions the rows from the first visible index, which the scroll callback moves. Each row
 * redraws its bearing arrow from the camera and the members' relative positions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using WelleDex.Content;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Client.UI.HudParts;

namespace WelleDex.Client.UI.Classic;

public partial class ClassicPartyBar : Control
{
    /// <summary>
    /// Must be assigned before the bar enters the tree, because _Ready and State dereference it
    /// straight away.
    /// </summary>
    public ClassicContext Ctx;
    /// <summary>
    /// Rows in party order; the list index is the row index that scrolling works on.
    /// </summary>
    private readonly List<Member> _members = [];
    private GuiModelView? _frame;
    private PortraitView? _portrait;
    private HealthBar? _health;
    private GuiButton? _char, _jour;
    private ClassicScrollBar? _scroll;
    /// <summary>
    /// Index of the first shown row; LayoutMembers clamps it into the valid range.
    /// </summary>
    private int _first;
    /// <summary>
    /// Comma-joined ids of the party the rows were last built for. For ids 5 and 9 it is "5,9", so
    /// a reorder also counts as a change.
    /// </summary>
    private string _layout = "";
    private HBoxContainer? _effects;
    private HudState State => Ctx.State;

    /// <summary>
    /// A zero id is ignored. The casting interaction gets first claim on the click as a portrait
    /// target, and the id is selected only when it declines.
    /// </summary>
    private void SelectOrTarget(uint id)
    {
        if (id != 0 && !Ctx.Casting.Interaction.TargetPortrait(id))
            State.Select(id);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var a = Ctx.Assets;
        _frame = GuiModelView.Create(a, "pnl_party_bar");
        _frame.MouseFilter = MouseFilterEnum.Stop;
        AddChild(_frame);
        // The bar takes the frame's size so that Place can right-align it.
        Size = _frame.Size;

        _portrait = new PortraitView { Ctx = Ctx, Model = a.Model("pb_portrait"), LevelUpModel = a.Model("ctl_btn_pb_lvlup"), Large = true };
        // Left-click opens the level-up dialog while one is pending; otherwise it selects or
        // targets the controlled character.
        _portrait.Clicked = () => { if (State.CanLevelUp) Ctx.OpenLevelUp(); else SelectOrTarget(Ctx.Session.ControlledId); };
        _portrait.RightClicked = at => OpenRadial(Ctx.Session.ControlledId, at);
        AddChild(_portrait);
        _portrait.PlaceOrigin(Node("Portrait"));
        _health = new HealthBar { Assets = a, Model = a.Model("ctl_playr_health") };
        AddChild(_health);
        _health.PlaceOrigin(Node("Health"));

        Button("MapButton", "pb_but_map", "Map", () => Ctx.Hud.OpenMap?.Invoke());
        Button("InvButton", "pb_but_inv", "Inventory", () => Ctx.Hud.OpenInventory?.Invoke());
        _jour = Button("JourButton", "pb_but_jour", "Journal", () => Ctx.Hud.OpenJournal?.Invoke());
        Ctx.Journal.AttentionChanged += Refresh;
        // Unsubscribes when leaving the tree so a removed bar stops receiving journal events.
        TreeExiting += () => Ctx.Journal.AttentionChanged -= Refresh;
        _char = Button("CharButton", "pb_but_char", "Character Record", () => Ctx.Hud.OpenCharacter?.Invoke());
        Button("RestButton", "pb_but_rest", "Rest", () => Ctx.Hud.Rest?.Invoke());
        Button("SpellButton", "pb_but_spell", "Spellbook", () => Ctx.Hud.OpenSpellbook?.Invoke());
        Button("OptsButton", "pb_but_opts", "Options", () => Ctx.Hud.OpenMenu?.Invoke());

        _scroll = new ClassicScrollBar { Assets = a, Name = "PartyScroll", Visible = false, Step = 1 };
        _scroll.Scrolled = offset =>
        {
            // The scroll offset is a float rounded to a row index, so 2.4 gives row 2, and layout
            // reruns only when the index actually changes.
            int f = (int)MathF.Round(offset);
            if (f != _first) { _first = f; LayoutMembers(); }
        };
        AddChild(_scroll);

        var pvp = Button("PvpButton", "pb_but_pvp", "Player List", () => Ctx.Input.OpenPlayerList?.Invoke());
        pvp.Disabled = Ctx.Input.SinglePlayer;
        pvp.DisabledUvShift = new Vector2(0f, 0.5625f);

        // effect icons
        _effects = new HBoxContainer { Position = new Vector2(-480, 3), Size = new Vector2(476, 40),
            Alignment = BoxContainer.AlignmentMode.End, MouseFilter = MouseFilterEnum.Ignore };
        _effects.AddThemeConstantOverride("separation", 3);
        _effects.SetMeta("classic_effects", true);
        AddChild(_effects);
        // Hands the effects container to the first PlayerFx child of Main, if there is one.
        Ctx.Main.GetChildren().OfType<PlayerFx>().FirstOrDefault()?.SetEffectsHost(_effects);

        State.Changed += Refresh;
        // Same unhook-on-exit pairing as the journal subscription, followed by an initial Refresh
        // to fill the bar.
        TreeExiting += () => State.Changed -= Refresh;
        Refresh();
    }

    /// <summary>
    /// A frame node that is missing resolves to (0,0), the frame's top-left corner.
    /// </summary>
    private Vector2 Node(string name) => _frame!.Node(name) ?? Vector2.Zero;
    public Control Portrait => _portrait!;

    /// <summary>
    /// Creates a button, stores its tooltip under the "classic_hover" meta key, and places its
    /// origin at the frame node that shares the button's name.
    /// </summary>
    private GuiButton Button(string node, string model, string tip, System.Action pressed)
    {
        var b = GuiButton.Create(Ctx.Assets, model, "", "");
        b.Name = node;
        b.SetMeta("classic_hover", tip);
        b.Pressed += pressed;
        AddChild(b);
        b.PlaceOrigin(Node(node));
        return b;
    }

    /// The bar hangs off the right edge of the view, top flush.
    public void Place(Vector2 view) => Position = new Vector2(view.X - _frame!.Size.X - 1, 0);

    /// <summary>
    /// Rows that fit between the PartyMembers node and the scrollmax node plus 16 (538 when there
    /// is none), truncated and at least 1. With a top of 200 and a pitch of 66, 338/66 gives 5.
    /// </summary>
    private int VisibleRows(float pitch)
    {
        float top = Node("PartyMembers").Y;
        float bottom = _frame!.Node("scrollmax") is { } s ? s.Y + 16f : 538f;
        return Math.Max(1, (int)((bottom - top) / pitch));
    }

    private void Refresh()
    {
        // Without a Self entry, the portrait and health gauge keep their previous values.
        if (State.Self is { } self)
        {
            _portrait!.Portrait = self.Portrait;
            _portrait.Override = State.Paused ? "po_pause" : null;
            _portrait.Dead = self.Dead;
            _portrait.Tip = Tip(self);
            _portrait.LevelUp = State.CanLevelUp;
            // HP over max HP, clamped to 0..1, so 30/120 gives 0.25; a zero max HP shows a full
            // gauge.
            _health!.Fraction = self.MaxHp > 0 ? Math.Clamp((float)self.Hp / self.MaxHp, 0, 1) : 1f;
        }
        // Highlights the buttons while level-up or journal attention is pending. When the flag
        // clears, the button is queued for a redraw to drop the highlight.
        _char!.ForcedState = State.CanLevelUp ? "encouraged" : null;
        if (!State.CanLevelUp) _char.QueueRedraw();
        _jour!.ForcedState = Ctx.Journal.Attention ? "encouraged" : null;
        if (!Ctx.Journal.Attention) _jour.QueueRedraw();

        string layout = string.Join(",", State.Party.Select(p => p.Id));
        if (layout != _layout)
        {
            _layout = layout;
            // Old rows are freed and new ones built, one per party entry, in party order.
            foreach (var m in _members) m.QueueFree();
            _members.Clear();
            foreach (var p in State.Party)
            {
                var m = new Member { Bar = this, Id = p.Id };
                AddChild(m);
                _members.Add(m);
            }
            LayoutMembers();
        }
        // Vitals are matched to rows by id on every refresh; a row whose id is no longer in the
        // party is skipped.
        foreach (var m in _members)
        {
            var v = State.Party.FirstOrDefault(p => p.Id == m.Id);
            if (v != null) m.Show(v, State.Selected == v.Id, State.Leader == v.Id);
        }
    }

    private void LayoutMembers()
    {
        var first = Node("PartyMembers");
        // The row pitch comes from the first row, or 66 when there are no rows.
        float pitch = _members.Count > 0 ? _members[0].Pitch : 66;
        int visible = VisibleRows(pitch);
        // Keeps the last page full: with 8 members and 5 visible rows, _first stays within 0..3.
        _first = Math.Clamp(_first, 0, Math.Max(0, _members.Count - visible));
        for (int i = 0; i < _members.Count; i++)
        {
            var m = _members[i];
            // Rows above _first get a negative r, so they are hidden while still being positioned.
            int r = i - _first;
            m.Visible = r >= 0 && r < visible;
            m.Position = new Vector2(first.X, first.Y + r * pitch);
        }
        // The scroll bar shows whenever any member exists, even when every row fits.
        _scroll!.Visible = _members.Count > 0;
        if (_members.Count == 0) return;
        // The bar's top sits one arrow height (16) above the scrollmin node, which falls back to
        // (63,199).
        var o = _frame!.Node("scrollmin") ?? new Vector2(63, 199);
        float arrow = 16;
        _scroll.Position = new Vector2(o.X, o.Y - arrow);
        // The height ends at the bottom of the last shown row. For rows starting at y 200, 3
        // members with pitch 66 end at 398, so a bar at y 183 is 215 high.
        _scroll.Size = new Vector2(_frame.Size.X - o.X, first.Y + Math.Min(visible, _members.Count) * pitch - _scroll.Position.Y);
        // Page, Total and Offset are all counted in rows.
        _scroll.Page = visible;
        _scroll.Total = _members.Count;
        _scroll.Offset = _first;
        _scroll.QueueRedraw();
    }

    /// <summary>
    /// Name, plus a second line for the area when it is non-empty; HoverLines splits on that
    /// newline.
    /// </summary>
    private static string Tip(Vitals v) => v.Area.Length > 0 ? $"{v.Name}\n{v.Area}" : v.Name;
    /// <summary>
    /// Opens the radial menu only for a nonzero id found among the session objects.
    /// </summary>
    private void OpenRadial(uint id, Vector2 at) { if (id != 0 && Ctx.Session.Objects.TryGetValue(id, out var o)) Ctx.Interaction.OpenRadial?.Invoke(o, at); }

    // -- portrait -----------------------------------------------------------

    private sealed partial class PortraitView : Control, IClassicHover
    {
        public ClassicContext Ctx = null!;
        public GuiModel? Model;
        public GuiModel? LevelUpModel;
        public bool Large;
        public bool Dead;
        public bool LevelUp;
        public string? Override;
        public string Portrait = "";
        public string Tip = "";
        public System.Action? Clicked;
        public System.Action<Vector2>? RightClicked;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            // Without a model, the view uses 64x100 bounds that start 100 above the origin.
            var b = Model?.Bounds ?? new Rect2(0, -100, 64, 100);
            Size = b.Size;
        }

        /// <summary>
        /// The point that PlaceOrigin aligns: the negated model bounds position, or the bottom-left
        /// corner when there is no model.
        /// </summary>
        private Vector2 Origin => Model is { } m ? -m.Bounds.Position : new Vector2(0, Size.Y);
        public void PlaceOrigin(Vector2 p) => Position = p - Origin;
        /// <summary>
        /// Redraws every frame because the hover tint is computed inside _Draw from the mouse
        /// position.
        /// </summary>
        public override void _Process(double delta) => QueueRedraw();

        public override void _Draw()
        {
            var assets = Ctx.Assets;
            var drawn = new Rect2(Vector2.Zero, Size);
            // The level-up model's PortraitPlane mesh is used only while a level-up is pending and
            // no override texture is set.
            var plane = Override == null && LevelUp
                ? LevelUpModel?.Rest.Meshes.FirstOrDefault(m => m.Node.StartsWith("PortraitPlane", StringComparison.OrdinalIgnoreCase))
                : null;
            // Texture precedence: override, then the level-up plane texture, then the portrait
            // name plus "m" when large or "s" otherwise, then none.
            var tex = Override != null ? assets.Texture(Override)
                : plane != null ? assets.Texture(plane.Texture)
                : Portrait.Length > 0 ? assets.Texture(Portrait + (Large ? "m" : "s"))
                : null;
            // With no texture, the frame model itself is drawn instead.
            if (tex == null)
            {
                if (Model != null)
                    GuiDraw.Model(this, assets, Model.Rest, Origin, Colors.White);
                return;
            }
            var mesh = plane ?? Model?.Rest.Meshes.FirstOrDefault();
            // The source rect is cropped to the mesh's largest UVs, capped at 1. A 128x256 texture
            // with a max UV Y of 0.78 gives 128x199.68; with no mesh, the full width and 0.78 of
            // the height are used.
            float cut = mesh?.Uvs.Max(u => u.X) ?? 1f;
            float cutY = mesh?.Uvs.Max(u => u.Y) ?? 0.78f;
            var src = new Rect2(0, 0, tex.GetWidth() * Math.Min(1f, cut), tex.GetHeight() * Math.Min(1f, cutY));
            // The dead grey tint takes priority over the hover highlight.
            var tint = Dead ? new Color(0.45f, 0.45f, 0.45f) : IsHovered() ? GuiDraw.Hilite : Colors.White;
            DrawTextureRectRegion(tex, drawn, src, tint);
        }

        private bool IsHovered() => GetGlobalRect().HasPoint(GetGlobalMousePosition());

        public override void _GuiInput(InputEvent e)
        {
            // Only presses are handled; releases and other events fall through unaccepted.
            if (e is not InputEventMouseButton { Pressed: true } mb) return;
            if (mb.ButtonIndex == MouseButton.Left) { Clicked?.Invoke(); AcceptEvent(); }
            else if (mb.ButtonIndex == MouseButton.Right) { RightClicked?.Invoke(mb.GlobalPosition); AcceptEvent(); }
        }

        /// <summary>
        /// Returns null when there is no tip, so nothing is shown.
        /// </summary>
        public string[]? HoverLines() => Tip.Length > 0 ? Tip.Split('\n') : null;
        public bool HoverInstant => true;
    }

    // -- health bar ---------------------------------------------------------

    /// The health gauge model, drawn squeezed into the lower `Fraction` of its height.
    private sealed partial class HealthBar : Control
    {
        public ClassicAssets Assets = null!;
        private GuiModel? _model;
        /// <summary>
        /// Setting the model resizes the control to its bounds, or to 7x100 without one.
        /// </summary>
        public GuiModel? Model { get => _model; set { _model = value; Size = _model?.Bounds.Size ?? new Vector2(7, 100); } }
        private float _fraction = 1f;
        public float Fraction
        {
            get => _fraction;
            // Changes below 0.001 are ignored and trigger no redraw.
            set { if (Math.Abs(_fraction - value) < 0.001f) return; _fraction = value; QueueRedraw(); }
        }

        public HealthBar()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
        }

        private Vector2 Origin => _model is { } m ? -m.Bounds.Position : new Vector2(0, Size.Y);
        public void PlaceOrigin(Vector2 p) => Position = p - Origin;

        public override void _Draw()
        {
            if (_model is null || _fraction <= 0) return;
            float h = Size.Y;
            // Scales vertically by the fraction and shifts down by the lost height, so the gauge
            // shrinks toward its bottom. With a height of 100 and a fraction of 0.25, it shifts 75
            // and scales by 0.25.
            DrawSetTransform(new Vector2(0, h * (1 - _fraction)), 0, new Vector2(1, _fraction));
            GuiDraw.Model(this, Assets, _model.Rest, Origin, Colors.White);
            // Resets the transform so later drawing on this item is unaffected.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
    }

    // -- one member ---------------------------------------------------------

    private sealed partial class Member : Control
    {
        /// <summary>
        /// Bar and Id must be set before the row is added, because _Ready reads both.
        /// </summary>
        public ClassicPartyBar Bar = null!;
        public uint Id;
        private GuiModelView? _frame;
        private PortraitView? _portrait;
        private HealthBar? _health;
        private GuiModelView? _leader;
        private GuiModel? _locator;
        private Control? _arrow;
        private Control? _name;
        private ClassicText? _font;
        private Vector2 _pos;
        /// <summary>
        /// The distance between rows; _Ready replaces it from the frame's NextLink node when
        /// present.
        /// </summary>
        public float Pitch = 66f;

        private static readonly Color NameColor = new(0.8f, 0.8f, 0.8f);
        private static int NameSize => Settings.Current.Interface.HighResolutionFont ? 13 : 11;
        private const float NameRoom = 56f;
        private string _text = "";

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            var a = Bar.Ctx.Assets;
            _frame = GuiModelView.Create(a, "pb_pnl_member");
            AddChild(_frame);
            Size = _frame.Size;
            // The pitch is NextLink's y minus the frame origin's y.
            if (_frame.Node("NextLink") is { } next) Pitch = next.Y - _frame.Origin.Y;

            _portrait = new PortraitView { Ctx = Bar.Ctx, Model = a.Model("pb_mbr_pic") };
            // Copies the id into a local so both click handlers capture its value at creation.
            uint id = Id;
            _portrait.Clicked = () => Bar.SelectOrTarget(id);
            _portrait.RightClicked = at => Bar.OpenRadial(id, at);
            AddChild(_portrait);
            _portrait.PlaceOrigin(_frame.Node("PartyMember") ?? new Vector2(6, 53));

            _health = new HealthBar { Assets = a, Model = a.Model("ctl_party_health") };
            AddChild(_health);
            _health.PlaceOrigin(_frame.Node("Health") ?? new Vector2(4, 53));

            _locator = a.Model("pb_mbr_pos");
            _pos = _frame.Node("Pos") ?? new Vector2(49, 15);
            _arrow = new Control { MouseFilter = MouseFilterEnum.Ignore };
            _arrow.Draw += DrawArrow;
            AddChild(_arrow);

            _font = ClassicText.For(a, size: NameSize);
            var origin = _frame.Node("Text") ?? new Vector2(5, 67);
            _name = _font.CreateLayer(this, DrawName);
            _name.ClipContents = true;
            // Puts the clipped name layer above the text node, by the font ascent plus padding.
            _name.Position = new Vector2(origin.X, origin.Y - 2 - _font.Ascent - 2);
            _name.Size = new Vector2(Size.X - origin.X - 1, _font.Ascent + 6);
        }

        /// <summary>
        /// Strips the name, then grows a prefix until its measured width reaches NameRoom. The
        /// result is the shortest prefix that reaches 56, or the whole name if it never does.
        /// </summary>
        private string Fit(string name)
        {
            name = NwnText.Strip(name ?? "");
            int n = 0;
            while (n < name.Length && _font!.MeasureTracked(name[..n]) < NameRoom) n++;
            return name[..n];
        }

        private void DrawName(CanvasItem ci) => _font!.DrawLineTracked(ci, new Vector2(0, 2), _text, NameColor);

        public override void _Process(double delta)
        {
            var a = Angle();
            // Redraws the arrow when the angle appears, disappears, or moves by 0.01 radians or
            // more.
            if (a != _angle && !(a is { } x && _angle is { } y && MathF.Abs(x - y) < 0.01f))
            {
                _angle = a;
                _arrow!.QueueRedraw();
            }
        }

        private float? _angle;

        /// member bearing = atan2(dot(rel, camera.right), dot(rel, camera.forward))
        private float? Angle()
        {
            var session = Bar.Ctx.Session;
            // Null when there is no controlled object, or when the member is not in Objects or has
            // been freed.
            if (session.Controlled is not { } me || !session.Objects.TryGetValue(Id, out var other) || !GodotObject.IsInstanceValid(other)) return null;
            var cam = GetViewport()?.GetCamera3D();
            if (cam is null) return null;
            var rel = other.GlobalPosition - me.GlobalPosition;
            // Flattens the camera axes onto the horizontal plane; forward is the negated basis Z.
            var right = cam.GlobalTransform.Basis.X; right.Y = 0;
            var forward = -cam.GlobalTransform.Basis.Z; forward.Y = 0;
            // A degenerate axis, such as a camera looking straight down, yields no bearing.
            if (right.LengthSquared() < 1e-6f || forward.LengthSquared() < 1e-6f) return null;
            float x = rel.Dot(right.Normalized()), z = rel.Dot(forward.Normalized());
            // 0 means straight ahead and positive means to the right, so a member directly right
            // gives π/2. Members at the same spot give 0.
            return x * x + z * z < 1e-6f ? 0f : MathF.Atan2(x, z);
        }

        private void DrawArrow()
        {
            if (_locator is null || _angle is not { } a) return;
            // Rotates the locator model by the bearing around the _pos point.
            _arrow!.DrawSetTransform(_pos, a);
            GuiDraw.Model(_arrow, Bar.Ctx.Assets, _locator.Rest, Vector2.Zero, Colors.White);
            _arrow.DrawSetTransform(Vector2.Zero);
        }

        public void Show(Vitals v, bool selected, bool leader)
        {
            _portrait!.Portrait = v.Portrait;
            _portrait.Dead = v.Dead;
            _portrait.Tip = Tip(v);
            _health!.Fraction = v.MaxHp > 0 ? Math.Clamp((float)v.Hp / v.MaxHp, 0, 1) : 1f;
            // Compares the old text with the newly fitted one while storing the new one, and
            // redraws the name only on a change.
            if (_text != (_text = Fit(v.Name))) _name!.QueueRedraw();
            // The leader icon is created the first time the member is leader; after that it is
            // only shown or hidden.
            if (leader && _leader is null)
            {
                _leader = GuiModelView.Create(Bar.Ctx.Assets, "ctl_party_leader");
                AddChild(_leader);
                _leader.PlaceOrigin(_frame!.Node("Properties") ?? new Vector2(39, 53));
            }
            if (_leader is not null) _leader.Visible = leader;
            // Modulate tints the whole row, children included, while the member is selected.
            Modulate = selected ? GuiDraw.Hilite : Colors.White;
        }
    }
}
