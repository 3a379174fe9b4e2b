/*
 * Sealed statement record with three expressions (initializer, condition and step) followed by a
 * body statement.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class ForStmt(int Line, string File, Expr Init, Expr Cond, Expr Step, Stmt Body) :
    Stmt(Line, File);
