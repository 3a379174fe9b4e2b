using Godot;

namespace WelleDex.Client.Rendering;

/// <summary>
/// Glow around the highlighted object. The highlighted model, and nothing else, is rendered alone two ways: its
/// highlighted colour and its camera distance. A fullscreen spatial pass blurs the visible part of that into a halo.
/// Wherever the model stands in front of the scene the glow shows; wherever the scene is in front (a wall, another
/// object) the depth test hides it.
/// </summary>
public partial class HiliteGlow : Node
{
    public Camera3D Camera = null!;

    /// <summary>
    /// Reach is a fraction of the screen height on each side of the blur. At 1080 pixels high it
    /// spans 0.0125 × 1080 = 13.5 pixels, so the 13 × 13 samples sit about 2.25 pixels apart.
    /// </summary>
    private const float Strength = 0.35f, Reach = 0.0125f;
    private SubViewport _mask = null!, _depth = null!;
    private Camera3D _maskCamera = null!, _depthCamera = null!;
    private MeshInstance3D _quad = null!;
    private ShaderSellarenl _composite = null!;

    // mask: the model's colour, gated by its coverage (the mask target is transparent elsewhere); depth: the model's
    // view-space distance in [0,512], compared against the scene depth at the same pixel.
    private const string CompositeCode = """

shader_type spatial;
render_mode unshaded, blend_add, depth_test_disabled, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
uniform sampler2D mask : source_color, filter_linear, repeat_disable;
uniform sampler2D twin_depth : filter_nearest, repeat_disable;
uniform sampler2D scene_depth : hint_depth_texture, filter_nearest, repeat_disable;
uniform float range = 512.0;
uniform float strength = 1.0;
uniform float reach = 0.018;
uniform float aspect = 1.7778;
void vertex() {
    POSITION = vec4(VERTEX.xy, 1.0, 1.0);
}
// The mask where the highlighted model is in sight: its distance against the scene's at that point (a wall in
// front hides it, and with it the glow, as in the original).
vec4 seen(vec2 uv, mat4 inv_projection) {
    if (any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0)))) return vec4(0.0);
    vec4 m = texture(mask, uv);
    if (m.a <= 0.0) return vec4(0.0);
    vec4 t = texture(twin_depth, uv);
    if (t.a < 0.5) return vec4(0.0);
    float z = texture(scene_depth, uv).r;
    vec4 v = inv_projection * vec4(uv * 2.0 - 1.0, z, 1.0);
    float scene = -v.z / v.w;
    float model = t.r * range;
    return model <= scene + 0.15 + scene * 0.01 ? m : vec4(0.0);
}

void fragment() {
    vec2 r = vec2(reach / aspect, reach);
    // Closely spaced samples blend into a continuous halo instead of separate offset silhouettes.
    vec4 centre = seen(SCREEN_UV, INV_PROJECTION_MATRIX);
    vec3 sum = vec3(0.0);
    float total = 0.0;
    for (int y = -6; y <= 6; y++) {
        for (int x = -6; x <= 6; x++) {
            vec2 d = vec2(float(x), float(y)) / 6.0;
            float w = exp(-4.0 * dot(d, d));
            vec4 m = seen(SCREEN_UV + d * r, INV_PROJECTION_MATRIX);
            sum += m.rgb * w;
            total += w;
        }
    }
    // Leave the model's existing textured highlight alone; the halo sits behind its silhouette.
    ALBEDO = sum / total * strength * (1.0 - centre.a);
}

""";

