/*
 * Holds a named shader setup: shader file names, six texture names and a list of typed parameters,
 * with Parameter looking a value up by exact name.
 */
using System.Numerics;

namespace WelleDex.Content;

public record SellarenlParameter(string Name, string Type, float[] Values, int IntValue)
{
    /// <summary>
    /// Exact, case-sensitive match, so "Int" is not treated as an int.
    /// </summary>
    public bool IsInt => Type == "int";
}

public sealed class SellarenlData
{
    public const int TextureSlots = 6;

    public string Name = "";
    public string VertexShader = "";
    public string FragmentShader = "";
    public string GeometryShader = "";
    public string RenderHint = "";
    /// <summary>
    /// Always six entries, each starting as an empty string; the array itself can't be replaced,
    /// but its entries can be changed.
    /// </summary>
    public readonly string[] Textures = Enumerable.Repeat("", TextureSlots).ToArray();
    public readonly List<SellarenlParameter> Parameters = new();
    public readonly List<string> Unknown = new();

    /// <summary>
    /// Null means the value was never set, which differs from false.
    /// </summary>
    public bool? Transparency;

    /// <summary>
    /// A geometry shader on its own does not count as custom.
    /// </summary>
    public bool HasCustomShader => VertexShader.Length > 0 || FragmentShader.Length > 0;

    /// <summary>A duplicate name resolves to the last one declared.</summary>
    public SellarenlParameter? Parameter(string name)
        => Parameters.FindLast(p => string.Equals(p.Name, name, StringComparison.Ordinal));
}
