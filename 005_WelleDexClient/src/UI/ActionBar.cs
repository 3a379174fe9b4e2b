/*
 * Drives a twelve-cell, three-page quickbar HUD for whichever creature the session currently
 * controls. When that creature changes, _Process calls Load, which clears every page and asks the
 * server for the stored layout. OnNotify then imports that reply, merges a per-owner local JSON
 * cache into it, or installs a default layout through AutoFill. Every later edit goes through Set,
 * which writes _bars and calls Save to send the changes reported by the shared QuickbarSync and,
 * once the server mirror is confirmed, rewrite the local cache. The nested views draw cells and
 * send clicks, keys, drags and drops back to UseSlot and Set, and UseSlot does nothing until the
 * sync is ready.
 */
using System.Linq;
using Godot;
using WelleDex.Content;
using WelleDex.Client.Preferences;

namespace WelleDex.Client.UI
{
    /// The quickbar: 12 slots on three banked bars, used by bound keys or clicks;
    /// holding Shift or Ctrl switches to bar 2 or 3.
    public partial class ActionBar : Control
    {
        /// <summary>
        /// Slots and Pages size every array below. A flat index i maps to page i / Slots and cell i
        /// % Slots, so flat index 14 is page 1, cell 2, and the whole bar holds 36 cells.
        /// </summary>
        public const int Slots = 12, Pages = 3;
        public WelleDex.Client.Gameplay.ClientSession Session;
        public AbilityBook Book { get; private set; }
        public AbilityUser User { get; private set; }
        public SpellCasting Casting;
        /// <summary>
        /// Indexed as _bars[page][cell], and a null entry is an empty cell. The outer and inner
        /// arrays are created once and later cleared in place, never replaced, so the views can
        /// read them directly.
        /// </summary>
        private readonly BarSlot[][] _bars = Enumerable.Range(0, Pages).Select(_ => new BarSlot[Slots]).ToArray();
        private readonly ActionSlotView[] _views = new ActionSlotView[Slots];
        private PageIndicator _pager;
        private PanelContainer _panel;
        private Label _hint;
        /// <summary>
        /// The page shown when no modifier is held. Page can temporarily be 1 or 2 while Shift or
        /// Ctrl is down, and it falls back to this value when the key is released.
        /// </summary>
        private int _basePage;
        public System.Collections.Generic.IReadOnlyList<ActionSlotView> SlotViews => _views;
        public int Page { get; private set; }
        /// <summary>
        /// Name and id of the creature whose layout is loaded. An empty name means nothing is
        /// loaded: Save refuses to run, and the next _Process frame with a named creature triggers
        /// Load.
        /// </summary>
        private string _owner = "";
        private uint _ownerId;
        /// <summary>
        /// _loaded allows Save to run. _importing marks the first server reply after Load as one
        /// that may replace the cells. _fillDefaults holds an AutoFill until the book is loaded.
        /// _awaitingServer separates that reply from server-pushed updates.
        /// </summary>
        private bool _loaded;
        private bool _importing;
        private bool _fillDefaults;
        private bool _awaitingServer;
        /// <summary>
        /// _localSaved records that a local cache file was actually read. _localCache records
        /// whether the server allows local caching, and it counts as allowed when the reply omits
        /// the flag.
        /// </summary>
        private bool _localSaved, _localCache;
        /// <summary>
        /// Seconds left for the current notice. The hint fades out over the last 0.4 seconds.
        /// </summary>
        private double _noticeFor;
        /// <summary>
        /// Set by a drop that came from another cell, so that the source cell's drag-end handler
        /// does not also empty it. The handler resets it afterwards.
        /// </summary>
        private bool _dropHandled;
        private readonly WelleDex.Client.Gameplay.QuickbarSync _sync = new();

        public override void _Ready()
        {
            (Book, User) = AbilityServices.For(Session, Casting);
            MouseFilter = MouseFilterEnum.Ignore;
            _panel = Kit.Ui.Glass(new PanelContainer(), Kit.Styles.Hud(6, 10), 0.8f);
            AddChild(_panel);
            var bar = Kit.Ui.HBox(4);
            bar.MouseFilter = MouseFilterEnum.Ignore;
            _panel.AddChild(bar);
            _pager = new PageIndicator { Bar = this };
            bar.AddChild(_pager);
            for (int i = 0; i < Slots; i++)
            {
                // Inserts a narrow spacer before cells 4 and 8, so the twelve cells appear as
                // three groups of four.
                if (i is 4 or 8) bar.AddChild(new Control { CustomMinimumSize = new Vector2(6, 0), MouseFilter = MouseFilterEnum.Ignore });
                _views[i] = new ActionSlotView { Bar = this, Index = i };
                bar.AddChild(_views[i]);
            }
            var edit = Kit.IconButton.Create("feat", "Abilities (K): feats, skills, items, emotes · drag them onto the bar",
                30, 16, () => User.ToggleAbilitiesWindow?.Invoke());
            edit.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            bar.AddChild(edit);
            _hint = Kit.Ui.Text("", Kit.Ui.TextStyle.Strong, Kit.Palette.AccentBright, 13);
            _hint.AddThemeStyleboxOverride("normal", Kit.Styles.Box(Kit.Palette.Bg0 with { A = 0.85f }, 12, Kit.Palette.AccentDim,
                1, 14, 4, 8, 0.45f));
            _hint.Visible = false;
            AddChild(_hint);
            // Re-running Fit on each panel resize keeps this control's minimum size equal to the
            // panel's, which is what the parent container lays out.
            _panel.Resized += Fit;
            Fit();
            // When not inside a container, the bar anchors itself to the bottom centre, 12 pixels
            // above the edge. The offsets read CustomMinimumSize, so Fit must already have run.
            if (GetParent() is not Container)
            {   // standalone use
                AnchorLeft = AnchorRight = 0.5f; AnchorTop = AnchorBottom = 1f;
                GrowHorizontal = GrowDirection.Both; GrowVertical = GrowDirection.Begin;
                OffsetLeft = -CustomMinimumSize.X / 2f;
                OffsetRight = CustomMinimumSize.X / 2f;
                OffsetTop = -CustomMinimumSize.Y - 12f;
                OffsetBottom = -12f;
            }
            // Installs Notice as the feedback sink only if nothing else has claimed it.
            User.Feedback ??= Notice;
            Book.Changed += OnBookChanged;
            User.Used += OnUsed;
            Session.NotifyReceived += OnNotify;
            Session.ControlledChanged += ResetControl;
            // Removes the session and book handlers on exit so that a freed bar is not called by
            // objects that live longer than it.
            TreeExiting += () =>
            {
                Session.NotifyReceived -= OnNotify;
                Session.ControlledChanged -= ResetControl;
                Book.Changed -= OnBookChanged; User.Used -= OnUsed;
            };
        }