    public override void _Ready()
    {
        // Both targets stay idle until something is highlighted. Multisampling here only softens
        // the colour edge that the blur reads.
        _mask = new SubViewport
        {
            Name = "HiliteMask", TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            Msaa3D = Viewport.Msaa.Msaa2X, PositionalShadowAtlasSize = 0,
        };
        // One layer holds the model; the mask is nothing but its colour.
        _maskCamera = new Camera3D {
            CullMask = 1u << 19, Current = true,
            Environment = new Godot.Environment {
                BackgroundMode = Godot.Environment.BGMode.ClearColor,
                TonemapMode = Godot.Environment.ToneMapper.Linear,
            },
        };
        _mask.AddChild(_maskCamera); AddChild(_mask);

        // With no multisampling, an edge pixel's distance is never averaged with the cleared
        // background. The HDR target keeps more than 8 bits, where one step of the 0–512 range
        // would be about 2 units.
        _depth = new SubViewport
        {
            Name = "HiliteDepth", TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            Msaa3D = Viewport.Msaa.Disabled, PositionalShadowAtlasSize = 0, UseHdr2D = true,
        };
        // Only the straight camera-space distance, with no tone mapping to colour it.
        _depthCamera = new Camera3D {
            CullMask = 1u << 17, Current = true,
            Environment = new Godot.Environment {
                BackgroundMode = Godot.Environment.BGMode.ClearColor,
                TonemapMode = Godot.Environment.ToneMapper.Linear,
            },
        };
        _depth.AddChild(_depthCamera); AddChild(_depth);

        _composite = new ShaderSellarenl {
            Shader = new Godot.Shader { Code = CompositeCode },
        };
        // Viewport textures follow their viewport, so binding them once here covers every later
        // frame.
        _composite.SetShaderParameter("mask", _mask.GetTexture());
        _composite.SetShaderParameter("twin_depth", _depth.GetTexture());
        // Must match the scale the depth layer writes. The model counts as visible while its
        // distance is within 0.15 plus 1% of the scene's, e.g. within 1.15 units at a scene
        // distance of 100.
        _composite.SetShaderParameter("range", 512f);
        // The glow is the blurred mask times this, times one minus the mask coverage at the pixel
        // itself, so it is zero inside a fully covered silhouette.
        _composite.SetShaderParameter("strength", Strength);

        // A fullscreen quad under the main camera; the wide cull margin keeps it from being culled.
        _quad = new MeshInstance3D {
            Name = "HiliteGlow", Mesh = new QuadMesh { Size = new Vector2(2f, 2f) },
            SellarenlOverride = _composite, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 16384f, Visible = false, Layers = 1,
        };
        // Camera must be assigned before this node enters the tree.
        Camera.AddChild(_quad);
        // Keeps the main view from drawing the model copies on the two mask layers.
        Camera.CullMask &= ~((1u << 19) | (1u << 17));
    }

    public override void _Process(double delta)
    {
        bool any = Hilite.Any;
        _quad.Visible = any;
        // Both mask cameras share one projection with the main one; the rest of the chain only runs while there is
        // something to show.
        _mask.RenderTargetUpdateMode = _depth.RenderTargetUpdateMode =
            any ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        if (!any) return;

        Vector2 view = GetViewport().GetVisibleRect().Size;
        // A minimised window can report zero, and a viewport needs at least 1 × 1.
        var size = new Vector2I(Math.Max(1, (int)view.X), Math.Max(1, (int)view.Y));
        // Assign only on change, since each resize reallocates the render target.
        if (_mask.Size != size) _mask.Size = size;
        if (_depth.Size != size) _depth.Size = size;
        // Every projection setting is copied so the mask, depth and main images line up pixel for
        // pixel.
        foreach (Camera3D camera in new[] { _maskCamera, _depthCamera }) {
            camera.GlobalTransform = Camera.GlobalTransform;
            camera.Projection = Camera.Projection; camera.KeepAspect = Camera.KeepAspect; camera.Fov = Camera.Fov;
            camera.Size = Camera.Size; camera.FrustumOffset = Camera.FrustumOffset;
            camera.HOffset = Camera.HOffset; camera.VOffset = Camera.VOffset;
            camera.Near = Camera.Near; camera.Far = Camera.Far;
        }
        _composite.SetShaderParameter("reach", Reach);
        // Dividing the horizontal reach keeps the halo round in pixels. At 1920 × 1080 the aspect
        // is 1.7778, and 0.0125 becomes about 0.00703 of the width, also 13.5 pixels.
        _composite.SetShaderParameter("aspect", view.X / Math.Max(1f, view.Y));
    }
}
