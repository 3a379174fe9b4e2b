/*
 * Serves script calls that read and change the vital statistics of creatures, doors and
 * placeables, along with module-wide experience and bonus-limit settings. Each NwFunc-tagged
 * method reads its arguments by position from the Call through c.Obj and c.I, and returns an
 * object result, or null for setters. Almost all rule work is passed to CreatureRules against
 * c.World. The helpers Cr, Roll and Limit are shared by several entries. A missing or wrong-kind
 * object yields a fixed fallback value such as 0 or -1 instead of an error.
 */
using WelleDex.Content;

using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// The creature statistic UDFs from <c>nwscript.nss</c>: vital
/// statistics, ability scores, combat statistics, saving throws,
/// alignment, class/race/size, challenge rating, and the module's XP
/// bookkeeping.
/// </summary>
internal static class CreatureStatFunctions
{
    /// <summary>
    /// Fetches argument i typed as a Creature; every caller treats a null result as no creature and
    /// returns its own fallback value.
    /// </summary>
    private static Creature? Cr(Call c, int i) => c.Obj<Creature>(i);

    /// <summary>
    /// For creatures the result adds temporary hit points to the current value, so 12 current plus
    /// 5 temporary reports 15. Sounds always report 1, and anything else, including no object,
    /// reports 0.
    /// </summary>
    [NwFunc("GetCurrentHitPoints")]
    private static object CurrentHP(Call c) => c.Obj(0) switch
    {
        Creature cr => CreatureRules.CurrentHitPoints(c.World, cr)
            + CreatureRules.TemporaryHitPoints(cr),
        Door d => d.CurrentHitPoints,
        Placeable p => p.CurrentHitPoints,
        Sound => 1,
        _ => 0,
    };

    [NwFunc("GetMaxHitPoints")]
    private static object MaxHP(Call c)
    {
        switch (c.Obj(0))
        {
            case Creature cr:
                // A just-cast hit point bonus applies on the caster's
                // next processing tick; don't settle here or the
                // applied bonus would land beside the pending one.
                if (!c.World.System<WelleDex.Game.Rules.EffectSystem>().HitPointsPending(cr))
                    CreatureRules.SyncHitPoints(c.World, cr);
                // Returns the stored maximum, which the sync above has refreshed unless a bonus
                // was still pending.
                return cr.MaxHitPoints;
            case Door d: return d.HitPoints;
            case Placeable p: return p.HitPoints;
            case Sound: return 1;
            default: return 0;
        }
    }

    [NwFunc("SetCurrentHitPoints")]
    private static object? SetCurrentHP(Call c)
    {
        int hp = c.I(1);
        // Initialization runs before the switch so the IsDead and CurrentHitPoints guards below
        // test settled values rather than unset ones.
        if (c.Obj(0) is Creature seed) CreatureRules.EnsureInit(c.World, seed);
        switch (c.Obj(0))
        {
            // With a maximum of 40, a request of 500 stores 40 and a request of -5 stores 1.
            case Creature cr when !cr.IsDead && cr.CurrentHitPoints > 0:
                // Clamp into the consistent live range: 1..HPMax while
                // alive rather than -10..Max.
                cr.CurrentHitPoints = Math.Clamp(hp, 1, CreatureRules.MaxHitPoints(c.World, cr));
                c.World.MarkChanged(cr);
                break;
            // This case is reached only by a creature that is not dead but has zero or fewer hit
            // points. A PC asking for 5 gets 0 and one asking for -20 gets -9. A non-PC keeps its
            // value but is still marked changed.
            case Creature cr when !cr.IsDead:
                // Dying PCs keep a negative bleed-out value.
                if (cr.IsPC) cr.CurrentHitPoints = Math.Clamp(hp, -9, 0);
                c.World.MarkChanged(cr);
                break;
            // Doors and placeables at zero or below, and dead creatures, are left untouched.
            // Math.Max keeps the upper bound at least 1, so Clamp never receives a maximum below
            // its minimum of 1.
            case Door d when d.CurrentHitPoints > 0:
                d.CurrentHitPoints = Math.Clamp(hp, 1, Math.Max(1, d.HitPoints));
                break;
            case Placeable pl when pl.CurrentHitPoints > 0:
                pl.CurrentHitPoints = Math.Clamp(hp, 1, Math.Max(1, pl.HitPoints));
                break;
        }
        return null;
    }

    [NwFunc("GetIsDead")]
    private static object IsDead(Call c)
    {
        // No object counts as dead. A creature is dead if flagged or at zero hit points or fewer.
        // Placeables and every other kind always report 0.
        return c.Obj(0) switch
        {
            null => 1,
            Door d => d.CurrentHitPoints <= 0 ? 1 : 0,
            Creature cr => cr.IsDead || cr.CurrentHitPoints <= 0 ? 1 : 0,
            _ => 0,
        };
    }

