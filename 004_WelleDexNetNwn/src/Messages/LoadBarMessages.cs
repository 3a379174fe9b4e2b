/*
 * Defines the three Major 44 load-bar messages, Minors 1 to 3: a start, an update and an end.
 * Start and end carry a StallEvent, read and written as a Dword-typed integer and cast to or from
 * the long-backed enum. The update carries two raw dwords for completed and total work, and each
 * Read consumes fields in the order its Write emits them.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

// Load-bar messages (Major 44). Server → client; no client → server
// messages in this group.

public static class LoadBarMessages
{
    /// <summary>
    /// Backed by long so the value from ReadInteger casts without narrowing; numbers outside 0 to 3
    /// are kept as unnamed enum values, not rejected.
    /// </summary>
    public enum StallEvent : long
    {
        None = 0,
        LoadGame = 1,
        SaveGame = 2,
        LoadSave = 3,
    }

    public sealed class LoadBarStart : NwnMessage
    {
        public const byte MajorId = 44, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("stall_event")]
        public StallEvent StallEvent { get; set; }

        public override void Read(NwnReader r) =>
            StallEvent = (StallEvent)r.ReadInteger(NwnWireType.Dword);

        public override void Write(NwnWriter w) =>
            w.WriteInteger(NwnWireType.Dword, (long)StallEvent);
    }

    public sealed class LoadBarUpdate : NwnMessage
    {
        public const byte MajorId = 44, MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("completed_work")]
        public uint CompletedWork { get; set; }

        /// <summary>
        /// Neither Read nor Write checks that CompletedWork is at most TotalWork or that TotalWork
        /// is nonzero, so code turning these into a fraction must handle a zero total.
        /// </summary>
        [NwnField("total_work")]
        public uint TotalWork { get; set; }

        public override void Read(NwnReader r)
        {
            CompletedWork = r.ReadDword();
            TotalWork = r.ReadDword();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(CompletedWork);
            w.WriteDword(TotalWork);
        }
    }

    public sealed class LoadBarEnd : NwnMessage
    {
        public const byte MajorId = 44, MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("stall_event")]
        public StallEvent StallEvent { get; set; }

        [NwnField("error")]
        public uint Error { get; set; }

        public override void Read(NwnReader r)
        {
            StallEvent = (StallEvent)r.ReadInteger(NwnWireType.Dword);
            // Error is read and written with the same extra argument 4, and the two calls must
            // stay in step.
            Error = r.ReadDword(4);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, (long)StallEvent);
            w.WriteDword(Error, 4);
        }
    }
}
