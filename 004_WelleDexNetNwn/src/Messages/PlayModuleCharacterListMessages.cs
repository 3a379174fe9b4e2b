/*
 * Defines three messages under Major 49: two client-to-server requests with empty payloads and one
 * server-to-client response. The response always starts with an Add flag and a character id. The
 * name, portrait id and class fields follow only when NwnCond.L(Add) equals 1, and a portrait
 * resref follows only when the portrait id is also above 65533. Write applies the same tests as
 * Read, so the two methods must change together.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class PlayModuleCharacterListMessages
{
    /// <summary>
    /// The start and stop requests have empty payloads and differ only in Minor, 1 versus 2.
    /// </summary>
    public sealed class PlayModuleCharacterListStart : NwnMessage
    {
        public const byte MajorId = 49;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r)
        {
        }

        public override void Write(NwnWriter w)
        {
        }
    }

    public sealed class PlayModuleCharacterListStop : NwnMessage
    {
        public const byte MajorId = 49;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r)
        {
        }

        public override void Write(NwnWriter w)
        {
        }
    }

    public sealed class PlayModuleCharacterListResponse : NwnMessage
    {
        public const byte MajorId = 49;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("add")] public bool Add { get; set; }

        [NwnField("character_id")] public uint CharacterId { get; set; }

        [NwnField("first_name")] public NwnLocString? FirstName { get; set; }

        [NwnField("last_name")] public NwnLocString? LastName { get; set; }

        [NwnField("portrait_id")] public ushort? PortraitId { get; set; }

        [NwnField("portrait_resref")] public string? PortraitResref { get; set; }

        [NwnField("classes")] public List<(byte, byte)>? Classes { get; set; }

        public override void Read(NwnReader r)
        {
            Add = r.ReadBool();
            CharacterId = r.ReadDword(0);
            // When a test fails, the property is set to null explicitly, so a value left by an
            // earlier Read on the same instance does not survive.
            if (NwnCond.L(Add) == 1) FirstName = r.ReadLocString();
            else FirstName = null;
            if (NwnCond.L(Add) == 1) LastName = r.ReadLocString();
            else LastName = null;
            if (NwnCond.L(Add) == 1) PortraitId = r.ReadWord(0);
            else PortraitId = null;
            // Only the ids 65534 and 65535 pass this test. With Add set, PortraitId 65534 makes a
            // resref the next field, while 65533 goes straight to the class count.
            if (NwnCond.L(PortraitId) > 65533 && NwnCond.L(Add) == 1) PortraitResref = r.ReadResRef();
            else PortraitResref = null;
            if (NwnCond.L(Add) == 1)
            {
                var classesCount = (int)r.ReadInteger(NwnWireType.Byte, 0);
                // The capacity is clamped at zero so a negative count never reaches the List
                // constructor.
                Classes = new List<(byte, byte)>(Math.Max(0, (int)classesCount));
                for (int _i = 0; _i < classesCount; _i++)
                {
                    var _el = (r.ReadByte(0), r.ReadByte(0));
                    Classes.Add(_el);
                }
            }
            else Classes = null;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Add);
            w.WriteDword(CharacterId, 0);
            // GetValueOrDefault writes the type's default when a property is null, so the field is
            // still emitted and the layout still matches Read.
            if (NwnCond.L(Add) == 1) w.WriteLocString(FirstName.GetValueOrDefault());
            if (NwnCond.L(Add) == 1) w.WriteLocString(LastName.GetValueOrDefault());
            if (NwnCond.L(Add) == 1) w.WriteWord(PortraitId.GetValueOrDefault(), 0);
            if (NwnCond.L(PortraitId) > 65533 && NwnCond.L(Add) == 1) w.WriteResRef(PortraitResref);
            if (NwnCond.L(Add) == 1)
            {
                // The class count is Byte-typed, and each entry is then written as two bytes in
                // tuple order.
                w.WriteInteger(NwnWireType.Byte, Classes.Count, 0);
                foreach (var _el in Classes)
                {
                    var _t = _el;
                    w.WriteByte(_t.Item1, 0);
                    w.WriteByte(_t.Item2, 0);
                }
            }
        }
    }
}
