/*
 * Encodes a message body into a growable buffer in the layout NwnWsReader consumes. Each public
 * write appends one wire type byte, then either a little-endian value of the type's width or a
 * 32-bit length followed by Windows-1252 bytes. Writes only ever append, so fields must be written
 * in the order the reader will read them; ToArray copies the bytes out at any point.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using WelleDex.Aurora;

namespace WelleDex.Net.Nwn.Wire;

/// <summary>Builds one message body. Every field leads with its type byte, as
/// <see cref="NwnWsReader"/> expects.</summary>
public sealed class NwnWsWriter(INwnContext context) : NwnWriter(context)
{
    private static Encoding Text => global::WelleDex.Aurora.Text.Windows1252;
    private readonly ArrayBufferWriter<byte> _buf = new();

    private void Type(NwnWireType type) => _buf.Write([(byte)type]);

    private void U32(uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        _buf.Write(b);
    }

    public override void WriteBool(bool value)
    {
        Type(NwnWireType.Bool);
        _buf.Write([(byte)(value ? 1 : 0)]);
    }

    public override void WriteInteger(NwnWireType type, long value, int bits = 0)
    {
        Type(type);
        Span<byte> buf = stackalloc byte[8];
        switch (type)
        {
            case NwnWireType.Bool or NwnWireType.Byte or NwnWireType.Char:
                // Only the low byte is kept, so WriteChar(-1) stores FF, which ReadChar turns back
                // into -1.
                _buf.Write([(byte)value]);
                break;
            case NwnWireType.Word or NwnWireType.Short:
                // Short uses the unsigned write: -2 becomes 0xFFFE, stored as FE FF, and ReadShort
                // restores -2.
                BinaryPrimitives.WriteUInt16LittleEndian(buf, (ushort)value);
                _buf.Write(buf[..2]);
                break;
            case NwnWireType.Dword or NwnWireType.Int or NwnWireType.ObjectId:
                // Int values are stored by their 32-bit pattern, so -1 is written as FF FF FF FF.
                BinaryPrimitives.WriteUInt32LittleEndian(buf, (uint)value);
                _buf.Write(buf[..4]);
                break;
            case NwnWireType.Dword64 or NwnWireType.Int64:
                BinaryPrimitives.WriteInt64LittleEndian(buf, value);
                _buf.Write(buf);
                break;
            default:
                throw new NwnWireException($"{type} is not an integer field");
        }
    }

    public override void WriteFloat(float value, NwnFloatEncoding encoding = default)
    {
        Type(NwnWireType.Float);
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(b, value);
        _buf.Write(b);
    }

    public override void WriteDouble(double value)
    {
        Type(NwnWireType.Double);
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteDoubleLittleEndian(b, value);
        _buf.Write(b);
    }

    public override void WriteResRef(string value)
    {
        var encoded = Text.GetBytes(value ?? "");
        // The length is checked before the type byte is appended, so a rejected resref leaves the
        // buffer unchanged; the limit counts encoded bytes, which in Windows-1252 is one per
        // character.
        if (encoded.Length > 16) throw new NwnWireException("resref longer than 16 characters: " + value);
        Type(NwnWireType.ResRef);
        _buf.Write([(byte)encoded.Length]);
        _buf.Write(encoded);
    }

    public override void WriteString(string value)
    {
        // A null string is written as an empty one: the type byte, then a zero length.
        var encoded = Text.GetBytes(value ?? "");
        Type(NwnWireType.String);
        U32((uint)encoded.Length);
        _buf.Write(encoded);
    }

    public override void WriteVoid(byte[] value)
    {
        Type(NwnWireType.VoidPtr);
        U32((uint)value.Length);
        _buf.Write(value);
    }

    public override void WriteJson(string value)
    {
        var encoded = Text.GetBytes(value ?? "");
        Type(NwnWireType.Json);
        U32((uint)encoded.Length);
        _buf.Write(encoded);
    }

    public override void WriteLocString(NwnLocString value)
    {
        Type(NwnWireType.LocString);
        if (value.IsStrRef)
        {
            // Flag 1 selects the strref form; the reader treats any non-zero flag the same way,
            // then reads the gender before the 32-bit strref.
            _buf.Write([(byte)1]);
            _buf.Write([value.Gender]);
            U32(value.StrRef);
        }
        else
        {
            _buf.Write([(byte)0]);
            var encoded = Text.GetBytes(value.Text ?? "");
            U32((uint)encoded.Length);
            _buf.Write(encoded);
        }
    }

    public override byte[] ToArray() => _buf.WrittenSpan.ToArray();
}
