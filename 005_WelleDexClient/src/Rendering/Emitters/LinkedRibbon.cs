/*
 * Particles are spawned from BirthRate over an XSize by YSize rectangle on the parent emitter and
 * moved every frame. An ImmediateMesh of quads linking consecutive list entries is then rebuilt
 * from them. Free particles integrate gravity derived from Mass plus a divisor drag. With a
 * supported bound target, PointToPoint.Position instead places each particle from its birth point,
 * the target, its age and its life. Dead particles are removed in place, so list order stays spawn
 * order and defines the ribbon.
 */
using Godot;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Content;

namespace WelleDex.Client.Rendering.Emitters;

// NWN linked emitter: particles are joined by triangle quads into one continuous camera-facing ribbon.
// Particles integrate under gravity and drag; each then travels along the ribbon with its age-normalized
// width/colour. Point-to-point strips move their beads from the birth position toward the bound target.
public partial class LinkedRibbon : MeshInstance3D
{
    public void SetEmitting(bool on) => _emitting = on;

    private struct Particle
    {
        public Vector3 Pos;
        public Vector3 Vel;   // world space
        public Vector3 Birth; // P2P source position (point-to-point emitters travel from here)
        public float Age;
        public float Life;
    }

    private readonly EmitterData _e;
    private readonly ImmediateMesh _mesh = new();
    /// <summary>
    /// New particles are appended, so index 0 is the oldest.
    /// </summary>
    private readonly List<Particle> _live = new();
    private readonly System.Random _rng = new();
    /// <summary>
    /// Fractional births carry over between frames: at rate 25 and dt 0.016 the totals run 0.4,
    /// 0.8, 1.2, and the third frame spawns one and keeps 0.2.
    /// </summary>
    private float _owed;
    private bool _emitting = true; // off-state emitters keep drawing their remaining trail

