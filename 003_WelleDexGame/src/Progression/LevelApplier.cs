/*
 * Applies one level's choices to a creature and keeps its saved template in step with it. Apply
 * grows or creates the class entry, then adds the ability increase, skills, feats, spells,
 * associates and hit points to the in-memory creature. It writes the matching fields into the
 * template and appends a per-level history row, but only when the history length matches the
 * previous level. HitPointsForLevel supplies the maximum or rolled hit points unless the caller
 * passes a fixed value. DefaultAssociate picks the package associate, and SetShort and SetWord
 * write integers at the width a field already has.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Progression;

/// <summary>
/// Writes a <see cref="LevelChoice"/> onto an existing creature: class level, ability,
/// skills, feats, spells, hit points, and the companions/domain/school picks.
/// </summary>
public static class LevelApplier
{
    /// <summary>
    /// Hit points for gaining a level: the full class die up to <c>MIN_LEVEL_FOR_MAX_HP</c>
    /// (or always, when <paramref name="alwaysMax"/> is set), otherwise rolled between half
    /// the die (at least 1) and the full die.
    /// </summary>
    public static int HitPointsForLevel(World w, int newCharacterLevel, int die, bool alwaysMax, Random rng)
    {
        // Levels up to the ruleset value (3 when unset) take the full die, so die 8 at character
        // level 2 returns 8.
        if (alwaysMax || newCharacterLevel <= Ruleset.Int(w, "MIN_LEVEL_FOR_MAX_HP", 3)) return die;
        // Beyond that, die 8 gives low 4 and rng.Next(5) adds 0 to 4, for a result of 4 to 8. A
        // die of 1 gives low 1 and Next(1) adds 0.
        int low = Math.Max(1, die / 2);
        return low + rng.Next(die - low + 1);
    }

    /// <summary>Apply a level block. Returns the hit points gained.</summary>
    public static int Apply(World w, Creature c, LevelChoice ch, LevelPlan plan,
        int? hitDie = null)
    {
        CreatureRules.EnsureInit(w, c);
        // A creature built some other way may lack the history stat rows; backfill them so
        // the new row below is index-aligned.
        CreatureRules.LevelHistory(w, c);
        ProgressionSystem ps = w.System<ProgressionSystem>();
        int cls = ch.Class;
        // A class the creature lacks gets a new entry, which the increment below then raises.
        var cc = c.Classes.FirstOrDefault(x => x.Class == cls);
        if (cc == null) c.Classes.Add(cc = new CreatureClass { Class = cls });
        cc.Level++;
        // Domains and the school are taken only on the first level in this class, so later choices
        // for them are ignored.
        if (cc.Level == 1 && plan.PickDomains)
        {
            cc.Domain1 = ch.Domain1;
            cc.Domain2 = ch.Domain2;
        }
        if (cc.Level == 1 && plan.PickSchool) cc.School = ch.School;

        // This is read after the increment, so it is the character level being gained. It drives
        // the hit point rule, the history-length check and the epic flag.
        int newLevel = c.TotalLevel;
        // The ability index must be 0 to 5. A value of -1 or anything else skips the increase,
        // even when the plan allows one.
        bool abilityUp = plan.AbilityIncrease && ch.Ability is >= 0 and <= 5;
        if (abilityUp) c.Abilities[ch.Ability]++;
        ProgressionRules.ApplyStatGain(w, c, cls, cc.Level);

        int skillCount = w.Resources.TwoDA("skills").RowCount;
        // The skill array is grown to the skills table's row count. Ranks for rows outside the
        // array are dropped, as are zero or negative ranks.
        if (c.Skills.Length < skillCount) Array.Resize(ref c.Skills, skillCount);
        foreach (var (sk, rank) in ch.Skills)
            if (sk >= 0 && sk < c.Skills.Length && rank > 0) c.Skills[sk] += rank;

        // Granted feat first (it has the priority `now` position in the list), then chosen.
        var featsNow = new List<int>();
        // Granted and chosen feats are merged without repeats and without feats the creature
        // already holds. For example, granted [5] and chosen [5, 9], with 9 already owned, add
        // only 5.
        foreach (int f in plan.GrantedFeats.Concat(ch.Feats))
            if (!featsNow.Contains(f) && !c.Feats.Contains(f)) featsNow.Add(f);

        // Unlike featsNow, the history row lists the chosen feats and all plan feats even when
        // they were already owned.
        var allGrantedFeats = ch.Feats.Concat(plan.AllGrantedFeats).Distinct().ToList();
        c.Feats.AddRange(featsNow);
        var learnt = new Dictionary<int, List<int>>();
        // Adds each spell not yet known at that level to this class's known list, and records it
        // in learnt for the history row.
        void Learn(int lvl, IEnumerable<int> spells)
        {
            foreach (int s in spells)
            {
                if (cc.KnownSpells[lvl].Contains(s)) continue;
                cc.KnownSpells[lvl].Add(s);
                (learnt.TryGetValue(lvl, out var l) ? l : learnt[lvl] = new List<int>()).Add(s);
            }
        }
        foreach (SpellPick pick in plan.Spells.Where(p => p.Class == cls))
        {
            foreach (var (lvl, spells) in pick.Granted) Learn(lvl, spells);
            // A chosen spell counts only when this pick offers it at that level. A spell listed by
            // two picks is still learnt once, because Learn skips known spells.
            foreach (var (lvl, spells) in ch.Spells)
                Learn(lvl, spells.Where(sp => pick.Choices.GetValueOrDefault(lvl)?.Contains(sp) == true));
        }

        GffStruct gff = c.Template;
        // Each flag is true only when its feat row was already on the creature before this level,
        // not added by featsNow.
        bool monsterFeat = c.Feats.Contains(303) &&
                           !featsNow.Contains(303);
        bool familiarFeat = c.Feats.Contains(199) &&
                            !featsNow.Contains(199);
        if (plan.PickFamiliar)
        {
            // An explicit familiar choice wins. Otherwise, a creature that already held feat 303
            // keeps its current type, and any other creature falls back to the package default.
            c.FamiliarType = ch.Familiar >= 0
                ? ch.Familiar
                : (monsterFeat ? c.FamiliarType : DefaultAssociate(w, c, ch, cls));
            // An empty name keeps the existing one.
            if (ch.FamiliarName.Length > 0) c.FamiliarName = ch.FamiliarName;
            gff.SetInt("FamiliarType", c.FamiliarType);
            gff.SetString("FamiliarName", c.FamiliarName);
        }
        if (plan.PickCompanion)
        {
            // The companion follows the same order as the familiar: explicit choice first, then
            // the current type when feat 199 was already held, then the package default.
            c.CompanionType = ch.Companion >= 0
                ? ch.Companion
                : (familiarFeat ? c.CompanionType : DefaultAssociate(w, c, ch, cls));
            if (ch.CompanionName.Length > 0) c.CompanionName = ch.CompanionName;
            gff.SetInt("CompanionType", c.CompanionType);
            gff.SetString("CompanionName", c.CompanionName);
        }

        // A caller-supplied hitDie is used directly as the gain, bypassing both the maximum rule
        // and the roll.
        int hp = hitDie ?? HitPointsForLevel(w, newLevel, ProgressionRules.HitDie(w, cls),
            ps.AlwaysMaxHitPoints, ps.Random);
        c.BaseHitPoints += hp;
        SetShort(gff, "HitPoints", c.BaseHitPoints);
        // A negative remaining skill point count is stored as 0.
        SetWord(gff, "SkillPoints", Math.Max(0, plan.SkillPointsLeft));

        var lvlStats = gff.GetList("LvlStatList");
        // When the template has no list yet, the list returned above is attached so the row added
        // below is saved.
        if (!gff.Has("LvlStatList")) gff.SetList("LvlStatList", lvlStats);
        // A row is appended only when the history holds exactly one row per earlier level. Gaining
        // level 4 needs 3 existing rows; otherwise no row is written.
        if (lvlStats.Count == newLevel - 1)
        {
            var stat = new GffStruct(0u);
            if (abilityUp) stat.SetByte("LvlStatAbility", ch.Ability);
            stat.SetByte("LvlStatHitDie", hp);
            stat.SetByte("LvlStatClass", cls);
            // Character levels above 20 are flagged as epic.
            stat.SetByte("EpicLevel", newLevel > 20 ? 1 : 0);
            foreach (var (lvl, spells) in learnt.OrderBy(k => k.Key))
                stat.SetList($"KnownList{lvl}",
                    spells.Select(sp => new GffStruct(0u).SetWord("Spell", sp)).ToList());
            stat.SetWord("SkillPoints", Math.Max(0, plan.SkillPointsLeft));
            // There is one entry per skill table row, holding the ranks this choice adds. Skills
            // not chosen get 0, and negative values are clamped to 0.
            stat.SetList("SkillList",
                Enumerable.Range(0, skillCount)
                    .Select(sk => new GffStruct(0u).SetByte(
                        "Rank", Math.Max(0, ch.Skills.GetValueOrDefault(sk)))).ToList());
            stat.SetList("FeatList",
                allGrantedFeats.Select(f => new GffStruct(0u).SetWord("Feat", f)).ToList());
            lvlStats.Add(stat);
        }

        CreatureRules.SyncHitPoints(w, c);
        w.MarkChanged(c);
        return hp;
    }

    /// <summary>Default familiar/companion for a fresh pick: the class package's associate.</summary>
    private static int DefaultAssociate(World w, Creature c, LevelChoice ch, int cls)
    {
        TwoDA pkg = w.Resources.TwoDA("packages");
        // The chosen package is used first, then the starting package unless it is 255. A value of
        // -1 means no package.
        int p = ch.Package >= 0 ? ch.Package
            : c.StartingPackage != 255 ? c.StartingPackage : -1;
        // The package's associate counts only when the package belongs to the levelling class and
        // names a non-negative associate. Anything else yields 0.
        return p >= 0 && pkg.GetInt(p, "ClassID", -1) == cls
            && pkg.GetInt(p, "Associate", -1) is var a && a >= 0 ? a : 0;
    }

    /// <summary>Set a GFF short whatever its stored width.</summary>
    private static void SetShort(GffStruct s, string label, int v)
    {
        GffField? f = s.Field(label);
        // An existing word, dword or int field keeps its type and gets the value cast to it. A
        // missing field, or one of another type, is written as a short.
        if (f?.Type is GffType.Word or GffType.DWord or GffType.Int)
            f.Value = f.Type switch
            {
                GffType.Word => (object)(ushort)v,
                GffType.DWord => (object)(uint)v,
                _ => (object)v,
            };
        else s.SetShort(label, v);
    }

    /// <summary>Set a small integer ("word") field whatever its stored width.</summary>
    private static void SetWord(GffStruct s, string label, int v)
    {
        GffField? f = s.Field(label);
        // Byte fields are capped at 255 before the cast, while short and int fields keep their
        // width. A missing field, or one of another type, is written as a word.
        if (f?.Type is GffType.Byte or GffType.Short or GffType.Int)
            f.Value = f.Type switch
            {
                GffType.Short => (object)(short)v,
                GffType.Byte => (object)(byte)Math.Min(255, v),
                _ => (object)v,
            };
        else s.SetWord(label, v);
    }
}
