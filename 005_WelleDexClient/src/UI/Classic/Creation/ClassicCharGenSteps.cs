/*
 * Holds the eight step screens of the same panel. Each Open method shows its cg_* screen, wires
 * the buttons to a local Pick function that edits the character and moves the highlight, and sets
 * RefreshScreen for incoming replies. Gender, race, portrait and abilities take their step through
 * WireMain with an optional condition. Class, alignment, packages and the character info screen
 * have OK handlers of their own that apply the choice before calling Taken. Later steps read
 * earlier ones: alignment reads the class, abilities read the race budget and the class's casting
 * ability, and packages read the class, so changing an early step changes what the later screens
 * offer.
 */
using Godot;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.Views;
using WelleDex.Game.Progression;
using System.Text.Json;

namespace WelleDex.Client.UI.Classic.Creation;

public partial class ClassicCharGen
{
    /// <summary>The eight main buttons in order.</summary>
    public enum MainStep { Gender, Race, Portrait, Class, Alignment, Abilities, Packages, Customize }

    /// <summary>
    /// Tag prefixes for each ability's Label, Up, Down and Edit controls, in the same order as the
    /// ability array.
    /// </summary>
    private static readonly string[] AbilityTagsCg = ["Str", "Dex", "Con", "Int", "Wis", "Cha"];
    private static readonly uint[] AbilityTitles =
        [473, 474, 475, 477, 476, 479]; // Str, Dex, Con, Int, Wis, Cha

    /// <summary>
    /// Indexed by swatch channel; channels 2 and 3 share the tattoo palette.
    /// </summary>
    private static readonly string[] PaletteModels =
        ["ctl_cg_colr_skin", "ctl_cg_colr_hair", "ctl_cg_colr_tatt", "ctl_cg_colr_tatt"];
    private static readonly string[] PaletteTextures =
        ["gui_pal_skin", "gui_pal_hair01", "gui_pal_tattoo", "gui_pal_tattoo"];

    /// <summary>The nine alignments as law-chaos and good-evil values, with the button, the name,
    /// the long name and the help text.</summary>
    private static readonly (string Tag, int Lc, int Ge, uint Name, uint LongName, uint Desc)[] Alignments =
    [
        ("LGButton", 85, 85, 112, 468, 452), ("LNButton", 85, 50, 113, 469, 453), ("LEButton", 85, 15, 114, 467, 451),
        ("NGButton", 50, 85, 115, 471, 455), ("TNButton", 50, 50, 116, 472, 456), ("NEButton", 50, 15, 117, 470, 454),
        ("CGButton", 15, 85, 118, 465, 449), ("CNButton", 15, 50, 119, 466, 450), ("CEButton", 15, 15, 120, 464, 448),
    ];
    /// <summary>The alignment names for the identity line, indexed as <see cref="AlignmentIndex"/> returns.</summary>
    private static readonly uint[] AlignmentRefs = Alignments.Select(a => a.Name).ToArray();

    /// <summary>The row of <see cref="Alignments"/> for a pair of values: 70 and up is lawful or good,
    /// 30 and below chaotic or evil, the rest neutral.</summary>
    private static int AlignmentIndex(int lc, int ge)
    {
        // Snaps to the table's centre values. For example, 72 and 40 become 85 and 50, which is
        // row 1 (LN).
        var law = lc >= 70 ? 85 : lc <= 30 ? 15 : 50;
        var good = ge >= 70 ? 85 : ge <= 30 ? 15 : 50;
        for (var i = 0; i < Alignments.Length; i++)
            if (Alignments[i].Lc == law && Alignments[i].Ge == good) return i;
        return 4;
    }

    // ------------------------------------------------------------ Gender.

