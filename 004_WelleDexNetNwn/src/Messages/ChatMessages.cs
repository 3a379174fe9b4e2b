/*
 * Defines the chat messages of major group 9 as classes that turn a message body into typed
 * properties and back. Each message class reports its major id, minor id and direction. Its Read
 * and Write walk the same fields in the same order, so a body that is read and then written keeps
 * its field sequence. Shout, tell, party, silent shout and the DM forms carry a shared Speaker
 * struct, driven through ReadStruct and WriteStruct, whose trailing name fields depend on its
 * OriginalName flag. The client-to-server forms reuse the minor ids of server-to-client ones, so a
 * message is identified by its ids together with its direction.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Only groups the nested classes and holds no state; the classes do not depend on one another
/// except through the shared Speaker struct.
/// </summary>
public static class ChatMessages
{
    /// <summary>
    /// Shared payload that implements INwnStruct so ReadStruct and WriteStruct can drive it. Its
    /// layout is object id, message string, three position floats and the OriginalName flag, then
    /// either the two localized name parts or a display name.
    /// </summary>
    public sealed class Speaker : INwnStruct
    {
        [NwnField("speaker_id")]      public uint     SpeakerId   { get; set; }
        [NwnField("message")]         public string   Message     { get; set; } = "";
        /// <summary>
        /// Kept in memory as a tuple; on the wire it is three separate floats in x, y, z order.
        /// </summary>
        [NwnField("position")]        public (float x, float y, float z) Position { get; set; }
        /// <summary>
        /// This flag decides which of the three name properties below come from the stream; the
        /// ones that do not are left null after Read.
        /// </summary>
        [NwnField("original_name")]   public bool     OriginalName{ get; set; }
        [NwnField("first_name")]      public NwnLocString? FirstName { get; set; }
        [NwnField("last_name")]       public NwnLocString? LastName  { get; set; }
        [NwnField("display_name")]    public string?   DisplayName { get; set; }

        /// <summary>
        /// Fields are consumed in the order Write emits them. Reordering one side alone would shift
        /// every later field and misread the rest of the body.
        /// </summary>
        public void Read(NwnReader r)
        {
            SpeakerId = r.ReadObjectId();
            Message   = r.ReadString();
            // The three floats go into locals first, so the tuple is built only after all of them
            // are taken from the stream in x, y, z order.
            var x = r.ReadFloat(); var y = r.ReadFloat(); var z = r.ReadFloat();
            Position  = (x, y, z);
            OriginalName = r.ReadBool();
            // The name fields depend on the flag just read. FirstName and LastName are present
            // only when NwnCond.L of the flag test equals 1, and DisplayName only when it equals
            // 0. Each property that is not read is set to null, so values from an earlier Read on
            // the same instance do not survive.
            FirstName = NwnCond.L(OriginalName == true) == 1 ? r.ReadLocString() : null;
            LastName  = NwnCond.L(OriginalName == true) == 1 ? r.ReadLocString() : null;
            DisplayName = NwnCond.L(OriginalName == true) == 0 ? r.ReadString() : null;
        }

        /// <summary>
        /// Mirrors Read field by field and applies the same NwnCond.L tests to OriginalName. The
        /// set of name fields written therefore matches what Read expects for that flag value.
        /// </summary>
        public void Write(NwnWriter w)
        {
            w.WriteObjectId(SpeakerId);
            w.WriteString(Message);
            w.WriteFloat(Position.x); w.WriteFloat(Position.y); w.WriteFloat(Position.z);
            w.WriteBool(OriginalName);
            // A null FirstName or LastName is not skipped: GetValueOrDefault still supplies a
            // value, which keeps the number of fields in line with the flag. For example, when the
            // test gives 1 and FirstName is null, a default localized string is still written
            // before LastName.
            if (NwnCond.L(OriginalName == true) == 1) w.WriteLocString(FirstName.GetValueOrDefault());
            if (NwnCond.L(OriginalName == true) == 1) w.WriteLocString(LastName.GetValueOrDefault());
            // DisplayName passes through the null-forgiving operator, so the caller has to set it
            // whenever the test on OriginalName gives 0.
            if (NwnCond.L(OriginalName == true) == 0) w.WriteString(DisplayName!);
        }
    }

    /// <summary>
    /// Server-to-client talk carrying only a speaker object id and the raw text, without the
    /// Speaker struct. It shares ids 9/1 with ChatTalkC2S, and only Direction tells the two apart.
    /// </summary>
    public sealed class ChatTalk : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")] public uint SpeakerId { get; set; }
        [NwnField("message")]    public string Message { get; set; } = "";

        /// <summary>
        /// Object id first, then the message string; Write emits them in the same order.
        /// </summary>
        public override void Read(NwnReader r) { SpeakerId = r.ReadObjectId(); Message = r.ReadString(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SpeakerId); w.WriteString(Message); }
    }

    /// <summary>
    /// Server-to-client shout at 9/2 that carries the full Speaker struct instead of a bare id.
    /// </summary>
    public sealed class ChatShout : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Starts as a new Speaker so that Write on a fresh instance has a struct to emit; Read
        /// replaces it with the instance that ReadStruct returns.
        /// </summary>
        [NwnField("speaker")] public Speaker Speaker { get; set; } = new();

        public override void Read(NwnReader r)  => Speaker = r.ReadStruct<Speaker>();
        public override void Write(NwnWriter w) => w.WriteStruct(Speaker);
    }

    /// <summary>
    /// Has the same body layout as ChatTalk and differs only by minor id 3.
    /// </summary>
    public sealed class ChatWhisper : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")] public uint SpeakerId { get; set; }
        [NwnField("message")]    public string Message { get; set; } = "";

        public override void Read(NwnReader r) { SpeakerId = r.ReadObjectId(); Message = r.ReadString(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SpeakerId); w.WriteString(Message); }
    }

    /// <summary>
    /// Server-to-client tell at 9/4 with the Speaker struct; ChatTellC2S, which shares these ids,
    /// has a different body.
    /// </summary>
    public sealed class ChatTell : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker")] public Speaker Speaker { get; set; } = new();

        public override void Read(NwnReader r)  => Speaker = r.ReadStruct<Speaker>();
        public override void Write(NwnWriter w) => w.WriteStruct(Speaker);
    }

    /// <summary>
    /// The body is a single string with no speaker id, unlike the other server-to-client text
    /// messages here.
    /// </summary>
    public sealed class ChatServerTell : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 5;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("message")] public string Message { get; set; } = "";

        public override void Read(NwnReader r) => Message = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(Message);
    }

    /// <summary>
    /// Party chat at 9/6, framed like the other Speaker-based messages.
    /// </summary>
    public sealed class ChatParty : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker")] public Speaker Speaker { get; set; } = new();

        public override void Read(NwnReader r)  => Speaker = r.ReadStruct<Speaker>();
        public override void Write(NwnWriter w) => w.WriteStruct(Speaker);
    }

    /// <summary>
    /// Carries a string reference number instead of text. Strref goes through ReadDword and
    /// WriteDword, while SpeakerId goes through the object id reader and writer; keep each field on
    /// its own pair.
    /// </summary>
    public sealed class ChatTalkRef : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 8;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")] public uint SpeakerId { get; set; }
        [NwnField("strref")]     public uint Strref    { get; set; }

        public override void Read(NwnReader r)  { SpeakerId = r.ReadObjectId(); Strref = r.ReadDword(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SpeakerId); w.WriteDword(Strref); }
    }

    /// <summary>
    /// Same two-field layout as ChatTalkRef under minor id 9.
    /// </summary>
    public sealed class ChatShoutRef : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 9;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")] public uint SpeakerId { get; set; }
        [NwnField("strref")]     public uint Strref    { get; set; }

        public override void Read(NwnReader r)  { SpeakerId = r.ReadObjectId(); Strref = r.ReadDword(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SpeakerId); w.WriteDword(Strref); }
    }

    /// <summary>
    /// Same two-field layout as ChatTalkRef under minor id 10.
    /// </summary>
    public sealed class ChatWhisperRef : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")] public uint SpeakerId { get; set; }
        [NwnField("strref")]     public uint Strref    { get; set; }

        public override void Read(NwnReader r)  { SpeakerId = r.ReadObjectId(); Strref = r.ReadDword(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SpeakerId); w.WriteDword(Strref); }
    }

    /// <summary>
    /// Carries the speaker, the target, a localized message, a sound, a hello-sound flag and the
    /// previous speaker id as six fields in one fixed order.
    /// </summary>
    public sealed class ChatTokenTalk : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")]      public uint        SpeakerId      { get; set; }
        [NwnField("target_id")]       public uint        TargetId       { get; set; }
        [NwnField("message")]         public NwnLocString Message       { get; set; }
        [NwnField("sound")]           public string      Sound          { get; set; } = "";
        [NwnField("play_hello_sound")] public bool       PlayHelloSound { get; set; }
        [NwnField("last_speaker_id")] public uint        LastSpeakerId  { get; set; }

        public override void Read(NwnReader r)
        {
            SpeakerId = r.ReadObjectId(); TargetId = r.ReadObjectId();
            // Sound uses the resref reader, whereas ChatPlaySound reads its Sound with the plain
            // string reader. Read and Write here must stay on the resref pair.
            Message = r.ReadLocString(); Sound = r.ReadResRef();
            PlayHelloSound = r.ReadBool(); LastSpeakerId = r.ReadObjectId();
        }
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(SpeakerId); w.WriteObjectId(TargetId);
            w.WriteLocString(Message); w.WriteResRef(Sound);
            w.WriteBool(PlayHelloSound); w.WriteObjectId(LastSpeakerId);
        }
    }

    /// <summary>
    /// Its layout is identical to ChatTokenTalk and only minor id 12 differs. A field change in one
    /// class has to be repeated in the other for the two to stay alike.
    /// </summary>
    public sealed class ChatTokenTalkNoBubble : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")]      public uint        SpeakerId      { get; set; }
        [NwnField("target_id")]       public uint        TargetId       { get; set; }
        [NwnField("message")]         public NwnLocString Message       { get; set; }
        [NwnField("sound")]           public string      Sound          { get; set; } = "";
        [NwnField("play_hello_sound")] public bool       PlayHelloSound { get; set; }
        [NwnField("last_speaker_id")] public uint        LastSpeakerId  { get; set; }

        public override void Read(NwnReader r)
        {
            SpeakerId = r.ReadObjectId(); TargetId = r.ReadObjectId();
            Message = r.ReadLocString(); Sound = r.ReadResRef();
            PlayHelloSound = r.ReadBool(); LastSpeakerId = r.ReadObjectId();
        }
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(SpeakerId); w.WriteObjectId(TargetId);
            w.WriteLocString(Message); w.WriteResRef(Sound);
            w.WriteBool(PlayHelloSound); w.WriteObjectId(LastSpeakerId);
        }
    }

    /// <summary>
    /// Silent shout at 9/14 that carries the Speaker struct.
    /// </summary>
    public sealed class ChatSilentShout : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 14;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker")] public Speaker Speaker { get; set; } = new();

        public override void Read(NwnReader r)  => Speaker = r.ReadStruct<Speaker>();
        public override void Write(NwnWriter w) => w.WriteStruct(Speaker);
    }

    /// <summary>
    /// Unlike ChatServerTell, this reference form puts a speaker object id before the strref dword.
    /// </summary>
    public sealed class ChatServerTellRef : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 15;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")] public uint SpeakerId { get; set; }
        [NwnField("strref")]     public uint Strref    { get; set; }

        public override void Read(NwnReader r)  { SpeakerId = r.ReadObjectId(); Strref = r.ReadDword(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SpeakerId); w.WriteDword(Strref); }
    }

    /// <summary>
    /// DM talk at 9/17 that carries the Speaker struct.
    /// </summary>
    public sealed class ChatDMTalk : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 17;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker")] public Speaker Speaker { get; set; } = new();

        public override void Read(NwnReader r)  => Speaker = r.ReadStruct<Speaker>();
        public override void Write(NwnWriter w) => w.WriteStruct(Speaker);
    }

    /// <summary>
    /// DM whisper at 9/19 that carries the Speaker struct.
    /// </summary>
    public sealed class ChatDMWhisper : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 19;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker")] public Speaker Speaker { get; set; } = new();

        public override void Read(NwnReader r)  => Speaker = r.ReadStruct<Speaker>();
        public override void Write(NwnWriter w) => w.WriteStruct(Speaker);
    }

    /// <summary>
    /// DM silent shout at 9/30 that carries the Speaker struct.
    /// </summary>
    public sealed class ChatDMSilentShout : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 30;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker")] public Speaker Speaker { get; set; } = new();

        public override void Read(NwnReader r)  => Speaker = r.ReadStruct<Speaker>();
        public override void Write(NwnWriter w) => w.WriteStruct(Speaker);
    }

    // ===== C2S forms =====

    public sealed class ChatTalkC2S : NwnMessage
    {
        /// <summary>
        /// Client-to-server talk with the same ids as ChatTalk. Its body holds only the message
        /// string, with no speaker id.
        /// </summary>
        public const byte MajorId = 9;
        public const byte MinorId = 1;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("message")] public string Message { get; set; } = "";

        public override void Read(NwnReader r) => Message = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(Message);
    }

    public sealed class ChatShoutC2S : NwnMessage
    {
        /// <summary>
        /// Client-to-server shout; like ChatTalkC2S, the body is just the message string.
        /// </summary>
        public const byte MajorId = 9;
        public const byte MinorId = 2;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("message")] public string Message { get; set; } = "";

        public override void Read(NwnReader r) => Message = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(Message);
    }

    public sealed class ChatWhisperC2S : NwnMessage
    {
        /// <summary>
        /// Client-to-server whisper with a message-only body at minor id 3.
        /// </summary>
        public const byte MajorId = 9;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("message")] public string Message { get; set; } = "";

        public override void Read(NwnReader r) => Message = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(Message);
    }

    /// <summary>
    /// Client-to-server tell that addresses its target either by player id or by name, depending on
    /// UseName.
    /// </summary>
    public sealed class ChatTellC2S : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 4;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("use_name")]        public bool    UseName { get; set; }
        [NwnField("target_player_id")] public uint? TargetPlayerId { get; set; }
        [NwnField("target_name")]     public string? TargetName { get; set; }
        [NwnField("message")]         public string  Message { get; set; } = "";

        public override void Read(NwnReader r)
        {
            // UseName is read first because it decides which target field follows.
            UseName = r.ReadBool();
            // TargetPlayerId is present only when NwnCond.L(UseName) equals 0, and it is read as a
            // plain dword rather than through ReadObjectId. TargetName is present only when
            // NwnCond.L(UseName == true) equals 1. Whichever target is absent is set to null, and
            // Message is read in either case.
            TargetPlayerId = NwnCond.L(UseName) == 0 ? r.ReadDword() : null;
            TargetName     = NwnCond.L(UseName == true)  == 1 ? r.ReadString() : null;
            Message = r.ReadString();
        }
        public override void Write(NwnWriter w)
        {
            w.WriteBool(UseName);
            // Applies the same tests as Read. A null TargetPlayerId is written through
            // GetValueOrDefault, and TargetName passes through the null-forgiving operator, so it
            // has to be set whenever the name branch applies.
            if (NwnCond.L(UseName) == 0) w.WriteDword(TargetPlayerId.GetValueOrDefault());
            if (NwnCond.L(UseName == true)  == 1) w.WriteString(TargetName!);
            w.WriteString(Message);
        }
    }

    public sealed class ChatPartyC2S : NwnMessage
    {
        /// <summary>
        /// Client-to-server party chat at 9/6 with a message-only body.
        /// </summary>
        public const byte MajorId = 9;
        public const byte MinorId = 6;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("message")] public string Message { get; set; } = "";

        public override void Read(NwnReader r) => Message = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(Message);
    }

    public sealed class ChatSilentShoutC2S : NwnMessage
    {
        /// <summary>
        /// Client-to-server silent shout at 9/14 with a message-only body.
        /// </summary>
        public const byte MajorId = 9;
        public const byte MinorId = 14;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("message")] public string Message { get; set; } = "";

        public override void Read(NwnReader r) => Message = r.ReadString();
        public override void Write(NwnWriter w) => w.WriteString(Message);
    }

    /// <summary>
    /// Server-to-client message at 9/7 that carries a speaker object id followed by a sound name
    /// written with the plain string writer.
    /// </summary>
    public sealed class ChatPlaySound : NwnMessage
    {
        public const byte MajorId = 9;
        public const byte MinorId = 7;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("speaker_id")] public uint SpeakerId { get; set; }
        [NwnField("sound")]      public string Sound { get; set; } = "";

        public override void Read(NwnReader r) { SpeakerId = r.ReadObjectId(); Sound = r.ReadString(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(SpeakerId); w.WriteString(Sound); }
    }
}