        /// <summary>
        /// Runs when the controlled creature changes. It wipes every flag and cell and blanks
        /// _owner, so the next _Process frame sees a mismatch and calls Load for the new creature.
        /// </summary>
        private void ResetControl(uint controlled)
        {
            _owner = "";
            _ownerId = 0;
            _loaded = _importing = _fillDefaults = _awaitingServer = _localCache = _localSaved = false;
            _sync.Reset();
            foreach (var page in _bars) System.Array.Clear(page);
            Page = _basePage = 0;
            Redraw();
        }

        /// <summary>
        /// Sizes both the control and the panel to the panel's combined minimum, so the bar always
        /// hugs its cells.
        /// </summary>
        private void Fit()
        {
            Vector2 min = _panel.GetCombinedMinimumSize();
            CustomMinimumSize = min;
            _panel.Size = min;
        }

        public override void _Process(double delta)
        {
            string controlled = Session.Controlled?.DisplayName ?? "";
            // A change of either name or id reloads the bar, so two creatures with the same
            // display name still get separate layouts. A creature with an empty name never loads
            // one.
            if (controlled.Length > 0 && (controlled != _owner || Session.ControlledId != _ownerId))
            {
                _owner = controlled;
                _ownerId = Session.ControlledId;
                Load();
                Book.Refresh();
                // The spellbook request is sent alongside the quickbar load so that spell uses can
                // be drawn once its notify arrives.
                Session.Request("spellbook");
            }
            // Ctrl takes priority over Shift, so holding both shows page 2, the third bar.
            // Otherwise the base page is shown.
            int page = Input.IsKeyPressed(Key.Ctrl) ? 2 : Input.IsKeyPressed(Key.Shift) ? 1 : _basePage;
            if (page != Page) { Page = page; Redraw(); }
            // The targeting prompt needs both User.TargetingFor and an active interaction target,
            // and it wins over any pending notice.
            bool targeting = User.TargetingFor != null && Casting.Interaction.Targeting != null;
            if (_noticeFor > 0) _noticeFor -= delta;
            string text = targeting ? "Choose a target for " + User.TargetingFor + "  ·  right-click to cancel" : _noticeFor > 0 ? _notice : null;
            _hint.Visible = text != null;
            if (text != null)
            {
                _hint.Text = text;
                _hint.AddThemeColorOverride("font_color", targeting ? Kit.Palette.AccentBright : Kit.Palette.Warning);
                _hint.Size = _hint.GetMinimumSize();
                _hint.Position = new Vector2((Size.X - _hint.Size.X) / 2f, -_hint.Size.Y - 10f);
                // A notice is fully opaque until its last 0.4 seconds. For example, with 0.2
                // seconds left its alpha is 0.2 / 0.4 = 0.5, while the targeting prompt always
                // stays at 1.
                _hint.Modulate = new Color(1, 1, 1, targeting ? 1f : (float)System.Math.Clamp(_noticeFor / 0.4, 0, 1));
            }
        }

        // Quickbar keys fire from unhandled input, except while chat is being typed.
        public override void _UnhandledInput(InputEvent e)
        {
            // Ignores key releases, autorepeat, anything with Alt held, and all keys while chat
            // input is being typed.
            if (e is not InputEventKey key || !key.Pressed || key.Echo || key.AltPressed || WelleDex.Client.UI.DM.ChatInput.Typing) return;
            // Prefers the physical keycode so bindings follow key position, and falls back to
            // Keycode. The match is made on the key's name string.
            string code = (key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode).ToString();
            BindingSet bindings = Settings.Bindings;
            // Each quickbar action has two bindings, 0 and 1. The first slot and binding that
            // match fire, and the event is then marked handled.
            for (int index = 0; index < Slots; index++) for (int b = 0; b < 2; b++)
            {
                KeyBind k = bindings.Get(ActionCatalog.Quickbar(index), b);
                if (k != null && !k.IsEmpty && !k.Alt && k.Key == code)
                {
                    // Chooses the page from the modifiers on this event, using the same priority
                    // as _Process, rather than from the displayed Page.
                    int page = key.CtrlPressed ? 2 : key.ShiftPressed ? 1 : _basePage;
                    UseSlot(page, index);
                    GetViewport().SetInputAsHandled();
                    return;
                }
            }
        }

