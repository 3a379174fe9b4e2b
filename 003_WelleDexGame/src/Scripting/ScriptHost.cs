/*
 * Connects the script VM to the game world. At construction it binds each nwscript function in the
 * definitions to a static method of this assembly tagged with NwFunc, and the VM reaches those
 * methods by function index through IScriptEngine.Call. Programs are found by resref, read as
 * bytecode or compiled from source, and cached, failures included. Each Run pushes an event
 * context that CurrentEvent exposes to engine functions, pops it afterwards, and counts nesting
 * depth. Delayed script situations wait in a queue ordered by game time and then sequence, and are
 * drained through TryPeekDue and RunNext.
 */
namespace WelleDex.Game.Scripting;

using System.Numerics;
using System.Reflection;
using WelleDex.Aurora.Resources;
using static WelleDex.Aurora.Text;
using WelleDex.Game.Objects;

/// <summary>
/// The host's services to the script VM: engine function dispatch, script
/// loading, event context and scheduled script situations.
/// </summary>
public sealed class ScriptHost : IScriptEngine
{
    /// <summary>
    /// Once eight program runs are nested, Run(program) returns 0 without running.
    /// </summary>
    public const int MaxRecursion = 8;

    private const uint ObjectInvalid = 0x7F000000;

    internal NcsProgram ProgramFor(string resref) => Program(resref);

    /// <summary>
    /// This exposes the sequence of the last Schedule, so it can be saved and restored together
    /// with PendingScheduled and ReplaceScheduled.
    /// </summary>
    internal long ScheduleSequence { get => _seq; set => _seq = value; }

    /// <summary>
    /// UnorderedItems has no order, so entries are sorted by time and then sequence, the same order
    /// in which they dequeue.
    /// </summary>
    internal IEnumerable<(ScriptSituation Sit, uint Target, double At, long Seq)> PendingScheduled =>
        _scheduled.UnorderedItems.Select(x => (x.Element.Sit, x.Element.Target, x.Priority.At, x.Priority.Seq))
            .OrderBy(x => x.At).ThenBy(x => x.Seq);

    /// <summary>
    /// Clears all queued entries, then re-enqueues the given ones with their original time and
    /// sequence keys.
    /// </summary>
    internal void ReplaceScheduled(IEnumerable<(ScriptSituation Sit, uint Target, double At, long Seq)> items)
    {
        _scheduled.Clear();
        foreach (var (sit, target, at, seq) in items)
            _scheduled.Enqueue((sit, target), (at, seq));
    }

    public World World { get; }

    public NssDefinitions Definitions { get; }

    public ScriptVM VM { get; }

    /// <summary>
    /// Indexed by NssFunction.Index, and a null slot means the function has no host method.
    /// </summary>
    private readonly Func<Call, object>[] _impl;

    private long _seq;

    /// <summary>
    /// Holds the method that last filled each slot, for use in duplicate reports.
    /// </summary>
    private readonly Dictionary<int, string> _owners = [];
    public readonly List<string> DuplicateImplementations = [];
    private readonly HashSet<string> _missingLogged = [];
    private readonly Dictionary<string, NcsProgram> _programs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<EventContext> _events = new();
    /// <summary>
    /// The tuple priority compares At first and Seq second, so items due at the same time run in
    /// the order they were scheduled.
    /// </summary>
    private readonly PriorityQueue<(ScriptSituation Sit, uint Target), (double At, long Seq)> _scheduled = new();

    public long ScriptsRun { get; private set; }

    private int _depth;

    public EventContext CurrentEvent => _events.Count > 0 ? _events.Peek() : Empty;

    private static readonly EventContext Empty = new();

    public Action<string> Log = Console.WriteLine;

    public readonly Dictionary<string, int> MissingCalls = [];

    public readonly Dictionary<string, string> PendingParams = [];

    public Action<Call> Trace;

    public ScriptHost(World world, NssDefinitions definitions)
    {
        World = world;
        Definitions = definitions;
        VM = new ScriptVM(definitions, this);
        // Sized to the declared functions, so every declared Index is a valid slot.
        _impl = new Func<Call, object>[definitions.Functions.Count];

        foreach (var type in typeof(ScriptHost).Assembly.GetTypes())
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                foreach (var attr in m.GetCustomAttributes<NwFuncAttribute>())
                {
                    if (!definitions.ByName.TryGetValue(attr.Name, out var f))
                        continue; // not declared in the loaded nwscript

                    // Several methods may name the same nwscript function, and
                    // the winner is whatever the type-enumeration order happens
                    // to be -- report it.
                    if (_impl[f.Index] is not null && _owners.TryGetValue(f.Index, out string prev))
                        DuplicateImplementations.Add($"{attr.Name}: {prev} and {type.Name}.{m.Name}");

                    // The later method overwrites the earlier one. CreateDelegate throws
                    // ArgumentException if the method does not match Func<Call, object>.
                    _impl[f.Index] = m.CreateDelegate<Func<Call, object>>();
                    _owners[f.Index] = type.Name + "." + m.Name;
                }
    }

