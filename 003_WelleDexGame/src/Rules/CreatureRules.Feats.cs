using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Society;

namespace WelleDex.Game.Rules;

public static partial class CreatureRules
{
    /// <summary>
    /// Whether the creature has a feat: owns it (learnt or granted by an effect or item) and, for a
    /// feat with limited uses, has a use left unless <paramref name="ignoreUses"/>. The NWNX
    /// has-feat event may answer instead.
    /// </summary>
    public static bool HasFeat(World w, Creature c, int feat, bool ignoreUses = false)
    {
        if (feat < 0) return false;
        var ev = NwnxEvent.Begin(w, "NWNX_ON_HAS_FEAT", c, "NWNX_ON_HAS_FEAT", feat)?.Add("FEAT_ID", feat);
        if (ev?.Before() == true)
        {
            ev.After();
            return ev.ResultIsTrue;
        }
        bool has = OwnsFeat(w, c, feat) && (ignoreUses || RemainingFeatUses(w, c, feat) > 0);
        ev?.After();
        return has;
    }

    /// <summary>Whether the creature owns a feat, learnt or granted, whatever uses it has left.</summary>
    public static bool OwnsFeat(World w, Creature c, int feat) => c.Feats.Contains(feat) || BonusFeats(w, c).Contains(feat);

    /// <summary>The feats effects and worn bonus feat properties grant.</summary>
    public static IEnumerable<int> BonusFeats(World w, Creature c)
    {
        foreach (var e in c.Effects)
            if (e.Type == NwRules.EffectBonusFeat) yield return e.Ints[0];
        var table = w.Resources.TwoDA("iprp_feats");
        foreach (var (_, _, ip) in EquippedProperties(c))
            if (ip.Type == NwRules.IpBonusFeat && table.GetInt(ip.SubType, "FeatIndex", -1) is >= 0 and var feat)
                yield return feat;
    }

    /// <summary>Every feat the creature owns: learnt ones first, then granted ones.</summary>
    public static IEnumerable<int> AllFeats(World w, Creature c) => c.Feats.Concat(BonusFeats(w, c)).Distinct();

    /// <summary>
    /// The uses a day of a feat; -1 for unlimited. Bard song, turn undead and stunning fist count
    /// by the creature's levels and their extra-use feats, any other feat by feat.2da USESPERDAY.
    /// </summary>
    public static int MaxFeatUses(World w, Creature c, int feat)
    {
        switch (feat)
        {
            case NwRules.FeatBardSongs:
                return ClassLevel(c, NwRules.ClassBard) + (c.Feats.Contains(NwRules.FeatExtraMusic) ? 4 : 0);
            case NwRules.FeatTurnUndead:
                return Math.Max(1, 3 + AbilityModifier(w, c, NwRules.AbilityCha)) + (c.Feats.Contains(NwRules.FeatExtraTurning) ? 4 : 0);
            case NwRules.FeatStunningFist:
            {
                int monk = ClassLevel(c, NwRules.ClassMonk);
                return Math.Max(1, monk + (c.TotalLevel - monk) / 4) + (c.Feats.Contains(NwRules.FeatExtraStunning) ? 3 : 0);
            }
        }
        var table = w.Resources.TwoDA("feat");
        return table.IsEmpty(feat, "USESPERDAY") ? -1 : Math.Max(0, table.GetInt(feat, "USESPERDAY", 0));
    }

    /// <summary>The uses of a feat left today: 0 when not owned, <see cref="int.MaxValue"/> when unlimited.</summary>
    public static int RemainingFeatUses(World w, Creature c, int feat)
    {
        if (!OwnsFeat(w, c, feat)) return 0;
        int max = MaxFeatUses(w, c, feat);
        if (max < 0) return int.MaxValue;
        EnsureInit(w, c);
        return c.FeatUses.TryGetValue(feat, out int left) ? Math.Clamp(left, 0, max) : max;
    }

