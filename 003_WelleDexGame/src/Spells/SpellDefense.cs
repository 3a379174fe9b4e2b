using System;
using System.Linq;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Spells;

/// <summary>
/// Spell resistance, absorption and immunity, per NWN's rules, and
/// reflex-adjusted damage.
///
/// SR: d20 + casterLevel + spellPenetration ≥ SR.
/// </summary>
public static class SpellDefense
{
    public const int NotResisted = 0;
    public const int ResistedBySR = 1;
    public const int ResistedByImmunity = 2;
    public const int ResistedByAbsorption = 3;

    // Effect subtypes.
    private const int EffectSpellLevelAbsorption = 68;
    private const int EffectSpellImmunity = 73;

    // Item property constants.
    private const int IpImmunitySpecificSpell = 53;
    private const int IpImmunitySpellSchool = 54;
    private const int IpImmunitySpellsByLevel = 78;

    // constants.h feats.
    private const int FeatEvasion = 206;
    private const int FeatImprovedEvasion = 212;
    private const int FeatSpellPenetration = 36;
    private const int FeatGreaterSpellPenetration = 401;
    private const int FeatEpicSpellPenetration = 618;

    // Saving throw type and results.
    private const int SaveReflex = 2;
    private const int SaveSucceeded = 1;
    private const int SaveImmune = 2;

    private const uint AttemptsToResist = 8342;
    private const uint SpellResisted = 8343;
    private const uint MagicImmunity = 8344;
    private const uint SpellAbsorbed = 8345;
    private const uint ImmuneTo = 52971;

    /// <summary>
    /// The recorded level is used first, then the level for the cast's class (255 means unset),
    /// then the innate level. A negative spell id gives 0.
    /// </summary>
    public static int LevelOf(World w, SpellCastInfo info, int spell)
    {
        if (info != null && info.SpellId == spell && info.SpellLevel >= 0)
            return info.SpellLevel;
        // A cast recorded without a spell level: look it up for the caster's
        // class, before falling back to the innate level.
        if (info != null && info.SpellId == spell && info.ClassType != 255)
        {
            int lvl = CreatureRules.SpellLevelForClass(w, info.ClassType, spell);
            if (lvl >= 0) return lvl;
        }
        return spell >= 0 ? SpellTable.Innate(w, spell) : 0;
    }

    public static SpellCastInfo InfoFor(GameObject self, GameObject caster)
    {
        if (self is AreaOfEffect aoe && aoe.Creator == caster.Id)
            return aoe.LastSpell ?? FromAoe(aoe);
        if (caster is AreaOfEffect casterAoe)
            return casterAoe.LastSpell ?? FromAoe(casterAoe);
        return caster.LastSpell;
    }

    private static SpellCastInfo FromAoe(AreaOfEffect aoe) => new()
    {
        SpellId = aoe.SpellId,
        CasterLevel = aoe.CasterLevel,
    };

    /// <param name="caster">The creature the spell was cast BY (or a damage
    /// source standing in for it).</param>
    public static int Resist(World w, GameObject caster, GameObject target, SpellCastInfo info)
    {
        // A cast with no info is never resisted.
        if (info == null) return NotResisted;

        int spell = info.SpellId;
        int school = spell >= 0 ? SpellTable.School(w, spell) : 0;
        int level = LevelOf(w, info, spell);

        // Order matters: only the first defence that applies acts. Immunity is checked first, then
        // unlimited absorption (reported as immunity), then limited absorption (which spends its
        // pool), then SR. A pool is never spent on a spell the target is immune to.
        if (spell >= 0 && Immune(w, target, caster, spell, school, level, feedback: true))
            return ResistedByImmunity;
        if (spell >= 0 && Absorb(w, target, caster, spell, school, level, limited: false, removeLevels: false, feedback: true))
            return ResistedByImmunity;
        if (spell >= 0 && Absorb(w, target, caster, spell, school, level, limited: true, removeLevels: true, feedback: true))
            return ResistedByAbsorption;
        // Passing -1 uses the target's own SR. A negative spell id skips straight to this roll.
        if (ResistanceRoll(w, target, caster, info.CasterLevel, -1, feedback: true))
            return ResistedBySR;
        return NotResisted;
    }

