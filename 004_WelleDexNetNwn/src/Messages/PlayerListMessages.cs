/*
 * Defines the player-list messages under Major 10 and the Player record they embed. PlayerListFull
 * carries a Byte-typed count and that many Player records, PlayerListAdd carries one Player, and
 * PlayerListDelete carries only a player id. All three begin with a DisplayDmMsg flag. A Player
 * nests a PrimaryPC record only when IsPrimaryPc passes the NwnCond.L test, and PrimaryPC carries
 * a portrait resref only for portrait ids above 65533. PlayerListReauthorizeCDKey stands apart,
 * with two strings and a Direction of Both.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class PlayerListMessages
{
    /// <summary>
    /// Nested record read and written through ReadStruct/WriteStruct. It has no Major/Minor pair of
    /// its own.
    /// </summary>
    public sealed class Player : INwnStruct
    {
        [NwnField("player_id")] public uint PlayerId { get; set; }

        [NwnField("object_id")] public uint ObjectId { get; set; }

        [NwnField("player_name")] public string PlayerName { get; set; } = "";

        [NwnField("is_dm")] public bool IsDm { get; set; }

        [NwnField("is_primary_pc")] public bool IsPrimaryPc { get; set; }

        [NwnField("platform_id")] public NwnExternalTypes.Platform PlatformId { get; set; }

        [NwnField("psid")] public string Psid { get; set; } = "";

        [NwnField("primary_pc")] public PrimaryPC? PrimaryPc { get; set; }

        /// <summary>
        /// The wire order differs from the declaration order: IsDm comes before PlayerName, and
        /// Write mirrors this. It is these methods, not the property order, that fix the encoding.
        /// </summary>
        public void Read(NwnReader r)
        {
            PlayerId = r.ReadDword(0);
            ObjectId = r.ReadObjectId();
            IsDm = r.ReadBool();
            PlayerName = r.ReadString();
            IsPrimaryPc = r.ReadBool();
            // The platform arrives as a Byte-typed integer and is cast to the enum. A value with
            // no named member still becomes that numeric enum value, because C# enum casts do not
            // check range.
            PlatformId = (NwnExternalTypes.Platform)r.ReadInteger(NwnWireType.Byte, 0);
            Psid = r.ReadString();
            // PrimaryPc is set to null when the test fails. Write decides whether to emit the
            // nested record from IsPrimaryPc alone.
            if (NwnCond.L(IsPrimaryPc) == 1) PrimaryPc = r.ReadStruct<PrimaryPC>();
            else PrimaryPc = null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteDword(PlayerId, 0);
            w.WriteObjectId(ObjectId);
            w.WriteBool(IsDm);
            w.WriteString(PlayerName);
            w.WriteBool(IsPrimaryPc);
            w.WriteInteger(NwnWireType.Byte, (long)PlatformId, 0);
            w.WriteString(Psid);
            if (NwnCond.L(IsPrimaryPc) == 1) w.WriteStruct(PrimaryPc);
        }

        public sealed class PrimaryPC : INwnStruct
        {
            [NwnField("object_id")] public uint ObjectId { get; set; }

            [NwnField("first_name")] public NwnLocString FirstName { get; set; }

            [NwnField("last_name")] public NwnLocString LastName { get; set; }

            [NwnField("portrait_id")] public ushort PortraitId { get; set; }

            [NwnField("portrait_resref")] public string PortraitResref { get; set; }

            public void Read(NwnReader r)
            {
                ObjectId = r.ReadObjectId();
                FirstName = r.ReadLocString();
                LastName = r.ReadLocString();
                PortraitId = r.ReadWord(0);
                // The resref is read only for ids 65534 and 65535. For any lower id,
                // PortraitResref is set to null.
                if (NwnCond.L(PortraitId) > 65533) PortraitResref = r.ReadResRef();
                else PortraitResref = null;
            }

            public void Write(NwnWriter w)
            {
                w.WriteObjectId(ObjectId);
                w.WriteLocString(FirstName);
                w.WriteLocString(LastName);
                w.WriteWord(PortraitId, 0);
                if (NwnCond.L(PortraitId) > 65533) w.WriteResRef(PortraitResref);
            }
        }
    }

    public sealed class PlayerListFull : NwnMessage
    {
        public const byte MajorId = 10;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// DisplayDmMsg defaults to true here and in PlayerListAdd but to false in
        /// PlayerListDelete. The default matters only for messages built in code rather than read
        /// from the wire.
        /// </summary>
        [NwnField("display_dm_msg")] public bool DisplayDmMsg { get; set; } = true;

        [NwnField("players")] public List<PlayerListMessages.Player> Players { get; set; } = new();

        public override void Read(NwnReader r)
        {
            DisplayDmMsg = r.ReadBool();
            // This count is Byte-typed, unlike the Int-typed counts of the party lists.
            var playersCount = (int)r.ReadInteger(NwnWireType.Byte, 0);
            Players = new List<PlayerListMessages.Player>(Math.Max(0, (int)playersCount));
            for (int _i = 0; _i < playersCount; _i++)
            {
                var _el = r.ReadStruct<Player>();
                Players.Add(_el);
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(DisplayDmMsg);
            w.WriteInteger(NwnWireType.Byte, Players.Count, 0);
            foreach (var _el in Players) w.WriteStruct(_el);
        }
    }

    public sealed class PlayerListAdd : NwnMessage
    {
        public const byte MajorId = 10;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("display_dm_msg")] public bool DisplayDmMsg { get; set; } = true;

        [NwnField("player")] public PlayerListMessages.Player Player { get; set; } = new();

        public override void Read(NwnReader r)
        {
            DisplayDmMsg = r.ReadBool();
            Player = r.ReadStruct<PlayerListMessages.Player>();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(DisplayDmMsg);
            w.WriteStruct(Player);
        }
    }

    public sealed class PlayerListDelete : NwnMessage
    {
        public const byte MajorId = 10;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("display_dm_msg")] public bool DisplayDmMsg { get; set; }

        [NwnField("player_id")] public uint PlayerId { get; set; }

        public override void Read(NwnReader r)
        {
            DisplayDmMsg = r.ReadBool();
            PlayerId = r.ReadDword(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(DisplayDmMsg);
            w.WriteDword(PlayerId, 0);
        }
    }

    /// <summary>
    /// Carries two strings, challenge first and then key. Its Direction of Both lets either side
    /// use the same class.
    /// </summary>
    public sealed class PlayerListReauthorizeCDKey : NwnMessage
    {
        public const byte MajorId = 10;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.Both;

        [NwnField("challenge")] public string Challenge { get; set; } = "";

        [NwnField("key")] public string Key { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Challenge = r.ReadString();
            Key = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Challenge);
            w.WriteString(Key);
        }
    }
}