        // Three banked bars - click a pip to set the base, hold Shift/Ctrl for 2/3.
        private sealed partial class PageIndicator : Control
        {
            public ActionBar Bar;
            public override void _Ready()
            {
                CustomMinimumSize = new Vector2(18, 50);
                TooltipText = "bars";
                MouseFilter = MouseFilterEnum.Stop;
            }
            /// <summary>
            /// Pips sit 11 pixels apart, with the middle one 6 pixels below centre. At the 50-pixel
            /// height that puts them at y = 20, 31 and 42, leaving room for the number above them.
            /// </summary>
            private float PipY(int i) => Size.Y / 2f + 6f + (i - 1) * 11;
            public override void _Draw()
            {
                var bold = Kit.Fonts.UiBold;
                string number = (Bar.Page + 1).ToString();
                // The page number above the top pip is dim when it equals the base page, and
                // bright while a modifier is showing another bar.
                var measure = bold.GetStringSize(number, HorizontalAlignment.Left, -1, Slots);
                DrawString(bold, new Vector2((Size.X - measure.X) / 2f, PipY(0) - 9f), number, HorizontalAlignment.Left, -1, Slots,
                    Bar.Page == Bar._basePage ? Kit.Palette.TextSecondary : Kit.Palette.AccentBright);
                for (int i = 0; i < Pages; i++)
                {
                    bool current = i == Bar.Page;
                    var p = new Vector2(Size.X / 2f, PipY(i));
                    if (current) DrawCircle(p, 5.5f, Kit.Palette.Accent with { A = 0.25f });
                    DrawCircle(p, current ? 3.5f : 2.5f, current ? Kit.Palette.AccentBright : Kit.Palette.TextMuted);
                    // When a modifier is showing a different bar, a ring marks the base page so
                    // the player can see where the bar will return.
                    if (i == Bar._basePage && !current) DrawArc(p, 5f, 0, Mathf.Tau, 16, Kit.Palette.AccentDim, 1, true);
                }
            }
            public override void _GuiInput(InputEvent e)
            {
                if (e is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left && m.Pressed)
                {
                    int nearest = 0;
                    // Picks the pip nearest the click vertically. A strict less-than means a tie
                    // keeps the lower index.
                    for (int i = 1; i < Pages; i++) if (System.Math.Abs(m.Position.Y - PipY(i)) < System.Math.Abs(m.Position.Y - PipY(nearest))) nearest = i;
                    Bar.SetBasePage(nearest);
                    AcceptEvent();
                }
                else if (e is InputEventMouseButton w && w.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown && w.Pressed)
                {
                    // Wheel down adds 1 and wheel up adds Pages - 1, which is minus one modulo 3.
                    // From page 0, scrolling up gives page 2.
                    Bar.SetBasePage((Bar._basePage + (w.ButtonIndex == MouseButton.WheelDown ? 1 : Pages - 1)) % Pages);
                    AcceptEvent();
                }
            }
            public override Godot.GodotObject _MakeCustomTooltip(string forText)
            {
                var box = Kit.Ui.VBox(4);
                box.AddChild(Kit.Ui.Text($"Action bar {Bar.Page + 1} of {Pages}", Kit.Ui.TextStyle.Strong, Kit.Palette.AccentBright));
                var shift = Kit.Ui.HBox(6);
                shift.AddChild(Kit.KeyCap.Create("Shift", 10));
                shift.AddChild(Kit.Ui.Text("hold for bar 2", Kit.Ui.TextStyle.Small));
                box.AddChild(shift);
                var ctrl = Kit.Ui.HBox(6);
                ctrl.AddChild(Kit.KeyCap.Create("Ctrl", 10));
                ctrl.AddChild(Kit.Ui.Text("hold for bar 3", Kit.Ui.TextStyle.Small));
                box.AddChild(ctrl);
                box.AddChild(Kit.Ui.Text("Click a pip or scroll to switch bars", Kit.Ui.TextStyle.Caption, Kit.Palette.TextMuted));
                return box;
            }
        }

        /// One quickbar cell: draws the bound action, uses it on click and takes drops.
        public sealed partial class ActionSlotView : Control
        {
            public ActionBar Bar;
            public int Index;
            /// <summary>
            /// Named with a trailing underscore because Control already has a Size property. Cells
            /// are 50 pixels square.
            /// </summary>
            private const float Size_ = 50f;
            private bool _hover;
            private bool _dragSource;
            /// <summary>
            /// The page at drag start is stored so that a drag dropped nowhere empties the cell on
            /// that page, even if a modifier changes the displayed page meanwhile.
            /// </summary>
            private int _dragPage;
            /// <summary>
            /// _flash counts down from 0.25 seconds to shrink and brighten the icon after a use,
            /// and _sweep counts down from 1 for the sweep overlay.
            /// </summary>
            private double _flash;
            private double _sweep;

