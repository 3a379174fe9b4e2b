/*
 * Adds the domains, spells and associate (familiar or animal companion) steps to the level-up
 * flow. Each Open method builds its screen with ShowScreen, wires Ok and Cancel through
 * WireStepButtons, and sets RefreshScreen to a closure that repaints or rebuilds from Choice.
 * Every handler that changes Choice calls Validate and then RefreshScreen, so the engine's plan is
 * updated before the lists are drawn again. The spells step keeps its current tab in the shared
 * _spellLevel field across rebuilds. The associate step sends chargen-associate requests; OnNotify
 * stores the answer and repaints, and AssociateRecord hands the record to the sheet only when it
 * matches the current pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Kit;
using WelleDex.Game.Progression;

namespace WelleDex.Client.UI.Classic.Creation;

public abstract partial class CgFlow
{
    /// <summary>The domains screen: the domains on offer in a list, the two
    /// chosen ones in their slots, the highlighted one's description, and
    /// Next once two are chosen.</summary>
    void OpenDomains()
    {
        var p = ShowScreen("cg_domain", Title(A.Tlk(5982)));
        if (p == null) return;
        // -1 marks an empty domain slot, so Ok moves on only once both slots hold an id.
        WireStepButtons(() => Choice.Domain1 >= 0 && Choice.Domain2 >= 0);
        On("RecommendButton", () => Recommend("domains"));
        var list = CgList.Attach(p, "DomainListBox");
        CgText? body = null;
        var name = p.Get<GuiLabel>("DomainName");
        if (name != null) name.Text = "";
        var slot1 = default(Vector2); var slot2 = default(Vector2);
        // The chosen-domain rows live under this host so that Rebuild can free them all together
        // without touching the panel's other children.
        var chosenHost = new Control { MouseFilter = MouseFilterEnum.Pass };
        p.AddChild(chosenHost);
        // Without the DomainDesc list or its frame, body stays null and both slots stay at the
        // zero vector.
        if (p.Get<GuiList>("DomainDesc") is { } desc && desc.Frame is { } fr)
        {
            desc.Bar.Visible = false;
            foreach (var n in desc.GetChildren().OfType<Control>())
                if (n != fr) n.Visible = false;
            // The description's text area from the frame's text nodes, the
            // bar beside it; the two chosen-domain slots below.
            var text = fr.Node("text0") is { } p0 && fr.Node("text1") is { } p1
                ? new Rect2(p0, Vector2.Zero).Expand(p1)
                : new Rect2(8, 10, 320, 260);
            var bar = CgHelp.BarRect(A, fr, text);
            body = CgText.Create(A, new Rect2(desc.Position + text.Position, text.Size),
                new Rect2(desc.Position + bar.Position, bar.Size), p);
            body.Justify = false;
            // The slots come from the frame's domain1 and domain2 nodes, offset by the list's
            // position; 17,352 and 17,396 are used when a node is missing.
            slot1 = desc.Position + (fr.Node("domain1") ?? new Vector2(17, 352));
            slot2 = desc.Position + (fr.Node("domain2") ?? new Vector2(17, 396));
        }
        // Id of the highlighted domain, or -1 for none; it outlives rebuilds so that the new row
        // for that id is drawn selected again.
        int shown = -1;
        void Select(int id)
        {
            shown = id;
            // shown is updated even for an id missing from Model.Domains, in which case the name
            // and description keep their earlier text.
            if (Model?.Domains.GetValueOrDefault(id) is not { } d) return;
            if (name != null) name.Text = d.Name;
            body?.Let(b => b.Text = d.Description);
        }
        CgButton Row(int id, bool add)
        {
            // Row is only reached from Rebuild, which returns when Model is null and passes only
            // ids found in Model.Domains.
            var d = Model!.Domains[id];
            var row = CgButton.Make(A, "ctl_cg_btn_dom", d.Name, ChargenModel.Icon(A.Content, d.Icon));
            row.Selected = id == shown;
            row.Pressed += () => { Select(id); RefreshScreen?.Invoke(); };
            RowButton(row, "addremovebutton", add ? "ctl_cg_btn_right" : "ctl_cg_btn_left", () =>
            {
                // Adding fills Domain1 first, then Domain2, and does nothing when both are full.
                // Removing Domain1 moves Domain2 up: with 3 and 7 chosen, removing 3 leaves
                // Domain1 = 7 and Domain2 = -1, so a single choice always sits in the first slot.
                if (add)
                {
                    if (Choice.Domain1 < 0) Choice.Domain1 = id;
                    else if (Choice.Domain2 < 0) Choice.Domain2 = id;
                    else return;
                }
                else if (Choice.Domain1 == id) { Choice.Domain1 = Choice.Domain2; Choice.Domain2 = -1; }
                else if (Choice.Domain2 == id) Choice.Domain2 = -1;
                Select(id);
                Validate();
                RefreshScreen?.Invoke();
            });
            return row;
        }
        void Rebuild()
        {
            if (Model == null || list == null) return;
            // The scroll position is read before clearing and restored after the list is refilled.
            var at = list.Top;
            list.Clear();
            // The offered list leaves out both chosen ids and is sorted by name.
            foreach (var d in Model.Domains.Values
                .Where(d => d.Id != Choice.Domain1 && d.Id != Choice.Domain2)
                .OrderBy(d => d.Name)) list.Add(Row(d.Id, add: true));
            list.ScrollTo(at);
            // Old chosen rows are queued for freeing while the new ones are added right away.
            foreach (var c in chosenHost.GetChildren()) c.QueueFree();
            foreach (var (id, at2) in new[] { (Choice.Domain1, slot1), (Choice.Domain2, slot2) })
                if (id >= 0 && Model.Domains.ContainsKey(id))
                {
                    var r = Row(id, add: false);
                    r.PlaceOrigin(at2);
                    chosenHost.AddChild(r);
                }
            Enable("OkButton", Choice.Domain1 >= 0 && Choice.Domain2 >= 0);
        }
        Rebuild();
        RefreshScreen = Rebuild;
    }

    /// <summary>The spells screen: one level at a time by its tab, the
    /// spells on offer and those known, and how many are left to pick.</summary>
    void OpenSpells()
    {
        var p = ShowScreen("cg_spells", Title(A.Tlk(368)));
        if (p == null) return;
        // The step may end while the plan reports no "spells" errors; the Ok button is enabled
        // only when, in addition, no picks are left.
        WireStepButtons(() => Plan is { } plan && !plan.ErrorsFor(["spells"]).Any());
        On("RecommendButton", () => Recommend("spells"));
        On("ResetButton", () => { Choice.Spells.Clear(); Validate(); RefreshScreen?.Invoke(); });
        var available = CgList.Attach(p, "AvailBox");
        var known = CgList.Attach(p, "KnownBox");
        var remaining = p.Get<GuiLabel>("RemainLabel");
        var empty = p.Get<GuiButton>("EmptySpellListLabel");
        var cannot = p.Get<GuiButton>("CannotLearn");
        // The empty-list label, with the level's name beside it, and the
        // cannot-learn box: shown over the lists, never taking the mouse.
        if (empty != null) empty = CgButton.From(empty);
        // Moving each label last among its parent's children draws it above the lists; ignoring
        // the mouse lets clicks reach the rows beneath.
        if (cannot != null) cannot = CgButton.From(cannot);
        GuiLabel? levelName = null;
        if (empty != null)
        {
            empty.MouseFilter = MouseFilterEnum.Ignore;
            empty.GetParent().MoveChild(empty, -1);
            levelName = GuiLabel.Create(A, "", "fnt_galahad14", Colors.White, 0, 0.5f);
            // The level name sits 50,78 from the available list's position, or from the origin
            // when there is no list.
            levelName.Position = (available?.Position ?? Vector2.Zero) + new Vector2(50, 78);
            levelName.Size = new Vector2(200, 20);
            p.AddChild(levelName);
        }
        if (cannot != null)
        {
            cannot.MouseFilter = MouseFilterEnum.Ignore;
            cannot.GetParent().MoveChild(cannot, -1);
        }
        // The level tabs: one spell level shown at a time.
        var tabs = new CgButton[10];
        // A tab slot stays null when the layout has no SpellLevelN button, which is why later
        // loops check each slot.
        for (int lv = 0; lv < 10; lv++)
            if (p.Get<GuiButton>("SpellLevel" + lv) is { } b)
            {
                int id = lv;
                var cube = CgButton.From(b);
                cube.IconSize = new Vector2(32, 32);
                cube.ClickSound = "gui_select";
                cube.Pressed += () =>
                {
                    // A tab press only takes effect up to the pick's top spell level; higher tabs
                    // are ignored.
                    if (Pick() is { } pk && id <= TopSpellLevel(pk))
                    { _spellLevel = id; RefreshScreen?.Invoke(); }
                };
                tabs[lv] = cube;
            }
        string Icon(int sp) => Model?.Spells.GetValueOrDefault(sp)?.Icon ?? "";
        CgButton Row(int sp, bool add, bool greyed, Action arrow)
        {
            var row = CgButton.Make(A, "ctl_cg_btn_feat", Model!.SpellName(sp), ChargenModel.Icon(A.Content, Icon(sp)));
            row.Greyed = greyed;
            // The help button: one per row, hidden until hovered.
            var help = RowButton(row, "helpbutton", "ctl_cg_btn_help", () => ShowInfo("spell", sp, Icon(sp)));
            help.Visible = false;
            // Leaving the row keeps the help button visible if the mouse moved onto the button
            // itself, and leaving the button hides it unless the mouse is back on the row.
            row.MouseEntered += () => help.Visible = true;
            row.MouseExited += () => help.Visible = help.IsHovered();
            help.MouseExited += () => help.Visible = row.IsHovered();
            RowButton(row, "addremovebutton", add ? "ctl_cg_btn_right" : "ctl_cg_btn_left", arrow).Disabled = greyed;
            return row;
        }
        // The lists keep their scroll position across rebuilds.
        void Rebuild()
        {
            // Pick is read again on each rebuild because Validate may have changed the plan.
            var pick = Pick();
            if (Model == null || available == null || known == null || pick == null) return;
            // When no level is set, or the current one has neither choices nor grants, the highest
            // level in 0 to 9 with a PerLevel count, or with choices when AnyLevel is set, is
            // taken. Failing that, the highest Choices key is used, or 0 when there are none. With
            // PerLevel {1: 2, 2: 1} this picks level 2.
            if (_spellLevel < 0 || !pick.Choices.ContainsKey(_spellLevel) && !pick.Granted.ContainsKey(_spellLevel))
                _spellLevel = Enumerable.Range(0, 10)
                    .Where(l => pick.PerLevel.GetValueOrDefault(l) > 0 || pick.AnyLevel > 0 && pick.Choices.ContainsKey(l))
                    .DefaultIfEmpty(pick.Choices.Keys.DefaultIfEmpty().Max()).Max();
            // Tabs up to the top level get an icon; those that are not current are dimmed to 0.62
            // grey, and the current tab and tabs above the top stay white.
            var top = TopSpellLevel(pick);
            for (int i = 0; i < 10; i++)
                if (tabs[i] is { } t) { var on = i <= top;
                    // Level 0 has its own icon, levels 1 to 6 each have one, and levels 7 to 9
                    // share one.
                    t.Icon = on ? A.Texture(i == 0 ? "ir_cantrips" : i <= 6 ? "ir_level" + i : "ir_level789") : null;
                    t.Selected = false;
                    t.Modulate = on && i != _spellLevel ? new Color(0.62f, 0.62f, 0.62f) : Colors.White; }
            var chosen = Choice.Spells.Values.Sum(x => x.Count);
            // A positive AnyLevel is a single pool shared by all levels; otherwise the per-level
            // counts are summed. With PerLevel {1: 2, 2: 1} and two spells chosen, one is left.
            // The result is clamped at zero.
            var left = Math.Max(0, (pick.AnyLevel > 0 ? pick.AnyLevel : pick.PerLevel.Values.Sum()) - chosen);
            if (remaining != null) remaining.Text = left.ToString();
            var (at, at2) = (available.Top, known.Top);
            available.Clear();
            known.Clear();
            var chosenHere = Choice.Spells.GetValueOrDefault(_spellLevel) ?? new List<int>();
            foreach (var sp in (pick.Choices.GetValueOrDefault(_spellLevel) ?? [])
                .Where(s => !chosenHere.Contains(s)).OrderBy(Model.SpellName))
            {
                int id = sp; int lvl = _spellLevel;   // capture the iteration's, not the tab's latest
                available.Add(Row(sp, add: true, greyed: false,
                    () => { if ((pick.AnyLevel > 0 ? pick.AnyLevel - Choice.Spells.Values.Sum(x => x.Count)
                            : pick.PerLevel.GetValueOrDefault(lvl) - (Choice.Spells.GetValueOrDefault(lvl)?.Count ?? 0)) <= 0) return;

                        // The level's list is created on the first add, and an id already in it is
                        // not added twice.
                        var cast = Choice.Spells.TryGetValue(lvl, out var existing) ? existing : Choice.Spells[lvl] = [];
                        if (!cast.Contains(id)) cast.Add(id);
                        Validate(); RefreshScreen?.Invoke(); }));
            }
            // The empty label and the level's name show only when nothing is left to offer at this
            // level.
            var none = available.Rows.Count == 0;
            if (empty != null) empty.Visible = none;
            if (levelName != null)
            {
                levelName.Visible = none;
                // Level 0 uses string 691, and level n uses 61924 + n - 1, so level 3 uses 61926.
                levelName.Text = _spellLevel == 0 ? A.Tlk(691)
                    : A.Tlk((uint)(61924 + _spellLevel - 1));
            }
            // Granted spells are greyed, with an arrow that does nothing, so they cannot be
            // removed.
            foreach (var sp in (pick.Granted.GetValueOrDefault(_spellLevel) ?? []).OrderBy(Model.SpellName))
                known.Add(Row(sp, add: false, greyed: true, () => { }));
            foreach (var sp in chosenHere.OrderBy(Model.SpellName))
            {
                int id = sp; int lvl = _spellLevel;
                known.Add(Row(sp, add: false, greyed: false,
                    () => { Choice.Spells.GetValueOrDefault(lvl)?.Remove(id);
                        Validate(); RefreshScreen?.Invoke(); }));
            }
            available.ScrollTo(at);
            known.ScrollTo(at2);
            if (cannot != null)
            {
                cannot.Visible = false;
            }
            // Ok needs a plan without "spells" errors and every pick placed.
            Enable("OkButton", Plan is { } plan2 && !plan2.ErrorsFor(["spells"]).Any() && left == 0);
        }
        RefreshScreen = Rebuild;
        // Resetting the tab lets the first rebuild choose a level from this plan instead of
        // reusing a tab from an earlier screen.
        _spellLevel = -1;
        RefreshScreen();
    }

    /// <summary>The spell pick this level needs or grants, if any.</summary>
    LevelPlanView.SpellPickView? Pick() => Plan?.Spells
        .FirstOrDefault(s => s.Needed || s.Granted.Count > 0);

    /// <summary>The highest spell level the pick reaches.</summary>
    static int TopSpellLevel(LevelPlanView.SpellPickView pick)
        => new[] { pick.MaxLevel }.Concat(pick.Choices.Keys).Concat(pick.Granted.Keys)
            .Concat(pick.PerLevel.Keys).DefaultIfEmpty().Max();

    /// <summary>Shows the given tab of the screen's character record.</summary>
    public void RecordTab(int tab) => Screen?.FindChildren("*", recursive: true, owned: false)
            .OfType<CgRecord>().FirstOrDefault()?.ShowTab(tab);

    // ---------- the associate screen ----------

    /// <summary>A number with its sign.</summary>
    protected static string Signed(int v) => v < 0 ? v.ToString() : "+" + v;
    /// <summary>The ability modifier, flooring.</summary>
    protected static int Mod(int score) => (int)Math.Floor((score - 10) / 2.0);

    void OpenAssociate(bool companion)
    {
        // The table name is sent to the engine in every chargen-associate request and is matched
        // again when the answer is read.
        var table = companion ? "hen_companion" : "hen_familiar";
        var p = ShowScreen("cg_familiar", Title(companion ? A.Tlk(1933) : A.Tlk(5607)));
        // The creature lists come from the model, so nothing is built without it.
        if (p == null || Model == null) return;
        var creatures = companion ? Model.Companions : Model.Familiars;
        WireStepButtons();
        var list = CgList.Attach(p, "FamListBox");
        // The associate's character sheet.
        var record = CgRecord.Create(A, p.Node("CharacterSheet") ?? p.ModelOrigin + new Vector2(9, -221), p.ModelOrigin.Y + 197f);
        record.ShowCombat = true; record.CreationSaves = true;
        p.AddChild(record);
        // The name field over the NameEditBox, 32 characters at most.
        LineEdit? edit = null;
        if (p.Get<GuiList>("NameEditBox") is { } nameBox)
        {
            nameBox.Bar.Visible = false;
            foreach (var c in nameBox.GetChildren().OfType<Control>())
                if (c != nameBox.Frame) c.Visible = false;
            // Each edit writes the name into Choice directly, without Validate or a repaint.
            edit = CgEdit.Over(A, p, nameBox, 32);
            edit.TextChanged += t =>
            {
                if (companion) Choice.CompanionName = t; else Choice.FamiliarName = t;
            };
        }
        string RandomName() => CgNames.Random(A.Content, companion ? "animal" : "familiar");
        void NameRandom()
        {
            if (edit != null)
            {
                // Setting LineEdit.Text in code does not emit TextChanged, so the name is copied
                // into Choice explicitly.
                edit.Text = RandomName();
                if (companion) Choice.CompanionName = edit.Text; else Choice.FamiliarName = edit.Text;
            }
        }
        On("GenNameButton", NameRandom);

        int CurrentAssociate() => companion ? Choice.Companion : Choice.Familiar;
        // Choosing a creature requests its record at AssociateLevel. The answer arrives later
        // through OnNotify, so the sheet first repaints without it and then again once it is
        // stored.
        void Pick(int id)
        {
            if (companion) Choice.Companion = id; else Choice.Familiar = id;
            Session.Request("chargen-associate", new { table, id, level = AssociateLevel });
            Validate();
            RefreshScreen?.Invoke();
        }
        // With no creature chosen yet, DefaultAssociate supplies one before the rows and the first
        // request are built.
        if (CurrentAssociate() < 0)
        {
            if (companion) Choice.Companion = DefaultAssociate(true);
            else Choice.Familiar = DefaultAssociate(false);
        }
        // The name falls back from the one already chosen to CurrentAssociateName and then to a
        // random name. It is written back to Choice, so an untouched field still leaves a name.
        var current = companion ? Choice.CompanionName : Choice.FamiliarName;
        if (current.Length == 0)
        {
            current = CurrentAssociateName(companion);
            if (current.Length == 0) current = RandomName();
        }
        if (edit != null) edit.Text = current;
        if (companion) Choice.CompanionName = current; else Choice.FamiliarName = current;
        var rows = new Dictionary<int, CgButton>();
        var helps = new List<CgButton>();
        // Rows are ordered by creature id.
        foreach (var s in creatures.Values.OrderBy(e => e.Id))
        {
            int id = s.Id;
            var desc = s.Description;
            var row = CgButton.Make(A, "ctl_cg_btn_famil", s.Name, null);
            row.Pressed += () => Pick(id);
            // Each row's own help button, shown while the mouse is on the
            // row: picks the creature and shows its description.
            var help = RowButton(row, "helpbutton", "ctl_cg_btn_help", () =>
            {
                Pick(id);
                ClassicPopup.OkScroll(this, A, CgKit.Clean(desc), null);
            });
            help.Visible = false;
            helps.Add(help);
            // Entering a row shows only its own help button. There is no exit handler, so the last
            // hovered row keeps its button visible.
            row.MouseEntered += () => { foreach (var h in helps) h.Visible = h == help; };
            rows[id] = row;
            list?.Add(row);
        }
        // The first request covers the default or earlier pick, so the sheet can fill without a
        // press.
        Session.Request("chargen-associate", new { table, id = CurrentAssociate(), level = AssociateLevel });
        RefreshScreen = () =>
        {
            foreach (var (id, b) in rows) b.Selected = id == CurrentAssociate();
            // Until a stored answer matches this table, the current id and the level, this is
            // null, so a late reply for a creature picked earlier never fills the sheet.
            var rec = AssociateRecord(table, CurrentAssociate(), AssociateLevel);
            // Without a sheet in the record, the identity lines are empty.
            record.Identity = rec is { } r && r.TryGetProperty("sheet", out var sheet) ? AssociateIdentity(sheet) : [];
            record.Fill(rec, "");
        };
        RefreshScreen();
    }

    /// <summary>The record's identity lines: race and alignment, then each
    /// class with its level.</summary>
    static string[] AssociateIdentity(JsonElement sheet)
    {
        // A missing or non-string property reads as "", so the first line is ", " when both race
        // and alignment are absent.
        string S(string n) => sheet.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? NwnText.Strip(v.GetString() ?? "") : "";
        var lines = new List<string> { S("race") + ", " + S("alignment") };
        // Each class adds a line with its name and level, such as "Name (3)".
        if (sheet.TryGetProperty("classes", out var cs))
            foreach (var c in cs.EnumerateArray())
                lines.Add($"{NwnText.Strip(c.GetProperty("name").GetString() ?? "")} ({c.GetProperty("level").GetInt32()})");
        return lines.ToArray();
    }

    /// The associate's name already recorded, if any.
    protected virtual string CurrentAssociateName(bool companion) => "";

    /// <summary>The associate picked when there is none yet.</summary>
    protected abstract int DefaultAssociate(bool companion);
}