    private void OpenGender()
    {
        var p = ShowScreen("cg_sex");
        if (p is null) return;
        SetHelp(A.Tlk(203), A.Tlk(447));
        WireMain(MainStep.Gender);
        // Only the buttons present on the screen are kept, each with its gender and two talk
        // string references for the help text.
        var buttons = new[] { ("MaleButton", Male, 445u, 199u), ("FemaleButton", Female, 446u, 200u) }
            .Where(x => p.Get<GuiButton>(x.Item1) is not null).Select(x => (CgButton.From(p.Get<GuiButton>(x.Item1)!), x.Item2, x.Item3, x.Item4)).ToList();
        foreach (var (b, gender, title, text) in buttons) b.Pressed += () =>
        {
            // Portraits are requested and sound sets filtered by gender, so a change of gender
            // clears the portrait and picks a matching sound set. Pressing the current gender only
            // updates the help text.
            if (_n.Gender != gender) { _n.Gender = gender; _n.PortraitId = -1; _n.Portrait = ""; _n.SoundSet = DefaultSoundSet(); }
            SetHelp(A.Tlk(title), A.Tlk(text));
            RefreshScreen?.Invoke();
        };
        // Highlights the button whose gender matches the character's.
        RefreshScreen = () => { foreach (var (b, g, _, _) in buttons) b.Selected = g == _n.Gender; };
        RefreshScreen();
    }

    // ------------------------------------------------------------ Race.

    private void OpenRace()
    {
        var p = ShowScreen("cg_race");
        if (Model is null || p is null) return;
        // OK takes the step only when a race is set.
        WireMain(MainStep.Race, () => _n.Race >= 0);
        var list = CgList.Attach(p, "RaceListBox");
        var rows = new Dictionary<int, CgButton>();
        foreach (var r in Model.Races.Values.OrderBy(r => r.Id))
        {
            var id = r.Id;
            var b = CgButton.Make(A, "ctl_cg_btn_class", r.Name);
            b.Pressed += () => Pick(id);
            rows[id] = b;
            list?.Add(b);
        }
        void Pick(int race)
        {
            // A new race clears the portrait and resets the head to 1. The help text uses the
            // race's plural name when it has one.
            if (_n.Race != race) { _n.Race = race; _n.PortraitId = -1; _n.Portrait = ""; _n.BodyParts[0] = 1; }
            var r = Model.Races.GetValueOrDefault(race);
            if (r is not null) SetHelp(r.Str("plural") is { Length: > 0 } plural ? plural : r.Name, r.Description);
            foreach (var (n, b) in rows) b.Selected = n == _n.Race;
        }

        // Recommend picks Human only when the model has that race.
        On("RecommendButton", () => { if (Model.Races.ContainsKey(Human)) Pick(Human); });
        On("SubRaceButton", () => ClassicPopup.Edit(this, A, A.Tlk(7524), _n.Subrace, t => _n.Subrace = t.Trim(), null, 64));
        Pick(_n.Race);
        if (list is not null)
        {
            // Scrolls the list to the current race's row when it is listed.
            var pick = rows.Keys.ToList().IndexOf(_n.Race);
            if (pick >= 0) list.Reveal(pick);
        }
    }

    private void OpenPortrait()
    {
        var g = ShowScreen("cg_portrait");
        if (g is null) return;
        // OK needs a portrait, either from the list or as a custom resref.
        WireMain(MainStep.Portrait, () => _n.PortraitId >= 0 || _n.Portrait.Length > 0);
        // Portraits are requested again only when the race or gender has changed since the last
        // request. The reply fills the list and redraws this screen.
        if (_portraitsFor != (_n.Race, _n.Gender)) { _portraitsFor = (_n.Race, _n.Gender); _portraits.Clear(); Session.Request("chargen-portraits", new { race = _n.Race, gender = _n.Gender }); }

        // The large portrait, laid over the deck's portrait plane.
        var viewer = g.Get<GuiModelView>("Portrait");
        // The large image covers the bounding box of the PortraitPlane mesh's points, or a fixed
        // 254 by 398 box at (4,4) when the mesh is missing.
        var plane = viewer?.Model?.Rest.Meshes.FirstOrDefault(m => m.Node.Equals("PortraitPlane", StringComparison.OrdinalIgnoreCase));
        var rect = plane is not null
            ? new Rect2(plane.Points.Min(q => q.X), plane.Points.Min(q => q.Y), plane.Points.Max(q => q.X) - plane.Points.Min(q => q.X), plane.Points.Max(q => q.Y) - plane.Points.Min(q => q.Y))
            : new Rect2(4, 4, 254, 398);
        var bigView = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        if (viewer is not null) { bigView.Position = viewer.Position + viewer.Origin + rect.Position; bigView.Size = rect.Size; }
        g.AddChild(bigView);

        // The grid of portraits to pick from.
        var grid = new CgPortraitGrid { Assets = A };
        g.AddChild(grid);
        var at = g.Node("portraits") ?? g.ModelOrigin + new Vector2(-95, 193);
        grid.Place(at);
        // Picking from the grid replaces any custom resref.
        grid.Picked = id => { _n.PortraitId = id; _n.Portrait = ""; RefreshScreen?.Invoke(); };

        RefreshScreen = () =>
        {
            grid.SetPortraits(_portraits, _n.PortraitId);
            var resref = _n.PortraitId >= 0 || _n.Portrait.Length > 0 ? PortraitResRef() : "gui_po_nwnlogo_";
            // Tries the large ("h") texture first and falls back to the "l" one; with nothing
            // chosen it shows the placeholder portrait.
            bigView.Texture = ChargenModel.Portrait(Session.Content, resref.Length > 0 ? resref : "gui_po_nwnlogo_", "h")
                ?? ChargenModel.Portrait(Session.Content, resref, "l");
            Enable("OkButton", _n.PortraitId >= 0 || _n.Portrait.Length > 0);
        };
        RefreshScreen();
    }

