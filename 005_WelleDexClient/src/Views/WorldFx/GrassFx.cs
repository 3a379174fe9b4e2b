using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Content;
using WelleDex.Aurora.Formats;
using WelleDex.Game;
using Convert = WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.Views.WorldFx;

/// <summary>
/// Grass for an area: instanced tufts scattered over the walkmesh faces of the tiles that carry the
/// grass surface sellarenl. The tileset's GRASS section supplies texture, density, height and colours.
/// Per-area overrides can disable that default (defaultDisabled) or set or remove a spec per sellarenl.
/// Tufts are three crossed quads on a shader that sways them in the wind.
/// </summary>
public sealed partial class GrassFx : Node
{
    public ClientSession Session;
    public const int GrassSellarenl = 3;
    /// <summary>
    /// Tufts are batched into one MultiMeshInstance3D per 3x3-tile chunk per sellarenl.
    /// </summary>
    private const int ChunkTiles = 3;

    private readonly Dictionary<int, Spec> _overrides = [];
    private bool _defaultDisabled;
    private AreaView _area;
    private Node3D _root;
    private bool _dirty;
    private Vector3 _windDir = new(1, 1, 0);
    private float _windMagnitude;
    private readonly List<ShaderSellarenl> _sellarenls = [];
    /// <summary>
    /// Cleared and refilled on every Rebuild.
    /// </summary>
    public readonly Dictionary<int, int> Counts = []; // grass sellarenl -> tufts

    private static Shader _shader;
    private const string ShaderCode = """

shader_type spatial;
render_mode cull_disabled, depth_draw_opaque;
uniform sampler2D albedo_tex : source_color, filter_linear_mipmap, repeat_disable;
uniform vec4 tint : source_color = vec4(1.0);
uniform vec3 wind_dir = vec3(1.0, 0.0, 0.0);
uniform float wind_strength = 0.02;
varying float top;
varying vec2 cell;
void vertex() {
    top = COLOR.r;
    cell = INSTANCE_CUSTOM.xy;
    vec3 world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
    float phase = world.x * 0.37 + world.z * 0.29;
    float sway = (sin(TIME * 1.6 + phase) * 0.7 + sin(TIME * 3.3 + phase * 1.9) * 0.3 + 0.4) * wind_strength * 10.0 * COLOR.r;
    VERTEX += (inverse(MODEL_MATRIX) * vec4(wind_dir * sway, 0.0)).xyz;
}
void fragment() {
    vec4 c = texture(albedo_tex, (UV + cell) * 0.5);
    // Lit as the ground it grows from, whichever side of the quad faces the camera (a double-sided
    // quad's back face would otherwise get a downward normal and render near black).
    NORMAL = normalize((VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz);
    ALBEDO = c.rgb * tint.rgb * mix(0.65, 1.0, top);
    ALPHA = c.a;
    ALPHA_SCISSOR_THRESHOLD = 0.45;
    ROUGHNESS = 0.95;
    SPECULAR = 0.1;
}

""";

    public void Build(AreaView area)
    {
        // Only a different area clears the overrides, the disabled flag and the wind; rebuilding
        // the same area keeps them.
        if (!ReferenceEquals(area, _area))
        {
            _area = area;
            _overrides.Clear();
            _defaultDisabled = false;
            _windMagnitude = 0;
        }
        _dirty = true;
    }

    public void ApplyOverride(JsonElement d, AreaView area)
    {
        // An override for another area first resets state through Build, so it never mixes with
        // the old area's overrides.
        if (!ReferenceEquals(area, _area)) Build(area);
        // The keys are checked in order: defaultDisabled wins, then removed, then a new spec.
        // Removal without a sellarenl key removes id -1.
        if (J.Has(d, "defaultDisabled")) _defaultDisabled = J.B(d, "defaultDisabled");
        else if (J.B(d, "removed")) _overrides.Remove(J.I(d, "sellarenl", -1));
        else
        {
            var tex = J.S(d, "texture");
            // A spec without a texture changes nothing, though the area is still rebuilt.
            if (!string.IsNullOrEmpty(tex))
            {
                var amb = J.V(d, "ambient") ?? Vector3.One;
                var dif = J.V(d, "diffuse") ?? Vector3.One;
                _overrides[J.I(d, "sellarenl", GrassSellarenl)] = new Spec(
                    tex, J.F(d, "density", 1), J.F(d, "height", 1),
                    new Color(amb.X, amb.Y, amb.Z), new Color(dif.X, dif.Y, dif.Z));
            }
        }
        _dirty = true;
    }

    /// <summary>Wind direction (in the ground's x/y plane) and strength; yaw and pitch are not used.</summary>
    public void SetWind(Vector3 direction, float magnitude, float yaw, float pitch)
    {
        // A near-zero direction falls back to the diagonal default rather than normalizing to NaN.
        _windDir = direction.LengthSquared() > 1e-6f ? direction : new Vector3(1, 1, 0);
        _windMagnitude = magnitude;
        ApplyWind();
    }

