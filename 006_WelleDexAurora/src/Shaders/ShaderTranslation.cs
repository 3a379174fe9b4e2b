namespace WelleDex.Aurora.Shaders;

public sealed class ShaderTranslation
{
    public bool Lit;
    public bool Fog;
    public bool Keyholing;
    public bool PlacesVertex;
    public bool MeshSpace;
    public bool ReadsColor;
    public bool ReadsDepth;

    public required string VertexShader { get; init; }

    public required string FragmentShader { get; init; }

    /// <summary>
    /// Empty until code is produced, never null by default.
    /// </summary>
    public string Code = "";

    /// <summary>Reasons the shader could not be translated.</summary>
    public readonly List<string> Problems = [];

    /// <summary>Things worth knowing that do not stop the shader being used.</summary>
    public readonly List<string> Notes = [];

    public readonly List<ShaderParameter> Parameters = [];

    /// <summary>
    /// Ordinal ordering, and each name is kept only once.
    /// </summary>
    public readonly SortedSet<string> Globals = new(StringComparer.Ordinal);

    public readonly List<string> Includes = [];

    /// <summary>Translated without problems.</summary>
    public bool Ok => Problems.Count == 0;

    /// <summary>Uses the bounding box uniforms.</summary>
    public bool Bounds => Parameters.Any(p => p.Name is "bboxMin" or "bboxMax");

    /// <summary>
    /// Problems joined with "; ", or an empty string when Ok.
    /// </summary>
    public string Reason => string.Join("; ", Problems);
}
