/*
 * Each frame this draws a camera-facing triangle strip along a cached polyline running from the
 * parent AuroraEmitter to its Target. The polyline comes from FxMath.LightningPath and is rebuilt
 * when a countdown expires. Colour, alpha and width come from the EmitterData, with colour and
 * alpha lerped from the start values to the end values along the path.
 */
using Godot;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Content;

namespace WelleDex.Client.Rendering.Emitters;

// Lightning subtype: a jittered bolt strip between the emitter and its bound target. The path is re-rolled
// every lightning delay; in between, its endpoints follow both nodes. No target or birth_rate==0 draws nothing.
public partial class LightningBolt : MeshInstance3D
{
    private readonly EmitterData _e;
    private readonly ImmediateMesh _mesh = new();
    private readonly System.Random _rng = new();
    private System.Numerics.Vector3[] _path = System.Array.Empty<System.Numerics.Vector3>();
    /// <summary>
    /// Seconds left before the path is rebuilt. It starts at 0, so the first drawable frame builds
    /// a path.
    /// </summary>
    private double _next;

    public LightningBolt(EmitterData e, TextureFactory textures)
    {
        _e = e;
        Mesh = _mesh;
        this.SellarenlOverride = StripSellarenls.Get(e, textures);
        CastShadow = ShadowCastingSetting.Off;
        // With TopLevel set and GlobalTransform reset to identity every frame, the vertices are
        // world-space positions.
        TopLevel = true;
    }

    public override void _Process(double delta)
    {
        // Surfaces are cleared before any early return, so no stale bolt stays on screen.
        _mesh.ClearSurfaces();
        GlobalTransform = Transform3D.Identity;
        var emitter = GetParent<AuroraEmitter>();
        var tgt = emitter.Target;
        if (tgt == null || !GodotObject.IsInstanceValid(tgt) || _e.BirthRate <= 0) return;
        var from = emitter.GlobalPosition;
        var to = tgt.GlobalPosition;
        var span = from.DistanceTo(to);
        if (span < 0.001f) return;

        _next -= delta;
        // The length check also catches the initial empty array.
        if (_next <= 0 || _path.Length < 2)
        {
            // Example: a delay of 0 falls back to 0.1 s, and 0.01 is raised to 0.04 s.
            _next = Math.Max(0.04f, _e.LightningDelay > 0f ? _e.LightningDelay : 0.1f);
            // Example: span 3 gives 10, plus a LightningSubDiv of 2 gives 12, which is then
            // clamped to 3..48.
            var div = (int)(span / 0.3f) + (int)_e.LightningSubDiv;
            div = Math.Clamp(div, 3, 48);
            // Example: radius 0.01 rises to 0.02, so span 3 with scale 0.5 gives 0.02 + 3 × 0.5 ×
            // 0.15 = 0.245.
            var jitter = Math.Max(_e.LightningRadius, 0.02f) + span * Math.Clamp(_e.LightningScale, 0f, 1f) * 0.15f;
            _path = FxMath.LightningPath(Convert.N(from), Convert.N(to), div, jitter, _rng);
        }
        else
        {
            _path[0] = Convert.N(from);
            _path[^1] = Convert.N(to);
        }

        var cam = GetViewport().GetCamera3D();
        if (cam == null) return;
        var camPos = cam.GlobalPosition;
        // The offset is half × 0.5 on each side, so the strip's full width equals half.
        var half = Math.Max(0.04f, Math.Max(_e.SizeStart, _e.SizeEnd));
        _mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
        for (var i = 0; i < _path.Length; i++)
        {
            var p = Convert.V(_path[i]);
            var t = (float)i / (_path.Length - 1);
            // The tangent comes from the neighbouring points, which gives a one-sided difference
            // at the ends.
            var dir = Convert.V(_path[Math.Min(i + 1, _path.Length - 1)] - _path[Math.Max(i - 1, 0)]).Normalized();
            // Crossing the tangent with the view vector makes the strip face the camera.
            var side = dir.Cross(camPos - p).Normalized() * (half * 0.5f);
            var c = AuroraEmitter.Linear(
                System.Numerics.Vector3.Lerp(_e.ColorStart, _e.ColorEnd, t),
                Math.Clamp(Mathf.Lerp(_e.AlphaStart, _e.AlphaEnd, t), 0f, 1f),
                AuroraEmitter.Gamma(_e));
            _mesh.SurfaceSetColor(c);
            // U runs 0 to 1 across the strip, and V follows t along it.
            _mesh.SurfaceSetUV(new Vector2(0, t));
            _mesh.SurfaceAddVertex(p - side);
            _mesh.SurfaceSetColor(c);
            _mesh.SurfaceSetUV(new Vector2(1, t));
            _mesh.SurfaceAddVertex(p + side);
        }
        _mesh.SurfaceEnd();
    }
}
