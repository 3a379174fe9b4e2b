/*
 * Declares the barter message group: thirteen sealed NwnMessage types that share major id 35 and
 * use minor ids 1 to 13. Most ids pair a client-to-server "Rqst" type with a server-to-client
 * "Acpt" type at the next minor id, for example 1 and 2 for starting a barter. BarterReject is
 * server-to-client and has no request partner, and BarterWindow is client-to-server. Object
 * references are uint properties that travel through ReadObjectId and WriteObjectId rather than
 * the dword calls. Each type's Read and Write visit its fields in the same order.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class BarterMessages
{
    /// <summary>
    /// Both properties are object references, so they use the reader's object-id encoding instead
    /// of a plain dword. Read takes Target before Item, and Write must keep the same order.
    /// </summary>
    public sealed class BarterRqstStartBarter : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")] public uint Target { get; set; }
        [NwnField("item")] public uint Item { get; set; }

        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            Item = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteObjectId(Item);
        }
    }

    /// <summary>
    /// The reply to minor 1 names two creatures as object ids, initiator first and then recipient.
    /// </summary>
    public sealed class BarterAcptStartBarter : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("initiator_creature")] public uint InitiatorCreature { get; set; }
        [NwnField("recipient_creature")] public uint RecipientCreature { get; set; }

        public override void Read(NwnReader r)
        {
            InitiatorCreature = r.ReadObjectId();
            RecipientCreature = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(InitiatorCreature);
            w.WriteObjectId(RecipientCreature);
        }
    }

    /// <summary>
    /// Single-bool messages use expression bodies, and their Read and Write each touch exactly one
    /// field. BarterAcptCloseBarter, BarterRqstLockList, BarterRqstAcceptTrade and BarterWindow
    /// share this form.
    /// </summary>
    public sealed class BarterRqstCloseBarter : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("close")] public bool Close { get; set; }

        public override void Read(NwnReader r) => Close = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Close);
    }

    public sealed class BarterAcptCloseBarter : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("accepted")] public bool Accepted { get; set; }

        public override void Read(NwnReader r) => Accepted = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Accepted);
    }

    /// <summary>
    /// The payload is one object id followed by two bytes, X and Y. Because they are bytes, each
    /// coordinate is limited to the range 0 to 255, so a larger value has to be narrowed before it
    /// is assigned.
    /// </summary>
    public sealed class BarterRqstAddItem : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            X = r.ReadByte();
            Y = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteByte(X);
            w.WriteByte(Y);
        }
    }

    /// <summary>
    /// The layout is the same as BarterRqstAddItem, and only minor 6 instead of 5 separates them. A
    /// message dispatched under the wrong minor id would still parse without error, but it would
    /// carry the wrong meaning.
    /// </summary>
    public sealed class BarterRqstRemoveItem : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            X = r.ReadByte();
            Y = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteByte(X);
            w.WriteByte(Y);
        }
    }

    public sealed class BarterRqstLockList : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 7;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("locked")] public bool Locked { get; set; }

        public override void Read(NwnReader r) => Locked = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Locked);
    }

    /// <summary>
    /// Two bools are read in the order Initiator, Locked. BarterAcptAcceptTrade at minor 10 has the
    /// same shape, so the minor id is the only thing that distinguishes a lock reply from an accept
    /// reply.
    /// </summary>
    public sealed class BarterAcptLockList : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 8;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("initiator")] public bool Initiator { get; set; }
        [NwnField("locked")] public bool Locked { get; set; }

        public override void Read(NwnReader r)
        {
            Initiator = r.ReadBool();
            Locked = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Initiator);
            w.WriteBool(Locked);
        }
    }

    public sealed class BarterRqstAcceptTrade : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 9;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("accept")] public bool Accept { get; set; }

        public override void Read(NwnReader r) => Accept = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Accept);
    }

    /// <summary>
    /// Initiator comes first, matching BarterAcptLockList, and Write emits the two bools in that
    /// same order.
    /// </summary>
    public sealed class BarterAcptAcceptTrade : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("initiator")] public bool Initiator { get; set; }
        [NwnField("accept")] public bool Accept { get; set; }

        public override void Read(NwnReader r)
        {
            Initiator = r.ReadBool();
            Accept = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(Initiator);
            w.WriteBool(Accept);
        }
    }

    /// <summary>
    /// This is the only type in the group with no matching request. It reads two raw bytes and then
    /// an object id, and this class gives Message and Flags no further interpretation beyond their
    /// byte values.
    /// </summary>
    public sealed class BarterReject : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("message")] public byte Message { get; set; }
        [NwnField("flags")] public byte Flags { get; set; }
        [NwnField("item")] public uint Item { get; set; }

        public override void Read(NwnReader r)
        {
            Message = r.ReadByte();
            Flags = r.ReadByte();
            Item = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Message);
            w.WriteByte(Flags);
            w.WriteObjectId(Item);
        }
    }

    /// <summary>
    /// Despite its name, this type is marked client-to-server like the Rqst types. It carries a
    /// single bool under minor id 12.
    /// </summary>
    public sealed class BarterWindow : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("open")] public bool Open { get; set; }

        public override void Read(NwnReader r) => Open = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Open);
    }

    /// <summary>
    /// This type has the last minor id in the group, 13, and reuses the object-id, X, Y layout of
    /// the add and remove requests.
    /// </summary>
    public sealed class BarterRqstMoveItem : NwnMessage
    {
        public const byte MajorId = 35;
        public const byte MinorId = 13;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }

        /// <summary>
        /// Item is read before the two coordinates, and X before Y, which matches the order in the
        /// add and remove messages. Keeping all three types in the same order lets them decode
        /// alike.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            X = r.ReadByte();
            Y = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteByte(X);
            w.WriteByte(Y);
        }
    }
}
