/*
 * Carries one server-to-client message, id 46/1, naming a party bar button by a byte and a flag
 * that turns its flashing on or off.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class GuiPartyBarMessages
{
    // GuiPartyBar_PanelButtonFlash = (BYTE::major)46 (BYTE::minor)1
    //   [BYTE::button] [BOOL::enable]   /+0
    public sealed class GuiPartyBarPanelButtonFlash : NwnMessage
    {
        public const byte MajorId = 46, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("button")] public byte Button { get; set; }
        [NwnField("enable_flash")] public bool EnableFlash { get; set; }

        /// <summary>
        /// Reads the button byte and then the flag, and Write keeps the same order so the two stay
        /// in step.
        /// </summary>
        public override void Read(NwnReader r)
        { Button = r.ReadByte(); EnableFlash = r.ReadBool(); }
        public override void Write(NwnWriter w)
        { w.WriteByte(Button); w.WriteBool(EnableFlash); }
    }
}
