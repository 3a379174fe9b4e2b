using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>
/// The parts a creature's armour class is made of; <see cref="Total"/> adds them to the base 10.
/// The parts can be changed and the total read again.
/// </summary>
public sealed class ArmorClassParts
{
    public int Armour, ArmourEnchant, Shield, ShieldEnchant, Natural, Dex, Size, Deflection, Dodge;

    /// <summary>Armour class decreases, as a positive amount.</summary>
    public int Penalty;

    public int Total => 10 + Armour + ArmourEnchant + Shield + ShieldEnchant + Natural + Dex + Size + Deflection + Dodge - Penalty;
}

public static partial class CreatureRules
{
    // ---- armour class --------------------------------------------------------------------------

    /// <summary>
    /// The creature's armour class in parts: its armour and shield with their enchantments, its
    /// natural armour, Dexterity (up to the armour's limit), size, deflection and dodge, and the
    /// decreases. Bonuses of one kind take the best source; dodge bonuses add up. Conditional
    /// bonuses count against <paramref name="versus"/> and, for bonuses against a damage type, the
    /// damage-type bits of the hit (<paramref name="damageBits"/>, 0 for none).
    /// <paramref name="naturalOnly"/> leaves out what effects give, keeping what the creature and
    /// its equipment give.
    /// </summary>
    public static ArmorClassParts ArmorClass(World w, Creature c, Creature? versus = null, int damageBits = 0, bool naturalOnly = false)
    {
        EnsureInit(w, c);
        var parts = new ArmorClassParts();
        var items = w.Inventory.Rules;
        if (c.Equipment.GetValueOrDefault(EquipSlot.Chest) is { IsDestroyed: false } chest) parts.Armour = items.BaseAC(chest);
        parts.Shield = ShieldBaseAC(w, c);
        parts.Natural = c.NaturalAC + (c.PolymorphForm?.NaturalAC ?? 0);

        int dex = AbilityModifier(w, c, NwRules.AbilityDex);
        if (dex > 0 && parts.Armour > 0 && !w.Resources.TwoDA("armor").IsEmpty(parts.Armour, "DEXBONUS"))
            dex = Math.Min(dex, w.Resources.TwoDA("armor").GetInt(parts.Armour, "DEXBONUS"));
        parts.Dex = dex;
        parts.Size = SizeModifier(w, CreatureSize(w, c));

        // Feats: the monk's Wisdom and level bonus unarmoured, a pale master's bone skin, the
        // epic armour skin and the shou disciple's dodge.
        if (c.Feats.Contains(NwRules.FeatMonkAcBonus) && parts.Armour == 0 && parts.Shield == 0)
            parts.Dodge += Math.Max(0, AbilityModifier(w, c, NwRules.AbilityWis)) + ClassLevel(c, NwRules.ClassMonk) / 5;
        int bone = c.Feats.Contains(NwRules.FeatBoneSkin6) ? 6 : c.Feats.Contains(NwRules.FeatBoneSkin4) ? 4 : c.Feats.Contains(NwRules.FeatBoneSkin2) ? 2 : 0;
        if (c.Feats.Contains(NwRules.FeatEpicArmorSkin)) bone += 2;
        parts.Natural += bone;
        parts.Dodge += c.Feats.Contains(NwRules.FeatShouDodge3) ? 3 : c.Feats.Contains(NwRules.FeatShouDodge2) ? 2 : 0;

        // The best item and the best effect bonus of each kind, by the AC kinds (dodge, natural,
        // armour, shield, deflection).
        var itemBest = new int[5];
        var effectBest = new int[5];
        foreach (var (slot, _, ip) in EquippedProperties(c))
        {
            if (ip.Type == NwRules.IpDecreasedAc) { parts.Penalty += Math.Abs(PropertyValue(w, ip)); continue; }
            bool bonus = ip.Type == NwRules.IpAcBonus
                || ip.Type is NwRules.IpAcBonusVsAlignmentGroup or NwRules.IpAcBonusVsDamageType or NwRules.IpAcBonusVsRacialGroup or NwRules.IpAcBonusVsSpecificAlignment
                    && ItemPropertyVersus.Applies(w, ip, versus!, damageBits);
            if (!bonus) continue;
            int kind = ItemAcKind(slot);
            int value = PropertyValue(w, ip);
            if (kind == NwRules.AcDodge) itemBest[kind] += value;
            else itemBest[kind] = Math.Max(itemBest[kind], value);
        }
        if (!naturalOnly)
            foreach (var e in c.Effects)
            {
                if (e.Type is not (NwRules.EffectAcIncrease or NwRules.EffectAcDecrease)) continue;
                // An effect against one damage type counts only against a hit of that type.
                if (e.Ints[2] != NwRules.AcVsDamageTypeAll && (e.Ints[2] & damageBits) == 0) continue;
                if (!EffectQueries.AppliesVersus(e, versus)) continue;
                if (e.Type == NwRules.EffectAcDecrease) { parts.Penalty += Math.Max(0, e.Ints[0]); continue; }
                int kind = Math.Clamp(e.Ints[1], NwRules.AcDodge, NwRules.AcDeflection);
                if (kind == NwRules.AcDodge) effectBest[kind] += e.Ints[0];
                else effectBest[kind] = Math.Max(effectBest[kind], e.Ints[0]);
            }
        parts.Dodge += itemBest[NwRules.AcDodge] + effectBest[NwRules.AcDodge];
        parts.Natural += Math.Max(itemBest[NwRules.AcNatural], effectBest[NwRules.AcNatural]);
        parts.ArmourEnchant = Math.Max(itemBest[NwRules.AcArmour], effectBest[NwRules.AcArmour]);
        parts.ShieldEnchant = Math.Max(itemBest[NwRules.AcShield], effectBest[NwRules.AcShield]);
        parts.Deflection = Math.Max(itemBest[NwRules.AcDeflection], effectBest[NwRules.AcDeflection]);
        return parts;
    }

