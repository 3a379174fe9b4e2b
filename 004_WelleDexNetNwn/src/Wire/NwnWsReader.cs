/*
 * Decodes a message body front to back with a private cursor that only moves forward. Every public
 * read first consumes and checks one wire type byte through Expect, then takes either a
 * fixed-width little-endian value or a length-prefixed run of Windows-1252 text or raw bytes
 * through Take. Fields must be read in the order they were written, because a type byte that does
 * not match the requested read throws NwnWireException.
 */
using System.Buffers.Binary;
using System.Text;
using WelleDex.Aurora;

namespace WelleDex.Net.Nwn.Wire;

/// <summary>Sequential reads off a message body, each field led by its wire type byte. Fails
/// fast on truncation or on an unexpected type byte.</summary>
public sealed class NwnWsReader(ReadOnlyMemory<byte> data, INwnContext context) : NwnReader(context)
{
    private static Encoding Text => global::WelleDex.Aurora.Text.Windows1252;

    private ReadOnlyMemory<byte> _data = data;
    private int _pos;
    public override int Position => _pos;
    public override int Length => _data.Length;

    /// <summary>The undecoded tail, from the current position.</summary>
    public ReadOnlyMemory<byte> Remaining => _data[_pos..];

    public void Skip(int count) => Take(count);

    private ReadOnlySpan<byte> Take(int n)
    {
        // Rejects negative counts and any read past the end without moving the cursor; at position
        // 10 of a 12-byte body, Take(4) throws and reports 4 bytes needed and 2 available.
        if (n < 0 || _pos + n > _data.Length)
            throw new NwnWireException($"message truncated: need {n} bytes at {_pos}, have {_data.Length - _pos}");
        var span = _data.Span.Slice(_pos, n);
        _pos += n;
        return span;
    }

    private void Expect(NwnWireType type)
    {
        var got = Take(1)[0];
        // The type byte has already been consumed, so the message reports _pos - 1, the offset
        // where it sat.
        if (got != (byte)type) throw new NwnWireException($"expected {type} at {_pos - 1}, found type byte {got}");
    }

    private uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    public override bool ReadBool()
    {
        Expect(NwnWireType.Bool);
        // Only the low bit counts: a stored 2 reads as false and a stored 3 as true.
        return (Take(1)[0] & 1) != 0;
    }

    public override long ReadInteger(NwnWireType type, int bits = 0)
    {
        Expect(type);
        // The width follows the requested type; Dword and ObjectId are read unsigned, so bytes FF
        // FF FF FF give 4294967295, while Int gives -1.
        return type switch
        {
            NwnWireType.Bool => Take(1)[0] & 1,
            NwnWireType.Byte => Take(1)[0],
            NwnWireType.Char => (sbyte)Take(1)[0],
            NwnWireType.Word => BinaryPrimitives.ReadUInt16LittleEndian(Take(2)),
            NwnWireType.Short => BinaryPrimitives.ReadInt16LittleEndian(Take(2)),
            NwnWireType.Dword or NwnWireType.ObjectId => U32(),
            NwnWireType.Int => BinaryPrimitives.ReadInt32LittleEndian(Take(4)),
            NwnWireType.Dword64 or NwnWireType.Int64 => BinaryPrimitives.ReadInt64LittleEndian(Take(8)),
            _ => throw new NwnWireException($"{type} is not an integer field"),
        };
    }

    public override float ReadFloat(NwnFloatEncoding encoding = default)
    {
        Expect(NwnWireType.Float);
        return BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    }

    public override double ReadDouble()
    {
        Expect(NwnWireType.Double);
        return BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
    }

    public override string ReadResRef()
    {
        Expect(NwnWireType.ResRef);
        return Text.GetString(Take(Take(1)[0]));
    }

    public override string ReadString()
    {
        Expect(NwnWireType.String);
        // The 32-bit length is cast to int, so a prefix of 0x80000000 or more turns negative and
        // Take reports truncation.
        return Text.GetString(Take((int)U32()));
    }

    public override byte[] ReadVoid()
    {
        Expect(NwnWireType.VoidPtr);
        return Take((int)U32()).ToArray();
    }

    public override string ReadJson()
    {
        Expect(NwnWireType.Json);
        return Text.GetString(Take((int)U32()));
    }

    public override NwnLocString ReadLocString()
    {
        Expect(NwnWireType.LocString);
        if (Take(1)[0] != 0)
        {
            var gender = Take(1)[0];
            return NwnLocString.FromStrRef(U32(), gender);
        }
        return NwnLocString.FromText(Text.GetString(Take((int)U32())));
    }
}
