/*
 * Plans one level-up on a working copy of a creature and reports every broken rule as a RuleError
 * instead of throwing. Plan checks the class and the size of the choices, then adds class legality
 * errors and clones the creature with Snapshot. It raises the class level on the clone and runs
 * the steps in a fixed order: ability increase, stat gain, domains and school, skills, feats,
 * spells, then familiar and companion picks. Each step writes to the clone exposed as plan.After,
 * so later steps see what earlier ones added. The original creature serves as the "before" state
 * for comparisons, and Validate returns only the collected errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using static WelleDex.Game.Rules.CreatureRules;

namespace WelleDex.Game.Progression;

/// <summary>
/// Level-up rules from the game's own data: classes.2da and its feat, skill and spell tables, racialtypes.2da,
/// feat.2da prerequisites (and the class and domain granted feats), ability increases and the hit die.
/// </summary>
public static partial class ProgressionRules
{
    /// <summary>
    /// Index order matches the six-entry ability arrays, so index a names the same ability in the
    /// stat gain table, the racial Adjust columns and the feat minimums.
    /// </summary>
    private static readonly string[] AbilityColumns = { "Str", "Dex", "Con", "Int", "Wis", "Cha" };
    /// <summary>
    /// Kept in the same order as AbilityColumns so that one index selects both the feat.2da minimum
    /// column and the ability it tests.
    /// </summary>
    private static readonly string[] FeatAbilityColumns = { "MINSTR", "MINDEX", "MINCON", "MININT", "MINWIS", "MINCHA" };
    /// <summary>Class skill and feat lists, cached per loaded table.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Aurora.Formats.TwoDA, System.Collections.Generic.IReadOnlyDictionary<int, bool>> SkillCache = new();
    /// <summary>
    /// Each value holds the bitmask of List values the feat appears under and the first positive
    /// GrantedOnLevel, as built by ClassFeats.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Aurora.Formats.TwoDA, System.Collections.Generic.IReadOnlyDictionary<int, (int Lists, int GrantLevel)>> FeatCache = new();

    private const int FeatSummonFamiliar = 303, FeatAnimalCompanion = 199;

    /// <summary>The most classes a character can have; a player's overrides may lower it.</summary>
    public const int MaxClasses = 3;

    /// <summary>
    /// Plans one level. <paramref name="carriedSkillPoints"/>: the unspent skill points to carry over; -1 to read them
    /// from the character (none before its first level). <paramref name="checkVariables"/>: whether VAR prerequisites
    /// are checked.
    /// </summary>
    public static LevelPlan Plan(World w, Creature c, LevelChoice ch, bool player = true,
                                 int carriedSkillPoints = -1, bool checkVariables = true)
    {
        CreatureRules.EnsureInit(w, c);
        var plan = new LevelPlan { Class = ch.Class };
        // Planning stops here because every later step reads rows of this class's tables.
        if (!ClassExists(w, ch.Class))
        {
            plan.Errors.Add(new RuleError("class", "Choose a class."));
            return plan;
        }
        // A dictionary or list longer than its whole table cannot be made only of valid, distinct
        // rows, so it is rejected before any per-entry loop runs.
        if (ch.Skills.Count > SkillTable(w).RowCount || ch.Feats.Count > w.Resources.TwoDA("feat").RowCount ||
            ch.Spells.Values.Sum(l => l.Count) > w.Resources.TwoDA("spells").RowCount)
        {
            plan.Errors.Add(new RuleError("choices", "Too many choices for one level."));
            return plan;
        }

        // Legality errors do not stop planning, so the caller still gets the full option lists and
        // any further errors for an illegal class.
        plan.Errors.AddRange(ClassErrors(w, c, ch.Class, player, checkVariables));

        int cls = ch.Class;
        // From here on only the copy is changed, and the original stays the reference for what the
        // character held before this level.
        var after = Snapshot(c);
        plan.After = after;
        // A class the character lacks is appended at level 0 and then raised to 1 on the next
        // line, so both paths share the same increment.
        var cc = after.Classes.FirstOrDefault(x => x.Class == cls) ?? AddClass();
        CreatureClass AddClass() { var n = new CreatureClass { Class = cls }; after.Classes.Add(n); return n; }
        cc.Level++;
        plan.NewClassLevel = cc.Level;
        // Read after the increment, so it is the new character level that the ability, skill and
        // feat rules test.
        plan.NewCharacterLevel = after.TotalLevel;
        plan.HitDie = HitDie(w, cls);
        bool firstInClass = cc.Level == 1;

        // Ability increase every fourth character level, before the skill allocation so the extra points count
        plan.AbilityIncrease = after.TotalLevel % 4 == 0;
        if (plan.AbilityIncrease)
        {
            // Only indices 0 to 5 are accepted. Example: at new level 8, 8 % 4 == 0, so a choice
            // of 2 raises the third ability; a choice of -1 adds an error.
            if (ch.Ability is >= 0 and <= 5) after.Abilities[ch.Ability]++;
            else plan.Errors.Add(new RuleError("ability", "Choose an ability score to increase."));
        }
        else if (ch.Ability != -1)
            plan.Errors.Add(new RuleError("ability", "No ability increase at this level."));

        // Runs after the ability increase and before skills and feats, so skill point modifiers
        // and feat ability minimums see both gains.
        ApplyStatGain(w, after, cls, cc.Level);

        var domains = w.Resources.TwoDA("domains");
        // A domain row counts only when it is in range and has both a Label and a Name.
        bool DomainOk(int d) => d >= 0 && d < domains.RowCount && domains.Get(d, "Label").Length > 0 && domains.Get(d, "Name").Length > 0;
        if (firstInClass && Classes(w).GetInt(cls, "PickDomains", 0) == 1)
        {
            plan.PickDomains = true;
            if (!DomainOk(ch.Domain1) || !DomainOk(ch.Domain2))
                plan.Errors.Add(new RuleError("domains", "Choose two domains."));
            else if (ch.Domain1 == ch.Domain2)
                plan.Errors.Add(new RuleError("domains", "Choose two different domains."));
            // The choices are stored even when an error was just added, because PlanFeats reads
            // them from this class entry to grant the domain feats.
            cc.Domain1 = ch.Domain1;
            cc.Domain2 = ch.Domain2;
        }

        if (firstInClass && Classes(w).GetInt(cls, "PickSchool", 0) == 1)
        {
            plan.PickSchool = true;
            var schools = w.Resources.TwoDA("spellschools");
            // Rejects out-of-range schools and rows with an empty Label; only an accepted school
            // is stored for the spell filter in PlanSpells.
            if (ch.School < 0 || ch.School >= schools.RowCount || schools.Get(ch.School, "Label").Length == 0)
                plan.Errors.Add(new RuleError("school", "Choose a school of magic."));
            else cc.School = ch.School;
        }

        // The order matters: feat prerequisites read the skill ranks bought here, and
        // AssociatePick reads the feats that PlanFeats adds.
        PlanSkills(w, c, after, ch, plan, carriedSkillPoints);
        PlanFeats(w, c, after, ch, plan, cc);
        PlanSpells(w, after, ch, plan, cc, player);

        // The familiar or companion pick, when this level brings the feat.
        plan.PickFamiliar = AssociatePick(w, c, after, cls, cc.Level, FeatSummonFamiliar);
        plan.PickCompanion = AssociatePick(w, c, after, cls, cc.Level, FeatAnimalCompanion);
        // A negative choice means no pick was made and raises no error; only a row out of range or
        // with an empty BASERESREF is refused.
        if (plan.PickFamiliar && ch.Familiar >= 0 && (ch.Familiar >= w.Resources.TwoDA("hen_familiar").RowCount ||
            w.Resources.TwoDA("hen_familiar").Get(ch.Familiar, "BASERESREF").Length == 0))
            plan.Errors.Add(new RuleError("familiar", "That familiar is not available."));
        if (plan.PickCompanion && ch.Companion >= 0 && (ch.Companion >= w.Resources.TwoDA("hen_companion").RowCount ||
            w.Resources.TwoDA("hen_companion").Get(ch.Companion, "BASERESREF").Length == 0))
            plan.Errors.Add(new RuleError("companion", "That animal companion is not available."));
        return plan;
    }

    /// <summary>
    /// Does the class get to pick a familiar or companion at this level? When the feat is new, or when the class
    /// grants it at or below this class level.
    /// </summary>
    private static bool AssociatePick(World w, Creature before, Creature after, int cls, int classLevel, int feat)
    {
        // Example: the class grants the feat at class level 3 and the character already held it;
        // at class level 5, 5 >= 3 gives true, so the pick is offered again.
        if (!after.Feats.Contains(feat)) return false;
        if (!before.Feats.Contains(feat)) return true;
        return ClassFeats(w, cls).TryGetValue(feat, out var grant) && grant.GrantLevel > 0 && classLevel >= grant.GrantLevel;
    }

    /// <summary>The plain validity check: the errors in <see cref="Plan"/>.</summary>
    public static List<RuleError> Validate(World w, Creature c, LevelChoice ch, bool player = true) =>
        Plan(w, c, ch, player).Errors;

    /// <summary>The class's stat gain table row for the new class level.</summary>
    internal static void ApplyStatGain(World w, Creature c, int cls, int classLevel)
    {
        var t = CreatureRules.ClassTable(w, cls, "StatGainTable");
        // Class levels past the table's last row add nothing; row classLevel - 1 holds the gains
        // for that class level.
        if (classLevel < 1 || classLevel > t.RowCount) return;
        // Example: a row holding Str 1 and Con 1 raises those two scores on the copy by one each;
        // empty cells add 0.
        for (int a = 0; a < 6; a++) c.Abilities[a] += t.GetInt(classLevel - 1, AbilityColumns[a], 0);
        c.NaturalAC += t.GetInt(classLevel - 1, "NaturalAC", 0);
    }

    private static void PlanSkills(World w, Creature before, Creature s, LevelChoice ch, LevelPlan plan, int carried)
    {
        int cls = ch.Class;
        int rows = SkillTable(w).RowCount;
        // The array is grown to the table size so that every skill row index can be read and
        // written below.
        if (s.Skills.Length < rows) Array.Resize(ref s.Skills, rows);
        int gained = SkillPointsGained(w, s, cls);
        // An explicit carry-over wins. Otherwise a character with no levels carries 0, and any
        // other reads "SkillPoints" from the original's template.
        plan.SkillPointsCarried = carried >= 0 ? carried
            : before.TotalLevel == 0 ? 0 : (int)before.Template.GetInt("SkillPoints", 0);
        plan.SkillPointsGained = gained;

        for (int skill = 0; skill < rows; skill++)
        {
            if (!SkillExists(w, skill)) continue;
            // Cost is 1 per rank for a class skill of the levelling class and 2 otherwise, while
            // the rank cap comes from MaxRanks, which looks at every class.
            bool buyable = CanBuySkill(w, cls, skill);
            bool classSkill = IsClassSkill(w, cls, skill);
            if (buyable)
                plan.Skills.Add(new SkillOption(skill, classSkill ? 1 : 2,
                    MaxRanks(w, s, skill), s.Skills[skill], classSkill));
        }
        int spent = 0;
        // Sorted by skill index so errors come out in a stable skill order; zero entries are
        // skipped without comment.
        foreach (var (skill, add) in ch.Skills.OrderBy(k => k.Key))
        {
            if (add == 0) continue;
            var opt = plan.Skills.FirstOrDefault(o => o.Skill == skill);
            if (add < 0) { plan.Errors.Add(new RuleError("skills", "Skill ranks can't be removed (" + SkillName(w, skill) + ").")); continue; }
            if (opt == null) { plan.Errors.Add(new RuleError("skills", SkillName(w, skill) + " can't be learnt by a " + ClassName(w, cls) + ".")); continue; }
            // Example: MaxRanks 4 and 3 current ranks allow 1 more, so adding 2 is refused and
            // costs nothing.
            if (add > opt.MaxRanks - opt.Current)
            {
                plan.Errors.Add(new RuleError("skills", $"{SkillName(w, skill)}: at most {opt.MaxRanks} ranks at this level."));
                continue;
            }
            // Example: 3 ranks in a cross-class skill cost 3 * 2 = 6 points; the ranks go onto the
            // copy at once so later steps see them.
            spent += add * opt.Cost;
            s.Skills[skill] += add;
        }
        plan.SkillPointsSpent = spent;
        // Spending is totalled first and compared once, so a single error reports the whole
        // overspend.
        if (spent > plan.SkillPointsAvailable)
            plan.Errors.Add(new RuleError("skills", $"{spent} skill points spent but only {plan.SkillPointsAvailable} available."));
    }

    private static void PlanFeats(World w, Creature before, Creature s, LevelChoice ch, LevelPlan plan, CreatureClass cc)
    {
        int cls = ch.Class;
        // The new character level is 1 only on a first level, which is when GrantedFeats adds the
        // race's feats.
        bool first = s.TotalLevel == 1;
        // AllGrantedFeats lists every feat the level grants, GrantedFeats only those not held yet,
        // and only those new ones are added to the copy.
        foreach (int f in GrantedFeats(w, s.Race, cls, cc.Level, first, plan.PickDomains ? cc.Domain1 : -1, plan.PickDomains ? cc.Domain2 : -1))
        {
            plan.AllGrantedFeats.Add(f);
            if (s.Feats.Contains(f)) continue;
            plan.GrantedFeats.Add(f);
            s.Feats.Add(f);
        }
        plan.GeneralFeatSlots = GeneralFeatSlots(w, s.Race, s.TotalLevel);
        plan.BonusFeatSlots = BonusFeatSlots(w, cls, cc.Level);

        var feats = FeatTable(w);
        var have = new System.Collections.Generic.HashSet<int>(s.Feats);
        // Null for a character with no levels, so FeatPrerequisiteErrors then tests spell level on
        // the copy instead of the pre-level state.
        var before2 = before.TotalLevel > 0 ? before : null;
        var chosenList = new List<int>();
        foreach (int f in ch.Feats)
        {
            // Only the first copy of a repeated feat is kept; each extra copy adds one error.
            if (chosenList.Contains(f)) { plan.Errors.Add(new RuleError("feats", FeatName(w, f) + " chosen twice.")); continue; }
            chosenList.Add(f);
        }
        // Prerequisites are judged against the held feats plus this level's picks, less the feat itself.
        var withChosen = new System.Collections.Generic.HashSet<int>(have);
        withChosen.UnionWith(chosenList);
        int generalSlots = plan.GeneralFeatSlots, bonusSlots = plan.BonusFeatSlots;
        if (generalSlots + bonusSlots > 0)
        {
            // The offer lists are built only when the level has at least one feat slot.
            for (int f = 0; f < feats.RowCount; f++)
            {
                // Feats already held are offered again only when they can be gained more than once.
                if (!FeatExists(w, f) || (have.Contains(f) && feats.GetInt(f, "GAINMULTIPLE", 0) != 1)) continue;
                // A feat may be both general and bonus and is then listed in both offers.
                bool general = generalSlots > 0 && IsGeneralFeat(w, s, f);
                bool bonus = bonusSlots > 0 && IsBonusFeat(w, cls, f, cc.Level);
                if (!general && !bonus) continue;
                // The feat itself is removed so it cannot satisfy its own prerequisites.
                var others = new System.Collections.Generic.HashSet<int>(withChosen);
                others.Remove(f);
                if (FeatPrerequisiteErrors(w, s, f, others, before2).Count > 0) continue;
                if (general) plan.GeneralFeatChoices.Add(f);
                if (bonus) plan.BonusFeatChoices.Add(f);
            }
        }
        int gFill = 0, bFill = 0, both = 0;
        foreach (int f in chosenList)
        {
            if (!FeatExists(w, f)) { plan.Errors.Add(new RuleError("feats", $"Feat {f} does not exist.")); continue; }
            if (have.Contains(f) && feats.GetInt(f, "GAINMULTIPLE", 0) != 1)
            { plan.Errors.Add(new RuleError("feats", "You already have " + FeatName(w, f) + ".")); continue; }
            // Here the general and bonus tests ignore slot counts; the counts are checked only
            // after every pick is sorted.
            bool general = IsGeneralFeat(w, s, f), bonus = IsBonusFeat(w, cls, f, cc.Level);
            if (!general && !bonus) { plan.Errors.Add(new RuleError("feats", FeatName(w, f) + " can't be chosen by a " + ClassName(w, cls) + ".")); continue; }
            var others2 = new System.Collections.Generic.HashSet<int>(withChosen);
            others2.Remove(f);
            plan.Errors.AddRange(FeatPrerequisiteErrors(w, s, f, others2, before2));
            // Prerequisite errors do not stop a feat being counted and added to the copy, so slot
            // errors stay accurate alongside them.
            if (general && bonus) both++; else if (general) gFill++; else bFill++;
            s.Feats.Add(f);
        }
        int gAvail = generalSlots, bAvail = bonusSlots;
        if (gFill > gAvail) plan.Errors.Add(new RuleError("feats", $"Only {gAvail} general feat(s) can be chosen at this level."));
        if (bFill > bAvail) plan.Errors.Add(new RuleError("feats", $"Only {bAvail} {ClassName(w, cls)} bonus feat(s) can be chosen at this level."));
        // Example: one general and one bonus slot with two feats that fit either give a total of
        // 2, which is allowed.
        if (gFill + bFill + both > gAvail + bAvail)
            plan.Errors.Add(new RuleError("feats", $"Too many feats: {gAvail + bAvail} can be chosen at this level."));
        else
        {
            // The ambiguous feats take whatever slots the dedicated picks leave.
            int bUsed2 = bFill + System.Math.Min(both, System.Math.Max(0, bAvail - bFill));
            int gUsed2 = gFill + (both - System.Math.Min(both, System.Math.Max(0, bAvail - bFill)));
            // Unfilled slots are reported only while an offered feat remains that is neither held
            // nor chosen, so a level with nothing left to take is not blocked.
            bool generalAvail = plan.GeneralFeatChoices.Any(f => !withChosen.Contains(f));
            bool bonusAvail = plan.BonusFeatChoices.Any(f => !withChosen.Contains(f));
            if (gUsed2 < gAvail && generalAvail)
                plan.Errors.Add(new RuleError("feats-unspent", $"Choose {gAvail - gUsed2} more general feat(s)."));
            if (bUsed2 < bAvail && bonusAvail)
                plan.Errors.Add(new RuleError("feats-unspent", $"Choose {bAvail - bUsed2} more bonus feat(s)."));
        }
    }

    private static void PlanSpells(World w, Creature s, LevelChoice ch, LevelPlan plan, CreatureClass cc, bool player)
    {
        int cls = ch.Class;
        // A class that cannot cast learns nothing, so any spell chosen is an error.
        if (!IsSpellCaster(w, cls)) { RejectSpells(w, ch, plan); return; }
        var pick = new SpellPick { Class = cls };
        if (HasKnownTable(w, cls))
        {
            for (int lvl = 0; lvl < 10; lvl++)
            {
                // A player gains the difference between the two class levels' known counts; others are topped
                // up to the table's total.
                int earn = player
                    ? KnownCount(w, cls, cc.Level, lvl) - KnownCount(w, cls, cc.Level - 1, lvl)
                    : KnownCount(w, cls, cc.Level, lvl) - cc.KnownSpells[lvl].Count;
                if (earn <= 0) continue;
                var options = ClassSpells(w, cls, lvl).Where(sp => !cc.KnownSpells[lvl].Contains(sp)).ToList();
                // Capped by the spells not yet known, so a short spell list cannot demand more
                // picks than exist.
                pick.PerLevel[lvl] = System.Math.Min(earn, options.Count);
                pick.Choices[lvl] = options;
            }
        }
        else if (HasSpellbook(w, cls))
        {
            int school = cc.School;
            // First level: every level-0 spell goes into the book, plus 3 + the casting modifier level-1 picks.
            if (cc.Level == 1)
            {
                // Every unknown level-0 spell outside the opposed school is granted rather than
                // chosen.
                var start = ClassSpells(w, cls, 0, school).Where(sp => !cc.KnownSpells[0].Contains(sp)).ToList();
                if (start.Count > 0) pick.Granted[0] = start;
                int intAbil = WelleDex.Game.Rules.NwRules.AbilityFromLabel(Classes(w).Get(cls, "SpellcastingAbil"));
                int intMod = intAbil >= 0 ? Modifier(AbilityScore(w, s, intAbil, true, true, true, true)) : 0;
                var level1 = ClassSpells(w, cls, 1, school).Where(sp => !cc.KnownSpells[1].Contains(sp)).ToList();
                // Example: a modifier of +2 allows 3 + 2 = 5 level-1 picks, capped by the list
                // length; a modifier of -4 gives max(0, -1) = 0.
                pick.PerLevel[1] = System.Math.Min(System.Math.Max(0, 3 + intMod), level1.Count);
                pick.Choices[1] = level1;
            }
            else
            {
                // Later levels: two spells of any level the class can cast.
                pick.MaxLevel = MaxSpellLevel(w, cls, cc.Level);
                int anyCount = 0;
                for (int lvl = 0; lvl <= pick.MaxLevel; lvl++)
                {
                    var options = ClassSpells(w, cls, lvl, school).Where(sp => !cc.KnownSpells[lvl].Contains(sp)).ToList();
                    if (options.Count == 0) continue;
                    pick.Choices[lvl] = options;
                    anyCount += options.Count;
                }
                // Two picks spread over any castable level, capped by how many unknown spells
                // exist in total.
                pick.AnyLevel = System.Math.Min(2, anyCount);
            }
        }
        else { RejectSpells(w, ch, plan); return; }
        // A caster with nothing to pick or be granted at this level is treated like a non-caster.
        if (pick.PerLevel.Count == 0 && pick.AnyLevel == 0 && pick.Granted.Count == 0)
        { RejectSpells(w, ch, plan); return; }
        plan.Spells.Add(pick);

        int anySelected = 0;
        var seen = new System.Collections.Generic.HashSet<int>();
        foreach (var (lvl, list) in ch.Spells)
        {
            // Only spell levels 0 to 9 exist; other keys are rejected and skipped.
            if (lvl < 0 || lvl > 9) { plan.Errors.Add(new RuleError("spells", $"There are no level {lvl} spells.")); continue; }
            var options = pick.Choices.GetValueOrDefault(lvl) ?? new();
            foreach (int sp in list)
            {
                // The seen set spans all levels, so a spell listed under two levels counts as
                // chosen twice.
                if (!seen.Add(sp)) { plan.Errors.Add(new RuleError("spells", SpellName(w, sp) + " chosen twice.")); continue; }
                if (!options.Contains(sp))
                    plan.Errors.Add(new RuleError("spells", $"{SpellName(w, sp)} can't be learnt as a level {lvl} spell now."));
            }
            // With a spellbook's any-level picks the per-level caps do not apply; picks are summed
            // and checked together further down.
            if (pick.AnyLevel > 0) anySelected += list.Count;
            else if (list.Count > (pick.PerLevel.GetValueOrDefault(lvl))) plan.Errors.Add(new RuleError("spells", $"Too many level {lvl} spells: {pick.PerLevel.GetValueOrDefault(lvl)} can be learnt."));
            // Only spells that were on offer and not already known go onto the copy; rejected ones
            // are left out.
            cc.KnownSpells[lvl].AddRange(list.Where(sp => options.Contains(sp) && !cc.KnownSpells[lvl].Contains(sp)));
        }
        foreach (var (lvl, n) in pick.PerLevel)
        {
            int got = ch.Spells.GetValueOrDefault(lvl)?.Count ?? 0;
            if (got < n) plan.Errors.Add(new RuleError("spells", $"Choose {n - got} more level {lvl} spell(s)."));
        }
        // Any-level picks must match exactly: fewer asks for more, more reports the limit.
        if (pick.AnyLevel > 0 && anySelected != pick.AnyLevel)
            plan.Errors.Add(new RuleError("spells", anySelected < pick.AnyLevel
                ? $"Choose {pick.AnyLevel - anySelected} more spell(s) for your spellbook."
                : $"Only {pick.AnyLevel} new spells can be learnt."));
        // Granted spells are added last, after the choices were checked against the list that
        // excluded them.
        foreach (var (lvl, list) in pick.Granted)
            cc.KnownSpells[lvl].AddRange(list);
    }

    private static void RejectSpells(World w, LevelChoice ch, LevelPlan plan)
    {
        // Empty spell lists are not an error; only an actual spell choice is refused.
        if (ch.Spells.Values.Any(l => l.Count > 0))
            plan.Errors.Add(new RuleError("spells", "No new spells are learnt at this level."));
    }

    /// <summary>A working copy of the character: race, alignment, abilities, classes with their spells, feats,
    /// skills and integer locals.</summary>
    internal static Creature Snapshot(Creature c)
    {
        // RulesInitialised is set on the copy directly; the other members are copied one by one,
        // and members not listed here keep the defaults of a new Creature.
        var copy = new Creature
        {
            Race = c.Race, Subrace = c.Subrace, LawfulChaotic = c.LawfulChaotic, GoodEvil = c.GoodEvil,
            NaturalAC = c.NaturalAC, Experience = c.Experience, RulesInitialised = true,
            StartingPackage = c.StartingPackage, FamiliarType = c.FamiliarType, CompanionType = c.CompanionType,
        };
        Array.Copy(c.Abilities, copy.Abilities, 6);
        foreach (var cc in c.Classes)
        {
            var cls = new CreatureClass { Class = cc.Class, Level = cc.Level, Domain1 = cc.Domain1, Domain2 = cc.Domain2, School = cc.School };
            // New lists are filled for each spell level, so adding spells to the copy leaves the
            // original's lists unchanged.
            for (int lvl = 0; lvl < 10; lvl++) cls.KnownSpells[lvl].AddRange(cc.KnownSpells[lvl]);
            copy.Classes.Add(cls);
        }
        copy.Feats.AddRange(c.Feats);
        copy.Skills = (int[])c.Skills.Clone();
        // Only integer locals are carried over, because VAR prerequisites read integer locals
        // alone.
        foreach (var (name, value) in c.Locals.Ints) copy.Locals.Ints[name] = value;
        return copy;
    }
}
