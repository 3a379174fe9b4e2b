using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

public static partial class CreatureRules
{
    /// <summary>The ranks the creature put in a skill; 0 for a skill it has none in.</summary>
    public static int SkillRankBase(Creature c, int skill) => skill >= 0 && skill < c.Skills.Length ? c.Skills[skill] : 0;

    /// <summary>Whether the creature can use a skill: one of skills.2da it has ranks in, or one usable untrained.</summary>
    public static bool HasSkill(World w, Creature c, int skill)
    {
        var skills = w.Resources.TwoDA("skills");
        if (skill < 0 || skill >= skills.RowCount || skills.Get(skill, "Label").Length == 0) return false;
        return SkillRankBase(c, skill) > 0 || skills.GetInt(skill, "Untrained", 0) == 1;
    }

    /// <summary>
    /// A skill's total: the ranks (alone with <paramref name="baseOnly"/>), the key ability's
    /// modifier, the bonuses of the feats the skill feat table lists, the area's modifier, the
    /// armour check penalty where the skill takes it, blindness for Search and Spot, and the
    /// skill effects and worn skill properties within the world's limit.
    /// </summary>
    public static int SkillRank(World w, Creature c, int skill, bool baseOnly = false)
    {
        int ranks = SkillRankBase(c, skill);
        if (baseOnly) return ranks;
        EnsureInit(w, c);
        var skills = w.Resources.TwoDA("skills");
        int keyAbility = NwRules.AbilityFromLabel(skills.Get(skill, "KeyAbility"));
        int total = ranks;

        var table = SkillFeatTable.Of(w);
        bool bypassArmour = false;
        int abilityMask = 0;
        foreach (var f in table.ForSkill(skill))
        {
            if (!OwnsFeat(w, c, f.Feat) || !SkillFeatTable.Applies(w, c, f)) continue;
            total += f.Modifier + SkillFeatTable.ClassLevelBonus(c, f);
            bypassArmour |= f.BypassArmorCheckPenalty;
            abilityMask |= f.KeyAbilityMask;
        }
        // A key ability mask lets the best of the abilities it names stand for the key ability.
        if (abilityMask != 0)
        {
            int best = int.MinValue;
            for (int a = 0; a < 6; a++)
                if ((abilityMask & 1 << a) != 0) best = Math.Max(best, AbilityModifier(w, c, a));
            total += best;
        }
        else if (keyAbility >= 0) total += AbilityModifier(w, c, keyAbility);

        if (c.Area != null) total += table.AreaModifier(c.Area.Id, skill);
        if (!bypassArmour && skills.GetInt(skill, "ArmorCheckPenalty", 0) != 0) total -= ArmourCheckPenalty(w, c);
        if (skill is Skills.SkillIds.Search or Skills.SkillIds.Spot && EffectQueries.Has(c, NwRules.EffectBlindness)) total -= table.BlindnessPenalty;
        total += CombatRules(w).TotalEffectBonus(c, 5, null, false, false, 0, 0, skill, 0, false);
        return total;
    }

    /// <summary>A skill check: a d20 and the skill's total against the DC. <paramref name="dice"/> gives 0 to n-1 for n sides.</summary>
    public static bool SkillCheck(World w, Creature c, int skill, int dc, Func<int, int>? dice = null)
        => (dice ?? Random.Shared.Next)(20) + 1 + SkillRank(w, c, skill) >= dc;

    // ---- talents -------------------------------------------------------------------------------

    /// <summary>Whether the creature can use a talent now: a spell it can cast, a feat with a use left, a skill it has.</summary>
    public static bool HasTalent(World w, Creature c, Talent t) => t.Valid && t.Type switch
    {
        NwRules.TalentSpell => SpellCount(w, c, t.Id) > 0,
        NwRules.TalentFeat => HasFeat(w, c, t.Id),
        NwRules.TalentSkill => HasSkill(w, c, t.Id),
        _ => false,
    };

    /// <summary>A talent of a category picked at random among those the creature can use now; an invalid talent when there is none.</summary>
    public static Talent RandomTalent(World w, Creature c, int category, Func<int, int>? dice)
    {
        var all = Talents(w, c, category).ToList();
        return all.Count == 0 ? new Talent { Type = -1 } : all[(dice ?? Random.Shared.Next)(all.Count)].Talent;
    }

    /// <summary>
    /// The strongest talent of a category the creature can use now whose rating (a spell's innate
    /// level, a feat's or skill's CRValue) is at most <paramref name="maxRating"/>; among equals one
    /// at random. An invalid talent when there is none.
    /// </summary>
    public static Talent BestTalent(World w, Creature c, int category, int maxRating, Func<int, int>? dice)
    {
        var fit = Talents(w, c, category).Where(t => t.Rating <= maxRating).ToList();
        if (fit.Count == 0) return new Talent { Type = -1 };
        float top = fit.Max(t => t.Rating);
        var best = fit.Where(t => t.Rating == top).ToList();
        return best[(dice ?? Random.Shared.Next)(best.Count)].Talent;
    }

    /// <summary>The talents of a category the creature can use now, with their rating.</summary>
    private static IEnumerable<(Talent Talent, float Rating)> Talents(World w, Creature c, int category)
    {
        var res = w.Resources;
        var spells = res.TwoDA("spells");
        var seen = new HashSet<int>();
        foreach (var k in c.Classes)
            foreach (int spell in k.KnownSpells.SelectMany(l => l).Concat(k.Memorized.SelectMany(l => l).Select(m => m.Item1)))
                if (spell >= 0 && seen.Add(spell) && InCategory(spells, spell, "Category") && SpellCount(w, c, spell) > 0)
                    yield return (new Talent { Type = NwRules.TalentSpell, Id = spell, Category = category }, spells.GetInt(spell, "Innate", 0));
        foreach (var a in c.SpellAbilities)
            if (a.Ready && seen.Add(a.Spell) && InCategory(spells, a.Spell, "Category"))
                yield return (new Talent { Type = NwRules.TalentSpell, Id = a.Spell, Category = category }, spells.GetInt(a.Spell, "Innate", 0));
        var feats = res.TwoDA("feat");
        foreach (int feat in AllFeats(w, c))
            if (InCategory(feats, feat, "CATEGORY") && HasFeat(w, c, feat))
                yield return (new Talent { Type = NwRules.TalentFeat, Id = feat, Category = category }, feats.GetFloat(feat, "CRValue", 0));
        var skills = res.TwoDA("skills");
        for (int skill = 0; skill < skills.RowCount; skill++)
            if (InCategory(skills, skill, "Category") && HasSkill(w, c, skill))
                yield return (new Talent { Type = NwRules.TalentSkill, Id = skill, Category = category }, skills.GetFloat(skill, "CRValue", 0));

        bool InCategory(Aurora.Formats.TwoDA t, int row, string column) => !t.IsEmpty(row, column) && t.GetInt(row, column, -1) == category;
    }
}