            public override void _Ready()
            {
                CustomMinimumSize = new Vector2(Size_, Size_);
                MouseFilter = MouseFilterEnum.Stop;
                TooltipText = "slot";
                MouseEntered += () => { _hover = true; QueueRedraw(); };
                MouseExited += () => { _hover = false; QueueRedraw(); };
            }

            /// <summary>
            /// Always reads from the displayed Page, so holding Shift or Ctrl makes every view
            /// show, use and drag the other bar's cells.
            /// </summary>
            private BarSlot Slot => Bar._bars[Bar.Page][Index];

            private string Key
            {
                get
                {
                    string text = InputBindings.KeyText(ActionCatalog.Quickbar(Index));
                    // Falls back to F1 through F12 when the quickbar action has no binding text.
                    return string.IsNullOrEmpty(text) ? $"F{Index + 1}" : text;
                }
            }

            public void Flash()
            {
                _flash = 0.25;
                _sweep = 1;
                QueueRedraw();
            }

            public override void _Process(double delta)
            {
                // Keeps redrawing while a countdown runs, while a toggled slot pulses, and during
                // any drag, so that empty cells can show their drop hint.
                bool animating = _flash > 0 || _sweep > 0 || (Slot != null && Bar.User.Look(Slot).Toggled) || GetViewport().GuiIsDragging();
                if (_flash > 0) _flash -= delta;
                if (_sweep > 0) _sweep -= delta;
                if (animating) QueueRedraw();
            }

            public override void _Draw()
            {
                var rect = new Rect2(Vector2.Zero, Size);
                BarSlot slot = Slot;
                SlotLook look = slot != null ? Bar.User.Look(slot) : null;
                bool dragging = GetViewport().GuiIsDragging();
                // Pulse swings between 0 and 1 with a period of 2π × 260 ms, about 1.6 seconds,
                // and drives the glow of toggled slots.
                float pulse = 0.5f + 0.5f * System.MathF.Sin((float)Time.GetTicksMsec() / 260f);
                if (look?.Toggled == true)
                {   // active modes glow
                    var glow = Kit.Styles.Box(Kit.Palette.Accent with { A = 0f }, 8, null, 0, 0, -1, 0, 0.45f);
                    glow.ShadowColor = Kit.Palette.Accent with { A = 0.35f + 0.25f * pulse };
                    glow.ShadowSize = 9;
                    DrawStyleBox(glow, rect);
                }
                var frame = Kit.Styles.Box(new Color(0.03f, 0.035f, 0.05f, slot == null ? 0.55f : 0.9f), 6,
                    look?.Toggled == true ? Kit.Palette.AccentBright : _hover ? Kit.Palette.Accent : dragging ? Kit.Palette.AccentDim : Kit.Palette.LineStrong,
                    look?.Toggled == true ? 2 : 1, 0, -1, 0, 0.45f);
                DrawStyleBox(frame, rect);
                if (look != null)
                {
                    Rect2 icon = rect.Grow(-3f);
                    // Flash goes from 1 down to 0 over 0.25 seconds, shrinking the icon by up to 2
                    // pixels on each side before it eases back.
                    float flash = _flash > 0 ? (float)(_flash / 0.25) : 0f;
                    if (flash > 0) icon = icon.Grow(-2f * flash);
                    SlotArt.DrawIcon(this, Bar.Session.Content, look, icon, look.Usable ? Colors.White : new Color(0.45f, 0.42f, 0.4f, 1f), null);
                    if (!look.Usable) DrawStyleBox(Kit.Styles.Box(new Color(0, 0, 0, 0.35f), 4, null, 0, 0, -1, 0, 0.45f), icon);
                    SlotArt.DrawSweep(this, icon, (float)System.Math.Clamp(_sweep, 0, 1), new Color(0, 0, 0, 0.45f));
                    if (flash > 0) DrawStyleBox(Kit.Styles.Box(Kit.Palette.AccentBright with { A = 0.25f * flash }, 6, null, 0, 0, -1, 0, 0.45f), rect);
                    // A negative Uses draws no badge, and zero uses is drawn in the danger colour.
                    if (look.Uses >= 0) SlotArt.DrawBadge(this, look.Uses.ToString(), rect, look.Uses == 0 ? Kit.Palette.Danger : Kit.Palette.Text, 12);
                    if (slot.Kind == "item" && look.Toggled) DrawCircle(rect.End - new Vector2(6, 6), 2.5f, Kit.Palette.Success);
                    if (slot.Kind == "macro" && slot.Name.Length > 0)
                    {
                        var font = Kit.Fonts.UiBold;
                        // The macro name's width is capped at the cell width minus 4 and centred.
                        // The x position never goes below 2, and the same limit is passed to
                        // DrawString so long names are clipped.
                        float width = System.Math.Min(font.GetStringSize(slot.Name, HorizontalAlignment.Left, -1, 10).X, Size.X - 4f);
                        DrawString(font, new Vector2(System.Math.Max(2f, (Size.X - width) / 2f), Size.Y - 4f), slot.Name,
                            HorizontalAlignment.Left, Size.X - 4f, 10, Kit.Palette.Text);
                    }
                }
                else if (_hover | dragging)
                {   // an empty cell shows a plus while it can take a drop
                    DrawLine(rect.GetCenter() - new Vector2(6, 0), rect.GetCenter() + new Vector2(6, 0), Kit.Palette.TextMuted, 1.5f, true);
                    DrawLine(rect.GetCenter() - new Vector2(0, 6), rect.GetCenter() + new Vector2(0, 6), Kit.Palette.TextMuted, 1.5f, true);
                }
                var bold = Kit.Fonts.UiBold;
                Vector2 keySize = bold.GetStringSize(Key, HorizontalAlignment.Left, -1, 10);
                var cap = new Rect2(new Vector2(2, 2), new Vector2(keySize.X + 6f, 13f));
                DrawStyleBox(Kit.Styles.Box(new Color(0, 0, 0, 0.62f), 3, null, 0, 0, -1, 0, 0.45f), cap);
                DrawString(bold, cap.Position + new Vector2(3f, 10.5f), Key, HorizontalAlignment.Left, -1, 10,
                    look != null ? Kit.Palette.TextSecondary : Kit.Palette.TextMuted);
            }

