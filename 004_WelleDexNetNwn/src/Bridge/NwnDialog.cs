using System.Text.Json;
using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.AreaMessages;
using static WelleDex.Net.Nwn.Messages.ChatMessages;
using static WelleDex.Net.Nwn.Messages.CustomTokenMessages;
using static WelleDex.Net.Nwn.Messages.CutsceneMessages;
using static WelleDex.Net.Nwn.Messages.DialogMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateDeleteMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using static WelleDex.Net.Nwn.Messages.JournalMessages;
using static WelleDex.Net.Nwn.Messages.ModuleMessages;
using static WelleDex.Net.Nwn.Messages.PlayerListMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>A conversation, a journal, the cutscene blanking, and the things said along the way.
/// These are one flow: a line of dialog carries tokens that speak of what was learned by way of
/// the journal, the speaker of a line is the creature a cutscene has put on the world, and what
/// one of them says aloud says it in a journal too. So this briges them.
/// The server's conversation is its own: the client confirms a reply, and the server's answer
/// arrives as it would in the game (§22).</summary>
public sealed class NwnDialog
{
    private readonly NwnWorldMirror world;
    private readonly INwnBridgeData data;
    private readonly Action<byte[]> emit;
    /// <summary>
    /// Tags are compared ordinally, so case matters.
    /// </summary>
    private readonly Dictionary<string, Quest> quests;
    private readonly List<uint> offered = new();
    private uint owner, speaker, entryIndex;
    private string line = "", sound = "";
    private bool open, pending, lastLine, answered, journalOpen;
    /// <summary>
    /// These hold until the first area message supplies the module's own.
    /// </summary>
    private int dawn = 6, dusk = 18;

    public NwnDialog(NwnWorldMirror world, INwnBridgeData data, Action<byte[]> emit)
    {
        this.world = world; this.data = data; this.emit = emit;
        Tokens = new NwnTokens(data); quests = new(StringComparer.Ordinal);
    }

    /// <summary>What a bare close of the line looks like to the host — the choice it sends for it.</summary>
    public const string Continue = "[Continue]", EndDialog = "[End Dialog]";

    /// <summary>The reply index of the close that carries no number of its own.</summary>
    public const uint NoReply = uint.MaxValue;

    /// <summary>The tokens of the strings the server carries and the client does not hold.</summary>
    public NwnTokens Tokens { get; }

    /// <summary>Whether a conversation is on — the talk channel's tokens are read against it (§22).</summary>
    public bool Open => open;

    /// <summary>Reads one message of the game, whatever of it belongs here. Whether it was the
    /// dialog's alone comes back — a creature, a player or the clock is only learned from here,
    /// and goes on to the rest of the bridge as well.</summary>
    public bool ToClient(NwnMessage message)
    {
        switch (message)
        {
            case DialogEntry e:
                // A line of the conversation, held back until its replies come up (§22).
                owner = e.Owner; speaker = e.Speaker;
                line = Tokens.Resolve(Text(e.Entry), e.TokenTarget, markup: true, e.Entry.Gender);
                // Sound is reset per line, so a line with no voice does not replay the previous
                // one.
                sound = ""; pending = true;
                return true;

            case DialogReplies r:
                // The replies the line at hand answers with (§22) — the numbered lines and the
                // close that is always among them, and the line put above them all.
                Replies(r);
                return true;

            case DialogReplyChosen: return true;

            case DialogClose:
                Close();
                return true;

            case ChatTokenTalkNoBubble chat:
                // The sound is taken only between a DialogEntry and its replies, and only from the
                // line's own speaker.
                if (pending && chat.SpeakerId == speaker) sound = chat.Sound;   // the voice of this line
                Chat(ChatChannel.Talk, chat.SpeakerId, Tokens.Resolve(Text(chat.Message), chat.TargetId, markup: false, chat.Message.Gender));
                return true;

            case ChatTokenTalk server:
                Chat(ChatChannel.Talk, server.SpeakerId, Tokens.Resolve(Text(server.Message), server.TargetId, markup: false, server.Message.Gender));
                return true;

            case CustomTokenSingle token: Tokens.SetCustom(token.TokenNumber, token.TokenValue); return true;
            case CustomTokenList list:
                foreach (var entry in list.Tokens) Tokens.SetCustom(entry.TokenNumber, entry.TokenValue);
                return true;

            case JournalFullUpdate jf: Journal(jf); return true;
            case JournalAddQuest add:
                Store(new() {
                    Tag = add.PlotId, Name = Text(add.Name), Text = Text(add.Text), State = add.State,
                    Priority = add.Priority, Day = add.CalendarDay, Time = add.TimeOfDay,
                    Picture = Picture(add.PictureIndex), Completed = add.QuestCompleted,
                });
                return true;
            case JournalRemoveQuest rq: Remove(rq.PlotId, false); return true;
            case JournalUpdated ju: JournalLine(Text(ju.Name)); return true;

            case CutsceneStatus cs: Notify("cutscene", new() { ["enabled"] = cs.Active, ["leftClick"] = cs.LeftMouseButtonEnabled }); return true;
            case CutsceneFadeToBlack fb: Notify("fade", new() { ["op"] = "to-black", ["speed"] = Finite(fb.Speed) }); return true;
            case CutsceneFadeFromBlack fb: Notify("fade", new() { ["op"] = "from-black", ["speed"] = Finite(fb.Speed) }); return true;
            case CutsceneStopFade: Notify("fade", new() { ["op"] = "stop", ["speed"] = 0 }); return true;
            case CutsceneBlackScreen: Notify("fade", new() { ["op"] = "black", ["speed"] = 0 }); return true;

            case GameObjUpdateObjList list:
                Learn(list);
                // World messages return false so the rest of the bridge still reads them after the
                // tokens learn from them.
                return false;

            case PlayerListFull full:
                foreach (var p in full.Players) Learn(p);
                return false;
            case PlayerListAdd add:
                Learn(add.Player);
                return false;

            case AreaClientArea area:
                // The suns (§22): how the hour of day is judged day or night, and the hour a
                // module's clock is set to — the same stamp its time message goes out as.
                (dawn, dusk) = (area.Dawn, area.Dusk);
                Clock(area.Hour, area.Month, area.Year);
                return false;

            case ModuleTime time:
                Clock(time.Hour, time.Month, time.Year);
                return false;

            default: return false;
        }
    }

