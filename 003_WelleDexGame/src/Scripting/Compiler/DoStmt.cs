/*
 * Sealed statement record pairing a body statement with a condition expression, declared with the
 * body first.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class DoStmt(int Line, string File, Stmt Body, Expr Cond) : Stmt(Line, File);
