/*
 * Answers NWNX Dialog calls from values the current event context stores under "nwnx:dialog:"
 * keys, pushing results back onto the call. Node text is read and replaced through
 * ConversationService, using the session the event carries. Outside such an event the getters push
 * fallbacks: -1, 0 or empty text.
 */
using WelleDex.Game.Conversations;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// NWNX Dialog plugin: exposes the current conversation node's type, id, index and text to event
/// scripts, and lets them replace the node text or end a player's conversation.
/// </summary>
internal static class DialogPlugin
{
    private const string P = "Dialog";
    /// <summary>
    /// Null when there is no host or the event holds no ConversationSession, so the text calls push
    /// "" or change nothing.
    /// </summary>
    private static ConversationSession? Session(NwnxCall n) =>
        n.Host?.CurrentEvent.Values.TryGetValue("nwnx:dialog:session", out var v) == true ? v as ConversationSession : null;
    /// <summary>
    /// Pushes outside when the key is absent or its value is not an int.
    /// </summary>
    private static int Value(NwnxCall n, string key, int outside) =>
        n.Host?.CurrentEvent.Values.TryGetValue(key, out var value) == true && value is int i ? i : outside;

    [NwnxFunc(P, "GetCurrentNodeType")]
    private static void NodeType(NwnxCall n) => n.Push(Value(n, "nwnx:dialog:nodeType", -1));

    [NwnxFunc(P, "GetCurrentScriptType")]
    private static void ScriptType(NwnxCall n) => n.Push(Value(n, "nwnx:dialog:scriptType", 0));

    [NwnxFunc(P, "GetCurrentNodeID")]
    private static void NodeId(NwnxCall n) => n.Push(Value(n, "nwnx:dialog:nodeId", -1));

    [NwnxFunc(P, "GetCurrentNodeIndex")]
    private static void NodeIndex(NwnxCall n) => n.Push(Value(n, "nwnx:dialog:nodeIndex", 0));

    [NwnxFunc(P, "GetCurrentNodeText")]
    private static void NodeText(NwnxCall n)
    {
        // Language is popped before gender, so the pop order matches the argument order.
        var language = n.PopInt();
        var gender = n.PopInt();
        n.Push(Session(n) is { } session ? n.World.System<ConversationService>().CurrentNodeText(session, language, gender) : "");
    }

    [NwnxFunc(P, "SetCurrentNodeText")]
    private static void SetNodeText(NwnxCall n)
    {
        var text = n.PopString();
        // These two ints are popped only to consume their arguments; SetNodeText does not use
        // them.
        _ = n.PopInt();
        _ = n.PopInt();
        if (Session(n) is { } session) ConversationService.SetNodeText(session, text);
    }

    /// <summary>
    /// When the popped object is null, no conversation is aborted.
    /// </summary>
    [NwnxFunc(P, "End")]
    private static void End(NwnxCall n) { if (n.PopObject() is { } player) n.World.System<ConversationService>().Abort(player); }
}
