/*
 * Sealed statement record carrying nothing but its source line and file, so equality depends on
 * those two alone.
 */
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class EmptyStmt(int Line, string File) : Stmt(Line, File);
