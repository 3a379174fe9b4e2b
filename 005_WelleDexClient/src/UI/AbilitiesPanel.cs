/*
 * Shows a searchable, grouped window of clickable, draggable tiles built from an ability book,
 * rebuilding the list lazily when the book signals a change and at once when the search text
 * changes. `_Ready` needs `Session` and `Casting`, which `Create` assigns, and from them gets the
 * book and the user. `Build` clears the list and, for each section, turns entries into bar slots,
 * keeps those whose looked-up name matches the filter, and adds a flow of tiles. Each tile draws
 * its slot's current look, uses the slot on left-button release, and hands the slot over for drag
 * and tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using NumVector3 = System.Numerics.Vector3;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI;

/// <summary>The ability book (K): every feat, skill, weapon mode and usable item you have,
/// grouped, searchable, draggable to the action bar. Commands and emotes are listed too.</summary>
public partial class AbilitiesPanel : UiTheme.Window
{
    public ClientSession Session = null!;
    public SpellCasting Casting = null!;
    AbilityBook _book = null!;
    AbilityUser _user = null!;
    VBoxContainer _list = null!;
    LineEdit _filter = null!;
    /// <summary>
    /// Starts true so that a window shown by any route other than `Toggle` still builds on its
    /// first processed frame.
    /// </summary>
    bool _dirty = true;

    public static AbilitiesPanel Create(ClientSession session, SpellCasting casting)
    {
        var p = UiTheme.Window.Create<AbilitiesPanel>("Abilities", new Vector2(620, 580), "feat");
        p.Session = session;
        p.Casting = casting;
        p.AnchorLeft = p.AnchorRight = 0.5f;
        p.AnchorTop = p.AnchorBottom = 0.5f;
        // Offsets give a 620×580 box: horizontally centred, and vertically from -330 to 250, so
        // its middle sits 40 px above the screen centre.
        p.OffsetLeft = -310;
        p.OffsetRight = 310;
        p.OffsetTop = -330;
        p.OffsetBottom = 250;
        return p;
    }

    public override void _Ready()
    {
        (_book, _user) = AbilityServices.For(Session, Casting);
        // Lets the shared ability user open or close this window.
        _user.ToggleAbilitiesWindow = Toggle;

        _filter = new LineEdit { PlaceholderText = "Search abilities", ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(180, 0) };
        // Each keystroke rebuilds at once, without going through `_dirty`.
        _filter.TextChanged += _ => Build();
        HeaderExtras.AddChild(_filter);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list = Ui.VBox(12);
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(_list);
        Body.AddChild(scroll);

        var footer = Ui.HBox(6);
        footer.AddChild(Ui.Text("Click to use · drag onto the action bar · spells are in the spellbook",
            Ui.TextStyle.Caption, Palette.TextMuted));
        Body.AddChild(footer);

        // A book change only marks the list stale; `_Process` rebuilds it on the next frame, and
        // only while the window is visible.
        _book.Changed += () => _dirty = true;
    }

    public void Toggle()
    {
        // An open window closes; a hidden one is shown, its book refreshed and its list built at
        // once.
        if (Visible) { Close(); return; }
        Visible = true;
        _book.Refresh();
        Build();
    }

    public override void _Process(double delta)
    {
        if (Visible && _dirty) Build();
    }

    /// <summary>K toggles the window, unless chat input is being typed.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // Echo events are ignored so a held key does not flicker the window; Ctrl and Alt chords
        // pass through; the physical keycode ties this to the key's position rather than the
        // keyboard layout.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.PhysicalKeycode == Key.K
            && !k.CtrlPressed && !k.AltPressed && !Client.UI.DM.ChatInput.Typing)
        { Toggle(); GetViewport().SetInputAsHandled(); }
    }

    void Build()
    {
        _dirty = false;
        // Old tiles are queued for freeing, and the new ones are appended after them.
        foreach (var c in _list.GetChildren(false)) c.QueueFree();
        string f = _filter.Text.Trim();
        // An empty filter matches everything; otherwise it is a case-insensitive substring match,
        // so "pow" matches "Power Attack".
        bool M(string name) => f.Length == 0 || name.Contains(f, StringComparison.OrdinalIgnoreCase);

        void Section(string title, IEnumerable<BarSlot> slots)
        {
            // Each slot's look is fetched once and filtered by its name; a section with no matches
            // adds neither a header nor a flow.
            var shown = slots.Select(s => (s, L: _user.Look(s))).Where(x => M(x.L.Name)).ToList();
            if (shown.Count == 0) return;
            _list.AddChild(Ui.Section(title));
            var flow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            flow.AddThemeConstantOverride("h_separation", 6);
            flow.AddThemeConstantOverride("v_separation", 8);
            foreach (var (s, _) in shown)
                flow.AddChild(new AbilityTile { User = _user, Slot = s, Content = Session.Content });
            _list.AddChild(flow);
        }

        Section("Modes", _book.Modes.Select(m => new BarSlot { Kind = "mode", Id = m.Mode }));
        // feats with subs: one tile per choice
        var feats = new List<BarSlot>();
        // Feats with sub-choices give one slot per choice, except feat 5, which gets one plain
        // slot.
        foreach (var feat in _book.Feats)
            if (feat.Subs.Length > 0 && feat.Feat != 5)  // imbue is the item's list
                feats.AddRange(feat.Subs.Select(s => new BarSlot { Kind = "feat", Id = feat.Feat, Sub = s.Id }));
            else feats.Add(new BarSlot { Kind = "feat", Id = feat.Feat });
        Section("Feats", feats);
        var skills = new List<BarSlot>();
        foreach (var s in _book.Skills)
            if (s.Subs.Length > 0) skills.AddRange(s.Subs.Select(sub => new BarSlot { Kind = "skill", Id = s.Skill, Sub = sub.Id }));
            else skills.Add(new BarSlot { Kind = "skill", Id = s.Skill });
        Section("Skills", skills);
        // items sharing one name are listed once
        Section("Items", _book.Items.GroupBy(i => i.Name).Select(g => g.First()).SelectMany(i =>
            i.Powers.Length == 1 ? new[] { new BarSlot { Kind = "item", Item = i.Item, Prop = i.Powers[0].Index, Name = i.Name } }
            : i.Powers.Select(p => new BarSlot { Kind = "item", Item = i.Item, Prop = p.Index, Name = i.Name })));
        Section("Actions", BarCatalog.Commands.Select(c => new BarSlot { Kind = "command", Arg = c.Id }));
        Section("Emotes", Emotes.All.Select(e => new BarSlot { Kind = "emote", Arg = e.Key, Name = e.Name }));

        // Reached when the list has no children: it shows "Loading…" until the book reports it is
        // loaded, and "Nothing matches." after that.
        if (_list.GetChildCount(false) == 0)
            _list.AddChild(Ui.Text(_book.Loaded ? "Nothing matches." : "Loading…", Ui.TextStyle.Secondary));
    }

    /// <summary>A tile: the shared slot art (icon, uses badge),
    /// use on click, drag it to an action-bar slot.</summary>
    sealed partial class AbilityTile : Control
    {
        public AbilityUser User = null!;
        public BarSlot Slot;
        public ClientContent Content = null!;
        bool _hover;

        public override void _Ready()
        {
            CustomMinimumSize = new Vector2(84, 92);
            MouseFilter = MouseFilterEnum.Stop;
            // A non-empty tooltip text is what makes Godot call `_MakeCustomTooltip`; the text
            // itself is never shown.
            TooltipText = "tile";
            MouseEntered += () => { _hover = true; QueueRedraw(); };
            MouseExited += () => { _hover = false; QueueRedraw(); };
        }

        public override void _Draw()
        {
            SlotLook L = User.Look(Slot);
            // A 52 px square art box, centred horizontally 2 px from the top; on an 84 px tile it
            // starts at x = 16.
            var art = new Rect2(new Vector2((Size.X - 52) / 2, 2), new Vector2(52, 52));
            if (L.Toggled)  // toggled on: a lit ring
            {
                var ring = Styles.Box(Colors.Transparent, 8, null, 0, 0, -1, 0, 0.45f);
                ring.ShadowColor = Palette.Accent with { A = 0.45f };
                ring.ShadowSize = 8;
                DrawStyleBox(ring, art);
            }
            DrawStyleBox(Styles.Box(new Color(0.03f, 0.035f, 0.05f, 0.9f), 6,
                L.Toggled ? Palette.AccentBright : _hover ? Palette.Accent : Palette.LineStrong,
                L.Toggled ? 2 : 1, 0, -1, 0, 0.45f), art);
            // The icon is inset 3 px inside the frame and tinted grey when the slot is not usable.
            SlotArt.DrawIcon(this, Content, L, art.Grow(-3), L.Usable ? Colors.White : new Color(0.45f, 0.42f, 0.4f));
            // A negative use count draws no badge; zero is drawn in the danger colour.
            if (L.Uses >= 0)
                SlotArt.DrawBadge(this, L.Uses.ToString(), art, L.Uses == 0 ? Palette.Danger : Palette.Text);
            // the name under the tile, a light wrap at word boundaries, two lines deep
            var font = Fonts.Ui;
            var words = L.Name.Split(' ');
            var lines = new List<string>();
            string line = "";
            foreach (var w in words)
            {
                string cand = line.Length == 0 ? w : line + " " + w;
                // A word joins the current line unless the result is wider than the tile minus 2
                // px; a single word too long for the tile still gets a line of its own.
                if (font.GetStringSize(cand, fontSize: 11).X > Size.X - 2 && line.Length > 0)
                { lines.Add(line); line = w; }
                else line = cand;
            }
            if (line.Length > 0) lines.Add(line);
            // At most two lines are drawn, at y 68 and 81; if there are more lines, the second
            // ends in an ellipsis.
            for (int i = 0; i < Math.Min(2, lines.Count); i++)
            {
                string s = i == 1 && lines.Count > 2 ? lines[i] + "…" : lines[i];
                Vector2 size = font.GetStringSize(s, fontSize: 11);
                // Text wider than the tile is clamped to start at x = 0 instead of a negative
                // offset.
                DrawString(font, new Vector2(Math.Max(0, (Size.X - size.X) / 2), 68 + i * 13), s,
                    HorizontalAlignment.Left, Size.X, 11, _hover ? Palette.AccentBright : L.Usable ? Palette.TextSecondary : Palette.TextMuted);
            }
        }

        public override void _GuiInput(InputEvent e)
        {
            // Acts on release and only inside the tile, so letting go elsewhere uses nothing.
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } m
                && new Rect2(Vector2.Zero, Size).HasPoint(m.Position))
            { User.Use(Slot); AcceptEvent(); }
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            // The preview is built from the slot's current look, and the slot's drag form is what
            // an action-bar slot receives on drop.
            SetDragPreview(SlotPreview.Centered(User.Look(Slot), Content));
            return Slot.ToDrag();
        }

        public override GodotObject? _MakeCustomTooltip(string forText)
            => SlotArt.Tooltip(User.Look(Slot), null, "Click to use · drag onto the action bar");
    }
}
