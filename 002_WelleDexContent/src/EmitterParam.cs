/*
 * Names the tunable parameters of a particle emitter as one enum whose members take implicit
 * integer values.
 */
namespace WelleDex.Content;

/// <summary>
/// The parameters of a particle emitter.
/// </summary>
public enum EmitterParam
{
    /// <summary>
    /// Values run from 0 in declaration order, so inserting or reordering members shifts every
    /// later number.
    /// </summary>
    BirthRate,
    LifeExp,
    Velocity,
    RandVel,
    Spread,
    Mass,
    SizeStart,
    SizeEnd,
    SizeStartY,
    SizeEndY,
    SizeMid,
    SizeMidY,
    AlphaStart,
    AlphaEnd,
    AlphaMid,
    ColorStart,
    ColorEnd,
    ColorMid,
    PercentStart,
    PercentMid,
    PercentEnd,
    Fps,
    FrameStart,
    FrameEnd,
    XSize,
    YSize,
    ParticleRot,
    Drag,
    Grav,
    BounceCo,
    CombineTime,
    Threshold,
    BlurLength,
    LightningDelay,
    LightningRadius,
    LightningScale,
    LightningSubDiv,
    LightningZigZag,
    P2PBezier2,
    P2PBezier3,
    Detonate,
}
