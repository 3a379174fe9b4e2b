/*
 * Defines the server-to-client timing-event message, id 48/1: a starting flag, then a duration
 * dword and an event-type byte only when NwnCond.L(Starting) returns 1.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class GuiTimingEventMessages
{
    // GuiTimingEvent_Info = (BYTE::major)48 (BYTE::minor)1
    //   [BOOL::starting] ?[DWORD::duration] /+0  when starting is true
    //                    ?[BYTE::event_type] /+0 when starting is true
    public sealed class GuiTimingEventInfo : NwnMessage
    {
        public const byte MajorId = 48, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("starting")] public bool Starting { get; set; }
        /// <summary>
        /// Nullable because the value is present only when the condition on Starting yields 1; Read
        /// sets it to null otherwise.
        /// </summary>
        [NwnField("duration")] public uint? Duration { get; set; }
        [NwnField("event_type")] public byte? EventType { get; set; }

        public override void Read(NwnReader r)
        {
            Starting = r.ReadBool();
            if (NwnCond.L(Starting) == 1) Duration = r.ReadDword(); else Duration = null;
            if (NwnCond.L(Starting) == 1) EventType = r.ReadByte(); else EventType = null;
        }
        public override void Write(NwnWriter w)
        {
            w.WriteBool(Starting);
            // When the condition holds but Duration or EventType is null, GetValueOrDefault writes
            // 0 instead; when it does not hold, neither value is written even if set.
            if (NwnCond.L(Starting) == 1) w.WriteDword(Duration.GetValueOrDefault());
            if (NwnCond.L(Starting) == 1) w.WriteByte(EventType.GetValueOrDefault());
        }
    }
}