    /// <summary>
    /// The id is cast unchecked so that a negative value wraps into the uint range instead of
    /// throwing. GameObject.InvalidId is used when the argument resolves to no object.
    /// </summary>
    [NwFunc("GetLastDamager")]
    private static object LastDamager(Call c)
        => unchecked((uint)(c.Obj(0)?.LastDamager ?? GameObject.InvalidId));

    [NwFunc("GetDamageDealtByType")]
    private static object DamageByType(Call c)
    {
        // Reads the calling object, not an argument, and returns -1 when there is no caller.
        GameObject? damager = c.Self;
        if (damager == null) return -1;
        int type = c.I(0), total = 0;
        bool any = false;
        foreach ((int key, int amount) in damager.LastDamageByType)
        {
            // Exact match or a combined type containing the asked bit.
            if ((key & type) != 0 || key == type)
            {
                total += amount;
                any = true;
            }
        }
        return any ? total : -1;
    }

    /// <summary>
    /// Sums the amounts of every damage type dealt by the caller. No caller or an empty record
    /// gives 0.
    /// </summary>
    [NwFunc("GetTotalDamageDealt")]
    private static object TotalDamage(Call c)
        => c.Self?.LastDamageByType.Values.Sum() ?? 0;

    [NwFunc("GetAbilityScore")]
    private static object AbilityScore(Call c)
    {
        // The third argument is read as a flag, and temporary changes are always included.
        Creature? cr = Cr(c, 0);
        return cr == null ? 0 : CreatureRules.AbilityScore(
            c.World, cr, c.I(1), c.I(2) != 0, includeTemporary: true);
    }

    [NwFunc("GetAbilityModifier")]
    private static object AbilityModifier(Call c)
    {
        // Here the ability comes first and the creature second. Abilities outside 0 to 5 report 0
        // without consulting the rules.
        Creature? cr = Cr(c, 1);
        int ability = c.I(0);
        return cr == null || ability < 0 || ability > 5
            ? 0 : CreatureRules.AbilityModifier(c.World, cr, ability);
    }

    /// <summary>
    /// The size part is taken out of the total, so a total of 18 with a size part of 1 reports 17.
    /// Items, doors and placeables report 0, and anything else reports -1.
    /// </summary>
    [NwFunc("GetAC")]
    private static object AC(Call c) => c.Obj(0) switch
    {
        Creature cr => CreatureRules.ArmorClass(c.World, cr).Total
            - CreatureRules.ArmorClass(c.World, cr).Size,
        Item or Door or Placeable => 0,
        _ => -1,
    };

    [NwFunc("GetBaseAttackBonus")]
    private static object BAB(Call c)
    {
        Creature? cr = Cr(c, 0);
        return cr == null ? 0 : CreatureRules.BaseAttackBonus(c.World, cr);
    }

    [NwFunc("GetAttacksPerRound")]
    private static object Attacks(Call c)
    {
        Creature? cr = Cr(c, 0);
        // The second argument is passed to the rules as a flag.
        return cr == null ? 0
            : CreatureRules.AttacksPerRound(c.World, cr, c.I(1) != 0);
    }

    [NwFunc("SetBaseAttackBonus")]
    private static object? SetAttacks(Call c)
    {
        Creature? cr = Cr(c, 1);
        if (cr != null)
        {
            CreatureRules.EnsureInit(c.World, cr);
            // Stores the attack override clamped to 1 through 6: a request of 9 stores 6 and a
            // request of 0 stores 1. The creature is the second argument.
            cr.BaseAttackOverride = Math.Clamp(c.I(0), 1, 6);
        }
        return null;
    }

    [NwFunc("RestoreBaseAttackBonus")]
    private static object? RestoreAttacks(Call c)
    {
        Creature? cr = Cr(c, 0);
        if (cr != null)
        {
            CreatureRules.EnsureInit(c.World, cr);
            // -1 clears the override set by SetBaseAttackBonus.
            cr.BaseAttackOverride = -1;
        }
        return null;
    }

    [NwFunc("GetSpellResistance")]
    private static object SR(Call c)
    {
        Creature? cr = Cr(c, 0);
        return cr == null ? 0 : CreatureRules.SpellResistance(c.World, cr);
    }

    [NwFunc("GetArcaneSpellFailure")]
    private static object ASF(Call c)
    {
        Creature? cr = Cr(c, 0);
        return cr == null ? 0 : CreatureRules.ArcaneSpellFailure(c.World, cr);
    }

