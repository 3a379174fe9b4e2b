/*
 * Numbers the GFF field wire types as 32-bit unsigned tags, covering integers, floats, strings,
 * references, structs, lists and vectors.
 */
namespace WelleDex.Aurora.Formats;

/// <summary>Wire type tags of a GFF field.</summary>
public enum GffType : uint
{
    Byte = 0,
    Char = 1,
    Word = 2,
    Short = 3,
    DWord = 4,
    Int = 5,
    DWord64 = 6,
    Int64 = 7,
    Float = 8,
    Double = 9,
    ExoString = 10,
    ResRef = 11,
    LocString = 12,
    Void = 13,
    Struct = 14,
    List = 15,
    Orientation = 16,
    Vector = 17,
}
