using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting;

/// <summary>
/// One NCS machine. Cells are the engine's native 4-byte locals; the
/// <c>SP</c>/<c>BP</c> token operands are byte offsets from the end of the
/// stack and the base pointer; <c>BP</c>/<c>SP</c> form a last-in-first-out
/// chain of caller frames, so a delayed command can restore the exact stack of
/// a suspended action expression.
/// </summary>
public sealed class ScriptThread
{
     /// <summary>What a script that divides by zero fails with.</summary>
     public const string DivideByZero = "DIVIDE BY ZERO";

     /// <summary>
     /// A request left by a bridged routine while it ran — an abort, or a jump back to a
     /// site marked with <see cref="MarkJump"/>. Consumed by <see cref="AfterEngineCall"/>.
     /// </summary>
     private ScriptThread.Control? _control;

     /// <summary>Whether this thread runs the program's compiled form; its return stack then holds return-site ids.</summary>
     internal bool RunsCompiled;

     /// <summary>Ask a running program to stop as soon as its current bridge returns.</summary>
     public void RequestAbort() => (_control ??= new Control()).Abort = true;

     private readonly ScriptVM _vm;
     public readonly NcsProgram Program;
     public uint Self;

     // the stack: a flat array of 4-byte cells
     private Cell[] _stack = new Cell[256];
     private int _sp;
     private int _bp;
     private ScriptSituation? _pendingAction;
     public int ConditionalResult;
     public int InstructionsExecuted;
     // return addresses pushed by JSR
     public readonly Stack<int> Returns = new();
     /// <summary>
     /// Fixed when the thread is built; Tick compares it with the VM's running count, not this
     /// thread's own.
     /// </summary>
     private readonly int _limit;

     /// <summary>
     /// A frame saved by <see cref="MarkJump"/>: the calling <c>ACTION</c>'s offset, the
     /// stack and base pointers, and the return stack. <see cref="RequestJump"/> makes
     /// the program resume right after that <c>ACTION</c> with this frame restored.
     /// </summary>
     public sealed class JumpPoint
     {
          public required int Ip;
          public required int Sp;
          /// <summary>The saved base pointer as it was when the program called the bridge.</summary>
          public required int Bp;
          /// <summary>The saved <c>Returns</c> stack at that point, the top first.</summary>
          public required int[] Returns;
     }
     /// <summary>Stashed frames keyed by label.</summary>
     private readonly Dictionary<string, JumpPoint> _jumps = new(StringComparer.Ordinal);

     private sealed class Control
     {
          public bool Abort;
          public JumpPoint? Jump;
          public int JumpValue;
     }

     /// <summary>Thrown by <see cref="CheckControlCompiled"/> when a bridge asked to abort.</summary>
     internal sealed class AbortSignal : Exception
     {
     }

     public ScriptThread(ScriptVM vm, NcsProgram program, uint self)
     {
          _vm = vm;
          Program = program;
          Self = self;
          _limit = vm.InstructionLimit;
     }

     public ScriptVM VM => _vm;
     public int StackPointer => _sp;

     /// <summary>
     /// The byte offset of the <c>ACTION</c> currently calling a bridged function.
     /// Set by <see cref="Action"/>.
     /// </summary>
     public int CallIp { get; internal set; }

     /// <summary>The frame pointer of the program executing right now.</summary>
     public int BasePointer => _bp;

     /// <summary>
     /// The return addresses of this program, the top first; in compiled form the
     /// ids are mapped through the program's return sites.
     /// </summary>
     public IEnumerable<int> ReturnAddresses => RunsCompiled ? Returns.Select(id => Program.ReturnSites[id]) : Returns;

     public bool HasPendingControl => _control is not null;

     /// <summary>The live stack, bottom-up.</summary>
     /// <remarks>
     ///  A view of the live region — zero-copy, meant for reading (tests, diagnostics). The
     ///  array is the interpreter's working set and is resized as it grows, so a span held
     ///  across that would be silently stale.
     /// </remarks>
     public ReadOnlySpan<Cell> StackCells => _stack.AsSpan(0, _sp);

     /// <summary>Remember the current frame under <paramref name="label"/>.</summary>
     public void MarkJump(string label)
          => _jumps[label] = new JumpPoint { Ip = CallIp, Sp = _sp, Bp = _bp, Returns = Returns.ToArray() };