    public int ImplementedCount => _impl.Count(f => f is not null);

    /// <summary>
    /// The functions with no host implementation yet, in declaration order.
    /// </summary>
    public IEnumerable<string> Unimplemented => Definitions.Functions.Where(f => _impl[f.Index] is null).Select(f => f.Name);

    public static NssDefinitions LoadDefinitions(ResMan rm)
    {
        byte[] src = rm.Read("nwscript", ResType.Nss)
                     ?? throw new FileNotFoundException("nwscript.nss not found in resources");
        // nwscript is decoded as Windows-1252 before parsing.
        return NssDefinitions.Parse(Windows1252.GetString(src));
    }

    /// <summary>
    /// Misses and unreadable bytecode are cached as null too, so a bad or absent script is read and
    /// logged only once until forgotten. Lookup ignores case, and the program name is lowercased.
    /// A script found only as source (the client's capture scripts) is compiled against the definitions.
    /// </summary>
    private NcsProgram Program(string resref)
    {
        if (_programs.TryGetValue(resref, out var p))
            return p;
        // Compiled bytecode wins, and source is compiled only when no .ncs is found. The compiler
        // gets ScriptSource so it can read further source by resref.
        byte[] bytes = World.Resources.Read(resref, ResType.Ncs);
        string error = "";
        if (bytes is null && ScriptSource(resref) is { } source)
            bytes = Compiler.NssCompiler.Compile(source, resref, Definitions, ScriptSource, out error);
        if (error.Length > 0) Log($"[script error] {error}");
        try
        {
            // A malformed bytecode array makes NcsProgram throw InvalidDataException, and that
            // case is cached as null like a miss.
            p = bytes is null ? null : new NcsProgram(resref.ToLowerInvariant(), bytes);
        }
        catch (InvalidDataException e)
        {
            Log($"[script error] {e.Message}");
            p = null;
        }

        // Stored under the resref as given, but the case-insensitive dictionary makes "NW_C2" and
        // "nw_c2" share one entry.
        _programs[resref] = p;
        return p;
    }

    /// <summary>
    /// This can load and cache the program as a side effect.
    /// </summary>
    public bool Exists(string resref) => !string.IsNullOrEmpty(resref) && Program(resref) != null;

    /// <summary>
    /// Lets a caller hand the host a script authored outside any loaded
    /// resource set.
    /// </summary>
    public void Register(string resref, NcsProgram program) => _programs[resref] = program;

    /// <summary>
    /// The next lookup reads resources again, and this also drops a program added by Register.
    /// </summary>
    public void Forget(string resref) => _programs.Remove(resref);

    public string ScriptSource(string resref)
    {
        byte[] src = World.Resources.Read(resref, ResType.Nss);
        return src is not null ? Windows1252.GetString(src) : null;
    }

    /// <summary>
    /// Returns 0 for an empty name or a missing program, and otherwise the VM's result.
    /// </summary>
    public int Run(string resref, uint self, EventContext ev = null)
    {
        if (string.IsNullOrEmpty(resref))
            return 0;

        var p = Program(resref);
        return p is null ? 0 : Run(p, resref, self, ev);
    }

    /// <summary>
    /// Set by the most recent Run of a program: whether the script faulted.
    /// </summary>
    public bool LastRunFailed { get; private set; }

    public int Run(NcsProgram program, string name, uint self, EventContext ev = null)
    {
        // Reset before the depth check, so a refused run reports no failure.
        LastRunFailed = false;
        if (_depth >= MaxRecursion)
            return 0;

        // Without an explicit context, the nested run gets a clone of the caller's context rather
        // than the same object.
        _events.Push(ev ?? CurrentEvent.Clone());
        _depth++;

        try
        {
            ScriptsRun++;
            return VM.Run(program, self);
        }
        catch (ScriptException err)
        {
            LastRunFailed = true;
            ReportError(name, self, err.Message);
            // An error marked AbortsCallers is rethrown when this run is nested, because depth
            // counts this run as well, so the outer script stops too. At top level it is only
            // reported and 0 is returned.
            if (err.AbortsCallers && _depth > 1)
                throw;
            return 0;
        }
        finally
        {
            // The finally block unwinds depth and the event stack even when the error is rethrown.
            _depth--;
            _events.Pop();
        }
    }

    /// <summary>
    /// Runs a script situation under the same push, pop and error rules, with no return value.
    /// </summary>
    public void Run(ScriptSituation s, uint self, EventContext ev = null)
    {
        _events.Push(ev ?? CurrentEvent.Clone());
        _depth++;

        try
        {
            try
            {
                VM.Run(s, self);
            }
            catch (ScriptException err)
            {
                ReportError(s.ScriptName, self, err.Message);
                if (err.AbortsCallers && _depth > 1)
                    throw;
            }
        }
        finally
        {
            _depth--;
            _events.Pop();
        }
    }

