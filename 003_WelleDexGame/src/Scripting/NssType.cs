/*
 * Script value types stored in a byte, Void 0 to Json 14; the numbers differ from NwnxType, where
 * Object is 2 rather than 4.
 */
namespace WelleDex.Game.Scripting;

public enum NssType : byte
{
    Void = 0,
    Int = 1,
    Float = 2,
    String = 3,
    Object = 4,
    Vector = 5,
    Action = 6,
    Effect = 7,
    Event = 8,
    Location = 9,
    Talent = 10,
    ItemProperty = 11,
    SqlQuery = 12,
    Cassowary = 13,
    Json = 14,
}
