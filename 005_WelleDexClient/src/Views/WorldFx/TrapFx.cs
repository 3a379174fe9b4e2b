/*
 * Shows detected traps in the 3D world from session events. Handle sends trap-detected and
 * trap-disarmed messages to Show and Hide. A payload with a polygon becomes a ground decal kept in
 * _areas; any other payload becomes an id in _objects, and the object view with that id gets a rim
 * overlay. _Process re-applies that overlay every frame, while Hide and Clear undo both kinds. At
 * and Triggers expose only the polygon traps, and Session must be set before events arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;

namespace WelleDex.Client.Views.WorldFx;

public partial class TrapFx : Godot.Node
{
    public ClientSession Session;
    /// <summary>
    /// Polygon traps by id, each holding the decal node to free on hide and the record returned by
    /// At and Triggers.
    /// </summary>
    private readonly Dictionary<uint, (MeshInstance3D Ground, Shown Trap)> _areas = [];
    /// <summary>
    /// Ids of traps reported without usable geometry; each is marked by tinting the view with the
    /// same id in Session.Objects.
    /// </summary>
    private readonly HashSet<uint> _objects = [];
    /// <summary>
    /// One overlay material is shared by every tinted mesh, so Tint can recognise its own overlay
    /// by reference.
    /// </summary>
    private ShaderSellarenl? _tint;
    /// <summary>
    /// Compiled once and shared by all TrapFx instances.
    /// </summary>
    private static Shader? _tintShader;
    private static Shader? _groundShader;

    // Projects the footprint mask onto whatever scene depth lies inside the box.
    private const string GroundShader = """

        shader_type spatial;
        render_mode unshaded, blend_mul, depth_draw_never, depth_test_disabled, cull_front, shadows_disabled, fog_disabled;
        uniform sampler2D depth_texture : hint_depth_texture, filter_nearest, repeat_disable;
        uniform sampler2D mask : filter_linear, repeat_disable;
        uniform vec3 half_size;
        uniform vec3 tint = vec3(2.1, 0.72, 0.8);
        void fragment() {
            float depth = texture(depth_texture, SCREEN_UV).r;
            vec4 view = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, depth, 1.0);
            view.xyz /= view.w;
            vec4 world = INV_VIEW_MATRIX * vec4(view.xyz, 1.0);
            vec3 local = (inverse(MODEL_MATRIX) * world).xyz;
            if (any(greaterThan(abs(local), half_size))) discard;
            if (texture(mask, local.xy / (2.0 * half_size.xy) + 0.5).r < 0.5) discard;
            ALBEDO = tint;
        }

        """;

    // Additive rim overlay for trapped objects; never discards.
    private const string TintShader = """

        shader_type spatial;
        render_mode unshaded, blend_add, depth_draw_never, cull_back;
        void fragment() {
            float rim = pow(1.0 - clamp(dot(normalize(NORMAL), normalize(VIEW)), 0.0, 1.0), 1.5);
            ALBEDO = vec3(0.7, 0.05, 0.02) * (0.35 + rim);
        }

        """;

    // Converts sRGB components to linear.
    private static Vector3 Linear(float r, float g, float b) =>
        new(MathF.Pow(r, 2.2f), MathF.Pow(g, 2.2f), MathF.Pow(b, 2.2f));

    public static readonly Godot.Color TrapColor = new(1, 0.12f, 0.08f, 1);
    /// <summary>
    /// These are multiply-blend factors for the ground shader, so components above 1 brighten what
    /// lies beneath; 2.1 becomes about 2.1^2.2 ≈ 5.1.
    /// </summary>
    public static readonly Vector3 HostileTint = Linear(2.1f, 0.72f, 0.8f);
    public static readonly Vector3 OwnTint = Linear(0.82f, 2.25f, 0.9f);

    /// <summary>
    /// Includes object traps whose view is not currently loaded.
    /// </summary>
    public int Count => _areas.Count + _objects.Count;
    /// <summary>
    /// Only polygon traps; object traps have no record.
    /// </summary>
    public IEnumerable<Shown> Triggers => _areas.Values.Select(a => a.Trap);

    public void Clear()
    {
        foreach (var area in _areas.Values)
            if (GodotObject.IsInstanceValid(area.Ground)) area.Ground.QueueFree();
        _areas.Clear();
        foreach (var id in _objects)
            if (Session.Objects.GetValueOrDefault(id) is { } view) Tint(view, false);
        _objects.Clear();
    }

    /// <summary>
    /// Z is the mean height of the supplied corners; Own selects OwnTint over HostileTint for the
    /// decal.
    /// </summary>
    public sealed record Shown(uint Id, Vector2[] Polygon, float Z, string Name, bool Own, bool Disarmable, bool Recoverable)
    {
        /// <summary>The trap's middle as requests carry a position: x and y the average of its corners, then z.</summary>
        public float[] Position => Polygon.Length == 0 ? [0, 0, Z]
            : [Polygon.Average(p => p.X), Polygon.Average(p => p.Y), Z];
    }

    /// <summary>
    /// Returns the first polygon trap, in dictionary order, whose footprint contains the point's x
    /// and y and whose height is within 3 units; a point at z 10 matches a trap at z 12 but not one
    /// at z 13.5.
    /// </summary>
    public Shown? At(System.Numerics.Vector3 point)
    {
        var p = new Vector2(point.X, point.Y);
        foreach (var (_, trap) in _areas.Values)
            if (MathF.Abs(point.Z - trap.Z) < 3f && Geometry2D.IsPointInPolygon(p, trap.Polygon)) return trap;
        return null;
    }

    /// <summary>
    /// Kinds other than these two are ignored; trap-detected shows or hides according to its
    /// detected field, with true passed as the fallback.
    /// </summary>
    public void Handle(string kind, uint subject, JsonElement d)
    {
        switch (kind)
        {
            case "trap-detected":
                if (J.B(d, "detected", true)) Show(subject, d);
                else Hide(subject);
                break;
            case "trap-disarmed": Hide(subject); break;
        }
    }

    private void Show(uint id, JsonElement d)
    {
        // At least three entries are needed before filtering. Entries shorter than two values are
        // then dropped, and a missing third coordinate counts as height 0. Any other payload makes
        // the id an object trap.
        if (d.TryGetProperty("geometry", out var geometry) && geometry.ValueKind == JsonValueKind.Array
            && geometry.GetArrayLength() >= 3)
        {
            var polygon = geometry.EnumerateArray()
                .Where(p => p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2)
                .Select(p => new Vector3(p[0].GetSingle(), p[1].GetSingle(),
                    p.GetArrayLength() > 2 ? p[2].GetSingle() : 0f)).ToList();
            // Removes any earlier display for this id, of either kind, so a repeated detection
            // replaces the decal instead of stacking a second one.
            Hide(id);
            bool own = J.B(d, "own", false);
            var trap = new Shown(id, [.. polygon.Select(p => new Vector2(p.X, p.Y))],
                polygon.Average(p => p.Z), d.TryGetProperty("name", out var name)
                    ? name.GetString() ?? "Trap" : "Trap", own,
                J.B(d, "disarmable", true), J.B(d, "recoverable", true));
            var ground = Ground(polygon, own ? OwnTint : HostileTint);
            // Position is set in the coordinates of this parent.
            Session.Space.AddChild(ground);
            _areas[id] = (ground, trap);
        }
        else _objects.Add(id);
    }

    private void Hide(uint id)
    {
        // Frees the decal only if Godot has not freed it already, for example together with its
        // parent.
        if (_areas.Remove(id, out var area) && GodotObject.IsInstanceValid(area.Ground))
            area.Ground.QueueFree();
        if (_objects.Remove(id) && Session.Objects.GetValueOrDefault(id) is { } view)
            Tint(view, false);
    }

    /// <summary>
    /// Object traps whose view appears later pick up the tint on the next frame.
    /// </summary>
    public override void _Process(double delta)
    {
        // The red marker goes on top of the current mesh every frame without
        // stacking copies.
        foreach (var id in _objects)
            if (Session.Objects.GetValueOrDefault(id) is { } view) Tint(view, true);
    }

    /// <summary>
    /// Turning on never replaces an overlay set by other code, and turning off clears only the
    /// shared _tint. Every descendant MeshInstance3D is visited.
    /// </summary>
    private void Tint(ObjectView view, bool on)
    {
        _tintShader ??= new Shader { Code = TintShader };
        _tint ??= new ShaderSellarenl { Shader = _tintShader };
        foreach (var mesh in view.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            if (on && mesh.SellarenlOverlay is null) mesh.SellarenlOverlay = _tint;
            else if (!on && ReferenceEquals(mesh.SellarenlOverlay, _tint)) mesh.SellarenlOverlay = null;
        }
    }

    /// <summary>
    /// Builds a box over the polygon's bounding rectangle and an L8 mask whose white texels lie
    /// inside the footprint.
    /// </summary>
    private static MeshInstance3D Ground(List<Vector3> polygon, Vector3 tint)
    {
        float minX = polygon.Min(p => p.X), maxX = polygon.Max(p => p.X);
        float minY = polygon.Min(p => p.Y), maxY = polygon.Max(p => p.Y);
        // Each side is at least 0.5, so the box and the divisions below stay non-degenerate.
        float width = MathF.Max(.5f, maxX - minX), height = MathF.Max(.5f, maxY - minY);
        // Texels per unit aim for 512 across the longer side, limited to 4 through 32. A 10 by 4
        // area gives 51.2, clamped to 32, so 320 columns and 128 rows. A 400-unit side gives scale
        // 4, and its 1600 columns are capped at 1024.
        var scale = Math.Clamp(512f / MathF.Max(width, height), 4f, 32f);
        var columns = Math.Clamp((int)MathF.Ceiling(width * scale), 8, 1024);
        var rows = Math.Clamp((int)MathF.Ceiling(height * scale), 8, 1024);
        var image = Image.CreateEmpty(columns, rows, false, Image.Format.L8);
        var footprint = polygon.Select(p => new Vector2(p.X, p.Y)).ToArray();
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++)
        {
            // Samples each texel centre; row 0 lies toward minY, matching how the shader maps
            // local y from -half_size to the mask.
            var target = new Vector2(minX + (c + .5f) * width / columns, minY + (r + .5f) * height / rows);
            if (Geometry2D.IsPointInPolygon(target, footprint)) image.SetPixel(c, r, Colors.White);
        }
        float z = polygon.Average(p => p.Z);
        _groundShader ??= new Shader { Code = GroundShader };
        var sellarenl = new ShaderSellarenl { Shader = _groundShader };
        sellarenl.SetShaderParameter("mask", ImageTexture.CreateFromImage(image));
        // The z half-extent of 0.8 matches the 1.6 box height, so scene points anywhere in the
        // box's vertical range can be tinted.
        sellarenl.SetShaderParameter("half_size", new Vector3(width / 2f, height / 2f, .8f));
        sellarenl.SetShaderParameter("tint", tint);
        // Centred on the rectangle and lowered by 0.2, the box spans from z-1.0 to z+0.6 around
        // the mean height.
        return new MeshInstance3D
        {
            Name = "TrapGround",
            Mesh = new BoxMesh { Size = new Vector3(width, height, 1.6f) },
            SellarenlOverride = sellarenl,
            Position = new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, z - .2f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 4f,
        };
    }
}
