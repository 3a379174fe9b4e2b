/*
 * Immutable syntax-tree records for expressions and statements, each passing its source line and
 * file to its base record.
 */
namespace WelleDex.Game.Scripting.Compiler;

public sealed record BinaryExpr(
    int Line,
    string File,
    string Op,
    Expr Left,
    Expr Right) : Expr(Line, File);

public sealed record AssignExpr(
    int Line,
    string File,
    string Op,
    Expr Target,
    Expr Value) : Expr(Line, File);

public sealed record CondExpr(
    int Line,
    string File,
    Expr Cond,
    Expr Then,
    Expr Else) : Expr(Line, File);

public abstract record Stmt(
    int Line,
    string File) : Node(Line, File);

public sealed record BlockStmt(
    int Line,
    string File,
    List<Stmt> Body) : Stmt(Line, File);

/// <summary>
/// One statement can declare several variables of one type; each keeps its own line, Init is null
/// without an initializer, and Const covers them all.
/// </summary>
public sealed record VarDeclStmt(
    int Line,
    string File,
    TypeRef Type,
    List<(string Name, Expr? Init, int Line)> Vars,
    bool Const) : Stmt(Line, File);

public sealed record ExprStmt(
    int Line,
    string File,
    Expr Expr) : Stmt(Line, File);

/// <summary>
/// Else is null when there is no else branch.
/// </summary>
public sealed record IfStmt(
    int Line,
    string File,
    Expr Cond,
    Stmt Then,
    Stmt? Else) : Stmt(Line, File);
