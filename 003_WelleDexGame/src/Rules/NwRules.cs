/*
 * Holds fixed integer ids for abilities, effect kinds, save, immunity and AC types, item
 * properties, classes, races, skills, feats and metamagic, grouped by the table or field they
 * index. It also has two lookups: one turns a single metamagic flag into its level cost, the other
 * a three-letter ability label into its index. Values in different groups overlap, so a constant
 * is only meaningful against the field it was written for.
 */
namespace WelleDex.Game.Rules;

/// <summary>
/// Neverwinter Nights engine rule constants.
/// </summary>
public static class NwRules
{
    // ability indices
    public const int AbilityStr = 0, AbilityDex = 1, AbilityCon = 2, AbilityInt = 3, AbilityWis = 4, AbilityCha = 5;

    // effect kinds handled by the effect engine
    public const int EffectTemporaryHitpoints = 9;
    /// <summary>
    /// These values are compared with an effect's Type, so the number is the identity; a new kind
    /// must not reuse a value already used in either effect block.
    /// </summary>
    public const int EffectImmunity = 15;
    public const int EffectCurse = 33;
    public const int EffectAbilityIncrease = 38, EffectAbilityDecrease = 39;
    public const int EffectAttackIncrease = 40, EffectAttackDecrease = 41;
    public const int EffectAcIncrease = 46, EffectAcDecrease = 47;
    public const int EffectSavingThrowIncrease = 50, EffectSavingThrowDecrease = 51;
    /// <summary>
    /// CreatureOverrides.IsSpellResistanceEffect matches exactly these two kinds.
    /// </summary>
    public const int EffectSpellResistanceIncrease = 52, EffectSpellResistanceDecrease = 53;
    public const int EffectSkillIncrease = 54, EffectSkillDecrease = 55;
    public const int EffectNegativeLevel = 61;
    public const int EffectPolymorph = 62;
    public const int EffectBonusFeat = 88;

    // effect kinds for condition status
    public const int EffectEntangle = 11;
    /// <summary>
    /// Condition kinds use the same numbering as the engine block above and interleave with it:
    /// Entangle 11 and Haste 36 fall between engine kinds.
    /// </summary>
    public const int EffectArcaneSpellFailure = 18;
    public const int EffectFrightened = 25;
    public const int EffectParalyze = 27;
    public const int EffectStunned = 29;
    public const int EffectSleep = 30;
    public const int EffectTurned = 35;
    /// <summary>
    /// Haste, Slow and the two movement-speed kinds below are the set
    /// CreatureOverrides.IsSpeedEffect checks, so adding or removing any of them changes the
    /// movement-factor stamp.
    /// </summary>
    public const int EffectHaste = 36;
    public const int EffectSlow = 37;
    public const int EffectDarkness = 58;
    public const int EffectBlindness = 67;
    public const int EffectPetrify = 79;
    public const int EffectCutsceneParalyze = 80;
    public const int EffectCutsceneImmobilize = 84;
    /// <summary>
    /// These are 48 and 49, which sit numerically between the AC kinds (46–47) and the saving-throw
    /// kinds (50–51) of the block above.
    /// </summary>
    public const int EffectMovementSpeedIncrease = 48;
    public const int EffectMovementSpeedDecrease = 49;

    // AC bonus types
    public const int AcDodge = 0, AcNatural = 1, AcArmour = 2, AcShield = 3, AcDeflection = 4;
    /// <summary>
    /// This lies outside the 0–4 range of the AC bonus types above, so it cannot collide with one
    /// of them.
    /// </summary>
    public const int AcVsDamageTypeAll = 4103;

    // saving-throw types
    public const int SaveAll = 0, SaveFort = 1, SaveReflex = 2, SaveWill = 3;

    // save types
    public const int SaveTypeAll = 0;
    /// <summary>
    /// Save types are numbered apart from saving-throw types: SaveTypeAll and SaveAll are both 0,
    /// and 1–3 mean Mind, Poison, Disease here but Fort, Reflex, Will there.
    /// </summary>
    public const int SaveTypeMind = 1, SaveTypePoison = 2, SaveTypeDisease = 3, SaveTypeFear = 4;
    public const int SaveTypeSonic = 5, SaveTypeAcid = 6, SaveTypeFire = 7, SaveTypeElectricity = 8;
    public const int SaveTypePositive = 9, SaveTypeNegative = 10, SaveTypeDeath = 11, SaveTypeCold = 12;
    public const int SaveTypeDivine = 13, SaveTypeTrap = 14, SaveTypeSpell = 15;
    public const int SaveTypeGood = 16, SaveTypeEvil = 17, SaveTypeLaw = 18, SaveTypeChaos = 19;
    public const int SaveTypeParalysis = 20;

