using System;
using System.Numerics;

namespace WelleDex.Client.Gameplay.Logic;

/// <summary>
/// Walking into a closed door: the character tries to reach it instead of wobbling on the spot.
/// </summary>
public sealed class BumpMotion
{
    private Vector3 _shownFrom;
    private float _elapsed;
    private float _duration;
    public bool Active { get; private set; }
    public Vector3 Origin { get; private set; }
    public Vector3 Destination { get; private set; }

    public void Begin(Vector3 shown, Vector3 origin, Vector3 destination, float duration)
    {
        // Interpolation starts from the shown position, so restarting mid-bump does not jump back.
        _shownFrom = shown;
        Origin = origin;
        Destination = destination;
        // The floor avoids dividing by zero in Step. A zero or negative duration ends within one
        // step.
        _duration = MathF.Max(0.01f, duration);
        _elapsed = 0;
        Active = true;
    }

    public Vector3 Step(float delta)
    {
        // Negative deltas are ignored, and the clamp keeps the fraction at most 1, so the last
        // step lands exactly on Destination.
        _elapsed = MathF.Min(_duration, _elapsed + MathF.Max(0, delta));
        Active = _elapsed < _duration;
        // Each bump walks from wherever it was *shown* to the destination.
        return Vector3.Lerp(_shownFrom, Destination, _elapsed / _duration);
    }

    public void Cancel() => Active = false;

    /// <summary>The clip for where the block lay, against the character's facing.</summary>
    public static string Clip(Vector3 displacement, float facing)
    {
        // Facing in radians. With facing 0, displacement (0,2) gives ahead 0 and side 2, so the
        // clip is "cwalkl". Ties go to forward or back.
        float ahead = displacement.X * MathF.Cos(facing) + displacement.Y * MathF.Sin(facing);
        float side = -displacement.X * MathF.Sin(facing) + displacement.Y * MathF.Cos(facing);
        return MathF.Abs(ahead) >= MathF.Abs(side) ? ahead >= 0 ? "cwalkf" : "cwalkb"
            : side >= 0 ? "cwalkl" : "cwalkr";
    }
}
