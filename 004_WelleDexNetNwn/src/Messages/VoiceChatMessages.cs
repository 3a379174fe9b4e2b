/*
 * Reads and writes the server-to-client voice chat packet (major 0x1A, minor 0x01), which carries
 * an object ID followed by one voiceset byte.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class VoiceChatMessages
{
    /// <summary>
    /// Server -> Client: Play voice chat sound for an object.
    /// Reads DWORD object ID + byte voiceset ID.
    /// </summary>
    public sealed class VoiceChatPlay : NwnMessage
    {
        public const byte MajorId = 0x1A; // 26 = VoiceChat
        public const byte MinorId = 0x01;

        public override byte Major { get => 0x1A; }
        public override byte Minor { get => 0x01; }
        public override NwnDirection Direction { get => NwnDirection.ServerToClient; }

        [NwnField("object_id")]
        public uint ObjectId { get; set; }

        [NwnField("voiceset_id")]
        public byte VoicesetId { get; set; }

        public override void Read(NwnReader r)
        {
            // The object ID uses the reader's object-id call rather than a plain integer read, and
            // Write uses the matching writer call.
            ObjectId = r.ReadObjectId();
            VoicesetId = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteByte(VoicesetId);
        }
    }
}
