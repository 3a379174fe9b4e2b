/*
 * Eight attack kinds, numbered 0 to 7, with Normal as 0.
 */
namespace WelleDex.Game.Combat;

public enum AttackKind
{
    Normal = 0,
    Opportunity = 1,
    Cleave = 2,
    GreatCleave = 3,
    CircleKick = 4,
    Riposte = 5,
    Whirlwind = 6,
    Touch = 7,
}