     public bool HasJump(string label) => _jumps.ContainsKey(label);

     /// <summary>Ask the program to resume at the site marked <paramref name="label"/>, delivering a non-zero value.</summary>
     public void RequestJump(string label, int value)
     {
          if (!_jumps.TryGetValue(label, out var point))
               throw new ScriptException("LongJmp to unknown label '" + label + "'");
          // An existing request is reused, so a jump asked for after an abort still aborts,
          // because the abort is checked first.
          var control = _control ??= new Control();
          control.Jump = point;
          // A zero value is delivered as 1, so the resumed site never sees zero.
          control.JumpValue = value == 0 ? 1 : value;
     }

     /// <summary>
     /// Act on what a bridge requested: true to abort; otherwise a jump restores its
     /// frame, pushes the delivered value and names the offset to resume at (-1 for none).
     /// </summary>
     internal bool AfterEngineCall(out int resumeOffset)
     {
          resumeOffset = -1;
          var control = _control!;
          _control = null;
          // An abort wins over any jump also requested; the jump's frame is not restored.
          if (control.Abort) return true;
          var jump = control.Jump;
          if (jump != null)
          {
               while (_sp > jump.Sp) Pop();
               if (_sp < jump.Sp)
               {
                    // The stack may have shrunk below the saved height; grow the array first so
                    // raising the top stays within it.
                    if (jump.Sp > _stack.Length) Array.Resize(ref _stack, Math.Max(jump.Sp, _stack.Length * 2));
                    _sp = jump.Sp;
               }
               _bp = jump.Bp;
               Returns.Clear();
               // The saved array is top first, so it is pushed back in reverse to rebuild the same
               // order.
               for (int i = jump.Returns.Length - 1; i >= 0; i--) Returns.Push(jump.Returns[i]);
               Push(Cell.Int(control.JumpValue));
               // The jump point's Ip is the calling ACTION's own offset, taken from CallIp.
               resumeOffset = jump.Ip + 5; // past the 5-byte ACTION
          }
          return false;
     }

     /// <summary>The compiled form's check after a bridge call: throws <see cref="AbortSignal"/> on an abort.</summary>
     public void CheckControlCompiled()
     {
          if (_control is null) return;
          // The resume offset is ignored here; a jump still restores the frame and pushes its
          // value.
          if (AfterEngineCall(out _)) throw new AbortSignal();
     }

     /// <summary>Lay a stored situation onto the stack: its globals, then the frame, then its locals.</summary>
     internal void Load(ScriptSituation s)
     {
          foreach (var c in s.Globals) Push(c);
          // The base pointer sits between the two parts, so the globals are reached below it and
          // the locals above it.
          _bp = _sp;
          foreach (var c in s.Locals) Push(c);
     }

     [MethodImpl(MethodImplOptions.AggressiveInlining)] private void Push(Cell c)
     {
          // Doubles when full: 256, 512, 1024 cells and so on.
          if (_sp == _stack.Length) Array.Resize(ref _stack, _stack.Length * 2);
          _stack[_sp++] = c;
     }

     [MethodImpl(MethodImplOptions.AggressiveInlining)] private Cell Pop()
     {
          if (_sp <= 0) throw new ScriptException("stack underflow");
          var c = _stack[--_sp];
          // Drop the reference so a popped string or engine value is not kept alive by the array.
          _stack[_sp].R = null;
          return c;
     }

     /// <summary>The index of <paramref name="count"/> cells <paramref name="offBytes"/> from <paramref name="baseIndex"/>, which must lie on the live stack.</summary>
     private int Slot(int baseIndex, int offBytes, int count)
     {
          // Offsets are usually negative, and division truncates toward zero. With _sp 10,
          // offBytes -8 and count 2, start is 8 and the slots are 8 and 9.
          int start = baseIndex + offBytes / 4;
          // The whole block must lie at or below the top, so a negative start or one running past
          // _sp is rejected.
          if (count < 0 || start < 0 || start > _sp - count)
               throw new ScriptException("stack access out of range");
          return start;
     }

     private void PushVector(Vector3 v)
     {
          Push(Cell.Float(v.X));
          Push(Cell.Float(v.Y));
          Push(Cell.Float(v.Z));
     }

     private Vector3 PopVector()
     {
          // Vectors are pushed X, Y, Z, so Z comes off first.
          var z = Pop().F;
          var y = Pop().F;
          var x = Pop().F;
          return new Vector3(x, y, z);
     }