    /// <summary>The kind of armour class an item's bonus gives by where it is worn: armour, shield,
    /// natural for an amulet, dodge for boots, deflection elsewhere.</summary>
    private static int ItemAcKind(int slot) => slot switch
    {
        EquipSlot.Chest => NwRules.AcArmour,
        EquipSlot.LeftHand => NwRules.AcShield,
        EquipSlot.Neck => NwRules.AcNatural,
        EquipSlot.Boots => NwRules.AcDodge,
        _ => NwRules.AcDeflection,
    };

    /// <summary>The armour class and attack modifier of a size category (creaturesize.2da ACATTACKMOD).</summary>
    private static int SizeModifier(World w, int size)
    {
        var t = w.Resources.TwoDA("creaturesize");
        if (!t.IsEmpty(size, "ACATTACKMOD")) return t.GetInt(size, "ACATTACKMOD");
        return size switch { 1 => 2, 2 => 1, 4 => -1, 5 => -2, _ => 0 };
    }

    /// <summary>The base armour class of the armour worn; 0 without armour.</summary>
    public static int ArmourBaseAC(World w, Creature c)
        => c.Equipment.GetValueOrDefault(EquipSlot.Chest) is { IsDestroyed: false } chest ? ArmourItemAC(w, chest) : 0;

    /// <summary>The base armour class of an armour item, which is its row in armor.2da.</summary>
    public static int ArmourItemAC(World w, Item chest) => w.Inventory.Rules.BaseAC(chest);

    /// <summary>The base armour class of the shield carried; 0 without one.</summary>
    public static int ShieldBaseAC(World w, Creature c)
        => c.Equipment.GetValueOrDefault(EquipSlot.LeftHand) is { IsDestroyed: false } shield
            ? Math.Max(0, w.Resources.TwoDA("baseitems").GetInt(shield.BaseItem, "BaseAC", 0)) : 0;

    /// <summary>The skill penalty of the armour and shield worn, as a positive amount.</summary>
    public static int ArmourCheckPenalty(World w, Creature c)
    {
        int penalty = 0;
        int armour = ArmourBaseAC(w, c);
        if (armour > 0) penalty += Math.Abs(w.Resources.TwoDA("armor").GetInt(armour, "ACCHECK"));
        if (ShieldBaseAC(w, c) > 0)
            penalty += Math.Abs(w.Resources.TwoDA("baseitems").GetInt(c.Equipment[EquipSlot.LeftHand].BaseItem, "ArmorCheckPen"));
        return penalty;
    }

