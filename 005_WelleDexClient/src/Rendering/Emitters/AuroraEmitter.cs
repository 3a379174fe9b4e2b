using Godot;
using WelleDex.Content;

namespace WelleDex.Client.Rendering.Emitters;

/// <summary>
/// One model emitter as a node. Fountain, Single and Explosion emitters run on the GPU through
/// <see cref="EmitterShaders"/>; a Linked emitter is a <see cref="LinkedRibbon"/> child and a Lightning
/// emitter a <see cref="LightningBolt"/> child. The node is named "em" so animations find it under its
/// attachment; their value tracks write the emitter's parameters through <see cref="Property"/>.
/// </summary>
public partial class AuroraEmitter : Node3D
{
    /// <summary>
    /// Gamma that turns an emitter's authored colours into the linear colours Godot blends. Settable
    /// from the command line (--visual-particle-gamma).
    /// </summary>
    public static float ColorGamma = 2.2f;
    /// <summary>
    /// Additive (Lighten) emitters add light in display values: their colours and their textures,
    /// which the add shader samples without sRGB conversion, take this gamma instead.
    /// </summary>
    public static float AdditiveGamma = 1f;
    /// <summary>Curve on the final alpha of blended (non-additive) particles.</summary>
    public static float BlendedAlphaGamma = 1f;

    /// <summary>The largest pool one emitter gets.</summary>
    private const int MaxParticles = 2000;

    /// <summary>This emitter's own copy of its data; animation keys write into it.</summary>
    public EmitterData Data { get; private set; } = new();
    public EmitterOptions Options { get; private set; } = new();

    /// <summary>The node a Point2Point emitter travels to, or a lightning bolt strikes.</summary>
    public Node3D? Target { get; set; }

    /// <summary>True once a caller bound the target explicitly (a beam's far end).</summary>
    public bool HasBoundTarget { get; private set; }

    private GpuParticles3D? _particles;
    private ShaderSellarenl? _process;
    private LinkedRibbon? _ribbon;
    private float _maxBirthRate;
    private bool _emitting = true;

    public static AuroraEmitter Create(EmitterData e, TextureFactory textures, EmitterOptions? options)
    {
        options ??= new EmitterOptions { Range = EmitterRange.Of(e, "", null) };
        var emitter = new AuroraEmitter { Name = "em", Data = e.Clone(), Options = options };
        var data = emitter.Data;
        if (data.Is("Lightning")) emitter.AddChild(new LightningBolt(data, textures));
        else if (data.Render.Equals("Linked", StringComparison.OrdinalIgnoreCase))
            emitter.AddChild(emitter._ribbon = new LinkedRibbon(data, textures, options));
        else emitter.BuildParticles(textures);
        return emitter;
    }

    /// <summary>Binds the target for good: a beam's far end, which may sit under another parent.</summary>
    public void BindTarget(Node3D target)
    {
        Target = target;
        HasBoundTarget = true;
    }

    /// <summary>Additive emitters use <see cref="AdditiveGamma"/>, every other one <see cref="ColorGamma"/>.</summary>
    public static float Gamma(EmitterData e) => IsAdditive(e) ? AdditiveGamma : ColorGamma;

    /// <summary>An authored colour and alpha as a linear colour, through the given gamma.</summary>
    public static Color Linear(System.Numerics.Vector3 colour, float alpha, float gamma) => new(
        MathF.Pow(Math.Max(colour.X, 0f), gamma),
        MathF.Pow(Math.Max(colour.Y, 0f), gamma),
        MathF.Pow(Math.Max(colour.Z, 0f), gamma),
        alpha);

    /// <summary>The property an animation value track writes to change one parameter.</summary>
    public static string Property(EmitterParam param) => PropertyPrefix + param;

    private const string PropertyPrefix = "emitter/";

    private static bool IsAdditive(EmitterData e) => e.Blend.StartsWith("Lighten", StringComparison.OrdinalIgnoreCase);

    /// <summary>Turns births on or off; particles already alive play out.</summary>
    public void SetEmitting(bool on)
    {
        _emitting = on;
        _ribbon?.SetEmitting(on);
        if (_particles == null) return;
        // An explosion only ever emits on a detonation.
        if (!IsBurst) _particles.Emitting = on;
        else if (!on) _particles.Emitting = false;
    }

    /// <summary>Fires an explosion's burst now.</summary>
    public void Detonate()
    {
        if (_particles == null) return;
        _particles.Restart();
        _particles.Emitting = true;
    }

    /// <summary>Called by an animation's method track at each "detonate" event.</summary>
    public void DetonateEvent()
    {
        if (Data.Is("Explosion") && _emitting) Detonate();
    }

