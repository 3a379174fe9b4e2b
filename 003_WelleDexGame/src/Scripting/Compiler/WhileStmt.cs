/*
 * Sealed statement record pairing a condition expression with a body statement, plus source line
 * and file.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class WhileStmt(int Line, string File, Expr Cond, Stmt Body) : Stmt(Line, File);
