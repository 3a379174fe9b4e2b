/*
 * Builds the data the character creation screens read, as anonymous objects handed to the client.
 * Static reads the rules tables through the world's resources and projects each one into a
 * filtered array of entries. It looks up talk-table text through the private Tlk helper and leaves
 * rule questions such as existence, names, costs and allowed alignments to ProgressionRules,
 * CreatureRules and PackageBuilder. Associates and AssociateAppearance turn familiar and companion
 * rows into appearance data read from creature blueprints, and ClothingVisual reads one item
 * blueprint. Portraits filters the portrait table by race and gender, Describe maps an entry kind
 * to its table's text columns, and Plan flattens a LevelPlan into a preview; no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Progression;

/// <summary>
/// The character creator's read-only view of the rules. One <c>Static</c>
/// snapshot carries every table the screens need (races, classes, alignments,
/// skills, feats, spells, packages, domains, schools, associates, phenotypes,
/// voices), each name already resolved through the StrRef, so the client never
/// re-derives a rule. The remaining members answer "what would choosing this
/// give me?" (<c>Plan</c>), describe single entries (<c>Describe</c>) and supply
/// portrait lists (<c>Portraits</c>).
///
/// Names read from the talk table have any colour codes stripped, as the
/// client draws them plain.
/// </summary>
public static class ChargenData
{
    /// <summary>
    /// The nine alignments in a fixed order. Each class's alignments flags in Static are built from
    /// this same array, so flag i belongs to entry i, and it lines up with the alignments list
    /// Static also emits.
    /// </summary>
    private static readonly (int Law, int Good, string Name)[] Alignments =
    {
        (85, 85, "Lawful Good"), (50, 85, "Neutral Good"), (15, 85, "Chaotic Good"),
        (85, 50, "Lawful Neutral"), (50, 50, "True Neutral"), (15, 50, "Chaotic Neutral"),
        (85, 15, "Lawful Evil"), (50, 15, "Neutral Evil"), (15, 15, "Chaotic Evil"),
    };

    /// <summary>
    /// Every list keeps the table row number as its id, so ids index straight back into the tables,
    /// and rows dropped by a filter leave gaps rather than being renumbered. Races need PlayerRace
    /// 1 and a Name. Classes, skills and feats pass through the ProgressionRules existence checks.
    /// Spells and domains need both Label and Name, and schools need only Label.
    /// </summary>
    public static object Static(World w)
    {
        var res = w.Resources;
        var races = res.TwoDA("racialtypes"); var classes = res.TwoDA("classes");
        var skills = res.TwoDA("skills"); var feats = res.TwoDA("feat");
        var packages = res.TwoDA("packages"); var domains = res.TwoDA("domains");
        var schools = res.TwoDA("spellschools"); var spells = res.TwoDA("spells");
        // Ability bounds come from the rules. The point-buy cost array holds one entry per score
        // from lo to hi inclusive, so index i is the cost of score lo + i; with lo 8 and hi 18 it
        // has 11 entries. primaryMin falls back to lo when the ruleset sets no value.
        int lo = ProgressionRules.AbilityMin(w), hi = ProgressionRules.AbilityMax(w);
        // Bit p of the mask enables phenotype row p. The default 1 | 4 sets bits 0 and 2, so only
        // rows 0 and 2 are offered unless CHARGEN_ENABLED_PHENOTYPES is set.
        const int defaultPhenotypes = 1 | 4;
        int mask = Ruleset.Int(w, "CHARGEN_ENABLED_PHENOTYPES", defaultPhenotypes);
        // Only rows 0 to 30 are tested against the mask. C# reduces an int shift count to five
        // bits, so 1 << 32 equals 1 and a row at 32 or beyond would reuse row 0's bit.
        var phenotypes = res.TwoDA("phenotype");
        // Only soundset rows with TYPE 0 that name a RESREF become voices. A voice or phenotype
        // whose talk-table name comes back empty shows its LABEL or Label column instead.
        var soundsets = res.TwoDA("soundset");

        // Racial adjust has six entries, one per ability index 0 to 5. nameTables lowercases the
        // two name-generator columns and drops blank ones, so it holds zero to two entries. A
        // class's recommended scores read the Str to Cha columns in that order, with 10 when a
        // cell is unusable. A class's packages are the package rows whose ClassID is that class
        // and whose PlayerClass is 1. Masterfeat descriptions are always empty here, and wings and
        // tails are the row counts of their model tables.
        return new
        {
            pointBuy = new
            {
                min = lo, max = hi, primaryMin = Ruleset.Int(w, "CHARGEN_BASE_ABILITY_MIN_PRIMARY", lo),
                cost = Enumerable.Range(lo, hi - lo + 1).Select(s => ProgressionRules.PointBuyCost(w, s)).ToArray(),
            },
            races = Enumerable.Range(0, races.RowCount).Where(r => races.GetInt(r, "PlayerRace", 0) == 1 && races.Get(r, "Name").Length > 0).Select(r => new
            {
                id = r, name = Tlk(w, "racialtypes", r, "Name"), description = Tlk(w, "racialtypes", r, "Description"),
                adjust = Enumerable.Range(0, 6).Select(a => ProgressionRules.RacialAdjustment(w, r, a)).ToArray(),
                budget = ProgressionRules.PointBuyBudget(w, r), favored = races.GetInt(r, "Favored", -1),
                appearance = races.GetInt(r, "Appearance", 0), age = races.GetInt(r, "AGE", 0),
                plural = Tlk(w, "racialtypes", r, "NamePlural"), biography = Tlk(w, "racialtypes", r, "Biography"),
                nameTables = new[] { races.Get(r, "NameGenTableA"), races.Get(r, "NameGenTableB") }
                    .Where(x => x.Length > 0).Select(x => x.ToLowerInvariant()).ToArray(),
            }).ToArray(),
            classes = Enumerable.Range(0, classes.RowCount).Where(c => ProgressionRules.ClassExists(w, c)).Select(c => new
            {
                id = c, name = ProgressionRules.ClassName(w, c), description = Tlk(w, "classes", c, "Description"),
                icon = classes.Get(c, "Icon").ToLowerInvariant(), hitDie = ProgressionRules.HitDie(w, c),
                skillPoints = classes.GetInt(c, "SkillPointBase", 0), primary = classes.Get(c, "PrimaryAbil"),
                recommended = new[] { "Str", "Dex", "Con", "Int", "Wis", "Cha" }.Select(col => classes.GetInt(c, col, 10)).ToArray(),
                player = ProgressionRules.IsPlayerClass(w, c), prestige = ProgressionRules.IsPrestige(w, c),
                caster = CreatureRules.IsSpellCaster(w, c),
                alignments = Alignments.Select(a => ProgressionRules.AlignmentAllowed(w, c, a.Law, a.Good)).ToArray(),
                packages = Enumerable.Range(0, packages.RowCount).Where(p => packages.GetInt(p, "ClassID", -1) == c && packages.GetInt(p, "PlayerClass", 0) == 1).ToArray(),
                defaultPackage = PackageBuilder.DefaultPackage(w, c),
        }).ToArray(),
            alignments = Alignments.Select(a => new { lawChaos = a.Law, goodEvil = a.Good, name = a.Name }).ToArray(),
            skills = Enumerable.Range(0, skills.RowCount).Where(s => ProgressionRules.SkillExists(w, s)).Select(s => new
            {
                id = s, name = ProgressionRules.SkillName(w, s), icon = skills.Get(s, "Icon").ToLowerInvariant(),
                ability = skills.Get(s, "KeyAbility"), untrained = skills.GetInt(s, "Untrained", 0) == 1,
                hidden = PackageBuilder.IsHiddenSkill(w, s),
            }).ToArray(),
            feats = Enumerable.Range(0, feats.RowCount).Where(f => ProgressionRules.FeatExists(w, f)).Select(f => new
            {
                id = f, name = ProgressionRules.FeatName(w, f), icon = feats.Get(f, "ICON").ToLowerInvariant(),
                category = feats.Get(f, "TOOLSCATEGORIES"), master = feats.GetInt(f, "MASTERFEAT", -1),
            }).ToArray(),
            masterfeats = Enumerable.Range(0, res.TwoDA("masterfeats").RowCount)
                .Where(m => res.TwoDA("masterfeats").Get(m, "STRREF").Length > 0).Select(m => new
                {
                    id = m, name = Tlk(w, "masterfeats", m, "STRREF"),
                    icon = res.TwoDA("masterfeats").Get(m, "ICON").ToLowerInvariant(), description = "",
                }).ToArray(),
            spells = Enumerable.Range(0, spells.RowCount)
                .Where(s => spells.Get(s, "Label").Length > 0 && spells.Get(s, "Name").Length > 0).Select(s => new
                {
                    id = s, name = ProgressionRules.SpellName(w, s), icon = spells.Get(s, "IconResRef").ToLowerInvariant(),
                    school = spells.Get(s, "School"),
                }).ToArray(),
            packages = Enumerable.Range(0, packages.RowCount)
                .Where(p => packages.GetInt(p, "PlayerClass", 0) == 1 && packages.Get(p, "Name").Length > 0).Select(p => new
                {
                    id = p, name = Tlk(w, "packages", p, "Name"), description = Tlk(w, "packages", p, "Description"),
                    @class = packages.GetInt(p, "ClassID", -1),
                }).ToArray(),
            domains = Enumerable.Range(0, domains.RowCount)
                .Where(d => domains.Get(d, "Label").Length > 0 && domains.Get(d, "Name").Length > 0).Select(d => new
                {
                    id = d, name = Tlk(w, "domains", d, "Name"), description = Tlk(w, "domains", d, "Description"),
                    icon = domains.Get(d, "Icon").ToLowerInvariant(), feat = domains.GetInt(d, "GrantedFeat", -1),
                }).ToArray(),
            schools = Enumerable.Range(0, schools.RowCount).Where(s => schools.Get(s, "Label").Length > 0).Select(s => new
            {
                id = s, name = Tlk(w, "spellschools", s, "StringRef"), description = Tlk(w, "spellschools", s, "Description"),
            }).ToArray(),
            familiars = Associates(w, "hen_familiar"), companions = Associates(w, "hen_companion"),
            phenotypes = Enumerable.Range(0, Math.Min(31, phenotypes.RowCount)).Where(p => (mask & (1 << p)) != 0).Select(p => new
            {
                id = p, name = Tlk(w, "phenotype", p, "Name") is { Length: > 0 } pn ? pn : phenotypes.Get(p, "Label"),
            }).ToArray(),
            soundsets = Enumerable.Range(0, soundsets.RowCount)
                .Where(s => soundsets.GetInt(s, "TYPE", -1) == 0 && soundsets.Get(s, "RESREF").Length > 0).Select(s => new
                {
                    id = s, name = Tlk(w, "soundset", s, "STRREF") is { Length: > 0 } sn ? sn : soundsets.Get(s, "LABEL"),
                    gender = soundsets.GetInt(s, "GENDER", 0),
                }).ToArray(),
            customPortraits = Ruleset.Int(w, "CHARGEN_ALLOW_CUSTOM_PORTRAITS", 1) != 0,
            recommended = Ruleset.Int(w, "CHARGEN_ENABLE_RECOMMENDED_BUTTON", 1) != 0,
            clothing = ClothingVisual(w),
            wings = w.Resources.TwoDA("wingmodel").RowCount, tails = w.Resources.TwoDA("tailmodel").RowCount,
        };
    }

    /// <summary>
    /// Resolves a 2DA cell holding a StrRef to text. A negative value, including the -1 default
    /// passed to GetInt, gives an empty string without a lookup. The sign check comes before the
    /// uint cast, so a negative value never wraps into a huge StrRef.
    /// </summary>
    private static string Tlk(World w, string table, int row, string column)
    {
        int strRef = w.Resources.TwoDA(table).GetInt(row, column, -1);
        return strRef >= 0 ? ProgressionRules.StripColors(w.Resources.TlkString((uint)strRef)) : "";
    }

    /// <summary>
    /// The look of the stock clothing item <c>nw_cloth001</c>: its base item, model parts,
    /// colours and armour parts, or null when the item is missing.
    /// </summary>
    private static object? ClothingVisual(World w)
    {
        // A missing blueprint makes the snapshot's clothing field null, which the client has to
        // accept.
        var g = w.Resources.ReadGff("nw_cloth001", (ushort)2025);   // ResourceType Item
        if (g == null) return null;
        // Each array follows the order of its field list. An empty ArmorPartFields entry yields 0,
        // so the parts after it keep their positions.
        return new
        {
            plan = 2, baseItem = (int)g.GetInt("BaseItem"),
            modelParts = new[] { "ModelPart1", "ModelPart2", "ModelPart3" }.Select(f => (int)CreatureFactory.Wide(g, f)).ToArray(),
            colors = ItemFactory.ColorFields.Select(f => (int)g.GetInt(f)).ToArray(),
            parts = ItemFactory.ArmorPartFields.Select(f => f.Length == 0 ? 0 : (int)CreatureFactory.Wide(g, f)).ToArray(),
        };
    }

    /// <summary>Familiar/companion choices with their appearance; a row that names no base template is skipped.</summary>
    private static object[] Associates(World w, string table)
    {
        var t = w.Resources.TwoDA(table);
        // Rows without BASERESREF are dropped before anything else is read. The name falls back to
        // the NAME column when the STRREF text is empty. appearance is null when neither blueprint
        // form exists. Each entry is cast to object so the result is a plain object array.
        return Enumerable.Range(0, t.RowCount).Where(r => t.Get(r, "BASERESREF").Length > 0).Select(r =>
        {
            var baseRef = t.Get(r, "BASERESREF");
            return (object)new { row = r, name = (Tlk(w, table, r, "STRREF") is { Length: > 0 } an ? an : t.Get(r, "NAME")),
                description = Tlk(w, table, r, "DESCRIPTION"),
                appearance = AssociateAppearance(w, baseRef),
            };
        }).ToArray();
    }

    /// <summary><paramref name="baseRef"/> resolved with the <c>01</c> suffix first, then as the bare template;
    /// null when neither blueprint exists.</summary>
    public static object? AssociateAppearance(World w, string baseRef)
    {
        // The resref is lowercased before both lookups. For a base of "ABC", "abc01" is tried
        // first and then "abc", and blueprint reports whichever one was found.
        baseRef = baseRef.ToLowerInvariant();
        var keyed = baseRef + "01";
        var utc = w.Resources.ReadGff(keyed, (ushort)2027);   // ResourceType Creature
        if (utc == null) { keyed = baseRef; utc = w.Resources.ReadGff(keyed, (ushort)2027); }
        if (utc == null) return null;
        // colors is always skin, hair, tattoo 1, tattoo 2 in that order. Tail and wings read
        // Tail_New and Wings_New, passing the older Tail and Wings values as the fallback.
        return new
        {
            blueprint = keyed,
            race = (int)utc.GetInt("Appearance_Type"), gender = (int)utc.GetInt("Gender"), phenotype = (int)utc.GetInt("Phenotype"),
            parts = CreatureFactory.BodyPartFields.Select(f => (int)CreatureFactory.Wide(utc, f, 1)).ToArray(),
            colors = new[] { "Color_Skin", "Color_Hair", "Color_Tattoo1", "Color_Tattoo2" }.Select(f => (int)utc.GetInt(f)).ToArray(),
            tail = (int)utc.GetInt("Tail_New", utc.GetInt("Tail")), wings = (int)utc.GetInt("Wings_New", utc.GetInt("Wings")),
        };
    }

    /// <summary>
    /// Choosable portraits for a race and gender: the race's own first, then those of the other
    /// player races. Plot and inanimate portraits are left out.
    /// </summary>
    public static object Portraits(World w, int race, int gender)
    {
        var t = w.Resources.TwoDA("portraits");
        var races = w.Resources.TwoDA("racialtypes");
        var own = new List<object>(); var elven = new List<object>();
        // A row is skipped when it has no BaseResRef, a negative Race, a Sex other than gender,
        // Plot set to 1 or any InanimateType. Surviving rows keep table order within each group.
        for (int r = 0; r < t.RowCount; r++)
        {
            string baseRef = t.Get(r, "BaseResRef");
            int rowRace = t.GetInt(r, "Race", -1);
            if (baseRef.Length == 0 || rowRace < 0 || t.GetInt(r, "Sex", -1) != gender) continue;
            if (t.GetInt(r, "Plot", 0) == 1 || t.Get(r, "InanimateType").Length > 0) continue;
            // The resref gets the po_ prefix after lowercasing, so a BaseResRef of "Abc" becomes
            // "po_abc".
            var entry = new { id = r, resref = "po_" + baseRef.ToLowerInvariant() };
            // The second list accepts a row only when its race index lies inside racialtypes and
            // that race is a player race. Rows of non-player races are dropped, so asking for race
            // 1 lists race 1 first and then the other playable races.
            if (rowRace == race) own.Add(entry);
            else if (rowRace < races.RowCount && races.GetInt(rowRace, "PlayerRace", 0) == 1) elven.Add(entry);
        }
        return new { race, gender, portraits = own.Concat(elven).ToList() };
    }

    /// <summary>Text for a list entry: the name and description its own table points to in the talk table.</summary>
    public static object Describe(World w, string kind, int id)
    {
        // Each kind names its table and the columns that hold its name and description StrRefs.
        // Feats and masterfeats use uppercase column names, and schools keep their name in
        // StringRef.
        var (table, nameCol, descCol) = kind switch
        {
            "feat" => ("feat", "FEAT", "DESCRIPTION"), "spell" => ("spells", "Name", "SpellDesc"),
            "skill" => ("skills", "Name", "Description"), "class" => ("classes", "Name", "Description"),
            "race" => ("racialtypes", "Name", "Description"), "domain" => ("domains", "Name", "Description"),
            "school" => ("spellschools", "StringRef", "Description"), "package" => ("packages", "Name", "Description"),
            "masterfeat" => ("masterfeats", "STRREF", "DESCRIPTION"),
            _ => ("", "", ""),
        };
        // An unknown kind returns empty name and text instead of throwing, so callers always get
        // the same shape.
        if (table.Length == 0) return new { kind, id, name = "", text = "" };
        return new { kind, id, name = Tlk(w, table, id, nameCol), text = Tlk(w, table, id, descCol) };
    }

    /// <summary>
    /// The preview of applying the planned level <paramref name="p"/> to its creature, as the
    /// client shows it.
    /// </summary>
    public static object Plan(World w, LevelPlan p, LevelChoice? auto = null)
    {
        // Everything in stats is read from p.After, so it shows the creature as the plan would
        // leave it. BaseSave is asked for index 1 for fortitude, 2 for reflex and 3 for will, and
        // the matching ability modifier is added to each. Errors are flattened to code and message
        // pairs, and auto stays null when no automatic choice is given.
        var after = p.After;
        // Combat figures only once the hero has a valid class and at least one level.
        bool hasClass = p.Class >= 0 && ProgressionRules.ClassExists(w, p.Class) && after.TotalLevel > 0;
        // stats is null when hasClass is false, so the client has to handle a missing stats
        // section. Each save adds the modifier of one ability index to its base save: 2 for
        // fortitude, 1 for reflex and 4 for will. Spell-level keys are turned into strings so that
        // each level becomes a named property. Selection is present only when an automatic choice
        // was passed in.
        return new
        {
            ok = p.Ok,
            errors = p.Errors.Select(e => new { code = e.Code, message = e.Message }).ToArray(),
            @class = p.Class, newLevel = p.NewCharacterLevel, newClassLevel = p.NewClassLevel,
            hitDie = p.HitDie, abilityIncrease = p.AbilityIncrease,
            skillPoints = new
            {
                available = p.SkillPointsAvailable, carried = p.SkillPointsCarried,
                gained = p.SkillPointsGained, spent = p.SkillPointsSpent, left = p.SkillPointsLeft,
            },
            skills = p.Skills.Select(s => new { id = s.Skill, cost = s.Cost, max = s.MaxRanks, current = s.Current, classSkill = s.ClassSkill }).ToArray(),
            feats = new
            {
                general = p.GeneralFeatSlots, bonus = p.BonusFeatSlots,
                granted = p.GrantedFeats, generalChoices = p.GeneralFeatChoices, bonusChoices = p.BonusFeatChoices,
            },
            spells = p.Spells.Select(s => new
            {
                @class = s.Class,
                perLevel = s.PerLevel.ToDictionary(k => k.Key.ToString(), k => k.Value),
                anyLevel = s.AnyLevel, maxLevel = s.MaxLevel,
                choices = s.Choices.ToDictionary(k => k.Key.ToString(), k => k.Value),
                granted = s.Granted.ToDictionary(k => k.Key.ToString(), k => k.Value),
            }).ToArray(),
            pickDomains = p.PickDomains, pickSchool = p.PickSchool,
            pickFamiliar = p.PickFamiliar, pickCompanion = p.PickCompanion,
            stats = hasClass ? new
            {
                abilities = Enumerable.Range(0, 6)
                    .Select(i => CreatureRules.AbilityScore(w, after, i, true, true, true, true)).ToArray(),
                bab = CreatureRules.BaseAttackBonus(w, after),
                fortitude = CreatureRules.BaseSave(w, after, 1) + CreatureRules.Modifier(CreatureRules.AbilityScore(w, after, 2, true, true, true, true)),
                reflex = CreatureRules.BaseSave(w, after, 2) + CreatureRules.Modifier(CreatureRules.AbilityScore(w, after, 1, true, true, true, true)),
                will = CreatureRules.BaseSave(w, after, 3) + CreatureRules.Modifier(CreatureRules.AbilityScore(w, after, 4, true, true, true, true)),
            } : null,
            auto = auto?.ToJson(),
        };
    }
}