    /// <summary>
    /// An explosion whose birth rate no animation keys emits in bursts: its birth rate is the number
    /// of particles each detonation throws.
    /// </summary>
    private bool IsBurst => Data.Is("Explosion") && !Options.Range.BirthRateKeyed;

    public override bool _Set(StringName property, Variant value)
    {
        if (!TryParam(property, out EmitterParam param)) return false;
        if (EmitterData.IsColor(param))
        {
            Color c = value.AsColor();
            Data.Set(param, c.R, 0);
            Data.Set(param, c.G, 1);
            Data.Set(param, c.B, 2);
        }
        else Data.Set(param, value.AsSingle());
        Apply();
        return true;
    }

    public override Variant _Get(StringName property)
    {
        if (!TryParam(property, out EmitterParam param)) return default;
        return EmitterData.IsColor(param)
            ? new Color(Data.Get(param, 0), Data.Get(param, 1), Data.Get(param, 2))
            : Data.Get(param);
    }

    private static bool TryParam(StringName property, out EmitterParam param)
    {
        param = default;
        string name = property.ToString();
        return name.StartsWith(PropertyPrefix, StringComparison.Ordinal)
            && Enum.TryParse(name[PropertyPrefix.Length..], out param);
    }

    private void BuildParticles(TextureFactory textures)
    {
        var e = Data;
        bool single = e.Is("Single");
        _maxBirthRate = Math.Max(Options.Range.MaxBirthRate, e.BirthRate);
        float maxLife = Math.Max(Options.Range.MaxLife, e.LifeExpectancy);
        int amount = single ? 1
            : IsBurst ? (int)Math.Ceiling(e.BirthRate)
            : (int)Math.Ceiling(_maxBirthRate * Math.Max(maxLife, 0.05f));
        amount = Math.Clamp(amount, 1, MaxParticles);

        (int processMode, int drawMode) = RenderModes(e.Render);
        _process = new ShaderSellarenl { Shader = single ? EmitterShaders.SingleProcess : EmitterShaders.Process };
        _process.SetShaderParameter("mode", processMode);

        Mesh drawMesh;
        var chunk = e.Chunk.Length > 0 ? Options.Chunk?.Invoke(e.Chunk) : null;
        if (chunk is { } c)
        {
            // A chunk is a small model thrown as a particle: it tumbles and keeps its own sellarenl.
            _process.SetShaderParameter("mode", EmitterShaders.ProcessTumble);
            drawMesh = c.Mesh;
            if (c.Mesh.GetSurfaceCount() > 0 && c.Sellarenl != null) c.Mesh.SurfaceSetSellarenl(0, c.Sellarenl);
        }
        else
        {
            bool additive = IsAdditive(e);
            string blend = additive ? "add"
                : e.Blend.StartsWith("Punch", StringComparison.OrdinalIgnoreCase) ? "cut" : "mix";
            var draw = new ShaderSellarenl
            {
                Shader = EmitterShaders.DrawShader(blend, e.Tinted, e.TwoSided || drawMode != EmitterShaders.DrawCamera)
            };
            var entry = textures.Get(e.Texture);
            draw.SetShaderParameter("tex", entry?.Texture);
            draw.SetShaderParameter("has_tex", entry != null);
            draw.SetShaderParameter("flip_v", entry?.FlipV == true);
            draw.SetShaderParameter("grid", new Vector2(Math.Max(e.GridX, 1), Math.Max(e.GridY, 1)));
            draw.SetShaderParameter("mode", drawMode);
            draw.SetShaderParameter("tex_gamma", additive ? AdditiveGamma : 1f);
            draw.SetShaderParameter("alpha_gamma", additive ? 1f : BlendedAlphaGamma);
            drawMesh = new QuadMesh { Size = Vector2.One, Sellarenl = draw };
        }

        _particles = new GpuParticles3D
        {
            Name = "particles",
            Amount = amount,
            Lifetime = Math.Max(e.LifeExpectancy > 0 ? maxLife : 1f, 0.05f),
            // Inheriting emitters carry their particles along; the rest leave them in the world.
            LocalCoords = e.Inherit || e.InheritLocal,
            ProcessMaterial = _process,
            DrawPass1 = drawMesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // The particles live in world space, well away from the emitter's own bounds.
            VisibilityAabb = new Aabb(new Vector3(-50, -50, -50), new Vector3(100, 100, 100)),
            OneShot = IsBurst,
            Explosiveness = IsBurst ? 1f : 0f,
            Emitting = !IsBurst,
            // A warm fountain starts at its steady state, as if it had been running before the scene.
            Preprocess = Options.Warm && !IsBurst && !single && !Options.Range.BirthRateKeyed ? maxLife : 0,
        };
        AddChild(_particles);
        Apply();
    }