    // immunity types
    public const int ImmunityNone = 0;
    /// <summary>
    /// ImmunityMind and SaveTypeMind are both 1, but ImmunityTrap is 5 while SaveTypeTrap is 14, so
    /// an immunity id cannot stand in for a save type.
    /// </summary>
    public const int ImmunityMind = 1, ImmunityPoison = 2, ImmunityDisease = 3, ImmunityFear = 4;
    public const int ImmunityTrap = 5, ImmunityParalysis = 6, ImmunityEntangle = 10;
    /// <summary>
    /// ImmunitySlow (9) is listed after ImmunityEntangle (10), so this list is not in numeric
    /// order.
    /// </summary>
    public const int ImmunitySlow = 9;
    public const int ImmunitySleep = 13;
    public const int ImmunityAbilityDecrease = 19;
    public const int ImmunityMovementSpeedDecrease = 24;
    public const int ImmunityKnockdown = 28;
    public const int ImmunityNegativeLevel = 29;
    public const int ImmunitySneakAttack = 30;
    public const int ImmunityCriticalHit = 31;
    public const int ImmunityDeath = 32;

    // item property types
    public const int IpAbilityBonus = 0;
    public const int IpAcBonus = 1;
    public const int IpAcBonusVsAlignmentGroup = 2;
    public const int IpAcBonusVsDamageType = 3;
    public const int IpAcBonusVsRacialGroup = 4;
    public const int IpAcBonusVsSpecificAlignment = 5;
    public const int IpBonusFeat = 12;
    public const int IpBonusSpellSlot = 13;
    public const int IpDecreasedAbility = 27;
    public const int IpDecreasedAc = 28;
    public const int IpDecreasedSkill = 29;
    public const int IpImmunityMisc = 37;
    public const int IpSpellResistance = 39;
    public const int IpSaveBonus = 40;
    public const int IpSaveBonusSpecific = 41;
    public const int IpMindBlank = 46;
    /// <summary>
    /// IpHaste (35) and IpBaseItemWeightReduction (11) are out of numeric order in this list, so
    /// look values up by name rather than by position.
    /// </summary>
    public const int IpHaste = 35;
    public const int IpDecreasedSaves = 49;
    public const int IpDecreasedSavesSpecific = 50;
    public const int IpSkillBonus = 52;
    public const int IpFreedomOfMovement = 75;
    public const int IpWeightIncrease = 81;
    public const int IpBaseItemWeightReduction = 11;
    public const int IpArcaneSpellFailure = 84;

    // alignment groups
    public const int AlignAll = 0, AlignNeutral = 1, AlignLawful = 2, AlignChaotic = 3, AlignGood = 4, AlignEvil = 5;

    // talent types
    public const int TalentSpell = 0, TalentFeat = 1, TalentSkill = 2;

    // associate types
    public const int AssociateCompanion = 2;
    public const int AssociateFamiliar = 3;

    // classes.2da row indexes
    public const int ClassBarbarian = 0, ClassBard = 1, ClassCleric = 2, ClassDruid = 3,
        ClassFighter = 4, ClassMonk = 5, ClassPaladin = 6, ClassRanger = 7, ClassRogue = 8,
        ClassSorcerer = 9, ClassWizard = 10;
    /// <summary>
    /// Prestige class rows are not contiguous, so a range check from ClassBarbarian to ClassWizard
    /// (0–10) covers only the eleven classes named above.
    /// </summary>
    public const int ClassShadowdancer = 27, ClassBlackguard = 31, ClassPaleMaster = 34,
        ClassDwarvenDefender = 36, ClassDragonDisciple = 37;

    public const int ClassInvalid = 255;

    // racialtypes.2da
    public const int RacialTypeInvalid = 28;
    public const int RacialTypeUndead = 24;

    // skills.2da
    public const int SkillTumble = 21;
    public const int SkillAll = 255;