    /// <summary>The realm UI's answer to the line on screen (§22, `/dialog`): the numbered choice, or
    /// a bare close of the line. It answers once — the buttons go passive the instant one is chosen.</summary>
    public WelleDex.Net.Nwn.Wire.NwnMessage? Reply(int choice)
    {
        if (!open || answered) return null;
        // A negative choice is a bare close. If the silent close was offered, its own slot is
        // sent. On a last line with a single reply, that reply is taken instead.
        var named = choice < 0 ? offered.IndexOf(NoReply) : -1;
        if (named >= 0) choice = named;
        else if (choice < 0 && lastLine && offered.Count == 1) choice = 0;

        var message = choice < 0
            ? new DialogReply {
                Owner = owner, ReplyIndex = NoReply,
                // The server's name for a close without a number of it (§22) — its answer ends it.
                EscapeDialog = offered.Count == 0 ? (byte)0 : (byte)1,
                CurrentEntryIndex = entryIndex }
            : choice >= offered.Count ? null
            : new DialogReply { Owner = owner, ReplyIndex = offered[choice], CurrentEntryIndex = entryIndex };
        // Only a message sent locks the buttons. An out-of-range choice returns null and leaves
        // the line still answerable.
        answered = message is not null;
        return message;
    }

    // ---- the client's own windows (§22) ----

    /// <summary>The client's voice through the bridge: the quest book brought up or put away, and
    /// the cutscene left.</summary>
    public NwnMessage? FromClient(string kind, string json)
    {
        switch (kind)
        {
            case "journal":
                // A repeated open or close sends nothing, so the server sees strict alternation.
                if (journalOpen) return null;
                journalOpen = true;
                return new JournalQuestScreenOpen();
            case "journal-closed":
                if (!journalOpen) return null;
                journalOpen = false;
                return new JournalQuestScreenClosed();
            case "cutscene-abort":
                return new CutsceneCancel();
            default:
                return null;
        }
    }

    // ---- the conversation proper (§22) ----

