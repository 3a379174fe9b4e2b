/*
 * Encodes and decodes the journal messages exchanged between server and client, all sharing major
 * id 0x1C and told apart by minor id. Each class declares its ids and direction, and pairs a Read
 * and a Write that walk the same fields in the same order through NwnReader and NwnWriter. Most
 * are flat sequences of fixed fields. JournalFullUpdate is the exception: it carries a
 * count-prefixed list of JournalFullUpdateEntry records whose fields appear only when a flag bit
 * is set or the message is a full update, and it passes that switch down into each entry. Read and
 * Write must remain mirror images, since a field out of order shifts everything after it.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class JournalMessages
{
    /// <summary>
    /// Bit set saying which entry fields follow on the wire; Write casts Flags to ushort, so only
    /// the low 16 bits are ever transmitted despite the long base type.
    /// </summary>
    [Flags]
    public enum JournalUpdateFlag : long
    {
        Szname = 0x00000001,
        Sztext = 0x00000002,
        Ncalendarday = 0x00000004,
        Ntimeofday = 0x00000008,
        Nstate = 0x00000010,
        Npriority = 0x00000020,
        Npictureindex = 0x00000040,
        Bquestcompleted = 0x00000080,
        Loading = 0x00000100,
        Remove = 0x00004000,
        Fullupdate = 0x00008000,
    }

    /// <summary>
    /// One quest record inside JournalFullUpdate. Flags and PlotId are always present; when Remove
    /// is set, the record ends there. Otherwise each field appears only if its bit is set or the
    /// enclosing update is full. Example: Flags 0x0003 outside a full update carries only Name and
    /// Text, and the remaining properties keep their defaults.
    /// </summary>
    public sealed class JournalFullUpdateEntry : INwnStruct
    {
        [NwnField("flags")] public JournalUpdateFlag Flags { get; set; }
        [NwnField("plot_id")] public string PlotId { get; set; } = "";
        [NwnField("name")] public NwnLocString Name { get; set; } = NwnLocString.FromText("");
        [NwnField("text")] public NwnLocString Text { get; set; } = NwnLocString.FromText("");
        [NwnField("calendar_day")] public uint CalendarDay { get; set; }
        [NwnField("time_of_day")] public uint TimeOfDay { get; set; }
        [NwnField("state")] public int State { get; set; }
        [NwnField("priority")] public uint Priority { get; set; }
        [NwnField("picture_index")] public ushort PictureIndex { get; set; }
        [NwnField("quest_completed")] public bool QuestCompleted { get; set; }

        /// <summary>
        /// The INwnStruct entry points pass false, so the flag bits alone decide the layout;
        /// JournalFullUpdate calls the internal overloads to pass its own FullUpdate value.
        /// </summary>
        public void Read(NwnReader r) => Read(r, false);
        public void Write(NwnWriter w) => Write(w, false);

        /// <summary>
        /// A full update overrides the bits, so every field is on the wire whatever Flags holds.
        /// </summary>
        private bool Has(JournalUpdateFlag flag, bool full) => full || (Flags & flag) != 0;

        internal void Read(NwnReader r, bool fullUpdate)
        {
            // Flags arrive as a 16-bit word and are widened into the enum.
            Flags = (JournalUpdateFlag)r.ReadWord(0);
            PlotId = r.ReadString();
            // This test ignores fullUpdate, so a removal record is only flags plus plot id even
            // inside a full update.
            if ((Flags & JournalUpdateFlag.Remove) != 0) return;

            // The order of these conditional reads must match the conditional writes below
            // exactly, because nothing on the wire marks where one field ends.
            if (Has(JournalUpdateFlag.Szname, fullUpdate)) Name = r.ReadLocString();
            if (Has(JournalUpdateFlag.Sztext, fullUpdate)) Text = r.ReadLocString();
            if (Has(JournalUpdateFlag.Ncalendarday, fullUpdate)) CalendarDay = r.ReadDword(0);
            if (Has(JournalUpdateFlag.Ntimeofday, fullUpdate)) TimeOfDay = r.ReadDword(0);
            if (Has(JournalUpdateFlag.Nstate, fullUpdate)) State = r.ReadInt(0);
            if (Has(JournalUpdateFlag.Npriority, fullUpdate)) Priority = r.ReadDword(0);
            if (Has(JournalUpdateFlag.Npictureindex, fullUpdate)) PictureIndex = r.ReadWord(0);
            if (Has(JournalUpdateFlag.Bquestcompleted, fullUpdate)) QuestCompleted = r.ReadBool();
        }

        internal void Write(NwnWriter w, bool fullUpdate)
        {
            // Bits above 0x8000 are dropped by the ushort cast, matching the 16-bit read in Read.
            w.WriteWord((ushort)Flags, 0);
            w.WriteString(PlotId);
            if ((Flags & JournalUpdateFlag.Remove) != 0) return;

            if (Has(JournalUpdateFlag.Szname, fullUpdate)) w.WriteLocString(Name);
            if (Has(JournalUpdateFlag.Sztext, fullUpdate)) w.WriteLocString(Text);
            if (Has(JournalUpdateFlag.Ncalendarday, fullUpdate)) w.WriteDword(CalendarDay, 0);
            if (Has(JournalUpdateFlag.Ntimeofday, fullUpdate)) w.WriteDword(TimeOfDay, 0);
            if (Has(JournalUpdateFlag.Nstate, fullUpdate)) w.WriteInt(State, 0);
            if (Has(JournalUpdateFlag.Npriority, fullUpdate)) w.WriteDword(Priority, 0);
            if (Has(JournalUpdateFlag.Npictureindex, fullUpdate)) w.WriteWord(PictureIndex, 0);
            if (Has(JournalUpdateFlag.Bquestcompleted, fullUpdate)) w.WriteBool(QuestCompleted);
        }
    }

    /// <summary>
    /// Server message that delivers journal quest entries. A leading bool selects one of two
    /// layouts, and FullUpdate then decides whether each entry carries all fields or only those
    /// named by its flags.
    /// </summary>
    public sealed class JournalFullUpdate : NwnMessage
    {
        /// <summary>
        /// The constants let other code refer to the ids without an instance; the Major and Minor
        /// overrides just return them. Every class below follows the same pattern.
        /// </summary>
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x09;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("changes_to_follow")] public bool ChangesToFollow { get; set; }
        [NwnField("full_update")] public bool FullUpdate { get; set; }
        [NwnField("clear_old_entries")] public bool ClearOldEntries { get; set; }
        [NwnField("entries")] public List<JournalFullUpdateEntry> Entries { get; set; } = new();

        public override void Read(NwnReader r)
        {
            // A fresh list is made so that a reused instance never keeps entries from an earlier
            // read.
            Entries = new List<JournalFullUpdateEntry>();
            ChangesToFollow = r.ReadBool();
            // When no changes follow, the payload may stop right after the first bool, or go on
            // with a full-update bool and a count.
            if (!ChangesToFollow)
            {
                FullUpdate = false;
                ClearOldEntries = false;
                // A message that ends here reads as no update and no clearing.
                if (r.AtEnd) return;
                FullUpdate = r.ReadBool();
                // In this layout ClearOldEntries is not on the wire; it is taken from FullUpdate.
                ClearOldEntries = FullUpdate;
                int count = r.ReadInt(0);
                // These entries are parsed with fullUpdate false only to move the reader past
                // them; Entries stays empty in this branch.
                for (int i = 0; i < count; i++) new JournalFullUpdateEntry().Read(r, false);
                return;
            }

            // FullUpdate is read before the count and is handed to every entry, so all entries in
            // one message share the same layout.
            FullUpdate = r.ReadBool();
            int n = r.ReadInt(0);
            for (int i = 0; i < n; i++)
            {
                var e = new JournalFullUpdateEntry();
                e.Read(r, FullUpdate);
                Entries.Add(e);
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(ChangesToFollow);
            // With no changes, Write sends the lone false unless ClearOldEntries is set; then it
            // adds true and a zero count. Reading that back gives FullUpdate true and
            // ClearOldEntries true with no entries, while the FullUpdate property itself is never
            // written in this branch.
            if (!ChangesToFollow)
            {
                if (!ClearOldEntries) return;
                w.WriteBool(true);
                w.WriteInt(0, 0);
                return;
            }

            w.WriteBool(FullUpdate);
            w.WriteInt(Entries.Count, 0);
            // Passing FullUpdate here matches the e.Read(r, FullUpdate) call in Read, so both
            // sides agree on which entry fields are present.
            foreach (var e in Entries) e.Write(w, FullUpdate);
        }
    }

    /// <summary>
    /// Adds a world journal entry given as plain strings: index, entry text, title, then calendar
    /// day and time of day.
    /// </summary>
    public sealed class JournalAddWorld : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x01;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("index")] public int Index { get; set; }
        [NwnField("entry")] public string Entry { get; set; } = "";
        [NwnField("title")] public string Title { get; set; } = "";
        [NwnField("calendar_day")] public uint CalendarDay { get; set; }
        [NwnField("time_of_day")] public uint TimeOfDay { get; set; }

        public override void Read(NwnReader r)
        {
            Index = r.ReadInt(0);
            Entry = r.ReadString();
            Title = r.ReadString();
            CalendarDay = r.ReadDword(0);
            TimeOfDay = r.ReadDword(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Index, 0);
            w.WriteString(Entry);
            w.WriteString(Title);
            w.WriteDword(CalendarDay, 0);
            w.WriteDword(TimeOfDay, 0);
        }
    }

    /// <summary>
    /// Same shape as JournalAddWorld without the index, but entry and title are sent as 32-bit
    /// string references instead of strings.
    /// </summary>
    public sealed class JournalAddWorldStrref : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x02;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("entry_strref")] public uint EntryStrref { get; set; }
        [NwnField("title_strref")] public uint TitleStrref { get; set; }
        [NwnField("calendar_day")] public uint CalendarDay { get; set; }
        [NwnField("time_of_day")] public uint TimeOfDay { get; set; }

        public override void Read(NwnReader r)
        {
            EntryStrref = r.ReadDword(0);
            TitleStrref = r.ReadDword(0);
            CalendarDay = r.ReadDword(0);
            TimeOfDay = r.ReadDword(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteDword(EntryStrref, 0);
            w.WriteDword(TitleStrref, 0);
            w.WriteDword(CalendarDay, 0);
            w.WriteDword(TimeOfDay, 0);
        }
    }

    /// <summary>
    /// Removes a world entry identified by a single int index.
    /// </summary>
    public sealed class JournalDeleteWorld : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x03;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("index")] public int Index { get; set; }

        public override void Read(NwnReader r) => Index = r.ReadInt(0);
        public override void Write(NwnWriter w) => w.WriteInt(Index, 0);
    }

    /// <summary>
    /// Removes a world entry identified by a 32-bit string reference rather than an index.
    /// </summary>
    public sealed class JournalDeleteWorldStrref : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x04;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("entry_strref")] public uint EntryStrref { get; set; }

        public override void Read(NwnReader r) => EntryStrref = r.ReadDword(0);
        public override void Write(NwnWriter w) => w.WriteDword(EntryStrref, 0);
    }

    /// <summary>
    /// The payload is one byte, kept as Marker and written back unchanged.
    /// </summary>
    public sealed class JournalDeleteWorldAll : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x05;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("marker")] public byte Marker { get; set; }

        public override void Read(NwnReader r) => Marker = r.ReadByte(0);
        public override void Write(NwnWriter w) => w.WriteByte(Marker, 0);
    }

    /// <summary>
    /// Adds a quest with every field present and no flags. The order differs from
    /// JournalFullUpdateEntry: both loc strings and both times come before PlotId.
    /// </summary>
    public sealed class JournalAddQuest : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x06;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("plot_id")] public string PlotId { get; set; } = "";
        [NwnField("name")] public NwnLocString Name { get; set; }
        [NwnField("text")] public NwnLocString Text { get; set; }
        [NwnField("calendar_day")] public uint CalendarDay { get; set; }
        [NwnField("time_of_day")] public uint TimeOfDay { get; set; }
        [NwnField("state")] public int State { get; set; }
        [NwnField("priority")] public uint Priority { get; set; }
        [NwnField("picture_index")] public ushort PictureIndex { get; set; }
        [NwnField("quest_completed")] public bool QuestCompleted { get; set; }

        public override void Read(NwnReader r)
        {
            Name = r.ReadLocString();
            Text = r.ReadLocString();
            CalendarDay = r.ReadDword(0);
            TimeOfDay = r.ReadDword(0);
            PlotId = r.ReadString();
            State = r.ReadInt(0);
            Priority = r.ReadDword(0);
            PictureIndex = r.ReadWord(0);
            QuestCompleted = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteLocString(Name);
            w.WriteLocString(Text);
            w.WriteDword(CalendarDay, 0);
            w.WriteDword(TimeOfDay, 0);
            w.WriteString(PlotId);
            w.WriteInt(State, 0);
            w.WriteDword(Priority, 0);
            w.WriteWord(PictureIndex, 0);
            w.WriteBool(QuestCompleted);
        }
    }

    /// <summary>
    /// Removes a quest identified only by its plot id string.
    /// </summary>
    public sealed class JournalRemoveQuest : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x07;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("plot_id")] public string PlotId { get; set; } = "";

        public override void Read(NwnReader r) => PlotId = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(PlotId);
    }

    /// <summary>
    /// Sets a quest picture: the plot id string followed by an int index.
    /// </summary>
    public sealed class JournalSetQuestPicture : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x08;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("plot_id")] public string PlotId { get; set; } = "";
        [NwnField("index")] public int Index { get; set; }

        public override void Read(NwnReader r)
        {
            PlotId = r.ReadString();
            Index = r.ReadInt(0);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(PlotId);
            w.WriteInt(Index, 0);
        }
    }

    /// <summary>
    /// Client notice with an empty payload; only the major and minor ids carry meaning.
    /// </summary>
    public sealed class JournalQuestScreenOpen : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x0A;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Empty-payload client notice like JournalQuestScreenOpen, differing only in its minor id.
    /// </summary>
    public sealed class JournalQuestScreenClosed : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x0B;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }

    /// <summary>
    /// Server notice carrying a loc string name and two bools, read and written in that order.
    /// </summary>
    public sealed class JournalUpdated : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x0C;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        [NwnField("name")] public NwnLocString Name { get; set; }
        [NwnField("type_quest")] public bool TypeQuest { get; set; }
        [NwnField("quest_completed")] public bool QuestCompleted { get; set; }

        public override void Read(NwnReader r)
        {
            Name = r.ReadLocString();
            TypeQuest = r.ReadBool();
            QuestCompleted = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteLocString(Name);
            w.WriteBool(TypeQuest);
            w.WriteBool(QuestCompleted);
        }
    }

    /// <summary>
    /// Client request to add an entry; title comes before entry here, the reverse of
    /// JournalAddWorld.
    /// </summary>
    public sealed class JournalRequestAdd : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x0D;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("title")] public string Title { get; set; } = "";
        [NwnField("entry")] public string Entry { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Title = r.ReadString();
            Entry = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Title);
            w.WriteString(Entry);
        }
    }

    /// <summary>
    /// Client request to delete an entry by int index; the trailing bool tells whether the index is
    /// a string reference.
    /// </summary>
    public sealed class JournalRequestDelete : NwnMessage
    {
        public const byte MajorId = 0x1C;
        public const byte MinorId = 0x0E;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;
        [NwnField("index")] public int Index { get; set; }
        [NwnField("is_strref")] public bool IsStrref { get; set; }

        public override void Read(NwnReader r)
        {
            Index = r.ReadInt(0);
            IsStrref = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Index, 0);
            w.WriteBool(IsStrref);
        }
    }
}
