using System.Numerics;

namespace WelleDex.Game.Objects;

/// <summary>
/// A location the way scripts see one: an area, a point in it and a facing.
/// </summary>
public readonly record struct Location(uint Area, Vector3 Position, float FacingDegrees) {
    /// <summary>
    /// The invalid area id with the origin and a zero facing; LocalVariables reads it as unset.
    /// </summary>
    public static readonly Location Invalid = new(GameObject.InvalidId, Vector3.Zero, 0);
}
