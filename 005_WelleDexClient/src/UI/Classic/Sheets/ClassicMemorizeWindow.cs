/*
 * Shows the current class's spell slots in a scrolling list, one collapsible row per spell level
 * with the slots laid out under it in a grid nine cells wide. Build lays out the panel and scroll
 * area once, and Fill rebuilds every row and cell from the model's JSON each time it runs. Fill
 * runs on Refresh and whenever the model changes while the window is visible. Clicking a level row
 * flips its open state, makes it the model's current level and refills both this window and the
 * linked spellbook.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

/// Memorize spell dialog: the current class's spell slots, grouped by spell level.
public partial class ClassicMemorizeWindow : ClassicWindow
{
    public SpellbookModel Model;
    public ClassicSpellbookWindow Book;

    private SheetScroll _list;
    /// <summary>
    /// Open or closed state the user picked for each level; a level with no entry is open only when
    /// it is the model's current level.
    /// </summary>
    private readonly Dictionary<int, bool> _expanded = new();
    /// <summary>
    /// Vertical step for level rows, the cell pitch and the scroll step; rows and cells are 34
    /// tall, so neighbouring boxes overlap by one pixel.
    /// </summary>
    private const float Row = 33;

    protected override GuiPanel Build()
    {
        var a = Assets;
        var p = GuiPanel.FromModel(a, "pnl_spellmemoriz");
        var ttl = p.Node("Title") ?? new Vector2(10, 10);
        SheetKit.Text(p, a, new Rect2(ttl.X, 1, 320, 18), a.Tlk(53290), "fnt_galahad14");
        var x = GuiButton.Create(a, "ctl_btn_x");
        x.PlaceOrigin(p.Node("xbutton") ?? new Vector2(342, 18));
        p.AddChild(x);
        p.Register("XButton", x);

        var tv = p.Node("treeview") ?? new Vector2(3, 23);
        // The list height shrinks as the tree view node moves down; with the default Y of 23 the
        // list starts at 30 and is 438 tall.
        _list = SheetScroll.Create(a, new Rect2(tv.X, tv.Y + 7, 331, 471 - tv.Y - 10),
                                   new Rect2(343, 21, 14, 448), p);
        _list.Bar.Step = Row;
        return p;
    }

    public override void _Ready()
    {
        base._Ready();
        // A hidden window skips the rebuild; Refresh calls Fill when it is needed.
        Model.Changed += () => { if (Visible) Fill(); };
    }

    public override void Refresh() => Fill();

    public void Fill()
    {
        var a = Assets;
        _list.Clear();
        var cls = Model.Class;
        // The list is cleared first, so a class that does not memorize spells leaves it empty.
        if (!cls.HasValue || !SpellbookModel.Memorizes(cls.Value)) return;
        var js = cls.Value;
        int classId = SpellbookModel.I(js, "class");

        float y = 0;
        foreach (var lv in SpellbookModel.Levels(js))
        {
            int level = SpellbookModel.I(lv, "level");
            var slots = lv.GetProperty("slots").EnumerateArray().ToList();
            if (slots.Count == 0) continue;
            // With no stored choice and Model.Level 2, level 2 opens and the other levels start
            // closed.
            bool open = _expanded.TryGetValue(level, out var o) ? o : level == Model.Level;

            var row = new TreeRow
            {
                Assets = a,
                Arrow = open ? 1 : -1,
                Icon = a.Texture(SpellbookModel.LevelIcon(level)),
                Text = Model.LevelName(level),
                Position = new Vector2(0, y), Size = new Vector2(331, 34),
            };
            // This captures the open state from this fill, so each click stores the opposite and
            // rebuilds the list.
            row.Clicked = () => { _expanded[level] = !open; Model.Level = level; Fill(); Book?.Fill(); };
            _list.Content.AddChild(row);
            y += Row;
            // A closed level adds only its row and a 6 px gap.
            if (!open) { y += 6; continue; }

            for (int n = 0; n < slots.Count; n++)
            {
                var s = slots[n];
                int spell = SpellbookModel.I(s, "spell", -1);
                int index = SpellbookModel.I(s, "index");
                int meta = SpellbookModel.I(s, "meta");
                bool ready = s.TryGetProperty("ready", out var rd) && rd.ValueKind == JsonValueKind.True;
                // An empty slot (spell -1) gets no name or icon and no drag payload.
                var (name, icon) = spell < 0 ? default : Model.Info.GetValueOrDefault(spell);
                // Cells start at x 33, one pitch past the arrow column; slot 10 falls in column 1
                // of row 1, at x 66 and y + 33.
                var c = new SpellCell
                {
                    Assets = a,
                    Icon = spell >= 0 ? a.Texture(icon) : null,
                    Position = new Vector2(33 + n % 9 * 33, y + (n / 9) * 33),
                    Size = new Vector2(34, 34),
                    Dim = spell >= 0 && !ready,
                    Tip = spell >= 0 ? name ?? "" : "",
                    SharesRight = n % 9 < 8 && n + 1 < slots.Count,
                    SharesBottom = n + 9 < slots.Count,
                    Drag = spell < 0 ? null : new Godot.Collections.Dictionary
                    {
                        ["kind"] = "spell", ["spell"] = spell, ["class"] = classId, ["meta"] = meta,
                    },
                };
                if (spell >= 0)
                {
                    // Left-click passes this slot's class, level and index to Model.Memorize with
                    // -1; right-click casts only when the slot is ready.
                    c.Clicked = () => Model.Memorize(classId, level, index, -1);
                    c.RightClicked = () => { if (ready) Model.Cast(spell, classId, meta); };
                }
                _list.Content.AddChild(c);
            }
            // Grid rows round up: 10 slots take (10 + 8) / 9 = 2 rows, which adds 66 px plus the 6
            // px gap.
            y += ((slots.Count + 8) / 9) * 33 + 6;
        }
        _list.SetContentHeight(y);
    }
}
