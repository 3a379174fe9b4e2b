/*
 * Defines GUI event messages under major 53. The client-to-server notify (minor 1) sends two
 * words, an object id and a three-float position. The server-to-client disable (minor 2) sends a
 * panel from the GuiPanel enum as an Int wire value, a disable flag and an object id. Read and
 * Write use the same field order in both classes.
 */
using System.Collections.Frozen;
using WelleDex.Content;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Wire.NwnCond;
namespace WelleDex.Net.Nwn.Messages;

public static class GuiEventMessages
{
	public sealed class GuiEventNotify : NwnMessage
	{
		public const byte MajorId = (byte)53;
		public const byte MinorId = (byte)1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;
		[NwnField("gui_event")]
		public ushort GuiEvent { get; set; } = default;
		[NwnField("gui_event_integer")]
		public ushort GuiEventInteger { get; set; } = default;
		[NwnField("gui_event_object")]
		public uint GuiEventObject { get; set; } = default;
		[NwnField("gui_event_position")]
		public (float x, float y, float z) GuiEventPosition { get; set; } = default;

		public override void Read(NwnReader r)
		{
			GuiEvent = r.ReadWord();
			GuiEventInteger = r.ReadWord();
			GuiEventObject = r.ReadObjectId();
			GuiEventPosition = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
		}

		public override void Write(NwnWriter w)
		{
			w.WriteWord(GuiEvent);
			w.WriteWord(GuiEventInteger);
			w.WriteObjectId(GuiEventObject);
			w.WriteFloat(GuiEventPosition.x);
			w.WriteFloat(GuiEventPosition.y);
			w.WriteFloat(GuiEventPosition.z);
		}
	}

	public sealed class GuiEventDisable : NwnMessage
	{
		public const byte MajorId = (byte)53;
		public const byte MinorId = (byte)2;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;
		[NwnField("gui_element")]
		public GuiPanel GuiElement { get; set; } = default;
		[NwnField("disable")]
		public bool Disable { get; set; } = default;
		[NwnField("gui_event_object")]
		public uint GuiEventObject { get; set; } = 0x7F000000u;

		public override void Read(NwnReader r)
		{
			// The cast from the read integer does not validate. A number with no GuiPanel member,
			// such as 1, still becomes a GuiPanel value and is written back unchanged.
			GuiElement = (GuiPanel)r.ReadInteger(NwnWireType.Int);
			Disable = r.ReadBool();
			GuiEventObject = r.ReadObjectId();
		}

		public override void Write(NwnWriter w)
		{
			w.WriteInteger(NwnWireType.Int, (long)GuiElement);
			w.WriteBool(Disable);
			w.WriteObjectId(GuiEventObject);
		}
	}

	/// <summary>
	/// Values are explicit and skip 1, so they are not contiguous. New members need their own wire
	/// number and cannot be inferred from their position.
	/// </summary>
	public enum GuiPanel : long	{
		PlayerDeath = 0L,
		Minimap = 2L,
		Compass = 3L,
		Inventory = 4L,
		Playerlist = 5L,
		Journal = 6L,
		Spellbook = 7L,
		Charactersheet = 8L,
		Levelup = 9L,
		GoldInventory = 10L,
		GoldBarter = 11L,
		ExamineCreature = 12L,
		ExamineItem = 13L,
		ExaminePlaceable = 14L,
		ExamineDoor = 15L,
		RadialTile = 16L,
		RadialTrigger = 17L,
		RadialCreature = 18L,
		RadialItem = 19L,
		RadialPlaceable = 20L,
		RadialDoor = 21L,
		RadialQuickbar = 22L,
		Quickbar = 23L,
		QuickbarKeys = 24L,
		ChatBar = 25L,
		ChatHistory = 26L,
		PlayerAndParty = 27L,
	}
}
