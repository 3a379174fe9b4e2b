/*
 * Three server-to-client messages share major id 0x38 and are told apart by minor ids 0x01 to
 * 0x03. Each carries a byte index followed by one float, one int, or four floats. In each class,
 * Read consumes fields in exactly the order Write emits them, so a written message reads back
 * field for field. Reordering one side without the other shifts every later field on the wire.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class SetShaderUniformMessages
{
    /// <summary>
    /// Minor 0x01 carries the index followed by a single float value.
    /// </summary>
    public sealed class SetShaderUniformFloat : NwnMessage
    {
        public const byte MajorId = 0x38;
        public const byte MinorId = 0x01;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Index is one byte on the wire, so only values 0 to 255 can be carried.
        /// </summary>
        [NwnField("index")] public byte Index { get; set; }
        [NwnField("value")] public float Value { get; set; }

        /// <summary>
        /// The index must be read before the value, because Write emits the index first.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Index = r.ReadByte();
            Value = r.ReadFloat();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Index);
            w.WriteFloat(Value);
        }
    }

    /// <summary>
    /// Minor 0x02 has the same layout as the float variant, but the value is a signed 32-bit int
    /// read with ReadInt.
    /// </summary>
    public sealed class SetShaderUniformInt : NwnMessage
    {
        public const byte MajorId = 0x38;
        public const byte MinorId = 0x02;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("index")] public byte Index { get; set; }
        [NwnField("value")] public int Value { get; set; }

        public override void Read(NwnReader r)
        {
            Index = r.ReadByte();
            Value = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Index);
            w.WriteInt(Value);
        }
    }

    /// <summary>
    /// Minor 0x03 carries the index followed by four floats, in the order X, Y, Z, W.
    /// </summary>
    public sealed class SetShaderUniformVec : NwnMessage
    {
        public const byte MajorId = 0x38;
        public const byte MinorId = 0x03;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("index")] public byte Index { get; set; }
        [NwnField("x")] public float X { get; set; }
        [NwnField("y")] public float Y { get; set; }
        [NwnField("z")] public float Z { get; set; }
        [NwnField("w")] public float W { get; set; }

        /// <summary>
        /// The four floats are read in the same X, Y, Z, W order that Write emits them, so swapping
        /// any two lines would mix up the components.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Index = r.ReadByte();
            X = r.ReadFloat();
            Y = r.ReadFloat();
            Z = r.ReadFloat();
            W = r.ReadFloat();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Index);
            w.WriteFloat(X);
            w.WriteFloat(Y);
            w.WriteFloat(Z);
            w.WriteFloat(W);
        }
    }
}
