/*
 * Defines the wire messages for major id 0x20, one nested class per minor id from 0x01 to 0x06,
 * each marked as server-to-client or client-to-server. Every class maps its properties to names
 * through NwnField and copies them to and from the wire with a Read and a Write that handle the
 * fields in the same order. That order is the whole format, so moving a line in one method without
 * the matching line in the other shifts every later field. Positions always travel as three floats
 * in X, Y, Z order.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class MapPinMessages
{
    /// <summary>
    /// Server-to-client message carrying a pin's object id followed by a one-value enabled flag.
    /// </summary>
    public sealed class MapPinPinEnabled : NwnMessage
    {
        public const byte MajorId = 0x20, MinorId = 0x01;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        /// <summary>
        /// The id is read through ReadObjectId but held as a plain uint.
        /// </summary>
        [NwnField("map_pin")] public uint MapPin { get; set; }
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r) { MapPin = r.ReadObjectId(); Enabled = r.ReadBool(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(MapPin); w.WriteBool(Enabled); }
    }

    public sealed class MapPinSetMapPinAt : NwnMessage
    {
        public const byte MajorId = 0x20, MinorId = 0x02;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// Sent as three consecutive floats, so this tuple takes exactly three float slots on the
        /// wire.
        /// </summary>
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so a message built without setting Note
        /// still has a string to write.
        /// </summary>
        [NwnField("note")] public string Note { get; set; } = "";
        public override void Read(NwnReader r)
        {
            // C# evaluates tuple elements left to right, so the first float read becomes X, the
            // second Y and the third Z, matching the order Write emits them.
            Position = (r.ReadFloat(default), r.ReadFloat(default), r.ReadFloat(default));
            Note = r.ReadString();
        }
        public override void Write(NwnWriter w)
        {
            w.WriteFloat(Position.X, default);
            w.WriteFloat(Position.Y, default);
            w.WriteFloat(Position.Z, default);
            w.WriteString(Note);
        }
    }

    /// <summary>
    /// Carries only a reference number, with no position or note.
    /// </summary>
    public sealed class MapPinDestroyMapPin : NwnMessage
    {
        public const byte MajorId = 0x20, MinorId = 0x03;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        /// <summary>
        /// A signed int here, while the server-to-client MapPinReferenceNumber carries the same
        /// named field as an unsigned dword.
        /// </summary>
        [NwnField("reference_number")] public int ReferenceNumber { get; set; }
        public override void Read(NwnReader r) => ReferenceNumber = r.ReadInt(0);
        public override void Write(NwnWriter w) => w.WriteInt(ReferenceNumber, 0);
    }

    public sealed class MapPinReferenceNumber : NwnMessage
    {
        public const byte MajorId = 0x20, MinorId = 0x04;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }
        [NwnField("note")] public string Note { get; set; } = "";
        /// <summary>
        /// Read with ReadDword into a uint, so values above int.MaxValue survive here but would not
        /// fit the int ReferenceNumber of MapPinDestroyMapPin or MapPinChangePin without
        /// conversion.
        /// </summary>
        [NwnField("reference_number")] public uint ReferenceNumber { get; set; }
        public override void Read(NwnReader r)
        {
            Position = (r.ReadFloat(default), r.ReadFloat(default), r.ReadFloat(default));
            Note = r.ReadString();
            // Comes after the note, so it can only be located once the note has been read.
            ReferenceNumber = r.ReadDword(0);
        }
        public override void Write(NwnWriter w)
        {
            w.WriteFloat(Position.X, default);
            w.WriteFloat(Position.Y, default);
            w.WriteFloat(Position.Z, default);
            w.WriteString(Note);
            w.WriteDword(ReferenceNumber, 0);
        }
    }

    /// <summary>
    /// Same leading layout as MapPinSetMapPinAt, with a trailing signed reference number that names
    /// the pin to change.
    /// </summary>
    public sealed class MapPinChangePin : NwnMessage
    {
        public const byte MajorId = 0x20, MinorId = 0x05;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }
        [NwnField("note")] public string Note { get; set; } = "";
        [NwnField("reference_number")] public int ReferenceNumber { get; set; }
        public override void Read(NwnReader r)
        {
            Position = (r.ReadFloat(default), r.ReadFloat(default), r.ReadFloat(default));
            Note = r.ReadString();
            ReferenceNumber = r.ReadInt(0);
        }
        public override void Write(NwnWriter w)
        {
            w.WriteFloat(Position.X, default);
            w.WriteFloat(Position.Y, default);
            w.WriteFloat(Position.Z, default);
            w.WriteString(Note);
            w.WriteInt(ReferenceNumber, 0);
        }
    }

    public sealed class MapPinCreated : NwnMessage
    {
        public const byte MajorId = 0x20, MinorId = 0x06;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("map_pin")] public uint MapPin { get; set; }
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }
        /// <summary>
        /// A localized string here, unlike the plain string notes in the client-to-server messages.
        /// </summary>
        [NwnField("note")] public NwnLocString Note { get; set; }
        [NwnField("enabled")] public bool Enabled { get; set; }
        public override void Read(NwnReader r)
        {
            // The object id comes first, ahead of the position that the other pin messages start
            // with.
            MapPin = r.ReadObjectId();
            Position = (r.ReadFloat(default), r.ReadFloat(default), r.ReadFloat(default));
            Note = r.ReadLocString();
            // The enabled flag is the last field, after the localized note.
            Enabled = r.ReadBool();
        }
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(MapPin);
            w.WriteFloat(Position.X, default);
            w.WriteFloat(Position.Y, default);
            w.WriteFloat(Position.Z, default);
            w.WriteLocString(Note);
            w.WriteBool(Enabled);
        }
    }
}