            /// <summary>
            /// A right-button press opens the slot menu, and both press and release are consumed. A
            /// left click uses the slot only on release, and only if the pointer is still inside
            /// the cell.
            /// </summary>
            public override void _GuiInput(InputEvent e)
            {
                if (e is not InputEventMouseButton m) return;
                if (m.ButtonIndex == MouseButton.Right)
                {
                    if (m.Pressed) Bar.OpenSlotMenu(Bar.Page, Index, m.GlobalPosition);
                    AcceptEvent();
                    return;
                }
                if (m.Pressed) return;
                if (m.ButtonIndex == MouseButton.Left && new Rect2(Vector2.Zero, Size).HasPoint(m.Position))
                {
                    Bar.UseSlot(Bar.Page, Index);
                    AcceptEvent();
                }
            }

            public override Variant _GetDragData(Vector2 atPosition)
            {
                BarSlot slot = Slot;
                // Empty cells return a default Variant, so no drag starts from them.
                if (slot == null) return default;
                Godot.Collections.Dictionary data = slot.ToDrag();
                // The source page and cell added here are what lets _DropData tell a move within
                // the bar from a drop coming from elsewhere.
                data["fromBar"] = Bar.Page;
                data["fromSlot"] = Index;
                _dragSource = true;
                _dragPage = Bar.Page;
                SetDragPreview(SlotPreview.Centered(Bar.User.Look(slot), Bar.Session.Content));
                return data;
            }

            /// <summary>
            /// Accepts any payload that BarSlot.FromDrag can turn into a slot, from this bar or
            /// from other windows.
            /// </summary>
            public override bool _CanDropData(Vector2 atPosition, Variant data) => BarSlot.FromDrag(data) != null;

            public override void _DropData(Vector2 atPosition, Variant data)
            {
                BarSlot slot = BarSlot.FromDrag(data);
                if (slot == null) return;
                // Non-dictionary payloads become an empty dictionary, so they take the
                // external-drop branch below.
                var dict = data.VariantType == Variant.Type.Dictionary ? data.AsGodotDictionary() : new Godot.Collections.Dictionary();
                if (dict.ContainsKey("fromBar") && dict.ContainsKey("fromSlot"))
                {   // a move within the bar swaps the two cells
                    int fromBar = (int)dict["fromBar"].AsInt64();
                    int fromSlot = (int)dict["fromSlot"].AsInt64();
                    // The source cell receives this cell's previous contents, which may be null,
                    // and Set below puts the dragged slot here, swapping the two. The source is
                    // written directly, not through Set.
                    Bar._bars[fromBar][fromSlot] = Slot;
                    Bar._dropHandled = true;
                }
                else slot = Bar.CombineEquipmentDrop(Slot, slot, data);
                Bar.Set(Bar.Page, Index, slot);
            }

            // Dragging a cell off the bar (dropped nowhere) empties it.
            public override void _Notification(int what)
            {
                // Only the view that started the drag acts when the drag ends.
                if (what != NotificationDragEnd || !_dragSource) return;
                _dragSource = false;
                // An unsuccessful drag that no cell handled empties the source cell on the page
                // where the drag began.
                if (!GetViewport().GuiIsDragSuccessful() && !Bar._dropHandled) Bar.Set(_dragPage, Index, null);
                Bar._dropHandled = false;
                QueueRedraw();
            }

            public override GodotObject _MakeCustomTooltip(string forText)
            {
                BarSlot slot = Slot;
                if (slot == null)
                    return SlotArt.Tooltip(new SlotLook("Empty slot", System.Array.Empty<string>(), "", -1, false, true, "", ""), Key,
                        new[] { "Drag spells, items, feats and skills here, or right-click to choose", "K opens your abilities" });
                return SlotArt.Tooltip(Bar.User.Look(slot), Key, new[] { "Right-click to change or empty it, or drag it off the bar" });
            }
        }

        /// <summary>
        /// Both overloads place the slot in the first empty cell of the displayed page. If that
        /// page is full, nothing is added.
        /// </summary>
        public void Add(int spell, int cls) => Add(new BarSlot { Kind = "spell", Id = spell, Class = cls });
        public void Add(BarSlot slot)
        {
            int index = System.Array.FindIndex(_bars[Page], s => s == null);
            if (index < 0) return;
            Set(Page, index, slot);
        }
        public BarSlot Get(int page, int index) => _bars[page][index];

