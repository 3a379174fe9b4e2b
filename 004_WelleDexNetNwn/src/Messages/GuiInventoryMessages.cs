/*
 * Defines the inventory GUI messages as NwnMessage subclasses, each pairing fixed major/minor ids
 * and a direction with a Read and a Write that walk the same fields in the same order. Both status
 * messages share ids 13/1 and both panel messages share 13/2, so only Direction tells each pair
 * apart, and whatever picks a class for incoming bytes has to use the direction as well.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class GuiInventoryMessages
{
    // GuiInventory_StatusC2S = (BYTE::major)13 (BYTE::minor)1
    //   [BOOL::active] [DWORD::Inventory/LastPlayer]   /+0
    public sealed class GuiInventoryStatusC2S : NwnMessage
    {
        public const byte MajorId = 13, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("active")] public bool Active { get; set; }
        [NwnField("inventory")] public uint Inventory { get; set; }

        /// <summary>
        /// Reads the flag before the object id, the same order Write emits them; swapping either
        /// side would shift every following byte out of step.
        /// </summary>
        public override void Read(NwnReader r) { Active = r.ReadBool(); Inventory = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteBool(Active); w.WriteObjectId(Inventory); }
    }

    // GuiInventory_Status = (BYTE::major)13 (BYTE::minor)1
    //   [BOOL::active] [DWORD::LastPlayer]   /+0
    public sealed class GuiInventoryStatus : NwnMessage
    {
        public const byte MajorId = 13, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("active")] public bool Active { get; set; }
        [NwnField("inventory")] public uint Inventory { get; set; }

        /// <summary>
        /// Byte layout matches GuiInventoryStatusC2S exactly; only Direction differs between the
        /// two.
        /// </summary>
        public override void Read(NwnReader r) { Active = r.ReadBool(); Inventory = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteBool(Active); w.WriteObjectId(Inventory); }
    }

    // GuiInventory_SelectPanelC2S = (BYTE::major)13 (BYTE::minor)2
    //   [BYTE::panel] [BOOL::player_panel]   /+0
    public sealed class GuiInventorySelectPanelC2S : NwnMessage
    {
        public const byte MajorId = 13, MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("panel")] public byte Panel { get; set; }
        [NwnField("player_panel")] public bool PlayerPanel { get; set; }

        /// <summary>
        /// The panel byte comes first, then the player_panel flag, making this message one BOOL
        /// longer than the server-to-client GuiInventorySelectPanel.
        /// </summary>
        public override void Read(NwnReader r) { Panel = r.ReadByte(); PlayerPanel = r.ReadBool(); }
        public override void Write(NwnWriter w) { w.WriteByte(Panel); w.WriteBool(PlayerPanel); }
    }

    // GuiInventory_SelectPanel = (BYTE::major)13 (BYTE::minor)2   [BYTE::panel]   /+0
    public sealed class GuiInventorySelectPanel : NwnMessage
    {
        public const byte MajorId = 13, MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Unlike the client-to-server form, no player_panel flag follows, so Read consumes only
        /// this one byte.
        /// </summary>
        [NwnField("panel")] public byte Panel { get; set; }

        public override void Read(NwnReader r) { Panel = r.ReadByte(); }
        public override void Write(NwnWriter w) { w.WriteByte(Panel); }
    }
}
