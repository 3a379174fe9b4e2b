/*
 * Defines the messages under major id 41 for a PvP list and for attitude changes, each mapping a
 * fixed field sequence to and from the wire through paired Read and Write methods. Minor 3 is used
 * twice, once per direction. The class that fits a message therefore depends on both the minor id
 * and the Direction value, and the two layouts differ.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// PVP.
/// </summary>
public static class PvpMessages
{
	/// <summary>
	/// PVPListAdd and PVPListRemove share one payload layout, a single dword player id, and differ
	/// only in minor id.
	/// </summary>
	public sealed class PVPListAdd : NwnMessage
	{
		public const byte MajorId = 41;
		public const byte MinorId = 1;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		[NwnField("player_id")]
		public uint PlayerId { get; set; }

		public override void Read(NwnReader r) { PlayerId = r.ReadDword(0); }
		public override void Write(NwnWriter w) { w.WriteDword(PlayerId, 0); }
	}

	public sealed class PVPListRemove : NwnMessage
	{
		public const byte MajorId = 41;
		public const byte MinorId = 2;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		[NwnField("player_id")]
		public uint PlayerId { get; set; }

		public override void Read(NwnReader r) { PlayerId = r.ReadDword(0); }
		public override void Write(NwnWriter w) { w.WriteDword(PlayerId, 0); }
	}

	/// <summary>
	/// Client-to-server form of minor 3. The target is written as an object id rather than a dword,
	/// followed by the attitude bool.
	/// </summary>
	public sealed class PVPAttitudeChangeC2S : NwnMessage
	{
		public const byte MajorId = 41;
		public const byte MinorId = 3;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		[NwnField("target_oid")]
		public uint TargetOid { get; set; }
		[NwnField("attitude")]
		public bool Attitude { get; set; }

		public override void Read(NwnReader r) { TargetOid = r.ReadObjectId(); Attitude = r.ReadBool(); }
		public override void Write(NwnWriter w) { w.WriteObjectId(TargetOid); w.WriteBool(Attitude); }
	}

	/// <summary>
	/// Server-to-client form of minor 3, carrying two dword player ids and then two bools. It
	/// shares the ids of PVPAttitudeChangeC2S but not its layout, so reading one with the other's
	/// class would misread the payload.
	/// </summary>
	public sealed class PVPAttitudeChangeS2C : NwnMessage
	{
		public const byte MajorId = 41;
		public const byte MinorId = 3;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("player_id")]
		public uint PlayerId { get; set; }
		[NwnField("other_player_id")]
		public uint OtherPlayerId { get; set; }
		[NwnField("attitude")]
		public bool Attitude { get; set; }
		[NwnField("is_source")]
		public bool IsSource { get; set; }

		public override void Read(NwnReader r) { PlayerId = r.ReadDword(0); OtherPlayerId = r.ReadDword(0); Attitude = r.ReadBool(); IsSource = r.ReadBool(); }
		public override void Write(NwnWriter w) { w.WriteDword(PlayerId, 0); w.WriteDword(OtherPlayerId, 0); w.WriteBool(Attitude); w.WriteBool(IsSource); }
	}

	public sealed class PVPDifficultyChange : NwnMessage
	{
		public const byte MajorId = 41;
		public const byte MinorId = 4;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		[NwnField("difficulty")]
		public int Difficulty { get; set; }

		public override void Read(NwnReader r) { Difficulty = r.ReadInt(0); }
		public override void Write(NwnWriter w) { w.WriteInt(Difficulty, 0); }
	}
}
