using System.Buffers.Binary;
using System.Runtime.InteropServices;
using WelleDex.Aurora;
using static WelleDex.Aurora.Text;

namespace WelleDex.Game.Scripting.Compiler;

/// Generates NCS (Aurora Engine nwscript bytecode) from the engine's own parsed AST.
public sealed partial class NssCodeGen
{
    /// <summary>
    /// Each call uses a fresh instance, so no state is shared between compilations.
    /// </summary>
    public static byte[] Generate(NssDefinitions defs, List<Node> decls, string file, bool mainOnly = false) =>
        new NssCodeGen(defs).Program(decls, file, mainOnly);

    private NssCodeGen(NssDefinitions defs) => _defs = defs;

    // ------------------------------------------------------------------ layout / env

    private readonly NssDefinitions _defs;
    private readonly List<byte> _code = [];
    private readonly Dictionary<string, StructLayout> _structs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Function> _functions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Var> _globals = new(StringComparer.Ordinal);
    /// Constant globals' initializer expressions, so switch() can evaluate `case MY_CONST:` at compile time.
    private readonly Dictionary<string, Expr> _constGlobals = new(StringComparer.Ordinal);
    private int _globalsSize;
    private bool _inGlobals;
    private Function? _fn;
    private int _sp;
    private readonly List<Dictionary<string, Var>> _scopes = [];
    private readonly List<(Label Break, Label? Continue, int Frame)> _loops = [];
    /// Engine builtin defaults are synthetic Exprs; cache by (function,index) so ParseExpression
    /// runs once per default instead of every call.
    private readonly Dictionary<string, Expr?> _engineDefaults = new();

    /// A function compiled (or being compiled), with its jump targets. Forward calls are allowed:
    /// a function is queued the first time it's called and its body emitted afterwards.
    private sealed class Function
    {
        public required string Name;
        public required CType Returns;
        public required List<(CType Type, string Name, Expr? Default)> Params;
        public FunctionDecl? Body;
        public readonly Label Entry = new(), Exit = new();
        public int ParamsSize => Params.Sum(p => p.Type.Size);
    }
    private readonly Queue<Function> _pending = new();
    private readonly HashSet<Function> _queued = [];

    /// A jump target: its position once marked, and the jumps still waiting for it.
    private sealed class Label
    {
        /// <summary>
        /// -1 means the label has not been marked yet.
        /// </summary>
        public int Pos = -1;
        public readonly List<int> Uses = [];
    }

    /// A variable's slot: a stack position for a local or parameter, a globals-block position for a global.
    private sealed class Var
    {
        public required CType Type;
        public required int Pos;
        public bool Global;
    }

    private static readonly Dictionary<string, byte> ArithOps = new() { ["+"] = 20, ["-"] = 21, ["*"] = 22, ["/"] = 23, ["%"] = 24 };
    private static readonly Dictionary<string, byte> IntOps = new() { ["|"] = 8, ["^"] = 9, ["&"] = 10, ["<<"] = 17, [">>"] = 18, [">>>"] = 19 };
    private static readonly Dictionary<string, byte> CompareOps = new() { [">="] = 13, [">"] = 14, ["<"] = 15, ["<="] = 16 };

    // ------------------------------------------------------------------ semantic types

    private CType Resolve(TypeRef t, Node at)
    {
        if (t.IsStruct)
            return _structs.TryGetValue(t.StructName, out var layout) ? CType.StructType(layout) : throw Error(at, "UNDEFINED STRUCTURE");
        switch (t.Name)
        {
            case "void": return CType.Void;
            case "int": return CType.Int;
            case "float": return CType.Float;
            case "string": return CType.String;
            case "object": return CType.Object;
            case "vector": return CType.Vector;
            case "action": return CType.Action;
            default:
                {
                    int idx = _defs.EngineStructures.IndexOf(t.Name);
                    if (idx < 0) throw Error(at, "VARIABLE DEFINED WITHOUT TYPE");
                    return CType.EngineType(t.Name, idx);
                }
        }
    }

    /// <summary>
    /// Engine-type enum values follow Action. Value 7 maps to EngineStructures[0], value 8 to [1],
    /// and so on.
    /// </summary>
    private CType FromNss(NssType t) => t switch
    {
        NssType.Void => CType.Void,
        NssType.Int => CType.Int,
        NssType.Float => CType.Float,
        NssType.String => CType.String,
        NssType.Object => CType.Object,
        NssType.Vector => CType.Vector,
        NssType.Action => CType.Action,
        _ => CType.EngineType(_defs.EngineStructures[(byte)t - 7], (byte)t - 7)
    };

    // ------------------------------------------------------------------ emission helpers

    private static NssCompileException Error(Node at, string message) => new(at.File, at.Line, message);
    /// <summary>
    /// A byte offset into the code being emitted. Label positions and jump offsets are measured in
    /// it.
    /// </summary>
    private int Here => _code.Count;