    /// <summary>Player classes only, base classes first and prestige classes after, each group by
    /// name. The flag is true for the base classes, the only ones that can be taken here.</summary>
    private IEnumerable<(ChargenEntry Class, bool Legacy)> ClassRows() => Model!.Classes.Values
        .Where(c => c.Bool("player"))
        .Select(c => (Class: c, Legacy: !c.Bool("prestige")))
        .OrderBy(x => !x.Legacy ? 1 : 0).ThenBy(x => x.Class.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// The title and help come from talk strings; SetHelp leaves the title empty until a class is
    /// pressed.
    /// </summary>
    private void OpenClass()
    {
        var p = ShowScreen("cg_class", A.Tlk(61920));
        if (Model is null || p is null) return;
        SetHelp("", A.Tlk(484));
        var rows = ClassRows().ToList();
        // An unset or unknown class becomes the first row, which is a base class whenever there is
        // one, because base classes sort first.
        if (_n.Level.Class < 0 || !Model.Classes.ContainsKey(_n.Level.Class)) _n.Level.Class = rows.FirstOrDefault().Class?.Id ?? -1;
        var selected = _n.Level.Class;
        var list = CgList.Attach(p, "ClassListBox");
        var buttons = new Dictionary<int, CgButton>();
        foreach (var (row, legacyRow) in rows)
        {
            var id = row.Id;
            var b = CgButton.Make(A, "ctl_cg_btn_class", row.Name, ChargenModel.Icon(A.Content, row.Icon));
            b.Greyed = !legacyRow; // Prestige classes are listed but cannot be taken
            b.Pressed += () => Pick(id, describe: true);
            buttons[id] = b;
            list?.Add(b);
        }
        // True only for a listed base class, the kind of class this screen lets the player take.
        bool Legacy(int cls) => rows.Any(r => r.Class.Id == cls && r.Legacy);
        void Pick(int cls, bool describe)
        {
            selected = cls;
            if (describe && Model.Classes.GetValueOrDefault(cls) is { } c) SetHelp(c.Name, c.Description);
            foreach (var (n, b) in buttons) b.Selected = n == cls;
            // OK is enabled only while a base class is selected.
            Enable("OkButton", Legacy(cls));
        }

        // The race's favoured class, else the first base class.
        On("RecommendButton", () =>
        {
            var favored = Model.Races.GetValueOrDefault(_n.Race)?.Int("favored", -1) ?? -1;
            // Uses the race's "favored" class when it is a base class, otherwise the first base
            // class.
            var pick = favored >= 0 && Legacy(favored) ? favored : rows.FirstOrDefault(r => r.Legacy).Class?.Id ?? -1;
            if (pick >= 0) { Pick(pick, describe: true); list?.Reveal(rows.FindIndex(r => r.Class.Id == pick)); }
        });
        On("OkButton", () =>
        {
            if (!Legacy(selected)) return; // A prestige class cannot be taken here
            // The class is applied before Taken, so the validation that Taken sends already
            // includes it.
            ApplyClass(selected);
            Taken(MainStep.Class);
        });
        On("CancelButton", Abandon);
        if (Model?.Recommended == false) { var r = Btn("RecommendButton"); if (r is not null) r.Visible = false; }
        // The initial selection is highlighted without replacing the screen's general help text.
        Pick(selected, false);
        list?.Reveal(rows.FindIndex(r => r.Class.Id == selected));
    }

    /// <summary>Sets the class, with its default package when the class changes, and puts a
    /// caster's casting ability on 11 when it is below that and the budget allows.</summary>
    private void ApplyClass(int cls)
    {
        // Changing class, or having no package yet, starts a new LevelChoice, which drops every
        // skill, feat, spell and other pick.
        if (_n.Level.Class != cls || _n.Level.Package < 0)
        {
            var c = Model!.Classes.GetValueOrDefault(cls);
            var def = c?.Int("defaultPackage", -1) ?? -1;
            _n.Level = new LevelChoice { Class = cls, Package = def };
        }

        var ability = CastingAbility(cls);
        // A caster's ability below 11 is raised to 11 only when the total cost still fits the
        // budget. Int 8 becomes 11 only if the six costs, with 11 in place of 8, sum to no more
        // than Budget().
        if (ability >= 0 && _n.Abilities[ability] < 11)
        {
            var trial = (int[])_n.Abilities.Clone();
            trial[ability] = 11;
            if (Enumerable.Sum(Enumerable.Range(0, 6), i => Model!.CostOf(trial[i])) <= Budget()) _n.Abilities = trial;
        }
    }

    private int CastingAbility(int cls)
    {
        var classes = Session.Content?.Resources.TwoDA("classes");
        // Reads classes.2da: -1 when the class is not a spellcaster or there is no content,
        // otherwise the column's ability mapped to an index.
        if (classes is null || classes.GetInt(cls, "SpellCaster", 0) != 1) return -1;
        return AbilityIndex(classes.Get(cls, "SpellcastingAbil"));
    }

    /// <summary>
    /// The race's "budget", or 30 when the race lacks it or there is no model.
    /// </summary>
    private int Budget() => Model?.Races.GetValueOrDefault(_n.Race)?.Int("budget", 30) ?? 30;

    /// <summary>The first alignment the class allows, in a fixed order of preference that starts with
    /// lawful neutral and true neutral. Falls back to true neutral when the class allows none.</summary>
    private int RecommendedAlignment()
    {
        // The class's flags follow the model's alignment order. A row the model does not list, or
        // one past the end of the flags, counts as allowed.
        var allowed = Model?.Classes.GetValueOrDefault(_n.Level.Class)?.Bools("alignments") ?? [];
        bool Ok(int i)
        {
            var (_, lc, ge, _, _, _) = Alignments[i];
            var index = Model!.Alignments.FindIndex(x => x.Item1 == lc && x.Item2 == ge);
            return index < 0 || index >= allowed.Length || allowed[index];
        }
        // These are indexes into Alignments: LN, TN, LG, NG, CG, CN, LE, NE and then CE.
        foreach (var i in new[] { 1, 4, 0, 3, 6, 7, 2, 5, 8 })
            if (Ok(i)) return i;
        return 4;
    }

    private void OpenAlignment()
    {
        var p = ShowScreen("cg_alignment");
        if (Model is null || p is null) return;
        // The class's flags are read with the same rule as RecommendedAlignment, where rows
        // without a flag count as allowed.
        var allowed = Model.Classes.GetValueOrDefault(_n.Level.Class)?.Bools("alignments") ?? [];
        bool Allowed(int i)
        {
            var (_, lc, ge, _, _, _) = Alignments[i];
            var index = Model.Alignments.FindIndex(x => x.Item1 == lc && x.Item2 == ge);
            return index < 0 || index >= allowed.Length || allowed[index];
        }
        // The earlier pick while the class still allows it, else the recommended one.
        var selected = _alignmentChosen && Allowed(AlignmentIndex(_n.LawChaos, _n.GoodEvil))
            ? AlignmentIndex(_n.LawChaos, _n.GoodEvil) : RecommendedAlignment();

        var buttons = new List<CgButton?>();
        void Pick(int i)
        {
            selected = i;
            SetHelp(A.Tlk(Alignments[i].LongName), A.Tlk(Alignments[i].Desc));
            // The button list holds one entry per Alignments row, with null for a missing button,
            // so j matches the row index.
            for (var j = 0; j < buttons.Count; j++) if (buttons[j] is not null) buttons[j]!.Selected = j == i;
        }
        for (var i = 0; i < Alignments.Length; i++)
        {
            var index = i;
            if (p.Get<GuiButton>(Alignments[i].Tag) is not { } raw) { buttons.Add(null); continue; }
            var b = CgButton.From(raw);
            // Alignments the class forbids stay visible but cannot be pressed.
            b.Disabled = !Allowed(i);
            b.Pressed += () => Pick(index);
            buttons.Add(b);
        }
        On("RecommendButton", () => Pick(RecommendedAlignment()));
        On("OkButton", () =>
        {
            // Stores the row's centre values of 85, 50 or 15, so the values that come back snap to
            // the same row.
            _n.LawChaos = Alignments[selected].Lc; _n.GoodEvil = Alignments[selected].Ge;
            _alignmentChosen = true; // Later visits keep this pick while the class allows it
            Taken(MainStep.Alignment);
        });
        On("CancelButton", Abandon);
        if (Model?.Recommended == false) { var r = Btn("RecommendButton"); if (r is not null) r.Visible = false; }
        Pick(selected);
    }

    /// <summary>Point-buy abilities: each goes up or down within the budget, and the step is taken
    /// once every point is spent.</summary>
    private void OpenAbilities()
    {
        var p = ShowScreen("cg_attributes");
        if (Model is null || p is null) return;
        var m = Model;
        SetHelp(A.Tlk(261), A.Tlk(457));
        _abilitySelected = -1;
        // OK takes the step only when exactly every point is spent.
        WireMain(MainStep.Abilities, () => Points() == 0);
        var racial = RacialAdjustments;
        int Spent() => Enumerable.Sum(Enumerable.Range(0, 6), i => m.CostOf(_n.Abilities[i]));
        int Points() => Budget() - Spent();
        // The price of the next point is CostOf at score+1 minus CostOf at the current score.
        int Cost(int a) => m.CostOf(_n.Abilities[a] + 1) - m.CostOf(_n.Abilities[a]);

        void ShowHelp(int a) => SetHelp(A.Tlk(AbilityTitles[a]), AbilityInfo(a, _n.Abilities[a], racial[a], 0));

        for (var i = 0; i < 6; i++)
        {
            var a = i;
            if (p.Get<GuiButton>(AbilityTagsCg[i] + "Label") is { } label) label.Pressed += () =>
            {
                _abilitySelected = a;
                ShowHelp(a);
                RefreshScreen?.Invoke();
            };
            On(AbilityTagsCg[i] + "UpButton", () =>
            {
                // A raise is refused at the maximum or when the next point costs more than
                // remains.
                if (_n.Abilities[a] >= m.AbilityMax || Cost(a) > Points()) return;
                _n.Abilities[a]++;
                _abilitySelected = a;
                // Any change to a score clears skills, feats and spells, which are chosen again
                // later.
                ResetPicks();
                Validate();
                RefreshScreen?.Invoke();
            });
            On(AbilityTagsCg[i] + "DownButton", () =>
            {
                if (_n.Abilities[a] <= m.AbilityMin) return;
                _n.Abilities[a]--;
                _abilitySelected = a;
                ResetPicks();
                Validate();
                RefreshScreen?.Invoke();
            });
        }
        On("RecommendButton", () =>
        {
            RecommendAbilities();
            RefreshScreen?.Invoke();
        });
        RefreshScreen = () =>
        {
            for (var i = 0; i < 6; i++)
            {
                // The displayed score includes the racial adjustment: a bought 14 with +2 shows 16
                // and its modifier.
                var score = _n.Abilities[i] + racial[i];
                if (p.Get<GuiLabel>(AbilityTagsCg[i] + "Edit") is { } edit) edit.Text = $"{score} ({Signed(Mod(score))})";
            }
            if (p.Get<GuiButton>("PointsEdit") is { } points) points.Caption = Points().ToString();
            // The cost cell stays empty until an ability has been selected.
            if (p.Get<GuiButton>("CostEdit") is { } cost) cost.Caption = _abilitySelected >= 0 ? Cost(_abilitySelected).ToString() : "";
            Enable("OkButton", Points() == 0);
        };
        RefreshScreen();
    }

    private void ResetPicks()
    {
        _n.Level.Skills.Clear();
        _n.Level.Feats.Clear();
        _n.Level.Spells.Clear();
    }

    /// <summary>The class's recommended scores, the highest taken down a point at a time until the
    /// purchase fits the budget.</summary>
    public void RecommendAbilities()
    {
        var m = Model!;
        // The class's six "recommended" scores, or six 10s, each clamped to the model's range.
        var recommended = (m.Classes.GetValueOrDefault(_n.Level.Class)?.Ints("recommended") is { Length: 6 } r ? r : Enumerable.Repeat(10, 6).ToArray())
            .Select(v => Math.Clamp(v, m.AbilityMin, m.AbilityMax)).ToArray();
        var budget = Budget();
        // Lowers the first highest score by one until the cost fits. Ties take the earliest index,
        // so [16,16,...] lowers the first 16 before the second.
        while (Enumerable.Sum(recommended, m.CostOf) > budget)
        {
            var i = Array.IndexOf(recommended, recommended.Max());
            recommended[i]--;
        }
        // The array is replaced as a whole, and picks that depended on the old scores are cleared.
        _n.Abilities = recommended;
        ResetPicks();
        Validate();
    }

    /// <summary>The packages of the chosen class.</summary>
    private void OpenPackages()
    {
        var p = ShowScreen("cg_package");
        if (Model is null || p is null) return;
        var m = Model;
        SetHelp(A.Tlk(483), A.Tlk(487));
        // Only the packages of the chosen class, in id order.
        var packages = m.Packages.Values.Where(x => x.Int("class", -1) == _n.Level.Class)
            .OrderBy(x => x.Id).ToList();
        var def = m.Classes.GetValueOrDefault(_n.Level.Class)?.Int("defaultPackage", -1) ?? -1;
        // Keeps the current package when it belongs to this class. Otherwise it uses the class
        // default, then the first listed package, then -1.
        var selected = packages.Any(x => x.Id == _n.Level.Package) ? _n.Level.Package : (def >= 0 ? def : packages.FirstOrDefault()?.Id ?? -1);
        var list = CgList.Attach(p, "ClassListBox");
        var rows = new Dictionary<int, CgButton>();
        void Pick(int id, bool describe)
        {
            selected = id;
            if (describe && m.Packages.GetValueOrDefault(id) is { } pkg) SetHelp(pkg.Name, pkg.Description);
            foreach (var (n, b) in rows) b.Selected = n == id;
        }

        foreach (var package in packages)
        {
            var id = package.Id;
            var b = CgButton.Make(A, "ctl_cg_btn_class", package.Name);
            b.Pressed += () => Pick(id, true);
            rows[id] = b;
            list?.Add(b);
        }

        // OK takes the package with the server's recommended picks, then takes the step.
        On("RecommendButton", () => { if (def >= 0) Pick(def, true); });
        On("OkButton", () =>
        {
            // OK does nothing without a package. Otherwise the step waits on _afterAuto until the
            // server's picks for every part have been copied in.
            if (selected < 0) return;
            ChoosePackage(selected);
            _afterAuto = () => Taken(MainStep.Packages);
            Recommend("all");
        });
        // Configure goes through the levelling screens instead.
        On("ConfigurePckg", () =>
        {
            if (selected < 0) return;
            ChoosePackage(selected);
            // The package is set before the levelling screens open; finishing them takes the
            // Packages step through LevelStepsDone.
            GoStep(LevelStep.Skills);
        });
        On("CancelButton", Abandon);
        if (Model?.Recommended == false) { var r = Btn("RecommendButton"); if (r is not null) r.Visible = false; }
        Pick(selected, false);
    }

    /// <summary>Switching packages clears the chosen skills, feats and spells.</summary>
    private void ChoosePackage(int package)
    {
        // Keeping the same package leaves the existing picks in place; a different package starts
        // a new LevelChoice.
        if (_n.Level.Package != package)
        {
            var cls = _n.Level.Class;
            _n.Level = new LevelChoice { Class = cls, Package = package };
        }
        Validate();
    }
}
