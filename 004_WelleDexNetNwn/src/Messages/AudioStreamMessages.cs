/*
 * Declares the audio-stream message group: six sealed NwnMessage types that all share major id 64
 * and are told apart by minor ids 1 to 6. Each type reports its ids and a direction, and holds its
 * payload in properties labelled with NwnField. A Read/Write pair serializes those properties in
 * one fixed order, and the two methods must walk the same sequence for a written message to read
 * back correctly. The static outer class only groups the types, and they share no state.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class AudioStreamMessages
{
    /// <summary>
    /// Carries no payload, since both Read and Write are empty, so the 64/1 id pair alone
    /// identifies it. It is also the only type in this group marked client-to-server.
    /// </summary>
    public sealed class AudioStreamEvent : NwnMessage
    {
        public const byte MajorId = 64;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class AudioStreamStart : NwnMessage
    {
        public const byte MajorId = 64;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("identifier")] public uint Identifier { get; set; }
        [NwnField("filename")] public string Filename { get; set; } = "";
        [NwnField("looping")] public bool Looping { get; set; }
        [NwnField("fade_in_time")] public uint FadeInTime { get; set; }
        [NwnField("seek_offset")] public float SeekOffset { get; set; }
        [NwnField("volume")] public float Volume { get; set; }

        /// <summary>
        /// The order here is dword, string, bool, dword, float, float, and Write emits the same
        /// sequence. Moving one field in either method without the other misaligns every field
        /// after it, for example reading Looping before Filename would split the string's data
        /// wrongly.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Identifier = r.ReadDword();
            Filename = r.ReadString();
            Looping = r.ReadBool();
            FadeInTime = r.ReadDword();
            SeekOffset = r.ReadFloat();
            Volume = r.ReadFloat();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(Identifier);
            w.WriteString(Filename);
            w.WriteBool(Looping);
            w.WriteDword(FadeInTime);
            w.WriteFloat(SeekOffset);
            w.WriteFloat(Volume);
        }
    }

    /// <summary>
    /// Identifier is the first field in every audio message that has a payload. Here it is followed
    /// by a second dword, so the whole payload is two uints written in the order Identifier,
    /// Milliseconds.
    /// </summary>
    public sealed class AudioStreamStop : NwnMessage
    {
        public const byte MajorId = 64;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("identifier")] public uint Identifier { get; set; }
        [NwnField("milliseconds")] public uint Milliseconds { get; set; }

        public override void Read(NwnReader r)
        {
            Identifier = r.ReadDword();
            Milliseconds = r.ReadDword();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(Identifier);
            w.WriteDword(Milliseconds);
        }
    }

    /// <summary>
    /// The payload is laid out as identifier, bool, dword. Compare AudioStreamSetVolume at minor 5,
    /// which has the same outer fields but a float in the middle slot.
    /// </summary>
    public sealed class AudioStreamSetPaused : NwnMessage
    {
        public const byte MajorId = 64;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("identifier")] public uint Identifier { get; set; }
        [NwnField("paused")] public bool Paused { get; set; }
        [NwnField("fade_time")] public uint FadeTime { get; set; }

        public override void Read(NwnReader r)
        {
            Identifier = r.ReadDword();
            Paused = r.ReadBool();
            FadeTime = r.ReadDword();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(Identifier);
            w.WriteBool(Paused);
            w.WriteDword(FadeTime);
        }
    }

    public sealed class AudioStreamSetVolume : NwnMessage
    {
        public const byte MajorId = 64;
        public const byte MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("identifier")] public uint Identifier { get; set; }
        [NwnField("volume")] public float Volume { get; set; }
        [NwnField("fade_time")] public uint FadeTime { get; set; }

        /// <summary>
        /// Volume is read as a float between the two dwords. Reading it with ReadDword instead
        /// would take the same bytes as an integer and would not fail.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Identifier = r.ReadDword();
            Volume = r.ReadFloat();
            FadeTime = r.ReadDword();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(Identifier);
            w.WriteFloat(Volume);
            w.WriteDword(FadeTime);
        }
    }

    /// <summary>
    /// Offset is a float, like SeekOffset in AudioStreamStart, while the time fields in this group
    /// are uints read through ReadDword.
    /// </summary>
    public sealed class AudioStreamSeek : NwnMessage
    {
        public const byte MajorId = 64;
        public const byte MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("identifier")] public uint Identifier { get; set; }
        [NwnField("offset")] public float Offset { get; set; }

        public override void Read(NwnReader r)
        {
            Identifier = r.ReadDword();
            Offset = r.ReadFloat();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(Identifier);
            w.WriteFloat(Offset);
        }
    }
}
