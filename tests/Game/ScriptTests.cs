/*
 * Compiles NSS source against a short set of engine declarations and runs it in a world whose
 * script host logs into a list, checking results, locals stored on the caller, compile error texts
 * and runtime failures. NewWorld enables scripts with the parsed declarations and registers a
 * waypoint as the default caller; Compile asserts success and wraps the code in an NcsProgram. Run
 * returns the script's integer result, and a failed run sets LastRunFailed and writes an ERROR
 * line to the log.
 */
using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Compiler;

namespace WelleDex.Tests.Game;

/// <summary>
/// Scripts compiled by the project's NSS compiler and run by its VM through the world's script
/// host, against a few engine declarations written in the nwscript.nss form.
/// </summary>
public class ScriptTests
{
    /// <summary>
    /// These engine structures, the constant TRUE and these seven functions are all the engine
    /// declarations the scripts below rely on.
    /// </summary>
    private const string Declarations = """
        #define ENGINE_STRUCTURE_0 effect
        #define ENGINE_STRUCTURE_1 event
        #define ENGINE_STRUCTURE_2 location
        int TRUE = 1;
        int GetStringLength(string sString);
        string IntToString(int nInteger);
        void SetLocalInt(object oObject, string sVarName, int nValue);
        int GetLocalInt(object oObject, string sVarName);
        void DelayCommand(float fSeconds, action aActionToDelay);
        void SetLocalObject(object oObject, string sVarName, object oValue);
        object GetLastWeaponUsed(object oCreature = OBJECT_INVALID);
        """;

    /// <summary>
    /// The log list receives each line the script host writes; the waypoint tagged self is
    /// registered so its id can be passed to Run as the caller.
    /// </summary>
    private static (World World, Waypoint Self, List<string> Log) NewWorld()
    {
        var root = Path.Combine(Path.GetTempPath(), "welledex-script-tests");
        var world = new World(new ResMan(new GamePaths(root, root)));
        world.EnableScripts(NssDefinitions.Parse(Declarations));
        var log = new List<string>();
        world.Scripts!.Log = log.Add;
        var self = new Waypoint { Tag = "self" };
        world.Register(self);
        return (world, self, log);
    }

    private static NcsProgram Compile(World world, string source)
    {
        // On failure the code is null and error holds the message, which becomes the assertion's
        // failure text.
        var code = NssCompiler.Compile(source, "test", world.Scripts!.Definitions, null, out var error);
        Assert.True(code != null, error);
        return new NcsProgram("test", code!);
    }

    [Theory]
    [InlineData(-1)] // interpreted
    [InlineData(0)]  // compiled to IL on the first run
    public void CompiledScriptRunsAndCallsEngineFunctions(int jitThreshold)
    {
        var (world, self, _) = NewWorld();
        world.Scripts!.VM.JitThreshold = jitThreshold;
        // With background compiling off, compilation finishes inside Run, so CompiledPrograms can
        // be checked right after it.
        world.Scripts.VM.BackgroundCompile = false;
        // The loop adds 0, 1, 2 and 4, skipping 3, for 7; case 7 adds nBase for 10, stored as sum;
        // the result is Twice(10) = 20, plus 3 for "abc", plus p.a = 2, giving 25.
        var program = Compile(world, """
            int nBase = 3;
            struct Pair { int a; string b; };
            int Twice(int n) { return n * 2; }
            int StartingConditional()
            {
                struct Pair p; p.a = 2; p.b = "abc";
                int i, sum = 0;
                for (i = 0; i < 5; i++) { if (i == 3) continue; sum += i; }
                switch (sum) { case 7: sum = sum + nBase; break; default: sum = -1; }
                SetLocalInt(OBJECT_SELF, "sum", sum);
                return Twice(GetLocalInt(OBJECT_SELF, "sum")) + GetStringLength(p.b) + p.a;
            }
            """);

        int result = world.Scripts.Run(program, "test", self.Id);

        Assert.False(world.Scripts.LastRunFailed);
        Assert.Equal(10, self.Locals.Ints["sum"]);
        Assert.Equal(25, result);
        // One program is compiled when the JIT is on, none when interpreting.
        Assert.Equal(jitThreshold >= 0 ? 1 : 0, world.Scripts.VM.CompiledPrograms);
    }

    [Fact]
    public void DelayedCommandRunsLaterWithItsCapturedGlobalsAndLocals()
    {
        var (world, self, _) = NewWorld();
        // nGlobal and nLocal are read when the delayed call runs after main has returned, so both
        // values must travel with the command.
        var program = Compile(world, """
            int nGlobal = 40;
            void Store(int n) { SetLocalInt(OBJECT_SELF, "late", nGlobal + n); }
            void main() { int nLocal = 2; DelayCommand(0.0, Store(nLocal)); }
            """);

        world.Scripts!.Run(program, "test", self.Id);
        // Even a 0.0 delay does not run inside Run; it waits for the world's event step.
        Assert.False(self.Locals.Ints.ContainsKey("late"));
        world.RunEventsBeforeUpdate();

        // 40 from the global plus 2 from the local.
        Assert.Equal(42, self.Locals.Ints["late"]);
    }