     // ------------------------------------------------------------------ helpers

     [MethodImpl(MethodImplOptions.AggressiveInlining)]
     public void Tick(int n)
     {
          InstructionsExecuted += n;
          // InstructionsUsed lives on the VM, so every thread sharing it draws on one budget; the
          // error is flagged to abort callers as well.
          if ((_vm.InstructionsUsed += n) > _limit)
               throw new ScriptException("TOO MANY INSTRUCTIONS")
               {
                    AbortsCallers = true
               };
     }

     // ------------------------------------------------------- nesting calls

     /// <summary>JSR's return address.</summary>
     public void PushReturn(int address)
     {
          // Nesting is capped at 124 pending returns.
          if (Returns.Count >= 124)
               throw new ScriptException("STACK OVERFLOW");
          Returns.Push(address);
     }

     public void CpDownSp(int offBytes, int sizeBytes)
     {
          int n = sizeBytes / 4;
          // Copies the top n cells down to offBytes below the top without popping them. With
          // offBytes -8 and size 4, the top cell is copied into the cell just beneath it.
          int dst = Slot(_sp, offBytes, n);
          int src = Slot(_sp - n, 0, n);
          for (int i = 0; i < n; i++) _stack[dst + i] = _stack[src + i];
     }

     public void CpTopSp(int offBytes, int sizeBytes)
     {
          int n = sizeBytes / 4;
          int src = Slot(_sp, offBytes, n);
          // The source is re-indexed on each push, so a resize by Push does not leave it stale.
          for (int i = 0; i < n; i++) Push(_stack[src + i]);
     }

     public void CpDownBp(int offBytes, int sizeBytes)
     {
          int n = sizeBytes / 4;
          int dst = Slot(_bp, offBytes, n);
          int src = Slot(_sp - n, 0, n);
          for (int i = 0; i < n; i++) _stack[dst + i] = _stack[src + i];
     }

     public void CpTopBp(int offBytes, int sizeBytes)
     {
          int n = sizeBytes / 4;
          int src = Slot(_bp, offBytes, n);
          for (int i = 0; i < n; i++) Push(_stack[src + i]);
     }

     public void RsAdd(int type)
     {
          // A primitive's default is a fixed value, *not* always the type's zero bits —
          // a fresh object is the *invalid* one; engine types take the engine's default.
          var c = type switch
          {
               3 => Cell.Int(0),
               4 => Cell.Float(0f),
               5 => Cell.Ref(""),
               6 => Cell.Obj(GameObject.InvalidId),
               // engine structure types, counted from the effect (ENGINE_STRUCTURE_0)
               >= 0x10 => Cell.Ref(_vm.Engine.DefaultEngineValue((NssType)((int)NssType.Effect + type - 0x10))),
               _ => throw new ScriptException($"bad RSADD type {type}"),
          };
          Push(c);
     }

     [MethodImpl(MethodImplOptions.AggressiveInlining)] public void ConstInt(int v) => Push(Cell.Int(v));
     [MethodImpl(MethodImplOptions.AggressiveInlining)] public void ConstFloatBits(int bits) => Push(new Cell { I = bits });
     public void ConstString(string s) => Push(Cell.Ref(s));

     public void ConstObject(int v)
     {
          // Constant 0 is OBJECT_SELF and 1 the invalid object; any other value is taken as a raw
          // id.
          uint id = v switch
          {
               0 => Self,
               1 => GameObject.InvalidId,
               _ => (uint)v,
          };
          Push(Cell.Obj(id));
     }

     // engine-typed constants go through the engine's constant factory
     public void ConstEngine(int type, int value, string? text)
          => Push(Cell.Ref(_vm.Engine.Call(this, ConstantFactory, [type, text ?? (object)value])));

     private static readonly NssFunction ConstantFactory = new(-1, "__constant", NssType.Void, []);