    private void ApplyWind()
    {
        // Ground x/y maps to Godot x/-z. The default (1,1,0) becomes (1,0,-1), about
        // (0.707,0,-0.707) once normalized.
        var d = new Vector3(_windDir.X, 0, -_windDir.Y); // x/y ground plane -> x/-z
        d = d.LengthSquared() > 1e-6f ? d.Normalized() : Vector3.Right;
        foreach (var m in _sellarenls)
        {
            m.SetShaderParameter("wind_dir", d);
            // Magnitude 0 gives 0.004, 1 gives 0.016, and 3 or more gives 0.04.
            m.SetShaderParameter("wind_strength", 0.004f + 0.012f * Math.Clamp(_windMagnitude, 0, 3));
        }
    }

    public override void _Process(double delta)
    {
        // Rebuilding waits for the next frame, so several Build or ApplyOverride calls in one
        // frame cost a single Rebuild.
        if (!_dirty) return;
        _dirty = false;
        Rebuild();
    }

    private Dictionary<int, Spec> Specs()
    {
        var result = new Dictionary<int, Spec>();
        var content = Session.Content;
        var ini = _area?.TileSet;
        // The tileset default applies only with a tileset, loaded content, no defaultDisabled and
        // a nonzero GRASS Grass.
        if (ini != null && content != null && !_defaultDisabled && ini.GetInt("GRASS", "Grass") != 0)
        {
            var tilesetTex = _area.Info.Tileset + "_grass"; // a tileset-specific texture if there is one
            // If no tileset-specific texture exists, the shared "grass" texture is used.
            var texture = content.Textures.Get(tilesetTex) != null ? tilesetTex : "grass";
            result[GrassSellarenl] = new Spec(texture, ini.GetFloat("GRASS", "Density", 1), ini.GetFloat("GRASS", "Height", 1),
                new Color(ini.GetFloat("GRASS", "AmbientRed", 1), ini.GetFloat("GRASS", "AmbientGreen", 1), ini.GetFloat("GRASS", "AmbientBlue", 1)),
                new Color(ini.GetFloat("GRASS", "DiffuseRed", 1), ini.GetFloat("GRASS", "DiffuseGreen", 1), ini.GetFloat("GRASS", "DiffuseBlue", 1)));
        }
        // Overrides run last, so they replace the tileset default for the same sellarenl.
        foreach (var (m, s) in _overrides) result[m] = s;
        return result;
    }