    private void ReportError(string script, uint self, string message)
    {
        // The object id is printed as eight hex digits, and the tag is empty when the world has no
        // such object.
        Log($"[script error] Script error: {script} OID: {self:x8}, Tag: {World.Get(self)?.Tag ?? ""}, ERROR: {message}");
    }

    /// <summary>
    /// A negative delay clamps to zero, so at GameTime 10 a delay of -2 gives At 10. The sequence
    /// comes from the world, which orders ties.
    /// </summary>
    public void Schedule(double delaySeconds, ScriptSituation s, uint self) =>
        _scheduled.Enqueue((s, self), (World.GameTime + Math.Max(0, delaySeconds), _seq = World.NextEventSequence(delaySeconds)));

    /// <summary>
    /// True only when the earliest item is due, that is when At is at most GameTime.
    /// </summary>
    public bool TryPeekDue(out (double At, long Seq) key) => _scheduled.TryPeek(out _, out key) && key.At <= World.GameTime;

    public void RunNext()
    {
        // Dequeue throws InvalidOperationException on an empty queue, so callers check TryPeekDue
        // first. An item whose object no longer exists is dropped without running.
        var (s, self) = _scheduled.Dequeue();

        var o = World.Get(self);
        if (o is null)
            return;
        World.SpawnIfPending(o);
        Run(s, self);
    }

    public int PendingCommands => _scheduled.Count;

    object IScriptEngine.Call(ScriptThread thread, NssFunction function, object[] args)
    {
        // A negative index bypasses _impl. A string second argument goes to
        // JsonFunctions.ParseScript, an int first argument chooses a default value, and anything
        // else returns null.
        if (function.Index < 0)
        {
            if (args.Length > 1 && args[1] is string prototype)
                return Functions.JsonFunctions.ParseScript(prototype);
            if (args.Length > 0 && args[0] is int ret)
                return DefaultEngineValue((NssType)(7 + (ret - 16)));
            return null;
        }
        var f = _impl[function.Index];
        // Trace sees every dispatched call, including ones with no implementation.
        Trace?.Invoke(new Call { Host = this, Thread = thread, Function = function, Args = args });
        if (f is null)
        {
            // Every call is counted, but each function name is logged only once.
            MissingCalls[function.Name] = MissingCalls.GetValueOrDefault(function.Name) + 1;
            if (_missingLogged.Add(function.Name))
                Log($"[script] not implemented: {function.Name} (in {thread.Program.Name})");
            // The script continues with a zero-like value of the declared return type.
            return DefaultResult(function.Returns);
        }

        var p = World.Profile;
        if (p is null)
            return Invoke(f, thread, function, args);

        // Elapsed milliseconds add up per function under the key "fn " plus its name. For example,
        // a tick difference of Frequency/500 adds 2 ms.
        long t = System.Diagnostics.Stopwatch.GetTimestamp();
        var r2 = Invoke(f, thread, function, args);
        string key = "fn " + function.Name;
        p[key] = p.GetValueOrDefault(key) + (System.Diagnostics.Stopwatch.GetTimestamp() - t) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        return r2;
    }

    /// <summary>
    /// A C# exception is a defect in the *host*, not an error in the script;
    /// it is surfaced as a script error.
    /// </summary>
    private object Invoke(Func<Call, object> impl, ScriptThread thread, NssFunction function, object[] args)
    {
        try
        {
            return impl(new Call { Host = this, Thread = thread, Function = function, Args = args });
        }
        catch (Exception e) when (e is not ScriptException and not ScriptThread.AbortSignal)
        {
            throw new ScriptException($"{function.Name}: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Plain types are handled here, and engine structures fall through to DefaultEngineValue.
    /// </summary>
    private object DefaultResult(NssType t) => t switch
    {
        NssType.Int => 0,
        NssType.Float => 0f,
        NssType.String => "",
        NssType.Object => ObjectInvalid,
        NssType.Vector => Vector3.Zero,
        NssType.Void => null,
        _ => DefaultEngineValue(t)
    };

    /// <summary>
    /// Each call returns a fresh empty value. The Effect's Type of -1 fails IsValid, and an
    /// unlisted type yields 0.
    /// </summary>
    public object DefaultEngineValue(NssType type) => type switch
    {
        NssType.Effect => new Effect { Type = -1 },
        NssType.Event => new ScriptEvent(),
        NssType.Location => Location.Invalid,
        NssType.Talent => new Talent { Type = -1 },
        NssType.ItemProperty => new ItemProperty(),
        NssType.SqlQuery => new SqlQuery(),
        NssType.Cassowary => new Cassowary(),
        NssType.Json => JsonValue.Null,
        _ => 0
    };

    /// <summary>
    /// NWScript's == on structure types is reference equality.
    /// </summary>
    public bool EngineEquals(NssType type, object a, object b) => type switch
    {
        NssType.Location => a is Location x && b is Location y && x == y,
        NssType.Json => Functions.JsonFunctions.DeepEquals(a as JsonValue, b as JsonValue),
        _ => a == b
    };
}