    /// <summary>
    /// The arcane spell failure of the armour and shield worn, changed by worn arcane spell
    /// failure properties; 0 to 100.
    /// </summary>
    public static int ArcaneSpellFailure(World w, Creature c)
    {
        int failure = 0;
        int armour = ArmourBaseAC(w, c);
        if (armour > 0) failure += w.Resources.TwoDA("armor").GetInt(armour, "ARCANEFAILURE%");
        if (ShieldBaseAC(w, c) > 0)
            failure += w.Resources.TwoDA("baseitems").GetInt(c.Equipment[EquipSlot.LeftHand].BaseItem, "ArcaneSpellFailure");
        foreach (var (_, _, ip) in EquippedProperties(c))
            if (ip.Type == NwRules.IpArcaneSpellFailure) failure += PropertyValue(w, ip);
        return Math.Clamp(failure, 0, 100);
    }

    // ---- attack --------------------------------------------------------------------------------

    /// <summary>
    /// The levels each class has among the creature's first twenty character levels, by its level
    /// history when that covers every level, otherwise in class order.
    /// </summary>
    private static Dictionary<int, int> PreEpicLevels(Creature c)
    {
        var levels = new Dictionary<int, int>();
        var history = c.Template.GetList("LvlStatList");
        if (c.TotalLevel > 0 && history.Count >= c.TotalLevel)
        {
            foreach (var e in history.Take(Math.Min(EpicLevel, c.TotalLevel)))
            {
                int cls = (int)e.GetInt("LvlStatClass");
                levels[cls] = levels.GetValueOrDefault(cls) + 1;
            }
            return levels;
        }
        int left = EpicLevel;
        foreach (var k in c.Classes)
        {
            int take = Math.Min(left, k.Level);
            if (take <= 0) break;
            levels[k.Class] = levels.GetValueOrDefault(k.Class) + take;
            left -= take;
        }
        return levels;
    }

    /// <summary>The value of a class table column at a class level; 0 below level 1, the last row past the table.</summary>
    private static int ClassTableValue(World w, int cls, string table, string column, int level)
    {
        if (level <= 0) return 0;
        var t = ClassTable(w, cls, table);
        return t.RowCount == 0 ? 0 : t.GetInt(Math.Min(level, t.RowCount) - 1, column, 0);
    }

    /// <summary>The base attack bonus from the class attack tables alone, over the first twenty levels.</summary>
    private static int PreEpicAttackBonus(World w, Creature c)
        => PreEpicLevels(c).Sum(kv => ClassTableValue(w, kv.Key, "AttackBonusTable", "BAB", kv.Value));

    /// <summary>
    /// The base attack bonus: the classes' attack tables over the first twenty levels, plus one
    /// for every two epic levels from the first. A pinned value (the NWNX override) replaces it.
    /// </summary>
    public static int BaseAttackBonus(World w, Creature c)
    {
        if (c.Overrides is { BaseAttackBonus: > 0 } o) return o.BaseAttackBonus;
        int epic = Math.Max(0, c.TotalLevel - EpicLevel);
        return PreEpicAttackBonus(w, c) + (epic + 1) / 2;
    }

    /// <summary>
    /// The attacks of a round from the base attack bonus alone, before haste, bonus attacks and
    /// the off hand: one, and one more for each full step of the iterative penalty the pre-epic
    /// base attack bonus is above 1 (up to four, or six in the monk's progression). With
    /// <paramref name="useMainHand"/> the weapon in hand picks the progression and an attack count
    /// set on the creature replaces the result.
    /// </summary>
    public static int AttacksPerRound(World w, Creature c, bool useMainHand = true)
    {
        EnsureInit(w, c);
        if (useMainHand && c.BaseAttackOverride >= 1) return Math.Clamp(c.BaseAttackOverride, 1, 6);
        int bab = c.Overrides is { BaseAttackBonus: > 0 } o ? o.BaseAttackBonus : PreEpicAttackBonus(w, c);
        int step = 5, most = 4;
        if (useMainHand)
        {
            var rules = CombatRules(w);
            var (main, _, _) = rules.Weapons(c);
            if (rules.MonkProgression(c, main)) most = 6;
            step = Math.Max(1, rules.IterativePenalty(c, main));
        }
        return Math.Clamp((bab - 1) / step + 1, 1, most);
    }