    private void Replies(DialogReplies m)
    {
        // A new set of replies reopens answering, and offered is rebuilt so its slots match the
        // button numbers.
        entryIndex = m.CurrentEntryIndex; lastLine = m.EndOfDialog; answered = false;
        offered.Clear();
        var buttons = new List<(int, string)>();
        // RepliesCount is clamped before the cast, so a count above int.MaxValue does not turn
        // negative.
        foreach (var reply in m.Replies.Take((int)Math.Min(m.RepliesCount, int.MaxValue)))
        {
            var text = Tokens.Resolve(Text(reply.Text), m.TokenTarget, markup: true, reply.Text.Gender);
            if (reply.ReplyIndex == NoReply && text.Length == 0)
            {
                // The close that says nothing of its own — the client's word for it.
                buttons.Add((-1, EndDialog));
                offered.Add(NoReply);
            }
            else
            {
                buttons.Add((offered.Count, text.Length == 0 ? Continue : text));
                offered.Add(reply.ReplyIndex);
            }
        }
        // A line with no replies still gets a close button, and offered stays empty.
        if (buttons.Count == 0) buttons.Add((-1, EndDialog));

        // Clearing pending here stops later talk-channel sounds from attaching to a line already
        // shown.
        pending = false; open = true;
        emit(new DialogMessage { Owner = owner, Speaker = speaker, SpeakerName = world.NameOf(speaker),
                                 Text = line, Sound = sound, Replies = buttons }.Write());
    }

    private void Close()
    {
        // The ended message names the owner as its own speaker.
        var who = owner;
        answered = pending = open = false;
        offered.Clear();
        emit(new DialogMessage { Owner = who, Speaker = who, Ended = true }.Write());
    }

    private void Chat(ChatChannel channel, uint speaker, string text)
    {
        // Lines that resolve to nothing are dropped rather than sent as empty chat.
        if (text.Length == 0) return;
        emit(new ChatMessage { Channel = channel, Speaker = speaker, SpeakerName = world.NameOf(speaker), Text = text }.Write());
    }

    // ---- the journal book (§22) ----

    /// <summary>Whole entries and single ones are one path; only whether the book was emptied out
    /// first differs, and a full update takes every field of an entry.</summary>
    private void Journal(JournalFullUpdate m)
    {
        // The book is emptied and the reset sent before any entry, so the client never keeps a
        // quest the update left out.
        if (m.FullUpdate || m.ClearOldEntries)
        {
            quests.Clear();
            Notify("journal-reset", []);
        }
        foreach (var entry in m.Entries)
        {
            // A removed entry carries no fields. An unknown tag is ignored without a notice.
            if ((entry.Flags & JournalUpdateFlag.Remove) != 0) { Remove(entry.PlotId, false); continue; }

            // A known quest is changed in place. Fields that are not flagged keep their earlier
            // values unless this is a full update.
            var q = quests.GetValueOrDefault(entry.PlotId) ?? new Quest { Tag = entry.PlotId };
            if (Has(JournalUpdateFlag.Szname, m, entry)) q.Name = Text(entry.Name);
            if (Has(JournalUpdateFlag.Sztext, m, entry)) q.Text = Text(entry.Text);
            if (Has(JournalUpdateFlag.Ncalendarday, m, entry)) q.Day = entry.CalendarDay;
            if (Has(JournalUpdateFlag.Ntimeofday, m, entry)) q.Time = entry.TimeOfDay;
            if (Has(JournalUpdateFlag.Nstate, m, entry)) q.State = entry.State;
            if (Has(JournalUpdateFlag.Npriority, m, entry)) q.Priority = entry.Priority;
            if (Has(JournalUpdateFlag.Npictureindex, m, entry)) q.Picture = Picture(entry.PictureIndex);
            if (Has(JournalUpdateFlag.Bquestcompleted, m, entry)) q.Completed = entry.QuestCompleted;
            Store(q);
        }
    }

    private void Store(Quest q)
    {
        quests[q.Tag] = q;
        Notify("journal", Describe(q, false));
    }

    private void Remove(string tag, bool update)
    {
        if (!quests.Remove(tag, out var q)) return;
        Notify("journal", new JsonObject { ["tag"] = tag, ["name"] = q.Name, ["removed"] = true, ["update"] = update });
    }

    /// <summary>The update line carries at most a name, and the book's part of it is just that
    /// the name follows a quest the bridge knows already.</summary>
    private void JournalLine(string name)
    {
        // Matching is by the stored unresolved name, and the first quest with it wins.
        var q = quests.Values.FirstOrDefault(q => q.Name == name);
        // A name the book does not hold goes out as a removed update with an empty tag.
        Notify("journal", q is null
            ? new JsonObject { ["tag"] = "", ["name"] = name, ["removed"] = true, ["update"] = true }
            : Describe(q, update: true));
    }

