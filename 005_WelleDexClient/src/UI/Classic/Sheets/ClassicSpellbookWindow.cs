using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic.Sheets;

// Spellbook: class tabs row, level selector (0-9), list of the character's
// known spells at the chosen level. A click casts the spell for a
// spontaneous caster and memorizes it into the first open slot for a
// prepared one; a right click adds it to the quickbar.
public partial class ClassicSpellbookWindow : ClassicWindow
{
    public SpellbookModel Model;
    public ClassicMemorizeWindow Memorize; // sibling window, may be null
    private GuiLabel _title;
    private Control _classes;          // class-tab icons along the top
    private Control _levelRow;         // level icons 0..9
    private SheetScroll _list;
    private bool _expanded = true;     // level heading open
    private const float Row = 33f;     // list and level icon pitch

    protected override GuiPanel Build()
    {
        var assets = Assets;
        var p = GuiPanel.FromModel(assets, "pnl_spellbook");

        _title = SheetKit.Text(p, assets, new Rect2((p.Node("Title") ?? new(10, 10)).X, 1, 320, 18), "", "fnt_galahad14", null, 0, 0.5f);
        var x = GuiButton.Create(assets, "ctl_btn_x", "");
        x.PlaceOrigin(p.Node("xbutton") ?? new(342, 18));
        p.AddChild(x);
        p.Register("XButton", x);

        _classes = new Control { Position = new Vector2(6, 25), Size = new Vector2(330, 34), MouseFilter = Control.MouseFilterEnum.Pass };
        p.AddChild(_classes);
        _levelRow = new Control { Position = new Vector2(6, 68), Size = new Vector2(331, 34), MouseFilter = Control.MouseFilterEnum.Pass };
        p.AddChild(_levelRow);
        var nextClass = GuiButton.Create(assets, "ctl_cg_btn_skup", "");
        nextClass.Position = new Vector2(340, 69);
        var prevClass = GuiButton.Create(assets, "ctl_cg_btn_skdn", "");
        prevClass.Position = new Vector2(340, 86);
        // The up button steps to the previous index and the down button to the next; PickClass
        // wraps both ends.
        nextClass.Pressed += () => PickClass(Model.ClassIndex - 1);
        prevClass.Pressed += () => PickClass(Model.ClassIndex + 1);
        p.AddChild(nextClass);
        p.AddChild(prevClass);

        _list = SheetScroll.Create(assets, new Rect2(6, 110, 331, 358), new Rect2(343, 107, 14, 361), p);
        // One scroll step moves exactly one row.
        _list.Bar.Step = Row;
        return p;
    }

    public override void _Ready()
    {
        base._Ready();
        // Hidden windows skip the redraw; Refresh redraws when shown.
        Model.Changed += () => { if (Visible) Fill(); };
    }

    public override void Refresh() { Model.Request(); Fill(); }
    public override void Open()
    {
        base.Open();
        if (Model.Class is { } c && SpellbookModel.Memorizes(c))
            Memorize?.Open();
    }
    public override void Close()
    {
        base.Close();
        Memorize?.Close();
    }

    // class tabs: change class (the index wraps around), reset level to the
    // first listed one, redraw. For a prepared caster the Memorize panel
    // opens or refills, for everyone else it closes.
    private void PickClass(int index)
    {
        var count = Model.Classes.Count;
        if (count == 0) return;
        // C# % keeps the dividend's sign, so the second add and modulo are needed for negative
        // input: index -1 with 3 classes gives ((-1 % 3) + 3) % 3 = 2, the last class.
        Model.ClassIndex = ((index % count) + count) % count;
        if (Model.Class is { } c)
            Model.Level = SpellbookModel.Levels(c).Select(l => SpellbookModel.I(l, "level")).DefaultIfEmpty(0).First();
        Fill();
        if (Memorize == null) return;
        if (Model.Class is { } nc && SpellbookModel.Memorizes(nc))
        {
            if (!Memorize.Visible) Memorize.Open(); else Memorize.Fill();
        }
        else
            Memorize.Close();
    }

    public void PickLevel(int level)
    {
        Model.Level = level;
        _expanded = true;
        Fill();
        Memorize?.Fill();
    }

    /// <summary>
    /// The index counts only spell rows (Arrow 0), skipping the heading; an out-of-range index does
    /// nothing.
    /// </summary>
    public void ClickSpell(int index) => _list.Content.GetChildren().OfType<TreeRow>().Where(r => r.Arrow == 0).ElementAtOrDefault(index)?.Clicked?.Invoke();