    // ---- saving throws -------------------------------------------------------------------------

    private static string SaveColumn(int save) => save switch { NwRules.SaveFort => "FortSave", NwRules.SaveReflex => "RefSave", _ => "WillSave" };

    /// <summary>
    /// A base saving throw (1 Fortitude, 2 Reflex, 3 Will): the classes' save tables over the
    /// first twenty levels, plus one for every two epic levels.
    /// </summary>
    public static int BaseSave(World w, Creature c, int save)
    {
        if (save is < NwRules.SaveFort or > NwRules.SaveWill) return 0;
        int total = PreEpicLevels(c).Sum(kv => ClassTableValue(w, kv.Key, "SavingThrowTable", SaveColumn(save), kv.Value));
        return total + Math.Max(0, c.TotalLevel - EpicLevel) / 2;
    }

    /// <summary>The saving throw a class prerequisite asks for: the base save with the creature's own set bonus.</summary>
    public static int PrerequisiteSave(World w, Creature c, int save) => BaseSave(w, c, save) + StaticSave(c, save);

    private static int StaticSave(Creature c, int save) => save switch
    {
        NwRules.SaveFort => c.FortBonus,
        NwRules.SaveReflex => c.RefBonus,
        NwRules.SaveWill => c.WillBonus,
        _ => 0,
    };

    /// <summary>
    /// Sets an object's own saving throw: a creature's set bonus on top of its classes, a door's or
    /// placeable's save. Kept to 0-250.
    /// </summary>
    public static void SetStaticSave(GameObject o, int save, int value)
    {
        value = Math.Clamp(value, 0, 250);
        switch (o)
        {
            case Creature c:
                if (save == NwRules.SaveFort) c.FortBonus = value;
                else if (save == NwRules.SaveReflex) c.RefBonus = value;
                else if (save == NwRules.SaveWill) c.WillBonus = value;
                break;
            case Door or Placeable:
                var t = o is Door d ? d.Template : ((Placeable)o).Template;
                t.SetByte(save == NwRules.SaveFort ? "Fort" : save == NwRules.SaveReflex ? "Ref" : "Will", value);
                break;
        }
    }

    /// <summary>
    /// An object's saving throw bonus against a save type (0 for any) made against
    /// <paramref name="versus"/>. A creature's is its base save, its set bonus, the ability of the
    /// save (Constitution, Dexterity, Wisdom), its feats, and its effects and items within the
    /// world's limit; a door's or placeable's is its own save.
    /// </summary>
    public static int SavingThrow(World w, GameObject o, int save, int saveType = NwRules.SaveTypeAll, GameObject? versus = null)
    {
        if (o is not Creature c)
        {
            var t = o is Door d ? d.Template : o is Placeable p ? p.Template : null;
            return t == null ? 0 : (int)t.GetInt(save == NwRules.SaveFort ? "Fort" : save == NwRules.SaveReflex ? "Ref" : "Will", 0);
        }
        EnsureInit(w, c);
        int ability = save switch { NwRules.SaveFort => NwRules.AbilityCon, NwRules.SaveReflex => NwRules.AbilityDex, _ => NwRules.AbilityWis };
        int total = BaseSave(w, c, save) + StaticSave(c, save) + AbilityModifier(w, c, ability) + FeatSaveBonus(w, c, save, saveType);
        var (bonus, penalty) = SaveAdjustments(w, c, save, saveType, versus);
        return total + Math.Min(bonus, w.Limits.SavingThrowBonus) - Math.Min(penalty, w.Limits.SavingThrowBonus);
    }