    [NwFunc("GetTurnResistanceHD")]
    private static object TurnResistance(Call c)
    {
        Creature? cr = Cr(c, 0);
        if (cr == null) return 0;
        int hd = 0;
        // Maps constant names from the host definitions to their numeric values for the
        // comparisons below.
        var k = EffectConstants.Of(c.Host.Definitions);
        // Turn resistance effects (+N) and negative levels (-N).
        foreach (Effect e in CreatureRules.Effects(cr))
        {
            if (e.Type == k["EFFECT_TYPE_TURN_RESISTANCE_INCREASE"]) hd += e.Ints[0];
            else if (e.Type == k["EFFECT_TYPE_NEGATIVELEVEL"]) hd -= e.Ints[0];
        }
        foreach ((_, _, ItemProperty ip) in CreatureRules.EquippedProperties(cr))
            if (ip.Type == k["ITEM_PROPERTY_TURN_RESISTANCE"])
                hd += CreatureRules.PropertyValue(c.World, ip);
        return hd;
    }

    /// <summary>
    /// Only PCs report carried weight; other creatures report 0.
    /// </summary>
    [NwFunc("GetWeight")]
    private static object Weight(Call c)
        => c.Obj(0) switch
        {
            Item i => CreatureRules.ItemWeight(c.World, i),
            Creature cr => cr.IsPC ? CreatureRules.CarriedWeight(c.World, cr) : 0,
            _ => 0,
        };

    [NwFunc("GetFortitudeSavingThrow")]
    private static object FortSave(Call c)
    {
        // Any object is passed to SavingThrow, not only creatures, so the rules decide how other
        // kinds respond.
        GameObject? cr = c.Obj(0);
        return cr == null ? 0 : CreatureRules.SavingThrow(c.World, cr, CreatureRules.FORT);
    }

    [NwFunc("GetReflexSavingThrow")]
    private static object RefSave(Call c)
    {
        GameObject? cr = c.Obj(0);
        return cr == null ? 0 : CreatureRules.SavingThrow(c.World, cr, CreatureRules.REF);
    }

    [NwFunc("GetWillSavingThrow")]
    private static object WillSave(Call c)
    {
        GameObject? cr = c.Obj(0);
        return cr == null ? 0 : CreatureRules.SavingThrow(c.World, cr, CreatureRules.WILL);
    }

    [NwFunc("SetFortitudeSavingThrow")]
    private static object? SetFort(Call c)
    {
        GameObject? cr = c.Obj(0);
        // The new value is passed on without range checks, and a missing object is ignored.
        if (cr != null) CreatureRules.SetStaticSave(cr, CreatureRules.FORT, c.I(1));
        return null;
    }

    [NwFunc("SetReflexSavingThrow")]
    private static object? SetRef(Call c)
    {
        GameObject? cr = c.Obj(0);
        if (cr != null) CreatureRules.SetStaticSave(cr, CreatureRules.REF, c.I(1));
        return null;
    }

    [NwFunc("SetWillSavingThrow")]
    private static object? SetWill(Call c)
    {
        GameObject? cr = c.Obj(0);
        if (cr != null) CreatureRules.SetStaticSave(cr, CreatureRules.WILL, c.I(1));
        return null;
    }

    private static object Roll(Call c, int save)
    {
        // Doors and placeables roll their saves too. An invalid object or
        // a non-creature/door/placeable returns 0, not a random roll.
        GameObject? obj = c.Obj(0);
        if (obj is not (Creature or Door or Placeable)) return 0;
        // The DC, the save type and the fourth argument are forwarded to RollSave unchanged.
        int dc = c.I(1);
        int type = c.I(2);
        return CreatureRules.RollSave(c.World, obj, save, dc, type, c.Obj(3));
    }

    [NwFunc("FortitudeSave")]
    private static object FortitudeSave(Call c) => Roll(c, CreatureRules.FORT);

    [NwFunc("ReflexSave")]
    private static object ReflexSave(Call c) => Roll(c, CreatureRules.REF);

    [NwFunc("WillSave")]
    private static object WillSaveRoll(Call c) => Roll(c, CreatureRules.WILL);

    [NwFunc("GetIsImmune")]
    private static object IsImmune(Call c)
    {
        Creature? cr = Cr(c, 0);
        // Returns 1 only for a creature that the rules report as immune; the third argument is
        // forwarded with the query.
        return cr != null && CreatureRules.IsImmune(c.World, cr, c.I(1), c.Obj(2)) ? 1 : 0;
    }

