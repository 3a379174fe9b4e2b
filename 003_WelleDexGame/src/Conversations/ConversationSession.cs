using WelleDex.Game.Objects;

namespace WelleDex.Game.Conversations;

/// A running conversation: the PC, the owner and the dialog being walked,
/// with the state kept for this session.
public sealed class ConversationSession
{
    /// <summary>
    /// Pc, Owner, Dialog and ResRef are required, so a session cannot be built without them. Flags
    /// start false and collections empty.
    /// </summary>
    public required Creature Pc;
    public required GameObject Owner;
    public required Dialog Dialog;
    public required string ResRef;
    public int Entry = -1;                 // StartingEntry (-1: reply direct)
    public bool Paused;
    public bool Private;                   // dlg Flags Private
    /// <summary>
    /// Offered holds int indices while Looping holds uint node indices, so convert before comparing
    /// them.
    /// </summary>
    public readonly List<int> Offered = [];   // 1-based original indices, as visible now
    /// Indices of the nodes whose action pump suspended.
    public readonly HashSet<uint> Looping = [];
    /// Runtime text reassignments by the (node, radio) identity of an offered
    /// item - a session override, never the file.
    public readonly Dictionary<(int Node, int Radio), string> TextOverrides = [];
    /// State the node scripts share.
    public (int type, int idx, int Position) Node = (-1, -1, 0);
    public bool InReply;              // the homed turn runs a player reply (dialog_end transition)
    public bool InEntryAction;       // inside a node's EntryAction
    public bool CloseWhenShown;       // dlg CloseWhenShown: close once the line is up
    public bool NoSpeaker;            // dlg NoSpeaker: no speaker animation
}