    /// <summary>What the creature's feats add to a save against a save type.</summary>
    private static int FeatSaveBonus(World w, Creature c, int save, int saveType)
    {
        bool Has(int feat) => c.Feats.Contains(feat);
        int bonus = 0;
        if (save == NwRules.SaveFort && Has(NwRules.FeatGreatFortitude)) bonus += 2;
        if (save == NwRules.SaveReflex && Has(NwRules.FeatLightningReflexes)) bonus += 2;
        if (save == NwRules.SaveWill && Has(NwRules.FeatIronWill)) bonus += 2;
        if (save == NwRules.SaveFort && Has(NwRules.FeatEpicFortitude)) bonus += 4;
        if (save == NwRules.SaveReflex && Has(NwRules.FeatEpicReflexes)) bonus += 4;
        if (save == NwRules.SaveWill && Has(NwRules.FeatEpicWill)) bonus += 4;
        if (Has(NwRules.FeatLuckOfHeroes)) bonus += 1;
        if (Has(NwRules.FeatLucky)) bonus += 1;
        if (save is NwRules.SaveFort or NwRules.SaveWill && Has(NwRules.FeatStrongSoul)) bonus += 1;
        if (save == NwRules.SaveWill && Has(NwRules.FeatBullheaded)) bonus += 1;
        if (save == NwRules.SaveReflex && Has(NwRules.FeatSnakeblood)) bonus += 1;
        // The paladin's and the blackguard's Charisma, when it is a bonus; the two don't add up.
        if (Has(NwRules.FeatDivineGrace) || Has(NwRules.FeatDarkBlessing))
            bonus += Math.Max(0, AbilityModifier(w, c, NwRules.AbilityCha));
        switch (saveType)
        {
            case NwRules.SaveTypePoison:
                if (Has(NwRules.FeatHardinessPoisons)) bonus += 2;
                if (Has(NwRules.FeatResistPoison)) bonus += 4;
                if (Has(NwRules.FeatSnakeblood)) bonus += 2;
                break;
            case NwRules.SaveTypeDisease:
                if (Has(NwRules.FeatResistDisease)) bonus += 4;
                break;
            case NwRules.SaveTypeSpell:
                if (Has(NwRules.FeatHardinessSpells)) bonus += 2;
                break;
            case NwRules.SaveTypeMind:
                if (Has(NwRules.FeatStillMind)) bonus += 2;
                if (Has(NwRules.FeatHardinessEnchantments)) bonus += 2;
                break;
            case NwRules.SaveTypeFear:
                if (Has(NwRules.FeatFearless)) bonus += 2;
                if (Has(NwRules.FeatAuraOfCourage)) bonus += 4;
                break;
            case NwRules.SaveTypeTrap:
                if (Has(NwRules.FeatDeneirsEye)) bonus += 2;
                break;
            case NwRules.SaveTypeDeath:
                if (Has(NwRules.FeatStrongSoul)) bonus += 1;
                break;
        }
        return bonus;
    }

    /// <summary>The saving throw types worn save properties name, by the item property constant's word and the save type's.</summary>
    private static readonly (string Item, string Save)[] SaveElements =
    {
        ("MINDAFFECTING", "MIND_SPELLS"), ("POISON", "POISON"), ("DISEASE", "DISEASE"), ("FEAR", "FEAR"),
        ("SONIC", "SONIC"), ("ACID", "ACID"), ("FIRE", "FIRE"), ("ELECTRICAL", "ELECTRICITY"),
        ("POSITIVE", "POSITIVE"), ("NEGATIVE", "NEGATIVE"), ("DEATH", "DEATH"), ("COLD", "COLD"),
        ("DIVINE", "DIVINE"),
    };

