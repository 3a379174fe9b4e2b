/*
 * Holds one particle emitter's settings as public mutable fields with built-in defaults, and lets
 * callers read or write any setting by EmitterParam instead of by field name. Get and Set route
 * each enum value to its field. The three color settings are Vector3s, so both methods take a
 * channel index and go through Channel and WithChannel to reach one float. Set also switches
 * HasMid on whenever a mid-life value is written. Clone and WithBirthRate produce independent
 * copies, so a variant can be derived without touching the source.
 */
using System.Numerics;

namespace WelleDex.Content;

/// <summary>One emitter's data.</summary>
public sealed class EmitterData
{
    public string Texture = "";
    public int SpawnType;
    public string Update = "Fountain";
    public string Render = "Normal";
    public string Blend = "Normal";
    public string Chunk = "";
    public int RenderOrder;
    /// <summary>
    /// All flags start false except P2PBezier, which is initialized to true.
    /// </summary>
    public bool TwoSided, Loop, P2P, AffectedByWind, Tinted, Bounce;
    public bool Random, Inherit, InheritVel, InheritLocal;
    public bool Splat, P2PBezier = true, InheritPart;
    /// <summary>
    /// Numbers left unset default to zero. The nonzero defaults here and below (BirthRate 10, life
    /// and velocity 1, sizes .5, white colors, full alpha, BlurLength 10, a 1x1 grid) are what a
    /// newly constructed emitter starts from.
    /// </summary>
    public float BirthRate = 10;
    public float LifeExpectancy = 1, Velocity = 1;
    public float SizeStart = .5f, SizeEnd = .5f;
    public Vector3 ColorStart = Vector3.One, ColorEnd = Vector3.One;
    public float AlphaStart = 1, AlphaEnd = 1;
    public float DeadSpace, BlastRadius, BlastLength;
    public float RandomVelocity, Spread, Mass;

    public float SizeStartY, SizeEndY;
    /// <summary>
    /// Set turns this on when SizeMid, SizeMidY, AlphaMid, ColorMid or PercentMid is written.
    /// Nothing in this class turns it back off.
    /// </summary>
    public bool HasMid;
    public float SizeMid, SizeMidY;
    public Vector3 ColorMid = Vector3.One;
    public float AlphaMid = 1;
    public float PercentStart;
    /// <summary>
    /// Phase markers default to 0, .5 and 1.
    /// </summary>
    public float PercentMid = .5f, PercentEnd = 1;
    public float FrameStart, FrameEnd;
    public float Fps;
    public int GridX = 1, GridY = 1;
    public float XSize, YSize;
    public float ParticleRot, Drag;
    public float Grav, BounceCo, CombineTime;
    public float Threshold, BlurLength = 10;
    public float Detonate, LightningDelay, LightningRadius;
    public float LightningScale, LightningSubDiv, LightningZigZag;
    public float P2PBezier2, P2PBezier3;

    /// <summary>
    /// The rate changes on a copy, so the receiver keeps its own BirthRate.
    /// </summary>
    public EmitterData WithBirthRate(float rate) { var c = Clone(); c.BirthRate = rate; return c; }

    /// <summary>
    /// MemberwiseClone is shallow, but every field here is a value type or an immutable string, so
    /// the copy shares nothing mutable with the original.
    /// </summary>
    public EmitterData Clone() => (EmitterData)MemberwiseClone();

    /// <summary>
    /// Uses a case-insensitive ordinal match against Update, so Is("fountain") is true for the
    /// default "Fountain".
    /// </summary>
    public bool Is(string update) => Update.Equals(update, StringComparison.OrdinalIgnoreCase);

    // Per-parameter access. ``channel`` picks one of a color param's three floats.
    public float Get(EmitterParam p, int channel = 0) => p switch
    {
        EmitterParam.BirthRate => BirthRate, EmitterParam.LifeExp => LifeExpectancy,
        EmitterParam.Velocity => Velocity, EmitterParam.RandVel => RandomVelocity,
        EmitterParam.Spread => Spread, EmitterParam.Mass => Mass,
        EmitterParam.SizeStart => SizeStart, EmitterParam.SizeEnd => SizeEnd,
        EmitterParam.SizeStartY => SizeStartY, EmitterParam.SizeEndY => SizeEndY,
        EmitterParam.SizeMid => SizeMid, EmitterParam.SizeMidY => SizeMidY,
        EmitterParam.AlphaStart => AlphaStart, EmitterParam.AlphaEnd => AlphaEnd,
        EmitterParam.AlphaMid => AlphaMid,
        EmitterParam.ColorStart => Channel(ColorStart, channel),
        EmitterParam.ColorEnd => Channel(ColorEnd, channel),
        EmitterParam.ColorMid => Channel(ColorMid, channel),
        EmitterParam.PercentStart => PercentStart, EmitterParam.PercentMid => PercentMid,
        EmitterParam.PercentEnd => PercentEnd, EmitterParam.Fps => Fps,
        EmitterParam.FrameStart => FrameStart, EmitterParam.FrameEnd => FrameEnd,
        EmitterParam.XSize => XSize, EmitterParam.YSize => YSize,
        EmitterParam.ParticleRot => ParticleRot, EmitterParam.Drag => Drag,
        EmitterParam.Grav => Grav, EmitterParam.BounceCo => BounceCo,
        EmitterParam.CombineTime => CombineTime, EmitterParam.Threshold => Threshold,
        EmitterParam.BlurLength => BlurLength,
        EmitterParam.LightningDelay => LightningDelay,
        EmitterParam.LightningRadius => LightningRadius,
        EmitterParam.LightningScale => LightningScale,
        EmitterParam.LightningSubDiv => LightningSubDiv,
        EmitterParam.LightningZigZag => LightningZigZag,
        EmitterParam.P2PBezier2 => P2PBezier2, EmitterParam.P2PBezier3 => P2PBezier3,
        EmitterParam.Detonate => Detonate,
        _ => 0,
    };

