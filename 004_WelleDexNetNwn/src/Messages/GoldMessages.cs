/*
 * Carries a client-to-server gold transfer, major 8 minor 1, whose trailing fields depend on
 * earlier ones. A destination of three floats follows only for one specific object id, and two
 * position bytes follow only when barter is true. Read and Write test the same conditions, so the
 * layout matches in both directions.
 */
using System.Collections.Frozen;
using WelleDex.Content;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Wire.NwnCond;
namespace WelleDex.Net.Nwn.Messages;

public static class GoldMessages
{
	public sealed class GoldTransferGold : NwnMessage
	{
		public const byte MajorId = (byte)8;
		public const byte MinorId = (byte)1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;
		[NwnField("object_id")]
		public uint ObjectId { get; set; } = default;
		[NwnField("amount")]
		public int Amount { get; set; } = default;
		[NwnField("barter")]
		public bool Barter { get; set; } = default;
		[NwnField("destination")]
		public (float x, float y, float z)? Destination { get; set; } = default;
		[NwnField("x_pos")]
		public byte? XPos { get; set; } = default;
		[NwnField("y_pos")]
		public byte? YPos { get; set; } = default;

		public override void Read(NwnReader r)
		{
			ObjectId = r.ReadObjectId();
			Amount = r.ReadInt(0);
			Barter = r.ReadBool();
			// The destination is present only when ObjectId equals 2130706432 (0x7F000000). Barter
			// true converts to 1, which adds the two position bytes.
			if (L(ObjectId) == 2130706432L) Destination = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat()); else Destination = null;
			if (L(Barter) == 1L) XPos = r.ReadByte(0); else XPos = null;
			if (L(Barter) == 1L) YPos = r.ReadByte(0); else YPos = null;
		}

		public override void Write(NwnWriter w)
		{
			w.WriteObjectId(ObjectId);
			w.WriteInt(Amount, 0);
			w.WriteBool(Barter);
			// A null Destination writes 0,0,0 when the id matches. A set Destination with any
			// other id is not written.
			if (L(ObjectId) == 2130706432L) w.WriteFloat(Destination.GetValueOrDefault().x);
			if (L(ObjectId) == 2130706432L) w.WriteFloat(Destination.GetValueOrDefault().y);
			if (L(ObjectId) == 2130706432L) w.WriteFloat(Destination.GetValueOrDefault().z);
			if (L(Barter) == 1L) w.WriteByte(XPos.GetValueOrDefault(), 0);
			if (L(Barter) == 1L) w.WriteByte(YPos.GetValueOrDefault(), 0);
		}
	}
}
