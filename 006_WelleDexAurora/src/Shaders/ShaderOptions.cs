/*
 * Holds a shader's settings as init-only flags and two text fields; as a record, two instances
 * with the same values compare equal.
 */
namespace WelleDex.Aurora.Shaders;

public sealed record ShaderOptions
{
    public bool Transparent { get; init; }
    public bool Additive { get; init; }
    public bool CullDisabled { get; init; }
    public bool DepthDrawAlways { get; init; }
    public bool DepthDrawNever { get; init; }
    public bool FogDisabled { get; init; }
    /// <summary>
    /// These two strings default to empty rather than null.
    /// </summary>
    public string Declarations { get; init; } = "";
    public string FragmentEnd { get; init; } = "";
    public bool PostProcess { get; init; }
    public bool Emissive { get; init; }
}