    /// <summary>
    /// The total raise and lowering of a save against a save type, as positive amounts not yet
    /// limited: saving throw effects for that save (or all saves) and type (or all types) that
    /// apply against <paramref name="versus"/>, and worn save properties.
    /// </summary>
    public static (int Bonus, int Penalty) SaveAdjustments(World w, Creature c, int save, int saveType, GameObject? versus)
    {
        int bonus = 0, penalty = 0;
        foreach (var e in c.Effects)
        {
            if (e.Type is not (NwRules.EffectSavingThrowIncrease or NwRules.EffectSavingThrowDecrease)) continue;
            if (e.Ints[0] != NwRules.SaveAll && e.Ints[0] != save) continue;
            if (e.Ints[2] != NwRules.SaveTypeAll && e.Ints[2] != saveType) continue;
            if (!EffectQueries.AppliesVersus(e, versus)) continue;
            if (e.Type == NwRules.EffectSavingThrowIncrease) bonus += Math.Max(0, e.Ints[1]);
            else penalty += Math.Max(0, e.Ints[1]);
        }
        EffectConstants? k = null;
        foreach (var (_, _, ip) in EquippedProperties(c))
        {
            if (ip.Type is not (NwRules.IpSaveBonus or NwRules.IpSaveBonusSpecific or NwRules.IpDecreasedSaves or NwRules.IpDecreasedSavesSpecific)) continue;
            k ??= EffectConstants.Of(w);
            bool applies = ip.Type is NwRules.IpSaveBonusSpecific or NwRules.IpDecreasedSavesSpecific
                ? ip.SubType == k["IP_CONST_SAVEBASETYPE_" + (save == NwRules.SaveFort ? "FORTITUDE" : save == NwRules.SaveReflex ? "REFLEX" : "WILL")]
                : ip.SubType == k["IP_CONST_SAVEVS_UNIVERSAL"]
                  || SaveElements.Any(s => ip.SubType == k["IP_CONST_SAVEVS_" + s.Item] && saveType == k["SAVING_THROW_TYPE_" + s.Save]);
            if (!applies) continue;
            int value = Math.Abs(PropertyValue(w, ip));
            if (ip.Type is NwRules.IpSaveBonus or NwRules.IpSaveBonusSpecific) bonus += value;
            else penalty += value;
        }
        return (bonus, penalty);
    }

    /// <summary>
    /// Rolls a saving throw: 2 when the object is immune to the save type, otherwise 1 for a
    /// success and 0 for a failure. A natural 20 always succeeds and a natural 1 always fails.
    /// <paramref name="dice"/> gives 0 to n-1 for n sides.
    /// </summary>
    public static int RollSave(World w, GameObject o, int save, int dc, int saveType, GameObject? versus, Func<int, int>? dice = null)
    {
        int immunity = ImmunityForSaveType(saveType);
        if (o is Creature c && immunity != NwRules.ImmunityNone && IsImmune(w, c, immunity, versus)) return 2;
        int roll = (dice ?? Random.Shared.Next)(20) + 1;
        if (roll == 20) return 1;
        if (roll == 1) return 0;
        return roll + SavingThrow(w, o, save, saveType, versus) >= dc ? 1 : 0;
    }

    /// <summary>The immunity that covers a save type; none for the others.</summary>
    public static int ImmunityForSaveType(int saveType) => saveType switch
    {
        NwRules.SaveTypeMind => NwRules.ImmunityMind,
        NwRules.SaveTypePoison => NwRules.ImmunityPoison,
        NwRules.SaveTypeDisease => NwRules.ImmunityDisease,
        NwRules.SaveTypeFear => NwRules.ImmunityFear,
        NwRules.SaveTypeTrap => NwRules.ImmunityTrap,
        NwRules.SaveTypeDeath => NwRules.ImmunityDeath,
        NwRules.SaveTypeParalysis => NwRules.ImmunityParalysis,
        _ => NwRules.ImmunityNone,
    };

    // ---- immunity ------------------------------------------------------------------------------

    /// <summary>Whether the creature is immune to an immunity type against <paramref name="versus"/>: by its rules, effects and items.</summary>
    public static bool IsImmune(World w, Creature c, int immunityType, GameObject? versus = null)
        => EffectImmunity.IsImmune(w, c, immunityType, versus);