    /// <summary>Process and draw modes for an Aurora render type.</summary>
    private static (int Process, int Draw) RenderModes(string render) => render.ToLowerInvariant() switch
    {
        "billboard_to_local_z" => (EmitterShaders.ProcessLocalPlane, EmitterShaders.DrawBasis),
        "billboard_to_world_z" => (EmitterShaders.ProcessSize, EmitterShaders.DrawWorldFlat),
        "aligned_to_world_z" => (EmitterShaders.ProcessSize, EmitterShaders.DrawUpright),
        "aligned_to_particle_dir" => (EmitterShaders.ProcessAlignedPlane, EmitterShaders.DrawBasis),
        "motion_blur" => (EmitterShaders.ProcessStreak, EmitterShaders.DrawStreak),
        _ => (EmitterShaders.ProcessSize, EmitterShaders.DrawCamera),
    };

    /// <summary>Writes the current data into the process shader's uniforms.</summary>
    private void Apply()
    {
        if (_process == null || _particles == null) return;
        var e = Data;
        float gamma = Gamma(e);
        var m = _process;
        m.SetShaderParameter("life", e.LifeExpectancy);
        m.SetShaderParameter("velocity", e.Velocity);
        m.SetShaderParameter("randvel", e.RandomVelocity);
        m.SetShaderParameter("spread", e.Spread);
        // XSize and YSize are centimetres across the emitting rectangle; the shader takes half extents.
        m.SetShaderParameter("area", new Vector2(e.XSize * 0.5f / 100f, e.YSize * 0.5f / 100f));
        m.SetShaderParameter("gravity", e.Mass * 9.8f);
        m.SetShaderParameter("drag", Math.Max(0f, e.Drag));
        m.SetShaderParameter("col_start", Linear(e.ColorStart, e.AlphaStart, gamma));
        m.SetShaderParameter("col_mid", Linear(e.ColorMid, e.AlphaMid, gamma));
        m.SetShaderParameter("col_end", Linear(e.ColorEnd, e.AlphaEnd, gamma));
        // A Y size of 0 means square particles.
        m.SetShaderParameter("size_start", new Vector2(e.SizeStart, e.SizeStartY > 0 ? e.SizeStartY : e.SizeStart));
        m.SetShaderParameter("size_mid", new Vector2(e.SizeMid, e.SizeMidY > 0 ? e.SizeMidY : e.SizeMid));
        m.SetShaderParameter("size_end", new Vector2(e.SizeEnd, e.SizeEndY > 0 ? e.SizeEndY : e.SizeEnd));
        m.SetShaderParameter("percent", new Vector3(e.PercentStart, e.PercentMid, e.PercentEnd));
        m.SetShaderParameter("has_mid", e.HasMid);
        m.SetShaderParameter("rot_speed", e.ParticleRot);
        m.SetShaderParameter("frame_start", e.FrameStart);
        m.SetShaderParameter("frame_end", e.FrameEnd);
        m.SetShaderParameter("fps", e.Fps);
        m.SetShaderParameter("random_frame", e.Random);
        // The shader's blur is seconds of travel: the default length of 10 gives its 0.2.
        m.SetShaderParameter("blur", e.BlurLength / 50f);
        m.SetShaderParameter("bounce", e.Bounce);
        m.SetShaderParameter("bounce_co", e.BounceCo);
        m.SetShaderParameter("bezier2", e.P2PBezier2);
        m.SetShaderParameter("bezier3", e.P2PBezier3);
        m.SetShaderParameter("grav", e.Grav);
        // A keyed birth rate thins the pool, which is sized for its peak.
        if (!IsBurst && !e.Is("Single"))
            _particles.AmountRatio = _maxBirthRate > 0 ? Math.Clamp(e.BirthRate / _maxBirthRate, 0f, 1f) : 0f;
    }

    public override void _Process(double delta)
    {
        if (_process == null) return;
        // Point2Point particles head for the target's current position: along a Bezier, or pulled by
        // gravity.
        bool p2p = Data.P2P && Target != null && IsInstanceValid(Target);
        _process.SetShaderParameter("p2p", p2p ? (Data.P2PBezier ? 1 : 2) : 0);
        if (p2p) _process.SetShaderParameter("target", Target!.GlobalPosition);
        if (Data.Bounce) _process.SetShaderParameter("floor_h", GroundHeight());
    }

    /// <summary>
    /// Bouncing particles land on the ground of the model they belong to: the height of its root, the
    /// last 3D ancestor before the area's AuroraSpace (or the top of the tree).
    /// </summary>
    private float GroundHeight()
    {
        Node3D root = this;
        for (Node? n = GetParent(); n is Node3D up && up.Name != "AuroraSpace"; n = n.GetParent()) root = up;
        return root.GlobalPosition.Y;
    }
}
