/*
 * Serializes dialog messages under major id 20. DialogEntry, DialogReplies, DialogReplyChosen and
 * DialogClose go from server to client, while DialogReply goes from client to server with an owner
 * object, a reply index and the current entry index. Reply lines are a nested DialogReplyLine
 * struct, read and written through ReadStruct and WriteStruct. Each class reads its fields in
 * exactly the order it writes them, and object references travel through ReadObjectId and
 * WriteObjectId as uint values.
 */
using System;
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class DialogMessages
{
    /// <summary>
    /// A nested record with no message ids of its own; it pairs localized text with a Dword index
    /// and appears inside the Replies list of DialogReplies.
    /// </summary>
    public sealed class DialogReplyLine : INwnStruct
    {
        [NwnField("text")] public NwnLocString Text { get; set; }
        [NwnField("reply_index")] public uint ReplyIndex { get; set; }

        public void Read(NwnReader r)
        {
            // Text precedes ReplyIndex on the wire, the same order Write uses.
            Text = r.ReadLocString();
            ReplyIndex = r.ReadDword();
        }

        public void Write(NwnWriter w)
        {
            w.WriteLocString(Text);
            w.WriteDword(ReplyIndex);
        }
    }


    public sealed class DialogEntry : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 20;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 1;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("owner")] public uint Owner { get; set; }
        [NwnField("speaker")] public uint Speaker { get; set; }
        [NwnField("token_target")] public uint TokenTarget { get; set; }
        [NwnField("entry")] public NwnLocString Entry { get; set; }

        /// <summary>
        /// Three object ids in fixed order precede the localized entry text; because all three are
        /// uint, swapping two reads would silently assign ids to the wrong properties.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Owner = r.ReadObjectId();
            Speaker = r.ReadObjectId();
            TokenTarget = r.ReadObjectId();
            Entry = r.ReadLocString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Owner);
            w.WriteObjectId(Speaker);
            w.WriteObjectId(TokenTarget);
            w.WriteLocString(Entry);
        }
    }


    public sealed class DialogReplies : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 20;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 2;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("current_entry_index")] public uint CurrentEntryIndex { get; set; }
        [NwnField("end_of_dialog")] public bool EndOfDialog { get; set; }
        [NwnField("disable_camera_zoom")] public bool DisableCameraZoom { get; set; }
        [NwnField("token_target")] public uint TokenTarget { get; set; }
        /// <summary>
        /// Both counts go on the wire as stored, and Read expects exactly RepliesCount plus
        /// InactiveRepliesCount entries to follow, so a caller must keep Replies.Count equal to
        /// that sum for a round trip to hold.
        /// </summary>
        [NwnField("replies_count")] public uint RepliesCount { get; set; }
        [NwnField("inactive_replies_count")] public uint InactiveRepliesCount { get; set; }
        [NwnField("replies")] public List<DialogReplyLine> Replies { get; set; } = new();

        public override void Read(NwnReader r)
        {
            CurrentEntryIndex = r.ReadDword();
            EndOfDialog = r.ReadBool();
            DisableCameraZoom = r.ReadBool();
            TokenTarget = r.ReadObjectId();
            RepliesCount = r.ReadDword();
            InactiveRepliesCount = r.ReadDword();
            // The number of structs to read is the sum of the two counts, each passed through
            // NwnCond.L, with a null result counting as zero; for example 3 active and 2 inactive
            // replies give i6 = 5, so five DialogReplyLine structs are read.
            var i6 = (int)((NwnCond.L(RepliesCount) ?? 0L) + (NwnCond.L(InactiveRepliesCount) ?? 0L));
            var list8 = new List<DialogReplyLine>();
            for (var i = 0; i < i6; i++)
            {
                var item = r.ReadStruct<DialogReplyLine>();
                list8.Add(item);
            }
            // The list is built locally and assigned once, so Replies stays unchanged if a struct
            // read throws partway.
            Replies = list8;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(CurrentEntryIndex);
            w.WriteBool(EndOfDialog);
            w.WriteBool(DisableCameraZoom);
            w.WriteObjectId(TokenTarget);
            w.WriteDword(RepliesCount);
            w.WriteDword(InactiveRepliesCount);
            // Every item in Replies is written regardless of the count fields, which were emitted
            // above exactly as stored.
            for (var i = 0; i < Replies.Count; i++)
            {
                var item = Replies[i];
                w.WriteStruct(item);
            }
        }
    }


    public sealed class DialogReply : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 20;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 3;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("owner")] public uint Owner { get; set; }
        [NwnField("reply_index")] public uint ReplyIndex { get; set; }
        /// <summary>
        /// A raw byte rather than a bool, written and read unchanged, so values other than 0 and 1
        /// survive a round trip.
        /// </summary>
        [NwnField("escape_dialog")] public byte EscapeDialog { get; set; }
        [NwnField("current_entry_index")] public uint CurrentEntryIndex { get; set; }

        public override void Read(NwnReader r)
        {
            Owner = r.ReadObjectId();
            ReplyIndex = r.ReadDword();
            EscapeDialog = r.ReadByte();
            CurrentEntryIndex = r.ReadDword();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Owner);
            w.WriteDword(ReplyIndex);
            w.WriteByte(EscapeDialog);
            w.WriteDword(CurrentEntryIndex);
        }
    }


    public sealed class DialogReplyChosen : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 20;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 4;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Unlike DialogReplies, where end_of_dialog is a bool, here it is a raw byte kept as is.
        /// </summary>
        [NwnField("end_of_dialog")] public byte EndOfDialog { get; set; }
        [NwnField("reply_index")] public uint ReplyIndex { get; set; }
        [NwnField("current_entry_index")] public uint CurrentEntryIndex { get; set; }
        [NwnField("token_target")] public uint TokenTarget { get; set; }
        [NwnField("reply")] public NwnLocString Reply { get; set; }

        public override void Read(NwnReader r)
        {
            EndOfDialog = r.ReadByte();
            ReplyIndex = r.ReadDword();
            CurrentEntryIndex = r.ReadDword();
            TokenTarget = r.ReadObjectId();
            Reply = r.ReadLocString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(EndOfDialog);
            w.WriteDword(ReplyIndex);
            w.WriteDword(CurrentEntryIndex);
            w.WriteObjectId(TokenTarget);
            w.WriteLocString(Reply);
        }
    }


    public sealed class DialogClose : NwnMessage
    {
        /// <summary>Major message id (generated).</summary>
        public const byte MajorId = 20;

        /// <summary>Minor message id (generated).</summary>
        public const byte MinorId = 5;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// DialogClose carries no payload: the message is described by its major and minor ids
        /// alone, so Read consumes nothing and Write emits nothing.
        /// </summary>
        public override void Read(NwnReader r)
        {
        }

        public override void Write(NwnWriter w)
        {
        }
    }


}
