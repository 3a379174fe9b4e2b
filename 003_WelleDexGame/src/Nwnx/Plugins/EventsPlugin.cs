using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// NWNX_Events: script subscriptions to named events, per-dispatch event data, skip and result overrides,
/// manual dispatch lists and ID whitelists.
/// </summary>
public static class EventsPlugin
{
    /// <summary>
    /// Prefix under which every NwnxFunc in this class is registered.
    /// </summary>
    private const string P = "Events";

    /// <summary>Non-empty only while a dispatch runs; read by GetCurrentEvent.</summary>
    internal const string KeyEvent = "nwnx:event";

    /// <summary>
    /// Each pushed tag becomes a context key under this prefix, so it cannot collide with KeyEvent.
    /// </summary>
    internal const string KeyDataPrefix = "nwnx:data:";
    /// <summary>
    /// Keyed weakly by World, so a world's subscriptions go away with it and never leak between
    /// worlds.
    /// </summary>
    private static readonly ConditionalWeakTable<World, State> _states = new();

    private static State Of(World w) => _states.GetValue(w, _ => new State());

    /// <summary>
    /// One subscription: a script name or, for the ScriptChunk pair, the chunk source plus whether it is
    /// wrapped in <c>main()</c>.
    /// </summary>
    private sealed class Subscriber
    {
        public required string Name;
        public bool IsChunk;
        public bool Wrap;

        /// <summary>Compiled once at first dispatch and cached.</summary>
        public NcsProgram? Program;

        public bool CompileFailed;

