/*
 * Keeps the table that turns Aurora shader names into Godot shader text. Build fills All once and
 * tags each name as one of three kinds: a global uniform, a sellarenl material parameter with an
 * optional default and hint, or a builtin with separate vertex and fragment GLSL expressions.
 * Find, Globals, ScriptUniform and MeshSpace read that table or its naming scheme.
 * PostProcessBuiltin swaps in expressions for a full-screen pass, built from the quad's UV and the
 * ow_pp_ uniforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelleDex.Aurora.Shaders;

public static class EngineNames
{
    /// <summary>
    /// Column-major: a point (x, y, z) becomes (x, z, -y), while GodotToAurora maps (x, y, z) to
    /// (x, -z, y) and undoes it. The same text appears inline in the m_view, m_view_inv and
    /// m_vp_inv builtins.
    /// </summary>
    public const string AuroraToGodot = "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, -1.0, 0.0), vec4(0.0, 1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0))";
    public const string GodotToAurora = "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, 1.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0))";

    public const string MeshPosition = "ow_mesh_vPos";
    public const string MeshModelView = "ow_mesh_m_mv";
    public const string MeshModelViewProjection = "ow_mesh_m_mvp";
    /// <summary>
    /// Transposing makes CUSTOM1 to CUSTOM3 the rows of a 3x4 affine transform with a fixed (0, 0,
    /// 0, 1) bottom row. An all-zero CUSTOM1 gives the identity, so meshes that leave these
    /// attributes empty are not transformed.
    /// </summary>
    private const string MeshMatrix = "(dot(CUSTOM1, CUSTOM1) == 0.0 ? mat4(1.0) : transpose(mat4(CUSTOM1, CUSTOM2, CUSTOM3, vec4(0.0, 0.0, 0.0, 1.0))))";

    /// <summary>
    /// Clip (x, y, z, w) becomes (x, -y, w - 2z, w), so depth 1 maps to -1 and depth 0 maps to 1.
    /// GodotFromGlClip gives (x, -y, 0.5w - 0.5z, w) and reverses it.
    /// </summary>
    public const string GlFromGodotClip = "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -2.0, 0.0), vec4(0.0, 0.0, 1.0, 1.0))";
    public const string GodotFromGlClip = "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -0.5, 0.0), vec4(0.0, 0.0, 0.5, 1.0))";

    /// <summary>
    /// Registered as globals in Build and returned by PostProcessBuiltin in place of the camera
    /// builtins.
    /// </summary>
    public const string PostView = "ow_pp_view";
    public const string PostViewInv = "ow_pp_view_inv";
    public const string PostProj = "ow_pp_proj";
    public const string PostProjInv = "ow_pp_proj_inv";
    public const string PostSize = "ow_pp_size";

    /// <summary>
    /// Returns null for any name but these three, so callers can tell a mesh-space rename from an
    /// ordinary identifier.
    /// </summary>
    public static string? MeshSpace(string name) => name switch
    {
        "vPos" => MeshPosition,
        "m_mv" => MeshModelView,
        "m_mvp" => MeshModelViewProjection,
        _ => null,
    };

    /// <summary>
    /// Re-evaluated on each enumeration and yields global uniforms only, never sellarenl parameters
    /// or builtins.
    /// </summary>
    public static IEnumerable<EngineName> Globals => All.Values.Where(n => n.Source == EngineSource.Global);

    public static EngineName? Find(string name) => All.TryGetValue(name, out var n) ? n : null;

    /// <summary>
    /// Maps a zero-based slot to the one-based names Build registers: ("float", 0) gives
    /// scriptableFloat1 and ("int", 15) gives scriptableInt16. Index 16, a negative index, or any
    /// type but float, int, vec4 or its alias vec gives null.
    /// </summary>
    public static string? ScriptUniform(string type, int index)
    {
        if (index < 0 || index > 15) return null;
        return type switch
        {
            "float" => $"scriptableFloat{index + 1}",
            "int" => $"scriptableInt{index + 1}",
            "vec4" or "vec" => $"scriptableVec{index + 1}",
            _ => null,
        };
    }

    /// <summary>
    /// Stage 1 is the vertex shader. Vertex attributes come from the quad's UV: UV (0, 0) gives
    /// position (-1, 1), UV (1, 1) gives (1, -1), and the texture coordinate flips V to match.
    /// Model matrices are identity in every stage. Vertex-only names give null outside stage 1, and
    /// fragment-only names give null outside stage 2.
    /// </summary>
    public static string? PostProcessBuiltin(string name, int stage)
    {
        switch (name)
        {
            case "vPos":   return stage == 1 ? "vec4(UV.x * 2.0 - 1.0, 1.0 - UV.y * 2.0, 0.0, 1.0)" : null;
            case "vTcIn":  return stage == 1 ? "vec2(UV.x, 1.0 - UV.y)" : null;
            case "vNormal":  return stage == 1 ? "vec3(0.0, 0.0, 1.0)" : null;
            case "vColor":   return stage == 1 ? "vec4(1.0)" : null;
            case "vTangent": return stage == 1 ? "vec3(1.0, 0.0, 0.0)" : null;

            case "m_mv":
            case "m_mvp":
                return "mat4(1.0)";
            case "ow_normal_matrix":
                return "mat3(1.0)";
            case "m_view":      return PostView;
            case "m_view_inv":  return PostViewInv;
            case "m_proj":      return PostProj;
            case "m_proj_inv":  return PostProjInv;
            case "m_vp_inv":    return "ow_pp_view_inv * ow_pp_proj_inv";

            case "screenParams":
                return PostSize;
            case "pixelParams":
                // For an 800x600 target this gives (0.00125, 0.001667, 1.333); max keeps the
                // aspect division away from zero when the height is 0.
                return "vec3(1.0 / ow_pp_size, ow_pp_size.x / max(ow_pp_size.y, 1.0))";

            case "gl_FragCoord":   return stage == 2 ? "vec4(FRAGCOORD.x, ow_pp_size.y - FRAGCOORD.y, 0.0, 1.0)" : null;
            case "gl_FrontFacing": return stage == 2 ? "true" : null;

            // Only builtins fall through; globals, sellarenl parameters and unknown names give
            // null. Any stage other than 1 reads the fragment expression.
            default:
                // For example, fHandedness gives 1.0 in stage 1 but null in stage 2, because Build
                // registered it with no fragment expression.
                return All.TryGetValue(name, out var b) && b.Source == EngineSource.Builtin
                    ? (stage == 1 ? b.Vertex : b.Fragment)
                    : null;
        }
    }

    public static readonly IReadOnlyDictionary<string, EngineName> All = Build();

    /// <summary>
    /// Uses indexer assignment, so a name registered twice keeps its last entry instead of
    /// throwing. The local helpers declared after the return capture d and each set a different
    /// source tag.
    /// </summary>
    private static Dictionary<string, EngineName> Build()
    {
        var d = new Dictionary<string, EngineName>(StringComparer.Ordinal);

        // One-based 1 to 16, giving the 48 scriptable uniforms that ScriptUniform's 0 to 15 range
        // addresses.
        for (var i = 1; i <= 16; i++)
        {
            Add("float", new[] { $"scriptableFloat{i}" });
            Add("int", new[] { $"scriptableInt{i}" });
            Add("vec4", new[] { $"scriptableVec{i}" });
        }

        Add("int", new[]
        {
            "sceneCurrentFrame", "worldtimerTimeOfDay", "moduleYear", "moduleMonth", "moduleDay",
            "moduleHour", "moduleDawnHour", "moduleDuskHour", "moduleMinutesPerHour",
            "playerInCutscene", "cameraDialogState", "windPointSourcesCount", "areaFlags", "areaWeatherType",
            "targetObjectType", "targetShape", "targetShapeFeatId", "targetShapeSpellId",
            "targetShapeHarmsAllies", "targetShapeHarmsEnemies", "targetShapeHelpsAllies",
            "targetShapeIgnoresSelf", "targetShapeOriginOnSelf",
        });
        Add("float", new[] { "playerCameraDist", "cameraPitch", "cameraYaw", "cameraViewAngle", "areaWeatherDensity",
            "keyholeDiameterMin", "keyholeDiameterMax", "keyholeMinZOffset",
            "targetShapeSizeX", "targetShapeSizeY", "targetShapeSpellRange" });
        Add("vec3", new[] { "playerPosition", "cameraPosition", "cameraFocus", "areaGlobalWind", "lightAreaAmbient", "lightAreaDiffuse", "lightAreaDiffuseDirection", "clipParams", "targetWorldCoords" });
        Add("vec4", new[] { "fogColor", "fogParams", "targetShapeColour" });
        Add("ivec2", new[] { "userinputMousePosition" });

        Add("mat4", new[] { PostView, PostViewInv, PostProj, PostProjInv });
        Add("vec2", new[] { PostSize });

        // Six slots, texUnit0 to texUnit5, each with a matching texture0Bound to texture5Bound
        // flag that defaults to 0.
        for (var i = 0; i <= 5; i++)
        {
            Mat("sampler2D", null, "hint_default_white, filter_linear_mipmap_anisotropic, repeat_enable", new[] { $"texUnit{i}" });
            Mat("int", "0", null, new[] { $"texture{i}Bound" });
        }
        Mat("sampler2D", null, "hint_default_black, filter_linear_mipmap, repeat_enable", new[] { "texUnitEnv" });
        Mat("samplerCube", null, "hint_default_black", new[] { "texUnitEnvCube" });
        Mat("sampler2D", null, "hint_default_black, filter_linear, repeat_enable", new[] { "texUnitNoise" });
        Mat("int", "0", null, new[] { "texEnvBound", "texEnvCubeBound", "envMapCube", "texNoiseBound", "numLights", "staticLighting", "skinmesh", "subvariant", "keyholeCanDissolve" });
        Mat("vec4", "vec4(1.0)", null, new[] { "sellarenlFrontAmbient", "sellarenlFrontDiffuse", "globalColor" });
        Mat("vec4", "vec4(0.0, 0.0, 0.0, 1.0)", null, new[] { "sellarenlFrontEmissive" });
        Mat("vec4", "vec4(0.0)", null, new[] { "frontLightModelProductSceneColor", "CustomSpecularColor" });
        Mat("mat4", "mat4(1.0)", null, new[] { "m_texture" });
        Mat("float", "-1.0", null, new[] { "fAlphaDiscardValue" });
        Mat("float", "0.0", null, new[] { "Metallicness", "Roughness", "Specularity", "DisplacementMultiplier", "DisplacementOffset", "lightFalloffFactor", "lightMaxIntensityInv" });
        Mat("vec3", "vec3(0.0)", null, new[] { "bboxMin", "bboxMax" });

        // A builtin given one expression has a vertex expression only; its Fragment stays null, so
        // fragment-stage lookups find nothing.
        Builtin("vPos", "vec4", "vec4(VERTEX, 1.0)");
        Builtin("vNormal", "vec3", "NORMAL");
        Builtin("vTcIn", "vec2", "UV");
        Builtin("vColor", "vec4", "COLOR");
        Builtin("vTangent", "vec3", "TANGENT");
        Builtin("fHandedness", "float", "1.0");
        Builtin("vIndex", "vec4", "vec4(0.0)");
        Builtin("vWeight", "vec4", "vec4(1.0, 0.0, 0.0, 0.0)");
        Builtin("vStaticLightDir", "vec3", "vec3(0.0, 0.0, 1.0)");
        // Where the stages differ, the fragment text rebuilds the product from VIEW_MATRIX and
        // MODEL_MATRIX instead of reading MODELVIEW_MATRIX.
        Builtin("m_mv", "mat4",
            "MODELVIEW_MATRIX",
            "VIEW_MATRIX * MODEL_MATRIX");
        Builtin("m_mvp", "mat4",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -2.0, 0.0), vec4(0.0, 0.0, 1.0, 1.0)) * PROJECTION_MATRIX * MODELVIEW_MATRIX",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -2.0, 0.0), vec4(0.0, 0.0, 1.0, 1.0)) * PROJECTION_MATRIX * VIEW_MATRIX * MODEL_MATRIX");
        // m_view applies AuroraToGodot before the view, and m_proj applies GlFromGodotClip after
        // projection. Each inverse applies the reverse conversions in reverse order, so m_vp_inv
        // is the inverse of m_proj * m_view.
        Builtin("m_view", "mat4",
            "VIEW_MATRIX * mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, -1.0, 0.0), vec4(0.0, 1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0))",
            "VIEW_MATRIX * mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, -1.0, 0.0), vec4(0.0, 1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0))");
        Builtin("m_view_inv", "mat4",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, 1.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0)) * INV_VIEW_MATRIX",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, 1.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0)) * INV_VIEW_MATRIX");
        Builtin("m_proj", "mat4",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -2.0, 0.0), vec4(0.0, 0.0, 1.0, 1.0)) * PROJECTION_MATRIX",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -2.0, 0.0), vec4(0.0, 0.0, 1.0, 1.0)) * PROJECTION_MATRIX");
        Builtin("m_proj_inv", "mat4",
            "INV_PROJECTION_MATRIX * mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -0.5, 0.0), vec4(0.0, 0.0, 0.5, 1.0))",
            "INV_PROJECTION_MATRIX * mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -0.5, 0.0), vec4(0.0, 0.0, 0.5, 1.0))");
        Builtin("m_vp_inv", "mat4",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, 1.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0)) * INV_VIEW_MATRIX * INV_PROJECTION_MATRIX * mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -0.5, 0.0), vec4(0.0, 0.0, 0.5, 1.0))",
            "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, 0.0, 1.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, 0.0, 1.0)) * INV_VIEW_MATRIX * INV_PROJECTION_MATRIX * mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -0.5, 0.0), vec4(0.0, 0.0, 0.5, 1.0))");
        // A CUSTOM0.w above 0.5 marks CUSTOM0.xyz as the position to use; otherwise VERTEX is used
        // as it is.
        Builtin(MeshPosition, "vec4", "(CUSTOM0.w > 0.5 ? vec4(CUSTOM0.xyz, 1.0) : vec4(VERTEX, 1.0))");
        Builtin(MeshModelView, "mat4", "MODELVIEW_MATRIX * " + MeshMatrix);
        Builtin(MeshModelViewProjection, "mat4", "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -2.0, 0.0), vec4(0.0, 0.0, 1.0, 1.0)) * PROJECTION_MATRIX * MODELVIEW_MATRIX * " + MeshMatrix);

        Builtin("ow_normal_matrix", "mat3",
            "MODELVIEW_NORMAL_MATRIX",
            "mat3(VIEW_MATRIX * MODEL_MATRIX)");
        Builtin("screenParams", "vec2", "VIEWPORT_SIZE", "VIEWPORT_SIZE");
        Builtin("pixelParams", "vec3",
            "vec3(1.0 / VIEWPORT_SIZE, VIEWPORT_SIZE.x / VIEWPORT_SIZE.y)",
            "vec3(1.0 / VIEWPORT_SIZE, VIEWPORT_SIZE.x / VIEWPORT_SIZE.y)");
        // Fragment only: y is measured from the bottom of the viewport and depth is inverted, so a
        // FRAGCOORD.z of 1 becomes 0.
        Builtin("gl_FragCoord", "vec4", null, "vec4(FRAGCOORD.x, VIEWPORT_SIZE.y - FRAGCOORD.y, 1.0 - FRAGCOORD.z, FRAGCOORD.w)");
        Builtin("gl_FrontFacing", "bool", null, "FRONT_FACING");

        return d;

        void Add(string type, string[] names)
        {
            foreach (var n in names)
                d[n] = new EngineName(n, EngineSource.Global, type);
        }

        void Mat(string type, string? def, string? hint, string[] names)
        {
            foreach (var n in names)
                d[n] = new EngineName(n, EngineSource.Sellarenl, type, def, hint);
        }

        void Builtin(string name, string type, string? vertex, string? fragment = null)
            => d[name] = new EngineName(name, EngineSource.Builtin, type, Vertex: vertex, Fragment: fragment);
    }
}
