using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Rules;

/// <summary>
/// The skill bonuses that feats grant, per world: a row for every skill focus and epic skill focus
/// feat found in feat.2da, plus fixed rows for other feats, their amounts read from the ruleset.
/// A row can depend on the area (interior, underground, natural), on day or night, or scale with the
/// levels of given classes. Per-area skill modifiers are kept here too.
/// </summary>
public sealed class SkillFeatTable
{
    public const int AreaInterior = 1;
    public const int AreaUnderground = 2;
    public const int AreaNatural = 4;
    private const int FeatImprovedParry = 18;
    private const int FeatEpicReputation = 586;
    private const int FeatTracklessStep = 201;
    private const int FeatBardicKnowledge = 197;
    private const int ClassBard = 1;
    private const int ClassHarper = 28;

    private readonly Dictionary<int, List<SkillFeat>> _bySkill;
    private readonly Dictionary<(uint Area, int Skill), int> _areaModifiers;

    public int BlindnessPenalty = 4;

    /// <summary>
    /// One table per World, built on first use. The weak table lets it go with its world.
    /// </summary>
    public static SkillFeatTable Of(World w) => Tables.GetValue(w, world => new SkillFeatTable(world));

    /// <summary>The row by which <paramref name="feat"/> raises <paramref name="skill"/>, or null.</summary>
    public SkillFeat? Find(int skill, int feat)
        => ForSkill(skill).FirstOrDefault(f => f.Feat == feat);

    /// <summary>Replace a row (by skill and feat) or add it; returns false when there is no such row
    /// and <paramref name="create"/> is false.</summary>
    public bool Set(SkillFeat f, bool create)
    {
        // ForSkill returns the live list for a skill that has rows and an empty array otherwise,
        // where the cast yields null and i becomes -1.
        int i = (ForSkill(f.Skill) as List<SkillFeat>)?.FindIndex(x => x.Feat == f.Feat) ?? -1;
        // Replaces in place, so a row obtained earlier from Find no longer belongs to the table.
        if (i >= 0) { ((List<SkillFeat>)ForSkill(f.Skill)!)[i] = f; return true; }
        if (!create) return false;
        Add(f);
        return true;
    }

    /// <summary>
    /// Set the bonus of every skill focus row, or of every epic skill focus row, to <paramref name="modifier"/>.
    /// </summary>
    public void SetFocusModifier(int modifier, bool epic)
    {
        foreach (List<SkillFeat> rows in _bySkill.Values)
            foreach (SkillFeat f in rows)
                if (f.FocusFeat == (epic ? 2 : 1)) f.Modifier = modifier;
    }

    /// <summary>A skill's bonus by area: 0 where there is none.</summary>
    public int AreaModifier(uint area, int skill)
        => _areaModifiers.GetValueOrDefault((area, skill));

    /// <summary>
    /// Set the bonus for an area/skill pair; 0 removes it.
    /// </summary>
    public void SetAreaModifier(uint area, int skill, int modifier)
    {
        // Only non-zero modifiers are stored; an absent pair reads as 0.
        if (modifier == 0) _areaModifiers.Remove((area, skill));
        else _areaModifiers[(area, skill)] = modifier;
    }

    /// <summary>Whether a row applies to the creature now: the area flags it requires and forbids,
    /// and whether it holds by day or by night.</summary>
    public static bool Applies(World w, Creature c, SkillFeat f)
    {
        if (f.AreaFlagsRequired != 0 || f.AreaFlagsForbidden != 0)
        {
            // A creature in no area has no flags, so rows that require a flag fail and rows that
            // only forbid flags pass.
            int flags = c.Area is null ? 0
                : (c.Area.IsInterior ? AreaInterior : 0) | (c.Area.IsUnderground ? AreaUnderground : 0)
                    | (c.Area.IsNatural ? AreaNatural : 0);
            // Every required bit must be set and no forbidden bit. Trackless step therefore needs
            // a natural area that is neither interior nor underground.
            if ((flags & f.AreaFlagsRequired) != f.AreaFlagsRequired || (flags & f.AreaFlagsForbidden) != 0) return false;
        }
        if (f.DayOrNight != 0)
        {
            // Night by the world clock, or in an area without a day/night cycle that is marked as
            // night.
            bool night = w.Clock.IsNight || (c.Area?.Are.GetInt("DayNightCycle", 0) == 0 && c.Area?.Are.GetInt("IsNight", 0) != 0);
            if (f.DayOrNight == 1 && night || f.DayOrNight == 2 && !night) return false;   // 1 by day only, 2 by night only
        }
        return true;
    }

