using System.Numerics;

namespace WelleDex.Net;

// ---- S↔C: a character animation ---------------------------------------------
public sealed class PlayAnimationMessage
{
    public uint ObjectId;                 // 0 = host avatar
    public string Animation = "";
    public float Speed = 1;
    public float Duration;                // seconds, scaled by speed (0 = engine default)
    public bool Gesture;                  // gestures yield to movement
    /// <summary>
    /// The field order here is the wire format. Read must take the same fields in the same order,
    /// because nothing on the wire names them.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.PlayAnimation)
        .U32(ObjectId).Str(Animation).F32(Speed).F32(Duration).Bool(Gesture).ToArray();
    public static PlayAnimationMessage Read(MessageReader r) => new()
    {
        ObjectId = r.U32(), Animation = r.Str(), Speed = r.F32(), Duration = r.F32(), Gesture = r.Bool()
    };
}

// ---- S→C: the world's time of day -------------------------------------------
public sealed class TimeMessage
{
    public int Hour, Minute, Second;      // resolved for the area's own clock settings
    public int MinutesPerHour = 2, DawnHour = 6, DuskHour = 18;
    /// <summary>
    /// All six fields are sent every time. A receiver gets the defaults of 2 minutes per hour, dawn
    /// at 6 and dusk at 18 whenever the sender leaves them unset.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.Time)
        .I32(Hour).I32(Minute).I32(Second).I32(MinutesPerHour).I32(DawnHour).I32(DuskHour).ToArray();
    public static TimeMessage Read(MessageReader r) => new()
    {
        Hour = r.I32(), Minute = r.I32(), Second = r.I32(),
        MinutesPerHour = r.I32(), DawnHour = r.I32(), DuskHour = r.I32()
    };
}

// ---- S↔C: item / lock / trap notices ----------------------------------------
public sealed class NotifyMessage
{
    public string Kind = "";              // pickedUp / unlocked / disarmed / triggered
    public uint Subject;                  // entity id of the table/door/container, 0 for an item given by id
    public string Json = "{}";            // small per-kind detail, e.g. giveItem carries its text
    /// <summary>
    /// Json travels as an unparsed string, and an unset message carries "{}".
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.Notify).Str(Kind).U32(Subject).Str(Json).ToArray();
    public static NotifyMessage Read(MessageReader r) => new() { Kind = r.Str(), Subject = r.U32(), Json = r.Str() };
}

// ---- S→C: a line of chat -----------------------------------------------------

/// <param name="Speaker">Entity id to bubble over the head (0 = who it came from).</param>
public sealed class ChatMessage
{
    public uint Speaker;
    public ChatChannel Channel;
    public string SpeakerName = "";
    public string Text = "";

    /// <summary>
    /// Channel travels as a single byte, so every ChatChannel value must fit in 0-255.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.Chat)
        .U32(Speaker).U8((byte)Channel).Str(SpeakerName).Str(Text).ToArray();
    public static ChatMessage Read(MessageReader r) => new()
    {
        Speaker = r.U32(), Channel = (ChatChannel)r.U8(), SpeakerName = r.Str(), Text = r.Str()
    };
}

// ---- C→S: chat ----------------------------------------------------------------

public sealed class ChatSendMessage
{
    public ChatChannel Channel;
    public string Text = "";

    public byte[] Write() => new MessageWriter(MessageType.ChatSend).U8((byte)Channel).Str(Text).ToArray();
    public static ChatSendMessage Read(MessageReader r) => new() { Channel = (ChatChannel)r.U8(), Text = r.Str() };
}

// ---- C→S: a request to do something as one's character -----------------------

public sealed class ActionRequestMessage
{
    public const string TalkCommand = "talk";

    public ActionKind Action;
    public uint Target;                  // the entity being addressed
    public string Argument = "";         // per-action detail
    public Vector3 Position;             // for move
    public bool Run = true;              // for move

    /// <summary>
    /// Position and Run are written for every action, not just move, so every request has the same
    /// layout whatever its kind.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.ActionRequest)
        .U8((byte)Action).U32(Target).Str(Argument).V3(Position).Bool(Run).ToArray();
    public static ActionRequestMessage Read(MessageReader r) => new()
    {
        Action = (ActionKind)r.U8(), Target = r.U32(), Argument = r.Str(), Position = r.V3(), Run = r.Bool()
    };
}

// ---- S↔C: dialog -------------------------------------------------------------

/// <param name="Replies">Replies offered to the player (reply id, text).</param>
/// <param name="Ended">True when this is the last line; closes the player's dialog.</param>
public sealed class DialogMessage
{
    public uint Owner;
    public uint Speaker;
    public string SpeakerName = "";
    public string Text = "";
    public string Sound = "";

    public List<(int Id, string Text)> Replies = new();
    public bool Ended;

    public byte[] Write()
    {
        // Ended goes before the reply count, and the replies follow as (id, text) pairs. Read
        // depends on exactly this order.
        var w = new MessageWriter(MessageType.Dialog).U32(Owner).U32(Speaker).Str(SpeakerName).Str(Text).Str(Sound).Bool(Ended)
            .I32(Replies.Count);
        // An empty Replies list writes a count of 0 and nothing after it.
        foreach (var (id, t) in Replies) w.I32(id).Str(t);
        return w.ToArray();
    }

    public static DialogMessage Read(MessageReader r)
    {
        var d = new DialogMessage { Owner = r.U32(), Speaker = r.U32(), SpeakerName = r.Str(), Text = r.Str(), Sound = r.Str(), Ended = r.Bool() };
        // The count is read before any reply, so an empty list adds nothing.
        for (int n = r.Count(5), i = 0; i < n; i++) d.Replies.Add((r.I32(), r.Str()));
        return d;
    }
}

/// <param name="Choice">The reply id the player picked from those the server offered.</param>
public sealed class DialogReplyMessage
{
    public int Choice;
    public byte[] Write() => new MessageWriter(MessageType.DialogReply).I32(Choice).ToArray();
    public static DialogReplyMessage Read(MessageReader r) => new() { Choice = r.I32() };
    public DialogReplyMessage() { }
}
