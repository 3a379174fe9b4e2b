/*
 * Sealed statement record with a value expression and a list of body statements; record equality
 * compares that list by reference, not by its contents.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Compiler;
public sealed record class SwitchStmt(int Line, string File, Expr Value, List<Stmt> Body) : Stmt(Line, File);