    // ------------------------------------------------------------- immunity

    /// <summary>
    /// GetIsImmune: an active Immunity Spell effect, or, on a creature, an
    /// equipped property granting it ("spell X immunity", "spell school Y
    /// immunity", "spells of level n immunity").
    /// </summary>
    /// <param name="feedback">Send the immunity lines to the PCs involved.</param>
    public static bool Immune(World w, GameObject target, GameObject caster, int spell, int school, int level, bool feedback)
    {
        // An immunity effect whose Ints[0] is -1 covers every spell.
        bool immune = target.Effects.Any(e => e.Type == EffectSpellImmunity
            && (e.Ints[0] == spell || e.Ints[0] == -1));

        if (!immune && target is Creature c1)
        {
            foreach (var (_, slot, p) in CreatureRules.EquippedProperties(c1))
            {
                // The -2 default keeps a row without SpellIndex from matching a spell.
                if (p.Type == IpImmunitySpecificSpell && w.Resources.TwoDA("iprp_spellcost")
                        .GetInt(p.CostTableValue, "SpellIndex", -2) == spell)
                    immune = true;
                else if (p.Type == IpImmunitySpellSchool
                         && SpellTable.SchoolOfLetter(w.Resources.TwoDA("iprp_spellshl").Get((int)p.SubType, "Letter")) == school
                         && school != 0) // school 0 matches nothing
                    immune = true;
                else if (p.Type == IpImmunitySpellsByLevel && p.CostTableValue > 0 && level <= p.CostTableValue)
                    immune = true;

                if (immune)
                    break;
            }
        }

        if (immune && feedback)
        {
            var spellName = w.Resources.TlkString((uint)SpellTable.Table(w).GetInt(spell, "Name", 0));
            Feedback(w, target, caster, Tlk(w, ImmuneTo, Name(w, target), spellName));
            Feedback(w, target, caster, Tlk(w, AttemptsToResist, Name(w, target),
                w.Resources.TlkString(MagicImmunity)));
        }

        return immune;
    }

    /// <summary>
    /// SPELL_LEVEL_ABSORPTION: up to maxSpellLevel is soaked up (and, when
    /// limited, consumed). Returns true when the effect absorbed the spell.
    /// </summary>
    /// <param name="limited">
    /// Look at absorption effects with a pool of spell levels left instead of
    /// unlimited ones.
    /// </param>
    public static bool Absorb(World w, GameObject target, GameObject caster, int spell, int school, int level, bool limited, bool removeLevels, bool feedback)
    {
        // The list is copied because an exhausted effect is removed inside the loop.
        foreach (var effect in target.Effects.Where(e => e.Type == EffectSpellLevelAbsorption).ToList())
        {
            // Ints[0] below zero means up to level 9. Ints[1] > 0 is a remaining pool. Ints[2] of
            // 0 means any school.
            int maxLevel = effect.Ints[0] < 0 ? 9 : effect.Ints[0];
            bool effectLimited = effect.Ints[1] > 0;

            if (effectLimited != limited || level > maxLevel)
                continue;
            if (effect.Ints[2] != 0 && effect.Ints[2] != school)
                continue;

            if (limited && removeLevels)
            {
                // The pool drops by the spell level, so a pool of 5 with a level 3 spell leaves 2.
                // A pool at or below zero is removed.
                effect.Ints[1] -= level;
                if (effect.Ints[1] <= 0)
                    w.System<EffectSystem>().Remove(target, effect);
            }

            if (feedback)
                Feedback(w, target, caster, Tlk(w, AttemptsToResist, Name(w, target),
                    w.Resources.TlkString(limited ? SpellAbsorbed : MagicImmunity)));
            return true;
        }

        return false;
    }

    // --------------------------------------------------------- spell resistance