    /// <summary>The extra bonus a row's ClassLevelMod gives: the creature's levels in the row's
    /// classes times that factor; 0 for most rows.</summary>
    public static int ClassLevelBonus(Creature c, SkillFeat f)
    {
        if (f.ClassLevelMod == 0) return 0;
        int levels = 0;
        foreach (CreatureClass cls in c.Classes)
            if (f.Classes.Length == 0 || cls.Class < f.Classes.Length && f.Classes[^(cls.Class + 1)] == '1') levels += cls.Level;
        // Floored, e.g. 7 levels at 0.5 give 3.
        return (int)Math.Floor(levels * f.ClassLevelMod);
    }

    private static readonly ConditionalWeakTable<World, SkillFeatTable> Tables = new();

    private SkillFeatTable(World w)
    {
        _bySkill = new();
        _areaModifiers = new();
        TwoDA feat = w.Resources.TwoDA("feat");
        TwoDA master = w.Resources.TwoDA("masterfeats");
        int skillFocus = master.Find("LABEL", "SkillFocus"), epicSkillFocus = master.Find("LABEL", "EpicSkillFocus");
        for (int mf = 0; mf < feat.RowCount; mf++)
        {
            // Only skill focus and epic skill focus feats become rows here. A non-numeric or
            // negative MASTERFEAT is skipped, so a label missing from masterfeats matches nothing.
            if (!int.TryParse(feat.Get(mf, "MASTERFEAT"), out int m) || m < 0 || m != skillFocus && m != epicSkillFocus) continue;
            int skill = feat.GetInt(mf, "REQSKILL", -1);
            // A focus feat without REQSKILL names no skill and adds no row.
            if (skill < 0) continue;
            bool epic = m == epicSkillFocus;
            Add(new SkillFeat
            {
                Skill = skill, Feat = mf, FocusFeat = epic ? 2 : 1,
                Modifier = epic ? FocusBonus("EPIC_SKILL_FOCUS_SKILL_BONUS", 10) : FocusBonus("SKILL_FOCUS_SKILL_BONUS", 3)
            });
        }
        // Bonus amounts come from the ruleset, with these defaults.
        int FocusBonus(string label, int fallback) => Ruleset.Int(w, label, fallback);
        // Rows made by Grant have FocusFeat 0 and no area, time or class condition.
        void Grant(int feat, int skill, string rule, int fallback) => Add(new SkillFeat { Skill = skill, Feat = feat, Modifier = FocusBonus(rule, fallback) });
        // Alertness: listen and spot.
        Grant(0, 6, "ALERTNESS_SKILL_BONUS", 2);
        Grant(0, 17, "ALERTNESS_SKILL_BONUS", 2);
        // Skill affinities.
        Grant(243, 1, "SKILL_AFFINITY_SKILL_BONUS", 2);
        Grant(237, 6, "SKILL_AFFINITY_SKILL_BONUS", 2);
        Grant(234, 7, "SKILL_AFFINITY_SKILL_BONUS", 2);
        Grant(247, 8, "SKILL_AFFINITY_SKILL_BONUS", 2);
        Grant(238, 14, "SKILL_AFFINITY_SKILL_BONUS", 2);
        Grant(239, 17, "SKILL_AFFINITY_SKILL_BONUS", 2);
        // Partial skill focus — a +1 rather than a focus's +3.
        Grant(244, 6, "PARTIAL_SKILL_FOCUS_SKILL_BONUS", 1);
        Grant(245, 14, "PARTIAL_SKILL_FOCUS_SKILL_BONUS", 1);
        Grant(246, 17, "PARTIAL_SKILL_FOCUS_SKILL_BONUS", 1);
        // Background feats: artist, blooded, courteous magocracy, silver palm, stealthy, thug.
        Grant(378, 11, "ARTIST_PERFORM_BONUS", 2);
        Grant(378, 12, "ARTIST_PERSUADE_BONUS", 2);
        Grant(378, 17, "ARTIST_SPOT_BONUS", 2);
        Grant(379, 17, "BLOODED_SPOT_BONUS", 2);
        Grant(381, 7, "COURTEOUS_MAGOCRACY_LORE_BONUS", 2);
        Grant(381, 16, "COURTEOUS_MAGOCRACY_LORE_BONUS", 2);
        Grant(384, 20, "SILVER_PALM_APPRAISE_BONUS", 2);
        Grant(384, 12, "SILVER_PALM_PERSUADE_BONUS", 2);
        Grant(387, 5, "STEALTHY_HIDE_BONUS", 2);
        Grant(387, 8, "STEALTHY_MOVE_SILENTLY_BONUS", 2);
        Grant(402, 12, "THUG_PERSUADE_BONUS", 2);
        // Improved parry.
        Grant(FeatImprovedParry, 10, "IMPROVED_PARRY_MODIFIER", 4);
        // Epic reputation: persuade, taunt, bluff and intimidate.
        foreach (int skill in new[] { 12, 18, 23, 24 })
            Grant(FeatEpicReputation, skill, "EPIC_REPUTATION_SKILL_BONUS", 4);
        // Stonecunning: search, underground only.
        Add(new SkillFeat { Skill = 14, Feat = 227, Modifier = FocusBonus("STONECUNNING_SEARCH_SKILL_BONUS", 2), AreaFlagsRequired = AreaUnderground });
        // Trackless step: hide and move silently in natural areas outdoors above ground.
        foreach (int skill in new[] { 5, 8 })
            Add(new SkillFeat { Skill = skill, Feat = FeatTracklessStep, Modifier = FocusBonus("TRACKLESS_STEP_SKILL_BONUS", 4), AreaFlagsRequired = AreaNatural, AreaFlagsForbidden = AreaInterior | AreaUnderground });
        // Bardic knowledge: lore, by bard and harper levels.
        Add(new SkillFeat { Skill = 7, Feat = FeatBardicKnowledge, Classes = ClassBits(ClassBard, ClassHarper), ClassLevelMod = 1 });
    }

