namespace WelleDex.Net.Nwn.Wire;

/// <summary>Typed, sequential access to one message body.</summary>
public abstract class NwnReader
{
    protected NwnReader(INwnContext context) => Context = context;
    public INwnContext Context { get; }
    public bool AtEnd => Position >= Length;

    /// <summary>Integer reads, each naming the wire type of its field; a reader such as
    /// <see cref="NwnWsReader"/> verifies that type.</summary>
    public byte ReadByte(int bits = 0) => (byte)ReadInteger(NwnWireType.Byte, bits);
    public sbyte ReadChar(int bits = 0) => (sbyte)ReadInteger(NwnWireType.Char, bits);
    public ushort ReadWord(int bits = 0) => (ushort)ReadInteger(NwnWireType.Word, bits);
    public short ReadShort(int bits = 0) => (short)ReadInteger(NwnWireType.Short, bits);
    public uint ReadDword(int bits = 0) => (uint)ReadInteger(NwnWireType.Dword, bits);
    public int ReadInt(int bits = 0) => (int)ReadInteger(NwnWireType.Int, bits);
    /// <summary>
    /// The cast reinterprets the signed 64-bit read, so -1 comes back as ulong.MaxValue, mirroring
    /// WriteDword64.
    /// </summary>
    public ulong ReadDword64(int bits = 0) => (ulong)ReadInteger(NwnWireType.Dword64, bits);
    public long ReadInt64(int bits = 0) => ReadInteger(NwnWireType.Int64, bits);
    /// <summary>An object id — read as <see cref="NwnWireType.ObjectId"/>, not as the
    /// <see cref="NwnWireType.Dword"/> it shares a width with.</summary>
    public uint ReadObjectId() => (uint)ReadInteger(NwnWireType.ObjectId);

    public abstract int Position { get; }
    public abstract int Length { get; }
    public abstract bool ReadBool();
    /// <summary>
    /// Every typed read above funnels through here. bits is passed through untouched, and a reader
    /// may ignore it.
    /// </summary>
    public abstract long ReadInteger(NwnWireType type, int bits = 0);
    /// <summary>An integer whose field names no wire type: a 32-bit <see cref="NwnWireType.Int"/>,
    /// as <see cref="NwnWriter.WriteInteger(long)"/> writes it.</summary>
    public long ReadInteger() => ReadInteger(NwnWireType.Int);
    public abstract float ReadFloat(NwnFloatEncoding encoding = default);
    public abstract double ReadDouble();
    public abstract string ReadResRef();
    public abstract string ReadString();
    public abstract byte[] ReadVoid();
    public abstract string ReadJson();
    public abstract NwnLocString ReadLocString();

    /// <summary>A struct constructs its own default instance and reads its own fields.</summary>
    public T ReadStruct<T>() where T : INwnStruct, new()
    {
        // The struct's own Read decides the field order, so it must read exactly what its Write
        // wrote.
        var value = new T();
        value.Read(this);
        return value;
    }
}
