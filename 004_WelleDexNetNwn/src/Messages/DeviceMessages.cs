/*
 * Defines messages under major id 54 that serialize themselves field by field through NwnReader
 * and NwnWriter. There is a named integer property sent client to server, plus an echo request and
 * an echo response that both carry an opaque byte payload behind a Dword length. Read and Write in
 * each class visit fields in the same order, so a change to one must be mirrored in the other.
 */
using System;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class DeviceMessages
{
    /// <summary>
    /// Backed by long so a value can pass straight to WriteInteger; C# enum casts don't validate,
    /// so a wire value other than 1 is kept as an unnamed DevicePropertyType number.
    /// </summary>
    public enum DevicePropertyType : long
    {
        Int = 1,
    }

    public sealed class DeviceAdvertiseProperty : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 54;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 1;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("property")] public string Property { get; set; } = "";
        [NwnField("type")] public DevicePropertyType Type { get; set; }
        [NwnField("value")] public int Value { get; set; }

        public override void Read(NwnReader r)
        {
            Property = r.ReadString();
            // The type travels as a generic integer of wire type Int rather than through ReadInt,
            // and Write uses the matching WriteInteger call so both directions agree.
            Type = (DevicePropertyType)r.ReadInteger(NwnWireType.Int);
            Value = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Property);
            w.WriteInteger(NwnWireType.Int, (long)Type);
            w.WriteInt(Value);
        }
    }


    public sealed class DeviceEchoRequest : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 54;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 2;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.Both;

        [NwnField("data")] public byte[] Data { get; set; } = Array.Empty<byte>();

        public override void Read(NwnReader r)
        {
            // The Dword length prefix that Write emits is consumed here before the payload bytes;
            // ReadVoid then yields the array that replaces Data.
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            Data = r.ReadVoid();
        }

        public override void Write(NwnWriter w)
        {
            // The length comes from the array itself, so an empty Data sends a zero prefix
            // followed by no bytes.
            w.WriteInteger(NwnWireType.Dword, (long)Data.Length);
            w.WriteVoid(Data);
        }
    }


    public sealed class DeviceEchoResponse : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 54;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 3;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.Both;

        [NwnField("data")] public byte[] Data { get; set; } = Array.Empty<byte>();

        public override void Read(NwnReader r)
        {
            var i0 = (int)r.ReadInteger(NwnWireType.Dword);
            Data = r.ReadVoid();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, (long)Data.Length);
            w.WriteVoid(Data);
        }
    }


}