    /// <summary>
    /// Uses (<paramref name="delta"/> below 0) or gives back uses of a limited feat, kept between
    /// none and the full uses; the NWNX decrement event may stop a use.
    /// </summary>
    public static void AdjustFeatUses(World w, Creature c, int feat, int delta)
    {
        if (delta == 0 || !OwnsFeat(w, c, feat)) return;
        int max = MaxFeatUses(w, c, feat);
        if (max < 0) return;
        var ev = delta < 0 ? NwnxEvent.Begin(w, "NWNX_ON_DECREMENT_REMAINING_FEAT_USES", c)?.Add("FEAT_ID", feat) : null;
        if (ev?.Before() == true) { ev.After(); return; }
        c.FeatUses[feat] = Math.Clamp(RemainingFeatUses(w, c, feat) + delta, 0, max);
        w.MarkChanged(c);
        ev?.After();
    }

    /// <summary>Every limited feat back at its full uses.</summary>
    public static void RestoreFeatUses(World w, Creature c)
    {
        foreach (int feat in AllFeats(w, c).ToList())
            if (MaxFeatUses(w, c, feat) is >= 0 and var max) c.FeatUses[feat] = max;
    }

    /// <summary>The character level a feat was gained at, by the level history; 0 when it isn't recorded.</summary>
    public static int FeatGrantLevel(World w, Creature c, int feat)
    {
        var history = c.Template.GetList("LvlStatList");
        for (int i = 0; i < history.Count; i++)
            if (history[i].GetList("FeatList").Any(f => f.GetInt("Feat") == feat)) return i + 1;
        return 0;
    }

    // ---- associates ----------------------------------------------------------------------------

    /// <summary>Whether the creature can call a familiar (summon familiar) or an animal companion.</summary>
    public static bool HasAssociateAbility(World w, Creature c, int associate) => associate switch
    {
        NwRules.AssociateFamiliar => OwnsFeat(w, c, NwRules.FeatSummonFamiliar),
        NwRules.AssociateCompanion => OwnsFeat(w, c, NwRules.FeatAnimalCompanion),
        _ => false,
    };

    /// <summary>
    /// Calls the creature's familiar or animal companion to its side: the chosen type's blueprint
    /// (hen_familiar.2da or hen_companion.2da BASERESREF) at the level of the classes that give it
    /// (wizard and sorcerer for a familiar, druid and ranger for a companion), named as chosen.
    /// One already with the creature is sent away first.
    /// </summary>
    public static void SummonAssociate(World w, Creature c, int associate)
    {
        if (c.Area == null || c.IsDead || !HasAssociateAbility(w, c, associate)) return;
        EnsureInit(w, c);
        bool familiar = associate == NwRules.AssociateFamiliar;
        int type = familiar ? c.FamiliarType : c.CompanionType;
        if (type is < 0 or 255) type = 0;
        string baseRef = w.Resources.TwoDA(familiar ? "hen_familiar" : "hen_companion").Get(type, "BASERESREF").ToLowerInvariant();
        if (baseRef.Length == 0) return;
        int level = familiar
            ? ClassLevel(c, NwRules.ClassWizard) + ClassLevel(c, NwRules.ClassSorcerer)
            : ClassLevel(c, NwRules.ClassDruid) + ClassLevel(c, NwRules.ClassRanger);
        string resref = baseRef + Math.Clamp(level, 1, MaxLevel).ToString("00");

        foreach (var old in AssociateService.AllAssociates(w, c).Where(a => a.AssociateType == associate).ToList())
            AssociateService.Unsummon(w, c, old);
        var spawned = Scripting.Functions.ObjectFunctions.Spawn(w, 1, resref, c.Area, c.Position, c.Facing) as Creature
                      ?? Scripting.Functions.ObjectFunctions.Spawn(w, 1, baseRef, c.Area, c.Position, c.Facing) as Creature;
        if (spawned == null) return;
        string name = familiar ? c.FamiliarName : c.CompanionName;
        if (name.Length > 0) spawned.Name = new Aurora.Formats.LocString(name);
        AssociateService.Add(w, c, spawned, associate);
        SummonedLine(w, c);
    }

    /// <summary>Announces the summoner's party again, so its party line lists the creature just summoned.</summary>
    public static void SummonedLine(World w, Creature master) => PartyService.Of(w).Refresh(master);
}