    [NwFunc("GetCasterLevel")]
    private static object CasterLevel(Call c) => c.Obj(0)?.LastSpell?.CasterLevel ?? 0;

    [NwFunc("GetMetaMagicFeat")]
    private static object MetaMagic(Call c)
        => c.Self == null ? -1 : c.Self.LastSpell?.MetaMagic ?? 0;

    [NwFunc("GetSpellFeatId")]
    private static object SpellFeat(Call c)
        => c.Self?.LastSpell?.FeatId ?? -1;

    [NwFunc("GetSpellSaveDC")]
    private static object SpellSaveDC(Call c)
        => c.Self is { } cr ? CreatureRules.SpellSaveDC(c.World, cr) : 0;

    [NwFunc("GetAlignmentLawChaos")]
    private static object AlignLC(Call c)
    {
        Creature? cr = Cr(c, 0);
        // The raw value is mapped to an alignment category. Non-creatures report -1, and the same
        // holds for the raw getters below.
        return cr == null ? -1 : CreatureRules.LawChaos(cr.LawfulChaotic);
    }

    [NwFunc("GetAlignmentGoodEvil")]
    private static object AlignGE(Call c)
    {
        Creature? cr = Cr(c, 0);
        return cr == null ? -1 : CreatureRules.GoodEvil(cr.GoodEvil);
    }

    [NwFunc("GetLawChaosValue")]
    private static object LCValue(Call c) => Cr(c, 0)?.LawfulChaotic ?? -1;

    [NwFunc("GetGoodEvilValue")]
    private static object GEValue(Call c) => Cr(c, 0)?.GoodEvil ?? -1;

    [NwFunc("AdjustAlignment")]
    private static object? AdjustAlignment(Call c)
    {
        Creature? cr = Cr(c, 0);
        if (cr != null)
            CreatureRules.AdjustAlignment(c.World, cr, c.I(1), c.I(2), c.I(3) != 0);
        return null;
    }

    [NwFunc("GetHitDice")]
    private static object HitDice(Call c) => Cr(c, 0)?.TotalLevel ?? 0;

    [NwFunc("GetClassByPosition")]
    private static object ClassByPosition(Call c)
    {
        int pos = c.I(0);                  // 1-based
        Creature? cr = Cr(c, 1);
        // Positions are 1-based: position 1 reads Classes[0]. Position 0, or any position past the
        // class count, falls through to 255.
        return cr != null && pos >= 1 && pos <= cr.Classes.Count
            ? cr.Classes[pos - 1].Class : 255;   // CLASS_TYPE_INVALID
    }

    [NwFunc("GetLevelByPosition")]
    private static object LevelByPosition(Call c)
    {
        int pos = c.I(0);
        Creature? cr = Cr(c, 1);
        // Uses the same 1-based bounds as GetClassByPosition but falls back to 0.
        return cr != null && pos >= 1 && pos <= cr.Classes.Count
            ? cr.Classes[pos - 1].Level : 0;
    }

    [NwFunc("GetLevelByClass")]
    private static object LevelByClass(Call c)
    {
        Creature? cr = Cr(c, 1);
        return cr == null ? 0 : CreatureRules.ClassLevel(cr, c.I(0));
    }

    [NwFunc("GetRacialType")]
    private static object Race(Call c) => Cr(c, 0)?.Race ?? 28;

    [NwFunc("GetIsPlayableRacialType")]
    private static object Playable(Call c)
    {
        Creature? cr = Cr(c, 0);
        // Looks up the creature's race row in the racialtypes table and tests its PlayerRace
        // column. A missing cell counts as 0.
        return cr != null && c.World.Resources.TwoDA("racialtypes")
                .GetInt(cr.Race, "PlayerRace", 0) != 0 ? 1 : 0;
    }

    [NwFunc("GetCreatureSize")]
    private static object Size(Call c)
    {
        Creature? cr = Cr(c, 0);
        return cr == null ? 0 : CreatureRules.CreatureSize(c.World, cr);
    }

    [NwFunc("GetChallengeRating")]
    private static object CR(Call c) => Cr(c, 0)?.ChallengeRating ?? 0f;

    [NwFunc("GetMovementRate")]
    private static object MovementRate(Call c) => Cr(c, 0)?.MovementRateIndex ?? 0;

    [NwFunc("GetSpecialization")]
    private static object Specialization(Call c)
    {
        Creature? cr = Cr(c, 0);
        if (cr == null) return -1;
        // Matches the first class entry with the requested id. A recorded school of 0 or above is
        // returned as it is.
        CreatureClass? cc = cr.Classes.FirstOrDefault(x => x.Class == c.I(1));
        if (cc == null) return -1;
        if (cc.School >= 0) return cc.School;
        // A class that picks a school but has none recorded reports
        // school 0; any other class has no specialization.
        return c.World.Resources.TwoDA("classes").GetInt(cc.Class, "PickSchool", 0) != 0
            ? 0 : -1;
    }

