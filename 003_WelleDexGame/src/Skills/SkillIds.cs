/*
 * Holds numeric constants for the skill system: skill indices, trap sub-skill markers, skill-use
 * action codes, modes, and item property, feat, class, race, effect, disturb, size and localized
 * string reference IDs. Each group is its own ID space, and values repeat across groups (8 is
 * MoveSilently, ActionDisableTrap, ClassRogue and RaceAnimal), so a number only has meaning next
 * to the group it came from. Being const, the values are compiled into any code that uses them.
 */
namespace WelleDex.Game.Skills;

/// <summary>
/// Skill indices and related action, mode, item property, feat, class,
/// race, effect, size and StrRef constants used by the skill system.
/// </summary>
public static class SkillIds
{
    /// <summary>
    /// Skill indices form the unbroken range 0 through 24, 25 values in all, so a new skill added
    /// at 25 keeps the range contiguous.
    /// </summary>
    public const int AnimalEmpathy = 0;
    public const int Concentration = 1;
    public const int DisableTrap = 2;
    public const int Discipline = 3;
    public const int Heal = 4;
    public const int Hide = 5;
    public const int Listen = 6;
    public const int Lore = 7;
    public const int MoveSilently = 8;
    public const int OpenLock = 9;
    public const int Parry = 10;
    public const int Perform = 11;
    public const int Persuade = 12;
    public const int PickPocket = 13;
    public const int Search = 14;
    public const int SetTrap = 15;
    public const int Spellcraft = 16;
    public const int Spot = 17;
    public const int Taunt = 18;
    public const int UseMagicDevice = 19;
    public const int Appraise = 20;
    public const int Tumble = 21;
    public const int CraftTrap = 22;
    public const int Bluff = 23;
    public const int Intimidate = 24;
    /// <summary>Sub-skill marker meaning "flag trap".</summary>
    public const int SubSkillFlagTrap = 100;
    /// <summary>Sub-skill marker meaning "recover trap".</summary>
    public const int SubSkillRecoverTrap = 101;
    /// <summary>Sub-skill marker meaning "examine trap".</summary>
    public const int SubSkillExamineTrap = 102;
    /// <summary>Sub-skill of a plain disarm: none of the markers above.</summary>
    public const int SubSkillDisableTrap = 0;

    // Skill-use action codes.
    public const int ActionDisableTrap = 8;
    /// <summary>
    /// Trap action codes run 8 through 12 without gaps, with ActionOpenLock next at 13; after that
    /// the codes skip, so none can be worked out by adding an offset to another.
    /// </summary>
    public const int ActionRecoverTrap = 9;
    public const int ActionFlagTrap = 10;
    public const int ActionExamineTrap = 11;
    public const int ActionSetTrap = 12;
    public const int ActionOpenLock = 13;
    public const int ActionAnimalEmpathy = 16;
    public const int ActionTaunt = 18;
    public const int ActionHeal = 33;
    public const int ActionPickPocket = 34;
    /// <summary>
    /// 65535 is the largest unsigned 16-bit value, far above every real action code here.
    /// </summary>
    public const int ActionInvalid = 65535;

    /// <summary>
    /// Modes are a small index space of their own, 0 to 2, separate from skill and action numbers.
    /// </summary>
    public const int ModeDetect = 0;
    public const int ModeStealth = 1;
    public const int ModeParry = 2;

    // ---- ItemProperty positions ------------------------------------

    public const int IpUseLimitationAlignmentGroup = 62;
    /// <summary>
    /// The four use-limitation positions sit one after another, 62 through 65, but thieves' tools,
    /// trap and healer's kit positions lie outside that run.
    /// </summary>
    public const int IpUseLimitationClass = 63;
    public const int IpUseLimitationRacialType = 64;
    public const int IpUseLimitationSpecificAlignment = 65;
    public const int IpThievesTools = 55;
    public const int IpTrap = 70;
    public const int IpHealersKit = 80;

    // ---- Feat positions ---------------------------------------------

    public const int FeatImprovedParry   = 18;
    /// <summary>
    /// Feat positions are separate values with no order or spacing between them.
    /// </summary>
    public const int FeatTracklessStep   = 201;
    public const int FeatSkillMastery    = 225;
    public const int FeatKeenSense       = 240;
    public const int FeatBullheaded      = 380;
    public const int FeatHideInPlainSight = 433;

    // ---- Class / race / effect type IDs ----------------------------

    public const int ClassRogue = 8;
    /// <summary>
    /// Race IDs overlap class IDs in value, so RaceAnimal and ClassRogue are both 8.
    /// </summary>
    public const int RaceAnimal = 8;
    public const int RaceBeast = 9;
    public const int RaceMagicalBeast = 19;
    public const int EffectDominated = 26;
    public const int EffectPoison = 31;
    public const int EffectDisease = 32;
    public const int EffectAcDecrease = 47;
    public const int EffectSpellFailure = 82;
    public const int EffectBlindness = 67;
    public const int DisturbStolen = 2;
    /// <summary>
    /// Size IDs rise with size from 1 (tiny) to 5 (huge), so comparing two of them by value also
    /// compares their size.
    /// </summary>
    public const int SizeTiny = 1;
    public const int SizeSmall = 2;
    public const int SizeMedium = 3;
    public const int SizeLarge = 4;
    public const int SizeHuge = 5;

    // ---- Localised StrRef values -----------------------------------

    public const uint StrSkillCheck = 10484u;
    /// <summary>
    /// String references are unsigned, unlike the int IDs above.
    /// </summary>
    public const uint StrTake20 = 10485u;
    public const uint StrOpposedCheck = 10473u;
    public const uint StrStoleGold = 10421u;
    public const uint StrStoleItem = 10422u;
    public const uint StrAttemptingSteal = 10423u;
    public const uint StrStoleItemFromYou = 10424u;
    public const uint StrStoleMoneyFromYou = 10425u;
    public const uint StrNoItemsOrGold = 10690u;
    public const uint StrNotDiseasedOrPoisoned = 10688u;
    public const uint StrInvalidHealTarget = 10689u;
    public const uint StrNoStealthInCombat = 10719u;
    public const uint StrInvalidTauntTarget = 7942u;
    /// <summary>
    /// The difficulty labels are not evenly spaced (6418 and 6421 are skipped), so each one must be
    /// named directly and not worked out from StrEffortless.
    /// </summary>
    public const uint StrEffortless = 6416u;
    public const uint StrEasy = 6417u;
    public const uint StrChallenging = 6419u;
    public const uint StrVeryDifficult = 6420u;
    public const uint StrImpossible = 6422u;
}
