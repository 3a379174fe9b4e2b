using System.Numerics;
using WelleDex.Net.Nwn;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>Save/load messages</summary>
public static class SaveLoadMessages
{
    /// <summary>Save and load progress info for the client (45, 1).<para>note: Server to client only</para></summary>
    public sealed class SaveLoadStatus : NwnMessage
    {
        public const byte MajorId = 45;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        /// <summary>Stall event type.<para><c>STALL_EVENT_TYPE</c> of Save/load status.</para></summary>
        [NwnField("stall_event_type")] public byte StallEventType { get; set; }
        /// <summary>Result code or status code.<para><c>STATUS</c> of Save/load status.</para></summary>
        [NwnField("status")] public uint Status { get; set; }

        /// <summary>
        /// Status is read with a 4 passed to ReadDword, and Write passes the same 4 to WriteDword.
        /// The two must change together for the message to round-trip.
        /// </summary>
        public override void Read(NwnReader r)
        {
            StallEventType = r.ReadByte();
            Status = r.ReadDword(4);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(StallEventType);
            w.WriteDword(Status, 4);
        }
    }
}
