/*
 * Type references and the syntax tree's base records, each node carrying the line and file used in
 * error messages, plus integer and float literal expressions.
 */
namespace WelleDex.Game.Scripting.Compiler;

public sealed record TypeRef(string Name, string? StructName = null)
{
	/// <summary>
	/// Setting StructName makes the type a struct, and ToString then shows "struct " plus that name
	/// instead of Name.
	/// </summary>
	public bool IsStruct => StructName is not null;
	public override string ToString() => StructName is not null ? "struct " + StructName : Name;
}

public abstract record Node(int Line, string File);

public abstract record Expr(int Line, string File) : Node(Line, File);

public sealed record IntLit(int Line, string File, int Value) : Expr(Line, File);
public sealed record FloatLit(int Line, string File, float Value) : Expr(Line, File);
