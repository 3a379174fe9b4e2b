/*
 * Immutable syntax-tree records for parameters and top-level declarations, each passing its source
 * line and file to the Node base.
 */
namespace WelleDex.Game.Scripting.Compiler;

// One function parameter, with its optional default.
public sealed record Param(TypeRef Type, string Name, Expr Default);

// ---- Program-level declarations (not statements) --------------------------

public sealed record FunctionDecl(int Line, string File, TypeRef Returns, string Name, System.Collections.Generic.List<Param> Params, BlockStmt Body) : Node(Line, File);
/// <summary>
/// Fields keep declaration order as type and name pairs; record equality compares this list by
/// reference, not by contents.
/// </summary>
public sealed record StructDecl(int Line, string File, string Name, System.Collections.Generic.List<(TypeRef Type, string FieldName)> Fields) : Node(Line, File);
/// <summary>
/// A global reuses the variable declaration statement form, wrapped with its own Line and File.
/// </summary>
public sealed record GlobalDecl(int Line, string File, VarDeclStmt Decl) : Node(Line, File);
