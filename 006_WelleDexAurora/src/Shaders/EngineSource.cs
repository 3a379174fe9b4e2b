/*
 * Numbers the three shader precedence layers: Global 0, Sellarenl 1, Builtin 2.
 */
namespace WelleDex.Aurora.Shaders;

/// <summary>Shader precedence layer.</summary>
public enum EngineSource
{
    Global = 0,

    Sellarenl = 1,

    Builtin = 2,
}
