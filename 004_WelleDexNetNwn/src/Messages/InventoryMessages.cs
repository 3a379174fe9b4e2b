/*
 * Defines the inventory message classes; each is a fixed-layout record that moves its properties
 * through an NwnReader or NwnWriter in declared order. Every class uses major id 12 and a minor id
 * from 1 to 15, and minors 1, 3, 5, 7 and 9 each appear twice, once per Direction.
 * Server-to-client classes carry an item id and a run_action_for_non_player flag, some with an
 * equip slot, while client-to-server classes carry the request data. In every class Read and Write
 * touch the same fields in the same order, so bytes written by one decode with the other, and only
 * InventoryEquipToggle has a field whose presence depends on an earlier one.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>ClientSideMessage_Inventory(byte, +1): Equip/Drop/Pickup/Unequip/RepositoryMove/EquipToggle/Use/LearnScroll.</summary>
public static class InventoryMessages
{
    /// <summary>
    /// Server-to-client equip notice whose wire layout is object id, bool, dword;
    /// InventoryEquipCancel repeats this exact layout under minor 2.
    /// </summary>
    public sealed class InventoryEquip : NwnMessage
    {
        /// <summary>
        /// These ids are shared with InventoryEquipC2S and only Direction tells the two apart, so
        /// anything that maps ids to classes must also key on direction.
        /// </summary>
        public const byte MajorId = 12, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// The NwnField strings are snake_case labels kept separate from the property names; Read
        /// and Write never refer to them and address the properties directly.
        /// </summary>
        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }
        [NwnField("equip_slot")] public uint EquipSlot { get; set; }

		 /// <summary>
		 /// Consumes an object id, then a bool, then a dword. Swapping any two calls would shift
		 /// every later byte, and Write emits the same three fields in the same order.
		 /// </summary>
		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); EquipSlot = r.ReadDword(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); w.WriteDword(EquipSlot); }
    }

    /// <summary>
    /// Client-to-server form of minor 1. It replaces the bool with a second object id for the
    /// creature, so the payload is two object ids and a dword, longer than the server form.
    /// </summary>
    public sealed class InventoryEquipC2S : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("creature")] public uint Creature { get; set; }
        [NwnField("equip_slot")] public uint EquipSlot { get; set; }

		 /// <summary>
		 /// Item and Creature both go through ReadObjectId and share one encoding, while EquipSlot
		 /// is taken as a raw dword with no range check.
		 /// </summary>
		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); Creature = r.ReadObjectId(); EquipSlot = r.ReadDword(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteObjectId(Creature); w.WriteDword(EquipSlot); }
    }

    public sealed class InventoryEquipCancel : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }
        [NwnField("equip_slot")] public uint EquipSlot { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); EquipSlot = r.ReadDword(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); w.WriteDword(EquipSlot); }
    }

    /// <summary>
    /// Server-to-client drop notice with the two-field layout of object id then bool. The drop,
    /// pickup, unequip and repository-move cancels, the pickup, unequip and repository-move
    /// notices, and the learn-scroll-success and confirm-drop notices all reuse this layout.
    /// </summary>
    public sealed class InventoryDrop : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    public sealed class InventoryDropC2S : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        /// <summary>
        /// Holds the three coordinates as one named tuple; Read assigns it only after all three
        /// floats have been consumed.
        /// </summary>
        [NwnField("position")] public (float X, float Y, float Z) Position { get; set; }

		 /// <summary>
		 /// Each coordinate is read with default(NwnFloatEncoding), the enum's default value, and
		 /// Write passes the same value so both sides agree on the float format. The locals a, b
		 /// and c become X, Y and Z in that order.
		 /// </summary>
		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); float a=r.ReadFloat(default(NwnFloatEncoding)), b=r.ReadFloat(default(NwnFloatEncoding)), c=r.ReadFloat(default(NwnFloatEncoding)); Position = (a, b, c); }
		 /// <summary>
		 /// Reads Position once into t, then writes X, Y and Z in the order Read assigns them.
		 /// </summary>
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); var t = Position; w.WriteFloat(t.X, default(NwnFloatEncoding)); w.WriteFloat(t.Y, default(NwnFloatEncoding)); w.WriteFloat(t.Z, default(NwnFloatEncoding)); }
    }

    /// <summary>
    /// Minor 4 sits one above drop's 3; the other cancel classes follow the same pattern at 2, 6, 8
    /// and 10.
    /// </summary>
    public sealed class InventoryDropCancel : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    public sealed class InventoryPickup : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    /// <summary>
    /// Client request for minor 5 that names a target repository object and a cell within it.
    /// InventoryUnequipC2S and InventoryRepositoryMoveC2S use the identical layout under minors 7
    /// and 9.
    /// </summary>
    public sealed class InventoryPickupC2S : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("target_repository")] public uint TargetRepository { get; set; }
        /// <summary>
        /// X and Y are single bytes, so each coordinate is limited to 0 through 255, and nothing
        /// here checks it against the repository's size.
        /// </summary>
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }

		 /// <summary>
		 /// The layout is object id, object id, byte, byte, with X read before Y; a writer that
		 /// sent Y first would transpose the cell.
		 /// </summary>
		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); TargetRepository = r.ReadObjectId(); X = r.ReadByte(); Y = r.ReadByte(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteObjectId(TargetRepository); w.WriteByte(X); w.WriteByte(Y); }
    }

    public sealed class InventoryPickupCancel : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    /// <summary>
    /// Unlike InventoryEquip, this notice carries no equip slot, only the item id and the flag.
    /// </summary>
    public sealed class InventoryUnequip : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 7;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    /// <summary>
    /// Reuses the pickup request layout, so an unequip request names a destination repository and
    /// cell rather than a slot.
    /// </summary>
    public sealed class InventoryUnequipC2S : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 7;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("target_repository")] public uint TargetRepository { get; set; }
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); TargetRepository = r.ReadObjectId(); X = r.ReadByte(); Y = r.ReadByte(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteObjectId(TargetRepository); w.WriteByte(X); w.WriteByte(Y); }
    }

    public sealed class InventoryUnequipCancel : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 8;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    /// <summary>
    /// Server-to-client notice for minor 9, paired with InventoryRepositoryMoveC2S under the same
    /// ids and told apart only by Direction.
    /// </summary>
    public sealed class InventoryRepositoryMove : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 9;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    public sealed class InventoryRepositoryMoveC2S : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 9;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("target_repository")] public uint TargetRepository { get; set; }
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); TargetRepository = r.ReadObjectId(); X = r.ReadByte(); Y = r.ReadByte(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteObjectId(TargetRepository); w.WriteByte(X); w.WriteByte(Y); }
    }

    public sealed class InventoryRepositoryMoveCancel : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    /// <summary>
    /// Client-to-server only, with no server class sharing minor 11. Its payload is an item id, a
    /// bool, and an optional trailing object id.
    /// </summary>
    public sealed class InventoryEquipToggle : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("has_secondary")] public bool HasSecondary { get; set; }
        /// <summary>optional(==1)</summary>
        [NwnField("secondary")] public uint? Secondary { get; set; }

		 /// <summary>
		 /// HasSecondary has to be read before the check because the check is computed from it.
		 /// When the check fails, Secondary becomes null and no further bytes are consumed, leaving
		 /// the reader positioned at the end of this message.
		 /// </summary>
		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); HasSecondary = r.ReadBool(); Secondary = NwnCond.L(HasSecondary).GetValueOrDefault() == 1 ? (uint?)r.ReadObjectId() : null; }
		 /// <summary>
		 /// Write applies the same check to decide whether to emit the trailing id, which keeps the
		 /// byte count in step with Read. If the check passes while Secondary is null,
		 /// GetValueOrDefault makes it send 0.
		 /// </summary>
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(HasSecondary); if (NwnCond.L(HasSecondary).GetValueOrDefault() == 1) w.WriteObjectId(Secondary.GetValueOrDefault()); }
    }

    /// <summary>
    /// The smallest request layout: a single object id with no flag, slot or position.
    /// </summary>
    public sealed class InventoryUse : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); }
    }

    /// <summary>
    /// Same single-id layout as InventoryUse, under minor 13 and with the field named scroll
    /// instead of item.
    /// </summary>
    public sealed class InventoryLearnScroll : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 13;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("scroll")] public uint Scroll { get; set; }

		 public override void Read(NwnReader r) { Scroll = r.ReadObjectId(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Scroll); }
    }

    /// <summary>
    /// Minor 14 has no client-side class with the same id; the scroll request it follows is minor
    /// 13 in the opposite direction.
    /// </summary>
    public sealed class InventoryLearnScrollSuccess : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 14;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }

    /// <summary>
    /// Minor 15 is the highest inventory minor here, and its payload matches the other two-field
    /// server notices.
    /// </summary>
    public sealed class InventoryConfirmDrop : NwnMessage
    {
        public const byte MajorId = 12, MinorId = 15;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("run_action_for_non_player")] public bool RunActionForNonPlayer { get; set; }

		 public override void Read(NwnReader r) { Item = r.ReadObjectId(); RunActionForNonPlayer = r.ReadBool(); }
		 public override void Write(NwnWriter w) { w.WriteObjectId(Item); w.WriteBool(RunActionForNonPlayer); }
    }
}