    private void Op(byte op, byte type) { _code.Add(op); _code.Add(type); }
    private void I32(int v) { Span<byte> bytes = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, v); _code.AddRange(bytes.ToArray()); }
    private void I16(int v) { Span<byte> bytes = stackalloc byte[2]; BinaryPrimitives.WriteInt16BigEndian(bytes, (short)v); _code.AddRange(bytes.ToArray()); }

    /// CPTOPSP: copy <paramref name="size"/> bytes from stack position <paramref name="pos"/> onto the top of the stack.
    private void CpTopSp(int pos, int size) { Op(3, 1); I32(pos - _sp); I16(size); _sp += size; }
    /// CPDOWNSP: copy <paramref name="size"/> bytes from the top of the stack down to an absolute position.
    private void CpDownSp(int pos, int size) { Op(1, 1); I32(pos - _sp); I16(size); }
    /// CPTOPBP/CPDOWNBP address the globals block, relative to BP.
    private void CpTopBp(int pos, int size) { Op(39, 1); I32(pos - _globalsSize); I16(size); _sp += size; }
    private void CpDownBp(int pos, int size) { Op(38, 1); I32(pos - _globalsSize); I16(size); }
    /// MOVSP with a negative argument frees locals above SP.
    private void MovSp(int bytes) { if (bytes == 0) return; Op(27, 0); I32(-bytes); _sp -= bytes; }
    /// Frees locals without tracking SP (used on `return`, after which any further code is unreachable).
    private void PopFor(int bytes) { if (bytes != 0) { Op(27, 0); I32(-bytes); } }

    private void Jump(byte op, Label l)
    {
        int at = Here;
        Op(op, 0); I32(0);
        // A label marked earlier is patched at once. Otherwise the jump's position waits in Uses
        // until Mark fills it in, so forward jumps are written with a zero offset first.
        if (l.Pos >= 0) Patch(at, l.Pos); else l.Uses.Add(at);
    }

    private void Mark(Label l)
    {
        l.Pos = Here;
        foreach (int at in l.Uses) Patch(at, l.Pos);
        l.Uses.Clear();
    }

    /// <summary>
    /// The stored offset is relative to the start of the jump instruction, not its end, and goes
    /// after the two opcode/type bytes. A jump at byte 100 to a label at 140 stores 40; a backward
    /// jump from 140 to 100 stores -40.
    /// </summary>
    private void Patch(int at, int target) =>
        BinaryPrimitives.WriteInt32BigEndian(CollectionsMarshal.AsSpan(_code).Slice(at + 2), target - at);

    /// RSADD-family: reserve stack space for a value of type <paramref name="t"/> (after this SP is that much higher).
    private void RsAdd(CType t)
    {
        if (t.Size == 0) return;
        // A struct is reserved field by field, each cell with its own type byte.
        if (t.Struct is not null) { foreach (var f in t.Struct.Fields) RsAdd(f.Type); return; }
        Op(2, (byte)Cell(t)); _sp += 4;
    }

    /// RSADD type byte for a cell-sized value.
    private static int Cell(CType t) => t == CType.Int ? 3 : t == CType.Float ? 4 : t == CType.String ? 5 : t == CType.Object ? 6 : 16 + t.Engine;

    private void ConstInt(int v) { Op(4, 3); I32(v); _sp += 4; }
    /// <summary>
    /// The float's IEEE bits are written as a big-endian int.
    /// </summary>
    private void ConstFloat(float v) { Op(4, 4); I32(System.BitConverter.SingleToInt32Bits(v)); _sp += 4; }
    /// <summary>
    /// The string is encoded as Windows-1252 and written with a 16-bit big-endian length prefix.
    /// </summary>
    private void ConstString(string s) { var b = Windows1252.GetBytes(s); Op(4, 5); I16(b.Length); _code.AddRange(b); _sp += 4; }
    private void ConstObject(int v) { Op(4, 6); I32(v); _sp += 4; }

    // ------------------------------------------------------------------ statements

    private void FunctionBody(Function f)
    {
        // Positions inside a function are relative to its frame base, where SP was on entry.
        _fn = f; _sp = 0;
        _scopes.Clear(); _loops.Clear();
        Mark(f.Entry);
        var paramScope = new Dictionary<string, Var>(StringComparer.Ordinal);
        int pos = 0;
        foreach (var p in f.Params)
        {
            // Parameters get negative frame positions, counting down from 0 in declaration order.
            // The caller pushes arguments last-first, so the first parameter ends up nearest the
            // frame base. For (int a, vector v), a is at -4 and v at -16.
            pos -= p.Type.Size;
            if (!paramScope.TryAdd(p.Name, new Var { Type = p.Type, Pos = pos })) throw Error(f.Body!, "VARIABLE ALREADY USED WITHIN SCOPE");
        }
        _scopes.Add(paramScope);
        var b = f.Body!.Body!;
        Block(b.Body, newScope: true);
        if (f.Returns != CType.Void && !AlwaysReturns(b)) throw Error(b, "NOT ALL CONTROL PATHS RETURN A VALUE");
        // The callee removes its own parameters before RETN, so after the call the caller is left
        // with only the return slot.
        Mark(f.Exit); PopFor(f.ParamsSize); Op(0x20, 0);
    }

    /// Does control flow out of <paramref name="s"/> only via an explicit `return`? Used to
    /// validate that a non-void function returns a value on every path.
    private static bool AlwaysReturns(Stmt s) => s switch
    {
        ReturnStmt => true,
        BlockStmt b => b.Body.Any(AlwaysReturns),
        IfStmt i => i.Else is not null && AlwaysReturns(i.Then) && AlwaysReturns(i.Else),
        _ => false
    };

    /// A `{...}` block; with <paramref name="newScope"/> its declarations get a scope of their own.
    /// Its locals are freed at the end.
    private void Block(List<Stmt> body, bool newScope)
    {
        int mark = _sp;
        if (newScope) _scopes.Add(new Dictionary<string, Var>(StringComparer.Ordinal));
        foreach (var s in body) Statement(s);
        if (newScope) _scopes.RemoveAt(_scopes.Count - 1);
        // This frees whatever the block pushed, even when newScope is false.
        MovSp(_sp - mark);
    }

    private void Statement(Stmt s)
    {
        switch (s)
        {
            case BlockStmt b: Block(b.Body, newScope: true); break;
            case EmptyStmt: break;
            case VarDeclStmt d:
                {
                    var type = Resolve(d.Type, d);
                    if (type == CType.Void || type == CType.Action) throw Error(d, "VARIABLE DEFINED WITHOUT TYPE");
                    foreach (var (name, init, line) in d.Vars)
                    {
                        var scope = _scopes[^1];
                        // The error reports the line of this particular variable, not the line of
                        // the declaration statement.
                        if (scope.ContainsKey(name)) throw new NssCompileException(d.File, line, "VARIABLE ALREADY USED WITHIN SCOPE");
                        int pos = _sp;
                        RsAdd(type);          // reserve the slot (RSADD initializes it to zero; non-zero explicit initializers are assigned below)
                        scope[name] = new Var { Type = type, Pos = pos };
                        if (init is not null)
                        {
                            Convert(Expression(init), type, init);
                            CpDownSp(pos, type.Size);
                            MovSp(type.Size);  // pop the value (it sits on the stack within the slot's reserved area)
                        }
                    }
                    break;
                }
            // A void expression has size 0, which makes the pop a no-op.
            case ExprStmt e: MovSp(Expression(e.Expr).Size); break;  // statement expression evaluates and discards its value
            case IfStmt i:
                {
                    Condition(i.Cond);
                    var end = new Label();
                    // Jump does not track SP, so the condition cell the JZ consumes is removed
                    // from tracking here.
                    Jump(0x1F, end); _sp -= 4;   // JZ end (consumes cond)
                    Statement(i.Then);
                    if (i.Else is not null) { var afterElse = new Label(); Jump(0x1D, afterElse); Mark(end); Statement(i.Else); Mark(afterElse); }
                    else Mark(end);
                    break;
                }
            case WhileStmt w:
                {
                    var condLabel = new Label();
                    var endLabel = new Label();
                    Mark(condLabel);
                    Condition(w.Cond);
                    Jump(0x1F, endLabel); _sp -= 4;
                    // The frame is recorded after the condition is popped. `break` and `continue`
                    // pop back to the depth the body started at.
                    _loops.Add((endLabel, condLabel, _sp));
                    Statement(w.Body);
                    _loops.RemoveAt(_loops.Count - 1);
                    Jump(0x1D, condLabel);
                    Mark(endLabel);
                    break;
                }
            case DoStmt w:
                {
                    var top = new Label();
                    var continueTarget = new Label();
                    var endLabel = new Label();
                    Mark(top);
                    _loops.Add((endLabel, continueTarget, _sp));
                    Statement(w.Body);
                    _loops.RemoveAt(_loops.Count - 1);
                    // In a do-loop, `continue` goes to the condition test, not back to the top of
                    // the body.
                    Mark(continueTarget);
                    Condition(w.Cond);
                    Jump(0x1F, endLabel); _sp -= 4;
                    Jump(0x1D, top);
                    Mark(endLabel);
                    break;
                }
            case ForStmt f:
                {
                    if (f.Init is not null) MovSp(Expression(f.Init).Size);  // init isn't scoped to the loop body
                    var condLabel = new Label();
                    var continueTarget = new Label();
                    var endLabel = new Label();
                    Mark(condLabel);
                    // With no condition the loop only leaves through `break` or `return`.
                    if (f.Cond is not null) { Condition(f.Cond); Jump(0x1F, endLabel); _sp -= 4; }
                    _loops.Add((endLabel, continueTarget, _sp));
                    Statement(f.Body);
                    _loops.RemoveAt(_loops.Count - 1);
                    // In a for-loop, `continue` runs the step expression before testing the
                    // condition again.
                    Mark(continueTarget);
                    if (f.Step is not null) MovSp(Expression(f.Step).Size);
                    Jump(0x1D, condLabel);
                    Mark(endLabel);
                    break;
                }
            case SwitchStmt sw: Switch(sw); break;
            case CaseStmt c: throw Error(c, "CASE STATEMENT OUTSIDE OF SWITCH");
            case BreakStmt bs:
                {
                    // The innermost entry may be a switch as well as a loop, so `break` also
                    // leaves a switch.
                    if (_loops.Count == 0) throw Error(bs, "BREAK OUTSIDE OF LOOP OR CASE STATEMENT");
                    var (break_, _, frame) = _loops[^1];
                    // PopFor emits the pops without changing _sp, because the enclosing blocks
                    // still free their own locals on the normal path after this jump.
                    PopFor(_sp - frame);
                    Jump(0x1D, break_);
                    break;
                }
            case ContinueStmt cs:
                {
                    // Switch entries have no continue target, so `continue` inside a switch goes
                    // to the nearest enclosing loop instead.
                    int idx = _loops.FindLastIndex(l => l.Continue is not null);
                    if (idx < 0) throw Error(cs, "CONTINUE OUTSIDE OF LOOP STATEMENT");
                    var (_, continueTarget, frame) = _loops[idx];
                    PopFor(_sp - frame);
                    Jump(0x1D, continueTarget!);
                    break;
                }
            case ReturnStmt r:
                {
                    var ret = _fn!.Returns;
                    if (r.Value is null)
                    {
                        if (ret != CType.Void) throw Error(r, "RETURN TYPE AND FUNCTION TYPE MISMATCHED");
                        // A void return frees every local down to the frame base. Exit then frees
                        // the parameters.
                        PopFor(_sp);
                    }
                    else
                    {
                        if (ret == CType.Void) throw Error(r, "RETURN TYPE AND FUNCTION TYPE MISMATCHED");
                        Convert(Expression(r.Value), ret, r.Value, "RETURN TYPE AND FUNCTION TYPE MISMATCHED");
                        // The caller reserved the return slot before pushing the arguments, so it
                        // sits just below the parameters. With 8 bytes of parameters and an int
                        // result, that is frame position -12.
                        CpDownSp(-(_fn.ParamsSize + ret.Size), ret.Size);  // write the return value where the caller expects it
                        PopFor(_sp);
                        _sp -= ret.Size;  // (logically; the code after `return` is unreachable)
                    }
                    Jump(0x1D, _fn.Exit);
                    break;
                }
            default: throw Error(s, "UNKNOWN STATE IN COMPILER");
        }
    }

    /// switch/case: a chain of tests against the switched-on value, ahead of all the case bodies,
    /// which are compiled in place as if nested directly in the switch (so `break` works and a
    /// failed match just falls through the whole body, same as NWScript).
    private void Switch(SwitchStmt sw)
    {
        if (Expression(sw.Value) != CType.Int) throw Error(sw, "SWITCH MUST EVALUATE TO AN INTEGER");

        // (case stmt, its body label, its constant value or null for `default`)
        var cases = new List<(CaseStmt node, Label body, int? value)>();
        // Only case labels directly in the switch body are collected. A case nested in an inner
        // block reaches Statement and is rejected there.
        foreach (var c in sw.Body.OfType<CaseStmt>())
        {
            // A case value must fold to an int at compile time. Division or modulo by zero does
            // not fold, so such a case is rejected.
            int? value = c.Value is null ? null : ConstantInt(c.Value) ?? throw Error(c, "CASE PARAMETER NOT A CONSTANT INTEGER");
            if (value is null && cases.Any(x => x.value is null)) throw Error(c, "MULTIPLE DEFAULT STATEMENTS WITHIN SWITCH");
            if (value is not null && cases.Any(x => x.value == value)) throw Error(c, "MULTIPLE CASE CONSTANT STATEMENTS WITHIN SWITCH");
            cases.Add((c, new Label(), value));
        }
        var endLabel = new Label();

        // The switched-on value stays on the stack while each case compares a copy of it; it is
        // popped once, after the end label.
        foreach (var (_, body, value) in cases.Where(c => c.value is not null))
        {
            CpTopSp(_sp - 4, 4);          // duplicate the selector
            ConstInt(value!.Value);
            Op(11, 32); _sp -= 4;           // EQ int -> bool
            // Opcode 37 jumps when the comparison is non-zero and consumes that result, hence the
            // extra 4-byte drop.
            Jump(37, body); _sp -= 4;       // jump to the case body on a match
        }
        // The default case's label, or endLabel when the switch has no default.
        var defaultTarget = cases.FirstOrDefault(c => c.value is null).body ?? endLabel;
        Jump(0x1D, defaultTarget);          // no constant case matched: `default:` if any, else fall through past end

        // The frame recorded here includes the selector. `break` therefore pops only what a case
        // body pushed, and the selector is popped once after the end label.
        _loops.Add((endLabel, null, _sp));        // `break;` inside a switch is a plain jump to end, not after popping anything
        _scopes.Add(new Dictionary<string, Var>(StringComparer.Ordinal));
        int mark = _sp;                        // same per-case-region scoping rule as Block.
        foreach (var s in sw.Body)
            if (s is CaseStmt c)
            {
                // Every case label must be reached with the stack at its start-of-body depth. A
                // local declared in an earlier case region would otherwise be skipped over when
                // jumping straight to this label.
                if (_sp != mark) throw Error(c, "JUMPING OVER DECLARATION STATEMENTS CASE DISALLOWED");
                Mark(cases.First(x => ReferenceEquals(x.node, c)).body);
            }
            else Statement(s);
        MovSp(_sp - mark);
        _scopes.RemoveAt(_scopes.Count - 1);
        _loops.RemoveAt(_loops.Count - 1);

        Mark(endLabel);
        MovSp(4);                               // pop the doubled selector
    }

    private void Condition(Expr e) { if (Expression(e) != CType.Int) throw Error(e, "NON INTEGER EXPRESSION WHERE INTEGER REQUIRED"); }

    /// Fold a compile-time-constant integer expression (literals, unary minus, and +,-,*,/,%,&,|,^,<<
    /// of same), or null if it's any other shape (a call, variable, ...). Used for switch/case labels,
    /// which NWScript requires to be constants.
    private int? ConstantInt(Expr e) => e switch
    {
        IntLit i => i.Value,
        UnaryExpr { Op: "-" } u => ConstantInt(u.Operand) is { } n ? -n : null,
        NameExpr { Name: var name } when Lookup(name) is { Global: true } && _constGlobals.TryGetValue(name, out var init) => ConstantInt(init),
        NameExpr { Name: var name } when Lookup(name) is null && Constant(name) is int c => c,
        BinaryExpr b when ConstantInt(b.Left) is { } l && ConstantInt(b.Right) is { } r => b.Op switch
        {
            "+" => l + r,
            "-" => l - r,
            "*" => l * r,
            "|" => l | r,
            "&" => l & r,
            "^" => l ^ r,
            "<<" => l << r,
            "/" when r != 0 => l / r,
            "%" when r != 0 => l % r,
            _ => null
        },
        _ => null
    };

    /// A preprocessor-constant reference: folds literal Int/Float/String definitions and constant
    /// expressions referencing other constant names.
    private readonly Dictionary<string, object?> _constants = new(StringComparer.Ordinal);

    private object? Constant(string name)
    {
        if (_constants.TryGetValue(name, out var cached)) return cached;
        // The name is cached as null before folding. A constant that refers to itself folds to
        // null instead of recursing forever, and Name then reports it as undefined.
        _constants[name] = null; // cycle guard: a name referenced while folding itself
        if (!_defs.Constants.TryGetValue(name, out var c)) return null;
        var value = Evaluate(NssParser.ParseExpression(c.Value, _defs.EngineStructures));
        // A float constant written as an int literal is stored as a float, so a value of 1 becomes
        // 1.0f.
        if (c.Type == NssType.Float && value is int i) value = (float)i;
        _constants[name] = value;
        return value;
    }

    /// Fold a literal/constant expression to Int, Float, or String (or null).
    private object? Evaluate(Expr e) => e switch
    {
        IntLit i => i.Value,
        FloatLit f => f.Value,
        StringLit s => s.Value,
        NameExpr { Name: var name } => Constant(name),
        UnaryExpr { Op: "-" } u => Evaluate(u.Operand) is int n ? -n : Evaluate(u.Operand) is float fl ? -fl : null,
        BinaryExpr { Left: var l, Right: var r, Op: var op } => Evaluate(l) is int a && Evaluate(r) is int b ? op switch
        {
            "+" => a + b,
            "-" => a - b,
            "*" => a * b,
            "|" => a | b,
            "&" => a & b,
            "^" => a ^ b,
            "<<" => a << b,
            "/" when b != 0 => a / b,
            "%" when b != 0 => a % b,
            _ => null
        } : null,
        _ => null
    };

    private static int ParseIntConstant(string v)
    {
        v = v.Trim();
        bool neg = v.StartsWith('-'); if (neg) v = v[1..].Trim();
        // Hex is parsed as unsigned and then reinterpreted, so 0xFFFFFFFF gives -1. A leading
        // minus is handled separately, so "-0x10" gives -16.
        int n = v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? (int)uint.Parse(v[2..], System.Globalization.NumberStyles.HexNumber) : int.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
        return neg ? -n : n;
    }

    // ------------------------------------------------------------------ scopes

    private Var? Lookup(string name)
    {
        // The innermost scope wins, so locals shadow outer locals and globals.
        for (int i = _scopes.Count - 1; i >= 0; i--) if (_scopes[i].TryGetValue(name, out var v)) return v;
        return _globals.GetValueOrDefault(name);
    }

    /// Checks that a value of type <paramref name="got"/> can be used where <paramref name="want"/>
    /// is expected: exact match only.
    private void Convert(CType got, CType want, Node at, string message = "MISMATCHED TYPES")
    {
        // Exact type identity only. There is no promotion between int and float, and no conversion
        // between engine types.
        if (!got.Same(want)) throw Error(at, message);
    }

    // ------------------------------------------------------------------ expressions

    private CType Expression(Expr e)
    {
        switch (e)
        {
            case IntLit i: ConstInt(i.Value); return CType.Int;
            case FloatLit f: ConstFloat(f.Value); return CType.Float;
            case StringLit s: ConstString(s.Value); return CType.String;
            case ObjectLit o: ConstObject(o.Self ? 0 : 1); return CType.Object;  // OBJECT_SELF = 0, OBJECT_INVALID = 1
            case VectorLit v:
                // An int literal component is pushed as a float. X, Y and Z are pushed in that
                // order, giving a 12-byte vector.
                foreach (var x in new Expr[] { v.X, v.Y, v.Z }) { if (x is IntLit i)  ConstFloat(i.Value); else if (Expression(x) != CType.Float) throw Error(x, "MISMATCHED TYPES"); }
                return CType.Vector;
            case NameExpr n: return Name(n);
            case CallExpr c: return Call(c);
            case MemberExpr m: return Member(m);
            case UnaryExpr u: return Unary(u);
            case IncDecExpr d: return IncDec(d);
            case BinaryExpr b: return Binary(b);
            case AssignExpr a: return Assign(a);
            case CondExpr c:  // cond ? a : b
                {
                    Condition(c.Cond);                         // cond
                    var elseLabel = new Label();
                    var endLabel = new Label();
                    Jump(0x1F, elseLabel); _sp -= 4;           // JZ else (consumes cond)
                    // The depth after the condition is popped and before either branch runs.
                    int branch = _sp;                          // both branches must leave the same net stack effect
                    var thenType = Expression(c.Then);
                    Jump(0x1D, endLabel);
                    // The else branch starts from the same depth as the then branch did. This way
                    // the result is counted once, not twice.
                    _sp = branch;
                    Mark(elseLabel);
                    Convert(Expression(c.Else), thenType, c.Else);  // the JZ already decremented SP before either branch
                    Mark(endLabel);
                    return thenType;  // both arms must agree exactly
                }
            default: throw Error(e, "UNKNOWN STATE IN COMPILER");
        }
    }

    private CType Name(NameExpr n)
    {
        var v = Lookup(n.Name);
        if (v is not null)
        {
            Load((v, 0, v.Type));
            return v.Type;
        }
        switch (n.Name)
        {
            case "LOCATION_INVALID":
                // An engine-type constant whose payload is the int 0.
                Op(4, (byte)(16 + _defs.EngineStructures.IndexOf("location"))); I32(0);
                _sp += 4;
                return CType.EngineType("location", _defs.EngineStructures.IndexOf("location"));
            case "JSON_NULL" or "JSON_OBJECT" or "JSON_ARRAY" or "JSON_TRUE" or "JSON_FALSE" or "JSON_STRING":
                {
                    // String-valued json engine constants, pushed as a constant of the json engine type
                    // holding the text the constant stands for.
                    var engIdx = _defs.EngineStructures.IndexOf("json");
                    var text = n.Name switch { "JSON_NULL" => "null", "JSON_OBJECT" => "{}", "JSON_ARRAY" => "[]", "JSON_TRUE" => "true", "JSON_FALSE" => "false", _ => "\"\"" };
                    var bytes = System.Text.Encoding.ASCII.GetBytes(text);
                    Op(4, (byte)(16 + engIdx)); I16(bytes.Length); _code.AddRange(bytes); // CONSTS + engine type + length + bytes
                    _sp += 4;
                    return CType.EngineType("json", engIdx);
                }
        }
        // Anything that isn't declared in this script (a global or parameter) but IS a
        // nwscript.nss global constant.
        switch (Constant(n.Name))
        {
            case int i: ConstInt(i); return CType.Int;
            case float f: ConstFloat(f); return CType.Float;
            case string s: ConstString(s); return CType.String;
            default: throw Error(n, "UNDEFINED IDENTIFIER (" + n.Name + ")");
        }
    }

    /// A variable or a struct member of one: resolve to an addressable slot
    /// (base variable + byte offset + type), or null if the expression isn't addressable.
    private (Var v, int offset, CType type)? LValue(Expr e)
    {
        switch (e)
        {
            case NameExpr n: { var v = Lookup(n.Name); return v is null ? null : (v, 0, v.Type); }
            case MemberExpr m:
                {
                    var lv = LValue(m.Target);
                    if (lv is null) return null;
                    var s = lv.Value.type.Struct ?? throw Error(m, "LEFT OF STRUCTURE PART NOT STRUCTURE");
                    var f = s.Fields.FirstOrDefault(f => f.Name == m.Field);
                    // A missing field returns the default tuple, whose Name is null.
                    if (f.Name is null) throw Error(m, "UNDEFINED FIELD IN STRUCTURE");
                    // Nested members add up their offsets: a.b.c is at a's position plus b's
                    // offset plus c's offset.
                    return (lv.Value.v, lv.Value.offset + f.Offset, f.Type);
                }
            default: return null;
        }
    }

    /// Globals are addressed BP-relative, except while compiling the globals themselves.
    private void Load((Var v, int offset, CType type) lv) { if (lv.v.Global && !_inGlobals) CpTopBp(lv.v.Pos + lv.offset, lv.type.Size); else CpTopSp(lv.v.Pos + lv.offset, lv.type.Size); }
    private void Store((Var v, int offset, CType type) lv) { if (lv.v.Global && !_inGlobals) CpDownBp(lv.v.Pos + lv.offset, lv.type.Size); else CpDownSp(lv.v.Pos + lv.offset, lv.type.Size); }

    /// v.field: loaded straight from its slot when addressable; otherwise the whole struct value is
    /// evaluated and just that field is kept.
    private CType Member(MemberExpr m)
    {
        if (LValue(m) is { } lv) { Load(lv); return lv.type; }
        var t = Expression(m.Target);
        var s = t.Struct ?? throw Error(m, "LEFT OF STRUCTURE PART NOT STRUCTURE");
        var f = s.Fields.FirstOrDefault(f => f.Name == m.Field);
        if (f.Name is null) throw Error(m, "UNDEFINED FIELD IN STRUCTURE");
        // This is for a struct value that has no slot, such as a call result. The whole value is
        // on the stack and only the field's bytes are kept. A 12-byte struct with a 4-byte field
        // lowers SP by 8.
        Op(33, 1); I16(t.Size); I16(f.Offset); I16(f.Type.Size); // keep f.Type.Size bytes out of the top t.Size bytes
        _sp += f.Type.Size - t.Size;
        return f.Type;
    }

    private CType Unary(UnaryExpr u)
    {
        var t = Expression(u.Operand);
        switch (u.Op)
        {
            case "-" when t == CType.Int: Op(25, 3); return t;
            case "-" when t == CType.Float: Op(25, 4); return t;
            case "!" when t == CType.Int: Op(34, 3); return t;
            case "~" when t == CType.Int: Op(26, 3); return t;
            default: throw Error(u, "MISMATCHED TYPES");
        }
    }

    /// ++/-- on an int variable, incremented in place. Prefix: push the new value after the
    /// increment. Postfix: push the value first so the original survives underneath.
    private CType IncDec(IncDecExpr d)
    {
        var lv = LValue(d.Target) is { } v && v.type == CType.Int ? v : throw Error(d, "OPERAND MUST BE AN INTEGER LVALUE");
        bool glob = lv.v.Global && !_inGlobals;
        byte op = (byte)(d.Op == "++" ? (glob ? 41 : 36) : (glob ? 40 : 35));
        // For postfix, the old value is pushed before the in-place increment. The offset on the
        // next line is computed after that push, so it still addresses the variable.
        if (!d.Prefix) Load(lv);
        // The BP-relative forms (40/41) are used for globals outside the globals block, and the
        // SP-relative forms (35/36) otherwise. The operand is the variable's position relative to
        // the globals size or to the current SP.
        Op(op, 3); I32(glob ? lv.v.Pos + lv.offset - _globalsSize : lv.v.Pos + lv.offset - _sp);
        if (d.Prefix) Load(lv);
        return CType.Int;
    }

    private CType Binary(BinaryExpr b)
    {
        if (b.Op is "&&" or "||")
        {
            // Short-circuit: the first operand is pushed (LIFO stack, must be popped on every exit).
            Condition(b.Left);
            // The copy is what the JZ tests and pops, so the original left value stays underneath
            // as one operand or as the result.
            CpTopSp(_sp - 4, 4);                            // duplicate cond
            var eval = new Label();
            if (b.Op == "&&")
            {
                // Left was 0: the jump leaves that 0 as the whole result, with nothing from the
                // right side evaluated.
                Jump(0x1F, eval); _sp -= 4;                 // JZ eval: pops the dup; if cond==0 skip right-> keep original cond (0) as the result
                Condition(b.Right);                       // overwrite the original cond with right's value
                Op(6, 32); _sp -= 4;                        // LOGANDII (int): && of the two; pops the other operand
            }
            else
            {
                var evalRight = new Label();
                Jump(0x1F, evalRight); _sp -= 4;            // JZ: pops the dup, jumps when left is 0
                CpTopSp(_sp - 4, 4);                      // left != 0: re-duplicate the original cond and short-circuit-take it as the result
                var out_ = new Label();
                // On this path the stack holds the original left value plus its copy. Tracking
                // drops one cell here so the evalRight path starts from just the original. Both
                // paths then reach out_ with two ints, which LOGORII reduces to one.
                Jump(0x1D, out_); _sp -= 4;                 // RESULT: keep the re-duplicate (which holds the left's own value) as the answer
                Mark(evalRight);
                Condition(b.Right);                       // overwrite the original cond with right's value
                Mark(out_);                               // both paths leave exactly one int on the stack here
                Op(7, 32); _sp -= 4;                        // LOGORII (int): || of the two; pops the other operand
            }
            Mark(eval);
            return CType.Int;
        }

        var l = Expression(b.Left); var r = Expression(b.Right);
        return ApplyBinary(b.Op, l, r, b);
    }

    private CType ApplyBinary(string op, CType l, CType r, Node at)
    {
        int before = l.Size + r.Size;
        CType result; byte code; byte type;
        if (ArithOps.TryGetValue(op, out code))
        {
            // "+": string concatenation too.
            (type, result) = (l.Name, r.Name, op) switch
            {
                ("int", "int", _) => ((byte)32, CType.Int),
                ("int", "float", not "%") => ((byte)37, CType.Float),
                ("float", "int", not "%") => ((byte)38, CType.Float),
                ("float", "float", not "%") => ((byte)33, CType.Float),
                ("float", "vector", "*") => ((byte)60, CType.Vector),              // float * vector
                ("vector", "vector", "+" or "-") => ((byte)58, CType.Vector),     // vector op vector
                ("vector", "float", "*" or "/") => ((byte)59, CType.Vector),      // vector scaled/divided by a float
                ("string", "string", "+") => ((byte)35, CType.String),
                _ => throw Error(at, "MISMATCHED TYPES")
            };
            Op(code, type);
        }
        else if (IntOps.TryGetValue(op, out code))
        {
            if (l != CType.Int || r != CType.Int) throw Error(at, "MISMATCHED TYPES");
            Op(code, 32);
            result = CType.Int;
        }
        else if (CompareOps.TryGetValue(op, out code))
        {
            // Comparisons accept only int/int or float/float. Mixed int and float is rejected.
            byte t = l == CType.Int && r == CType.Int ? (byte)32
                   : l == CType.Float && r == CType.Float ? (byte)33
                   : throw Error(at, "MISMATCHED TYPES");
            Op(code, t);
            result = CType.Int;
        }
        else if (op is "==" or "!=")
        {
            if (!l.Same(r)) throw Error(at, "MISMATCHED TYPES");
            byte code2 = (byte)(op == "==" ? 11 : 12);
            // Struct equality compares raw bytes, so the instruction carries the struct's size.
            if (l.Struct is not null) { Op(code2, 36); I16(l.Size); }
            else Op(code2, l == CType.Int ? (byte)32 : l == CType.Float ? (byte)33 : l == CType.Object ? (byte)34 : l == CType.String ? (byte)35 : (byte)(48 + l.Engine));
            result = CType.Int;
        }
        else throw Error(at, "UNKNOWN STATE IN COMPILER");

        // Operands are replaced by the result. vector + vector takes 24 bytes to 12, so SP drops
        // by 12. int * float takes 8 bytes to 4.
        _sp += result.Size - before;
        return result;
    }

    /// `a = b`, or `a OP= b` as load, operate, check the type, store.
    private CType Assign(AssignExpr a)
    {
        var lv = LValue(a.Target) ?? throw Error(a, "OPERAND MUST BE AN LVALUE");
        if (a.Op == "=")
        {
            // CPDOWN leaves the assigned value on the stack, so an assignment is itself an
            // expression with a value. ExprStmt pops it.
            Convert(Expression(a.Value), lv.type, a);
            Store(lv);
            return lv.type;
        }
        Load(lv);
        var rv = Expression(a.Value);
        var result = ApplyBinary(a.Op[..^1], lv.type, rv, a);  // strip the '=' to get the plain operator's type rules
        // The operator's result must match the target exactly. For an int target, int += float
        // yields float and is rejected. For a float target, float += int is accepted.
        Convert(result, lv.type, a);
        Store(lv);
        return lv.type;
    }

    private CType Call(CallExpr c)
    {
        if (_functions.TryGetValue(c.Name, out var f))
        {
            if (c.Args.Count > f.Params.Count) throw Error(c, "DECLARATION DOES NOT MATCH PARAMETERS");
            int before = _sp;
            RsAdd(f.Returns);                                                 // value slot for the call's result
            // Arguments are pushed from the last parameter to the first, on top of the result
            // slot. Omitted trailing arguments take the parameter's default; one with no default
            // is an error.
            for (int i = f.Params.Count - 1; i >= 0; i--)
            {
                var arg = i < c.Args.Count ? c.Args[i] : f.Params[i].Default ?? throw Error(c, "DECLARATION DOES NOT MATCH PARAMETERS");
                Argument(arg, f.Params[i].Type, c);
            }
            if (f.Body?.Body is null) throw Error(c, "FUNCTION DEFINITION MISSING (" + f.Name + ")");
            // _queued makes sure each function is queued at most once, however many calls it has.
            // Recursion and mutual calls therefore do not queue it again.
            if (_queued.Add(f)) _pending.Enqueue(f);
            Jump(0x1E, f.Entry);     // JSR
            // The callee pops its own arguments, so the caller's stack tracking drops straight
            // back to the value slot. For an int function with two int arguments this is before +
            // 4, not before + 12.
            _sp = before + f.Returns.Size;  // after the call only the return-value slot remains
            return f.Returns;
        }

        if (_defs.ByName.TryGetValue(c.Name, out var engF))
        {
            if (c.Args.Count > engF.Params.Length) throw Error(c, "DECLARATION DOES NOT MATCH PARAMETERS");
            int before = _sp;
            for (int i = engF.Params.Length - 1; i >= 0; i--)
            {
                var arg = i < c.Args.Count ? c.Args[i] : EngineDefault(engF, i) ?? throw Error(c, "DECLARATION DOES NOT MATCH PARAMETERS");
                Argument(arg, FromNss(engF.Params[i].Type), c);
            }
            // Engine calls reserve no result slot. The VM consumes the argument cells and leaves
            // the return value, so SP becomes before plus the return type's size.
            Op(5, 0); I16(engF.Index); _code.Add((byte)engF.Params.Length);
            var returns = FromNss(engF.Returns);
            _sp = before + returns.Size;
            return returns;
        }

        throw Error(c, "UNDEFINED IDENTIFIER (" + c.Name + ")");
    }

    private Expr? EngineDefault(NssFunction f, int i)
    {
        var key = f.Name + "#" + i;
        // The cache holds null too, for parameters with no default, so that lookup is also done
        // only once.
        if (_engineDefaults.TryGetValue(key, out var cached)) return cached;
        var text = f.Params[i].Default; Expr? parsed = null;
        if (text is not null) parsed = NssParser.ParseExpression(text, _defs.EngineStructures);
        _engineDefaults[key] = parsed;
        return parsed;
    }

    private void Argument(Expr arg, CType want, Node at)
    {
        // An `action` argument: the expression is compiled as a sub-block that is skipped over here
        // and run later by the VM, after recording the globals and frame it will run with.
        if (want == CType.Action)
        {
            // The position of the whole current frame, parameters included, measured from their
            // bottom. With 8 bytes of parameters and _sp at 12 this is 20.
            int argsPos = _sp + _fn!.ParamsSize;
            int globalPos = _fn.Name.StartsWith('#') ? 0 : _globalsSize;  // functions named with a leading '#' get no globals
            Op(44, 16); I32(globalPos); I32(argsPos);                       // <globals position> <this frame's position>
            var skip = new Label();
            Jump(0x1D, skip);                  // skip past the (unreachable-via-normal-flow) function sub-block
            int subStart = _sp;
            MovSp(Expression(arg).Size);
            Op(32, 0);                          // the sub-block ends in a RETN
            // The sub-block's stack effects belong to the deferred run, not to this flow, so
            // tracking returns to where it was.
            _sp = subStart;
            Mark(skip);
            return;
        }
        // A plain integer literal may stand in for a float parameter; a non-literal int expression
        // still errors.
        if (want == CType.Float && arg is IntLit i) { ConstFloat(i.Value); return; }
        Convert(Expression(arg), want, arg);
    }
}