        /// A second item may join an unpaired item button only on its second hand.
        /// A mismatch simply places the new item by itself; the drag must not fail.
        public BarSlot CombineEquipmentDrop(BarSlot current, BarSlot incoming, Godot.Variant data)
        {
            // Even when no pairing happens, a dragged inventory item is remembered in the book.
            var drag = Kit.ItemDragging.From(data);
            if (drag != null) Book.RememberInventoryItem(drag.Item);
            // Pairing requires both slots to be unpaired items with Prop -1 and two different
            // nonzero item ids. For example, current item 7 whose EquipableSlots has bit 0x10,
            // plus incoming item 9 with bit 0x20, yields a clone of 7 that is Paired with
            // SecondaryItem 9. Any other case returns incoming unchanged, and current itself is
            // never modified.
            if (current == null || current.Kind != "item" || current.Prop != -1 || incoming == null || incoming.Kind != "item"
                || incoming.Prop != -1 || incoming.Paired || current.Item == incoming.Item || incoming.Item == 0) return incoming;
            int secondarySlots = Book.EquipableSlots(incoming.Item);
            if ((Book.EquipableSlots(current.Item) & 0x10) == 0 || (secondarySlots & 0x20) == 0) return incoming;
            var paired = current.Clone();
            paired.Paired = true;
            paired.SecondaryItem = incoming.Item;
            return paired;
        }
        /// Open the quickbar menu for a cell (right-click).
        public void OpenSlotMenu(int page, int index, Vector2 at)
        {
            // Casting to uint rejects negative and too-large indexes in a single comparison.
            if ((uint)page >= (uint)Pages || (uint)index >= (uint)Slots) return;
            // The menu's callback writes back through Set to the page and cell captured here.
            User.Interaction.QuickbarMenu?.Invoke(at, Get(page, index), slot => Set(page, index, slot));
        }

        /// Global screen rect of a cell's view.
        public Rect2 SlotRect(int index) => _views[index].GetGlobalRect();

        /// <summary>
        /// This is the single write path for user edits. Clearing _importing means a server reply
        /// still in flight will not replace the player's change, and setting _loaded lets Save run.
        /// </summary>
        public void Set(int page, int index, BarSlot slot)
        {
            _importing = _fillDefaults = false;
            _loaded = true;
            // An item slot without a name takes the first element of the book's description, when
            // one exists.
            if (slot?.Kind == "item" && slot.Name.Length == 0
                && Book.DescribeItem(slot.Item) is { } desc) slot.Name = desc.Item1;
            if (slot?.Kind == "item" && slot.Item > 0) Book.EquipableSlots(slot.Item);
            if (slot != null) Book.RememberItem(slot);
            // The flat index passed to Save is page × Slots + index, so page 2, cell 5 becomes 29.
            _bars[page][index] = slot; Save(page * Slots + index); Redraw();
        }

        /// <summary>
        /// The page is clamped to the range 0 to 2 and shown at once, although a held modifier will
        /// override the display on the next frame.
        /// </summary>
        public void SetBasePage(int page) { _basePage = System.Math.Clamp(page, 0, Pages - 1); Page = _basePage; Save(); Redraw(); }

        public void UseSlot(int page, int index)
        {
            // Uses are blocked when the bar belongs to a creature other than the controlled one,
            // or before the server row has been mirrored.
            if (_ownerId != Session.ControlledId || !_sync.Ready) return;      // don't fire until the shared row is mirrored locally
            var slot = _bars[page][index];
            if (slot != null) User.Use(slot, null);
        }

        /// A default bar: attack, feats, modes, usable items and ready spells - fills
        /// empty slots only, so it never clobbers a layout the player made.
        public void AutoFill()
        {
            // Only the first page is filled, and only into empty cells. The last cell is reserved
            // for the rest command.
            BarSlot[] bar = _bars[0];
            var desired = new System.Collections.Generic.List<BarSlot>
            {
                new() { Kind = "command", Arg = "attack" },
            };
            // Takes up to three feats whose ids lie outside 1089 through 1125, and then up to two
            // modes above 1.
            desired.AddRange(Book.Feats.Where(f => f.Feat is < 1089 or > 1125).Take(3).Select(f => new BarSlot { Kind = "feat", Id = f.Feat }));
            desired.AddRange(Book.Modes.Where(m => m.Mode > 1).Take(2).Select(m => new BarSlot { Kind = "mode", Id = m.Mode }));
            // Takes up to three usable items with powers, one per distinct name, using the first
            // item found under that name.
            desired.AddRange(Book.Items.Where(i => i.Usable && i.Powers.Length > 0)
                .GroupBy(i => i.Name).Take(3).Select(g => new BarSlot { Kind = "item", Item = g.First().Item, Name = g.Key }));
            // The player's own class abilities (their actual spells, from their book).
            desired.AddRange(Book.Spells.Where(s => s.Ready > 0).GroupBy(s => s.Spell).Select(g => g.First())
                .Take(3).Select(s => new BarSlot { Kind = "spell", Id = s.Spell, Class = s.Class }));
            // Modes 1 and 0 come last, so they are placed only if earlier entries leave room.
            desired.Add(new BarSlot { Kind = "mode", Id = 1 });
            desired.Add(new BarSlot { Kind = "mode", Id = 0 });
            int index = 0;
            foreach (var entry in desired)
            {
                while (index < Slots - 1 && bar[index] != null) index++;
                if (index >= Slots - 1) break;
                // One of each - several identical entries in the same row would just
                // be several slots saying the same thing.
                if (bar.Any(s => s != null && s.Kind == entry.Kind && s.Id == entry.Id
                    && s.Arg == entry.Arg && s.Item == entry.Item)) continue;
                bar[index] = entry;
            }
            // The rest command goes in the last cell only if that cell is empty.
            bar[Slots - 1] ??= new BarSlot { Kind = "command", Arg = "rest" };                  // last resort, last slot
            Save();
            Redraw();
        }

