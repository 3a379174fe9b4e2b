/*
 * Defines two client-to-server messages under major 38 that act on a group of objects:
 * walk-to-waypoint (minor 1) and attack (minor 2). Each carries a list of object ids prefixed by a
 * dword count. Read rebuilds the list from that count, and Write emits the current list's Count
 * followed by each id. The field order in Write mirrors Read exactly, so a message written and
 * then read again gives back the same values.
 */
using System.Collections.Frozen;
using WelleDex.Content;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Wire.NwnCond;
namespace WelleDex.Net.Nwn.Messages;

public static class GroupInputMessages
{
	public sealed class GroupInputWalkToWayPoint : NwnMessage
	{
		public const byte MajorId = (byte)38;
		public const byte MinorId = (byte)1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;
		[NwnField("area")]
		public uint Area { get; set; } = default;
		[NwnField("position")]
		public (float x, float y, float z) Position { get; set; } = default;
		[NwnField("client_path_number")]
		public byte ClientPathNumber { get; set; } = default;
		[NwnField("run_to_point")]
		public bool RunToPoint { get; set; } = default;
		[NwnField("client_moving")]
		public bool ClientMoving { get; set; } = default;
		[NwnField("move_mode")]
		public byte MoveMode { get; set; } = default;
		[NwnField("clicked_on")]
		public uint ClickedOn { get; set; } = default;
		[NwnField("group_members")]
		public List<uint> GroupMembers { get; set; } = [];

		/// <summary>
		/// Fields are read in fixed order: area, three position floats, path number, two flags,
		/// move mode, clicked object, then the counted member list.
		/// </summary>
		public override void Read(NwnReader r)
		{
			Area = r.ReadObjectId();
			Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
			ClientPathNumber = r.ReadByte(0);
			RunToPoint = r.ReadBool();
			ClientMoving = r.ReadBool();
			MoveMode = r.ReadByte(0);
			ClickedOn = r.ReadObjectId();
			// A count of 0 reads no ids and leaves an empty list. Otherwise exactly that many
			// object ids follow.
			int groupMembersCount = (int)r.ReadInteger(NwnWireType.Dword);
			var groupMembers = new List<uint>();
			for (int groupMembersIndex = 0; groupMembersIndex < groupMembersCount; groupMembersIndex++)
			{
					var groupMembersItem = r.ReadObjectId();
					groupMembers.Add(groupMembersItem);
			}
			// The list is assigned only after the loop finishes. If a read fails partway,
			// GroupMembers keeps its previous value.
			GroupMembers = groupMembers;
		}

		public override void Write(NwnWriter w)
		{
			w.WriteObjectId(Area);
			w.WriteFloat(Position.x);
			w.WriteFloat(Position.y);
			w.WriteFloat(Position.z);
			w.WriteByte(ClientPathNumber, 0);
			w.WriteBool(RunToPoint);
			w.WriteBool(ClientMoving);
			w.WriteByte(MoveMode, 0);
			w.WriteObjectId(ClickedOn);
			// The count comes from the list itself, so adding or removing members needs no
			// separate length field to be kept in step.
			w.WriteInteger(NwnWireType.Dword, GroupMembers.Count);
			foreach (var groupMembersItem in GroupMembers)
				w.WriteObjectId(groupMembersItem);
		}
	}

	public sealed class GroupInputAttack : NwnMessage
	{
		public const byte MajorId = (byte)38;
		public const byte MinorId = (byte)2;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;
		[NwnField("target")]
		public uint Target { get; set; } = default;
		[NwnField("group_members")]
		public List<uint> GroupMembers { get; set; } = [];
		[NwnField("reserved_tail_bit")]
		public byte ReservedTailBit { get; set; } = default;

		public override void Read(NwnReader r)
		{
			Target = r.ReadObjectId();
			int groupMembersCount = (int)r.ReadInteger(NwnWireType.Dword);
			var groupMembers = new List<uint>();
			for (int groupMembersIndex = 0; groupMembersIndex < groupMembersCount; groupMembersIndex++)
			{
					var groupMembersItem = r.ReadObjectId();
					groupMembers.Add(groupMembersItem);
			}
			GroupMembers = groupMembers;
			// The trailing byte passes 1 rather than the 0 used for other bytes, and Write passes
			// the same 1, so the two calls stay symmetric.
			ReservedTailBit = r.ReadByte(1);
		}

		public override void Write(NwnWriter w)
		{
			w.WriteObjectId(Target);
			w.WriteInteger(NwnWireType.Dword, GroupMembers.Count);
			foreach (var groupMembersItem in GroupMembers)
				w.WriteObjectId(groupMembersItem);
			w.WriteByte(ReservedTailBit, 1);
		}
	}
}