    public LinkedRibbon(EmitterData e, TextureFactory textures, EmitterOptions options)
    {
        _e = e;
        Mesh = _mesh;
        this.SellarenlOverride = StripSellarenls.Get(e, textures);
        CastShadow = ShadowCastingSetting.Off;
        TopLevel = true;
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        var e = _e;
        GlobalTransform = Transform3D.Identity;
        var emitter = GetParent<AuroraEmitter>();
        var origin = emitter.GlobalTransform;
        var tgt = emitter.Target;
        // Point-to-point strips whose target has gone drop their whole trail.
        var p2p = emitter.HasBoundTarget && PointToPoint.Supports(e) && tgt != null;
        if (p2p && !GodotObject.IsInstanceValid(tgt!))
        {
            _live.Clear();
            _mesh.ClearSurfaces();
            return;
        }
        // Life is clamped to 0.02..30 s and stored per particle at spawn.
        var life = Math.Clamp(e.LifeExpectancy, 0.02f, 30f);
        if (_emitting && e.BirthRate > 0)
        {
            _owed += e.BirthRate * dt;
            var born = (int)_owed;
            _owed -= born;
            // Births beyond 200 in a frame are dropped, because _owed has already been reduced.
            born = Math.Min(born, 200);
            for (var i = 0; i < born; i++)
            {
                // Offsets are halved and divided by 100, so an XSize of 200 gives x in [-1, 1].
                var start = new Vector3(
                    ((float)_rng.NextDouble() * 2f - 1f) * e.XSize * 0.5f / 100f,
                    ((float)_rng.NextDouble() * 2f - 1f) * e.YSize * 0.5f / 100f,
                    0f);
                // Uniform direction inside the spread cone around the emitter's local +Z.
                var cosT = Mathf.Lerp(MathF.Cos(Math.Min(e.Spread, MathF.PI * 2f) * 0.5f), 1f, (float)_rng.NextDouble());
                // Spread is capped at 2π, so the half-angle never exceeds π; a Spread of 0 makes
                // cosT 1, pointing straight along +Z.
                var sinT = MathF.Sqrt(Math.Max(0f, 1f - cosT * cosT));
                var phi = (float)_rng.NextDouble() * MathF.PI * 2f;
                // The emitter's basis turns the local cone into world space.
                var dir = (origin.Basis * new Vector3(sinT * MathF.Cos(phi), sinT * MathF.Sin(phi), cosT)).Normalized();
                // Speed is Velocity ± RandomVelocity, drawn uniformly.
                var initv = e.Velocity + ((float)_rng.NextDouble() * 2f - 1f) * e.RandomVelocity;
                _live.Add(new Particle
                {
                    Pos = origin * start,
                    Birth = origin * start,
                    Vel = dir * initv,
                    Age = 0f,
                    Life = life,
                });
            }
        }

        // A negative Mass would push particles upward.
        var grav = Vector3.Down * (e.Mass * 9.8f);

        // Iterating backwards lets RemoveAt run without skipping entries.
        for (var i = _live.Count - 1; i >= 0; i--)
        {
            var p = _live[i];
            p.Age += dt;
            if (p.Age >= p.Life) { _live.RemoveAt(i); continue; }
            // Point-to-point particles ignore velocity entirely.
            if (p2p) p.Pos = Convert.V(PointToPoint.Position(Convert.N(p.Birth), Convert.N(tgt!.GlobalPosition), p.Age, p.Life));
            else
            {
                p.Vel += grav * dt;
                // Drag divides velocity: Drag 2 at dt 0.02 divides by 1.04, and negative drag
                // counts as 0.
                p.Vel /= 1f + Math.Max(0f, e.Drag) * dt;
                p.Pos += p.Vel * dt;
            }
            // Particle is a struct, so the modified copy must be written back.
            _live[i] = p;
        }

        // Age order == trail order == array order.
        _mesh.ClearSurfaces();
        // A ribbon needs at least two particles.
        if (_live.Count < 2) return;
        var cam = GetViewport().GetCamera3D();
        if (cam == null) return;
        var camPos = cam.GlobalPosition;
        var n = _live.Count;
        var left = new Vector3[n];
        var right = new Vector3[n];
        var colors = new Color[n];
        for (var i = 0; i < n; i++)
        {
            var p = _live[i];
            var t = Math.Clamp(p.Age / p.Life, 0f, 1f);
            // The tangent comes from the neighbours, one-sided at the ends.
            var along = _live[Math.Min(i + 1, n - 1)].Pos - _live[Math.Max(i - 1, 0)].Pos;
            var side = along.Normalized().Cross(camPos - p.Pos).Normalized()
                * (FxMath.LinkedWidth(Mathf.Lerp(e.SizeStart, e.SizeEnd, t)) * 0.5f);
            left[i] = p.Pos - side;
            right[i] = p.Pos + side;
            colors[i] = AuroraEmitter.Linear(
                System.Numerics.Vector3.Lerp(e.ColorStart, e.ColorEnd, t),
                Math.Clamp(Mathf.Lerp(e.AlphaStart, e.AlphaEnd, t), 0f, 1f),
                AuroraEmitter.Gamma(e));
        }
        _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        void Vertex(Vector3 ci, Color color, float cl, float cd) { _mesh.SurfaceSetColor(color); _mesh.SurfaceSetUV(new Vector2(cl, cd)); _mesh.SurfaceAddVertex(ci); }
        // n particles give n − 1 quads of two triangles each. V runs from 0 to 1 across every
        // segment, so the texture repeats per segment.
        for (var i = 0; i + 1 < n; i++)
        {
            Vertex(left[i], colors[i], 0, 0); Vertex(right[i], colors[i], 1, 0); Vertex(right[i + 1], colors[i + 1], 1, 1);
            Vertex(left[i], colors[i], 0, 0); Vertex(right[i + 1], colors[i + 1], 1, 1); Vertex(left[i + 1], colors[i + 1], 0, 1);
        }
        _mesh.SurfaceEnd();
    }
}
