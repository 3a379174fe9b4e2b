using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Nwnx;

/// <summary>
/// The plugin layer. Scripts push arguments onto a shared value stack, call a
/// plugin function by name and pop the results. Each plugin function is a
/// handler found by its NwnxFunc attribute. A call with no handler falls back
/// to a generic Set/Get store and is logged, so a script that depends on
/// semantics we don't emulate says so.
///
/// This is a World system: it observes objects leaving so per-object state
/// doesn't outlive the object, and it tracks created objects that have no
/// area (limbo).
/// </summary>
public sealed class NwnxRegistry : IWorldSystem
{
    private readonly World _world;

    public List<string> ResRefIterator;
    public int ResRefIndex;

    /// <summary>True when running as a dedicated server; the default for AllowOutside.</summary>
    public static bool DedicatedServer;
    private StrongBox<bool> _allowOutside;

    /// <summary>Environment-driven toggles are read through this, so tests can drive them.</summary>
    public Func<string, string> EnvironmentVariable = System.Environment.GetEnvironmentVariable;

    public string Env(string name)
    {
        var raw = EnvironmentVariable(name);
        return string.IsNullOrEmpty(raw) ? null : raw;
    }

    /// <summary>
    /// Only the listed words mean true. Any other set value, such as "2", is false rather than the
    /// fallback. Empty counts as unset.
    /// </summary>
    public bool EnvBool(string name, bool fallback = false) => Env(name)?.Trim().ToLowerInvariant() switch
    {
        null => fallback,
        "1" or "y" or "yes" or "t" or "true" or "on" => true,
        _ => false,
    };

