/*
 * Describes the wire layout of the message family with major id 5: sound handles, positions,
 * distances, envelopes, volumes and track requests, each as a class whose Read and Write walk the
 * same fields in the same order through NwnReader and NwnWriter. Most classes open with an Int
 * sound handle, and the sound-list group adds a second Int handle before its payload. Only
 * PlaySound and AreaSound are marked server to client; the rest are marked client to server.
 * AreaSound is the one variable layout: its leading mode byte decides whether an object id, a
 * position triple or four strings follow the handles.
 */
using System;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages
{
    public static partial class SoundMessages
    {
        /// sound_area_* family + AreaSound: Object/Location/SoundList variants by Which.

        public enum AreaSoundMode : byte { Object = 0, Location = 1, SoundList = 2 }

        /// <summary>
        /// Four Ints in the order duration, fade in, sustain, release. The attack and release
        /// envelope messages for object, location and list sounds all embed this same record
        /// through ReadStruct and WriteStruct.
        /// </summary>
        public sealed class Envelope : INwnStruct
        {
            /// <summary>
            /// Initializers only set values for instances built for sending; Read assigns all four
            /// fields.
            /// </summary>
            [NwnField("duration")]    public int Duration { get; set; } = 0;
            [NwnField("fade_in")]     public int FadeIn { get; set; } = 0;
            [NwnField("sustain")]     public int Sustain { get; set; } = 0;
            [NwnField("release")]     public int Release { get; set; } = 0;
            /// <summary>
            /// Fields are read in declaration order, and Write emits them in the same order, so the
            /// record has a fixed length of four Ints.
            /// </summary>
            public void Read(NwnReader r) { Duration = r.ReadInt(default); FadeIn = r.ReadInt(default); Sustain = r.ReadInt(default); Release = r.ReadInt(default); }
            public void Write(NwnWriter w) { w.WriteInt(Duration, default); w.WriteInt(FadeIn, default); w.WriteInt(Sustain, default); w.WriteInt(Release, default); }
        }

        /// sound_play_sound — TMASoundHandle allocated server-side, returned to client.
        public sealed class PlaySound : NwnMessage
        {
            /// <summary>
            /// Opens the family at minor 1. The ids in this class run from 1 to 61, but
            /// SetAmbientDayNight (38) is declared before SetEnvironmentalAudio (37), so
            /// declaration order is not id order.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 1;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// The Int handle comes first, the same leading position the later handle-based
            /// messages use.
            /// </summary>
            [NwnField("sound_handle")]   public int SoundHandle { get; set; }
            /// <summary>
            /// Read with ReadResRef and written with WriteResRef, unlike the plain strings in
            /// SoundListConfigure and AreaSound.
            /// </summary>
            [NwnField("sound_resref")]   public string SoundResref { get; set; } = "";
            [NwnField("object_id")]    public uint ObjectId { get; set; }
            /// <summary>
            /// Position is three separate float properties rather than a tuple, but the wire order
            /// is still X, Y, Z.
            /// </summary>
            [NwnField("x")]            public float X { get; set; }
            [NwnField("y")]            public float Y { get; set; }
            [NwnField("z")]            public float Z { get; set; }
            [NwnField("loop")]        public bool Loop { get; set; }
            [NwnField("volume")]       public byte Volume { get; set; }

            /// <summary>
            /// Order on the wire: handle, resref, object id, X, Y, Z, loop flag, volume byte; Write
            /// lists them identically.
            /// </summary>
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundResref = r.ReadResRef(); ObjectId = r.ReadObjectId(); X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); Loop = r.ReadBool(); Volume = r.ReadByte(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteResRef(SoundResref); w.WriteObjectId(ObjectId); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); w.WriteBool(Loop); w.WriteByte(Volume); }
        }

        /// sound_area_object_stop
        public sealed class AreaObjectStop : NwnMessage
        {
            /// <summary>
            /// Minors 2 to 11 form the object-sound group: stop, position, velocity, distances, two
            /// envelopes, volume and falloff.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 2;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// The whole payload is the handle; the minor id alone says what to do with it.
            /// </summary>
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); }
        }

        /// sound_area_object_set_position
        public sealed class AreaObjectSetPosition : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 3;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Handle first, then X, Y, Z as three floats.
            /// </summary>
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            [NwnField("x")] public float X { get; set; }
            [NwnField("y")] public float Y { get; set; }
            [NwnField("z")] public float Z { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); }
        }

        /// sound_area_object_set_velocity
        public sealed class AreaObjectSetVelocity : NwnMessage
        {
            /// <summary>
            /// Same payload layout as AreaObjectSetPosition; only the minor id (4 versus 3) marks
            /// the vector as a velocity.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 4;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            [NwnField("x")] public float X { get; set; }
            [NwnField("y")] public float Y { get; set; }
            [NwnField("z")] public float Z { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); }
        }

        /// sound_area_object_set_max_distance
        public sealed class AreaObjectSetMaxDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 5;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One float after the handle.
            /// </summary>
            [NwnField("max_distance")] public float MaxDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MaxDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MaxDistance); }
        }

        /// sound_area_object_set_min_distance
        public sealed class AreaObjectSetMinDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 6;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One float after the handle, with the same layout as the max-distance message at
            /// minor 5.
            /// </summary>
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MinDistance); }
        }

        /// sound_area_object_set_preferred_min_distance
        public sealed class AreaObjectSetPreferredMinDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 7;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Shares the property name MinDistance and the NwnField name "min_distance" with
            /// AreaObjectSetMinDistance; only minor 7 versus 6 separates the two on the wire.
            /// </summary>
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MinDistance); }
        }

        /// sound_area_object_set_attack_envelope
        public sealed class AreaObjectSetAttackEnvelope : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 8;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Initialized so a fresh instance has an envelope to write; Read replaces it with the
            /// record ReadStruct returns.
            /// </summary>
            [NwnField("envelope")]     public Envelope Envelope { get; set; } = new Envelope();
            /// <summary>
            /// The envelope follows the handle with no length prefix, so its four Ints are read in
            /// place.
            /// </summary>
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Envelope = r.ReadStruct<Envelope>(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteStruct(Envelope); }
        }

        /// sound_area_object_set_release_envelope
        public sealed class AreaObjectSetReleaseEnvelope : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 9;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Same layout as the attack envelope message; minor 9 versus 8 decides which envelope
            /// the payload sets.
            /// </summary>
            [NwnField("envelope")]     public Envelope Envelope { get; set; } = new Envelope();
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Envelope = r.ReadStruct<Envelope>(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteStruct(Envelope); }
        }

        /// sound_area_object_set_volume
        public sealed class AreaObjectSetVolume : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 10;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Volume is a single byte following the handle.
            /// </summary>
            [NwnField("volume")]       public byte Volume { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Volume = r.ReadByte(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteByte(Volume); }
        }

        /// sound_area_object_set_falloff
        public sealed class AreaObjectSetFalloff : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 11;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One float after the handle; this closes the object group at minor 11.
            /// </summary>
            [NwnField("falloff")]      public float Falloff { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Falloff = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(Falloff); }
        }

        /// sound_area_location_stop
        public sealed class AreaLocationStop : NwnMessage
        {
            /// <summary>
            /// Minors 12 to 21 repeat the object group's layouts in the same order for location
            /// sounds, so each message here matches its object counterpart field for field.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 12;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); }
        }

        /// sound_area_location_set_position
        public sealed class AreaLocationSetPosition : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 13;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Handle then X, Y, Z floats, the same layout as AreaObjectSetPosition under minor 13.
            /// </summary>
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            [NwnField("x")] public float X { get; set; }
            [NwnField("y")] public float Y { get; set; }
            [NwnField("z")] public float Z { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); }
        }

        /// sound_area_location_set_velocity
        public sealed class AreaLocationSetVelocity : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 14;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            /// <summary>
            /// Velocity shares the position layout; minor 14 is the only difference.
            /// </summary>
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            [NwnField("x")] public float X { get; set; }
            [NwnField("y")] public float Y { get; set; }
            [NwnField("z")] public float Z { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); }
        }

        /// sound_area_location_set_max_distance
        public sealed class AreaLocationSetMaxDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 15;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One float after the handle, matching AreaObjectSetMaxDistance under minor 15.
            /// </summary>
            [NwnField("max_distance")] public float MaxDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MaxDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MaxDistance); }
        }

        /// sound_area_location_set_min_distance
        public sealed class AreaLocationSetMinDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 16;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Same layout as the preferred-min-distance message at minor 17; the minor id alone
            /// tells them apart.
            /// </summary>
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MinDistance); }
        }

        /// sound_area_location_set_preferred_min_distance
        public sealed class AreaLocationSetPreferredMinDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 17;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MinDistance); }
        }

        /// sound_area_location_set_attack_envelope
        public sealed class AreaLocationSetAttackEnvelope : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 18;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// The nested envelope is read through ReadStruct after the handle; minor 18 marks it
            /// as the attack envelope.
            /// </summary>
            [NwnField("envelope")]     public Envelope Envelope { get; set; } = new Envelope();
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Envelope = r.ReadStruct<Envelope>(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteStruct(Envelope); }
        }

        /// sound_area_location_set_release_envelope
        public sealed class AreaLocationSetReleaseEnvelope : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 19;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Minor 19 marks the same envelope layout as the release envelope.
            /// </summary>
            [NwnField("envelope")]     public Envelope Envelope { get; set; } = new Envelope();
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Envelope = r.ReadStruct<Envelope>(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteStruct(Envelope); }
        }

        /// sound_area_location_set_volume
        public sealed class AreaLocationSetVolume : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 20;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One volume byte after the handle.
            /// </summary>
            [NwnField("volume")]       public byte Volume { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Volume = r.ReadByte(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteByte(Volume); }
        }

        /// sound_area_location_set_falloff
        public sealed class AreaLocationSetFalloff : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 21;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One float after the handle; this closes the location group at minor 21.
            /// </summary>
            [NwnField("falloff")]      public float Falloff { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Falloff = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(Falloff); }
        }

        /// sound_area_list_stop
        public sealed class AreaListStop : NwnMessage
        {
            /// <summary>
            /// Minors 22 to 29 cover list sounds; this group has no position or velocity messages,
            /// so it has two fewer members than the object and location groups.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 22;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); }
        }

        /// sound_area_list_set_max_distance
        public sealed class AreaListSetMaxDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 23;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One float after the handle, the same layout as the object and location max-distance
            /// messages.
            /// </summary>
            [NwnField("max_distance")] public float MaxDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MaxDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MaxDistance); }
        }

        /// sound_area_list_set_min_distance
        public sealed class AreaListSetMinDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 24;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Same field name and layout as AreaListSetPreferredMinDistance; minor 24 versus 25
            /// separates them.
            /// </summary>
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MinDistance); }
        }

        /// sound_area_list_set_preferred_min_distance
        public sealed class AreaListSetPreferredMinDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 25;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(MinDistance); }
        }

        /// sound_area_list_set_attack_envelope
        public sealed class AreaListSetAttackEnvelope : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 26;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Envelope record after the handle; minor 26 marks it as the attack envelope.
            /// </summary>
            [NwnField("envelope")]     public Envelope Envelope { get; set; } = new Envelope();
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Envelope = r.ReadStruct<Envelope>(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteStruct(Envelope); }
        }

        /// sound_area_list_set_release_envelope
        public sealed class AreaListSetReleaseEnvelope : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 27;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// Minor 27 marks the same layout as the release envelope.
            /// </summary>
            [NwnField("envelope")]     public Envelope Envelope { get; set; } = new Envelope();
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Envelope = r.ReadStruct<Envelope>(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteStruct(Envelope); }
        }

        /// sound_area_list_set_volume
        public sealed class AreaListSetVolume : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 28;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One volume byte after the handle.
            /// </summary>
            [NwnField("volume")]       public byte Volume { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Volume = r.ReadByte(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteByte(Volume); }
        }

        /// sound_area_list_set_falloff
        public sealed class AreaListSetFalloff : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 29;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// One float after the handle.
            /// </summary>
            [NwnField("falloff")]      public float Falloff { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Falloff = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteFloat(Falloff); }
        }

        /// sound_area_list_get_day_track
        public sealed class AreaListGetDayTrack : NwnMessage
        {
            /// <summary>
            /// Minors 30 to 32 are handle-only messages for the day, night and current track; each
            /// has a payload of one Int.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 30;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Only the handle is sent; the reply, if any, is not part of this class.
            /// </summary>
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); }
        }

        /// sound_area_list_get_night_track
        public sealed class AreaListGetNightTrack : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 31;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); }
        }

        /// sound_area_list_get_current_track
        public sealed class AreaListGetCurrentTrack : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 32;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Same one-Int payload as the day and night track messages; minor 32 selects the
            /// current track.
            /// </summary>
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); }
        }

        /// sound_sound_list_get_preferred_track_style — sound_handle, which
        public sealed class SoundListGetPreferredTrackStyle : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 33;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            /// <summary>
            /// A single byte after the handle; nothing in this class restricts its range.
            /// </summary>
            [NwnField("which")]     public byte Which { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); Which = r.ReadByte(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteByte(Which); }
        }

        /// sound_play_music_track
        public sealed class PlayMusicTrack : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 34;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Which is a byte and Track a 16-bit Short written with WriteShort, so negative track
            /// values are representable.
            /// </summary>
            [NwnField("which")] public byte Which { get; set; }
            [NwnField("track")] public short Track { get; set; }
            public override void Read(NwnReader r) { Which = r.ReadByte(); Track = r.ReadShort(); }
            /// <summary>
            /// Write matches Read: byte first, then the Short.
            /// </summary>
            public override void Write(NwnWriter w) { w.WriteByte(Which); w.WriteShort(Track, default); }
        }

        /// sound_set_music_track
        public sealed class SetMusicTrack : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 35;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Same layout as PlayMusicTrack; minor 35 versus 34 separates the two.
            /// </summary>
            [NwnField("which")] public byte Which { get; set; }
            [NwnField("track")] public short Track { get; set; }
            public override void Read(NwnReader r) { Which = r.ReadByte(); Track = r.ReadShort(); }
            public override void Write(NwnWriter w) { w.WriteByte(Which); w.WriteShort(Track, default); }
        }

        /// sound_stop_music
        public sealed class StopMusicNull : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 36;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// No payload: Read and Write consume and produce no bytes.
            /// </summary>
            public override void Read(NwnReader r) { }
            public override void Write(NwnWriter w) { }
        }

        /// sound_set_ambient_day_night
        public sealed class SetAmbientDayNight : NwnMessage
        {
            /// <summary>
            /// Minor 38 even though it is declared before minor 37; dispatch must go by the
            /// constant, not by position in this file.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 38;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Three Ints in the order day track, night track, music delay.
            /// </summary>
            [NwnField("day_track")]    public int DayTrack { get; set; }
            [NwnField("night_track")]  public int NightTrack { get; set; }
            [NwnField("music_delay")]  public int MusicDelay { get; set; }
            public override void Read(NwnReader r) { DayTrack = r.ReadInt(default); NightTrack = r.ReadInt(default); MusicDelay = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(DayTrack, default); w.WriteInt(NightTrack, default); w.WriteInt(MusicDelay, default); }
        }

        /// sound_sound_set_environmental_audio
        public sealed class SetEnvironmentalAudio : NwnMessage
        {
            /// <summary>
            /// Minor 37; the payload is one Int.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 37;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("environmental_audio")] public int EnvironmentalAudio { get; set; }
            public override void Read(NwnReader r) { EnvironmentalAudio = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(EnvironmentalAudio, default); }
        }

        /// sound_sound_list_get_day_track — sound_handle, sound_handle2
        public sealed class SoundListGetDayTrack : NwnMessage
        {
            /// <summary>
            /// The sound-list group from here on carries two Int handles, SoundHandle then
            /// SoundHandle2, before any payload.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 39;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            /// <summary>
            /// The second handle always follows the first; Read and Write keep that order.
            /// </summary>
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_night_track — sound_handle, sound_handle2
        public sealed class SoundListGetNightTrack : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 40;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_current_track — sound_handle, sound_handle2
        public sealed class SoundListGetCurrentTrack : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 41;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_loop_states — sound_handle, sound_handle2
        public sealed class SoundListGetLoopStates : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 42;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_configure — sound_handle, sound_handle2, loop_mask, day, night
        public sealed class SoundListConfigure : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 43;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// LoopMask is a single byte between the handles and the two strings.
            /// </summary>
            [NwnField("loop_mask")]   public byte LoopMask { get; set; }
            /// <summary>
            /// DayRef and NightRef use ReadString and WriteString, not the resource-reference calls
            /// PlaySound uses.
            /// </summary>
            [NwnField("day_ref")]     public string DayRef { get; set; } = "";
            [NwnField("night_ref")]   public string NightRef { get; set; } = "";
            /// <summary>
            /// Order: handle, second handle, loop mask, day string, night string; Write matches.
            /// </summary>
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); LoopMask = r.ReadByte(); DayRef = r.ReadString(); NightRef = r.ReadString(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteByte(LoopMask); w.WriteString(DayRef); w.WriteString(NightRef); }
        }

        /// sound_sound_list_play
        public sealed class SoundListPlay : NwnMessage
        {
            /// <summary>
            /// Unlike its neighbors this message carries a single handle only.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 44;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")] public int SoundHandle { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); }
        }

        /// sound_sound_list_stop
        public sealed class SoundListStop : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 45;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// A third Int after the two handles; nothing in this class interprets it.
            /// </summary>
            [NwnField("value")]       public int Value { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); Value = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteInt(Value, default); }
        }

        /// sound_sound_list_set_pitch — float pitch
        public sealed class SoundListSetPitch : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 46;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// Pitch is a float after the two handles.
            /// </summary>
            [NwnField("pitch")]       public float Pitch { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); Pitch = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteFloat(Pitch); }
        }

        /// sound_sound_list_set_max_distance — float max_distance
        public sealed class SoundListSetMaxDistanceFloat : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 47;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// One float after the two handles.
            /// </summary>
            [NwnField("max_distance")] public float MaxDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); MaxDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteFloat(MaxDistance); }
        }

        /// sound_sound_list_set_gain — float gain
        public sealed class SoundListSetGain : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 48;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// Gain is a float after the two handles.
            /// </summary>
            [NwnField("gain")]      public float Gain { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); Gain = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteFloat(Gain); }
        }

        /// sound_sound_list_set_position
        public sealed class SoundListSetPosition : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 49;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// Position triple after the two handles, X then Y then Z.
            /// </summary>
            [NwnField("x")] public float X { get; set; }
            [NwnField("y")] public float Y { get; set; }
            [NwnField("z")] public float Z { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); }
        }

        /// sound_sound_list_set_velocity
        public sealed class SoundListSetVelocity : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 50;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// Same layout as SoundListSetPosition; minor 50 versus 49 marks the vector as a
            /// velocity.
            /// </summary>
            [NwnField("x")] public float X { get; set; }
            [NwnField("y")] public float Y { get; set; }
            [NwnField("z")] public float Z { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); }
        }

        /// sound_sound_list_set_min_distance — float min_distance
        public sealed class SoundListSetMinDistanceFloat : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 51;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// Same layout as SoundListSetMinDistanceFloat2; minor 51 versus 60 is the only
            /// difference.
            /// </summary>
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteFloat(MinDistance); }
        }

        /// sound_sound_list_get_object
        public sealed class SoundListGetObject : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 52;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Minors 52 to 58 are two-handle messages with no further payload; only the minor id
            /// says which value is asked for.
            /// </summary>
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_position
        public sealed class SoundListGetPosition : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 53;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_velocity
        public sealed class SoundListGetVelocity : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 54;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_pitch
        public sealed class SoundListGetPitch : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 55;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_max_distance
        public sealed class SoundListGetMaxDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 56;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_gain
        public sealed class SoundListGetGain : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 57;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_min_distance
        public sealed class SoundListGetMinDistance : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 58;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); }
        }

        /// sound_sound_list_get_track — sound_handle, sound_handle2, which
        public sealed class SoundListGetTrack : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 59;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            /// <summary>
            /// A byte after the two handles, the same width as Which in
            /// SoundListGetPreferredTrackStyle.
            /// </summary>
            [NwnField("which")]     public byte Which { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); Which = r.ReadByte(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteByte(Which); }
        }

        /// sound_sound_list_set_min_distance — float min_distance (auto-audio variant)
        public sealed class SoundListSetMinDistanceFloat2 : NwnMessage
        {
            public const byte MajorId = 5; public const byte MinorId = 60;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            /// <summary>
            /// Two handles and a float, identical in layout to SoundListSetMinDistanceFloat at
            /// minor 51.
            /// </summary>
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            [NwnField("min_distance")] public float MinDistance { get; set; }
            public override void Read(NwnReader r) { SoundHandle = r.ReadInt(default); SoundHandle2 = r.ReadInt(default); MinDistance = r.ReadFloat(); }
            public override void Write(NwnWriter w) { w.WriteInt(SoundHandle, default); w.WriteInt(SoundHandle2, default); w.WriteFloat(MinDistance); }
        }

        /// sound_area_sound
        public sealed class AreaSound : NwnMessage
        {
            /// <summary>
            /// Minor 61 closes the family and is the second message here marked server to client.
            /// </summary>
            public const byte MajorId = 5; public const byte MinorId = 61;
            public override byte Major => MajorId; public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Read from one byte and cast; values other than Object and Location take the last
            /// branch in both Read and Write, so any unknown mode is handled as SoundList.
            /// </summary>
            [NwnField("mode")]         public AreaSoundMode Mode { get; set; }
            /// <summary>
            /// The two handles are read before the mode branch, so they sit at the same position
            /// whatever the mode.
            /// </summary>
            [NwnField("sound_handle")]  public int SoundHandle { get; set; }
            [NwnField("sound_handle2")] public int SoundHandle2 { get; set; }
            // Object variant
            [NwnField("object")]       public uint? Object { get; set; }
            // Location variant
            [NwnField("x")]   public float? X { get; set; }
            /// <summary>
            /// Nullable because Read sets X, Y and Z only in Location mode.
            /// </summary>
            [NwnField("y")]   public float? Y { get; set; }
            [NwnField("z")]   public float? Z { get; set; }
            // SoundList variant
            [NwnField("resref1")] public string Resref1 { get; set; } = "";
            /// <summary>
            /// The four strings are read with ReadString and written with WriteString; a fresh
            /// instance holds empty strings for them.
            /// </summary>
            [NwnField("resref2")] public string Resref2 { get; set; } = "";
            [NwnField("resref3")] public string Resref3 { get; set; } = "";
            [NwnField("resref4")] public string Resref4 { get; set; } = "";

            /// <summary>
            /// Example: mode byte 1 makes Read take three floats into X, Y, Z after the two
            /// handles, while Object and the strings keep whatever they held (null and empty on a
            /// new instance). Mode 0 reads one object id instead, and any other value reads four
            /// strings.
            /// </summary>
            public override void Read(NwnReader r)
            {
                // The mode byte leads the payload because it selects the layout of everything
                // after the two handles.
                Mode = (AreaSoundMode)r.ReadByte();
                SoundHandle = r.ReadInt(default);
                SoundHandle2 = r.ReadInt(default);
                // Only the branch matching Mode touches the reader; the other variants' fields are
                // not reset.
                if (Mode == AreaSoundMode.Object)   Object = r.ReadObjectId();
                else if (Mode == AreaSoundMode.Location) { X = r.ReadFloat(); Y = r.ReadFloat(); Z = r.ReadFloat(); }
                else { Resref1 = r.ReadString(); Resref2 = r.ReadString(); Resref3 = r.ReadString(); Resref4 = r.ReadString(); }
            }
            /// <summary>
            /// Writes the mode byte, both handles, then the same branch as Read, so the bytes
            /// written match what Read consumes for that mode.
            /// </summary>
            public override void Write(NwnWriter w)
            {
                // Mode is cast back to the byte Read expects.
                w.WriteByte((byte)Mode);
                w.WriteInt(SoundHandle, default);
                w.WriteInt(SoundHandle2, default);
                // A null Object, or a null coordinate in Location mode below, is sent as 0 so the
                // variant still has its full length.
                if (Mode == AreaSoundMode.Object)   w.WriteObjectId(Object ?? default);
                else if (Mode == AreaSoundMode.Location) { w.WriteFloat(X ?? default); w.WriteFloat(Y ?? default); w.WriteFloat(Z ?? default); }
                else { w.WriteString(Resref1); w.WriteString(Resref2); w.WriteString(Resref3); w.WriteString(Resref4); }
            }
        }
    }
}
