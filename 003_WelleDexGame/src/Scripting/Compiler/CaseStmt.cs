/*
 * Sealed statement record holding one value expression alongside its source line and file.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class CaseStmt(int Line, string File, Expr Value) : Stmt(Line, File);