     public void Action(int routine, int argc, int callOffset)
     {
          CallIp = callOffset;
          var defs = _vm.Definitions.Functions;
          if (routine >= defs.Count) throw new ScriptException($"unknown engine routine {routine}");
          var f = defs[routine];
          // Only min(argc, declared parameters) cells are popped. Trailing parameters not passed
          // are absent from Args, and Call's readers fall back for them.
          var n = Math.Min(argc, f.Params.Length);
          var args = new object[n];
          // Arguments come off in parameter order, so the first parameter must be on top of the
          // stack.
          for (int i = 0; i < n; i++)
               args[i] = f.Params[i].Type switch
               {
                    NssType.Int => Pop().I,
                    NssType.Float => Pop().F,
                    NssType.String => (string?)Pop().R ?? "",
                    NssType.Object => (uint)Pop().I,
                    NssType.Vector => PopVector(),
                    NssType.Action => TakeAction(),
                    _ => Pop().R!, // handles (location / effect / event / talent / itemproperty / json) travel as the bridge's own values
               };
          var r = _vm.Engine.Call(this, f, args);
          switch (f.Returns)
          {
               case NssType.Void: break;
               // A bool result becomes 1 or 0, and null becomes 0.
               case NssType.Int: Push(Cell.Int(r is int iv ? iv : r is bool bv ? (bv ? 1 : 0) : Convert.ToInt32(r ?? 0))); break;
               case NssType.Float: Push(Cell.Float(r is float fv ? fv : Convert.ToSingle(r ?? 0f))); break;
               case NssType.String: Push(Cell.Ref(r as string ?? "")); break;
               case NssType.Object: Push(Cell.Obj(r is uint ov ? ov : GameObject.InvalidId)); break;
               case NssType.Vector: PushVector(r is Vector3 vv ? vv : Vector3.Zero); break;
               // A null engine-typed result is replaced by the engine's default for the return
               // type.
               default: Push(Cell.Ref(r ?? _vm.Engine.DefaultEngineValue(f.Returns))); break;
          }
     }

     private ScriptSituation? TakeAction()
     {
          // the situation StoreState captured just before this ACTION, handed over once
          var s = _pendingAction;
          // Handed over once, so a second action parameter in the same call receives null.
          _pendingAction = null;
          return s;
     }

     [MethodImpl(MethodImplOptions.AggressiveInlining)] public void LogAnd() { int b = Pop().I, a = Pop().I; Push(Cell.Int(a != 0 && b != 0 ? 1 : 0)); }
     [MethodImpl(MethodImplOptions.AggressiveInlining)] public void LogOr() { int b = Pop().I, a = Pop().I; Push(Cell.Int(a != 0 || b != 0 ? 1 : 0)); }
     public void IncOr() { int b = Pop().I, a = Pop().I; Push(Cell.Int(a | b)); }
     public void ExcOr() { int b = Pop().I, a = Pop().I; Push(Cell.Int(a ^ b)); }
     /// <summary>
     /// This is the bitwise AND; LogAnd is the logical one.
     /// </summary>
     public void BoolAnd() { int b = Pop().I, a = Pop().I; Push(Cell.Int(a & b)); }

     // 0x24 is a *struct comparison* of structBytes each
     public void Equal(int type, int structBytes, bool negate)
     {
          bool eq;
          if (type == 0x24)
          {
               // compares the two blocks cell by cell — bits and references alike —
               // and pops both
               int n = structBytes / 4;
               // Checks that both blocks lie on the stack before they are read.
               Slot(_sp - 2 * n, 0, 2 * n);
               eq = true;
               for (int i = 0; i < n; i++)
               {
                    var a = _stack[_sp - 2 * n + i];
                    var b = _stack[_sp - n + i];
                    // Each cell must match in both its int bits and its reference, compared with
                    // object.Equals.
                    if (a.I != b.I || !Equals(a.R, b.R)) { eq = false; break; }
               }
               for (int i = 0; i < 2 * n; i++) Pop();
          }
          else
          {
               var rhs = Pop();
               var lhs = Pop();
               eq = type switch
               {
                    0x20 or 0x22 => lhs.I == rhs.I,
                    0x21 => lhs.F == rhs.F,
                    0x23 => string.Equals((string?)lhs.R ?? "", (string?)rhs.R ?? "", StringComparison.Ordinal),
                    >= 0x30 and <= 0x39 => _vm.Engine.EngineEquals((NssType)((int)NssType.Effect + type - 0x30), lhs.R, rhs.R),
                    _ => throw new ScriptException($"bad EQUAL type {type:X2}"),
               };
          }
          // EQUAL pushes 1 when equal; NEQUAL (negate) pushes 1 when not equal.
          Push(Cell.Int(eq == negate ? 0 : 1));
     }