    /// <summary>Setting a mid-life value switches the mid phase on.</summary>
    public void Set(EmitterParam p, float v, int channel = 0)
    {
        // Parameters without a case are ignored silently. This matches Get, which reads them as 0.
        switch (p)
        {
            case EmitterParam.BirthRate: BirthRate = v; break;
            case EmitterParam.LifeExp: LifeExpectancy = v; break;
            case EmitterParam.Velocity: Velocity = v; break;
            case EmitterParam.RandVel: RandomVelocity = v; break;
            case EmitterParam.Spread: Spread = v; break;
            case EmitterParam.Mass: Mass = v; break;
            case EmitterParam.SizeStart: SizeStart = v; break;
            case EmitterParam.SizeEnd: SizeEnd = v; break;
            case EmitterParam.SizeStartY: SizeStartY = v; break;
            case EmitterParam.SizeEndY: SizeEndY = v; break;
            // Writing a mid size, the mid alpha, a mid color channel or PercentMid also sets
            // HasMid, even when the value written equals the current one.
            case EmitterParam.SizeMid: SizeMid = v; HasMid = true; break;
            case EmitterParam.SizeMidY: SizeMidY = v; HasMid = true; break;
            case EmitterParam.AlphaStart: AlphaStart = v; break;
            case EmitterParam.AlphaEnd: AlphaEnd = v; break;
            case EmitterParam.AlphaMid: AlphaMid = v; HasMid = true; break;
            // Only the chosen channel changes, and the other two keep their values.
            case EmitterParam.ColorStart: ColorStart = WithChannel(ColorStart, channel, v); break;
            case EmitterParam.ColorEnd: ColorEnd = WithChannel(ColorEnd, channel, v); break;
            case EmitterParam.ColorMid: ColorMid = WithChannel(ColorMid, channel, v); HasMid = true; break;
            case EmitterParam.PercentStart: PercentStart = v; break;
            case EmitterParam.PercentMid: PercentMid = v; HasMid = true; break;
            case EmitterParam.PercentEnd: PercentEnd = v; break;
            case EmitterParam.Fps: Fps = v; break;
            case EmitterParam.FrameStart: FrameStart = v; break;
            case EmitterParam.FrameEnd: FrameEnd = v; break;
            case EmitterParam.XSize: XSize = v; break;
            case EmitterParam.YSize: YSize = v; break;
            case EmitterParam.ParticleRot: ParticleRot = v; break;
            case EmitterParam.Drag: Drag = v; break;
            case EmitterParam.Grav: Grav = v; break;
            case EmitterParam.BounceCo: BounceCo = v; break;
            case EmitterParam.CombineTime: CombineTime = v; break;
            case EmitterParam.Threshold: Threshold = v; break;
            case EmitterParam.BlurLength: BlurLength = v; break;
            case EmitterParam.LightningDelay: LightningDelay = v; break;
            case EmitterParam.LightningRadius: LightningRadius = v; break;
            case EmitterParam.LightningScale: LightningScale = v; break;
            case EmitterParam.LightningSubDiv: LightningSubDiv = v; break;
            case EmitterParam.LightningZigZag: LightningZigZag = v; break;
            case EmitterParam.P2PBezier2: P2PBezier2 = v; break;
            case EmitterParam.P2PBezier3: P2PBezier3 = v; break;
            case EmitterParam.Detonate: Detonate = v; break;
        }
    }

    /// <summary>
    /// Tells callers when the channel argument to Get or Set matters. For every other parameter the
    /// channel is ignored.
    /// </summary>
    public static bool IsColor(EmitterParam p) =>
        p is EmitterParam.ColorStart or EmitterParam.ColorMid or EmitterParam.ColorEnd;

    /// <summary>
    /// Index 0 is X and 1 is Y. Anything else, whether 2, a negative number or 7, falls through to
    /// Z.
    /// </summary>
    private static float Channel(Vector3 c, int i) => i == 0 ? c.X : i == 1 ? c.Y : c.Z;

    /// <summary>
    /// Vector3 is a struct, so the with expression builds a new value rather than changing c. The
    /// same index rule applies, so channel 7 writes Z.
    /// </summary>
    private static Vector3 WithChannel(Vector3 c, int i, float v) =>
        i == 0 ? c with { X = v } : i == 1 ? c with { Y = v } : c with { Z = v };
}
