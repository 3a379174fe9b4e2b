/*
 * Sealed statement record with no data beyond the source line and file it was built from.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class ContinueStmt(int Line, string File) : Stmt(Line, File);