    // feats.2da
    public const int FeatAlertness = 0;
    /// <summary>
    /// These are row indexes into feats.2da, and the list is not wholly in numeric order;
    /// FeatStonecunning (227) follows the epic ranges.
    /// </summary>
    public const int FeatDodge = 10;
    public const int FeatExtraTurning = 13;
    public const int FeatGreatFortitude = 14;
    public const int FeatIronWill = 22;
    public const int FeatLightningReflexes = 24;
    public const int FeatStunningFist = 39;
    public const int FeatToughness = 40;
    public const int FeatAnimalCompanion = 199;
    public const int FeatVenomImmunity = 203;
    public const int FeatStillMind = 208;
    public const int FeatPurityOfBody = 209;
    public const int FeatDiamondBody = 214;
    public const int FeatDiamondSoul = 215;
    public const int FeatDivineGrace = 217;
    public const int FeatDivineHealth = 219;
    public const int FeatHardinessPoisons = 229;
    public const int FeatHardinessSpells = 230;
    public const int FeatSkillAffinityLore = 234;
    public const int FeatImmunityToSleep = 235;
    public const int FeatHardinessEnchantments = 236;
    public const int FeatSkillAffinityListen = 237;
    public const int FeatSkillAffinitySearch = 238;
    public const int FeatSkillAffinitySpot = 239;
    public const int FeatSkillAffinityConcentration = 243;
    public const int FeatPartialAffinityListen = 244;
    public const int FeatPartialAffinitySearch = 245;
    public const int FeatPartialAffinitySpot = 246;
    public const int FeatSkillAffinityMoveSilently = 247;
    public const int FeatLucky = 248;
    public const int FeatFearless = 249;
    public const int FeatBardSongs = 257;
    public const int FeatMonkAcBonus = 260;
    public const int FeatTurnUndead = 294;
    public const int FeatAuraOfCourage = 300;
    public const int FeatSmiteEvil = 301;
    public const int FeatSummonFamiliar = 303;
    public const int FeatArtist = 378;
    public const int FeatBlooded = 379;
    public const int FeatBullheaded = 380;
    public const int FeatCourtlyMagocracy = 381;
    public const int FeatLuckOfHeroes = 382;
    public const int FeatResistPoison = 383;
    public const int FeatSilverPalm = 384;
    public const int FeatSnakeblood = 386;
    public const int FeatStealthy = 387;
    public const int FeatThug = 402;
    public const int FeatExtraStunning = 410;
    public const int FeatExtraMusic = 423;
    public const int FeatResistDisease = 426;
    public const int FeatSmiteGood = 472;
    public const int FeatDarkBlessing = 473;
    public const int FeatEpicArmorSkin = 490;
    public const int FeatEpicFortitude = 583;
    public const int FeatEpicReflexes = 585;
    public const int FeatEpicWill = 695;
    /// <summary>
    /// Only the two ends are named, and the span 699–708 holds ten ids. A check of id &gt;= 699
    /// &amp;&amp; id &lt;= 708 covers it; the toughness pair below spans 754–763 in the same way.
    /// </summary>
    public const int FeatEpicImprovedSr1 = 699, FeatEpicImprovedSr10 = 708;
    public const int FeatEpicToughness1 = 754, FeatEpicToughness10 = 763;
    public const int FeatStonecunning = 227;
    public const int FeatStrongSoul = 388;
    public const int FeatDeneirsEye = 437;
    /// <summary>
    /// ShouDodge2 (489) and ShouDodge3 (1031) are far apart, so they cannot be treated as a range.
    /// </summary>
    public const int FeatShouDodge2 = 489;
    public const int FeatShouDodge3 = 1031;
    public const int FeatBoneSkin2 = 886, FeatBoneSkin4 = 887, FeatBoneSkin6 = 888;
    public const int FeatDragonArmor = 961;

    // metamagic flags
    public const int MetaNone = 0;
    /// <summary>
    /// The flags are distinct powers of two, so they can be OR-ed into one mask, with MetaNone (0)
    /// as the empty mask.
    /// </summary>
    public const int MetaEmpower = 1;
    public const int MetaExtend = 2;
    public const int MetaMaximize = 4;
    public const int MetaQuicken = 8;
    public const int MetaSilent = 16;
    public const int MetaStill = 32;

    /// <summary>
    /// This matches the exact value only. A single flag gives its cost (MetaMaximize 4 → 3,
    /// MetaQuicken 8 → 4), but MetaNone or a combined mask such as Empower|Extend = 3 hits the
    /// default and gives 0.
    /// </summary>
    public static int MetaMagicLevels(int meta) => meta switch
    {
        MetaEmpower => 2,
        MetaExtend => 1,
        MetaMaximize => 3,
        MetaQuicken => 4,
        MetaSilent or MetaStill => 1,
        _ => 0,
    };

    /// <summary>
    /// The label is upper-cased with the invariant culture, so "dex" and "Dex" both give 1.
    /// Anything besides the six three-letter labels, such as "Strength", returns -1, and a null
    /// label throws because ToUpperInvariant is called on it.
    /// </summary>
    public static int AbilityFromLabel(string label) => label.ToUpperInvariant() switch
    {
        "STR" => AbilityStr, "DEX" => AbilityDex, "CON" => AbilityCon,
        "INT" => AbilityInt, "WIS" => AbilityWis, "CHA" => AbilityCha,
        _ => -1,
    };
}
