/*
 * Encodes the major 43 messages for taking a character from the server. These are an empty client
 * request (minor 1), the server's reply carrying the character's names and data (minor 2), and a
 * notice naming a character saved on the server (minor 3). Each Read mirrors its Write in field
 * order.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>NWN character download protocol (major 43).</summary>
public static class CharacterDownloadMessages
{
    /// <summary>C→S.</summary>
    public sealed class CharacterDownloadRequest : NwnMessage
    {
        public const byte MajorId = 43;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    /// <summary>S→C.</summary>
    public sealed class CharacterDownloadTransmit : NwnMessage
    {
        public const byte MajorId = 43;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("first_name")] public NwnLocString FirstName { get; set; }
        [NwnField("last_name")] public NwnLocString LastName { get; set; }
        [NwnField("character_data")] public byte[] CharacterData { get; set; } = System.Array.Empty<byte>();

        public override void Read(NwnReader r)
        {
            FirstName = r.ReadLocString();
            LastName = r.ReadLocString();
            // Consumes the Dword length that Write places before the payload without keeping it.
            // CharacterData then comes from ReadVoid, and on write the prefix is taken from the
            // array's own length.
            r.ReadInteger(NwnWireType.Dword);
            CharacterData = r.ReadVoid();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteLocString(FirstName);
            w.WriteLocString(LastName);
            w.WriteInteger(NwnWireType.Dword, CharacterData.Length);
            w.WriteVoid(CharacterData);
        }
    }

    /// <summary>S→C.</summary>
    public sealed class CharacterDownloadSavedOnServer : NwnMessage
    {
        public const byte MajorId = 43;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("character_name")] public string CharacterName { get; set; } = "";
        [NwnField("server_subdir")] public bool ServerSubdir { get; set; }

        public override void Read(NwnReader r)
        {
            // CharacterName is read with ReadString rather than ReadResRef, unlike the resrefs of
            // the character list, and is followed by one bool.
            CharacterName = r.ReadString();
            ServerSubdir = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(CharacterName);
            w.WriteBool(ServerSubdir);
        }
    }
}