    private void Rebuild()
    {
        if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
        _root = null;
        // Old sellarenls are dropped so that ApplyWind touches only the new meshes.
        _sellarenls.Clear();
        Counts.Clear();
        var area = _area;
        var content = Session.Content;
        // The area may have been freed since Build.
        if (area == null || !GodotObject.IsInstanceValid(area) || content == null) return;
        var specs = Specs();
        if (specs.Count == 0) return;
        _root = new Node3D { Name = "Grass" };
        area.AddChild(_root);
        var info = area.Info;
        // Ceiling division, so partial chunks count. For example, Width 10 gives 4 chunks.
        var chunksX = (info.Width + ChunkTiles - 1) / ChunkTiles;
        var chunksZ = (info.Height + ChunkTiles - 1) / ChunkTiles;
        foreach (var (sellarenlId, spec) in specs)
        {
            var mesh = TuftMesh(spec, content);
            // A sellarenl whose texture is missing gets no tufts and no Counts entry.
            if (mesh == null) continue;
            // The faces of each tile's walkmesh with this surface sellarenl, scattered into
            // candidate tufts grouped per chunk of tiles.
            var candidates = new List<(Vector3 Position, float Yaw, float Scale)>[chunksX * chunksZ];
            for (var t = 0; t < info.Tiles.Length; t++)
            {
                if (area.TileModel(t) is not { } tileModel) continue;
                var points = new List<System.Numerics.Vector3>();
                var xform = area.TileTransform(t);
                var globals = tileModel.RestGlobals();
                for (var p = 0; p < tileModel.Parts.Count; p++)
                {
                    var part = tileModel.Parts[p].Mesh;
                    if (part == null || !part.IsWalkmesh) continue;
                    // Part vertices go to world space through the tile transform times the part's
                    // rest-pose global transform.
                    var world = xform * Convert.T(globals[p]);
                    // A trailing partial triangle in Indices is ignored.
                    for (var i = 0; i * 3 + 2 < part.Indices.Length; i++)
                    {
                        // Faces past the end of FaceSurfaces count as sellarenl 0.
                        if ((i < part.FaceSurfaces.Length ? part.FaceSurfaces[i] : 0) != sellarenlId) continue;
                        for (var c = 0; c < 3; c++)
                            points.Add(Convert.N(world * Convert.V(part.Vertices[part.Indices[i * 3 + c]])));
                    }
                }
                if (points.Count == 0) continue;
                // The seed depends only on the tile, its id and the sellarenl, so a rebuild in the
                // same run scatters the same tufts.
                var seed = HashCode.Combine(t, info.Tiles[t].Id, sellarenlId);
                // Chunk index is row-major over 3x3-tile chunks. For example, Width 10 and t 34
                // give row 34/10/3 = 1 and column 4/3 = 1, so chunk 1*4+1 = 5.
                var chunk = (t / info.Width / ChunkTiles) * chunksX + (t % info.Width) / ChunkTiles;
                (candidates[chunk] ??= []).AddRange(FxMath.ScatterGrass(points, Density(spec.Density), seed)
                    .Select(c => (Convert.V(c.Pos), c.Rotation, c.Scale)));
            }
            var n = 0;
            for (var c = 0; c < candidates.Length; c++)
            {
                var cs = candidates[c];
                if (cs == null || cs.Count == 0) continue;
                var mm = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseCustomData = true,
                    Mesh = mesh,
                    InstanceCount = cs.Count
                };
                for (var i = 0; i < cs.Count; i++)
                {
                    var (pos, yaw, scale) = cs[i];
                    // INSTANCE_CUSTOM picks the tuft's cell of the 2x2 texture sheet, derived from its yaw.
                    mm.SetInstanceTransform(i, new Transform3D(new Basis(Vector3.Back, yaw).Scaled(Vector3.One * scale), pos));
                    // The low two bits of yaw*1000 pick one of four sheet cells. For example, yaw
                    // 1.234 gives 1234 & 3 = 2, which is cell (0,1); the shader samples
                    // (UV+cell)*0.5.
                    var kind = (int)(yaw * 1000) & 3;
                    mm.SetInstanceCustomData(i, new Color(kind & 1, kind >> 1, 0, 0));
                }
                // Shadows are off, and each chunk fades out over the last 8 units before 55.
                _root.AddChild(new MultiMeshInstance3D
                {
                    Name = $"Grass{sellarenlId}_{c}",
                    Multimesh = mm,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    VisibilityRangeEnd = 55,
                    VisibilityRangeEndMargin = 8,
                    VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self
                });
                n += cs.Count;
            }
            Counts[sellarenlId] = n;
        }
        // New sellarenls start with default uniforms until the current wind is pushed to them.
        ApplyWind();
        if (WorldFxPlayer.Verbose) GD.Print("[grass] " + string.Join(", ", Counts.Select(kv => $"sellarenl {kv.Key}: {kv.Value} tufts")));
    }

    /// <summary>
    /// For example, density 5 gives 3, and values beyond 20 act as 20.
    /// </summary>
    private static float Density(float density) => Math.Clamp(density, 0, 20) * 0.6f;

    /// <summary>The tuft mesh for a spec's texture: three quads crossed 60° apart about a vertical
    /// axis (local z up, pivot at the ground).</summary>
    private ArrayMesh TuftMesh(Spec spec, WelleDex.Client.Views.ClientContent content)
    {
        if (content.Textures.Get(spec.Texture) is not { } entry) return null;
        // For example, height 1 gives a 0.55-tall, 0.77-wide tuft.
        var height = 0.55f * Math.Clamp(spec.Height, 0.1f, 5);
        var width = height * 1.4f;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var colours = new List<Color>();
        var normals = new List<Vector3>();
        var indices = new List<int>();
        // V runs the other way for flipped textures.
        var (topV, bottomV) = entry.FlipV ? (1f, 0f) : (0f, 1f);
        for (var q = 0; q < 3; q++)
        {
            var ang = q * MathF.PI / 3;
            // Quads at 0°, 60° and 120° in the x/y plane, rising along z.
            var offset = new Vector3(MathF.Cos(ang), MathF.Sin(ang), 0) * (width / 2);
            var b = verts.Count;
            verts.AddRange([-offset, offset, offset + new Vector3(0, 0, height), -offset + new Vector3(0, 0, height)]);
            uvs.AddRange([new Vector2(0, bottomV), new Vector2(1, bottomV), new Vector2(1, topV), new Vector2(0, topV)]);
            colours.AddRange([new Color(0, 0, 0), new Color(0, 0, 0), new Color(1, 0, 0), new Color(1, 0, 0)]); // R: 0 ground, 1 tip
            for (var i = 0; i < 4; i++) normals.Add(Vector3.Back); // replaced per fragment; a sane value regardless
            indices.AddRange([b, b + 2, b + 1, b, b + 3, b + 2]);
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = colours.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        // One shader is compiled and shared; each mesh gets its own sellarenl.
        _shader ??= new Shader { Code = ShaderCode };
        var sellarenl = new ShaderSellarenl { Shader = _shader };
        sellarenl.SetShaderParameter("albedo_tex", entry.Texture);
        // For example, white ambient and diffuse give 1.3 per channel, capped at 1.
        var tint = new Color(Math.Min(1, spec.Diffuse.R * 0.7f + spec.Ambient.R * 0.6f),
            Math.Min(1, spec.Diffuse.G * 0.7f + spec.Ambient.G * 0.6f),
            Math.Min(1, spec.Diffuse.B * 0.7f + spec.Ambient.B * 0.6f));
        sellarenl.SetShaderParameter("tint", tint);
        mesh.SurfaceSetSellarenl(0, sellarenl);
        // Tracked so ApplyWind can update every tuft sellarenl.
        _sellarenls.Add(sellarenl);
        return mesh;
    }

    private sealed record Spec(string Texture, float Density, float Height, Color Ambient, Color Diffuse);
}