    /// <summary>
    /// Leading and trailing spaces are ignored. "1.5" or an overflowing value yields the fallback.
    /// </summary>
    public int EnvInt(string name, int fallback = 0) =>
        int.TryParse(Env(name)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    /// <summary>GetIsNWNXEEAvailable() != 0.</summary>
    public bool Available = true;

    public Action<string> Log = Console.WriteLine;

    private readonly Dictionary<uint, Dictionary<string, NwnxValue>> _objectState = [];
    private readonly Dictionary<string, NwnxValue> _generic = new(StringComparer.Ordinal);
    private readonly HashSet<string> _missingLogged = new(StringComparer.OrdinalIgnoreCase);
    public readonly NwnxStack Stack = new();

    public readonly Dictionary<string, string> ConsoleCommands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Resource overrides: a (type, resref) → path map.</summary>
    public readonly Dictionary<(int Type, string ResRef), string> ResourceOverrides = [];

    /// <summary>Plugin calls this registry has no handler for, with their hit counts.</summary>
    public readonly Dictionary<string, int> MissingCalls = new(StringComparer.OrdinalIgnoreCase);

    public NwnxRegistry(World world)
    {
        _world = world;
        Registries.AddOrUpdate(world, this);
        world.ObjectRemoved += o =>
        {
            // Only destroyed objects lose their state. An object removed without being destroyed
            // keeps it.
            if (o.IsDestroyed) { _objectState.Remove(o.Id); _limbo.Remove(o.Id); _birthRace.Remove(o.Id); }
        };
        RulesModifiers.Attach(world, this);
        // TryAdd keeps the first race seen, so re-adding a creature does not overwrite it.
        world.ObjectAdded += o => { if (o is Creature c) _birthRace.TryAdd(c.Id, c.Race); };
        AppearancePlugin.Attach(world, this);
    }

    /// <summary>The race each creature had when it was added to the world.</summary>
    private readonly Dictionary<uint, int> _birthRace = [];
    /// <summary>
    /// A creature never recorded falls back to its current race.
    /// </summary>
    public int BirthRace(Creature c) => _birthRace.TryGetValue(c.Id, out var r) ? r : c.Race;

    /// <summary>
    /// Fires after any handled creature, feat or race plugin call, with the
    /// first object argument resolved to a world object.
    /// </summary>
    public event Action<NwnxCall, GameObject> Called;

    /// <summary>Snapshot of the limbo set, reused by Step.</summary>
    private readonly List<uint> _limboStep = [];

    private readonly HashSet<uint> _limbo = [];
    public void TrackLimbo(GameObject o) => _limbo.Add(o.Id);

    /// <summary>Work a timer or a background thread defers to the server's next frame; Step below runs it on the server thread.</summary>
    private readonly ConcurrentQueue<Action> _posted = new();
    public void Post(Action action) => _posted.Enqueue(action);

    /// <summary>Runs posted work, then steps the jump or command actions of objects that are still without an area.</summary>
    public void Step(float dt)
    {
        NwnxCalendar.Check(_world);
        while (_posted.TryDequeue(out var work))
        {
            // One failing job is logged and the rest of the queue still runs. Out-of-memory is not
            // caught.
            try
            {
                work();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Log("[nwnx] a plugin's background work failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
        if (_limbo.Count == 0) return;
        _limboStep.Clear();
        // Iterate over a snapshot, because the loop removes ids from _limbo. The list is reused to
        // avoid allocating every frame.
        _limboStep.AddRange(_limbo);
        foreach (var id in _limboStep)
        {
            var o = _world.Get(id);
            // An object that is gone, has gained an area, or is an item leaves limbo.
            if (o is not { Area: null } || o is Item) { _limbo.Remove(id); continue; }
            // Only a jump or do-command at the head of the queue is stepped. Any other action
            // waits.
            if (o.Actions.FirstOrDefault() is not (JumpAction or DoCommandAction)) continue;
            ActionQueues.Step(_world, o, dt);
        }
    }

    public static NwnxRegistry Of(World w) => Registries.GetValue(w, x => x.System<NwnxRegistry>());
    private static readonly ConditionalWeakTable<World, NwnxRegistry> Registries = [];

    /// <summary>
    /// Allow host access from plugins. Defaults to DedicatedServer until set.
    /// </summary>
    public bool AllowOutside
    {
        // A null box means the property was never set, so the current DedicatedServer value is
        // used.
        get => _allowOutside?.Value ?? DedicatedServer;
        set => _allowOutside = new StrongBox<bool>(value);
    }
    public bool OutsideEnabled(string setting) => AllowOutside && EnvBool(setting, false);

    public void Shutdown()
    {
        SqlPlugin.Close(this);
        _world.System<ObrizaRpc>().Stop();
    }

    /// <summary>
    /// What a script calls a plugin: its identifier with the `NWNX_`
    /// prefix and the case removed.
    /// </summary>
    public static string PluginKey(string plugin) =>
        (plugin.StartsWith("NWNX_", StringComparison.OrdinalIgnoreCase) ? plugin[5..] : plugin).ToLowerInvariant();

    private sealed record Handler(Action<NwnxCall> Invoke, string UnsupportedReason);

    private static readonly Dictionary<(string, string), Handler> Handlers = Discover();

    private static Dictionary<(string, string), Handler> Discover()
    {
        var map = new Dictionary<(string, string), Handler>();
        foreach (var type in typeof(NwnxRegistry).Assembly.GetTypes())
        {
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var attr in m.GetCustomAttributes<NwnxFuncAttribute>())
                    map[(attr.Plugin, attr.Function.ToLowerInvariant())] = new(m.CreateDelegate<Action<NwnxCall>>(), attr.UnsupportedReason);
        }
        return map;
    }

    /// <summary>True iff a plugin + function pair has a native handler in this registry.</summary>
    public static bool HasHandler(string plugin, string function) => Handlers.ContainsKey((PluginKey(plugin), function.ToLowerInvariant()));

    /// <summary>True iff a plugin has at least one implemented function (independent of the `NWNX_` prefix or case).</summary>
    public static bool HasPlugin(string plugin)
    {
        var key = PluginKey(plugin);
        return Handlers.Keys.Any(k => k.Item1 == key);
    }

    /// <summary>Every object's Set/Get variables.</summary>
    public bool TryGetObjectState(uint id, out Dictionary<string, NwnxValue> state) => _objectState.TryGetValue(id, out state);

    public Dictionary<string, NwnxValue> ObjectState(uint id) =>
        _objectState.TryGetValue(id, out var s) ? s : _objectState[id] = new Dictionary<string, NwnxValue>(StringComparer.Ordinal);

    /// <summary>One call from a script. Returns false when the generic fallback could not handle it.</summary>
    public bool Call(string plugin, string function, ScriptHost host = null, ScriptThread thread = null)
    {
        // Drain takes every value pushed so far as this call's arguments. The shared stack then
        // receives the results, so a script pops results only after its arguments are gone.
        var call = new NwnxCall
        {
            World = _world, Registry = this,
            Plugin = PluginKey(plugin), Function = function,
            Args = Stack.Drain(),
            Results = Stack,
            Host = host,
            Thread = thread,
        };
        if (Handlers.TryGetValue((call.Plugin, function.ToLowerInvariant()), out var h))
        {
            // The gap is reported, but the handler still runs.
            if (h.UnsupportedReason is { } gap) call.ReportUnsupported(gap);
            // The target object is resolved before the handler runs, because the handler may
            // consume the arguments. The lookup is skipped when nobody listens to Called or the
            // plugin is not creature, feat or race.
            GameObject who = Called != null && call.Plugin is "creature" or "feat" or "race"
                && call.Args.TopDown().FirstOrDefault(v => v.Type == NwnxType.Object) is { Value: uint x }
                ? _world.Get(x) : null;
            h.Invoke(call);
            Called?.Invoke(call, who);
            return true;
        }
        call.ReportUnsupported("no handler; generic Set/Get storage only, no engine behavior");
        return Generic(call);
    }

    internal void ReportUnsupported(string plugin, string function, string reason, string script, string detail = null)
    {
        var name = "NWNX_" + PluginKey(plugin) + "_" + function;
        // Every call is counted. The log line appears once per distinct name and detail, compared
        // case-insensitively.
        MissingCalls[name] = MissingCalls.GetValueOrDefault(name) + 1;
        var report = detail is { Length: > 0 } ? name + " (" + detail + ")" : name;
        if (_missingLogged.Add(report)) Log("[nwnx] not implemented: " + report + ": " + reason + (script is { Length: > 0 } ? " (in " + script + ")" : ""));
    }

    /// <summary>
    /// Unknown plugin function: Set* stores its last argument under a key made
    /// of the plugin, the name and the other arguments; Get* pushes it back.
    /// </summary>
    private bool Generic(NwnxCall call)
    {
        var fn = call.Function;
        var args = call.PopAll();
        // Set with no arguments falls through and returns false. Example: SetFoo(obj, 5) stores 5
        // under "plugin.foo|obj". GetFoo(obj) builds the same key from all of its arguments and
        // pushes 5.
        if (fn.StartsWith("Set", StringComparison.Ordinal) && args.Count >= 1)
        {
            var value = args[^1];
            _generic[GenericKey(call.Plugin, fn[3..], args.Take(args.Count - 1))] = value;
            return true;
        }
        if (fn.StartsWith("Get", StringComparison.Ordinal))
        {
            // A Get with nothing stored pushes nothing but still counts as handled.
            if (_generic.TryGetValue(GenericKey(call.Plugin, fn[3..], args), out var stored))
                call.Push(stored);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Arguments are keyed by their text, so two values with the same ToString share a slot.
    /// </summary>
    private static string GenericKey(string plugin, string name, IEnumerable<NwnxValue> args) =>
        plugin + "." + name.ToLowerInvariant() + "|" + string.Join("|", args.Select(a => a.ToString()));

    /// <summary>
    /// The legacy channel: variables with these names on the module object push
    /// and pop stack values, and a name with the prefix and call suffix runs a
    /// plugin function.
    /// </summary>
    public const string LegacyPush = "NWNXEE!ABIv2!X!Y!PUSH";
    public const string LegacyPop = "NWNXEE!ABIv2!X!Y!POP";
    private const string LegacyPrefix = "NWNXEE!ABIv2!";
    private const string LegacyCallSuffix = "!CALL";

    public bool TryLegacyCall(string soundName, ScriptHost host = null, ScriptThread thread = null)
    {
        if (!soundName.StartsWith(LegacyPrefix, StringComparison.Ordinal) || !soundName.EndsWith(LegacyCallSuffix, StringComparison.Ordinal)) return false;
        // For example, "NWNXEE!ABIv2!Plugin!Func!CALL" yields ["Plugin", "Func"]. Extra segments
        // are ignored.
        var inner = soundName[LegacyPrefix.Length..^LegacyCallSuffix.Length].Split('!');
        if (inner.Length < 2) return false;
        // Returns true even when the generic fallback could not handle the call.
        Call(inner[0], inner[1], host, thread);
        return true;
    }

    public bool TryLegacyPush(uint obj, string varName, NwnxValue value)
    {
        // Any other object or variable name is left for ordinary variable handling.
        if (obj != 0x7F000000 || varName != LegacyPush) return false;
        Stack.Push(value);
        return true;
    }

    public bool TryLegacyPop(uint obj, string varName, NwnxType type, out object value)
    {
        value = null;
        if (obj != 0x7F000000 || varName != LegacyPop) return false;
        value = PopAs(type);
        return true;
    }

    public object PopAs(NwnxType type)
    {
        var v = Stack.Pop();
        var raw = v?.Value;
        object result = type switch
        {
            NwnxType.Int => raw is int i ? i : raw is float f ? (int)f : raw is uint u ? (int)u : 0,
            NwnxType.Float => raw is float g ? g : raw is int n ? n : 0f,
            NwnxType.Object => raw is uint u ? u : 0x7F000000u,
            NwnxType.String => raw is string s ? s : raw is int x ? x.ToString(CultureInfo.InvariantCulture) : raw is float fl ? fl.ToString(CultureInfo.InvariantCulture) : "",
            NwnxType.Vector => raw is System.Numerics.Vector3 vec ? vec : System.Numerics.Vector3.Zero,
            NwnxType.Location => raw is Location l ? l : Location.Invalid,
            _ => v is { } w && w.Type == type ? raw : null,
        };
        return result;
    }
}

public static class NwnxSession
{
    public static string Connect(World world, string playerName, string cdKey, bool dm, string address)
    {
        var ev = NwnxEvent.Begin(world, "NWNX_ON_CLIENT_CONNECT", world.Module);
        if (ev is null) return null;
        ev.Add("PLAYER_NAME", playerName).Add("CDKEY", cdKey).Add("IS_DM", dm)
          .Add("IP_ADDRESS", address)
          .Add("VERSION_MAJOR", 0).Add("VERSION_MINOR", 0).Add("VERSION_POSTFIX", 0).Add("PLATFORM_ID", 0);
        var refuse = ev.Before();
        ev.After();
        // A refusal with an empty result still gets a message. Null means the client is admitted.
        return refuse ? ev.Result.Length > 0 ? ev.Result : "Connection refused." : null;
    }

    /// <summary>Player keys that have already been sent an area, per world.</summary>
    private static readonly ConditionalWeakTable<World, HashSet<string>> _arrived = [];

    public static NwnxEvent StickyNameBefore(World world, string playerName, string cdKey, bool dm)
    {
        var ev = NwnxEvent.Begin(world, "NWNX_ON_CHECK_STICKY_PLAYER_NAME_RESERVED", world.Module)
            ?.Add("PLAYER_NAME", playerName).Add("CDKEY", cdKey).Add("LEGACY_CDKEY", "").Add("IS_DM", dm);
        ev?.Before();
        return ev;
    }

    public static bool StickyName(NwnxEvent ev, World world, string playerName, string cdKey)
    {
        // A listener that skipped the default decides the outcome through its result, "1" meaning
        // free. Otherwise, or with no event, the vault folder claim decides.
        var free = ev is { Skipped: true } ? ev.Result == "1" : ServerVault.ClaimFolder(world, playerName, cdKey);
        ev?.After();
        return free;
    }

    /// <returns>The pending event, or null when nothing is listening. PLAYER_NEW_TO_MODULE is true the first time this key is sent an area.</returns>
    public static NwnxEvent SendingArea(World world, Creature player, string playerKey, Area area)
    {
        // The key is marked even when nothing listens. Nothing here removes it, so only the first
        // send per world reports the player as new.
        var first = _arrived.GetValue(world, _ => []).Add(playerKey);
        var ev = NwnxEvent.Begin(world, "NWNX_ON_SERVER_SEND_AREA", player)
            ?.Add("AREA", area).Add("PLAYER_NEW_TO_MODULE", first);
        ev?.Before();
        return ev;
    }

    public static NwnxEvent Disconnecting(World world, Creature player, string playerName, string cdKey)
    {
        var ev = NwnxEvent.Begin(world, "NWNX_ON_CLIENT_DISCONNECT", player?.Id ?? 0x7F000000u)
            ?.Add("PLAYER_NAME", playerName).Add("CDKEY", cdKey);
        ev?.Before();
        return ev;
    }
}

/// <summary>
/// Timing bar events per PC: a bar that was started ends once, either
/// stopped or cancelled.
/// </summary>
public static class NwnxTimingBar
{
    private sealed class Bar { public bool Running; }
    /// <summary>
    /// A weak table, so bar state never keeps a creature alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Creature, Bar> _bars = [];

    public static void Start(World world, Creature pc, int eventId, int milliseconds)
    {
        // Non-PCs get no bar state. Restarting a running bar just keeps it running, so only one
        // end event follows.
        if (!pc.IsPC) return;
        _bars.GetValue(pc, _ => new Bar()).Running = true;
        var ev = NwnxEvent.Begin(world, "NWNX_ON_TIMING_BAR_START", pc)
            ?.Add("EVENT_ID", eventId).Add("DURATION", milliseconds);
        ev?.Before();
        ev?.After();
    }

    public static void Ended(World world, Creature pc, bool cancelled)
    {
        // An end without a start, or a second end, raises nothing.
        if (!_bars.TryGetValue(pc, out var bar) || !bar.Running) return;
        bar.Running = false;
        var ev = NwnxEvent.Begin(world, cancelled ? "NWNX_ON_TIMING_BAR_CANCEL" : "NWNX_ON_TIMING_BAR_STOP", pc);
        ev?.Before();
        ev?.After();
    }
}

public static class NwnxTraps
{
    /// <summary>Creatures standing inside each trap, to dedupe repeat firings.</summary>
    private static readonly ConditionalWeakTable<Trigger, HashSet<uint>> _inside = [];

    /// <returns>The pending trap event, or null when nothing is listening or the creature is already inside.</returns>
    public static NwnxEvent Entering(World world, Trigger t, Creature c)
    {
        // With no listener the creature is not recorded as inside. A later entry while it is still
        // inside can then fire.
        if (!EventsPlugin.Listening(world, "NWNX_ON_TRAP_ENTER")) return null;
        // Add fails while the creature is still inside. Left clears it, so the next entry fires
        // again.
        if (!_inside.GetValue(t, _ => []).Add(c.Id)) return null;
        var ev = NwnxEvent.Begin(world, "NWNX_ON_TRAP_ENTER", c)
            ?.Add("TRAP_OBJECT_ID", t).Add("TRAP_FORCE_SET", false);
        ev?.Before();
        return ev;
    }

    public static void Left(Trigger t, Creature c)
    {
        if (_inside.TryGetValue(t, out var set)) set.Remove(c.Id);
    }
}