    /// <summary>
    /// The immunities the creature's own feats give: venom immunity and diamond body against
    /// poison, divine health and purity of body against disease, the elves' immunity to sleep and
    /// the aura of courage against fear.
    /// </summary>
    public static bool IsImmuneByRules(World w, Creature c, int immunityType, GameObject? versus)
    {
        bool Has(int feat) => c.Feats.Contains(feat);
        return immunityType switch
        {
            NwRules.ImmunityPoison => Has(NwRules.FeatVenomImmunity) || Has(NwRules.FeatDiamondBody),
            NwRules.ImmunityDisease => Has(NwRules.FeatDivineHealth) || Has(NwRules.FeatPurityOfBody),
            NwRules.ImmunitySleep => Has(NwRules.FeatImmunityToSleep),
            NwRules.ImmunityFear => Has(NwRules.FeatAuraOfCourage),
            _ => false,
        };
    }

    /// <summary>
    /// The final say on an immunity once overrides are set: a positive chance (the target's for
    /// its own immunity, or the other creature's for what it does) lets an immunity be bypassed,
    /// a negative one makes a creature without the immunity immune, each by that percentage.
    /// </summary>
    public static bool BypassImmunity(World w, Creature c, int immunityType, Creature? versus, bool immune)
    {
        int chance = (c.Overrides?.BypassImmunity.GetValueOrDefault(-immunityType) ?? 0)
                     + (versus?.Overrides?.BypassImmunity.GetValueOrDefault(immunityType) ?? 0);
        chance = Math.Clamp(chance, -100, 100);
        if (chance == 0) return immune;
        bool hit = Random.Shared.Next(100) < Math.Abs(chance);
        return immune ? !(chance > 0 && hit) : chance < 0 && hit;
    }

    /// <summary>
    /// The creature's spell resistance: the best of its spell resistance effects, worn properties,
    /// the monk's diamond soul (10 + monk levels) and a pinned value, raised by 2 for each epic
    /// improved spell resistance rank and lowered by spell resistance decreases. Never below 0.
    /// </summary>
    public static int SpellResistance(World w, Creature c)
    {
        int best = c.Overrides?.SpellResistance ?? 0;
        int decrease = 0;
        foreach (var e in c.Effects)
        {
            if (e.Type == NwRules.EffectSpellResistanceIncrease) best = Math.Max(best, e.Ints[0]);
            else if (e.Type == NwRules.EffectSpellResistanceDecrease) decrease += Math.Max(0, e.Ints[0]);
        }
        foreach (var (_, _, ip) in EquippedProperties(c))
            if (ip.Type == NwRules.IpSpellResistance) best = Math.Max(best, PropertyValue(w, ip));
        if (c.Feats.Contains(NwRules.FeatDiamondSoul)) best = Math.Max(best, 10 + ClassLevel(c, NwRules.ClassMonk));
        for (int f = NwRules.FeatEpicImprovedSr10; f >= NwRules.FeatEpicImprovedSr1; f--)
            if (c.Feats.Contains(f)) { best += 2 * (f - NwRules.FeatEpicImprovedSr1 + 1); break; }
        return Math.Max(0, best - decrease);
    }

    // ---- conditions ----------------------------------------------------------------------------

    /// <summary>Hasted by an effect or a worn haste property, and not slowed.</summary>
    public static bool IsHasted(Creature c)
        => (EffectQueries.Has(c, NwRules.EffectHaste) || EquippedProperties(c).Any(p => p.Property.Type == NwRules.IpHaste))
           && !EffectQueries.Has(c, NwRules.EffectSlow);

    /// <summary>Slowed, and not hasted.</summary>
    public static bool IsSlowed(Creature c)
        => EffectQueries.Has(c, NwRules.EffectSlow)
           && !EffectQueries.Has(c, NwRules.EffectHaste) && !EquippedProperties(c).Any(p => p.Property.Type == NwRules.IpHaste);

    /// <summary>Paralysed, stunned, asleep, petrified or held by a cutscene: unable to act.</summary>
    public static bool IsHelpless(Creature c) => c.Effects.Any(e => e.Type is NwRules.EffectParalyze or NwRules.EffectStunned
        or NwRules.EffectSleep or NwRules.EffectPetrify or NwRules.EffectCutsceneParalyze);
}
