/*
 * Shows the controlled character's spells and turns the player's clicks into requests to the
 * session. Opening the panel asks for "spellbook" data, and OnNotify parses each new reply into a
 * JsonDocument that stays alive. It also caches per-spell metadata, here and in Casting.Info,
 * rebuilds the class tabs and calls Render. Render picks the class and the cast or prepare mode,
 * then hands the level list to RenderCast or RenderPrepare, which build tiles from the document's
 * elements. Pointing at a tile sets _selected and redraws the detail card. Casting and memorizing
 * send requests, and the screen changes only when the server's next spellbook message arrives.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Text;
using Godot;
using WelleDex.Aurora;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>The character's spellcasting, one tab per casting class, its spells grouped by level. A class that
/// prepares its spells has two modes. Cast: the prepared spells as icon tiles to click or drag to the action bar.
/// Prepare: the slots of each level, filled from the spells of that level by clicking, optionally with a metamagic;
/// clicking a filled slot empties it. Pointing at a spell shows its card with icon, stats and description.</summary>
public partial class SpellbookPanel : UiTheme.Window
{
    /// <summary>
    /// Must be set before the panel enters the tree, because _Ready subscribes to its
    /// NotifyReceived and every request goes through it.
    /// </summary>
    public ClientSession Session = null!;
    public SpellCasting Casting = null!;
    public Action<int, int> AddToQuickbar = null!;     // adds a spell to the quickbar: (spell, classId)

    /// <summary>
    /// Bit flags checked against a slot's meta, a spell's allowed Metamagic mask and the picker's
    /// _meta. For meta 0x05 the tile badge joins the Short codes into "EM", and tooltips join the
    /// Names into "Empowered, Maximized".
    /// </summary>
    static readonly (int Bit, string Name, string Short)[] MetaNames =
    [
        (0x01, "Empowered", "E"), (0x02, "Extended", "X"), (0x04, "Maximized", "M"),
        (0x08, "Quickened", "Q"), (0x10, "Silent", "Si"), (0x20, "Still", "St"),
    ];

    /// <summary>
    /// One spell's data from the reply's "info" array. Innate stays -1 when the field is missing,
    /// and the detail card then leaves out the level tag.
    /// </summary>
    sealed record SpellMeta(int Spell, string Name, string Icon, string Range, string School, string Components,
        int Innate, int Metamagic, int TargetType, bool Hostile);
    /// <summary>
    /// Keyed by spell id and overwritten entry by entry on each spellbook message. Nothing is
    /// removed, so spells seen in earlier messages keep their data.
    /// </summary>
    readonly Dictionary<int, SpellMeta> _info = [];
    readonly Dictionary<int, string> _descriptions = [];         // the description text, fetched lazily
    /// <summary>
    /// Caches null results too, so a resref with no icon is looked up only once.
    /// </summary>
    readonly Dictionary<string, Texture2D?> _icons = [];

    /// <summary>
    /// Holds the last spellbook payload, so an identical repeat skips the parse and redraw. It
    /// starts empty, so the first reply always renders.
    /// </summary>
    string _lastJson = "";
    /// <summary>
    /// Index into the reply's "classes" array; it is clamped wherever it is used because the number
    /// of classes can change between replies.
    /// </summary>
    int _classIndex;
    int _levelFilter = -1;         // the level tab shown; -1 = every level
    List<int> _levelIds = [];      // the levels the current tab set offers, in tab order behind "All"
    int _meta;                     // the metamagic of the prepare picker
    bool _prepare;                 // prepare mode vs cast mode, for the current class
    bool _modeChosen;              // the player picked a mode by hand; switching classes keeps it
    (int Spell, int Class, int Meta) _selected = (-1, -1, 0);  // the spell the detail panel shows

    PillTabs _classTabs = null!, _levelTabs = null!, _modeTabs = null!;
    HBoxContainer _classInfo = null!, _metaRow = null!;
    VBoxContainer _list = null!, _detail = null!;
    ScrollContainer _scroll = null!;
    Label _hint = null!;
    /// <summary>
    /// Stays undisposed after parsing because Render, RenderPrepare and their lambdas read
    /// JsonElements from it on later calls. It is disposed only when a changed payload replaces it.
    /// </summary>
    JsonDocument? _doc;

    public static SpellbookPanel Create(ClientSession session, SpellCasting casting)
    {
        // Builds the window at 960 by 650 and places it 40 and 70 from the left and top edges.
        // Session and Casting are assigned here, before _Ready runs.
        var panel = Create<SpellbookPanel>("Spellbook", new Vector2(960, 650), null);
        panel.Session = session;
        panel.Casting = casting;
        panel.OffsetLeft = 40;
        panel.OffsetTop = 70;
        return panel;
    }

    public override void _Ready()
    {
        Theme = GameTheme.Theme;

        _classTabs = new PillTabs { Visible = false };
        // Classes offer different level sets, so a class switch drops the level filter back to
        // "All" before redrawing.
        _classTabs.Changed += i => { _classIndex = i; _levelFilter = -1; Render(); };
        Body.AddChild(_classTabs);

        var body = Ui.HBox(16);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        Body.AddChild(body);

        var left = Ui.VBox(10);
        left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        body.AddChild(left);

        var header = Ui.HBox(10);
        left.AddChild(header);
        _classInfo = Ui.HBox(10);
        _classInfo.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(_classInfo);
        _modeTabs = new PillTabs();
        _modeTabs.Add("Cast", "Your spells for today: click to cast, drag to the action bar");
        _modeTabs.Add("Prepare", "Choose the spells to prepare; they are ready after you rest");
        // Index 1 is Prepare. Setting _modeChosen stops Render from switching a class with nothing
        // prepared over to Prepare on its own.
        _modeTabs.Changed += i => { _prepare = i == 1; _modeChosen = true; Render(); };
        header.AddChild(_modeTabs);

        _levelTabs = new PillTabs();
        // Tab 0 is "All" and tab i stands for _levelIds[i - 1]. With levels [0, 1, 2], tab 2
        // filters to level 1; an index outside that range falls back to -1 (all levels).
        _levelTabs.Changed += i => { _levelFilter = i <= 0 || i > _levelIds.Count ? -1 : _levelIds[i - 1]; Render(); };
        left.AddChild(_levelTabs);

        _metaRow = Ui.HBox(6);
        left.AddChild(_metaRow);

        var listPanel = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        listPanel.AddThemeStyleboxOverride("panel", Styles.Inset(12));
        left.AddChild(listPanel);
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        listPanel.AddChild(_scroll);
        _list = Ui.VBox(14);
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(_list);

        _hint = Ui.Text("", Ui.TextStyle.Caption);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.CustomMinimumSize = new Vector2(400, 0);
        left.AddChild(_hint);

        var detailPanel = new PanelContainer { CustomMinimumSize = new Vector2(300, 0) };
        detailPanel.AddThemeStyleboxOverride("panel", Styles.Card(16));
        body.AddChild(detailPanel);
        _detail = Ui.VBox(10);
        detailPanel.AddChild(_detail);

        // The first RenderDetail shows the empty prompt, because nothing is selected yet.
        Session.NotifyReceived += OnNotify;
        RenderDetail();
    }

    public void Toggle()
    {
        // Opening asks the server for a fresh spellbook; the panel is drawn when that reply comes
        // in through OnNotify.
        if (Visible) Close();
        else { Visible = true; Session.Request("spellbook"); }
    }

    /// <summary>Switches the panel to prepare mode, as if the player had picked it by hand.</summary>
    public void CaptureOpenPicker() => _modeTabs.Select(1, notify: true);

    /// <summary>
    /// Handles three message kinds: spell descriptions, spellbook errors and spellbook state.
    /// Descriptions are not filtered by subject, while the other two apply only to the controlled
    /// character.
    /// </summary>
    void OnNotify(NotifyMessage m)
    {
        if (m.Kind == "chargen-describe")
        {
            using var n = JsonDocument.Parse(m.Json);
            var root = n.RootElement;
            if (root.GetProperty("kind").GetString() != "spell") return;
            // The description is cached whichever spell is selected; the card redraws only if the
            // player is still pointing at that spell.
            _descriptions[root.GetProperty("id").GetInt32()] = NwnText.Strip(root.GetProperty("text").GetString() ?? "");
            if (_selected.Spell == root.GetProperty("id").GetInt32()) RenderDetail();
            return;
        }
        // The error replaces the hint text in the danger colour. The next Render removes the
        // colour, and its mode hint overwrites the text.
        if (m.Kind == "spellbook-error" && m.Subject == Session.ControlledId)
        {
            using var n = JsonDocument.Parse(m.Json);
            _hint.Text = n.RootElement.GetProperty("message").GetString();
            _hint.AddThemeColorOverride("font_color", Palette.Danger);
            return;
        }
        if (m.Kind != "spellbook" || m.Subject != Session.ControlledId) return;
        if (m.Json == _lastJson) return;     // unchanged: nothing to redraw
        _lastJson = m.Json;
        // The old document is released only here, once the new payload is known to differ, because
        // Render keeps reading elements from whichever document is current.
        _doc?.Dispose();
        _doc = JsonDocument.Parse(m.Json);
        var data = _doc.RootElement;

        // Each spell's entry is upserted locally and mirrored into Casting.Info, so the casting
        // side has name, icon, target type and hostility for the same ids.
        foreach (var el in data.GetProperty("info").EnumerateArray())
        {
            var spell = el.GetProperty("spell").GetInt32();
            var meta = new SpellMeta(spell, NwnText.Strip(S(el, "name")), S(el, "icon"), S(el, "range"), S(el, "school"), S(el, "components"),
                I(el, "innate", -1), I(el, "metamagic"), I(el, "targetType"),
                el.TryGetProperty("hostile", out var h) && h.ValueKind == JsonValueKind.True);
            _info[spell] = meta;
            Casting.Info[spell] = new SpellInfo(spell, meta.Name, meta.Icon, meta.TargetType, meta.Hostile);
        }

        var classes = data.GetProperty("classes").EnumerateArray().ToList();
        // The class tabs are rebuilt only when the class count changes. For example, with index 2
        // selected and the reply now holding one class, the clamp moves the index to 0.
        if (_classTabs.Count != classes.Count)
        {
            _classTabs.Clear();
            foreach (var c in classes) _classTabs.Add(NwnText.Strip(S(c, "name")));
            _classIndex = Math.Clamp(_classIndex, 0, Math.Max(0, classes.Count - 1));
            // notify: false stops Changed from firing, which would reset the level filter and render
            // a second time.
            if (classes.Count > 0) _classTabs.Select(_classIndex, notify: false);
        }
        // A single class needs no tab strip.
        _classTabs.Visible = classes.Count > 1;
        Render();
        // Shrinks the window back to its minimum after the content changes.
        Size = CustomMinimumSize;
    }

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string, so callers can test Length
    /// instead of checking for null.
    /// </summary>
    static string S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns the fallback when the property is missing or does not fit an Int32.
    /// </summary>
    static int I(JsonElement e, string name, int fallback = 0) =>
        e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : fallback;

    Texture2D? GameIcon(string resref)
    {
        if (resref.Length == 0) return null;
        // Looks up each resref once through ChargenModel.Icon and stores the result, including
        // null, under that resref.
        return _icons.TryGetValue(resref, out var t) ? t : _icons[resref] = ChargenModel.Icon(Session.Content, resref);
    }

    static string LevelName(int level) => level == 0 ? "Cantrips" : $"Level {level}";

    /// <summary>A level's section heading with its count after the rule, for example "3 / 4 slots left";
    /// the count dims when it is zero.</summary>
    static Control LevelHeader(int level, int count, int of, string caption)
    {
        var row = Ui.Section(LevelName(level));
        row.AddChild(Ui.Text($"{count} / {of} {caption}", Ui.TextStyle.Caption, count > 0 ? Palette.Magic : Palette.TextMuted));
        return row;
    }

    /// <summary>
    /// Rebuilds the whole left column from _doc for the current class, level filter and mode. It is
    /// called after every state change instead of patching controls in place.
    /// </summary>
    void Render()
    {
        // The containers cleared below exist only after _Ready, so a render before the panel is in
        // the tree does nothing.
        if (!IsInsideTree()) return;
        // Each child is detached before QueueFree so the new children lay out at once, without the
        // freed ones lingering in the container until the end of the frame.
        foreach (var c in _list.GetChildren()) { _list.RemoveChild(c); c.QueueFree(); }
        foreach (var c in _classInfo.GetChildren()) { _classInfo.RemoveChild(c); c.QueueFree(); }
        foreach (var c in _metaRow.GetChildren()) { _metaRow.RemoveChild(c); c.QueueFree(); }
        _hint.RemoveThemeColorOverride("font_color");

        // Without a document the placeholder says the spellbook is opening; with a document that
        // lists no classes it says the character casts no spells.
        var classes = _doc?.RootElement.GetProperty("classes").EnumerateArray().ToList() ?? [];
        if (classes.Count == 0)
        {
            _levelTabs.Visible = _modeTabs.Visible = false;
            var placeholder = Ui.VBox(10);
            placeholder.AddChild(Icons.Rect("spellbook", 56, Palette.TextMuted with { A = 0.5f }));
            var message = Ui.Text(_doc == null ? "Opening your spellbook…" : "This character casts no spells.",
                Ui.TextStyle.Secondary);
            message.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.AddChild(message);
            _list.AddChild(Ui.Pad(placeholder, 0, 60, 0, 0));
            _hint.Text = "";
            return;
        }
        var c0 = classes[Math.Clamp(_classIndex, 0, classes.Count - 1)];
        var classId = I(c0, "class");
        var memorizes = c0.TryGetProperty("memorizes", out var mz) && mz.ValueKind == JsonValueKind.True;
        // A spontaneous class has no prepare mode, so the mode is forced to cast whatever was
        // picked before.
        if (!memorizes) _prepare = false;
        // Only applies before the player has picked a mode. It needs every level's "spells" array
        // to be empty, which means nothing is prepared.
        if (memorizes && !_modeChosen && c0.GetProperty("levels").EnumerateArray().All(l => l.GetProperty("spells").GetArrayLength() == 0))
            _prepare = true;     // nothing prepared yet (a fresh character): start in the spellbook
        _modeTabs.Visible = memorizes;
        // notify: false keeps this programmatic choice from counting as a manual pick (see the
        // Changed handler above).
        _modeTabs.Select(_prepare ? 1 : 0, notify: false);

        var icon = GameIcon(S(c0, "icon"));
        if (icon != null) _classInfo.AddChild(new TextureRect
        {
            Texture = icon, CustomMinimumSize = new Vector2(30, 30),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        });
        _classInfo.AddChild(Ui.Text($"{NwnText.Strip(S(c0, "name"))} {I(c0, "level")}", Ui.TextStyle.Title));
        _classInfo.AddChild(Chip.Create($"Caster level {I(c0, "casterLevel")}", Palette.Magic, fontSize: 12));
        if (S(c0, "ability") is { Length: > 0 } ability)
            _classInfo.AddChild(Chip.Create(ability, Palette.TextSecondary, fontSize: 12,
                tooltip: $"Spells of this class depend on {ability}"));
        _classInfo.AddChild(Chip.Create(memorizes ? "Prepares spells" : "Spontaneous", Palette.TextSecondary, fontSize: 12,
            tooltip: memorizes ? "Prepares spells in advance; each slot casts its spell once per rest."
                               : "Casts any known spell using a slot of its level."));

        // The level tabs are rebuilt on every render, because each class lists its own levels.
        var levels = c0.GetProperty("levels").EnumerateArray().ToList();
        _levelTabs.Clear();
        _levelTabs.Add("All");
        foreach (var l in levels) _levelTabs.Add(I(l, "level") == 0 ? "Cantrips" : Ordinal(I(l, "level")));
        _levelTabs.Visible = levels.Count > 1;
        // If the filtered level is missing from this class, FindIndex gives -1 and tab becomes 0.
        // For example, a level 5 filter on a class with levels 0 to 3 falls back to "All".
        var tab = _levelFilter < 0 ? 0 : levels.FindIndex(l => I(l, "level") == _levelFilter) + 1;
        if (tab <= 0) { _levelFilter = -1; tab = 0; }
        _levelTabs.Select(tab, notify: false);
        // Kept in the same order as the tabs after "All", which the level tabs' Changed handler
        // depends on.
        _levelIds = levels.Select(l => I(l, "level")).ToList();

        if (_prepare) RenderPrepare(c0, classId, levels);
        else RenderCast(classId, memorizes, levels);
    }

    /// <summary>
    /// 1 to 3 get their own suffix; every other number gets "th".
    /// </summary>
    static string Ordinal(int n) => n switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => $"{n}th" };

    /// <summary>
    /// Passes every level when the filter is -1.
    /// </summary>
    bool LevelShown(JsonElement l) => _levelFilter < 0 || I(l, "level") == _levelFilter;

    // ---- cast mode: the prepared day, by level, clickable ---------------------------------------

    void RenderCast(int classId, bool memorizes, List<JsonElement> levels)
    {
        _hint.Text = "Click a spell to cast it  ·  drag it to the action bar  ·  right-click to add it to the quickbar";
        var any = false;
        foreach (var l in levels.Where(LevelShown))
        {
            var level = I(l, "level");
            // "max" and "left" feed the header as "left / max". The tile badges use each spell's
            // own ready and total counts.
            var max = I(l, "max");
            var left = I(l, "left");
            var spells = l.GetProperty("spells").EnumerateArray().ToList();
            // Levels without spells get no header; any stays false only if every shown level was
            // skipped, and then a single message replaces the list.
            if (spells.Count == 0) continue;
            any = true;
            _list.AddChild(LevelHeader(level, left, max, memorizes ? "prepared ready" : "slots left"));
            var grid = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            grid.AddThemeConstantOverride("h_separation", 8);
            grid.AddThemeConstantOverride("v_separation", 8);
            _list.AddChild(grid);
            // Sorted by cached name. Ids missing from _info have a null name and sort first.
            foreach (var s in spells.OrderBy(s => _info.GetValueOrDefault(I(s, "spell"))?.Name))
            {
                var spell = I(s, "spell");
                var ready = I(s, "ready");
                var total = I(s, "total");
                var meta = I(s, "meta");
                // Only preparing classes show a badge, and only for a spell prepared more than
                // once or partly used. Ready 1 of total 2 gives "1/2"; a single ready copy gets
                // none.
                var badge = memorizes && (total > 1 || ready != total) ? $"{ready}/{total}" : "";
                grid.AddChild(SpellTile(spell, classId, meta, ready > 0, badge, castable: true));
            }
        }
        if (!any)
        {
            var none = Ui.Text(memorizes ? "No spells prepared. Open Prepare to choose spells, then rest."
                : "No spells known at this level.", Ui.TextStyle.Secondary);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            none.CustomMinimumSize = new Vector2(360, 0);
            _list.AddChild(none);
        }
    }

    /// <summary>One spell as a tile: the game's icon art with its name under it. A castable tile casts on click,
    /// can be dragged to the action bar and adds itself to the quickbar on right-click; pointing at a tile shows
    /// the spell in the detail panel.</summary>
    Control SpellTile(int spell, int classId, int meta, bool ready, string badge, bool castable,
        System.Action? onClick = null, string? tooltip = null)
    {
        var info = _info.GetValueOrDefault(spell);
        // Only castable tiles carry drag data, so the prepare mode's spell tiles cannot be dropped
        // on the action bar.
        var tile = new SpellTileControl
        {
            Name = nameof(SpellTile),
            CustomMinimumSize = new Vector2(84, 98),
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            Drag = castable ? new Godot.Collections.Dictionary
            {
                { "kind", "spell" }, { "spell", spell }, { "class", classId }, { "meta", meta },
            } : null,
            DragIcon = GameIcon(info?.Icon ?? ""),
        };
        // The highlight compares spell and meta but not class, so the same spell and meta is
        // highlighted under any class tab.
        var selected = _selected.Spell == spell && _selected.Meta == meta;
        var normal = Styles.Box(selected ? new Color(0.2f, 0.17f, 0.11f) : Colors.Transparent, 6,
            selected ? Palette.AccentDim : (Color?)null, 1, 4, 5);
        var hover = Styles.Box(Palette.Bg3, 6, Palette.AccentDim, 1, 4, 5);
        tile.AddThemeStyleboxOverride("panel", normal);
        // Hovering both restyles the tile and selects the spell, which is how the detail card
        // follows the pointer.
        tile.MouseEntered += () => { tile.AddThemeStyleboxOverride("panel", hover); Select(spell, classId, meta); };
        tile.MouseExited += () => tile.AddThemeStyleboxOverride("panel", normal);

        var body = Ui.VBox(4);
        body.MouseFilter = MouseFilterEnum.Ignore;
        tile.AddChild(body);
        var iconBox = new Control
        {
            CustomMinimumSize = new Vector2(52, 52),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var frame = new Panel
        {
            AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore,
        };
        // A metamagic spell gets a two-pixel magic border; otherwise the border is stronger when
        // the spell is ready.
        frame.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, 0.5f), 6,
            meta != 0 ? Palette.Magic : ready ? Palette.LineStrong : Palette.Line, meta != 0 ? 2 : 1, 0));
        iconBox.AddChild(frame);
        var art = new TextureRect
        {
            Texture = GameIcon(info?.Icon ?? ""), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 3, OffsetTop = 3, OffsetRight = -3, OffsetBottom = -3,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = ready ? Colors.White : new Color(0.45f, 0.45f, 0.5f, 0.8f),
        };
        iconBox.AddChild(art);
        if (badge.Length > 0)
        {
            var b = Chip.Create(badge, ready ? Palette.Magic : Palette.TextMuted, solid: ready, fontSize: 10);
            // Anchored to the icon's bottom-right corner and growing up and left, so the badge's
            // size does not push it outside the icon.
            b.AnchorLeft = b.AnchorRight = 1;
            b.AnchorTop = b.AnchorBottom = 1;
            b.GrowHorizontal = Control.GrowDirection.Begin;
            b.GrowVertical = Control.GrowDirection.Begin;
            b.OffsetRight = 4;
            b.OffsetBottom = 4;
            iconBox.AddChild(b);
        }
        if (meta != 0)
        {
            // The top-left chip lists the metamagic short codes, such as "XQ" for meta 0x0A.
            var m = Chip.Create(string.Join("", MetaNames.Where(x => (meta & x.Bit) != 0).Select(x => x.Short)),
                Palette.Magic, solid: true, fontSize: 9);
            m.OffsetLeft = -4;
            m.OffsetTop = -4;
            iconBox.AddChild(m);
        }
        body.AddChild(iconBox);
        var label = Ui.Text(info?.Name ?? $"Spell {spell}", Ui.TextStyle.Small,
            ready ? Palette.Text : Palette.TextMuted, size: 12);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(76, 0);
        label.MaxLinesVisible = 2;
        body.AddChild(label);

        var metaText = meta != 0 ? " (" + string.Join(", ", MetaNames.Where(x => (meta & x.Bit) != 0).Select(x => x.Name)) + ")" : "";
        var footer = tooltip ?? (castable
            ? (ready ? "Click to cast  ·  drag to the action bar  ·  right-click: quickbar" : "No uses left until you rest.")
            : "");
        // For Innate 3, school "Evocation" and meta 0x01 this gives "Level 3 evocation
        // (Empowered)". An unknown spell has an empty subtitle.
        var sub = info == null ? ""
            : (info.Innate == 0 ? "Cantrip" : info.Innate > 0 ? $"Level {info.Innate}" : "")
              + (info.School.Length > 0 ? $" {info.School.ToLowerInvariant()}" : "") + metaText;
        tile.Tooltip = () => Tip.Card(info?.Name ?? $"Spell {spell}", sub, null, GameIcon(info?.Icon ?? ""), null, footer, 280);
        // An explicit onClick replaces the default, so prepare-mode tiles memorize instead of
        // casting. The default casts only a castable tile that is ready.
        tile.Clicked = onClick ?? (() => { if (castable && ready) Cast(spell, classId, meta); });
        if (castable) tile.RightClicked = () => AddToQuickbar?.Invoke(spell, classId);
        return tile;
    }

    /// <summary>
    /// Casting goes through Casting. The spellbook is requested again 2.5 seconds later, only if
    /// the panel is still open, so that use counts refresh.
    /// </summary>
    void Cast(int spell, int classId, int meta)
    {
        Casting.Cast(spell, classId, meta);
        GetTree().CreateTimer(2.5).Timeout += () =>
        {
            if (Visible) Session.Request("spellbook");
        };
    }

    void Select(int spell, int classId, int meta)
    {
        // Repeated hovers over the same entry neither request again nor redraw the card.
        if (_selected == (spell, classId, meta)) return;
        _selected = (spell, classId, meta);
        // Descriptions are fetched only when missing. The reply arrives as a "chargen-describe"
        // notice, which OnNotify caches.
        if (!_descriptions.ContainsKey(spell)) Session.Request("chargen-describe", new { kind = "spell", id = spell });
        RenderDetail();
    }

    // ---- prepare mode: the slots of each level and the spells that fill them ---------------------

    void RenderPrepare(JsonElement cls, int classId, List<JsonElement> levels)
    {
        // Render reaches this point only with at least one class, which requires a parsed
        // document.
        var doc = _doc!;
        var metamagic = doc.RootElement.TryGetProperty("metamagic", out var ml)
            ? ml.EnumerateArray().ToList() : [];
        if (metamagic.Count > 0)
        {
            _metaRow.AddChild(Ui.Text("Metamagic", Ui.TextStyle.Caption));
            var none = MetaToggle("None", 0, "Prepare spells normally");
            _metaRow.AddChild(none);
            foreach (var m in metamagic)
                _metaRow.AddChild(MetaToggle(S(m, "name"), I(m, "meta"),
                    $"Prepare with {S(m, "name")}: uses a slot {I(m, "levels")} level{(I(m, "levels") == 1 ? "" : "s")} higher",
                    icon: GameIcon(S(m, "icon"))));
        }
        // mode is the number of levels the chosen metamagic adds. If _meta is not among the
        // offered options, FirstOrDefault gives 0.
        var mode = _meta == 0 ? 0
            : metamagic.Where(m => I(m, "meta") == _meta).Select(m => I(m, "levels")).FirstOrDefault();
        _hint.Text = "Click a spell to prepare it in the first free slot of its level  ·  click a prepared slot to empty it  ·  prepared spells are ready after resting";
        // Whether the class reads from a spellbook only changes the captions below.
        var book = cls.TryGetProperty("spellbook", out var bk) && bk.ValueKind == JsonValueKind.True;

        foreach (var l in levels.Where(LevelShown))
        {
            var level = I(l, "level");
            var slots = l.GetProperty("slots").EnumerateArray().ToList();
            if (slots.Count == 0) continue;
            // A slot counts as filled when its spell id is 0 or more; -1 marks an empty slot.
            var filled = slots.Count(s => I(s, "spell") >= 0);
            _list.AddChild(LevelHeader(level, filled, slots.Count, "slots filled"));
            var grid = new HFlowContainer();
            grid.AddThemeConstantOverride("h_separation", 6);
            grid.AddThemeConstantOverride("v_separation", 6);
            _list.AddChild(grid);
            foreach (var s in slots)
            {
                var index = I(s, "index");
                var spell = I(s, "spell");
                var meta = I(s, "meta");
                var ready = s.TryGetProperty("ready", out var rd) && rd.ValueKind == JsonValueKind.True;
                var domain = s.TryGetProperty("domain", out var dz) && dz.ValueKind == JsonValueKind.True;
                grid.AddChild(SlotTile(classId, level, index, spell, meta, ready, domain));
            }
            // The spells that fit these slots: a metamagic lowers the spell level a slot takes.
            var baseLevel = level - mode;
            var source = levels.FirstOrDefault(x => I(x, "level") == baseLevel);
            // When no level has that number, FirstOrDefault gives a default element whose
            // ValueKind is Undefined, and the list stays empty.
            var avail = source.ValueKind == JsonValueKind.Object
                ? source.GetProperty("available").EnumerateArray().Select(x => x.GetInt32()).ToList() : [];
            // Keeps only spells whose Metamagic mask allows the chosen metamagic; spells missing
            // from _info drop out.
            if (_meta != 0) avail = avail.Where(sp => (_info.GetValueOrDefault(sp)?.Metamagic & _meta) != 0).ToList();
            var caption = avail.Count != 0
                ? (book ? "From your spellbook" : "Available")
                  + (_meta == 0 ? "" : $" · level {baseLevel} spells, {MetaNames.First(x => x.Bit == _meta).Name.ToLowerInvariant()}")
                : baseLevel < 0 ? "Too low a level for this metamagic."
                : book ? "No spells of this level in your spellbook." : "Nothing to prepare at this level.";
            _list.AddChild(Ui.Text(caption, Ui.TextStyle.Caption));
            var avail2 = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            avail2.AddThemeConstantOverride("h_separation", 8);
            avail2.AddThemeConstantOverride("v_separation", 8);
            _list.AddChild(avail2);
            // The first empty slot that is not a domain slot, or -1 when there is none. Every tile
            // of this level targets this same slot, and the next reply moves it to the next free
            // one.
            var placeable = slots.FirstOrDefault(s =>
                I(s, "spell") < 0 && (!s.TryGetProperty("domain", out var d) || d.ValueKind != JsonValueKind.True)) is { ValueKind: JsonValueKind.Object, } f
                ? I(f, "index") : -1;
            foreach (var sp in avail.OrderBy(sp => _info.GetValueOrDefault(sp)?.Name))
            {
                // Per-iteration copies for the click lambda. _meta itself is read at click time,
                // which matches the shown selection because changing it redraws.
                var spell = sp;
                var at = level;
                var slot = placeable;
                avail2.AddChild(SpellTile(sp, classId, _meta, ready: placeable >= 0, "", castable: false,
                    onClick: () => { if (slot >= 0) Memorize(classId, at, slot, spell, _meta); },
                    tooltip: placeable >= 0 ? "Click to prepare it in the next free slot." : "Every slot of this level is full: click a prepared slot to empty it."));
            }
        }
    }

    /// <summary>A metamagic toggle of the prepare panel: the meta its prepared spells get from now on. The feat's
    /// icon leads the name; its tooltip names the effective level margin.</summary>
    Control MetaToggle(string name, int meta, string tooltip, Texture2D? icon = null)
    {
        var b = new Button
        {
            Text = name, ToggleMode = true, ButtonPressed = _meta == meta,
            FocusMode = FocusModeEnum.None, TooltipText = tooltip,
            Icon = icon, ExpandIcon = true,
        };
        b.AddThemeConstantOverride("icon_max_width", 18);
        b.AddThemeFontSizeOverride("font_size", 13);
        var sel = Styles.Box(Palette.Magic with { A = 0.18f }, 12, Palette.Magic, 1, 10, 4);
        b.AddThemeStyleboxOverride("normal", Styles.Box(new Color(0, 0, 0, 0.25f), 12, Palette.LineStrong, 1, 10, 4));
        b.AddThemeStyleboxOverride("hover", Styles.Box(Palette.Bg3, 12, Palette.AccentDim, 1, 10, 4));
        b.AddThemeStyleboxOverride("pressed", sel);
        b.AddThemeStyleboxOverride("hover_pressed", sel);
        // Every toggle is rebuilt with ButtonPressed taken from _meta, so a redraw is enough to
        // move the pressed state to the new choice.
        b.Pressed += () => { _meta = meta; Render(); };
        return b;
    }

    /// <summary>
    /// One prepare slot as a button. A filled slot shows its spell and empties itself on click; an
    /// empty one shows a plus and only a tooltip, since it is filled by clicking a spell below it.
    /// </summary>
    Control SlotTile(int classId, int level, int index, int spell, int meta, bool ready, bool domain)
    {
        var info = spell >= 0 ? _info.GetValueOrDefault(spell) : null;
        var slot = new TipButton
        {
            CustomMinimumSize = new Vector2(52, 52),
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // Colour priority: a domain slot first, then a metamagic slot, then filled, then empty.
        var border = domain ? Palette.Plot : (meta != 0 ? Palette.Magic : spell >= 0 ? Palette.LineStrong : Palette.Line);
        var normal = Styles.Box(spell >= 0 ? new Color(0, 0, 0, 0.5f) : new Color(1, 1, 1, 0.03f), 6, border);
        slot.AddThemeStyleboxOverride("normal", normal);
        slot.AddThemeStyleboxOverride("hover", Styles.Box(Palette.Bg3, 6, Palette.Accent));
        slot.AddThemeStyleboxOverride("pressed", Styles.Box(Palette.Bg3, 6, Palette.Accent));
        if (info != null)
        {
            slot.AddChild(new TextureRect
            {
                Texture = GameIcon(info.Icon), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 4, OffsetTop = 4, OffsetRight = -4, OffsetBottom = -4,
                MouseFilter = MouseFilterEnum.Ignore,
                Modulate = ready ? Colors.White : new Color(0.6f, 0.6f, 0.65f, 0.75f),
            });
            // The hourglass marks a spell that has been prepared but is not ready yet.
            if (!ready)
            {
                var hourglass = Icons.Rect("hourglass", 14, Palette.AccentBright);
                hourglass.AnchorLeft = hourglass.AnchorRight = 1;
                hourglass.AnchorTop = hourglass.AnchorBottom = 1;
                hourglass.OffsetLeft = -17;
                hourglass.OffsetTop = -17;
                hourglass.OffsetRight = -2;
                hourglass.OffsetBottom = -2;
                slot.AddChild(hourglass);
            }
            // Sending spell -1 with meta 0 asks the server to clear the slot.
            slot.Pressed += () => Memorize(classId, level, index, -1, 0);   // clicking a filled slot empties it
            slot.MouseEntered += () => Select(spell, classId, meta);
            var metaText = meta != 0 ? " · " + string.Join(", ", MetaNames.Where(x => (meta & x.Bit) != 0).Select(x => x.Name)) : "";
            slot.Tooltip = () => Tip.Card(info.Name, (domain ? "Domain slot" : LevelName(level) + " slot") + metaText,
                null, GameIcon(info.Icon), null, (ready ? "Ready to cast." : "Prepared: ready after you rest.") + "  Click to empty this slot.", 260);
        }
        else
        {
            var plus = Ui.Text("+", Ui.TextStyle.Title, Palette.TextMuted, 22);
            plus.HorizontalAlignment = HorizontalAlignment.Center;
            plus.VerticalAlignment = VerticalAlignment.Center;
            plus.AnchorRight = plus.AnchorBottom = 1;
            slot.AddChild(plus);
            slot.TooltipText = domain ? "Empty domain slot: prepare one of your domains' spells"
                : "Empty " + LevelName(level).ToLowerInvariant() + " slot: click a spell below to prepare it";
        }
        return slot;
    }

    void Memorize(int classId, int level, int slot, int spell, int meta) =>
        Session.Request("spell-memorize", new { @class = classId, level, slot, spell, meta });

    // ---- detail ----------------------------------------------------------------------------------

    void RenderDetail()
    {
        // RenderDetail can run from OnNotify, so this guards the case where _Ready has not yet
        // created the container.
        if (_detail == null) return;
        foreach (var c in _detail.GetChildren()) { _detail.RemoveChild(c); c.QueueFree(); }
        var info = _selected.Spell >= 0 ? _info.GetValueOrDefault(_selected.Spell) : null;
        if (info == null)
        {
            _detail.AddChild(Ui.Spacer());
            var glyph = Icons.Rect("spellbook", 64, Palette.AccentDim with { A = 0.6f });
            glyph.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            _detail.AddChild(glyph);
            var prompt = Ui.Text("Point at a spell to read about it.", Ui.TextStyle.ReadingItalic);
            prompt.HorizontalAlignment = HorizontalAlignment.Center;
            prompt.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            prompt.CustomMinimumSize = new Vector2(260, 0);
            _detail.AddChild(prompt);
            return;
        }
        var row = Ui.HBox(12);
        _detail.AddChild(row);
        var artFrame = new PanelContainer();
        artFrame.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, 0.5f), 8, Palette.AccentDim));
        artFrame.AddChild(new TextureRect
        {
            Texture = GameIcon(info.Icon), CustomMinimumSize = new Vector2(56, 56),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        });
        row.AddChild(artFrame);
        var title = Ui.VBox(4);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var name = Ui.Text(info.Name, Ui.TextStyle.Title);
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.CustomMinimumSize = new Vector2(190, 0);
        title.AddChild(name);
        var tags = Ui.HBox(6);
        if (info.School.Length > 0) tags.AddChild(Chip.Create(info.School, Palette.Magic, fontSize: 12));
        if (info.Innate >= 0) tags.AddChild(Chip.Create(info.Innate == 0 ? "Cantrip" : $"Level {info.Innate}",
            Palette.TextSecondary, fontSize: 12));
        if (info.Hostile) tags.AddChild(Chip.Create("Hostile", Palette.Hostile, fontSize: 12));
        title.AddChild(tags);
        row.AddChild(title);
        _detail.AddChild(new Divider { Color = Palette.AccentDim, CustomMinimumSize = new Vector2(0, 1) });

        var stats = Ui.VBox(3);
        _detail.AddChild(stats);
        // Maps single-letter range codes to labels; any other value is shown unchanged.
        stats.AddChild(Ui.Stat("Range", info.Range.ToUpperInvariant() switch
        {
            "P" => "Personal", "T" => "Touch", "S" => "Short (8 m)", "M" => "Medium (20 m)", "L" => "Long (40 m)",
            "I" => "Unlimited", _ => info.Range,
        }));
        // Each character of the components string becomes a word: V is Verbal, S is Somatic, and
        // any other letter is shown as it is.
        stats.AddChild(Ui.Stat("Components", info.Components.Length == 0 ? "None"
            : string.Join(", ", info.Components.Select(ch => ch == 'V' ? "Verbal" : ch == 'S' ? "Somatic" : ch.ToString()))));
        stats.AddChild(Ui.Stat("Target", Targets(info.TargetType)));
        var metaNames = MetaNames.Where(x => (info.Metamagic & x.Bit) != 0).Select(x => x.Name).ToList();
        if (metaNames.Count > 0) stats.AddChild(Ui.Stat("Metamagic", string.Join(", ", metaNames)));
        // Lists the metamagic of the hovered prepared copy, separate from the metamagic the spell
        // allows.
        if (_selected.Meta != 0)
            stats.AddChild(Ui.Stat("Prepared as", string.Join(", ", MetaNames.Where(x => (_selected.Meta & x.Bit) != 0).Select(x => x.Name)), Palette.Magic));

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _detail.AddChild(scroll);
        // Shows "…" until the description arrives; OnNotify then redraws the card if this spell is
        // still selected.
        var desc = Ui.Text(_descriptions.TryGetValue(info.Spell, out var d) ? d : "…", Ui.TextStyle.Reading, size: 17);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        desc.CustomMinimumSize = new Vector2(250, 0);
        scroll.AddChild(desc);
        if (!_prepare)
        {
            // In cast mode the card offers a cast button and a quickbar shortcut.
            var row2 = Ui.HBox(8);
            _detail.AddChild(row2);
            // Copies the selection so the buttons act on the spell shown when the card was built,
            // even after the pointer moves on.
            var sel = _selected;
            var cast = Ui.Button("Cast", () => Cast(sel.Spell, sel.Class, sel.Meta), "PrimaryButton", "magic");
            cast.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            cast.TooltipText = "Cast this spell (pick a target if it needs one)";
            row2.AddChild(cast);
            var bind = IconButton.Create("menu", "Add to the quickbar", 36, 18,
                () => AddToQuickbar?.Invoke(sel.Spell, sel.Class));
            row2.AddChild(bind);
        }
    }

    /// <summary>
    /// Turns the target-type bit mask into words, capitalising the first. 6 gives "Creature, area".
    /// With no listed bit set, for example 128, it gives "—".
    /// </summary>
    static string Targets(int t)
    {
        // 0 and 1 both read as "Yourself".
        if (t is 0 or 1) return "Yourself";
        var l = new List<string>();
        if ((t & 1) != 0) l.Add("self");
        if ((t & 2) != 0) l.Add("creature");
        if ((t & 4) != 0) l.Add("area");
        if ((t & 8) != 0) l.Add("item");
        if ((t & 16) != 0) l.Add("door");
        if ((t & 32) != 0) l.Add("placeable");
        if ((t & 64) != 0) l.Add("trigger");
        var s = string.Join(", ", l);
        return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : "—";
    }

    /// <summary>The spell tile's input: a left click that does not turn into a drag runs Clicked, a right click
    /// runs RightClicked, and a drag carries Drag with the spell's icon as its preview.</summary>
    partial class SpellTileControl : TipPanel
    {
        public Godot.Collections.Dictionary? Drag;
        public Texture2D? DragIcon;
        public System.Action? Clicked;
        public System.Action? RightClicked;
        /// <summary>
        /// True only between a left press and release on this tile, so releasing over the tile
        /// after pressing elsewhere does not click.
        /// </summary>
        bool _down;

        public override void _GuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton mb) return;
            if (mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed) _down = true;
                else if (_down)
                {
                    _down = false;
                    // A release that ends a drag must not also cast.
                    if (!GetViewport().GuiIsDragging()) Clicked?.Invoke();
                }
                // Accepting the left-button events stops parent controls from handling the same
                // press.
                AcceptEvent();
                return;
            }
            if (mb.ButtonIndex == MouseButton.Right && mb.Pressed)
            {
                RightClicked?.Invoke();
                AcceptEvent();
            }
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            // Starting a drag clears the press, so the release that ends it is not treated as a
            // click.
            _down = false;
            // A default Variant means this tile offers nothing to drag.
            if (Drag == null) return default;
            var preview = new TextureRect
            {
                Texture = DragIcon,
                CustomMinimumSize = new Vector2(44, 44), Size = new Vector2(44, 44),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Modulate = new Color(1, 1, 1, 0.85f),
                Position = new Vector2(-22, -22),
            };
            var holder = new Control();
            holder.AddChild(preview);
            SetDragPreview(holder);
            return Drag;
        }
    }
}
