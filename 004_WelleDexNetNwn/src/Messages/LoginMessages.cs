/*
 * Defines the bodies of the Major 2 login group, made up of client-to-server requests and
 * server-to-client replies. Several messages have no body and are told apart only by their Minor
 * id. Three carry a character blob written as a dword length followed by raw bytes; when reading,
 * that length is discarded and ReadVoid supplies the bytes. Three others carry a single resref,
 * and LoginCharacterQuery alone carries a list, a Byte-typed count of class id and level pairs
 * followed by an XP dword.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

// Login / character management messages (Major 2). Covers clients
// logging in with a local character or selecting a server-stored /
// vault / DM character.

public static class LoginMessages
{
    public sealed class LoginLocalCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        // ANSI character blob, prefixed by a dword length.
        [NwnField("character_data")]
        public byte[] CharacterData { get; set; } = Array.Empty<byte>();

        public override void Read(NwnReader r)
        {
            // The length prefix is consumed only to advance the reader; its value does not bound
            // or check the blob that ReadVoid returns.
            _ = r.ReadInteger(NwnWireType.Dword);
            CharacterData = r.ReadVoid();
        }

        public override void Write(NwnWriter w)
        {
            // The prefix is always taken from the blob being sent, so it cannot disagree with the
            // bytes that follow.
            w.WriteInteger(NwnWireType.Dword, CharacterData.Length);
            w.WriteVoid(CharacterData);
        }
    }

    /// <summary>
    /// The request body is just the resref, read and written through the ResRef helpers, not the
    /// general string helpers.
    /// </summary>
    public sealed class LoginServerCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("resref")]
        public string Resref { get; set; } = "";

        public override void Read(NwnReader r) => Resref = r.ReadResRef();
        public override void Write(NwnWriter w) => w.WriteResRef(Resref);
    }

    public sealed class LoginVaultCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// The message is complete once its Major and Minor ids are known.
        /// </summary>
        public override void Read(NwnReader r)
        {
            // No body (void request).
        }

        public override void Write(NwnWriter w)
        {
            // No body.
        }
    }

    /// <summary>
    /// Same wire layout as LoginLocalCharacter: a dword length, discarded on read, then the raw
    /// blob.
    /// </summary>
    public sealed class LoginDMCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("character_data")]
        public byte[] CharacterData { get; set; } = Array.Empty<byte>();

        public override void Read(NwnReader r)
        {
            _ = r.ReadInteger(NwnWireType.Dword);
            CharacterData = r.ReadVoid();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, CharacterData.Length);
            w.WriteVoid(CharacterData);
        }
    }

    /// <summary>
    /// Carries no fields; receiving it is the whole signal.
    /// </summary>
    public sealed class LoginConfirm : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Carries no reason field, unlike LoginCharacterFail, which sends one as a dword.
    /// </summary>
    public sealed class LoginDeny : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class LoginCharacterQuery : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("classes")]
        public List<(int ClassId, byte Level)> Classes { get; set; } = new();

        [NwnField("xp")]
        public uint Xp { get; set; }

        public override void Read(NwnReader r)
        {
            // The class count is a Byte-typed integer; Math.Max keeps a negative count from
            // reaching the list constructor, and such a count reads no entries.
            int count = (int)r.ReadInteger(NwnWireType.Byte);
            var list = new List<(int, byte)>(Math.Max(0, count));
            for (var i = 0; i < count; i++)
            {
                // Each entry is a signed int class id followed by one level byte, so two classes
                // take two int-and-byte pairs before the XP field.
                int classId = r.ReadInt();
                byte level = r.ReadByte();
                list.Add((classId, level));
            }
            Classes = list;
            // XP comes after the whole class list, so the count must be right for this dword to be
            // read from the correct place.
            Xp = r.ReadDword();
        }

        public override void Write(NwnWriter w)
        {
            // The count written must equal the number of pairs that follow, since Read uses it to
            // find where Xp begins.
            w.WriteInteger(NwnWireType.Byte, Classes.Count);
            foreach (var (classId, level) in Classes)
            {
                w.WriteInt(classId);
                w.WriteByte(level);
            }
            w.WriteDword(Xp);
        }
    }

    public sealed class LoginCharacterResponse : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("use_save_game_character")]
        public bool UseSaveGameCharacter { get; set; }

        /// <summary>
        /// The body is a single bool and nothing else.
        /// </summary>
        public override void Read(NwnReader r) =>
            UseSaveGameCharacter = r.ReadBool();

        public override void Write(NwnWriter w) =>
            w.WriteBool(UseSaveGameCharacter);
    }

    /// <summary>
    /// Has no body; the reply travels in LoginWaypointResponse as a string.
    /// </summary>
    public sealed class LoginGetWaypoint : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class LoginWaypointResponse : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 13;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("waypoint")]
        public string Waypoint { get; set; } = "";

        /// <summary>
        /// Uses the general string helpers, unlike the resref messages in this group.
        /// </summary>
        public override void Read(NwnReader r) => Waypoint = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(Waypoint);
    }

    public sealed class LoginServerSaveGameCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 14;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("resref")]
        public string Resref { get; set; } = "";

        public override void Read(NwnReader r) => Resref = r.ReadResRef();
        public override void Write(NwnWriter w) => w.WriteResRef(Resref);
    }

    /// <summary>
    /// Has no body; only the Minor id tells it apart from the other empty login messages.
    /// </summary>
    public sealed class LoginIFOCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 15;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Has no body, like LoginConfirm and LoginDeny.
    /// </summary>
    public sealed class LoginNeedCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 16;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    public sealed class LoginServerSubDirCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 17;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("resref")]
        public string Resref { get; set; } = "";

        public override void Read(NwnReader r) => Resref = r.ReadResRef();
        public override void Write(NwnWriter w) => w.WriteResRef(Resref);
    }

    public sealed class LoginCharacterFail : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 18;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("reason")]
        public uint Reason { get; set; }

        /// <summary>
        /// The reason is an unsigned dword, written and read as is with no range check.
        /// </summary>
        public override void Read(NwnReader r) => Reason = r.ReadDword();
        public override void Write(NwnWriter w) => w.WriteDword(Reason);
    }

    /// <summary>
    /// Same blob layout as LoginLocalCharacter and LoginDMCharacter: a dword length, discarded on
    /// read, then the raw bytes.
    /// </summary>
    public sealed class LoginNewServerCharacter : NwnMessage
    {
        public const byte MajorId = 2, MinorId = 19;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("character_data")]
        public byte[] CharacterData { get; set; } = Array.Empty<byte>();

        public override void Read(NwnReader r)
        {
            // As in the other blob messages, this length is read only to step past it.
            _ = r.ReadInteger(NwnWireType.Dword);
            CharacterData = r.ReadVoid();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Dword, CharacterData.Length);
            w.WriteVoid(CharacterData);
        }
    }
}
