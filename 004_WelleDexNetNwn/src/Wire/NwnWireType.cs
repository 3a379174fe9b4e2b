/*
 * Lists the value kinds a packet payload can hold.
 */
namespace WelleDex.Net.Nwn.Wire;

public enum NwnWireType : byte
{
    /// <summary>
    /// Numbering starts at 1, so Bool is 2 and LocString is 18.
    /// </summary>
    Bits = 1,
    Bool,
    Byte,
    Char,
    Word,
    Short,
    Dword,
    Int,
    Dword64,
    Int64,
    Float,
    Double,
    ResRef,
    String,
    VoidPtr,
    Json,
    ObjectId,
    LocString,
}
