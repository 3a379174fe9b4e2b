/*
 * Collects the integer constants that combat code compares against: effect type ids (AttackAction
 * matches an effect's Type against EffectSanctuary), damage bit flags, special attack, combat mode
 * and action mode numbers, and row indices into the racialtypes, skills, baseitems and feat
 * tables. Combat modes and action modes are separate numberings: parry is 1 as a combat mode but 2
 * as an action mode, and flurry is 4 against 6, so a value from one table cannot be used in the
 * other. The arrays at the end are built once, when the static fields initialize, from inclusive
 * number ranges.
 */
using System.Numerics;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Combat
{
    /// <summary>Combat constants: effect types, damage bits, modes and table rows.</summary>
    public static class CombatK { public const int EffectEntangle = 11;
        /// <summary>
        /// Effect type ids are plain numbers, not bits, and the sequence has gaps. An effect is
        /// tested by equality with one of them, and every value in this list is distinct, so an
        /// effect matches exactly one name.
        /// </summary>
        public const int EffectDeaf = 13;
        public const int EffectCharmed = 23;
        public const int EffectConfused = 24;
        public const int EffectFrightened = 25;
        public const int EffectDominated = 26;
        public const int EffectParalyze = 27;
        public const int EffectDazed = 28;
        public const int EffectStunned = 29;
        public const int EffectSleep = 30;
        public const int EffectSilence = 34;
        public const int EffectTurned = 35;
        public const int EffectHaste = 36;
        public const int EffectSlow = 37;
        public const int EffectAttackIncrease = 40;
        public const int EffectAttackDecrease = 41;
        public const int EffectDamageIncrease = 42;
        public const int EffectDamageDecrease = 43;
        /// <summary>
        /// These three effect ids (56, 57, 58) are not the invisibility kinds further down (1, 2,
        /// 4), which use separate bit values for normal, darkness and improved, so moving between
        /// the two needs an explicit mapping.
        /// </summary>
        public const int EffectInvisibility = 56;
        public const int EffectImprovedInvisibility = 57;
        public const int EffectDarkness = 58;
        public const int EffectNegativeLevel = 61;
        public const int EffectPolymorph = 62;
        /// <summary>
        /// AttackAction looks for this id in a creature target's effect list. When it is present
        /// and the attacker fails the sanctuary check, the attack ends and the attacker's combat
        /// stops.
        /// </summary>
        public const int EffectSanctuary = 63;
        public const int EffectTrueSeeing = 64;
        public const int EffectSeeInvisible = 65;
        public const int EffectTimeStop = 66;
        public const int EffectBlindness = 67;
        public const int EffectUltravision = 70;
        public const int EffectMissChance = 71;
        public const int EffectConcealment = 72;
        /// <summary>
        /// Petrify and cutscene paralysis have their own ids (79, 80), apart from EffectParalyze
        /// (27), so a check for 27 does not match either of them.
        /// </summary>
        public const int EffectPetrify = 79;
        public const int EffectCutsceneParalyze = 80;
        public const int EffectEthereal = 81;
        public const int EffectKnockdown = 98;
        public const int EffectModifyAttacks = 99;

        /// <summary>
        /// Three consecutive values from zero, for the misc, on-hand and off-hand attack bonus
        /// kinds.
        /// </summary>
        public const int AttackBonusMisc = 0,
            AttackBonusOnHand = 1,
            AttackBonusOffHand = 2;
        /// <summary>
        /// Miss-chance kinds are sequential numbers, not bits, so OR-ing them yields no named
        /// value: 1 | 2 is 3.
        /// </summary>
        public const int MissNormal = 0;
        public const int MissVsRanged = 1;
        public const int MissVsMelee = 2;
        /// <summary>
        /// Invisibility kinds are distinct powers of two, unlike the miss values above, so each has
        /// its own bit and a mask tests for it: normal | improved is 5 and still shows both. The
        /// damage bits below work the same way; PhysicalDamage is 0x0007, the three weapon bits
        /// together, so value &amp; PhysicalDamage is nonzero for any physical type.
        /// </summary>
        public const int InvisibilityNormal = 1;
        public const int InvisibilityDarkness = 2;
        public const int InvisibilityImproved = 4;

        /// <summary>Damage type bits.</summary>
        public const int DamageBludgeoning = 0x0001,
            DamagePiercing = 0x0002,
            DamageSlashing = 0x0004,
            DamageMagical = 0x0008,
            DamageAcid = 0x0010,
            DamageCold = 0x0020,
            DamageDivine = 0x0040,
            DamageElectrical = 0x0080,
            DamageFire = 0x0100,
            DamageNegative = 0x0200,
            DamagePositive = 0x0400,
            DamageSonic = 0x0800,
            DamageBaseWeapon = 0x1000,
            PhysicalDamage = DamageBludgeoning | DamagePiercing | DamageSlashing;

        /// <summary>
        /// Special attack ids run from 0 to 10, with SpecialNone at 0. The flurry and rapid shot
        /// ids here (9, 10) differ from the combat mode numbers (4, 5) and the action mode numbers
        /// (6, 7) that share those names.
        /// </summary>
        public const int SpecialNone = 0,
            SpecialCalledShotLeg = 1,
            SpecialCalledShotArm = 2,
            SpecialSap = 3,
            SpecialDisarm = 4,
            SpecialImprovedDisarm = 5,
            SpecialKnockdown = 6,
            SpecialImprovedKnockdown = 7,
            SpecialStunningFist = 8,
            SpecialFlurry = 9,
            SpecialRapidShot = 10;

        /// <summary>Combat mode values.</summary>
        public const int CombatModeNone = 0,
            CombatModeParry = 1,
            CombatModePowerAttack = 2,
            CombatModeImprovedPowerAttack = 3,
            CombatModeFlurry = 4,
            CombatModeRapidShot = 5,
            CombatModeExpertise = 6,
            CombatModeImprovedExpertise = 7,
            CombatModeDefensiveCasting = 8,
            CombatModeDirtyFighting = 9,
            CombatModeDefensiveStance = 10;

        /// <summary>Action mode ids (engine mode numbers, not feat ids).</summary>
        public const int ModeDetect = 0,
            ModeStealth = 1,
            ModeParry = 2,
            ModePowerAttack = 3,
            ModeImprovedPowerAttack = 4,
            ModeCounterspell = 5,
            ModeFlurry = 6,
            ModeRapidShot = 7,
            ModeExpertise = 8,
            ModeImprovedExpertise = 9,
            ModeDefensiveCast = 10,
            ModeDirtyFighting = 11;

        // racialtypes.2da rows.
        public const int RaceConstruct = 10,
            RaceGoblinoid = 12,
            RaceReptilian = 15,
            RaceOrc = 14,
            RaceGiant = 18,
            RaceUndead = 24,
            RaceOoze = 29;

        // skills.2da rows.
        public const int SkillDiscipline = 3,
            SkillParry = 10;

        // baseitems.2da rows.
        public const int BaseGloves = 36,
            BaseKama = 40,
            BaseRapier = 51,
            BaseBracer = 78;

        // baseitems.2da WeaponWield values.
        public const int WieldTwoHanded = 4,
            WieldBow = 5,
            WieldCrossbow = 6,
            WieldDouble = 8,
            WieldCreature = 9,
            WieldSling = 10,
            WieldThrown = 11;

        // Item property types.
        public const int IpEnhancement = 6,
            IpEnhancementVsAlignGroup = 7,
            IpEnhancementVsRace = 8,
            IpEnhancementVsAlign = 9,
            IpDecreasedEnhancement = 10,
            IpCastSpell = 15,
            IpDamageBonus = 16,
            IpDamageVsAlignGroup = 17,
            IpDamageVsRace = 18,
            IpDamageVsAlign = 19,
            IpDecreasedDamage = 21,
            IpHaste = 35,
            IpExtraMeleeDamageType = 33,
            IpExtraRangedDamageType = 34,
            IpKeen = 43,
            IpMighty = 45,
            IpOnHit = 48,
            IpAttackBonus = 56,
            IpAttackVsAlignGroup = 57,
            IpAttackVsRace = 58,
            IpAttackVsAlign = 59,
            IpDecreasedAttack = 60,
            IpUnlimitedAmmo = 61,
            IpMassiveCriticals = 74,
            IpMonsterDamage = 77,
            IpOnHitCastSpell = 82;

        // feat.2da rows resolved by index rather than by name.
        public const int FeatAmbidexterity = 1,
            FeatCalledShot = 5,
            FeatCleave = 6,
            FeatDeflectArrows = 8,
            FeatDisarm = 9,
            FeatDodge = 10,
            FeatImprovedDisarm = 16,
            FeatImprovedKnockdown = 17,
            FeatImprovedParry = 18,
            FeatImprovedTwoWeaponFighting = 20,
            FeatImprovedPowerAttack = 19,
            FeatPowerAttack = 28,
            FeatExpertise = 389,
            FeatImprovedExpertise = 390,
            FeatKnockdown = 23,
            FeatMobility = 26,
            FeatPointBlankShot = 27,
            FeatRapidShot = 30,
            FeatSap = 31,
            FeatStunningFist = 39,
            FeatTwoWeaponFighting = 41,
            FeatWeaponFinesse = 42,
            FeatImprovedCriticalUnarmed = 62,
            FeatWeaponFocusUnarmed = 100,
            FeatWeaponSpecializationUnarmed = 138,
            FeatUncannyDodge1 = 195,
            FeatFlurryOfBlows = 204,
            FeatKiStrike = 213,
            FeatKiStrike2 = 343,
            FeatKiStrike3 = 344,
            FeatOpportunist = 224,
            FeatBattleTrainingOrcs = 231,
            FeatBattleTrainingGoblins = 232,
            FeatBattleTrainingGiants = 233,
            FeatBattleTrainingReptilians = 242,
            FeatGoodAim = 250,
            FeatUncannyDodge2 = 251,
            FeatUncannyDodge6 = 255,
            FeatQuiveringPalm = 296,
            FeatSmiteEvil = 301,
            FeatGreatCleave = 391,
            FeatSpringAttack = 392,
            FeatBlindFight = 408,
            FeatCircleKick = 409,
            FeatRapidReload = 411,
            FeatZenArchery = 412,
            FeatDirtyFighting = 425,
            FeatHideInPlainSight = 433,
            FeatSmiteGood = 472,
            FeatEpicProwess = 584,
            FeatEpicWeaponFocusUnarmed = 630,
            FeatEpicWeaponSpecializationUnarmed = 668,
            FeatEpicKiStrike4 = 697,
            FeatEpicKiStrike5 = 698,
            FeatEpicOverwhelmingCriticalUnarmed = 720,
            FeatEpicDevastatingCriticalUnarmed = 506,
            FeatEpicSelfConcealment10 = 748,
            FeatEpicBaneOfEnemies = 855,
            FeatEpicDodge = 856,
            FeatDefensiveRoll = 223,
            FeatWhirlwindAttack = 867,
            FeatImprovedWhirlwind = 868,
            FeatIncreaseMultiplier = 883,
            FeatSuperiorWeaponFocus = 884,
            FeatKiCritical = 885,
            FeatEpicSuperiorWeaponFocus = 1071,
            FeatImprovedUnarmedStrike = 21,
            FeatEpicGreatSmiting1 = 824,
            FeatEpicGreatSmiting10 = 833,
            FeatEpicImprovedStunningFist1 = 844,
            FeatEpicImprovedStunningFist10 = 853,
            FeatEpicSelfConcealment50 = 752;

        /// <summary>
        /// Expands each (first, last) pair into the inclusive range first..last and concatenates
        /// the ranges in order, so Run((221, 221), (345, 353)) yields 221 and then 345 through 353,
        /// ten values. A pair whose last is more than one below first gives a negative count, and
        /// Enumerable.Range rejects it with an exception. The first sneak-attack chain therefore
        /// holds 20 rows, the second 15, the third 10, and DeathAttackChain 20. In FavoredEnemies
        /// every feat row equals its race row plus 261, and races 21 and 22 have no pair.
        /// </summary>
        private static int[] Run(params (int, int)[] runs) =>
            runs.SelectMany(r => Enumerable.Range(r.Item1, r.Item2 - r.Item1 + 1)).ToArray();

        /// <summary>Favored-enemy rows paired with the racialtypes.2da row of each entry.</summary>
        public static readonly (int Feat, int Race)[] FavoredEnemies =
        {
            (261, 0), (262, 1), (263, 2), (264, 3), (265, 4), (266, 5), (267, 6),
            (268, 7), (269, 8), (270, 9), (271, 10), (272, 11), (273, 12), (274, 13),
            (275, 14), (276, 15), (277, 16), (278, 17), (279, 18), (280, 19), (281, 20),
            (284, 23), (285, 24), (286, 25)
        };

        /// <summary>Sneak-attack dice feats, one chain per die size.</summary>
        public static readonly int[][] SneakAttackChains =
        {
            Run((221, 221), (345, 353), (1032, 1041)), // {1,6}
            Run((460, 462), (1007, 1018)), // {1,8}
            Run((834, 843)) // {1,10}
        };

        /// <summary>Death-attack dice feats.</summary>
        public static readonly int[] DeathAttackChain = Run((455, 459), (1004, 1006), (1019, 1030));

        /// <summary>Arrow enchantment chains.</summary>
        public static readonly (int Base, int Max, int Upgrade)[] EnchantArrowChains =
        {
            (445, 449, 1), (1045, 1059, 6)
        };
    }
}
