using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace WelleDex.Game.Scripting;

/// <summary>
/// a .ncs file translated to one IL method.
/// every instruction becomes a call to the same ScriptThread helper the
/// interpreter uses; branches, subroutine calls and returns become IL
/// branches. Tick charges each straight-line run in one go.
/// </summary>
public static class NcsCompiler {
	private static readonly Type T = typeof(ScriptThread);
	private static readonly FieldInfo ReturnsField =
		T.GetField("Returns")!;
	private static readonly MethodInfo StackPop =
		typeof(Stack<int>).GetMethod("Pop")!;
	private static readonly MethodInfo StackCount =
		typeof(Stack<int>).GetProperty("Count")!.GetGetMethod()!;
	private static readonly ConstructorInfo ScriptExceptionCtor =
		typeof(ScriptException).GetConstructor([typeof(string)])!;

	/// <summary>
	/// looked up by name while compiling; a missing helper throws MissingMethodException before any
	/// IL runs.
	/// </summary>
	private static MethodInfo M(string name) =>
		T.GetMethod(name) ?? throw new MissingMethodException(T.Name, name);

	/// <summary>
	/// translates the program. the returned method takes the thread and the
	/// byte offset to start at: offset 0 or the resume point of a stored
	/// state; any other offset throws.
	/// </summary>
	public static Action<ScriptThread, int> Compile(NcsProgram program) {
		NcsInstruction[] code = program.Instructions;
		DynamicMethod dm = new("ncs_" + program.Name, typeof(void),
			[T, typeof(int)], typeof(NcsCompiler).Module, true);
		ILGenerator il = dm.GetILGenerator();
		// labels are made up front because the first pass already hands out labels[i + 1] as
		// return targets.
		Label[] labels = new Label[code.Length];
		for (int i = 0; i < code.Length; i++) labels[i] = il.DefineLabel();

		// wavefront points: each starts a straight-line run that Tick
		// charges in one go
		bool[] wave = new bool[code.Length + 1];
		List<int> returnSites = [0]; // offset 0 is always an entry point
		List<Label> returnors = [];
		List<int> returnIdx = [];
		Dictionary<int, int> switchAt = [];
		List<(Label Label, int Target)> badTargets = [];
		// wave has a slot past the end so wave[i + 1] on the last instruction stays in bounds; an
		// empty program marks no wave point.
		if (code.Length > 0) wave[0] = true;
		for (int i = 0; i < code.Length; i++) {
			NcsInstruction ins = code[i];
			switch ((NcsOp)ins.Op) {
				case NcsOp.Jmp:
				case NcsOp.Jz:
				case NcsOp.Jnz:
					// every branch target starts a run, so control enters a run only at its first
					// instruction and that run's Tick always executes.
					wave[program.IndexAt(ins.A)] = true;
					wave[i + 1] = true;
					break;
				case NcsOp.Jsr:
					wave[program.IndexAt(ins.A)] = true;
					wave[i + 1] = true;
					// this JSR's case number in the Retn switch; returnors and returnIdx grow in
					// step, so case k returns to the instruction after the k-th JSR.
					switchAt[i] = returnors.Count;
					returnIdx.Add(ins.Next);
					if (i + 1 < code.Length) returnors.Add(labels[i + 1]);
					else {
						// a JSR as the last instruction returns past the
						// end of the code; that return gets a case of its
						// own that fails
						Label past = il.DefineLabel();
						returnors.Add(past);
						badTargets.Add((past, ins.Next));
					}
					break;
				case NcsOp.Retn:
					wave[i + 1] = true;
					break;
				case NcsOp.Action:
				case NcsOp.DivII:
				case NcsOp.ModII:
					// the instruction after these starts its own run with its own Tick.
					wave[i + 1] = true;
					break;
				case NcsOp.StorestateRBII:
					// the stored state resumes at C, which becomes an entry point
					if (TryIndex(program, ins.C, out int holdIdx)) {
						wave[holdIdx] = true;
						returnSites.Add(ins.C);
					}
					break;
			}
		}

		// entry dispatch on the start offset
		foreach (int off in returnSites.Distinct()) {
			il.Emit(OpCodes.Ldarg_1);
			il.Emit(OpCodes.Ldc_I4, off);
			il.Emit(OpCodes.Beq, labels[program.IndexAt(off)]);
		}
		// reached only when no offset matched; without the throw an unknown start would fall into
		// instruction 0.
		il.Emit(OpCodes.Ldstr, program.Name + ": bad entry point");
		il.Emit(OpCodes.Newobj, ScriptExceptionCtor);
		il.Emit(OpCodes.Throw);

		for (int i = 0; i < code.Length; i++) {
			NcsInstruction ins = code[i];
			il.MarkLabel(labels[i]);
			if (wave[i]) {
				// n counts this instruction and the ones after it up to the next wave point; with
				// wave points at 0 and 3, instruction 0 emits Tick(3).
				int n = 1;
				while (i + n < code.Length && !wave[i + n]) n++;
				Call(il, "Tick", n);
			}
			switch ((NcsOp)ins.Op) {
				// stack

				case NcsOp.CpDownSp:
					Call(il, "CpDownSp", ins.A, ins.B);
					break;
				case NcsOp.RsAdd:
					Call(il, "RsAdd", (int)ins.Type);
					break;
				case NcsOp.CpTopSp:
					Call(il, "CpTopSp", ins.A, ins.B);
					break;
				case NcsOp.Const:
					switch ((NcsType)ins.Type) {
						case NcsType.Int:
							Call(il, "ConstInt", ins.A);
							break;
						case NcsType.Float:
							Call(il, "ConstFloatBits", ins.A);
							break;
						case NcsType.Obj:
							Call(il, "ConstObject", ins.A);
							break;
						case NcsType.Str:
							il.Emit(OpCodes.Ldarg_0);
							il.Emit(OpCodes.Ldstr, ins.S!);
							il.Emit(OpCodes.Call, M("ConstString"));
							break;
						default: // engine structures
							il.Emit(OpCodes.Ldarg_0);
							il.Emit(OpCodes.Ldc_I4, (int)ins.Type);
							il.Emit(OpCodes.Ldc_I4, ins.A);
							if (ins.S != null) il.Emit(OpCodes.Ldstr, ins.S);
							else il.Emit(OpCodes.Ldnull);
							il.Emit(OpCodes.Call, M("ConstEngine"));
							break;
					}
					break;
				case NcsOp.Action:
					Call(il, "Action", ins.A, ins.B, ins.Offset);
					Call(il, "CheckControlCompiled");
					break;
				case NcsOp.LogAndII:
					Call(il, "LogAnd");
					break;
				case NcsOp.LogOrII:
					Call(il, "LogOr");
					break;
				case NcsOp.IncOrII:
					Call(il, "IncOr");
					break;
				case NcsOp.ExcOrII:
					Call(il, "ExcOr");
					break;
				case NcsOp.BoolAndII:
					Call(il, "BoolAnd");
					break;
				case NcsOp.EqualTT:
				case NcsOp.NEqualTT:
					il.Emit(OpCodes.Ldarg_0);
					il.Emit(OpCodes.Ldc_I4, (int)ins.Type);
					il.Emit(OpCodes.Ldc_I4, ins.A);
					// the last argument is 1 for NEqual and 0 for Equal.
					il.Emit((NcsOp)ins.Op == NcsOp.NEqualTT
						? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
					il.Emit(OpCodes.Call, M("Equal"));
					break;
				case NcsOp.GeqII:
					// the second argument picks the comparison: 0 geq, 1 gt, 2 lt, 3 leq.
					Call(il, "Compare", (int)ins.Type, 0);
					break;
				case NcsOp.GtII:
					Call(il, "Compare", (int)ins.Type, 1);
					break;
				case NcsOp.LtII:
					Call(il, "Compare", (int)ins.Type, 2);
					break;
				case NcsOp.LeqII:
					Call(il, "Compare", (int)ins.Type, 3);
					break;
				case NcsOp.ShLeftII:
					Call(il, "ShLeft");
					break;
				case NcsOp.ShRightII:
					Call(il, "ShRight");
					break;
				case NcsOp.UShRightII:
					Call(il, "UShRight");
					break;
				// relies on AddII through DivII being consecutive enum values; ins.Op - AddII is 0
				// for AddII.
				case var o when o is >= NcsOp.AddII and <= NcsOp.DivII:
					if ((NcsType)ins.Type == NcsType.IntInt)
						Call(il, "ArithII", (NcsOp)ins.Op - NcsOp.AddII);
					else
						Call(il, "Arith", (int)ins.Type, (NcsOp)ins.Op - NcsOp.AddII);
					break;
				case NcsOp.ModII:
					Call(il, "Mod");
					break;
				case NcsOp.NegII:
					Call(il, "Neg", (int)ins.Type);
					break;
				case NcsOp.CompII:
					Call(il, "Comp");
					break;
				case NcsOp.MovSp:
					Call(il, "MovSp", ins.A);
					break;

				// control

				case NcsOp.Jmp:
					il.Emit(OpCodes.Br, labels[program.IndexAt(ins.A)]);
					break;
				case NcsOp.Jsr:
					// pushes the switch case number, not a byte offset.
					Call(il, "PushReturn", switchAt[i]);
					il.Emit(OpCodes.Br, labels[program.IndexAt(ins.A)]);
					break;
				case NcsOp.Jz:
					Call(il, "PopInt");
					il.Emit(OpCodes.Brfalse, labels[program.IndexAt(ins.A)]);
					break;
				case NcsOp.Jnz:
					Call(il, "PopInt");
					il.Emit(OpCodes.Brtrue, labels[program.IndexAt(ins.A)]);
					break;
				case NcsOp.Retn: {
					// the switch case on top of the return stack; an empty
					// stack finishes the script
					Label held = il.DefineLabel();
					il.Emit(OpCodes.Ldarg_0);
					il.Emit(OpCodes.Ldfld, ReturnsField);
					il.Emit(OpCodes.Callvirt, StackCount);
					il.Emit(OpCodes.Brtrue, held);
					Call(il, "Finish");
					il.Emit(OpCodes.Ret);
					il.MarkLabel(held);
					il.Emit(OpCodes.Ldarg_0);
					il.Emit(OpCodes.Ldfld, ReturnsField);
					il.Emit(OpCodes.Callvirt, StackPop);
					// returnors is complete here because the first pass saw every JSR; a popped
					// number outside its range falls through to the throw.
					il.Emit(OpCodes.Switch, returnors.ToArray());
					il.Emit(OpCodes.Ldstr, program.Name + ": bad return address");
					il.Emit(OpCodes.Newobj, ScriptExceptionCtor);
					il.Emit(OpCodes.Throw);
					break;
				}

				// other opcodes

				case NcsOp.Destruct:
					Call(il, "Destruct", ins.A, ins.B, ins.C);
					break;
				case NcsOp.NotI:
					Call(il, "NotI");
					break;
				case NcsOp.DecISp:
					Call(il, "DecISp", ins.A);
					break;
				case NcsOp.IncISp:
					Call(il, "IncISp", ins.A);
					break;
				case NcsOp.CpDownBp:
					Call(il, "CpDownBp", ins.A, ins.B);
					break;
				case NcsOp.CpTopBp:
					Call(il, "CpTopBp", ins.A, ins.B);
					break;
				case NcsOp.DecIBp:
					Call(il, "DecIBp", ins.A);
					break;
				case NcsOp.IncIBp:
					Call(il, "IncIBp", ins.A);
					break;
				case NcsOp.SavebpRB:
					Call(il, "SaveBp");
					break;
				case NcsOp.RestorebpRB:
					Call(il, "RestoreBp");
					break;
				case NcsOp.StorestateRBII:
					Call(il, "StoreState", ins.A, ins.B, ins.C);
					break;
				case NcsOp.Nop:
				case NcsOp.NwNop:
				case NcsOp.Nop2:
					break;

				// an unknown opcode fails only when it is reached, so the program still compiles.
				default:
					il.Emit(OpCodes.Ldstr,
						$"unknown opcode 0x{ins.Op:X2} at {ins.Offset}");
					il.Emit(OpCodes.Newobj, ScriptExceptionCtor);
					il.Emit(OpCodes.Throw);
					break;
			}
		}

		// the returns that land past the end of the code
		foreach ((Label label, int target) in badTargets) {
			il.MarkLabel(label);
			il.Emit(OpCodes.Ldstr, $"{program.Name}: no instruction at {target}");
			il.Emit(OpCodes.Newobj, ScriptExceptionCtor);
			il.Emit(OpCodes.Throw);
		}

		// the return address of each JSR, in the order of the switch cases
		program.ReturnSites = returnIdx.ToArray();

		// running past the last instruction fails
		il.Emit(OpCodes.Ldstr, "ran off the end of the code");
		il.Emit(OpCodes.Newobj, ScriptExceptionCtor);
		il.Emit(OpCodes.Throw);
		return dm.CreateDelegate<Action<ScriptThread, int>>();
	}

	/// <summary>
	/// turns the ScriptException from IndexAt into false with index -1.
	/// </summary>
	private static bool TryIndex(NcsProgram p, int offset, out int index) {
		try {
			index = p.IndexAt(offset);
			return true;
		} catch (ScriptException) {
			index = -1;
			return false;
		}
	}

	/// <summary>
	/// emits a call to a ScriptThread method with constant int arguments.
	/// </summary>
	private static void Call(ILGenerator il, string name, params int[] args) {
		il.Emit(OpCodes.Ldarg_0);
		foreach (int a in args) il.Emit(OpCodes.Ldc_I4, a);
		il.Emit(OpCodes.Call, M(name));
	}
}
