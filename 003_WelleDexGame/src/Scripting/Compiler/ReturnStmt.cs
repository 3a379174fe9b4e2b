/*
 * Sealed statement record holding one value expression together with its source line and file.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class ReturnStmt(int Line, string File, Expr Value) : Stmt(Line, File);
