namespace WelleDex.Game.Scripting;

using System.Diagnostics;

/// <summary>One stack slot: an <c>int</c>, <c>float</c> or <c>object id</c> in
/// <see cref="I"/>, or a reference value in <see cref="R"/>.</summary>
public struct Cell
{
    /// <summary>
    /// Holds an int, the raw bits of a float, or an object id, so all three share one field.
    /// </summary>
    public int I;
    public float F => BitConverter.Int32BitsToSingle(I);
    public object? R;

    public static Cell Int(int v) => new() { I = v };
    /// <summary>
    /// The float is kept by bit pattern, so Float(x).F returns exactly x, NaN payloads included.
    /// </summary>
    public static Cell Float(float v) => new() { I = BitConverter.SingleToInt32Bits(v) };
    /// <summary>
    /// The cast keeps the bits: ids at or above 0x80000000 read back negative through I.
    /// </summary>
    public static Cell Obj(uint id) => new() { I = (int)id };
    public static Cell Ref(object? r) => new() { R = r };
}

/// <summary>
/// Frozen mid-execution state of a STORE_STATE'd activation: everything needed to
/// resume it at a later point in time.
/// </summary>
public sealed class ScriptSituation
{
    public required NcsProgram Program;
    /// <summary>Offset to resume the activation at.</summary>
    public required int ResumeIp;
    /// <summary>Global state taken at the STORE_STATE instruction.</summary>
    public required Cell[] Globals;
    /// <summary>Locals taken at the STORE_STATE instruction.</summary>
    public required Cell[] Locals;
    /// <summary>OBJECT_SELF of the storing thread.</summary>
    public required uint Self;

    /// <summary>Source script name, for diagnostics.</summary>
    public string ScriptName => Program.Name;
}

/// <summary>Raised when a script fails or is aborted.</summary>
public sealed class ScriptException : Exception
{
    public const string TooManyInstructions = "TOO MANY INSTRUCTIONS";

    public ScriptException(string message) : base(message) { }

    public bool AbortsCallers { get; init; }
}

/// <summary>
/// Executes <see cref="NcsProgram"/>s over a typed operand stack.
/// </summary>
public sealed class ScriptVM
{
    /// <summary>The default for <see cref="InstructionLimit"/>.</summary>
    public const int DefaultInstructionLimit = 0x100000;
    /// <summary>Maximum nested JSR/function-call depth.</summary>
    public const int MaxCallDepth = 124;
    public int InstructionsUsed;

    public readonly NssDefinitions Definitions;
    public readonly IScriptEngine Engine;

    public int LastConditionalResult;

    private int _compiledPrograms;
    /// <summary>Number of programs compiled so far.</summary>
    public int CompiledPrograms => Volatile.Read(ref _compiledPrograms);

    public int InstructionLimit = DefaultInstructionLimit;

    /// <summary>Per-program VM-entry count after which the program is compiled
    /// (<see cref="NcsProgram.Compiled"/>; failures are tracked by
    /// <see cref="NcsProgram.CompileFailed"/>). A negative value never compiles.</summary>
    public int JitThreshold = 8;

    /// <summary>Compile on a thread-pool thread while the calling run keeps interpreting;
    /// false compiles synchronously.</summary>
    public bool BackgroundCompile = true;

    /// <summary>
    /// Threads currently running, innermost last.
    /// </summary>
    public readonly List<ScriptThread> Running = new();

    /// <summary>Optional per-program census (keyed by program name): activations,
    /// instructions executed and milliseconds spent. Null disables it.</summary>
    public Dictionary<string, (int Activations, long Instructions, double ExecMs)>? Stats;

    public ScriptVM(NssDefinitions definitions, IScriptEngine engine)
    {
        Definitions = definitions;
        Engine = engine;
    }

    /// <summary>Executes a program from its entry point to RETN.</summary>
    public int Run(NcsProgram program, uint self)
    {
        var t = new ScriptThread(this, program, self);
        // The budget is reset only for the outermost run; a run started while another is running
        // counts against the same InstructionsUsed.
        if (Running.Count == 0) InstructionsUsed = 0;
        // Pushed here and popped in finally, so Running stays balanced when the script throws;
        // RemoveAt assumes runs end innermost first.
        Running.Add(t);
        try { Execute(t, 0); }
        finally { Running.RemoveAt(Running.Count - 1); }
        return t.ConditionalResult;
    }

