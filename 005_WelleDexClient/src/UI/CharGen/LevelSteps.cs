/*
 * Builds the Godot pages for the choices a class makes at each level: skill ranks, feats, spells,
 * and class options such as domains, a school, a familiar or an animal companion. Each page method
 * reads the current plan through Plan and the editable LevelChoice through Choice at the moment it
 * is called. If there is no plan yet, Skills, Feats and Spells show a waiting note and Options
 * returns an empty box. User actions edit the LevelChoice in place and then raise Changed. Clicks
 * and selections pass a kind string and an id to Describe. Controls reflect the state at build
 * time, and nothing in the class redraws them afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Views;
using WelleDex.Client.UI.Kit;
using WelleDex.Game.Progression;
using static Godot.Control;

namespace WelleDex.Client.UI.CharGen;

/// <summary>
/// Pages for choices a class asks for each time it advances: skills, the feat pool
/// (general and class bonus), spells, and class options such as domains, a school,
/// a familiar, or an animal companion.
/// </summary>
public sealed class LevelSteps
{
    /// <summary>
    /// Source of display names and entry tables for skills, feats, spells, classes, domains,
    /// schools, familiars and companions, looked up by integer id.
    /// </summary>
    public required ChargenModel Model;
    public required ClientContent Content;
    /// <summary>
    /// Called once at the start of each page build, so a page edits whichever LevelChoice this
    /// returns at that moment.
    /// </summary>
    public required System.Func<LevelChoice> Choice;
    /// <summary>
    /// A null plan means the server has not answered yet, and each page falls back to its waiting
    /// or empty state.
    /// </summary>
    public required System.Func<LevelPlanView?> Plan;

    /// <summary>
    /// Raised after each edit made through a page, except typing an associate's name, which writes
    /// the name without raising it.
    /// </summary>
    public System.Action? Changed;
    /// <summary>
    /// Receives a kind ("skill", "feat", "spell", or the picker's kind such as "domain") and the id
    /// of the clicked or selected item.
    /// </summary>
    public System.Action<string, int>? Describe;
    public System.Action<string>? Recommend;

    /// <summary>
    /// Shared placeholder returned by the Skills, Feats and Spells pages while Plan() is null.
    /// </summary>
    private static Control Waiting() =>
        Ui.Text("Waiting for the server…", Ui.TextStyle.Secondary);

    /// <summary>A budget with what is left in the large number every page shares.</summary>
    private static Control Budget(string label, int left, int total, string note, bool done)
    {
        // The border turns success-green at half alpha once the budget is done, and otherwise
        // keeps the plain line colour.
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg2, 10,
            done ? Palette.Success with { A = 0.5f } : Palette.Line, 1, padX: 16, padY: 10));

        var row = Ui.HBox(12);
        card.AddChild(row);

        var text = Ui.VBox(0);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        text.AddChild(Ui.Text(label.ToUpperInvariant(), Ui.TextStyle.Caption, Palette.TextSecondary));
        // The note row is only added when there is text, and its minimum width of 300 gives the
        // wrapping label room to break lines.
        if (note.Length > 0)
        {
            var sub = Ui.Text(note, Ui.TextStyle.Small);
            sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            sub.CustomMinimumSize = new Vector2(300, 0);
            text.AddChild(sub);
        }
        row.AddChild(text);
        // Colour rule for the big number: success when done, danger when overspent, accent
        // otherwise; for example, left -2 with done false shows in danger red.
        row.AddChild(Ui.Text(left.ToString(), Ui.TextStyle.Display,
            done ? Palette.Success : left < 0 ? Palette.Danger : Palette.AccentBright, 32));
        var of = Ui.Text($"/ {total}", Ui.TextStyle.Secondary);
        of.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(of);
        return card;
    }

    /// <summary>A small round button for the skill steppers.</summary>
    private static Button Round(string text, bool disabled, System.Action pressed, string tooltip)
    {
        // FocusMode None keeps the steppers from taking keyboard focus when clicked. The disabled
        // state is fixed here and is not recomputed later.
        var button = new Button
        {
            Text = text,
            Disabled = disabled,
            CustomMinimumSize = new Vector2(30, 30),
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = tooltip,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        button.AddThemeStyleboxOverride("normal",
            Styles.Box(new Color(0, 0, 0, 0.30f), 15, Palette.LineStrong));
        button.AddThemeStyleboxOverride("hover", Styles.Box(Palette.Bg4, 15, Palette.Accent));
        button.AddThemeStyleboxOverride("pressed",
            Styles.Box(Palette.AccentDim, 15, Palette.Accent));
        button.AddThemeStyleboxOverride("disabled",
            Styles.Box(Colors.Transparent, 15, Palette.Line));
        button.AddThemeFontOverride("font", Fonts.UiBold);
        button.AddThemeFontSizeOverride("font_size", 16);
        button.Pressed += pressed;
        return button;
    }
    

    // --- skills -------------------------------------------------------------

    /// <summary>
    /// Skills spend a budget and a per skill rank cap. The list shows the character's
    /// class skills first, then the cross-class ones.
    /// </summary>
    public Control Skills()
    {
        var root = Ui.VBox(10);
        root.SizeFlagsVertical = SizeFlags.ExpandFill;
        // The plan is read once, so the budget, caps and costs shown below are the values from
        // this call.
        var plan = Plan();
        if (plan is null)
        {
            root.AddChild(Waiting());
            return root;
        }

        var ch = Choice();
        // Done only when exactly zero points remain. The note names the carried points when there
        // are any, and otherwise says unspent points are kept.
        root.AddChild(Budget("Skill points", plan.SkillLeft, plan.SkillAvailable,
            plan.SkillCarried > 0
                ? $"Includes {plan.SkillCarried} saved from earlier levels."
                : "Unspent points are saved for your next level.",
            plan.SkillLeft == 0));

        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        root.AddChild(scroll);
        var rows = Ui.VBox(2);
        rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The cast on the next line relies on Ui.Pad making a MarginContainer the parent of rows.
        // That container must expand too, or the rows would not fill the scroll width.
        scroll.AddChild(Ui.Pad(rows, 0, 0, 12));
        ((MarginContainer)rows.GetParent()).SizeFlagsHorizontal = SizeFlags.ExpandFill;

        bool headedCross = false;
        rows.AddChild(Ui.Section("Class skills"));
        // OrderByDescending on the bool puts class skills (true) before cross-class ones (false),
        // then sorts by name. As a result, the cross-class heading is added exactly once, at the
        // first false row.
        foreach (var s in plan.Skills.OrderByDescending(s => s.ClassSkill)
                                      .ThenBy(s => Model.SkillName(s.Id)))
        {
            // Skills flagged hidden are skipped. A skill id missing from Model.Skills is still
            // listed, with skill left null, hence the null-conditional uses below.
            if (Model.Skills.TryGetValue(s.Id, out var skill) && skill.Bool("hidden")) continue;
            if (!s.ClassSkill && !headedCross)
            {
                headedCross = true;
                rows.AddChild(Ui.Section("Cross-class skills  ·  2 points per rank"));
            }
            // Ranks bought at this level, read from the choice. The id is copied into a local for
            // the handlers below.
            int bought = ch.SkillRanks(s.Id);
            int id = s.Id;

            // The whole row describes the skill on click, and its name is the
            // column that clips rather than dragging the budget off screen.
            var row = new TipPanel { MouseFilter = Control.MouseFilterEnum.Stop };
            // Rows with ranks bought at this level get a faint accent tint. This same box is
            // restored when the pointer leaves.
            var normal = Styles.Box(bought > 0
                ? Palette.Accent with { A = 0.07f } : Colors.Transparent, 6, null, 0, padX: 8, padY: 3);
            row.AddThemeStyleboxOverride("panel", normal);
            // Lift the row on hover.
            row.MouseEntered += () => row.AddThemeStyleboxOverride("panel",
                Styles.Box(new Color(1, 1, 1, 0.05f), 6, null, 0, padX: 8, padY: 3));
            row.MouseExited += () => row.AddThemeStyleboxOverride("panel", normal);
            // A left press anywhere on the row asks for the skill's description. The line below
            // ignores the mouse so that clicks reach the row.
            row.GuiInput += e =>
            {
                if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
                    Describe?.Invoke("skill", id);
            };
            var line = Ui.HBox(10);
            line.MouseFilter = Control.MouseFilterEnum.Ignore;
            row.AddChild(line);
            // An empty icon path is passed when the skill has no entry.
            line.AddChild(UiTheme.Icon(Content, new[] { skill?.Icon ?? "" }, 1, 28));
            var name = Ui.Text(Model.SkillName(s.Id), Ui.TextStyle.Body,
                s.ClassSkill ? Palette.Text : Palette.TextSecondary, 14);
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            name.ClipText = true;
            line.AddChild(name);

            if (skill?.Str("ability") is { Length: > 0 } ability)
                line.AddChild(Chip.Create(ability.ToUpperInvariant(), Palette.TextSecondary,
                    fontSize: 10));

            // Disabled when nothing was bought at this level, so only this level's ranks can be
            // removed. The handler clamps at zero and deletes the key at zero, so ch.Skills keeps
            // only positive counts.
            var minus = Round("−", bought <= 0, () =>
            {
                ch.Skills[id] = System.Math.Max(0, ch.SkillRanks(id) - 1);
                if (ch.Skills[id] == 0) ch.Skills.Remove(id);
                Changed?.Invoke();
            }, "Remove a rank");
            line.AddChild(minus);

            // Shows held plus bought, for example "3+1", or just the held ranks when nothing is
            // bought.
            var value = Ui.Text(bought > 0 ? $"{s.Current}+{bought}" : s.Current.ToString(),
                Ui.TextStyle.Number, bought > 0 ? Palette.AccentBright : Palette.Text, 17);
            value.CustomMinimumSize = new Vector2(48, 0);
            value.HorizontalAlignment = HorizontalAlignment.Center;
            value.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(value);

            // s.Current is the ranks held before this level and bought is the ranks added now. With
            // Current 3, 1 bought and Max 4, the row is already at its cap.
            bool atMax = s.Current + bought >= s.Max;
            // Disabled at the cap or when the remaining points are below this skill's cost per
            // rank; for example, a cross-class skill costing 2 with 1 point left cannot be raised.
            // The handler adds the rank without checking either limit again.
            var plus = Round("+", atMax || plan.SkillLeft < s.Cost, () =>
            {
                ch.Skills[id] = ch.SkillRanks(id) + 1;
                Changed?.Invoke();
            }, atMax ? $"At the maximum of {s.Max} ranks"
                     : $"Add a rank ({s.Cost} point{(s.Cost == 1 ? "" : "s")})");
            line.AddChild(plus);

            var maxLabel = Ui.Text($"max {s.Max}", Ui.TextStyle.Caption);
            maxLabel.CustomMinimumSize = new Vector2(46, 0);
            maxLabel.HorizontalAlignment = HorizontalAlignment.Right;
            maxLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(maxLabel);

            rows.AddChild(row);
        }
        return root;
    }

    // --- feats --------------------------------------------------------------

    /// <summary>
    /// Two pools, the general list and the class bonus list, plus the feats the level
    /// grants outright, which are listed apart from the ones to choose.
    /// </summary>
    public Control Feats()
    {
        var root = Ui.VBox(10);
        root.SizeFlagsVertical = SizeFlags.ExpandFill;
        var plan = Plan();
        if (plan is null)
        {
            root.AddChild(Waiting());
            return root;
        }
        var ch = Choice();

        // General and bonus slots form one budget; for example, 1 general plus 1 bonus with 1 feat
        // chosen shows 1 left of 2.
        int slots = plan.GeneralSlots + plan.BonusSlots;
        string detail = $"{plan.GeneralSlots} general"
                      + (plan.BonusSlots > 0
                        ? $"  ·  {plan.BonusSlots} {Model.ClassName(plan.Class)} bonus"
                        : "");
        // Counted as done when the level offers no slots at all, or when the chosen count has
        // reached the slot total.
        root.AddChild(Budget("Feats to choose", slots - ch.Feats.Count, slots,
            detail, slots == 0 || ch.Feats.Count >= slots));

        // Feats gained automatically are shown as badges that describe themselves on click.
        if (plan.Granted.Count > 0)
        {
            var gained = new HFlowContainer();
            gained.AddThemeConstantOverride("h_separation", 6);
            gained.AddThemeConstantOverride("v_separation", 6);
            var heading = Ui.Text("Gained automatically", Ui.TextStyle.Caption);
            heading.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            gained.AddChild(heading);
            foreach (int id in plan.Granted)
            {
                // The badge stops the mouse so its GuiInput sees the click, while the inner box
                // ignores the mouse and lets clicks pass through.
                var badge = new TipPanel { MouseFilter = Control.MouseFilterEnum.Stop,
                    MouseDefaultCursorShape = CursorShape.PointingHand };
                badge.AddThemeStyleboxOverride("panel",
                    Styles.Box(Palette.Bg2, 6, Palette.Line, 1, padX: 6, padY: 2));
                var inner = Ui.HBox(6);
                inner.MouseFilter = Control.MouseFilterEnum.Ignore;
                var icon = ChargenModel.Icon(Content,
                    Model.Feats.GetValueOrDefault(id)?.Icon ?? "");
                // The icon is left out when ChargenModel.Icon finds none, so the badge shows just
                // the name.
                if (icon is not null)
                    inner.AddChild(new TextureRect { Texture = icon,
                        CustomMinimumSize = new Vector2(20, 20),
                        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                        MouseFilter = Control.MouseFilterEnum.Ignore });
                inner.AddChild(Ui.Text(Model.FeatName(id), Ui.TextStyle.Small,
                    Palette.Text));
                badge.AddChild(inner);
                badge.GuiInput += e =>
                {
                    if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
                        Describe?.Invoke("feat", id);
                };
                gained.AddChild(badge);
            }
            root.AddChild(gained);
        }

        var filter = new LineEdit { PlaceholderText = "Search feats", ClearButtonEnabled = true };
        root.AddChild(filter);

        var body = Ui.HBox(10);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        root.AddChild(body);

        var available = new ItemList { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill, FixedIconSize = new Vector2I(30, 30) };
        var chosen = new ItemList { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill, FixedIconSize = new Vector2I(30, 30) };
        foreach (var l in new[] { available, chosen })
            l.AddThemeFontSizeOverride("font_size", 14);

        var left = Ui.VBox(6);
        left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        left.AddChild(Ui.Section("Available"));
        left.AddChild(available);
        var middle = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        middle.AddThemeConstantOverride("separation", 8);
        var right = Ui.VBox(6);
        right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        right.AddChild(Ui.Section($"Chosen  ·  {ch.Feats.Count} of {slots}"));
        right.AddChild(chosen);
        body.AddChild(left);
        body.AddChild(middle);
        body.AddChild(right);

        // The feats on offer are the general list plus the class list, and a feat on
        // both is offered once.
        var options = plan.GeneralChoices.Union(plan.BonusChoices)
            .Where(f => !ch.Feats.Contains(f))
            .OrderBy(Model.FeatName).ToList();
        // Maps each row index of the available list to its feat id. It is refilled in step with
        // AddItem, so shown[i] is the feat in row i.
        var shown = new List<int>();

        // Rebuilds the available list from options on each call, keeping names that contain the
        // trimmed search term, ignoring case. An empty term keeps every option.
        void Refill()
        {
            available.Clear();
            shown.Clear();
            string term = filter.Text.Trim();
            foreach (int id in options)
            {
                string name = Model.FeatName(id);
                if (term.Length > 0 && !name.Contains(term, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // A feat missing from the general list can only fill a class bonus slot, so it is
                // tinted, tagged "bonus" and given its own tooltip.
                bool bonusOnly = !plan.GeneralChoices.Contains(id);
                int row = available.AddItem(name + (bonusOnly ? "  · bonus" : ""),
                    ChargenModel.Icon(Content, Model.Feats.GetValueOrDefault(id)?.Icon ?? ""));
                if (bonusOnly)
                    available.SetItemCustomFgColor(row, Palette.Accent);
                available.SetItemTooltip(row, bonusOnly
                    ? name + ": only as a " + Model.ClassName(plan.Class) + " bonus feat"
                    : name + ": double-click to take it");
                shown.Add(id);
            }
        }
        filter.TextChanged += _ => Refill();
        // Chosen rows are added in ch.Feats order, so row i is ch.Feats[i]. Both the description
        // lookup and RemoveSelected depend on this.
        foreach (int f in ch.Feats)
            chosen.SetItemTooltip(
                chosen.AddItem(Model.FeatName(f),
                    ChargenModel.Icon(Content, Model.Feats.GetValueOrDefault(f)?.Icon ?? ""), true),
                "Double-click to remove");
        // ItemActivated fires on a double-click or Enter, which takes or removes the feat in the
        // same way as the buttons.
        available.ItemSelected += i => Describe?.Invoke("feat", shown[(int)i]);
        available.ItemActivated += _ => TakeSelected();
        chosen.ItemSelected += i => Describe?.Invoke("feat", ch.Feats[(int)i]);
        chosen.ItemActivated += _ => RemoveSelected();

        // Returns without change when nothing is selected or every slot is filled. It adds the
        // feat without tracking whether a general or a bonus slot is used.
        void TakeSelected()
        {
            var sel = available.GetSelectedItems();
            if (sel.Length == 0 || ch.Feats.Count >= slots) return;
            ch.Feats.Add(shown[sel[0]]);
            Changed?.Invoke();
        }
        // Removes by the selected row index, which matches the position in ch.Feats.
        void RemoveSelected()
        {
            var sel = chosen.GetSelectedItems();
            if (sel.Length == 0) return;
            ch.Feats.RemoveAt(sel[0]);
            Changed?.Invoke();
        }

        var add = Ui.Button("Add", () => TakeSelected());
        add.CustomMinimumSize = new Vector2(96, 34);
        add.TooltipText = "Take the selected feat";
        // Set once from the count at build time.
        add.Disabled = ch.Feats.Count >= slots;
        middle.AddChild(add);
        var remove = Ui.Button("Remove", () => RemoveSelected(), "GhostButton");
        remove.CustomMinimumSize = new Vector2(96, 34);
        remove.TooltipText = "Give back the selected chosen feat";
        middle.AddChild(remove);

        Refill();
        return root;
    }

    // --- spells -------------------------------------------------------------

    public Control Spells()
    {
        var root = Ui.VBox(10);
        root.SizeFlagsVertical = SizeFlags.ExpandFill;
        var plan = Plan();
        if (plan is null)
        {
            root.AddChild(Waiting());
            return root;
        }
        var ch = Choice();
        // Only the first spell pick marked Needed is shown on this page.
        var pick = plan.Spells.FirstOrDefault(p => p.Needed);
        if (pick is null)
        {
            root.AddChild(Ui.Text("No new spells at this level.", Ui.TextStyle.Secondary));
            return root;
        }

        // Spells taken are counted across every level in ch.Spells.
        int taken = ch.Spells.Values.Sum(l => l.Count);
        // The total is either the any-level allowance or the sum of the per-level quotas; for
        // example, PerLevel {0: 2, 1: 3} gives 5.
        int allowed = pick.AnyLevel > 0 ? pick.AnyLevel : pick.PerLevel.Values.Sum();
        // Any-level picks name the level range, for example "0 to 3" when MaxLevel is 3. Per-level
        // picks list each level with a non-zero quota as chosen of allowed.
        string what = pick.AnyLevel > 0
            ? $"Add spells of level {(pick.MaxLevel > 0 ? $"0 to {pick.MaxLevel}" : "0")} to your spellbook."
            : string.Join("  ·  ", pick.PerLevel.Where(k => k.Value > 0)
                .Select(k => $"{(k.Key == 0 ? "Cantrips" : $"Level {k.Key}")}: " +
                    $"{ch.Spells.GetValueOrDefault(k.Key)?.Count ?? 0} of {k.Value}"));
        // Done comes from the plan having no "spells" errors, not from the count being exactly
        // used up.
        root.AddChild(Budget("Spells to learn", allowed - taken, allowed, what,
            !plan.ErrorsFor("spells").Any()));

        // What the rule grants outright is listed as context, since it is chosen for
        // the player rather than from these boxes.
        foreach (var (level, ids) in pick.Granted)
        {
            var gained = Ui.Text($"Learnt automatically ({(level == 0 ? "cantrips" : $"level {level}")}): "
                + string.Join(", ", ids.Select(Model.SpellName)), Ui.TextStyle.Small);
            gained.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            gained.CustomMinimumSize = new Vector2(400, 0);
            root.AddChild(gained);
        }

        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        root.AddChild(scroll);
        var rows = Ui.VBox(10);
        rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(Ui.Pad(rows, 2, 2, 12, 2));
        ((MarginContainer)rows.GetParent()).SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // Levels are shown in ascending order. In per-level mode, a level with a zero quota is
        // skipped, even if it has options.
        foreach (var (level, options) in pick.Choices.OrderBy(k => k.Key))
        {
            if (pick.AnyLevel == 0 && pick.PerLevel.GetValueOrDefault(level) == 0) continue;
            rows.AddChild(Ui.Section(level == 0 ? "Cantrips" : $"Level {level}"));
            var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            grid.AddThemeConstantOverride("h_separation", 8);
            grid.AddThemeConstantOverride("v_separation", 8);
            rows.AddChild(grid);
            foreach (int spell in options.OrderBy(Model.SpellName))
            {
                // A card starts selected and carries a "Learnt" chip when the spell is already in
                // that level's list. Hovering over a card also describes the spell.
                bool on = ch.Spells.GetValueOrDefault(level)?.Contains(spell) ?? false;
                var card = SelectCard.Create(Model.SpellName(spell), null,
                    ChargenModel.Icon(Content, Model.Spells.GetValueOrDefault(spell)?.Icon ?? ""),
                    32, false, 8);
                card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                card.Selected = on;
                if (on)
                    card.Trailing.AddChild(Chip.Create("Learnt", Palette.Accent, true));
                // The level is copied into a local captured by the press handler.
                int spellLevel = level;
                card.MouseEntered += () => Describe?.Invoke("spell", spell);
                card.Pressed += () => { Describe?.Invoke("spell", spell); Toggle(spellLevel, spell); };
                grid.AddChild(card);
            }
        }

        // Removing a spell always succeeds. Adding one first checks the room left: overall in
        // any-level mode, or at that level otherwise. For example, a level-1 quota of 3 with 3
        // chosen returns before adding, and Changed is not raised.
        void Toggle(int level, int spell)
        {
            if (!ch.Spells.TryGetValue(level, out var l))
                ch.Spells[level] = l = new List<int>();
            if (!l.Remove(spell))
            {
                int left = pick.AnyLevel > 0
                    ? pick.AnyLevel - ch.Spells.Values.Sum(x => x.Count)
                    : pick.PerLevel.GetValueOrDefault(level) - l.Count;
                if (left <= 0) return;
                l.Add(spell);
            }
            // A level whose list becomes empty after a removal is dropped from ch.Spells.
            if (l.Count == 0) ch.Spells.Remove(level);
            Changed?.Invoke();
        }

        return root;
    }

    // --- domains, school, familiar, companion -------------------------------

    public Control Options()
    {
        var root = Ui.VBox(12);
        var plan = Plan();
        // With no plan, the page is an empty box rather than a waiting note.
        if (plan is null) return root;
        var ch = Choice();

        // The two pickers write separately to Domain1 and Domain2, and nothing here stops both
        // from holding the same id.
        if (plan.PickDomains)
        {
            root.AddChild(Ui.Section("Domains  ·  choose two"));
            var row = Ui.HBox(12);
            row.AddChild(Picker(Model.Domains, ch.Domain1, v => { ch.Domain1 = v; Changed?.Invoke(); }, "domain"));
            row.AddChild(Picker(Model.Domains, ch.Domain2, v => { ch.Domain2 = v; Changed?.Invoke(); }, "domain"));
            root.AddChild(row);
        }
        if (plan.PickSchool)
        {
            root.AddChild(Ui.Section("School of magic"));
            root.AddChild(Picker(Model.Schools, ch.School, v => { ch.School = v; Changed?.Invoke(); }, "school"));
        }
        // The familiar and companion rows share AssociateRow, with setters that write into the
        // matching fields of the choice.
        if (plan.PickFamiliar)
            AssociateRow(root, "Familiar", Model.Familiars, ch.Familiar,
                v => ch.Familiar = v, ch.FamiliarName, n => ch.FamiliarName = n);
        if (plan.PickCompanion)
            AssociateRow(root, "Animal companion", Model.Companions, ch.Companion,
                v => ch.Companion = v, ch.CompanionName, n => ch.CompanionName = n);

        // The fallback text depends only on plan.HasOptions, not on which of the sections above
        // were added.
        if (!plan.HasOptions)
            root.AddChild(Ui.Text("No class options at this level.", Ui.TextStyle.Secondary));
        return root;
    }

    /// <summary>
    /// A familiar or a companion: a name of the player's own and a type from the module,
    /// with a preview of the chosen type.
    /// </summary>
    void AssociateRow(VBoxContainer box, string title, Dictionary<int, ChargenEntry> table,
        int value, System.Action<int> set, string name, System.Action<string> setName)
    {
        // The whole options box expands, so the offer grid and the preview can take the free
        // height.
        box.SizeFlagsVertical = SizeFlags.ExpandFill;
        box.AddChild(Ui.Section(title));
        var row = Ui.HBox(14);
        row.SizeFlagsVertical = SizeFlags.ExpandFill;
        box.AddChild(row);

        // A name of the player's choosing, beside the type it belongs to.
        var column = Ui.VBox(8);
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(column);
        var naming = Ui.HBox(10);
        var label = Ui.Text("Name", Ui.TextStyle.Small);
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        naming.AddChild(label);
        var nameBox = new LineEdit
        {
            Text = name,
            PlaceholderText = "Optional",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MaxLength = 32,
        };
        // The name is written on every keystroke without raising Changed, unlike picking a type,
        // which does raise it.
        nameBox.TextChanged += t => setName(t);
        naming.AddChild(nameBox);
        column.AddChild(naming);

        // What the module offers, as cards rather than a dropdown.
        var offer = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0, 150),
        };
        column.AddChild(offer);
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        // As on the skills page, the cast relies on Ui.Pad wrapping the grid in a MarginContainer.
        offer.AddChild(Ui.Pad(grid, 0, 0, 10));
        ((MarginContainer)grid.GetParent()).SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Cards are sorted by name, and the card whose id equals the current value starts
        // selected. Entries with no associate model get a "No model" chip.
        foreach (var entry in table.Values.OrderBy(e => e.Name))
        {
            var card = SelectCard.Create(entry.Name, null,
                ChargenModel.Icon(Content, entry.Icon), 28, false, 10);
            card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            card.Selected = entry.Id == value;
            if (ChargenModel.AssociateLook(entry) is null)
                card.Trailing.AddChild(Chip.Create("No model", Palette.TextMuted));
            // The entry is copied into a local for the press and tooltip closures.
            var entryRef = entry;
            card.Pressed += () => { set(entryRef.Id); Changed?.Invoke(); };
            // A tooltip is attached only when there is a description, which is stripped and
            // trimmed to 420 characters.
            if (entry.Description.Length > 0)
                card.Tooltip = () => Tip.Card(entryRef.Name, title,
                    Tip.Trim(NwnText.Strip(entryRef.Description), 420), width: 320);
            grid.AddChild(card);
        }

        // The chosen type's model, captioned with the name as it is typed.
        var stagePanel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(250, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
        };
        stagePanel.AddThemeStyleboxOverride("panel",
            Styles.Box(Palette.Bg0, 10, Palette.AccentDim with { A = 0.6f }, 1, padY: -1));
        row.AddChild(stagePanel);
        // Null when the current value is not a key in the table, for example when nothing is
        // chosen yet.
        var chosen = table.GetValueOrDefault(value);
        var stage = PreviewStage.Create(Content);
        stagePanel.AddChild(stage);
        var look = ChargenModel.AssociateLook(chosen);
        if (look is not null)
        {
            stage.Preview.Show(look);
            // The caption puts a typed name first with the type name under it. For example, "Rex"
            // over "Wolf", or, if the name is blank, "Wolf" over the section title.
            stage.SetCaption(name.Trim().Length > 0 ? name.Trim() : chosen!.Name,
                name.Trim().Length > 0 ? chosen!.Name : title);
            // A second TextChanged handler keeps the caption in step as the name is typed.
            nameBox.TextChanged += t => stage.SetCaption(
                t.Trim().Length > 0 ? t.Trim() : chosen!.Name,
                t.Trim().Length > 0 ? chosen!.Name : title);
        }
        else
        {
            // With no look to show, the text distinguishes nothing chosen from a chosen type with
            // no model.
            var label2 = Ui.Text(chosen is null
                ? "Choose your " + title.ToLowerInvariant() + " to see it here."
                : "This module has no model for it.", Ui.TextStyle.Secondary);
            label2.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label2.HorizontalAlignment = HorizontalAlignment.Center;
            label2.CustomMinimumSize = new Vector2(200, 0);
            var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            center.AddChild(label2);
            stage.AddChild(center);
        }
    }

    OptionButton Picker(Dictionary<int, ChargenEntry> table, int value, System.Action<int> set, string? describeKind)
    {
        var option = new OptionButton
        {
            CustomMinimumSize = new Vector2(240, 38),
            FocusMode = Control.FocusModeEnum.None,
            FitToLongestItem = false,
            ClipText = true,
        };
        // Index 0 is a "Choose…" placeholder with id -1. It stays selected when no entry's id
        // equals the current value.
        option.AddItem("Choose…", -1);
        foreach (var e in table.Values.OrderBy(e => e.Name))
        {
            option.AddItem(e.Name, e.Id);
            var icon = ChargenModel.Icon(Content, e.Icon);
            if (icon is not null) option.SetItemIcon(option.ItemCount - 1, icon);
            // The item just added is the last one, so ItemCount - 1 is its index for the icon and
            // the selection.
            if (e.Id == value) option.Select(option.ItemCount - 1);
        }
        option.AddThemeConstantOverride("icon_max_width", 24);
        // Maps the row index back to its id and describes only real entries, not the placeholder.
        // The setter is still called with -1, so picking "Choose…" stores -1 as the value.
        option.ItemSelected += i =>
        {
            int id = option.GetItemId((int)i);
            if (describeKind is not null && id >= 0) Describe?.Invoke(describeKind, id);
            set(id);
        };
        return option;
    }
}
