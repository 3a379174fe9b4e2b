/*
 * Defines the eight ambient audio messages: music, battle music and sound play flags, track
 * changes, a music delay and a sound volume. All share major id 0x28 and differ only by minor id,
 * 0x01 through 0x08, and every one is marked as sent server to client. Each class's Read and Write
 * handle the same fields in the same order, so a message written with Write comes back through
 * Read with the same values.
 */
namespace WelleDex.Net.Nwn.Messages;

using WelleDex.Net.Nwn.Wire;

/// <summary>
/// Ambient namespace message types.
/// </summary>
public static class AmbientMessages
{
    /// <summary>
    /// Carries one bool, read and written as the whole payload.
    /// </summary>
    public sealed class AmbientMusicPlay : NwnMessage
    {
        /// <summary>
        /// The major id 0x28 is shared by every class in this file, so the minor id alone tells
        /// them apart; a new message here needs a minor not already taken from 0x01 to 0x08.
        /// </summary>
        public const byte MajorId = 0x28; public const byte MinorId = 0x01;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("play")] public bool Play { get; set; }

        public override void Read(NwnReader r)
        {
            Play = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Play);
        }
    }

    /// <summary>
    /// Carries a single int, passed through without range checks in either direction.
    /// </summary>
    public sealed class AmbientMusicSetDelay : NwnMessage
    {
        public const byte MajorId = 0x28; public const byte MinorId = 0x02;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("delay")] public int Delay { get; set; }

        public override void Read(NwnReader r)
        {
            Delay = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Delay);
        }
    }

    public sealed class AmbientMusicChange : NwnMessage
    {
        public const byte MajorId = 0x28; public const byte MinorId = 0x03;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("day")] public bool Day { get; set; }
        [NwnField("track")] public int Track { get; set; }

        /// <summary>
        /// Day is read before Track. Write keeps the same order; changing one method without the
        /// other would read the bool from the int's bytes and shift every field after it.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Day = r.ReadBool();
            Track = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Day);
            w.WriteInt(Track);
        }
    }

    /// <summary>
    /// Same payload as AmbientMusicPlay, a single bool, but sent under minor 0x04 instead of 0x01.
    /// </summary>
    public sealed class AmbientBattleMusicPlay : NwnMessage
    {
        public const byte MajorId = 0x28; public const byte MinorId = 0x04;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("play")] public bool Play { get; set; }

        public override void Read(NwnReader r)
        {
            Play = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Play);
        }
    }

    /// <summary>
    /// Unlike AmbientMusicChange, this payload has no Day flag, only the track int.
    /// </summary>
    public sealed class AmbientBattleMusicChange : NwnMessage
    {
        public const byte MajorId = 0x28; public const byte MinorId = 0x05;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("track")] public int Track { get; set; }

        public override void Read(NwnReader r)
        {
            Track = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Track);
        }
    }

    public sealed class AmbientSoundPlay : NwnMessage
    {
        public const byte MajorId = 0x28; public const byte MinorId = 0x06;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("play")] public bool Play { get; set; }

        public override void Read(NwnReader r)
        {
            Play = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Play);
        }
    }

    /// <summary>
    /// Uses the same bool-then-int layout as AmbientMusicChange and is told apart from it only by
    /// minor 0x07.
    /// </summary>
    public sealed class AmbientSoundChange : NwnMessage
    {
        public const byte MajorId = 0x28; public const byte MinorId = 0x07;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("day")] public bool Day { get; set; }
        [NwnField("track")] public int Track { get; set; }

        public override void Read(NwnReader r)
        {
            Day = r.ReadBool();
            Track = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Day);
            w.WriteInt(Track);
        }
    }

    /// <summary>
    /// Also uses the bool-then-int layout. Volume is not clamped here, so any int value is written
    /// and read as it is.
    /// </summary>
    public sealed class AmbientSoundVolume : NwnMessage
    {
        public const byte MajorId = 0x28; public const byte MinorId = 0x08;
        public override byte Major => MajorId; public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("day")] public bool Day { get; set; }
        [NwnField("volume")] public int Volume { get; set; }

        public override void Read(NwnReader r)
        {
            Day = r.ReadBool();
            Volume = r.ReadInt();
        }

        /// <summary>
        /// Writes in the same order Read expects: Day first, then Volume.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteBool(Day);
            w.WriteInt(Volume);
        }
    }
}