    /// <summary>Resumes a STORE_STATE'd activation.</summary>
    public void Run(ScriptSituation s, uint self)
    {
        var t = new ScriptThread(this, s.Program, self);
        // Load runs before the push, so a failing load leaves Running unchanged.
        t.Load(s);
        if (Running.Count == 0) InstructionsUsed = 0;
        Running.Add(t);
        try { Execute(t, s.ResumeIp); }
        finally { Running.RemoveAt(Running.Count - 1); }
    }

    /// <summary>Drives one <see cref="ScriptThread"/>'s program, through its compiled form
    /// when one is available (<see cref="NcsProgram.Compiled"/>; promotion after
    /// <see cref="JitThreshold"/> runs) and through the interpreter otherwise.</summary>
    void Execute(ScriptThread t, int entry)
    {
        var program = t.Program;
        // Resumes count as entries too. With JitThreshold 8 the ninth entry triggers the compile,
        // and with 0 the first one does.
        program.Runs++;
        if (program.Compiled == null && !program.CompileFailed && !program.CompileQueued
            && JitThreshold >= 0 && program.Runs > JitThreshold)
        {
            // A program that calls SetJmp is never compiled.
            if (Definitions.ByName.TryGetValue("SetJmp", out var setJmp)
                && program.Instructions.Any(i => i.Op == (byte)NcsOp.ACTION && i.A == setJmp.Index))
                program.CompileFailed = true;
            else if (BackgroundCompile)
            {
                // Set before the task starts, so later entries do not queue a second compile while
                // this one is in flight.
                program.CompileQueued = true;
                // The calling run keeps interpreting while a worker compiles; the compiled
                // form is tried once on a throwaway thread before it is published.
                Task.Run(() =>
                {
                    try
                    {
                        var compiled = NcsCompiler.Compile(program);
                        // The trial call uses self 0 and entry int.MinValue; only ScriptException
                        // is ignored, and any other exception skips publishing and marks the
                        // program CompileFailed.
                        try { compiled(new ScriptThread(this, program, 0), int.MinValue); }
                        catch (ScriptException) { }
                        // Pairs with the Volatile.Read below so another thread sees a fully built
                        // delegate. Only later entries pick it up; the run that queued it keeps
                        // interpreting.
                        Volatile.Write(ref program.Compiled, compiled);
                        Interlocked.Increment(ref _compiledPrograms);
                    }
                    catch (Exception)
                    {
                        // The compiler bailed on a shape it does not cover: keep interpreting.
                        program.CompileFailed = true;
                    }
                });
            }
            else
            {
                try
                {
                    // Compiled synchronously, so this same entry already runs the compiled form.
                    program.Compiled = NcsCompiler.Compile(program);
                    Interlocked.Increment(ref _compiledPrograms);
                }
                catch (Exception)
                {
                    // The compiler model bailed on a shape it does not cover: keep interpreting.
                    program.CompileFailed = true;
                }
            }
        }
        // No timestamp is taken when Stats is off; finally checks Stats again before using it.
        var timer = Stats != null ? Stopwatch.GetTimestamp() : 0L;
        try
        {
            var compiled = Volatile.Read(ref program.Compiled);
            if (compiled != null)
            {
                t.RunsCompiled = true;
                compiled(t, entry);
            }
            else
                t.Interpret(entry);
        }
        catch (ScriptThread.AbortSignal)
        {
        }
        catch (Exception e) when (e is not ScriptException && e is not OutOfMemoryException)
        {
            // Other failures are rethrown as ScriptException carrying the original type name and
            // message; OutOfMemoryException passes through. An AbortSignal ends the run silently.
            throw new ScriptException($"{e.GetType().Name}: {e.Message}");
        }
        finally { if (Stats != null)
        {
            // The first entry starts from (0, 0, 0). Failed runs are recorded too. For example,
            // 25,000 ticks at a frequency of 10,000,000 adds 2.5 ms.
            var (a, n, ms) = Stats.GetValueOrDefault(program.Name);
            Stats[program.Name] = (a + 1, n + t.InstructionsExecuted, ms + (Stopwatch.GetTimestamp() - timer) * 1000.0 / Stopwatch.Frequency);
        } }
    }
}
