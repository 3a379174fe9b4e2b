/*
 * Covers sound-object messages under major 0x17 with minors 0x01 to 0x07, plus the Sound struct
 * that minor 0x06 embeds. Most of these messages carry only an object id. SoundObjectCreate nests
 * a full Sound, which it reads and writes through ReadStruct and WriteStruct, so Sound's own Read
 * and Write define that part of the payload. Each Read consumes fields in the order its Write
 * emits them. A change to either side has to be mirrored on the other.
 */
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static partial class SoundMessages
{
    /// <summary>
    /// Sound is a nested record rather than a message: it has no ids or direction, and it is
    /// serialized only as part of an enclosing message.
    /// </summary>
    public sealed class Sound : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("active")] public bool Active { get; set; }
        [NwnField("positional")] public bool Positional { get; set; }
        [NwnField("looping")] public bool Looping { get; set; }
        [NwnField("volume")] public byte Volume { get; set; }
        [NwnField("volume_variation")] public byte VolumeVariation { get; set; }
        [NwnField("time_of_day")] public byte TimeOfDay { get; set; }
        [NwnField("pitch_variation")] public float PitchVariation { get; set; }
        [NwnField("hours")] public uint Hours { get; set; }
        [NwnField("priority")] public byte Priority { get; set; }
        [NwnField("interval")] public uint Interval { get; set; }
        [NwnField("interval_variance")] public uint IntervalVariance { get; set; }
        [NwnField("min_distance")] public float MinDistance { get; set; }
        [NwnField("max_distance")] public float MaxDistance { get; set; }
        [NwnField("continuous")] public bool Continuous { get; set; }
        [NwnField("random")] public bool Random { get; set; }
        [NwnField("random_position")] public bool RandomPosition { get; set; }
        [NwnField("random_x_range")] public float RandomXRange { get; set; }
        [NwnField("random_y_range")] public float RandomYRange { get; set; }
        /// <summary>
        /// Position goes on the wire as three consecutive floats, X then Y then Z, with no prefix.
        /// </summary>
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }
        /// <summary>
        /// Sounds starts as an empty list so that Write can take its Count on a freshly built
        /// instance.
        /// </summary>
        [NwnField("sounds")] public List<string> Sounds { get; set; } = new();

        /// <summary>
        /// Fields are read strictly in declaration order. After RandomYRange, the three position
        /// floats are read, then a Word-sized count, then that many resrefs. For a count of 2, the
        /// list receives two ReadResRef results in wire order. Math.Max(0, n) keeps the list
        /// capacity from going negative, and a count of zero or less leaves Sounds empty.
        /// </summary>
        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            Active = r.ReadBool();
            Positional = r.ReadBool();
            Looping = r.ReadBool();
            Volume = r.ReadByte();
            VolumeVariation = r.ReadByte();
            TimeOfDay = r.ReadByte();
            PitchVariation = r.ReadFloat();
            Hours = r.ReadDword();
            Priority = r.ReadByte();
            Interval = r.ReadDword();
            IntervalVariance = r.ReadDword();
            MinDistance = r.ReadFloat();
            MaxDistance = r.ReadFloat();
            Continuous = r.ReadBool();
            Random = r.ReadBool();
            RandomPosition = r.ReadBool();
            RandomXRange = r.ReadFloat();
            RandomYRange = r.ReadFloat();
            { var __a = r.ReadFloat(); var __b = r.ReadFloat(); var __c = r.ReadFloat(); Position = (__a, __b, __c); }
            { int __n = (int)r.ReadInteger(NwnWireType.Word, 0); var __list = new List<string>(System.Math.Max(0, __n)); for (int __i = 0; __i < __n; __i++) { string __e = r.ReadResRef(); __list.Add(__e); } Sounds = __list; }
        }

        /// <summary>
        /// Write mirrors Read field for field. It ends with the position as Item1, Item2, Item3,
        /// then the Word count of Sounds, then each entry as a resref.
        /// </summary>
        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteBool(Active);
            w.WriteBool(Positional);
            w.WriteBool(Looping);
            w.WriteByte(Volume);
            w.WriteByte(VolumeVariation);
            w.WriteByte(TimeOfDay);
            w.WriteFloat(PitchVariation);
            w.WriteDword(Hours);
            w.WriteByte(Priority);
            w.WriteDword(Interval);
            w.WriteDword(IntervalVariance);
            w.WriteFloat(MinDistance);
            w.WriteFloat(MaxDistance);
            w.WriteBool(Continuous);
            w.WriteBool(Random);
            w.WriteBool(RandomPosition);
            w.WriteFloat(RandomXRange);
            w.WriteFloat(RandomYRange);
            { var __t = Position; w.WriteFloat(__t.Item1); w.WriteFloat(__t.Item2); w.WriteFloat(__t.Item3); }
            // The count is written with the Word wire type to match Read. For example, a list of
            // three names produces a Word 3 followed by three resrefs.
            w.WriteInteger(NwnWireType.Word, Sounds.Count, 0); foreach (var __e in Sounds) w.WriteResRef(__e);
        }
    }

    /// <summary>
    /// Read and Write are both empty, so this message carries no payload beyond its ids. It is the
    /// only message in this class whose direction is Both.
    /// </summary>
    public sealed class SoundPlay3D : NwnMessage
    {
        public const byte MajorId = 0x17;
        public const byte MinorId = 0x01;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.Both;

        public override void Read(NwnReader r)
        {
        }

        public override void Write(NwnWriter w)
        {
        }
    }

    /// <summary>
    /// The play, stop and destroy messages (minors 0x02, 0x03 and 0x07) have the same payload, a
    /// single object id, and differ only in Minor.
    /// </summary>
    public sealed class SoundObjectPlay : NwnMessage
    {
        public const byte MajorId = 0x17;
        public const byte MinorId = 0x02;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("sound_object")] public uint SoundObject { get; set; }

        public override void Read(NwnReader r) { SoundObject = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SoundObject); }
    }

    public sealed class SoundObjectStop : NwnMessage
    {
        public const byte MajorId = 0x17;
        public const byte MinorId = 0x03;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("sound_object")] public uint SoundObject { get; set; }

        public override void Read(NwnReader r) { SoundObject = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SoundObject); }
    }

    /// <summary>
    /// Volume is a signed 32-bit int here, while Sound.Volume is a single byte.
    /// </summary>
    public sealed class SoundObjectChangeVolume : NwnMessage
    {
        public const byte MajorId = 0x17;
        public const byte MinorId = 0x04;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("sound_object")] public uint SoundObject { get; set; }
        [NwnField("volume")] public int Volume { get; set; }

        public override void Read(NwnReader r)
        {
            SoundObject = r.ReadObjectId();
            Volume = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(SoundObject);
            w.WriteInt(Volume);
        }
    }

    /// <summary>
    /// The payload is the object id followed by three position floats, in the same X, Y, Z order
    /// that Sound uses.
    /// </summary>
    public sealed class SoundObjectChangePosition : NwnMessage
    {
        public const byte MajorId = 0x17;
        public const byte MinorId = 0x05;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("sound_object")] public uint SoundObject { get; set; }
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }

        public override void Read(NwnReader r)
        {
            SoundObject = r.ReadObjectId();
            { var __a = r.ReadFloat(); var __b = r.ReadFloat(); var __c = r.ReadFloat(); Position = (__a, __b, __c); }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(SoundObject);
            { var __t = Position; w.WriteFloat(__t.Item1); w.WriteFloat(__t.Item2); w.WriteFloat(__t.Item3); }
        }
    }

    /// <summary>
    /// The payload is the sound object id, then the area object id, then a nested Sound laid out by
    /// Sound.Read and Sound.Write.
    /// </summary>
    public sealed class SoundObjectCreate : NwnMessage
    {
        public const byte MajorId = 0x17;
        public const byte MinorId = 0x06;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("sound_object")] public uint SoundObject { get; set; }
        [NwnField("area")] public uint Area { get; set; }
        /// <summary>
        /// Sound defaults to a new instance, so Write has a struct to emit even when the caller
        /// never sets it.
        /// </summary>
        [NwnField("sound")] public SoundMessages.Sound Sound { get; set; } = new();

        public override void Read(NwnReader r)
        {
            SoundObject = r.ReadObjectId();
            Area = r.ReadObjectId();
            // ReadStruct returns a fresh Sound that replaces the default instance.
            Sound = r.ReadStruct<SoundMessages.Sound>();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(SoundObject);
            w.WriteObjectId(Area);
            w.WriteStruct(Sound);
        }
    }

    public sealed class SoundObjectDestroy : NwnMessage
    {
        public const byte MajorId = 0x17;
        public const byte MinorId = 0x07;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("sound_object")] public uint SoundObject { get; set; }

        public override void Read(NwnReader r) { SoundObject = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SoundObject); }
    }
}