        /// <summary>
        /// Shows the text above the bar for 2.5 seconds, replacing any notice already showing.
        /// </summary>
        public void Notice(string text) { _notice = text; _noticeFor = 2.5; }
        private string _notice = "";
        private void OnUsed(BarSlot s)
        {
            // Matches by reference on the displayed page, so only cells holding the very slot
            // object that was used will flash.
            for (int i = 0; i < Slots; i++) if (_bars[Page][i] == s) _views[i].Flash();
        }
        private void OnBookChanged()
        {
            if (_ownerId != Session.ControlledId) return;
            // A pending default fill waits until the book is loaded for this same owner. If it is
            // not loaded yet, the flag stays set and a later Changed event completes the fill.
            if (_fillDefaults && Book.Loaded && Book.LoadedFor == _ownerId && _ownerId == Session.ControlledId)
            {
                _fillDefaults = false;
                AutoFill();
            }
            bool updated = false;
            foreach (var bar in _bars) foreach (var slot in bar)
                    if (slot != null && slot.Kind == "item" && Book.LoadedFor == Session.ControlledId)
                {
                    updated |= Book.RememberItem(slot);
                    // An item slot whose power no longer resolves once the book is loaded keeps
                    // its cell, but its Item is set to 0, and the change is saved.
                    if (slot.ItemHasPower && Book.Loaded && Book.ResolveItem(slot) == null && slot.Item > 0)
                    {
                        slot.Item = 0; updated = true;
                    }
                }
            if (updated) Save();
            Redraw();
        }
        private void OnNotify(WelleDex.Net.NotifyMessage m)
        {
            // Messages about other creatures, or arriving after control has moved on, are ignored.
            if (m.Subject != _ownerId || _ownerId != Session.ControlledId) return;
            if (m.Kind == "quickbar-pair-lost")
            {
                using var doc = System.Text.Json.JsonDocument.Parse(m.Json);
                uint item = doc.RootElement.GetProperty("item").GetUInt32();
                for (int page = 0; page < Pages; page++) for (int i = 0; i < Slots; i++)
                {
                    var slot = _bars[page][i];
                    // Clears, through Set, every paired slot on every page that references the
                    // lost item, so each clearing is saved.
                    if (slot is { Paired: true } && (slot.Item == item || slot.SecondaryItem == item)) Set(page, i, null);
                }
                return;
            }
            // A spellbook notice means uses may have changed.
            if (m.Kind == "spellbook") Redraw();
            if (m.Kind != "quickbar") return;
            using var doc2 = System.Text.Json.JsonDocument.Parse(m.Json);
            var root = doc2.RootElement;
            // Without an outstanding request, only messages marked update are applied, and only
            // after a layout has loaded.
            if (!_awaitingServer)                                               // server-pushed update
            {
                if (_loaded && root.TryGetProperty("update", out var u) && u.GetBoolean())
                    ApplyServerUpdate(root);
                return;
            }
            // A non-array slots value is treated as an empty layout.
            var slots = root.GetProperty("slots").ValueKind != System.Text.Json.JsonValueKind.Array
                ? System.Array.Empty<BarSlot>()
                : System.Text.Json.JsonSerializer.Deserialize<BarSlot[]>(root.GetProperty("slots")) ?? System.Array.Empty<BarSlot>();
            _localCache = !root.TryGetProperty("localCache", out var lc) || lc.GetBoolean();
            // The local cache is merged into _bars before the sync receives the server copy, as
            // the inline note requires.
            if (_importing && _localCache) ReadLocalCache();                    // must happen before the exact-mirror comparison
            _sync.Receive(slots);
            _awaitingServer = false;
            // The server copy replaces the cells only during an import, and only when no local
            // cache was read or the server marks itself authoritative. Otherwise the local layout
            // stays, and Save pushes its differences.
            bool replaceLocal = _importing && (!_localSaved || (root.TryGetProperty("authoritative", out var a) && a.GetBoolean()));
            _importing = false;
            _loaded = true;
            if (!replaceLocal) { Save(); Redraw(); return; }
            foreach (var bar in _bars) System.Array.Clear(bar);
            // When present is false, _fillDefaults is set and OnBookChanged runs AutoFill
            // immediately if the book is ready. If not, the book is refreshed and its next Changed
            // event fills the bar.
            if (root.GetProperty("present").GetBoolean())
            {
                // Spreads the flat list over the pages. Entries past 36 are ignored, and a shorter
                // list leaves the remaining cells null.
                for (int i = 0; i < System.Math.Min(slots.Length, Pages * Slots); i++) _bars[i / Slots][i % Slots] = slots[i];
                // Log it: if a character's bar ever silently resets, this shows
                // whether the server lost the row or the client didn't apply it.
                Godot.GD.Print($"[quickbar] Imported QBList for {_owner}: {slots.Count(s => s != null)} slots");
                Save(); Redraw();
            }
            else { _fillDefaults = true; OnBookChanged(); if (_fillDefaults) Book.Refresh(); }  // nothing stored: first visit gets the sensible default bar
        }

