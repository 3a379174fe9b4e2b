/*
 * Save slot kinds Manual, Quick and Auto, numbered 0 to 2.
 */
namespace WelleDex.Game.SaveGames;

public enum SaveSlotKind
{
    Manual = 0,
    Quick = 1,
    Auto = 2,
}