    public void Fill()
    {
        var a = Assets;
        // Detaching before QueueFree drops old nodes from GetChildren at once, since QueueFree
        // only frees them at frame end.
        foreach (var n in _classes.GetChildren()) { _classes.RemoveChild(n); n.QueueFree(); }
        foreach (var n in _levelRow.GetChildren()) { _levelRow.RemoveChild(n); n.QueueFree(); }
        _list.Clear();
        var classes = Model.Classes;
        if (Model.Class is not { } cl) { _title.Text = a.Tlk(2295); return; }
        _title.Text = NwnText.Strip(SpellbookModel.S(cl, "name")) + " " + a.Tlk(2295);

        // one tab per class: its own icon, the selected one brighter
        for (int i = 0; i < classes.Count; i++)
        {
            // The for variable is shared by all iterations, so without this copy every tab would
            // call PickClass(classes.Count).
            int index = i;
            var tab = new SpellCell
            {
                Assets = a, Icon = a.Texture(SpellbookModel.S(classes[i], "icon")),
                Position = new(i * 34, 0), Size = new(34, 34), Framed = false, Dim = i != Model.ClassIndex,
            };
            tab.Clicked = () => PickClass(index);
            _classes.AddChild(tab);
        }

        int classId = SpellbookModel.I(cl, "class");
        bool memorizes = SpellbookModel.Memorizes(cl);
        var levels = SpellbookModel.Levels(cl);
        foreach (var l in levels)
        {
            int level = SpellbookModel.I(l, "level");
            // The level row only has room for icons 0 to 9.
            if (level > 9) continue;
            var icon = new SpellCell
            {
                Assets = a, Icon = a.Texture(SpellbookModel.LevelIcon(level)),
                Position = new(MathF.Round(level * 33.1f), 0), Size = new(Row, 34), Framed = false, Dim = level != Model.Level,
            };
            icon.Clicked = () => PickLevel(level);
            _levelRow.AddChild(icon);
        }

        // the group for the selected level: its known spells, or for a
        // prepared caster the open slots and catalog row
        var group = levels.FirstOrDefault(l => SpellbookModel.I(l, "level") == Model.Level);

        // heading row: arrow + level title; a click folds the list
        var heading = new TreeRow
        {
            Assets = a, Arrow = _expanded ? 1 : -1, Icon = a.Texture(SpellbookModel.LevelIcon(Model.Level)),
            Text = a.Tlk(66744u), Position = Vector2.Zero, Size = new(331, 34),
        };
        heading.Clicked = () => { _expanded = !_expanded; Fill(); };
        _list.Content.AddChild(heading);
        float y = Row;

        if (_expanded && group.ValueKind == JsonValueKind.Object)
        {
            // the known spells: for a spontaneous caster the spell list
            // itself, for a prepared one the catalog row
            List<int> known;
            if (!memorizes)
                known = group.GetProperty("spells").EnumerateArray()
                    .Select(s => SpellbookModel.I(s, "spell")).ToList();
            else
                known = group.GetProperty("available").EnumerateArray()
                    .Select(s => s.GetInt32()).ToList();
            int left = SpellbookModel.I(group, "left");
            var slots = group.GetProperty("slots").EnumerateArray().ToList();
            // Duplicate ids show once; spells with no Info entry have a null name, which the
            // default comparer sorts first.
            foreach (int sp in known.Distinct().OrderBy(s => Model.Info.GetValueOrDefault(s).Name))
            {
                var info = Model.Info.GetValueOrDefault(sp);
                // The level is fixed when the row is built, so the click memorizes at the level
                // shown.
                int spell = sp, level = Model.Level;
                var row = new TreeRow
                {
                    Assets = a, Arrow = 0, Icon = a.Texture(info.Icon),
                    Text = info.Name ?? $"Spell {sp}", Position = new(0, y), Size = new(331, 34),
                    Drag = new() { ["kind"] = "spell", ["spell"] = sp, ["class"] = classId },
                    Dim = !memorizes && left <= 0,
                };
                row.Clicked = () =>
                {
                    if (memorizes)
                    {
                        // A slot with no spell or a negative one counts as open; with none open,
                        // -1 means the click does nothing.
                        int open = slots.Where(s => SpellbookModel.I(s, "spell", -1) < 0)
                                        .Select(s => SpellbookModel.I(s, "index")).DefaultIfEmpty(-1).First();
                        if (open >= 0) Model.Memorize(classId, level, open, spell, 0);
                    }
                    else
                        Model.Cast(spell, classId, 0);
                };
                row.RightClicked = () => Ctx.Spellbook.AddToQuickbar?.Invoke(spell, classId);
                _list.Content.AddChild(row);
                y += Row;
            }
        }
        // Height covers the heading plus spell rows; three spells give 4 * 33 + 1 = 133.
        _list.SetContentHeight(y + 1);
    }
}
