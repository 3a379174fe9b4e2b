/*
 * Mirrors NwnReader on the output side: each typed integer helper widens its value to long and
 * passes it to the single abstract WriteInteger, along with the wire type that names the field,
 * and a concrete writer such as NwnWsWriter decides the bytes. Structs write their own fields
 * through WriteStruct, and ToArray returns whatever has been written so far.
 */
namespace WelleDex.Net.Nwn.Wire;

/// <summary>See <see cref="NwnReader"/>.</summary>
public abstract class NwnWriter
{
    protected NwnWriter(INwnContext context) => Context = context;
    public INwnContext Context { get; }

    /// <summary>
    /// The bits argument is passed through unchanged; the concrete writer decides what to do with
    /// it.
    /// </summary>
    public void WriteByte(byte value, int bits = 0) => WriteInteger(NwnWireType.Byte, value, bits);
    public void WriteChar(sbyte value, int bits = 0) => WriteInteger(NwnWireType.Char, value, bits);
    public void WriteWord(ushort value, int bits = 0) => WriteInteger(NwnWireType.Word, value, bits);
    public void WriteShort(short value, int bits = 0) => WriteInteger(NwnWireType.Short, value, bits);
    public void WriteDword(uint value, int bits = 0) => WriteInteger(NwnWireType.Dword, value, bits);
    public void WriteInt(int value, int bits = 0) => WriteInteger(NwnWireType.Int, value, bits);
    /// <summary>
    /// The cast keeps all 64 bits, so a value above long.MaxValue travels as a negative long and
    /// ReadDword64 casts it back to the same ulong.
    /// </summary>
    public void WriteDword64(ulong value, int bits = 0) => WriteInteger(NwnWireType.Dword64, (long)value, bits);
    public void WriteInt64(long value, int bits = 0) => WriteInteger(NwnWireType.Int64, value, bits);
    /// <summary>See <see cref="NwnReader.ReadObjectId"/>.</summary>
    public void WriteObjectId(uint value) => WriteInteger(NwnWireType.ObjectId, value);

    public abstract void WriteBool(bool value);
    public abstract void WriteInteger(NwnWireType type, long value, int bits = 0);
    /// <summary>See <see cref="NwnReader.ReadInteger()"/>.</summary>
    public void WriteInteger(long value) => WriteInteger(NwnWireType.Int, value);
    public abstract void WriteFloat(float value, NwnFloatEncoding encoding = default);
    public abstract void WriteDouble(double value);
    public abstract void WriteResRef(string value);
    public abstract void WriteString(string value);
    public abstract void WriteVoid(byte[] value);
    public abstract void WriteJson(string value);
    public abstract void WriteLocString(NwnLocString value);
    public abstract byte[] ToArray();

    /// <summary>The struct writes its own fields into this writer; the mirror of
    /// <see cref="NwnReader.ReadStruct{T}"/>.</summary>
    public void WriteStruct(INwnStruct value) => value.Write(this);
}
