/*
 * Declares expression node records for the script compiler, each passing its source line and file
 * to the Expr base constructor.
 */
using System.Collections.Generic;

namespace WelleDex.Game.Scripting.Compiler;

public sealed record StringLit(int Line, string File, string Value) : Expr(Line, File);
public sealed record ObjectLit(int Line, string File, bool Self) : Expr(Line, File);
/// <summary>
/// Each vector component is itself an expression rather than a fixed number.
/// </summary>
public sealed record VectorLit(int Line, string File, Expr X, Expr Y, Expr Z) : Expr(Line, File);
public sealed record NameExpr(int Line, string File, string Name) : Expr(Line, File);
public sealed record CallExpr(int Line, string File, string Name, List<Expr> Args) : Expr(Line, File);
public sealed record MemberExpr(int Line, string File, Expr Target, string Field) : Expr(Line, File);
public sealed record UnaryExpr(int Line, string File, string Op, Expr Operand) : Expr(Line, File);
/// <summary>
/// Prefix separates --x from x++, while Target holds the expression being changed.
/// </summary>
public sealed record IncDecExpr(int Line, string File, string Op, Expr Target, bool Prefix) : Expr(Line, File); // x++, --x