    private JsonObject Describe(Quest q, bool update) => new()
    {
        ["tag"] = q.Tag, ["state"] = q.State, ["name"] = Resolved(q.Name), ["text"] = Resolved(q.Text),
        ["end"] = q.Completed, ["update"] = update, ["priority"] = Int(q.Priority),
        ["picture"] = q.Picture, ["xp"] = 0, ["day"] = Int(q.Day), ["time"] = Int(q.Time),
        // The bridge keeps no history of the entries, only the quest as it stands.
        ["history"] = new JsonArray(), ["removed"] = false,
    };

    /// <summary>Creature names and primary attributes, for the speaker bar and the dialog's own
    /// tokens (§22); a deleted creature is forgotten.</summary>
    private void Learn(GameObjUpdateObjList list)
    {
        foreach (var entry in list.Entries) switch (entry)
        {
            // Only the original naming form sets names; any other name form leaves the tokens as
            // they were.
            case GameObjUpdateObjListAppearanceCreature { Name.Value: OriginalCreatureName names } who:
                // The original naming and nothing else (§22).
                var mine = Tokens.Of(who.ObjectId);
                (mine.FirstName, mine.LastName) = (Text(names.First), Text(names.Last));
                break;
            // Attributes are taken only when the update carries them, and only then is the
            // creature marked known.
            case GameObjUpdateObjListUpdateCreature { PrimaryAttributes: { } a } update:
                var b = Tokens.Of(update.ObjectId);
                (b.Race, b.Subrace, b.Deity, b.Gender, b.GoodEvil, b.LawChaos) =
                    (a.Race, a.Subrace, a.Deity, a.Gender, a.AlignmentGoodEvil, a.AlignmentLawChaos);
                b.Classes = a.Classes.Select(c => ((int)c.ClassId, (int)c.Level)).ToList();
                b.Known = true;
                break;
            case ObjListDeleteCreature gone: Tokens.Forget(gone.ObjectId); break;
        }
    }

    /// <summary>A player's name, and the names of the character the player plays (§22).</summary>
    private void Learn(Player p)
    {
        var who = Tokens.Of(p.ObjectId);
        who.PlayerName = p.PlayerName;
        // Without a primary character, the earlier first and last names stay.
        if (p.PrimaryPc is { } pc) (who.FirstName, who.LastName) = (Text(pc.FirstName), Text(pc.LastName));
    }

    /// <summary>The hour, month and year the tokens read, and whether the hour falls between
    /// dawn and dusk (§22).</summary>
    private void Clock(byte? hour, byte? month, uint? year)
    {
        if (hour is { } h) Tokens.Hour = h;
        if (month is { } m) Tokens.Month = m;
        if (year is { } y) Tokens.Year = (int)y;
        // IsDay is recomputed even when no hour arrived, using the last known hour. With dawn 6
        // and dusk 18, hour 6 is day and hour 18 is night.
        Tokens.IsDay = Tokens.Hour >= dawn && Tokens.Hour < dusk;
    }

    private void Notify(string kind, JsonObject json) =>
        emit(new NotifyMessage { Kind = kind, Subject = world.Controlled, Json = json.ToJsonString() }.Write());

    /// <summary>
    /// ushort.MaxValue means no picture and maps to -1, the same as a Quest's default.
    /// </summary>
    private static int Picture(ushort index) => index == ushort.MaxValue ? -1 : index;
    /// <summary>
    /// Values above int.MaxValue are clamped. For example, 3000000000 becomes 2147483647.
    /// </summary>
    private static int Int(uint value) => (int)Math.Min(value, int.MaxValue);
    /// <summary>
    /// A NaN or infinite fade speed is sent as 0.
    /// </summary>
    private static float Finite(float speed) => float.IsFinite(speed) ? speed : 0;

    /// <summary>
    /// String references are looked up with the string's gender; inline text is used as given.
    /// </summary>
    private string Text(NwnLocString s) => s.IsStrRef ? data.Text(s.StrRef, s.Gender) : s.Text;
    private string Resolved(string s) => Tokens.Resolve(s, world.Controlled);
    /// <summary>
    /// A full update counts every field as present, whatever the entry's flags.
    /// </summary>
    private static bool Has(JournalUpdateFlag flag, JournalFullUpdate m, JournalFullUpdateEntry e) => m.FullUpdate || (e.Flags & flag) != 0;

    private sealed class Quest
    {
        public string Tag = "", Name = "", Text = "";
        public int State, Picture = -1;
        public uint Priority, Day, Time;
        public bool Completed;
    }
}
