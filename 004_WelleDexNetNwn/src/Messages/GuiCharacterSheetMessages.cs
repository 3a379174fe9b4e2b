/*
 * Defines two character-sheet messages under major 21, both usable in either direction. Minor 1
 * sends the active panel as a signed byte plus a creature id. Minor 2 sends only the creature id.
 * Each Write emits fields in the same order its Read consumes them.
 */
using System.Collections.Frozen;
using WelleDex.Content;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Wire.NwnCond;
namespace WelleDex.Net.Nwn.Messages;

public static class GuiCharacterSheetMessages
{
	public sealed class GuiCharacterSheetStatus : NwnMessage
	{
		public const byte MajorId = (byte)21;
		public const byte MinorId = (byte)1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.Both;
		[NwnField("active_panel")]
		public sbyte ActivePanel { get; set; } = default;
		[NwnField("creature")]
		public uint Creature { get; set; } = default;

		public override void Read(NwnReader r)
		{
			// ActivePanel is signed, so it can hold values from -128 to 127 and round-trips
			// negative values through ReadChar and WriteChar.
			ActivePanel = r.ReadChar(0);
			Creature = r.ReadObjectId();
		}

		public override void Write(NwnWriter w)
		{
			w.WriteChar(ActivePanel, 0);
			w.WriteObjectId(Creature);
		}
	}

	public sealed class GuiCharacterSheetNotPermitted : NwnMessage
	{
		public const byte MajorId = (byte)21;
		public const byte MinorId = (byte)2;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.Both;
		[NwnField("creature")]
		public uint Creature { get; set; } = default;

		public override void Read(NwnReader r)
		{
			Creature = r.ReadObjectId();
		}

		public override void Write(NwnWriter w)
		{
			w.WriteObjectId(Creature);
		}
	}
}