    /// <summary>Spell penetration from the caster's feats.</summary>
    public static int Penetration(World w, Creature c)
    {
        // These feats do not stack; only the highest counts.
        if (CreatureRules.HasFeat(w, c, FeatEpicSpellPenetration))
            return Ruleset.Int(w, "FEAT_EPIC_SPELL_PENETRATION_LEVEL_BONUS", 6);
        if (CreatureRules.HasFeat(w, c, FeatGreaterSpellPenetration))
            return Ruleset.Int(w, "FEAT_GREATER_SPELL_PENETRATION_LEVEL_BONUS", 4);
        if (CreatureRules.HasFeat(w, c, FeatSpellPenetration))
            return Ruleset.Int(w, "FEAT_SPELL_PENETRATION_LEVEL_BONUS", 2);
        return 0;
    }

    /// <summary>
    /// ResistSpell(): true when d20 + casterLevel + penetration falls short of
    /// the target's SR.
    /// </summary>
    /// <param name="random">Fixed in tests.</param>
    public static bool ResistanceRoll(World w, GameObject target, GameObject caster, int casterLevel, int spellResistance, bool feedback, Func<int, int> random = null)
    {
        int resistance = spellResistance < 0
            ? target is Creature c ? CreatureRules.SpellResistance(w, c) : 0
            : spellResistance;

        if (resistance <= 0)
            return false; // nothing to resist

        // For an area of effect, its creator supplies the penetration feats and receives the
        // feedback.
        var attacker = caster is AreaOfEffect aoe ? w.Get(aoe.Creator) : caster;
        int total = casterLevel + (attacker is Creature ac ? Penetration(w, ac) : 0);
        // `random(20)` must return 0 to 19, so the roll is 1 to 20. For example, caster level 10,
        // penetration 2 and a roll of 7 give 19, which is below SR 20, so the spell is resisted.
        int roll = (random ?? Random.Shared.Next)(20) + 1;
        bool resisted = roll + total < resistance;

        if (feedback && resisted)
            Feedback(w, target, attacker, Tlk(w, AttemptsToResist, Name(w, target), w.Resources.TlkString(SpellResisted)));

        return resisted;
    }

    // --------------------------------------------------------- damage reduction

    /// <summary>
    /// ApplyReflexAdjustedDamage: a Reflex save for half, Evasion/Improved
    /// Evasion for none on a success (Improved Evasion also halves a failure).
    /// </summary>
    public static int ReflexAdjustedDamage(World w, int damage, GameObject target, int dc, int saveType, GameObject versus)
    {
        // An immune save takes no damage. Integer halving rounds down: 7 becomes 3.
        int save = CreatureRules.RollSave(w, target, SaveReflex, dc, saveType, versus);
        if (save == SaveImmune)
            return 0;

        bool success = save == SaveSucceeded;
        if (target is Creature c)
        {
            // Improved Evasion is checked first because it also halves a failed save.
            if (CreatureRules.HasFeat(w, c, FeatImprovedEvasion)) return success ? 0 : damage / 2;
            if (CreatureRules.HasFeat(w, c, FeatEvasion)) return success ? 0 : damage;
        }
        return success ? damage / 2 : damage;
    }

    // ------------------------------------------------------------- misc

    private static string Name(World w, GameObject o) => o.Name.Resolve(w.Resources.Talk);

    /// <summary>A TLK string with its &lt;CUSTOM0&gt;/&lt;CUSTOM1&gt; tokens filled in.</summary>
    private static string Tlk(World w, uint strref, string custom0, string custom1)
        => w.Resources.TlkString(strref).Replace("<CUSTOM0>", custom0).Replace("<CUSTOM1>", custom1);

    /// <summary>Sent to each PC involved.</summary>
    public static void Feedback(World w, GameObject target, GameObject other, string text)
    {
        // With no output nothing is sent. The second check skips a PC who is both parties, so they
        // do not get the line twice.
        if (w.Output == null) return;
        if (target is Creature pc && pc.IsPC)
            w.Output.SendFeedback(pc, text, FeedbackKind.SpellResistance);
        // Same check for the OTHER party: the line goes to both.
        if (other is Creature pc2 && pc2.IsPC && pc2 != target)
            w.Output.SendFeedback(pc2, text, FeedbackKind.SpellResistance);
    }
}