        /// <summary>
        /// Overwrites all 36 cells, with positions beyond the list becoming null. It does not call
        /// Save, since the data came from the server.
        /// </summary>
        private void ApplyServerUpdate(System.Text.Json.JsonElement data)
        {
            var all = System.Text.Json.JsonSerializer.Deserialize<BarSlot[]>(data.GetProperty("slots")) ?? System.Array.Empty<BarSlot>();
            for (int i = 0; i < Pages * Slots; i++) _bars[i / Slots][i % Slots] = i < all.Length ? all[i] : null;
            _sync.Receive(all);
            Redraw();
        }
        /// <summary>
        /// Null-conditional calls let this run before _Ready has created the views and pager.
        /// </summary>
        private void Redraw() { foreach (var v in _views) v?.QueueRedraw(); _pager?.QueueRedraw(); }

        // ---- persistence: the server row plus a local cache ----
        private static string Dir => "user://quickbar";
        /// <summary>
        /// Only letters and digits of the owner name are kept, so "Ana-Lee 2" becomes AnaLee2.json,
        /// and names that differ only in punctuation share a file.
        /// </summary>
        private string FilePath => $"{Dir}/" + new string(_owner.Where(char.IsLetterOrDigit).ToArray()) + ".json";
        /// <summary>
        /// An older flat-file location, passed to QuickbarSave.Read as a second source.
        /// </summary>
        private string LegacyPath => "user://quickbar_" + new string(_owner.Where(char.IsLetterOrDigit).ToArray()) + ".json";
        /// <summary>
        /// A changedSlot of -1 names no particular cell. Nothing is sent unless an owner is loaded,
        /// a layout has loaded, and that owner is still the one being controlled.
        /// </summary>
        private void Save(int changedSlot = -1)
        {
            if (_owner.Length == 0 || !_loaded || _ownerId != Session.ControlledId) return;
            foreach (var (index, change) in _sync.Changes(_bars.SelectMany(bar => bar), changedSlot))
                Session.Request("quickbar-set", new { creature = _ownerId, index, slot = change });
            if (!_sync.Ready || !_localCache) return;      // cache only a server-confirmed mirror
            // The file stores the base page and all three bars.
            var json = System.Text.Json.JsonSerializer.Serialize(new WelleDex.Client.Gameplay.QuickbarSave<BarSlot> { Page = _basePage, Bars = _bars });
            Godot.DirAccess.MakeDirRecursiveAbsolute(Dir);
            using var f = Godot.FileAccess.Open(FilePath, Godot.FileAccess.ModeFlags.Write);
            if (f != null) f.StoreString(json);
        }
        /// <summary>
        /// Clears everything and then marks an import as outstanding, so the server's quickbar
        /// reply takes the import branch of OnNotify.
        /// </summary>
        private void Load()
        {
            _loaded = _importing = _fillDefaults = _awaitingServer = _localCache = _localSaved = false;
            _sync.Reset();
            foreach (var b in _bars) System.Array.Clear(b);
            Page = _basePage = 0;
            _importing = _awaitingServer = true;
            Session.Request("quickbar");
            Redraw();
        }
        /// <summary>
        /// Cached slots are copied over _bars only where their Kind is non-empty, and shorter or
        /// missing arrays are tolerated. The base page is clamped to 0 through 2.
        /// </summary>
        private void ReadLocalCache()
        {
            var local = WelleDex.Client.Gameplay.QuickbarSave<BarSlot>.Read(
                Godot.FileAccess.FileExists(FilePath) ? Godot.FileAccess.GetFileAsString(FilePath) : null,
                Godot.FileAccess.FileExists(LegacyPath) ? Godot.FileAccess.GetFileAsString(LegacyPath) : null);
            _localSaved = local != null;
            if (local == null) return;
            _basePage = Page = System.Math.Clamp(local.Page, 0, Pages - 1);
            for (int p = 0; p < System.Math.Min(Pages, local.Bars?.Length ?? 0); p++)
                for (int i = 0; i < System.Math.Min(Slots, local.Bars[p]?.Length ?? 0); i++)
                    if (local.Bars[p][i] is { Kind.Length: > 0 } slot) _bars[p][i] = slot;
        }
        /// <summary>
        /// Writes the given layout straight to this owner's cache file, without the checks that
        /// Save applies.
        /// </summary>
        internal void WriteCacheForReloadCapture(WelleDex.Client.Gameplay.QuickbarSave<BarSlot> layout)
        {
            Godot.DirAccess.MakeDirRecursiveAbsolute(Dir);
            using var f = Godot.FileAccess.Open(FilePath, Godot.FileAccess.ModeFlags.Write);
            f.StoreString(System.Text.Json.JsonSerializer.Serialize(layout));
        }
        /// <summary>
        /// Reads this owner's cache file directly, with no legacy fallback.
        /// </summary>
        internal WelleDex.Client.Gameplay.QuickbarSave<BarSlot> ReadCacheForReloadCapture()
            => WelleDex.Client.Gameplay.QuickbarSave<BarSlot>.Read(Godot.FileAccess.GetFileAsString(FilePath), null);
    }
}
