/*
 * Holds both directions of one shutdown message under major 0x2F, minor 0x00. The client sends a
 * one-byte forced flag and the server sends a 32-bit time-left value, and only Direction tells the
 * two apart.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class ShutDownServerMessages
{
    public sealed class ShutDownServerC2S : NwnMessage
    {
        public const byte MajorId = 0x2F;
        public const byte MinorId = 0x00;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("forced")] public bool Forced { get; set; }

        public override void Read(NwnReader r) { Forced = r.ReadBool(); }
        public override void Write(NwnWriter w) { w.WriteBool(Forced); }
    }

    /// <summary>
    /// Major and Minor are identical to ShutDownServerC2S, so Direction is the only property
    /// separating the two payload shapes.
    /// </summary>
    public sealed class ShutDownServerS2C : NwnMessage
    {
        public const byte MajorId = 0x2F;
        public const byte MinorId = 0x00;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("time_left")] public uint TimeLeft { get; set; }

        /// <summary>
        /// TimeLeft is read as a dword, so it is unsigned and cannot go negative.
        /// </summary>
        public override void Read(NwnReader r) { TimeLeft = r.ReadDword(); }
        public override void Write(NwnWriter w) { w.WriteDword(TimeLeft); }
    }
}
