/*
 * Fourteen value type codes, 0 to 13, for scalars, objects and engine handles.
 */
namespace WelleDex.Game.Nwnx;

public enum NwnxType
{
    Int = 0,
    Float = 1,
    Object = 2,
    String = 3,
    Vector = 4,
    Location = 5,
    Effect = 6,
    ItemProperty = 7,
    Json = 8,
    Action = 9,
    Event = 10,
    Talent = 11,
    SqlQuery = 12,
    Cassowary = 13,
}
