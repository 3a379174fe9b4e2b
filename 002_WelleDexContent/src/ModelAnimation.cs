/*
 * Describes one animation clip as timed events plus a track per animated node, where each track
 * stores its keyed channels as parallel arrays of key times and key values.
 */
using System.Numerics;

namespace WelleDex.Content;

/// <summary>
/// One animation clip, with a track for each node it animates in <see cref="Tracks"/>.
/// </summary>
public sealed class ModelAnimation
{
    public string Name = "";
    public float Length;
    public float Transition = 0.25f;
    public string Root = "";

    public readonly List<(float Time, string Event)> Events = new();
    /// <summary>
    /// Node names are matched ignoring case, so "Torso" and "torso" address the same track.
    /// </summary>
    public readonly Dictionary<string, AnimationTrack> Tracks = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>One node's keyed channels.</summary>
public sealed class AnimationTrack
{
    /// <summary>
    /// Each value array pairs by index with the times array before it: Positions[i] is the key at
    /// PositionTimes[i]. Nothing here checks that the two lengths agree, so whoever fills a track
    /// must keep them equal.
    /// </summary>
    public float[] PositionTimes = Array.Empty<float>();
    public Vector3[] Positions = Array.Empty<Vector3>();
    public float[] RotationTimes = Array.Empty<float>();
    public Quaternion[] Rotations = Array.Empty<Quaternion>();

    public float[] ScaleTimes = Array.Empty<float>();
    public float[] Scales = Array.Empty<float>();
    public float[] BirthRateTimes = Array.Empty<float>();
    public float[] BirthRates = Array.Empty<float>();
    public float[] LightColorTimes = Array.Empty<float>();
    public Vector3[] LightColors = Array.Empty<Vector3>();
    public float[] LightTimes = Array.Empty<float>();
    public float[] LightMultipliers = Array.Empty<float>();

    public float[] LightRadiusTimes = Array.Empty<float>();
    public float[] LightRadii = Array.Empty<float>();

    /// <summary>Every other emitter key, by parameter.</summary>
    public readonly Dictionary<EmitterParam, KeyTrack> EmitterKeys = new();
    /// <summary>
    /// Alphas pairs with AlphaTimes in the same index-by-index way as the channels above.
    /// </summary>
    public float[] AlphaTimes = Array.Empty<float>();
    public float[] Alphas = Array.Empty<float>();
}
