/*
 * Encodes the major 17 messages for listing and updating characters. The client requests the list
 * (minor 1) and the server answers with Character structs (minor 2). A per-character update
 * request (minor 3) is answered with that character's raw data (minor 4). Each Read mirrors its
 * Write field for field, and counts precede repeated items, so a reader must consume every item to
 * stay aligned with what follows.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>NWN character list protocol (major 17).</summary>
public static class CharListMessages
{
    /// <summary>
    /// Known values of the single byte that Character.Type is read from. A byte not listed here is
    /// still cast into the enum without error.
    /// </summary>
    public enum CharacterType : long
    {
        Server = 0x02,
        ServerSavegame = 0x0E,
        ServerSubdir = 0x11,
    }

    /// <summary>C→S.</summary>
    public sealed class CharListRequest : NwnMessage
    {
        public const byte MajorId = 17;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    /// <summary>S→C.</summary>
    public sealed class CharListListResponse : NwnMessage
    {
        public const byte MajorId = 17;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("characters")] public List<Character> Characters { get; set; } = new();

        public override void Read(NwnReader r)
        {
            // The character count is a Word prefix, and the list is then filled with exactly that
            // many Character structs, each decoded through its own Read.
            var count = (int)r.ReadInteger(NwnWireType.Word);
            // Math.Max keeps the capacity from going negative if the cast count is below zero. In
            // that case the loop adds nothing.
            var list = new List<Character>(Math.Max(0, count));
            for (var i = 0; i < count; i++)
                list.Add(r.ReadStruct<Character>());
            Characters = list;
        }

        public override void Write(NwnWriter w)
        {
            // Writes the Word count from Characters.Count, then each struct in list order,
            // matching the read side.
            w.WriteInteger(NwnWireType.Word, Characters.Count);
            foreach (var ch in Characters)
                w.WriteStruct(ch);
        }

        public sealed class Character : INwnStruct
        {
            [NwnField("first_name")] public NwnLocString FirstName { get; set; }
            [NwnField("last_name")] public NwnLocString LastName { get; set; }
            [NwnField("resref")] public string Resref { get; set; } = "";
            [NwnField("type")] public CharacterType Type { get; set; }
            [NwnField("portrait_id")] public ushort PortraitId { get; set; }
            [NwnField("portrait_resref")] public string PortraitResref { get; set; } = "";
            /// <summary>
            /// Each class entry is an int class id followed by a byte level. On the wire, a byte
            /// count of entries comes before them.
            /// </summary>
            [NwnField("classes")] public List<(int ClassId, byte Level)> Classes { get; set; } = new();

            /// <summary>
            /// The order here is two names, resref, type byte, portrait id, portrait resref, then
            /// classes. It must match Write exactly, or every later character in the list is
            /// misread.
            /// </summary>
            public void Read(NwnReader r)
            {
                FirstName = r.ReadLocString();
                LastName = r.ReadLocString();
                Resref = r.ReadResRef();
                Type = (CharacterType)r.ReadInteger(NwnWireType.Byte);
                PortraitId = r.ReadWord();
                PortraitResref = r.ReadResRef();
                var n = (int)r.ReadInteger(NwnWireType.Byte);
                Classes = new List<(int, byte)>(Math.Max(0, n));
                for (var i = 0; i < n; i++)
                    Classes.Add((r.ReadInt(), r.ReadByte()));
            }

            public void Write(NwnWriter w)
            {
                w.WriteLocString(FirstName);
                w.WriteLocString(LastName);
                w.WriteResRef(Resref);
                w.WriteInteger(NwnWireType.Byte, (long)Type);
                w.WriteWord(PortraitId);
                w.WriteResRef(PortraitResref);
                w.WriteInteger(NwnWireType.Byte, Classes.Count);
                foreach (var (c, v) in Classes)
                {
                    w.WriteInt(c);
                    w.WriteByte(v);
                }
            }
        }
    }

    /// <summary>C→S.</summary>
    public sealed class CharListRequestUpdateChar : NwnMessage
    {
        public const byte MajorId = 17;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// This is a raw byte rather than CharacterType, so any value passes through unchecked.
        /// </summary>
        [NwnField("char_type")] public byte CharType { get; set; }
        [NwnField("resref")] public string Resref { get; set; } = "";

        public override void Read(NwnReader r)
        {
            CharType = r.ReadByte();
            Resref = r.ReadResRef();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(CharType);
            w.WriteResRef(Resref);
        }
    }

    /// <summary>S→C.</summary>
    public sealed class CharListUpdateCharResponse : NwnMessage
    {
        public const byte MajorId = 17;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("char_type")] public byte CharType { get; set; }
        [NwnField("resref")] public string Resref { get; set; } = "";
        [NwnField("data")] public byte[] Data { get; set; } = System.Array.Empty<byte>();

        public override void Read(NwnReader r)
        {
            CharType = r.ReadByte();
            Resref = r.ReadResRef();
            // This Dword is the length that Write emits before the payload. Its value is
            // discarded, and Data is taken from ReadVoid.
            r.ReadInteger(NwnWireType.Dword);
            Data = r.ReadVoid();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(CharType);
            w.WriteResRef(Resref);
            w.WriteInteger(NwnWireType.Dword, Data.Length);
            w.WriteVoid(Data);
        }
    }
}
