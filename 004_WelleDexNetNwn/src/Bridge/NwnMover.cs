using System.Numerics;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>Walks a waypoint route at a constant speed: lerp the current leg, pop a waypoint on
/// arrival, step onto the next. No obstacles, no acceleration.
/// Facing is the heading of the leg it stands on, in radians.</summary>
public sealed class NwnMover {
    private IReadOnlyList<Vector2> _waypoints;
    private float _speed;
    private int _leg;
    private Vector3 _at;

    /// <summary>Position keeps the start's height so a flat sweep doesn't drift up or down.</summary>
    public NwnMover(Vector3 start, IReadOnlyList<Vector2> waypoints, float speed) { _waypoints = waypoints; _speed = speed; _at = start; }

    public Vector3 Position => _at;
    /// <summary>Past the last waypoint, or no speed at all.</summary>
    public bool Done => _leg >= _waypoints.Count || _speed <= 0f;
    /// <summary>Heading of the current leg in radians (0 = +x, π/2 = +y);
    /// null once done or while standing on the next point (0-length leg).</summary>
    public float? Facing {
        get {
            if (Done) return null;
            Vector2 d = _waypoints[_leg] - new Vector2(_at.X, _at.Y);
            // A squared length under 1e-8 means closer than 1e-4 units.
            return d.LengthSquared() < 1e-8f ? null : MathF.Atan2(d.Y, d.X);
        }
    }

    public void Advance(float seconds) {
        float budget = _speed * seconds;
        // Leftover distance carries onto the next leg. Speed 2 for 1.5 s gives 3 units: a 1-unit
        // leg is finished and 2 units go into the next. Each pass either pops a waypoint or zeroes
        // the budget, so the loop ends. Zero or negative seconds never move.
        while (budget > 0f && !Done) {
            Vector2 target = _waypoints[_leg];
            Vector2 from = new(_at.X, _at.Y);
            float remaining = Vector2.Distance(from, target);
            // Snapping onto the target keeps float residue from piling up. A zero-length leg pops
            // here without spending budget, so the division below only runs when remaining >
            // budget > 0.
            if (remaining <= budget) { _at = new Vector3(target.X, target.Y, _at.Z); budget -= remaining; _leg++; }
            else { Vector2 p = from + (target - from) / remaining * budget; _at = new Vector3(p.X, p.Y, _at.Z); budget = 0f; }
        }
    }
}
