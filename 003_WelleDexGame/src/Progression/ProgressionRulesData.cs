/*
 * Answers progression questions from the game's data tables through World resources: classes,
 * racialtypes, feat, skills, spells, domains and spellschools, with talk-table strings for display
 * names. It covers class existence and legality (alignment masks and PreReqTable rows), point-buy
 * costs, skill access and rank caps, feat lists and slots, feat prerequisites, and spell counts
 * and lists. Per-class skill and feat sub-tables are parsed once per table object into
 * dictionaries held by the ConditionalWeakTable caches, and later calls reuse them. Failures come
 * back as lists of RuleError, one per broken rule, so the level planner can gather them all in a
 * single pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using static WelleDex.Game.Rules.CreatureRules;

namespace WelleDex.Game.Progression;

public static partial class ProgressionRules
{
    /// <summary>
    /// Matches "&lt;c" followed by exactly three characters of any kind, including line breaks, and
    /// then "&gt;", or a literal "&lt;/c&gt;".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ColorTokens =
        new("<c[\\s\\S]{3}>|</c>", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static TwoDA Classes(World w) => w.Resources.TwoDA("classes");
    private static TwoDA Races(World w) => w.Resources.TwoDA("racialtypes");
    private static TwoDA FeatTable(World w) => w.Resources.TwoDA("feat");
    private static TwoDA SkillTable(World w) => w.Resources.TwoDA("skills");
    /// <summary>
    /// An empty sub-table name yields TwoDA.Empty, so a class or race without that table reads as
    /// zero rows; the name is lower-cased before the lookup.
    /// </summary>
    private static TwoDA Sub(World w, string name) => name.Length == 0 ? TwoDA.Empty : w.Resources.TwoDA(name.ToLowerInvariant());

    /// <summary>
    /// A row with an empty Label or Name counts as absent, like an index out of range.
    /// </summary>
    public static bool ClassExists(World w, int cls) => cls >= 0 && cls < Classes(w).RowCount
                                                        && Classes(w).Get(cls, "Label").Length > 0 && Classes(w).Get(cls, "Name").Length > 0;
    public static bool IsPlayerClass(World w, int cls) => ClassExists(w, cls) && Classes(w).GetInt(cls, "PlayerClass", 0) == 1;
    /// <summary>
    /// Any named PreReqTable marks a prestige class, which ClassErrors bars at first level.
    /// </summary>
    public static bool IsPrestige(World w, int cls) => Classes(w).Get(cls, "PreReqTable").Length > 0;
    /// <summary>
    /// A missing HitDie reads as 8, and values below 1 are raised to 1.
    /// </summary>
    public static int HitDie(World w, int cls) => Math.Max(1, Classes(w).GetInt(cls, "HitDie", 8));

    /// <summary>classes.2da AlignRestrict is a mask of alignments (neutral 1, lawful 2, chaotic 4, good 8, evil 16);
    /// AlignRstrctType says which axes it applies to, InvertRestrict whether the mask allows or forbids.</summary>
    public static bool AlignmentAllowed(World w, int cls, int lawChaos, int goodEvil)
    {
        var cl = Classes(w);
        int mask = cl.GetInt(cls, "AlignRestrict", 0), type = cl.GetInt(cls, "AlignRstrctType", 0);
        // A zero mask or a zero axis type means the class has no alignment restriction.
        if (mask == 0 || type == 0) return true;
        bool invert = cl.GetInt(cls, "InvertRestrict", 0) != 0;
        // lawful, chaotic, otherwise neutral
        int law = LawChaos(lawChaos) switch { 2 => 2, 3 => 4, _ => 1 };
        // good, evil, otherwise neutral
        int ge = GoodEvil(goodEvil) switch { 4 => 8, 5 => 16, _ => 1 };
        // Type bit 1 tests the law-chaos axis and bit 2 the good-evil axis. Example: lawful good,
        // mask 2, type 1 gives law 2 and 2 & 2 != 0, so restricted.
        bool restricted = ((type & 1) != 0 && (mask & law) != 0) || ((type & 2) != 0 && (mask & ge) != 0);
        // Without InvertRestrict the mask lists forbidden alignments; with it, the mask lists the
        // only allowed ones, so the lawful example above would then pass.
        return invert ? restricted : !restricted;
    }

    // ---- legality ---------------------------------------------------------------------------

    /// <summary>Why this character can't take the next level in <paramref name="cls"/>; empty when it can.</summary>
    public static List<RuleError> ClassErrors(World w, Creature c, int cls, bool player, bool checkVariables = true)
    {
        var errors = new List<RuleError>();
        if (!ClassExists(w, cls)) { errors.Add(new RuleError("class", "That class does not exist.")); return errors; }
        string name = ClassName(w, cls);
        if (player && !IsPlayerClass(w, cls)) errors.Add(new RuleError("class", name + " is not available to players."));
        int total = c.TotalLevel, lv = CreatureRules.ClassLevel(c, cls);
        // All checks run and add errors; the function returns early only for a class that does not
        // exist.
        if (total >= MaxLevel) errors.Add(new RuleError("class", "The maximum level has been reached."));
        // Prestige classes are never taken at first level
        if (total == 0 && IsPrestige(w, cls)) errors.Add(new RuleError("class", name + " is a prestige class and cannot be taken at first level."));
        // A PC's positive MulticlassLimit override can only lower the cap. Example: an override of
        // 2 gives 2, one of 5 still gives MaxClasses.
        int multiclassLimit = c is { IsPC: true, Overrides.MulticlassLimit: > 0 and var n } ? Math.Min(MaxClasses, n) : MaxClasses;
        // Only a class the character does not have yet counts against the class limit.
        if (lv == 0 && c.Classes.Count >= multiclassLimit) errors.Add(new RuleError("class", $"A character can have at most {multiclassLimit} classes."));
        int cap = Classes(w).GetInt(cls, "MaxLevel", 0);
        // A MaxLevel of 0 means no cap. Example: cap 10 and 10 levels held refuses an eleventh.
        if (cap > 0 && lv >= cap) errors.Add(new RuleError("class", $"{name} has a maximum of {cap} levels."));
        if (!AlignmentAllowed(w, cls, c.LawfulChaotic, c.GoodEvil)) errors.Add(new RuleError("alignment", "Your alignment does not allow " + name + " levels."));
        // Skipped for a prestige class at first level, which already has its own error above.
        if (total > 0 || !IsPrestige(w, cls))
            foreach (var e in PrerequisiteErrors(w, c, cls, checkVariables)) errors.Add(e);
        return errors;
    }

    /// <summary>The rows of the class's PreReqTable this character fails. FEATOR, RACE and CLASSOR rows each need
    /// only one row of their kind met.</summary>
    public static List<RuleError> PrerequisiteErrors(World w, Creature c, int cls, bool checkVariables = true)
    {
        var errors = new List<RuleError>();
        // An empty PreReqTable name gives an empty table and no errors.
        var t = Sub(w, Classes(w).Get(cls, "PreReqTable"));
        if (t.RowCount == 0) return errors;
        // FEATOR/RACE/CLASSOR rows of one class accumulate into a single alternation
        var needsOne = new Dictionary<string, (bool Met, List<string> Names)>();
        for (int i = 0; i < t.RowCount; i++)
        {
            string type = t.Get(i, "ReqType").ToUpperInvariant();
            // The raw text of ReqParam1 is kept because VAR rows name a local variable instead of
            // an index.
            string read = t.Get(i, "ReqParam1");
            int p1 = t.GetInt(i, "ReqParam1", -1), p2 = t.GetInt(i, "ReqParam2", 0);
            switch (type)
            {
            case "FEAT":
                if (!c.Feats.Contains(p1)) errors.Add(new RuleError("prereq", "Requires the feat " + FeatName(w, p1) + ".")); break;
            case "SKILL":
                if (SkillRankBase(c, p1) < p2) errors.Add(new RuleError("prereq", $"Requires {p2} ranks in {SkillName(w, p1)}.")); break;
            case "BAB":
                if (BaseAttackBonus(w, c) < p1) errors.Add(new RuleError("prereq", $"Requires a base attack bonus of +{p1}.")); break;
            case "VAR":
                // Compares the local integer named by ReqParam1 with ReqParam2; a local that is
                // not set reads as 0.
                if (checkVariables && c.Locals.Ints.GetValueOrDefault(read) != p2) errors.Add(new RuleError("prereq", "This class is not allowed here (" + read + ").")); break;
            case "ARCSPELL":
                if (HighestSpellLevel(w, c, true) < p1) errors.Add(new RuleError("prereq", $"Requires the ability to cast level {p1} arcane spells.")); break;
            case "SPELL":
                if (HighestSpellLevel(w, c, false) < p1) errors.Add(new RuleError("prereq", $"Requires the ability to cast level {p1} spells.")); break;
            case "CLASSNOT":
                if (CreatureRules.ClassLevel(c, p1) > 0) errors.Add(new RuleError("prereq", "Cannot be taken by a " + ClassName(w, p1) + ".")); break;
            case "FEATOR" or "RACE" or "CLASSOR":
                // These three types are satisfied by any one row of the same type, so results are
                // gathered per type here and reported after the loop.
                bool met = type == "FEATOR" ? c.Feats.Contains(p1) : type == "RACE" ? c.Race == p1 : ClassLevel(c, p1) > 0;
                string label = type == "FEATOR" ? FeatName(w, p1) : type == "RACE" ? RaceName(w, p1) : ClassName(w, p1);
                var slot = needsOne.TryGetValue(type, out var have) ? have : (Met: false, Names: new());
                slot.Names.Add(label);
                // Met is OR-ed across rows. Example: two FEATOR rows where the character has only
                // the second feat end with Met true and no error.
                needsOne[type] = (slot.Met || met, slot.Names);
                break;
            case "SAVE":
                // Only save codes 1 to 3 are tested; rows with any other code are ignored.
                if (p1 is >= 1 and <= 3 && PrerequisiteSave(w, c, p1) < p2)
                    errors.Add(new RuleError("prereq", $"Requires a base {SaveName(p1)} save of {p2}."));
                break;
            }
        }
        string SaveName(int save) => save switch { 1 => "Fortitude", 2 => "Reflex", _ => "Will" };
        foreach (var (type, slot) in needsOne)
        {
            if (slot.Met) continue;
            errors.Add(new RuleError("prereq", type switch
            {
                "FEATOR" => "Requires one of the feats: " + string.Join(", ", slot.Names.Take(6)) + (slot.Names.Count > 6 ? ", ..." : "") + ".",
                "RACE" => "Requires the race: " + string.Join(" or ", slot.Names) + ".",
                _ => "Requires a level in: " + string.Join(" or ", slot.Names) + ".",
            }));
        }
        return errors;
    }

    /// <summary>The highest spell level this character can currently cast, -1 for none; <paramref name="arcaneOnly"/>
    /// skips the classes that are not arcane.</summary>
    public static int HighestSpellLevel(World w, Creature c, bool arcaneOnly)
    {
        int best = -1;
        foreach (var cc in c.Classes)
        {
            if (!IsSpellCaster(w, cc.Class)) continue;
            // A class whose Arcane value is 0 is skipped when only arcane levels count.
            if (arcaneOnly && Classes(w).GetInt(cc.Class, "Arcane", 0) == 0) continue;
            // Counting down and stopping above the current best means a class can only raise the
            // result, never lower it.
            for (int lvl = 9; lvl > best; lvl--)
                // level 0 also counts when the spell gain table lists it, even without slots
                if (SpellSlots(w, c, cc.Class, lvl) > 0 || (lvl == 0 && CasterTableValue(w, c, cc.Class, 0) >= 0)) { best = lvl; break; }
        }
        return best;
    }

    /// <summary>The spell gain table's entry for one spell level at the class's caster level; -1 when the entry is
    /// empty or the class has no caster level.</summary>
    private static int CasterTableValue(World w, Creature c, int cls, int level)
    {
        var t = CreatureRules.ClassTable(w, cls, "SpellGainTable");
        // The caster level is clamped to the table length. Example: caster level 25 with 20 rows
        // reads row index 19.
        int row = Math.Min(CreatureRules.CasterLevel(w, c, cls), t.RowCount);
        if (row <= 0) return -1;
        string v = t.Get(row - 1, $"SpellLevel{level}");
        // An empty cell gives -1, so a filled 0 stays distinct from no entry.
        return v.Length == 0 ? -1 : t.GetInt(row - 1, $"SpellLevel{level}", 0);
    }

    // ---- ability scores ----------------------------------------------------------------------

    /// <summary>racialtypes.2da AbilitiesPointBuyNumber; 30 when not given.</summary>
    public static int PointBuyBudget(World w, int race) => Races(w).GetInt(race, "AbilitiesPointBuyNumber", 30);

    /// <summary>rules.ini CHARGEN_BASE_ABILITY_MIN/MAX and the point buy costs: 1 point per step below
    /// CHARGEN_ABILITY_COST_INCREMENT2, 2 below CHARGEN_ABILITY_COST_INCREMENT3, 3 below
    /// CHARGEN_ABILITY_COST_INCREMENT4, 4 above.</summary>
    public static int AbilityMin(World w) => Ruleset.Int(w, "CHARGEN_BASE_ABILITY_MIN", 8);
    public static int AbilityMax(World w) => Ruleset.Int(w, "CHARGEN_BASE_ABILITY_MAX", 18);
    public static int PointBuyCost(World w, int score)
    {
        int min = AbilityMin(w);
        // Steps are read from rules.ini with defaults 14, 16 and 255, so by default the 4-point
        // band never applies.
        int step2 = Ruleset.Int(w, "CHARGEN_ABILITY_COST_INCREMENT2", 14), step3 = Ruleset.Int(w, "CHARGEN_ABILITY_COST_INCREMENT3", 16);
        int step4 = Ruleset.Int(w, "CHARGEN_ABILITY_COST_INCREMENT4", 255);
        int cost = 0;
        // Each point above the minimum is priced by the score it rises from. Example with defaults
        // 8, 14, 16: a 15 costs 6 * 1 + 1 * 2 = 8 and a 16 costs 10; a score at or below the
        // minimum costs 0.
        for (int s = min; s < score; s++) cost += s < step2 ? 1 : s < step3 ? 2 : s < step4 ? 3 : 4;
        return cost;
    }
    public static int PointBuyTotal(World w, int[] scores) => scores.Sum(s => PointBuyCost(w, s));
    /// <summary>racialtypes.2da StrAdjust..ChaAdjust.</summary>
    public static int RacialAdjustment(World w, int race, int ability) => Races(w).GetInt(race, AbilityColumns[ability] + "Adjust", 0);

    // ---- skills ------------------------------------------------------------------------------

    /// <summary>The class's skills table: skill index to whether it is a class skill.</summary>
    public static IReadOnlyDictionary<int, bool> ClassSkills(World w, int cls) => SkillCache.GetValue(
        Sub(w, Classes(w).Get(cls, "SkillsTable")), static t =>
        {
            var m = new Dictionary<int, bool>();
            for (int i = 0; i < t.RowCount; i++)
            {
                int skill = t.GetInt(i, "SkillIndex", -1);
                if (skill < 0) continue;
                // Repeated rows for one skill are OR-ed, so a skill listed at least once is
                // buyable and counts as a class skill if any of its rows says so.
                m[skill] = m.GetValueOrDefault(skill) || t.GetInt(i, "ClassSkill", 0) == 1;
            }
            return m;
        });

    public static bool SkillExists(World w, int skill) => skill >= 0 && skill < SkillTable(w).RowCount
                                                          && SkillTable(w).Get(skill, "Label").Length > 0 && SkillTable(w).Get(skill, "Name").Length > 0;

    /// <summary>A skill the class can put points in: on its own skills table or usable by all classes.</summary>
    public static bool CanBuySkill(World w, int cls, int skill) => SkillExists(w, skill)
        && (SkillTable(w).GetInt(skill, "AllClassesCanUse", 0) == 1 || ClassSkills(w, cls).ContainsKey(skill));
    public static bool IsClassSkill(World w, int cls, int skill) => ClassSkills(w, cls).GetValueOrDefault(skill);

    /// <summary>Any current class lists the skill as class skill (for the cost and the max-ranks rule).</summary>
    public static bool IsClassSkillForAny(World w, Creature c, int skill) => c.Classes.Any(cc => IsClassSkill(w, cc.Class, skill));

    /// <summary>The character level plus the rules.ini bonus, halved when no class has it as a class skill.</summary>
    public static int MaxRanks(World w, Creature after, int skill)
    {
        int cap = after.TotalLevel + Ruleset.Int(w, "CHARGEN_SKILL_MAX_LEVEL_1_BONUS", 3);
        // Example: new level 5 gives a cap of 5 + 3 = 8 for a class skill and 8 / 2 = 4 otherwise;
        // integer division rounds an odd cap down.
        return IsClassSkillForAny(w, after, skill) ? cap : cap / 2;
    }

    /// <summary>The class's base points plus the race's ability modifier (at least 1), the race's extra points per
    /// level, times the race's first-level multiplier at character level 1.</summary>
    public static int SkillPointsGained(World w, Creature after, int cls)
    {
        var races = Races(w);
        // A race without SkillPointModifierAbility uses "INT"; a label that AbilityFromLabel
        // cannot read falls back to index 3.
        int index = NwRules.AbilityFromLabel(races.Get((int)after.Race, "SkillPointModifierAbility") is { Length: > 0 } name ? name : "INT");
        // intelligence
        if (index < 0) index = 3;
        int mod = Modifier(AbilityScore(w, after, index));
        // Example: base 2 and modifier -3 give max(1, -1) = 1, plus 1 racial extra gives 2; at
        // character level 1, times 4 gives 8.
        int gained = Math.Max(1, Classes(w).GetInt(cls, "SkillPointBase", 0) + mod) + races.GetInt((int)after.Race, "ExtraSkillPointsPerLevel", 0);
        if (after.TotalLevel == 1) gained *= races.GetInt((int)after.Race, "FirstLevelSkillPointsMultiplier", 4);
        // The floor of 0 covers negative racial extras or multipliers.
        return Math.Max(0, gained);
    }

    // ---- feats ---------------------------------------------------------------------------------

    private const int ListGeneral = 1, ListGeneralOrBonus = 2, ListBonus = 4, ListAutomatic = 8;

    /// <summary>The class's feats table: feat index to the lists it is on (a bit per List value 0-3) and the class
    /// level it is granted at.</summary>
    public static IReadOnlyDictionary<int, (int Lists, int GrantLevel)> ClassFeats(World w, int cls) => FeatCache.GetValue(
        Sub(w, Classes(w).Get(cls, "FeatsTable")), static t =>
        {
            var m = new Dictionary<int, (int, int)>();
            for (int i = 0; i < t.RowCount; i++)
            {
                int feat = t.GetInt(i, "FeatIndex", -1);
                // Rows with no feat index or an empty List cell are left out.
                if (feat < 0 || t.Get(i, "List").Length == 0) continue;
                int list = t.GetInt(i, "List", 0), grant = t.GetInt(i, "GrantedOnLevel", -1);
                var cur = m.GetValueOrDefault(feat);
                // List values are clamped to 0 to 3 before shifting, so any value still sets one
                // of the four bits. The first positive grant level seen for a feat is kept, and
                // later rows only add list bits.
                m[feat] = (cur.Item1 | 1 << Math.Clamp(list, 0, 3), cur.Item2 > 0 ? cur.Item2 : grant);
            }
            return m;
        });

    public static bool FeatExists(World w, int feat) => feat >= 0 && feat < FeatTable(w).RowCount
                                                        && FeatTable(w).Get(feat, "LABEL").Length > 0 && FeatTable(w).Get(feat, "FEAT").Length > 0;

    public static int GeneralFeatSlots(World w, int race, int newCharacterLevel)
    {
        var races = Races(w);
        // Example: NormalFeatEveryNthLevel 3 gives slots at levels 3, 6, 9 and none at 7; a value
        // of 0 or less gives no slots after level 1.
        if (newCharacterLevel == 1) return 1 + races.GetInt(race, "ExtraFeatsAtFirstLevel", 0);
        int every = races.GetInt(race, "NormalFeatEveryNthLevel", 3);
        return every > 0 && newCharacterLevel % every == 0 ? races.GetInt(race, "NumberNormalFeatsEveryNthLevel", 1) : 0;
    }

    public static int BonusFeatSlots(World w, int cls, int newClassLevel)
    {
        var t = CreatureRules.ClassTable(w, cls, "BonusFeatsTable");
        // Row newClassLevel - 1 holds the count; levels outside the table give 0, and negative
        // cells are raised to 0.
        return newClassLevel is >= 1 and var l && l <= t.RowCount ? Math.Max(0, t.GetInt(l - 1, "Bonus", 0)) : 0;
    }

    /// <summary>The feats a level gives by itself: the class's automatic feats granted at this class level, the
    /// race's feats at the first character level and the chosen domains' granted feats.</summary>
    public static List<int> GrantedFeats(World w, int race, int cls, int newClassLevel, bool firstCharacterLevel, int domain1 = -1, int domain2 = -1)
    {
        var granted = new List<int>();
        foreach (var (feat, flags) in ClassFeats(w, cls))
        {
            var (lists, grant) = flags;
            // Only automatic-list feats whose grant level equals the new class level exactly, so
            // each is granted once, at that level.
            if (grant == newClassLevel && (lists & ListAutomatic) != 0 && FeatExists(w, feat)) granted.Add(feat);
        }
        if (firstCharacterLevel)
        {
            var t = Sub(w, Races(w).Get(race, "FeatsTable"));
            for (int i = 0; i < t.RowCount; i++)
            {
                int feat = t.GetInt(i, "FeatIndex", -1);
                if (feat >= 0 && FeatExists(w, feat)) granted.Add(feat);
            }
        }
        var domains = w.Resources.TwoDA("domains");
        // A negative domain adds nothing, so Plan passes -1 on levels where no domains are picked.
        foreach (int d in new[] { domain1, domain2 })
        {
            int f = d >= 0 ? domains.GetInt(d, "GrantedFeat", -1) : -1;
            if (f >= 0 && FeatExists(w, f)) granted.Add(f);
        }
        // Duplicates are removed and the result sorted, so a feat from both class and race appears
        // once.
        return granted.Distinct().OrderBy(f => f).ToList();
    }

    public static bool IsGeneralFeat(World w, Creature after, int feat) =>
        FeatTable(w).GetInt(feat, "ALLCLASSESCANUSE", 0) == 1 ||
        after.Classes.Any(cc => ClassFeats(w, cc.Class).GetValueOrDefault(feat) is var e && (e.Lists & (ListGeneral | ListGeneralOrBonus)) != 0 && (e.GrantLevel <= 0 || cc.Level >= e.GrantLevel));

    /// <summary>
    /// The default class level makes any grant level pass, so callers that leave it out only ask
    /// whether the feat is on the class's bonus lists.
    /// </summary>
    public static bool IsBonusFeat(World w, int cls, int feat, int classLevel = int.MaxValue)
    {
        var e = ClassFeats(w, cls).GetValueOrDefault(feat);
        return (e.Lists & (ListGeneralOrBonus | ListBonus)) != 0 && (e.GrantLevel <= 0 || classLevel >= e.GrantLevel);
    }

    /// <summary>Why the feat can't be chosen with the feats in <paramref name="have"/>: the MINSTR..MINCHA, MINATTACKBONUS,
    /// MINSPELLLVL, MinLevel/MaxLevel, MinFortSave, REQSKILL (+REQSKILL2), PREREQFEAT1/2, PreReqEpic and OrReqFeat0-4
    /// columns of feat.2da.</summary>
    public static List<RuleError> FeatPrerequisiteErrors(World w, Creature after, int feat, ICollection<int> have, Creature? before = null)
    {
        var errors = new List<RuleError>();
        var t = FeatTable(w);
        string name = FeatName(w, feat);
        // Every failure names the feat and carries its index, so callers can tie each error to its
        // feat.
        void Fail(string why) => errors.Add(new RuleError("feat-prereq", name + ": " + why, Feat: feat));

        // Each numeric check runs only when its column is filled; an empty cell means no
        // requirement.
        if (t.Get(feat, "MINATTACKBONUS").Length > 0 && BaseAttackBonus(w, after) < t.GetInt(feat, "MINATTACKBONUS", 0))
            Fail($"requires base attack bonus +{t.GetInt(feat, "MINATTACKBONUS", 0)}.");
        for (int a = 0; a < 6; a++)
            if (t.Get(feat, FeatAbilityColumns[a]).Length > 0 && AbilityScore(w, after, a) < t.GetInt(feat, FeatAbilityColumns[a], 0))
                Fail($"requires {AbilityColumns[a].ToUpperInvariant()} {t.GetInt(feat, FeatAbilityColumns[a], 0)}.");
        // Tested on the pre-level state when one is given, so spell levels gained at this very
        // level do not count.
        if (t.Get(feat, "MINSPELLLVL").Length > 0 && HighestSpellLevel(w, before ?? after, false) < t.GetInt(feat, "MINSPELLLVL", 0))
            Fail($"requires the ability to cast level {t.GetInt(feat, "MINSPELLLVL", 0)} spells.");
        foreach (string col in new[] { "PREREQFEAT1", "PREREQFEAT2" })
        {
            int p = t.GetInt(feat, col, -1);
            // Both PREREQFEAT columns must be met; each missing one adds its own error.
            if (p >= 0 && !have.Contains(p)) Fail("requires " + FeatName(w, p) + ".");
        }
        var ors = Enumerable.Range(0, 5).Select(i => t.GetInt(feat, $"OrReqFeat{i}", -1)).Where(f => f >= 0).ToList();
        // OrReqFeat0 to OrReqFeat4 need only one match, and a feat with none filled passes.
        if (ors.Count > 0 && !ors.Any(have.Contains))
            Fail("requires one of " + string.Join(", ", ors.Select(f => FeatName(w, f))) + ".");
        foreach (var (feature, minColumn) in new[] { ("REQSKILL", "ReqSkillMinRanks"), ("REQSKILL2", "ReqSkillMinRanks2") })
        {
            int skill = t.GetInt(feat, feature, -1);
            if (skill < 0) continue;
            // With a minimum given, base ranks are compared; without one, some current class
            // merely has to be able to buy the skill.
            if (t.Get(feat, minColumn).Length > 0)
            {
                if (SkillRankBase(after, skill) < t.GetInt(feat, minColumn, 0))
                    Fail($"requires {t.GetInt(feat, minColumn, 0)} ranks in {SkillName(w, skill)}.");
            }
            else if (!after.Classes.Any(cc => CanBuySkill(w, cc.Class, skill)))
                Fail("requires access to " + SkillName(w, skill) + ".");
        }
        // MinLevel counts levels in MinLevelClass when given, otherwise character levels
        if (t.Get(feat, "MinLevel").Length > 0)
        {
            int min = t.GetInt(feat, "MinLevel", 0), cls = t.GetInt(feat, "MinLevelClass", -1);
            // Example: MinLevel 4 with MinLevelClass set needs 4 levels in that class; without it,
            // character level 4.
            if ((cls >= 0 ? ClassLevel(after, cls) < min : after.TotalLevel < min))
                Fail(cls >= 0 ? $"requires {ClassName(w, cls)} level {min}." : $"requires character level {min}.");
        }
        if (t.Get(feat, "MaxLevel").Length > 0 && after.TotalLevel > t.GetInt(feat, "MaxLevel", 0))
            Fail($"only available up to level {t.GetInt(feat, "MaxLevel", 0)}.");
        if (t.Get(feat, "MinFortSave").Length > 0 && BaseSave(w, after, 1) < t.GetInt(feat, "MinFortSave", 0))
            Fail($"requires a base Fortitude save of {t.GetInt(feat, "MinFortSave", 0)}.");
        // Epic feats need character level 21 or more.
        if (t.GetInt(feat, "PreReqEpic", 0) == 1 && after.TotalLevel < 21)
            Fail("requires an epic level.");
        return errors;
    }

    // ---- spells ------------------------------------------------------------------------------

    /// <summary>The spells known at a spell level for a class level, from the class's SpellKnownTable; 0 below
    /// class level 1.</summary>
    public static int KnownCount(World w, int cls, int classLevel, int spellLevel)
    {
        var t = CreatureRules.ClassTable(w, cls, "SpellKnownTable");
        // Class levels below 1 and classes without a table know nothing.
        if (classLevel <= 0 || t.RowCount == 0) return 0;
        // Levels past the table's end read its last row, and negative cells count as 0.
        return Math.Max(0, t.GetInt(Math.Min(classLevel, t.RowCount) - 1, $"SpellLevel{spellLevel}", 0));
    }

    public static bool HasKnownTable(World w, int cls) => Classes(w).Get(cls, "SpellKnownTable").Length > 0;
    /// <summary>
    /// Excludes classes with a known-spells table, so a class takes at most one of the two paths in
    /// PlanSpells.
    /// </summary>
    public static bool HasSpellbook(World w, int cls) => !HasKnownTable(w, cls) && IsSpellCaster(w, cls)
        && Classes(w).GetInt(cls, "MemorizesSpells", 0) == 1 && Classes(w).GetInt(cls, "SpellbookRestricted", 0) == 1;

    /// <summary>The highest spell level a class can cast at this class level (-1 for none yet): NumSpellLevels when
    /// given, otherwise the highest filled SpellLevel column of the spell gain table.</summary>
    public static int MaxSpellLevel(World w, int cls, int classLevel)
    {
        var t = CreatureRules.ClassTable(w, cls, "SpellGainTable");
        if (classLevel <= 0 || t.RowCount == 0) return -1;
        int row = Math.Min(classLevel, t.RowCount) - 1;
        // NumSpellLevels counts levels from 0, so a value of 3 means spell level 2 is the highest.
        if (t.Get(row, "NumSpellLevels").Length > 0) return t.GetInt(row, "NumSpellLevels", 0) - 1;
        // Without NumSpellLevels, the highest non-empty SpellLevel column of the row decides.
        for (int lvl = 9; lvl >= 0; lvl--) if (t.Get(row, $"SpellLevel{lvl}").Length > 0) return lvl;
        return -1;
    }

    /// <summary>The class spell list for one spell level, leaving out the opposition school of the chosen school;
    /// school -1 allows every spell.</summary>
    public static IEnumerable<int> ClassSpells(World w, int cls, int level, int school = -1)
    {
        string col = SpellColumn(w, cls);
        // The spell list is a lazy iterator, so none of this runs until the result is enumerated.
        if (col.Length == 0) yield break;
        var spells = w.Resources.TwoDA("spells");
        int ci = spells.ColumnIndex(col);
        string banned = "";
        // Only schools above 0 filter spells, so school 0 allows every spell just as -1 does.
        if (school > 0)
        {
            var schools = w.Resources.TwoDA("spellschools");
            int opp = schools.GetInt(school, "Opposition", -1);
            // The opposed school's Letter is compared with each spell's School cell.
            if (opp >= 0) banned = schools.Get(opp, "Letter");
        }
        for (int s = 0; s < spells.RowCount; s++)
        {
            string v = spells.Get(s, ci);
            // The class's cell must parse as a number equal to the requested level; empty or
            // unreadable cells are skipped.
            if (v.Length == 0 || !int.TryParse(v, out int l) || l != level) continue;
            if (spells.Get(s, "Label").Length == 0) continue;
            if (banned.Length > 0 && string.Equals(spells.Get(s, "School"), banned, StringComparison.OrdinalIgnoreCase)) continue;
            yield return s;
        }
    }

    private static string Tlk(World w, string table, int row, string column)
    {
        int strref = w.Resources.TwoDA(table).GetInt(row, column, -1);
        // A missing or negative string reference gives "", which makes the name functions fall
        // back to the table Label.
        return strref >= 0 ? StripColors(w.Resources.TlkString((uint)strref)) : "";
    }

    /// <summary>Drops the colour tokens (<c>&lt;cXXX&gt;</c> and <c>&lt;/c&gt;</c>) from talk table text.</summary>
    public static string StripColors(string s) => s.Contains("<c") || s.Contains("</c>") ? ColorTokens.Replace(s, "") : s;

    public static string ClassName(World w, int cls) { string n = Tlk(w, "classes", cls, "Name"); return n is { Length: > 0 } ? n : Classes(w).Get(cls, "Label"); }
    public static string RaceName(World w, int race) { string n = Tlk(w, "racialtypes", race, "Name"); return n is { Length: > 0 } ? n : Races(w).Get(race, "Label"); }
    public static string FeatName(World w, int feat) { string n = Tlk(w, "feat", feat, "FEAT"); return n is { Length: > 0 } ? n : FeatTable(w).Get(feat, "LABEL"); }
    public static string SkillName(World w, int skill) { string n = Tlk(w, "skills", skill, "Name"); return n is { Length: > 0 } ? n : SkillTable(w).Get(skill, "Label"); }
    public static string SpellName(World w, int spell) { string n = Tlk(w, "spells", spell, "Name"); return n is { Length: > 0 } ? n : w.Resources.TwoDA("spells").Get(spell, "Label"); }
}
