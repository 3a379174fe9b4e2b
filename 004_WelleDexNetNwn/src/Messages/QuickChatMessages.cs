/*
 * Defines the quick chat messages, both under major 22 and minor 0 and told apart only by
 * Direction.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Quick chat.
/// </summary>
public static class QuickChatMessages
{
	/// <summary>
	/// Server-to-client form: names the speaker by object id, then gives the sound set sound id as
	/// a word.
	/// </summary>
	public sealed class QuickChat : NwnMessage
	{
		public const byte MajorId = 22;
		public const byte MinorId = 0;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ServerToClient;

		[NwnField("speaker")]
		public uint Speaker { get; set; }
		[NwnField("sound_set_sound_id")]
		public ushort SoundSetSoundId { get; set; }

		public override void Read(NwnReader r) { Speaker = r.ReadObjectId(); SoundSetSoundId = r.ReadWord(0); }
		public override void Write(NwnWriter w) { w.WriteObjectId(Speaker); w.WriteWord(SoundSetSoundId, 0); }
	}

	/// <summary>
	/// Client-to-server form carries only the sound id, with no speaker field, so its payload is
	/// one word long where the server form's is longer.
	/// </summary>
	public sealed class QuickChatC2S : NwnMessage
	{
		public const byte MajorId = 22;
		public const byte MinorId = 0;
		public override byte Major => MajorId;
		public override byte Minor => MinorId;
		public override NwnDirection Direction => NwnDirection.ClientToServer;

		[NwnField("sound_set_sound_id")]
		public ushort SoundSetSoundId { get; set; }

		public override void Read(NwnReader r) { SoundSetSoundId = r.ReadWord(0); }
		public override void Write(NwnWriter w) { w.WriteWord(SoundSetSoundId, 0); }
	}
}