     // kind: 0 >=, 1 >, 2 <, 3 <=
     [MethodImpl(MethodImplOptions.AggressiveInlining)]
     public void Compare(int type, int kind)
     {
          var rhs = Pop();
          var lhs = Pop();
          bool r;
          if (type == 0x21)
          {
               float a = lhs.F, b = rhs.F;
               // With a NaN operand, every kind yields 0.
               r = kind switch { 0 => a >= b, 1 => a > b, 2 => a < b, _ => a <= b };
          }
          else
          {
               int a = lhs.I, b = rhs.I;
               r = kind switch { 0 => a >= b, 1 => a > b, 2 => a < b, _ => a <= b };
          }
          Push(Cell.Int(r ? 1 : 0));
     }

     public void ShLeft() { int n = Pop().I, a = Pop().I; Push(Cell.Int((int)((uint)a << n))); }
     /// <summary>
     /// A negative value is shifted as its magnitude and then negated, which rounds toward zero: -5
     /// by 1 gives -2 rather than -3.
     /// </summary>
     public void ShRight() { int n = Pop().I, a = Pop().I; Push(Cell.Int(a < 0 ? -(-a >> n) : a >> n)); }
     public void UShRight() { int n = Pop().I, a = Pop().I; Push(Cell.Int((int)((uint)a >> n))); }

     public void Arith(int type, int op)
     {
          switch (type)
          {
               case 0x20:
               {
                    int rhs = Pop().I, lhs = Pop().I;
                    if (op == 3) CheckDivisor(lhs, rhs);
                    // Overflow wraps, since C# integer arithmetic is unchecked by default.
                    Push(Cell.Int(op switch { 0 => lhs + rhs, 1 => lhs - rhs, 2 => lhs * rhs, _ => lhs / rhs }));
                    break;
               }
               case 0x21 or 0x25 or 0x26:
               {
                    // 0x25 has an int left operand, 0x26 an int right operand
                    var rhsCell = Pop();
                    var lhsCell = Pop();
                    // 0x25 promotes the int on the left to float, and 0x26 promotes the one on the
                    // right.
                    var lhs = type == 0x25 ? lhsCell.I * 1f : lhsCell.F;
                    var rhs = type == 0x26 ? rhsCell.I * 1f : rhsCell.F;
                    // Float division by zero fails like the integer case instead of yielding
                    // infinity.
                    if (op == 3 && rhs == 0) throw new ScriptException(DivideByZero);
                    Push(Cell.Float(op switch { 0 => lhs + rhs, 1 => lhs - rhs, 2 => lhs * rhs, _ => lhs / rhs }));
                    break;
               }
               case 0x23:
               {
                    var rhs = (string?)Pop().R ?? "";
                    var lhs = (string?)Pop().R ?? "";
                    Push(Cell.Ref(lhs + rhs));
                    break;
               }
               case 0x3A:
               {
                    var rhs = PopVector();
                    var lhs = PopVector();
                    PushVector(op == 0 ? lhs + rhs : lhs - rhs);
                    break;
               }
               case 0x3B:
               {
                    float s = Pop().F;
                    var v = PopVector();
                    if (op == 3 && s == 0) throw new ScriptException(DivideByZero);
                    PushVector(op == 2 ? v * s : v / s);
                    break;
               }
               case 0x3C:
               {
                    // Here the scalar is on the left, pushed before the vector, so the vector
                    // comes off first.
                    var v = PopVector();
                    float s = Pop().F;
                    PushVector(v * s);
                    break;
               }
               default: throw new ScriptException($"bad arithmetic type {type:X2}");
          }
     }

     /// <summary>
     /// Integer arithmetic done in place on the top two cells: the result replaces
     /// the second, the top is dropped.
     /// </summary>
     [MethodImpl(MethodImplOptions.AggressiveInlining)] public void ArithII(int op)
     {
          if (_sp < 2) throw new ScriptException("stack underflow");
          int rhs = _stack[_sp - 1].I, lhs = _stack[_sp - 2].I;
          --_sp;
          // The divisor is checked only after the top has been dropped, so a failing division
          // leaves the stack one cell shorter.
          if (op == 3) CheckDivisor(lhs, rhs);
          ref var slot = ref _stack[_sp - 1];
          slot.I = op switch { 0 => lhs + rhs, 1 => lhs - rhs, 2 => lhs * rhs, _ => lhs / rhs };
          // The result slot now holds an int, so any reference it carried is dropped.
          _stack[_sp - 1].R = null;
     }

