/*
 * Sealed statement record carrying only its source line and file; two instances with equal line
 * and file compare equal.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class BreakStmt(int Line, string File) : Stmt(Line, File);