        /// <summary>
        /// Script names compare case-insensitively. Chunks must match their source exactly and Wrap
        /// too, so one source wrapped and unwrapped counts as two subscriptions.
        /// </summary>
        public bool Same(string name, bool chunk, bool wrap) => IsChunk == chunk
            && (chunk ? Name == name && Wrap == wrap : Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One in-flight dispatch — a frame, not a flag, because dispatch can nest and SkipEvent /
    /// SetEventResult act on the innermost.</summary>
    private sealed class Frame
    {
        public bool Skipped;
        public bool ResultSet;
        public string Result = "";
    }

    private sealed class State
    {
        public readonly Dictionary<string, List<Subscriber>> Subscribers = new(StringComparer.Ordinal);
        /// <summary>
        /// Total subscribers across all events, letting Subscribed and Listening answer false
        /// without any lookup when nothing is registered.
        /// </summary>
        public int Count;
        public readonly Dictionary<string, string> PendingData = new(StringComparer.Ordinal);
        public readonly Stack<Frame> Running = new();

        // Manual dispatch lists keyed by (event, script): when present, only listed objects get the event.
        public readonly Dictionary<(string Event, string Script), HashSet<uint>> DispatchLists = new();
        /// <summary>
        /// Ids accepted per whitelist. They only take effect while that whitelist's name is in
        /// WhitelistOn.
        /// </summary>
        public readonly Dictionary<string, HashSet<int>> WhitelistIds = new(StringComparer.Ordinal);

        /// <summary>
        /// Whitelists that are switched on; the three ID whitelists start on.
        /// </summary>
        public readonly HashSet<string> WhitelistOn = new(StringComparer.Ordinal)
            { "NWNX_ON_HAS_FEAT", "NWNX_ON_RUN_EVENT_SCRIPT", "NWNX_ON_ITEMPROPERTY_EFFECT" };

        /// <summary>A base name belongs here iff a subscription to <c>X</c>, <c>X_BEFORE</c> or <c>X_AFTER</c>
        /// is live, so Listening() is a lookup.</summary>
        public readonly HashSet<string> Live = new(StringComparer.Ordinal);

        /// <summary>Call after every mutation of <c>Subscribers</c>.</summary>
        public void Changed()
        {
            // Rebuilt from scratch, so unsubscribing one variant cannot drop a base name another
            // variant still keeps live.
            Live.Clear();
            foreach ((string name, List<Subscriber> subs) in Subscribers)
            {
                // Removals leave empty lists in Subscribers, so an empty list must not make its
                // event live.
                if (subs.Count == 0) continue;
                // E.g. "NWNX_ON_X_BEFORE" adds both itself and "NWNX_ON_X". Only one suffix is
                // stripped.
                Live.Add(name);
                if (name.EndsWith("_BEFORE", StringComparison.Ordinal)) Live.Add(name[..^"_BEFORE".Length]);
                else if (name.EndsWith("_AFTER", StringComparison.Ordinal)) Live.Add(name[..^"_AFTER".Length]);
            }
        }
    }

    /// <summary>
    /// The outcome of a dispatch: whether a subscriber skipped the event and the result it set, if any.
    /// </summary>
    public readonly record struct Outcome(bool Skipped, string Result, bool ResultSet);

    /// <summary>Whether the event has at least one subscriber.</summary>
    public static bool Subscribed(World world, string evt) =>
        _states.TryGetValue(world, out State? st) && st.Count > 0
        && st.Subscribers.TryGetValue(evt, out List<Subscriber>? subs) && subs.Count > 0;

    /// <summary>Whether the base event or its _BEFORE / _AFTER variant has a subscriber.</summary>
    public static bool Listening(World world, string baseName) =>
        _states.TryGetValue(world, out State? st) && st.Count > 0 && st.Live.Contains(baseName);

    /// <summary>Whether an id passes a whitelist: always when the whitelist is off, otherwise only when listed.</summary>
    public static bool Allows(World world, string whitelist, int id)
    {
        // Uses Of rather than TryGetValue, so a fresh world gets the default WhitelistOn.
        // Allows(w, "NWNX_ON_HAS_FEAT", 5) is false until 5 is added, while any other whitelist
        // name allows every id.
        State st = Of(world);
        return !st.WhitelistOn.Contains(whitelist)
            || st.WhitelistIds.TryGetValue(whitelist, out HashSet<int>? set) && set.Contains(id);
    }

    /// <summary>Dispatches an event from game code and returns whether it was skipped and the result set.</summary>
    public static (bool Skipped, string Result) Signal(World world, string evt, GameObject? target,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // With no target, self is 0x7F000000, the same id SetMessageHidden uses for its global
        // case.
        Outcome d = Run(world, evt, target?.Id ?? 0x7F000000u, data);
        return (d.Skipped, d.Result);
    }

    /// <summary>Dispatches an event to its subscribers with the given self object and event data.</summary>
    public static Outcome Run(World world, string evt, uint self,
        IReadOnlyDictionary<string, string>? data)
    {
        ScriptHost? host = world.Scripts;
        // The early return gives default(Outcome): not skipped, ResultSet false, and Result null
        // rather than "".
        if (host == null || !_states.TryGetValue(world, out State? st)
            || !st.Subscribers.TryGetValue(evt, out List<Subscriber>? subs) || subs.Count == 0) return default;

        EventContext ctx = new EventContext().Set(KeyEvent, evt);
        if (data != null) foreach (KeyValuePair<string, string> kv in data) ctx.Set(KeyDataPrefix + kv.Key, kv.Value);

        Frame frame = new();
        // Pushed before any script runs, so SkipEvent and SetEventResult inside a subscriber hit
        // this frame. A nested Run pushes its own frame above it.
        st.Running.Push(frame);
        try
        {
            // ToList: a subscriber may (un)subscribe mid-dispatch.
            foreach (Subscriber sub in subs.ToList())
            {
                // The tuple key compares the script name case-sensitively, unlike Same. For chunks
                // the key holds the chunk source.
                if (st.DispatchLists.TryGetValue((evt, sub.Name), out HashSet<uint>? listed) && !listed.Contains(self))
                    continue;
                if (!sub.IsChunk) host.Run(sub.Name, self, ctx.Clone());
                else
                {
                    NcsProgram? prog = Chunk(host, sub);
                    if (prog != null) host.Run(prog, "!Chunk", self, ctx.Clone());
                }
            }
            // Skip and result are read only after every subscriber ran. Skipping does not stop
            // later subscribers, and the last SetEventResult wins.
            return new Outcome(frame.Skipped, frame.Result, frame.ResultSet);
        }
        finally
        {
            // In finally so a throwing script still pops its frame and leaves the outer dispatch
            // on top.
            st.Running.Pop();
        }
    }

    /// <summary>Compiles a script chunk once, wrapping it in <c>main()</c> when asked; a failed compile is
    /// logged and not retried.</summary>
    private static NcsProgram? Chunk(ScriptHost host, Subscriber sub)
    {
        // A failed compile returns null here without retrying. Unsubscribing and resubscribing
        // makes a new Subscriber and so a new attempt.
        if (sub.Program != null || sub.CompileFailed) return sub.Program;
        string body = sub.Wrap ? "void main() {" + sub.Name + "}" : sub.Name;
        byte[]? code = Scripting.Compiler.NssCompiler.Compile(body, "Chunk", host.Definitions, host.ScriptSource, out string err, true);
        if (code == null)
        {
            sub.CompileFailed = true;
            host.Log("[nwnx] NWNX_Events: script chunk did not compile: " + err);
            return null;
        }
        sub.Program = new NcsProgram("!Chunk", code);
        ScriptChunks.Attach(sub.Program, sub.Name);
        return sub.Program;
    }

    /// <summary>The number of subscribers to an event.</summary>
    public static int SubscriberCount(World world, string evt) =>
        _states.TryGetValue(world, out State? st) && st.Subscribers.TryGetValue(evt, out List<Subscriber>? subs)
            ? subs.Count : 0;

    /// <summary><c>SubscribeEvent</c> and <c>SubscribeEventScriptChunk</c> share one registry; a duplicate
    /// subscription is ignored. Events this build never emits are reported but still registered.</summary>
    private static void Add(NwnxCall n, string evt, string name, bool chunk, bool wrap)
    {
        State st = Of(n.World);
        // A non-null reason means the event is never raised. Registration still goes ahead below.
        string? why = NwnxEvent.NotEmitted(evt);
        if (why != null) n.ReportUnsupported(why, evt);
        if (!st.Subscribers.TryGetValue(evt, out List<Subscriber>? subs)) st.Subscribers[evt] = subs = new List<Subscriber>();
        // Duplicates return before Count++ and Changed, keeping Count equal to the stored
        // subscribers.
        if (subs.Any(s => s.Same(name, chunk, wrap))) return;
        subs.Add(new Subscriber { Name = name, IsChunk = chunk, Wrap = wrap });
        st.Count++;
        st.Changed();
    }

    private static void Remove(NwnxCall n, string evt, Func<Subscriber, bool> match)
    {
        State st = Of(n.World);
        // Count drops by the number actually removed, so removing an absent subscription leaves it
        // unchanged.
        if (st.Subscribers.TryGetValue(evt, out List<Subscriber>? subs)) st.Count -= subs.RemoveAll(s => match(s));
        st.Changed();
    }

    /// <summary>Events / SubscribeEvent — subscribes a script to an event.</summary>
    [NwnxFunc(P, "SubscribeEvent")]
    private static void Subscribe(NwnxCall n)
    {
        string evt = n.PopString();
        string script = n.PopString();
        Add(n, evt, script, chunk: false, wrap: false);
    }

    /// <summary>Events / UnsubscribeEvent — removes a script's subscription to an event.</summary>
    [NwnxFunc(P, "UnsubscribeEvent")]
    private static void Unsubscribe(NwnxCall n)
    {
        string evt = n.PopString();
        string script = n.PopString();
        Remove(n, evt, s => s.Same(script, chunk: false, wrap: false));
    }

    /// <summary>Events / SubscribeEventScriptChunk — subscribes a script chunk, optionally wrapped in
    /// <c>main()</c>, to an event.</summary>
    [NwnxFunc(P, "SubscribeEventScriptChunk")]
    private static void SubscribeChunk(NwnxCall n)
    {
        string evt = n.PopString();
        string chunk = n.PopString();
        bool wrap = n.PopInt() != 0;
        Add(n, evt, chunk, chunk: true, wrap);
    }

    /// <summary>Events / UnsubscribeEventScriptChunk.</summary>
    [NwnxFunc(P, "UnsubscribeEventScriptChunk")]
    private static void UnsubscribeChunk(NwnxCall n)
    {
        string evt = n.PopString();
        string chunk = n.PopString();
        bool wrap = n.PopInt() != 0;
        Remove(n, evt, s => s.Same(chunk, chunk: true, wrap));
    }

    /// <summary>Events / UnsubscribeAllStartingWith — removes every subscription whose name starts with the prefix.</summary>
    [NwnxFunc(P, "UnsubscribeAllStartingWith")]
    private static void UnsubscribeAll(NwnxCall n)
    {
        string prefix = n.PopString();
        State st = Of(n.World);
        foreach (List<Subscriber> subs in st.Subscribers.Values)
            st.Count -= subs.RemoveAll(s => s.Name.StartsWith(prefix, StringComparison.Ordinal));
        st.Changed();
    }

    /// <summary>Events / PushEventData — visible from subscriber scripts via GetEventData.</summary>
    [NwnxFunc(P, "PushEventData")]
    private static void PushData(NwnxCall n)
    {
        string tag = n.PopString();
        string data = n.PopString();
        // Last push for a tag wins until the next SignalEvent takes the whole set.
        Of(n.World).PendingData[tag] = data;
    }

    /// <summary>Events / SignalEvent — dispatches the event with the pushed data to all subscribers.</summary>
    [NwnxFunc(P, "SignalEvent")]
    private static void SignalEvent(NwnxCall n)
    {
        string evt = n.PopString();
        uint oid = n.PopObjectId();
        State st = Of(n.World);
        // Copied and cleared before Run, so data pushed by a subscriber during dispatch goes to
        // the next signal, and a nested SignalEvent starts empty.
        Dictionary<string, string> data = new(st.PendingData);
        st.PendingData.Clear();
        Run(n.World, evt, oid, data);
        // Pushes 1 whether or not anyone is subscribed.
        n.Push(1);
    }

    /// <summary>Events / GetEventData.</summary>
    [NwnxFunc(P, "GetEventData")]
    private static void GetData(NwnxCall n)
    {
        string tag = n.PopString();
        n.Push(n.Host?.CurrentEvent.Str(KeyDataPrefix + tag) ?? "");
    }

    /// <summary>Events / GetCurrentEvent.</summary>
    [NwnxFunc(P, "GetCurrentEvent")]
    private static void CurrentEvent(NwnxCall n) => n.Push(n.Host?.CurrentEvent.Str(KeyEvent) ?? "");

    /// <summary>Events / SkipEvent — marks the innermost dispatch as skipped.</summary>
    [NwnxFunc(P, "SkipEvent")]
    private static void Skip(NwnxCall n)
    {
        // Outside any dispatch there is no frame and the call does nothing.
        if (Of(n.World).Running.TryPeek(out Frame? f)) f.Skipped = true;
    }

    /// <summary>Events / SetEventResult — sets the result of the innermost dispatch.</summary>
    [NwnxFunc(P, "SetEventResult")]
    private static void SetResult(NwnxCall n)
    {
        string res = n.PopString();
        if (Of(n.World).Running.TryPeek(out Frame? f)) { f.Result = res; f.ResultSet = true; }
    }

    /// <summary>Events / GetNumSubscribers.</summary>
    [NwnxFunc(P, "GetNumSubscribers")]
    private static void NumSubscribers(NwnxCall n) => n.Push(SubscriberCount(n.World, n.PopString()));

    /// <summary>Sets or clears a subscriber's manual dispatch list; objects are added afterwards with
    /// <c>AddObjectToDispatchList</c>.</summary>
    [NwnxFunc(P, "ToggleDispatchListMode")]
    private static void ToggleDispatch(NwnxCall n)
    {
        string evt = n.PopString();
        string script = n.PopString();
        bool on = n.PopInt() != 0;
        Dictionary<(string, string), HashSet<uint>> d = Of(n.World).DispatchLists;
        // Turning a list on again replaces it with an empty set and drops its objects. Turning it
        // off lets every object receive the event.
        if (on) d[(evt, script)] = new HashSet<uint>(); else d.Remove((evt, script));
    }

    /// <summary>Adds an object to a subscriber's dispatch list, if that list is on.</summary>
    [NwnxFunc(P, "AddObjectToDispatchList")]
    private static void AddToDispatch(NwnxCall n)
    {
        string evt = n.PopString();
        string script = n.PopString();
        uint oid = n.PopObjectId();
        // Ignored while the list is off, so ToggleDispatchListMode must come first.
        if (Of(n.World).DispatchLists.TryGetValue((evt, script), out HashSet<uint>? set)) set.Add(oid);
    }

    /// <summary>Removes an object from a subscriber's dispatch list.</summary>
    [NwnxFunc(P, "RemoveObjectFromDispatchList")]
    private static void RemoveFromDispatch(NwnxCall n)
    {
        string evt = n.PopString();
        string script = n.PopString();
        uint oid = n.PopObjectId();
        if (Of(n.World).DispatchLists.TryGetValue((evt, script), out HashSet<uint>? set)) set.Remove(oid);
    }

    /// <summary>Switches a whitelist on or off.</summary>
    [NwnxFunc(P, "ToggleIDWhitelist")]
    private static void ToggleWhitelist(NwnxCall n)
    {
        string whitelist = n.PopString();
        bool on = n.PopInt() != 0;
        State st = Of(n.World);
        // Switching on with no ids added makes Allows reject every id for that whitelist.
        if (on) st.WhitelistOn.Add(whitelist); else st.WhitelistOn.Remove(whitelist);
    }

    /// <summary>Adds one id to a whitelist's accepted set.</summary>
    [NwnxFunc(P, "AddIDToWhitelist")]
    private static void AddWhitelist(NwnxCall n)
    {
        string whitelist = n.PopString();
        int id = n.PopInt();
        Dictionary<string, HashSet<int>> d = Of(n.World).WhitelistIds;
        if (!d.TryGetValue(whitelist, out HashSet<int>? set)) d[whitelist] = set = new HashSet<int>();
        set.Add(id);
    }

    /// <summary>Removes one id from a whitelist's accepted set. Does not switch the whitelist off.</summary>
    [NwnxFunc(P, "RemoveIDFromWhitelist")]
    private static void RemoveWhitelist(NwnxCall n)
    {
        string whitelist = n.PopString();
        int id = n.PopInt();
        if (Of(n.World).WhitelistIds.TryGetValue(whitelist, out HashSet<int>? set)) set.Remove(id);
    }
}
