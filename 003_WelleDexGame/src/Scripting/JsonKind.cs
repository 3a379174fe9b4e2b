/*
 * Json value kinds, from Null as 0 to Array as 7.
 */
namespace WelleDex.Game.Scripting;

public enum JsonKind
{
    Null = 0,
    Bool = 1,
    Int = 2,
    UInt = 3,
    Float = 4,
    String = 5,
    Object = 6,
    Array = 7,
}
