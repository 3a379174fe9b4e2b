/*
 * Ten weapon feat ids, 0 to 9, in focus, specialization and critical tiers plus WeaponOfChoice.
 */
namespace WelleDex.Game.Combat;

public enum WeaponFeat
{
    Focus = 0,
    EpicFocus = 1,
    GreaterFocus = 2,
    Specialization = 3,
    EpicSpecialization = 4,
    GreaterSpecialization = 5,
    ImprovedCritical = 6,
    OverwhelmingCritical = 7,
    DevastatingCritical = 8,
    WeaponOfChoice = 9,
}
