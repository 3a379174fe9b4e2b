/*
 * Defines the party messages as sealed NwnMessage subclasses. Each class shares Major 14, has its
 * own Minor, and pairs a Direction with Read/Write methods over NwnReader and NwnWriter. The
 * server-to-client list messages carry an Int-typed count followed by that many object ids. The
 * client-to-server requests carry either one creature object id or nothing. In every class Read
 * and Write handle the same fields in the same order, so reordering one method without the other
 * would make the reader take each later field from the wrong bytes.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class PartyMessages
{
    /// <summary>
    /// Server-to-client member list made of a count and then one object id per member. PartyListAdd
    /// and PartyListRemove below use exactly this layout and differ only in MinorId.
    /// </summary>
    public sealed class PartyList : NwnMessage
    {
        /// <summary>
        /// The Major/Minor pair 14/1 is what sets this message apart from the others in this file.
        /// The ids are constants so callers can match a pair without creating an instance.
        /// </summary>
        public const byte MajorId = 14;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Elements go through the object-id read and write routines rather than the dword ones.
        /// </summary>
        [NwnField("members")]
        public List<uint> Members { get; set; } = new();

        public override void Read(NwnReader r)
        {
            // The count is read as an Int wire-typed integer and cast to int. A count of zero or
            // below never enters the loop and leaves Members empty.
            var membersCount = (int)r.ReadInteger(NwnWireType.Int, 0);
            // A fresh list replaces the old one, so calling Read twice on one instance keeps only
            // the second message's members instead of appending.
            Members = new List<uint>();
            for (int _i = 0; _i < membersCount; _i++)
            {
                var _el = r.ReadObjectId();
                Members.Add(_el);
            }
        }

        public override void Write(NwnWriter w)
        {
            // The count written is taken from Members.Count, so it always matches the ids that
            // follow. For example, three members give a count of 3 and then three object ids.
            w.WriteInteger(NwnWireType.Int, Members.Count, 0);
            foreach (var _el in Members) w.WriteObjectId(_el);
        }
    }

    /// <summary>
    /// Same layout as PartyList, distinguished only by Minor 3.
    /// </summary>
    public sealed class PartyListAdd : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("members")]
        public List<uint> Members { get; set; } = new();

        public override void Read(NwnReader r)
        {
            var membersCount = (int)r.ReadInteger(NwnWireType.Int, 0);
            Members = new List<uint>();
            for (int _i = 0; _i < membersCount; _i++)
            {
                var _el = r.ReadObjectId();
                Members.Add(_el);
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Int, Members.Count, 0);
            foreach (var _el in Members) w.WriteObjectId(_el);
        }
    }

    /// <summary>
    /// Same layout again, with Minor 4.
    /// </summary>
    public sealed class PartyListRemove : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("members")]
        public List<uint> Members { get; set; } = new();

        public override void Read(NwnReader r)
        {
            var membersCount = (int)r.ReadInteger(NwnWireType.Int, 0);
            Members = new List<uint>();
            for (int _i = 0; _i < membersCount; _i++)
            {
                var _el = r.ReadObjectId();
                Members.Add(_el);
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Int, Members.Count, 0);
            foreach (var _el in Members) w.WriteObjectId(_el);
        }
    }

    /// <summary>
    /// Payload of a dword followed by an object id.
    /// </summary>
    public sealed class PartyTransferObjectControl : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 14;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// ControllingPlayer is encoded with ReadDword/WriteDword while Creature uses the object-id
        /// routines. Although both properties are uint, swapping the calls would change how each
        /// field is encoded.
        /// </summary>
        [NwnField("controlling_player")] public uint ControllingPlayer { get; set; }

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            ControllingPlayer = r.ReadDword(0);
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(ControllingPlayer, 0);
            w.WriteObjectId(Creature);
        }
    }

    /// <summary>
    /// Request with an empty payload. Read and Write do nothing, so the id pair 14/2 alone carries
    /// the message.
    /// </summary>
    public sealed class PartyGetList : NwnMessage
    {
        public const byte MajorId = 14;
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

    /// <summary>
    /// This class and the client-to-server classes after it, through PartyKickHenchman, share one
    /// layout: a single creature object id. They differ only in their Minor values, 6 through 13.
    /// </summary>
    public sealed class PartyLeave : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// If Creature is never set, it stays 0 and that 0 is what Write sends as the object id.
        /// </summary>
        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }

    /// <summary>
    /// Minor 7, carrying the same single object id as PartyLeave.
    /// </summary>
    public sealed class PartyKick : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 7;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }

    /// <summary>
    /// Minor 8, same single-id payload.
    /// </summary>
    public sealed class PartyTransferLeadership : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 8;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }

    /// <summary>
    /// Minor 9, same single-id payload.
    /// </summary>
    public sealed class PartyInvite : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 9;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }

    /// <summary>
    /// Minor 10, same single-id payload.
    /// </summary>
    public sealed class PartyIgnoreInvitation : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }

    /// <summary>
    /// Minor 11, same single-id payload.
    /// </summary>
    public sealed class PartyAcceptInvitation : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }

    public sealed class PartyRejectInvitation : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }

    /// <summary>
    /// Minor 13, the last of the single-id requests in this file.
    /// </summary>
    public sealed class PartyKickHenchman : NwnMessage
    {
        public const byte MajorId = 14;
        public const byte MinorId = 13;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")] public uint Creature { get; set; }

        public override void Read(NwnReader r)
        {
            Creature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Creature);
        }
    }
}
