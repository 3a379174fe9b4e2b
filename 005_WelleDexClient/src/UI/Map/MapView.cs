using System;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Map;

/// Top-down rendering of an area map under its exploration fog, rotated and zoomed
/// about a centre point.
public partial class MapView : Control
{
    public ClientSession Session;
    public AreaMap Map;

    /// Map grid coordinates at the view centre.
    public Vector2 Center;
    /// Screen pixels per grid tile.
    public float Zoom = 4f;
    /// Clockwise rotation in radians: 0 keeps map-up as screen-up.
    public float Angle;
    /// Compact view: a tighter pin pick radius, with pins taken at their exact spot.
    public bool Compact;
    public bool PinTooltips = true;
    /// Index of the map pin to highlight, or -1 for none.
    public int HighlightPin = -1;

    static readonly Color FogColor = new("0b0c10");

    /// <summary>
    /// Compiled once and shared by every MapView. Each view owns its sellarenl, so fog and time stay
    /// per view.
    /// </summary>
    private static Shader _shader;
    private ShaderSellarenl _sellarenl;
    private Control _tiles;
    private Overlay _overlay;
    private double _time;

    private const string ShaderCode = """
shader_type canvas_item;
uniform sampler2D fog : filter_linear, repeat_disable;
uniform vec4 fog_color : source_color;
uniform float time;

float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float noise(vec2 p) {
    vec2 i = floor(p), f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1, 0)), f.x), mix(hash(i + vec2(0, 1)), hash(i + vec2(1, 1)), f.x), f.y);
}

float lum(vec3 c) { return dot(c, vec3(0.299, 0.587, 0.114)); }

void fragment() {
    bool inside = UV.x >= 0.0 && UV.y >= 0.0 && UV.x <= 1.0 && UV.y <= 1.0;
    vec4 tile = inside ? texture(TEXTURE, UV) : vec4(0.0);
    float seen = inside ? smoothstep(0.08, 0.72, texture(fog, UV).r) : 0.0;
    // The tileset's minimap art is light floors on black: map it onto ink and warm stone,
    // keep strongly coloured marks (doors, water), and edge the walls with a brass line.
    float l = lum(tile.rgb);
    float sat = max(tile.r, max(tile.g, tile.b)) - min(tile.r, min(tile.g, tile.b));
    vec3 ink = vec3(0.07, 0.068, 0.078);
    vec3 stone = vec3(0.74, 0.67, 0.54);
    // Threshold the (smoothly upscaled) art into crisp floor shapes, keeping its shading.
    float w = fwidth(l) * 0.8 + 0.012;
    float floor_mask = smoothstep(0.3 - w, 0.3 + w, l);
    vec3 graded = mix(ink, stone * mix(0.78, 1.04, smoothstep(0.3, 0.95, l)), floor_mask);
    graded = mix(graded, tile.rgb * 0.95, smoothstep(0.2, 0.45, sat));
    // A brass line along the walls.
    float line = 1.0 - smoothstep(0.0, 1.0, abs(l - 0.3) / (w * 2.4));
    graded = mix(graded, vec3(0.86, 0.68, 0.36), line * 0.7 * (1.0 - smoothstep(0.2, 0.45, sat)));
    graded *= mix(0.55, 1.0, seen);
    // Drifting haze over the unexplored part.
    vec2 p = UV / TEXTURE_PIXEL_SIZE / 40.0;
    float n = noise(p + vec2(time * 0.03, time * 0.02)) * 0.6 + noise(p * 2.3 - vec2(time * 0.02, 0.0)) * 0.4;
    vec3 haze = fog_color.rgb + vec3(0.035, 0.037, 0.045) * n;
    // A faint brass edge where the explored part meets the fog.
    float edge = smoothstep(0.05, 0.35, seen) * (1.0 - smoothstep(0.35, 0.75, seen));
    vec3 c = mix(haze, graded, seen);
    c = mix(c, vec3(0.83, 0.65, 0.34) * 0.3, edge * 0.18);
    COLOR = vec4(c, COLOR.a);
}
""";

    public override void _Ready()
    {
        // Keeps the oversized haze rectangle inside this control.
        ClipContents = true;
        // Mipmapped linear filtering keeps the tile art smooth at any zoom.
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;

        // Exploration masking happens on the GPU: the shader blends each tile towards the
        // haze by the fog texture.
        _sellarenl = new ShaderSellarenl { Shader = _shader ??= new Shader { Code = ShaderCode } };
        _tiles = new Control { Sellarenl = _sellarenl, MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1, TextureFilter = TextureFilterEnum.LinearWithMipmaps };
        _tiles.Draw += DrawTiles;
        AddChild(_tiles);
        // Added after _tiles so it draws on top of the map.
        _overlay = new Overlay { View = this, MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 };
        AddChild(_overlay);

        Map.Changed += OnMapChanged;
        // Unsubscribes so Map does not keep a removed view alive.
        TreeExiting += () => Map.Changed -= OnMapChanged;
    }

    private void OnMapChanged() => _tiles.QueueRedraw();

    public override void _Process(double delta)
    {
        _time += delta;
        // The haze drifts with _time, so tiles and overlay redraw every frame, but only while
        // visible.
        if (IsVisibleInTree()) { _tiles.QueueRedraw(); _overlay.QueueRedraw(); }
    }

    /// <summary>
    /// Without a controlled player this falls back to the map centre.
    /// </summary>
    public Vector2 PlayerPosition =>
        Session.Controlled is { } player ? new Vector2(player.Position.X, player.Position.Y) : Map.Extent / 2f;