     public void Mod()
     {
          int rhs = Pop().I, lhs = Pop().I;
          CheckDivisor(lhs, rhs);
          // The remainder takes the dividend's sign: -7 % 3 is -1.
          Push(Cell.Int(lhs % rhs));
     }

     /// <summary>Integer division's divisor guard: zero is "DIVIDE BY ZERO"; -1·INT32_MIN has no 32-bit quotient ("INTEGER OVERFLOW").</summary>
     private static void CheckDivisor(int a, int b)
     {
          if (b == 0) throw new ScriptException(DivideByZero);
          if (b == -1 && a == int.MinValue) throw new ScriptException("INTEGER OVERFLOW");
     }

     public void Neg(int type)
     {
          var c = Pop();
          Push(type == 4 ? Cell.Float(-c.F) : Cell.Int(-c.I));
     }

     public void Comp() { int a = Pop().I; Push(Cell.Int(~a)); }
     public void NotI() { int a = Pop().I; Push(Cell.Int(a == 0 ? 1 : 0)); }

     // ------------------------------------------------------------------ memory ops

     [MethodImpl(MethodImplOptions.AggressiveInlining)] public void MovSp(int offBytes)
     {
          // The operand is a negative byte count, so -12 pops 3 cells; zero or a positive value
          // pops none.
          int n = -offBytes / 4;
          for (int i = 0; i < n; i++) Pop();
     }

     /// <summary>A single int off the live stack.</summary>
     [MethodImpl(MethodImplOptions.AggressiveInlining)] public int PopInt() => Pop().I;

     /// <summary>DESTRUCT — the frame cleanup a local declaration's scope needs.</summary>
     /// <remarks>
     ///  Keep the part between `keepOffBytes` (from the slot bottom)
     ///  and `+keepBytes`; drop the rest of the slot.
     /// </remarks>
     public void Destruct(int sizeBytes, int keepOffBytes, int keepBytes)
     {
          int size = sizeBytes / 4, keepOff = keepOffBytes / 4, keep = keepBytes / 4;
          int slotBottom = Slot(_sp - size, 0, size);
          if (keepOff < 0 || keep < 0 || keepOff > size - keep)
               throw new ScriptException("stack access out of range");
          var kept = new Cell[keep];
          // The kept cells are copied out before popping, because Pop clears references. With size
          // 12, keepOff 4 and keep 4, only the middle of the three cells survives.
          Array.Copy(_stack, slotBottom + keepOff, kept, 0, keep);
          for (int i = 0; i < size; i++) Pop();
          foreach (var c in kept) Push(c);
     }

     // ------------------------------------------------------------------ cells / state

     public void DecISp(int offBytes) => _stack[Slot(_sp, offBytes, 1)].I--;
     public void IncISp(int offBytes) => _stack[Slot(_sp, offBytes, 1)].I++;
     public void DecIBp(int offBytes) => _stack[Slot(_bp, offBytes, 1)].I--;
     public void IncIBp(int offBytes) => _stack[Slot(_bp, offBytes, 1)].I++;

     // ------------------------------------------------------------------ frames

     // SAVEBP makes the current top the new frame and pushes the old base pointer
     // there; RESTOREBP pops it back.

     public void SaveBp()
     {
          // The old base pointer is pushed at the new base, so the cell at _bp always holds the
          // caller's base pointer.
          int old = _bp;
          _bp = _sp;
          Push(Cell.Int(old));
     }

     public void RestoreBp() => _bp = Pop().I;

     /// <summary>
     /// Save the running program's globals (<paramref name="bpBytes"/> below the base
     /// pointer) and locals (<paramref name="spBytes"/> below the top) as the situation
     /// the next <c>ACTION</c> hands to its action argument, resuming at
     /// <paramref name="resumeIp"/>.
     /// </summary>
     public void StoreState(int bpBytes, int spBytes, int resumeIp)
     {
          int bp = bpBytes / 4, below = spBytes / 4;
          // The globals are the bp cells directly below the base pointer, and the locals the cells
          // directly below the top.
          int globalsAt = Slot(_bp - bp, 0, bp);
          int localsAt = Slot(_sp - below, 0, below);
          var globals = new Cell[bp];
          Array.Copy(_stack, globalsAt, globals, 0, bp);
          var locals = new Cell[below];
          Array.Copy(_stack, localsAt, locals, 0, below);
          _pendingAction = new ScriptSituation { Program = Program, ResumeIp = resumeIp, Globals = globals, Locals = locals, Self = Self };
     }

