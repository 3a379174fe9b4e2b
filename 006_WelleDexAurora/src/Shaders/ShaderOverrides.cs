/*
 * Gives empty GLSL bodies, keyed by exact function name, for the lighting, fog, keyhole and
 * target-highlighting functions. Each keeps its signature, so calls still compile but do nothing.
 */
using System;
using System.Collections.Generic;

namespace WelleDex.Aurora.Shaders;

public static class ShaderOverrides
{
    /// <summary>
    /// ApplyFog needs both a vec3 and a vec4 overload, joined by a newline in one string.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Functions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["SetupLights"] = """
            void SetupLights() {}
            """,

        ["ComputeLighting"] = """
            void ComputeLighting(inout vec4 ColorIO, vec3 vNormalThis) {}
            """,

        ["ApplyFog"] = "void ApplyFog(inout vec3 ColorIO) {}\nvoid ApplyFog(inout vec4 ColorIO) {}",

        ["ApplyKeyhole"] = """
            void ApplyKeyhole(inout vec4 ColorIO) {}
            """,

        ["ApplyTargetGroundHighlighting"] = """
            void ApplyTargetGroundHighlighting(inout vec4 ColorIO) {}
            """,
    };
}