    /// <summary>A class mask as a string of '0'/'1', the lowest class id rightmost.</summary>
    public static string ClassBits(params int[] classes)
    {
        // Needs at least one class; Max throws on an empty array.
        int n = classes.Max() + 1;
        char[] list = Enumerable.Repeat('0', n).ToArray();
        // E.g. ClassBits(1, 28) is 29 characters with '1' at index 27 (class 1) and index 0 (class
        // 28).
        foreach (int c in classes) list[n - 1 - c] = '1';
        return new(list);
    }

    private void Add(SkillFeat f)
    {
        // A skill's list is created with its first row.
        if (!_bySkill.TryGetValue(f.Skill, out List<SkillFeat>? list)) _bySkill[f.Skill] = list = new();
        list.Add(f);
    }

    /// <summary>
    /// Returns the live list, which Set casts back to modify.
    /// </summary>
    public IReadOnlyList<SkillFeat> ForSkill(int skill) => _bySkill.TryGetValue(skill, out List<SkillFeat>? l) ? l : Array.Empty<SkillFeat>();

    private static class Skill
    {
        public const int Concentration = 1;
        public const int Heal = 4;
        public const int Hide = 5;
        public const int Listen = 6;
        public const int Lore = 7;
        public const int MoveSilently = 8;
        public const int Parry = 10;
        public const int Perform = 11;
        public const int Persuade = 12;
        public const int Search = 14;
        public const int Spellcraft = 16;
        public const int Spot = 17;
        public const int Taunt = 18;
        public const int Appraise = 20;
        public const int Bluff = 23;
        public const int Intimidate = 24;
    }
}