     public void Finish()
     {
          // the script's result is the bottom cell of the stack
          if (_sp > 0) _vm.LastConditionalResult = ConditionalResult = _stack[0].I;
     }

     // ------------------------------------------------------------------ the VM loop

     public void Interpret(int entry)
     {
          var ins = Program.Instructions;
          int i = Program.IndexAt(entry);
          while (true)
          {
               // The unsigned compare also catches a negative index.
               if ((uint)i >= (uint)ins.Length) throw new ScriptException("ran off the end of the code");
               ref readonly var x = ref ins[i];
               Tick(1);
               switch (x.Op)
               {
                    case 1: CpDownSp(x.A, x.B); break;
                    case 2: RsAdd(x.Type); break;
                    case 3: CpTopSp(x.A, x.B); break;
                    case 4:
                         switch (x.Type)
                         {
                              case 3: ConstInt(x.A); break;
                              case 4: ConstFloatBits(x.A); break;
                              case 5: ConstString(x.S!); break;
                              case 6: ConstObject(x.A); break;
                              default: ConstEngine(x.Type, x.A, x.S); break;
                         }
                         break;
                    case 5:
                    {
                         Action(x.A, x.B, x.Offset);
                         // A bridge may have asked to abort, or to jump back to a marked site.
                         if (HasPendingControl)
                         {
                              if (AfterEngineCall(out int resume)) return;
                              // Resuming at a marked site skips the normal advance to the next
                              // instruction.
                              if (resume >= 0) { i = Program.IndexAt(resume); continue; }
                         }
                         break;
                    }
                    case 6: LogAnd(); break;
                    case 7: LogOr(); break;
                    case 8: IncOr(); break;
                    case 9: ExcOr(); break;
                    case 10: BoolAnd(); break;
                    case 11: Equal(x.Type, x.A, false); break;
                    case 12: Equal(x.Type, x.A, true); break;
                    case 13: Compare(x.Type, 0); break;
                    case 14: Compare(x.Type, 1); break;
                    case 15: Compare(x.Type, 2); break;
                    case 16: Compare(x.Type, 3); break;
                    case 17: ShLeft(); break;
                    case 18: ShRight(); break;
                    case 19: UShRight(); break;
                    case 20: Arith(x.Type, 0); break;
                    case 21: Arith(x.Type, 1); break;
                    case 22: Arith(x.Type, 2); break;
                    case 23: Arith(x.Type, 3); break;
                    case 24: Mod(); break;
                    case 25: Neg(x.Type); break;
                    case 26: Comp(); break;
                    case 27: MovSp(x.A); break;
                    case 29: i = Program.IndexAt(x.A); continue; // JMP
                    // The return address is the byte offset just past the JSR.
                    case 30: PushReturn(x.Next); i = Program.IndexAt(x.A); continue; // JSR
                    case 31: if (PopInt() == 0) { i = Program.IndexAt(x.A); continue; } break; // JZ
                    case 37: if (PopInt() != 0) { i = Program.IndexAt(x.A); continue; } break; // JNZ
                    case 32: // RETN
                         // A RETN with no pending return ends the script and records its result.
                         if (Returns.Count == 0) { Finish(); return; }
                         i = Program.IndexAt(Returns.Pop());
                         continue;
                    case 33: Destruct(x.A, x.B, x.C); break;
                    case 34: NotI(); break;
                    case 35: DecISp(x.A); break;
                    case 36: IncISp(x.A); break;
                    case 38: CpDownBp(x.A, x.B); break;
                    case 39: CpTopBp(x.A, x.B); break;
                    case 40: DecIBp(x.A); break;
                    case 41: IncIBp(x.A); break;
                    case 42: SaveBp(); break;
                    case 43: RestoreBp(); break;
                    case 44: StoreState(x.A, x.B, x.C); break;
                    // Opcodes 28, 45 and 66 take a tick but otherwise do nothing.
                    case 28:
                    case 45:
                    case 66:
                         break;
                    default: throw new ScriptException($"unknown opcode 0x{x.Op:X2} at {x.Offset}");
               }
               i++;
          }
     }
}
