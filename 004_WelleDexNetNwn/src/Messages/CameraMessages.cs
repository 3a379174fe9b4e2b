/*
 * Defines the camera messages of major 16, each a sealed NwnMessage subclass whose Read and Write
 * mirror each other field for field over NwnReader and NwnWriter. Every class pairs major 16 with
 * its own minor, 1 through 12, exposed both as constants and through the overridden Major and
 * Minor. Messages without fields have empty Read and Write, so their major and minor alone carry
 * the meaning. CameraChangeLocation is the only message with a variable layout, and the bits of
 * its leading flags byte drive that layout.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>NWN game camera protocol (major 16).</summary>
public static class CameraMessages
{
    /// <summary>
    /// Bit values tested against CameraChangeLocation.Flags. Each set bit means one more field
    /// follows on the wire, in the order the members are declared here. The enum is long-backed,
    /// but all four bits fit in the low nibble of the byte Flags.
    /// </summary>
    [Flags]
    public enum CameraChangeFlag : long
    {
        Angle = 0x1,
        Distance = 0x2,
        Pitch = 0x4,
        SmoothTranslation = 0x8,
    }

    public sealed class CameraChangeLocation : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Decides which of the four nullable fields below are present. For example, 0x05
        /// (Angle|Pitch) gives a body of this byte, an angle float, then a pitch float, and
        /// Distance and SmoothTranslation stay null.
        /// </summary>
        [NwnField("flags")] public byte Flags { get; set; }
        [NwnField("angle")] public float? Angle { get; set; }
        [NwnField("distance")] public float? Distance { get; set; }
        [NwnField("pitch")] public float? Pitch { get; set; }
        [NwnField("smooth_translation")] public int? SmoothTranslation { get; set; }

        /// <summary>
        /// Fields are read in the fixed order Angle, Distance, Pitch, SmoothTranslation, and each
        /// is read only when its bit is set. A cleared bit leaves the property null and consumes no
        /// bytes.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Flags = r.ReadByte();
            Angle = NwnCond.Flag(Flags, (long)CameraChangeFlag.Angle) ? r.ReadFloat() : null;
            Distance = NwnCond.Flag(Flags, (long)CameraChangeFlag.Distance) ? r.ReadFloat() : null;
            Pitch = NwnCond.Flag(Flags, (long)CameraChangeFlag.Pitch) ? r.ReadFloat() : null;
            SmoothTranslation = NwnCond.Flag(Flags, (long)CameraChangeFlag.SmoothTranslation) ? r.ReadInt() : null;
        }

        /// <summary>
        /// Flags drives the output, not which properties hold values. A set bit with a null
        /// property writes 0, and a non-null property whose bit is clear is dropped. Flags must
        /// therefore be kept in step with the properties for a round trip to reproduce them.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteByte(Flags);
            if (NwnCond.Flag(Flags, (long)CameraChangeFlag.Angle)) w.WriteFloat(Angle.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)CameraChangeFlag.Distance)) w.WriteFloat(Distance.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)CameraChangeFlag.Pitch)) w.WriteFloat(Pitch.GetValueOrDefault());
            if (NwnCond.Flag(Flags, (long)CameraChangeFlag.SmoothTranslation)) w.WriteInt(SmoothTranslation.GetValueOrDefault());
        }
    }

    public sealed class CameraSetMode : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Mode is carried as a raw byte, and no values are defined or checked here.
        /// </summary>
        [NwnField("mode")] public byte Mode { get; set; }

        public override void Read(NwnReader r) => Mode = r.ReadByte();
        public override void Write(NwnWriter w) => w.WriteByte(Mode);
    }

    public sealed class CameraStore : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        // no body
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class CameraRestore : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        /// <summary>
        /// Like CameraStore, this message has no fields, so Read consumes nothing from the reader
        /// and Write emits nothing.
        /// </summary>
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class CameraSetHeight : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("height")] public float Height { get; set; }

        public override void Read(NwnReader r) => Height = r.ReadFloat();
        public override void Write(NwnWriter w) => w.WriteFloat(Height);
    }

    public sealed class CameraLockPitch : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Lock is a single bool on the wire. CameraLockDist and CameraLockYaw use this exact
        /// layout and differ only by minor id.
        /// </summary>
        [NwnField("lock")] public bool Lock { get; set; }

        public override void Read(NwnReader r) => Lock = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Lock);
    }

    public sealed class CameraLockDist : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 7;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("lock")] public bool Lock { get; set; }

        public override void Read(NwnReader r) => Lock = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Lock);
    }

    public sealed class CameraLockYaw : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 8;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("lock")] public bool Lock { get; set; }

        public override void Read(NwnReader r) => Lock = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Lock);
    }

    public sealed class CameraSetLimits : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 9;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("min_pitch")] public float MinPitch { get; set; }
        [NwnField("max_pitch")] public float MaxPitch { get; set; }
        [NwnField("min_dist")] public float MinDist { get; set; }
        [NwnField("max_dist")] public float MaxDist { get; set; }

        /// <summary>
        /// The four floats are read and written in the same order, with the pitch pair before the
        /// distance pair. No check ties min to max, so values pass through exactly as sent.
        /// </summary>
        public override void Read(NwnReader r)
        {
            MinPitch = r.ReadFloat();
            MaxPitch = r.ReadFloat();
            MinDist = r.ReadFloat();
            MaxDist = r.ReadFloat();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteFloat(MinPitch);
            w.WriteFloat(MaxPitch);
            w.WriteFloat(MinDist);
            w.WriteFloat(MaxDist);
        }
    }

    public sealed class CameraAttach : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("target")] public uint Target { get; set; }
        [NwnField("find_clear_view")] public bool FindClearView { get; set; }

        /// <summary>
        /// Target is read with ReadObjectId and followed by the single FindClearView bool. Write
        /// emits them in the same order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            FindClearView = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteBool(FindClearView);
        }
    }

    public sealed class CameraAttachRevert : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        /// <summary>
        /// This is the only client-to-server message in this group; all the others run server to
        /// client.
        /// </summary>
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class CameraSetFlags : NwnMessage
    {
        public const byte MajorId = 16;
        public const byte MinorId = 12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// This Flags is a full int on the wire, unlike the single flags byte of
        /// CameraChangeLocation. It is passed through without being tested against CameraChangeFlag
        /// or any other bits.
        /// </summary>
        [NwnField("flags")] public int Flags { get; set; }

        public override void Read(NwnReader r) => Flags = r.ReadInt();
        public override void Write(NwnWriter w) => w.WriteInt(Flags);
    }
}