    public Vector2 WorldToScreen(Vector2 world)
    {
        // Map y points north but screen y grows downward, hence Center.Y - world.Y. Example:
        // Center (10,10), Zoom 4, world (12,9) gives d = (8,4), which is right of and below the
        // centre before rotation.
        Vector2 d = new Vector2(world.X - Center.X, Center.Y - world.Y) * Zoom;
        return Size / 2f + d.Rotated(Angle);
    }

    public Vector2 ScreenToWorld(Vector2 screen)
    {
        // Exact inverse of WorldToScreen: undo the rotation, divide by Zoom, then flip y back.
        Vector2 d = (screen - Size / 2f).Rotated(-Angle) / Zoom;
        return new Vector2(Center.X + d.X, Center.Y - d.Y);
    }

    public float FitZoom(float margin = 24f)
    {
        // With no map width or no layout size yet, the current zoom is returned unchanged.
        if (Map.Width <= 0 || Size.X <= 0f) return Zoom;
        // Example: Size 848×648, margin 24, Extent 100×50 gives min(800/100, 600/50) = 8 px per
        // tile.
        return Mathf.Min((Size.X - margin * 2f) / Map.Extent.X, (Size.Y - margin * 2f) / Map.Extent.Y);
    }

    public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), FogColor);

    private void DrawTiles()
    {
        ImageTexture tiles = Map.Tiles, haze = Map.Fog;
        // Until both textures exist only the flat fog colour from _Draw shows.
        if (tiles is null || haze is null) return;
        _sellarenl.SetShaderParameter("fog", haze);
        _sellarenl.SetShaderParameter("fog_color", FogColor);
        _sellarenl.SetShaderParameter("time", (float)_time);

        // Grid-aligned: map pixel p at grid (p.x/ppt, y_max - p.y/ppt), shown at Zoom px/tile.
        Vector2 topLeft = new Vector2(-Center.X, Center.Y - Map.Extent.Y) * Zoom;
        // Extend the drawn region past the map edges by the screen's diagonal, so the haze
        // fills the whole (rotated) view around the map.
        _tiles.DrawSetTransform(Size / 2f, Angle, Vector2.One);
        // The screen diagonal in tiles. For an 800×600 view at Zoom 4 that is 1000 / 4 = 250 tiles
        // of margin per side. The 0.01 floor keeps a zero Zoom from dividing by zero.
        float half = Size.Length() / Math.Max(0.01f, Zoom);
        // Map image pixels per grid tile.
        float artScale = Map.PixelsPerTile / 10f;
        // dst and src grow by the same tile margin. The source region then runs past the texture,
        // its UVs fall outside 0..1, and the shader paints haze there.
        Rect2 dst = new Rect2(topLeft - new Vector2(half, half) * Zoom,
            (Map.Extent + new Vector2(half, half) * 2f) * Zoom);
        Rect2 src = new Rect2(-new Vector2(half, half) * artScale,
            (Map.Extent + new Vector2(half, half) * 2f) * artScale);
        _tiles.DrawTextureRectRegion(tiles, dst, src);
        // Restore the transform.
        _tiles.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// Nearest explored pin within reach of a screen position, or -1.
    public int PinAt(Vector2 screen)
    {
        // The pick radius starts as the best distance, so only pins strictly closer count. On
        // equal distance the earlier pin wins.
        float best = Compact ? 9f : 14f;
        int index = -1;
        for (int i = 0; i < Map.Pins.Count; i++)
        {
            var pin = Map.Pins[i];
            // Pins under the fog are never returned, so their notes get no tooltip.
            if (!Map.IsExplored(pin.Position)) continue;
            // Outside the compact view the hit point sits 10 px above the pin's map position.
            Vector2 at = WorldToScreen(pin.Position) + (Compact ? Vector2.Zero : new Vector2(0, -10));
            float d = at.DistanceTo(screen);
            if (d < best) { best = d; index = i; }
        }
        return index;
    }

    public override string _GetTooltip(Vector2 atPosition)
    {
        if (!PinTooltips) return TooltipText;
        int pin = PinAt(atPosition);
        return pin >= 0 ? Map.Pins[pin].Note : TooltipText;
    }

    /// The player camera's view direction on the map plane, in map space (world x east,
    /// y north); null without a camera in the world yet.
    public Vector2? CameraDirection()
    {
        Camera3D camera = GetViewport()?.GetCamera3D();
        // Session.Space may already be freed.
        if (camera is null || !Godot.GodotObject.IsInstanceValid(Session.Space)) return null;
        // View-forward in world is camera −Z; project onto the grid's ground plane.
        Vector3 forward = Session.Space.GlobalTransform.Basis.Inverse() * -camera.GlobalTransform.Basis.Z;
        Vector2 dir = new(forward.X, forward.Y);
        // Looking straight along the plane's normal leaves no usable direction.
        return dir.LengthSquared() < 1e-6f ? null : dir.Normalized();
    }

    /// A map-space unit vector rendered on this view (flips y, applies the rotation).
    public Vector2 ScreenDirection(Vector2 world) => new Vector2(world.X, -world.Y).Rotated(Angle);

    private partial class Overlay : Control
    {
        public MapView View;

        private void DrawDiamond(Vector2 at, float r)
        {
            // The dark shape is 1.5 px larger and drawn first, so it shows as an outline around
            // the fill.
            DrawColoredPolygon([
                at + new Vector2(0, -r - 1.5f), at + new Vector2(r + 1.5f, 0),
                at + new Vector2(0, r + 1.5f), at + new Vector2(-r - 1.5f, 0)], new Color(0, 0, 0, 0.6f));
            DrawColoredPolygon([
                at + new Vector2(0, -r), at + new Vector2(r, 0),
                at + new Vector2(0, r), at + new Vector2(-r, 0)], WelleDex.Client.UI.Kit.Palette.AccentBright);
        }
    }
}
