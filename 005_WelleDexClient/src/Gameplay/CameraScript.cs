using System;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Camera-follow decisions that have to be exercised without a Godot node or an
/// area script.  The camera is a node, but its behavior is not Godot behavior.
/// </summary>
public static class CameraScript
{
    /// <summary>
    /// A scripted camera direction, in degrees, wrapped to its canonical range.  A
    /// direction of -1 leaves the direction untouched; NaN and infinities are
    /// treated the same.
    /// </summary>
    public static float? Direction(float degrees) =>
        !float.IsFinite(degrees) || Math.Abs(degrees + 1.0f) < 0.001f ? null :
        degrees % 360.0f is var m && m < 0.0f ? m + 360.0f : m;

    /// <summary>
    /// The zoom limits an area script wants.  A negative limit means "use the
    /// module's own"; inverted limits are swapped.
    /// </summary>
    public static (float Near, float Far) DistanceLimits(float min, float max,
        float defaultMin, float defaultMax)
    {
        // Zero is a real limit here; only a negative one falls back to the module's default.
        float near = min >= 0.0f ? min : defaultMin;
        float far = max >= 0.0f ? max : defaultMax;
        // Inverted limits are swapped rather than rejected: min 10 and max 4 give (4, 10). This
        // also applies after the defaults have been filled in.
        return near <= far ? (near, far) : (far, near);
    }
}