    [NwFunc("GetDomain")]
    private static object Domain(Call c)
    {
        Creature? cr = Cr(c, 0);
        int pos = c.I(1);                  // 1 or 2
        if (cr == null) return -1;
        CreatureClass? cc = cr.Classes.FirstOrDefault(x => x.Class == c.I(2));
        if (cc == null) return -1;
        // A missing first domain reports 0, and a missing second domain reports 1. For example,
        // Domain2 of -1 at position 2 gives 1. Positions other than 1 and 2 give -1.
        return pos == 1 ? (cc.Domain1 < 0 ? 0 : cc.Domain1)
             : pos == 2 ? (cc.Domain2 < 0 ? 1 : cc.Domain2) : -1;
    }

    [NwFunc("GetXP")]
    private static object GetXP(Call c) => Cr(c, 0)?.Experience ?? 0;

    [NwFunc("SetXP")]
    private static object? SetXP(Call c)
    {
        Creature? cr = Cr(c, 0);
        if (cr != null) CreatureRules.SetXP(c.World, cr, c.I(1));
        return null;
    }

    [NwFunc("GiveXPToCreature")]
    private static object? GiveXP(Call c)
    {
        Creature? cr = Cr(c, 0);
        // Unlike SetXP, the amount also goes through the party path in the rules.
        if (cr != null) CreatureRules.GiveXP(c.World, cr, c.I(1), toParty: true);
        return null;
    }

    [NwFunc("GetModuleXPScale")]
    private static object XPScale(Call c) => c.World.XPScale;

    [NwFunc("SetModuleXPScale")]
    private static object? SetXPScale(Call c)
    {
        // Clamps the scale to 0 through 200, so a request of 250 stores 200.
        c.World.XPScale = Math.Clamp(c.I(0), 0, 200);
        return null;
    }

    // The module-wide bonus and penalty limits, clamped to 0..255.

    private static int Limit(Call c) => Math.Clamp(c.I(0), 0, 255);

    /// <summary>
    /// Getters return the stored limits directly. Setters pass their input through Limit first.
    /// </summary>
    [NwFunc("GetAbilityBonusLimit")]
    private static object AbilityBonusLimit(Call c) => c.World.Limits.AbilityBonus;

    [NwFunc("GetAbilityPenaltyLimit")]
    private static object AbilityPenaltyLimit(Call c) => c.World.Limits.AbilityPenalty;

    [NwFunc("GetAttackBonusLimit")]
    private static object AttackBonusLimit(Call c) => c.World.Limits.AttackBonus;

    [NwFunc("GetDamageBonusLimit")]
    private static object DamageBonusLimit(Call c) => c.World.Limits.DamageBonus;

    [NwFunc("GetSavingThrowBonusLimit")]
    private static object SaveBonusLimit(Call c) => c.World.Limits.SavingThrowBonus;

    [NwFunc("GetSkillBonusLimit")]
    private static object SkillBonusLimit(Call c) => c.World.Limits.SkillBonus;

    [NwFunc("SetAbilityBonusLimit")]
    private static object? SetAbilityBonusLimit(Call c)
    {
        // A request of 300 stores 255, and a request of -4 stores 0.
        c.World.Limits.AbilityBonus = Limit(c);
        return null;
    }

    [NwFunc("SetAbilityPenaltyLimit")]
    private static object? SetAbilityPenaltyLimit(Call c)
    {
        c.World.Limits.AbilityPenalty = Limit(c);
        return null;
    }

    [NwFunc("SetAttackBonusLimit")]
    private static object? SetAttackBonusLimit(Call c)
    {
        c.World.Limits.AttackBonus = Limit(c);
        return null;
    }

    [NwFunc("SetDamageBonusLimit")]
    private static object? SetDamageBonusLimit(Call c)
    {
        c.World.Limits.DamageBonus = Limit(c);
        return null;
    }

    [NwFunc("SetSavingThrowBonusLimit")]
    private static object? SetSaveBonusLimit(Call c)
    {
        c.World.Limits.SavingThrowBonus = Limit(c);
        return null;
    }

    [NwFunc("SetSkillBonusLimit")]
    private static object? SetSkillBonusLimit(Call c)
    {
        // Like the other limit setters, this one stores the clamped value on the world's shared
        // Limits object.
        c.World.Limits.SkillBonus = Limit(c);
        return null;
    }
}