    [Fact]
    public void UnsetEngineStructuresStartAsTheEngineDefault()
    {
        var (world, self, _) = NewWorld();
        // Two unset locations compare equal, so the conditional returns 1.
        var program = Compile(world, "int StartingConditional() { location a; location b; return a == b; }");

        Assert.Equal(1, world.Scripts!.Run(program, "test", self.Id));
    }

    /// <summary>
    /// Messages carry the script name and, when tied to a line, its number in parentheses; the
    /// missing-entry error has no line.
    /// </summary>
    [Theory]
    [InlineData("void main() { int x = \"text\"; }", "test(1): ERROR: MISMATCHED TYPES")]
    [InlineData("void main() {\n  int x;\n  int x;\n}", "test(3): ERROR: VARIABLE ALREADY USED WITHIN SCOPE")]
    [InlineData("void main() { Missing(); }", "test(1): ERROR: UNDEFINED IDENTIFIER (Missing)")]
    [InlineData("int Helper() { return 1; }", "test: ERROR: NO FUNCTION MAIN OR STARTINGCONDITIONAL IN SCRIPT")]
    [InlineData("int main() { return 1; }", "test(1): ERROR: MAIN MUST RETURN VOID")]
    [InlineData("int f(int a);\nfloat f(int a) { return 1.0; }\nvoid main() { }", "test(2): ERROR: FUNCTION IMPLEMENTATION AND DEFINITION DIFFER")]
    public void CompileErrorIsReportedWithFileAndLine(string source, string expected)
    {
        var code = NssCompiler.Compile(source, "test", NssDefinitions.Parse(Declarations), null, out var error);

        Assert.Null(code);
        Assert.Equal(expected, error);
    }

    [Fact]
    public void ChunkCompiledForMainOnlyRejectsAConditional()
    {
        var defs = NssDefinitions.Parse(Declarations);

        // With mainOnly, StartingConditional does not count as an entry point, and the message
        // names main alone.
        Assert.Null(NssCompiler.Compile("int StartingConditional() { return 1; }", "Chunk", defs, null, out var error, mainOnly: true));
        Assert.Equal("Chunk: ERROR: NO FUNCTION MAIN IN SCRIPT", error);
    }

    /// <summary>
    /// Division by zero and an endless loop both end the run: Run returns 0, LastRunFailed is set
    /// and the log gets the ERROR line.
    /// </summary>
    [Theory]
    [InlineData("void main() { int z = 0; SetLocalInt(OBJECT_SELF, \"r\", 1 / z); }", ScriptThread.DivideByZero)]
    [InlineData("void main() { while (TRUE) { } }", ScriptException.TooManyInstructions)]
    public void RuntimeErrorStopsTheScriptAndIsLogged(string source, string message)
    {
        var (world, self, log) = NewWorld();
        var program = Compile(world, source);

        Assert.Equal(0, world.Scripts!.Run(program, "test", self.Id));

        Assert.True(world.Scripts.LastRunFailed);
        // The division fails before SetLocalInt runs, so r is never stored.
        Assert.False(self.Locals.Ints.ContainsKey("r"));
        Assert.Contains(log, l => l.Contains("ERROR: " + message));
    }

    [Fact]
    public void UnsignedRightShiftFillsWithZeros()
    {
        var (world, self, _) = NewWorld();
        // As a 32-bit int, -8 is 0xFFFFFFF8; shifting in zeros by 28 leaves 0xF = 15, where a
        // sign-filling shift would give -1.
        var program = Compile(world, "int StartingConditional() { int a = -8; return a >>> 28; }");

        Assert.Equal(15, world.Scripts!.Run(program, "test", self.Id));
    }

    [Fact]
    public void LastWeaponUsedWithoutAnArgumentIsTheCallersWeapon()
    {
        var (world, _, _) = NewWorld();
        var sword = new Item();
        world.Register(sword);
        var creature = new Creature();
        creature.Equipment[EquipSlot.RightHand] = sword;
        world.Register(creature);
        // Called with its default argument, GetLastWeaponUsed returns the item in the calling
        // creature's right hand.
        var program = Compile(world, "void main() { SetLocalObject(OBJECT_SELF, \"w\", GetLastWeaponUsed()); }");

        // The creature's id, not the waypoint's, is the caller here.
        world.Scripts!.Run(program, "test", creature.Id);

        Assert.Equal(sword.Id, creature.Locals.Objects["w"]);
    }
}
