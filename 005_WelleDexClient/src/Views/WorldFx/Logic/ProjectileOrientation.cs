using System.Numerics;

namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>Points a projectile model's +Y axis along its direction of travel, keeping the lateral axis horizontal.</summary>
public static class ProjectileOrientation
{
    public static Quaternion Rotation(Vector3 direction)
    {
        // A near-zero direction keeps the identity rotation.
        if (direction.LengthSquared() <= 1e-6f) return Quaternion.Identity;
        var forward = Vector3.Normalize(direction);
        // (y, -x, 0) is horizontal and perpendicular to forward. It is zero for straight up or
        // down, so X is used instead.
        var horizontal = new Vector3(forward.Y, -forward.X, 0);
        var lateral = horizontal.LengthSquared() > 0 ? Vector3.Normalize(horizontal) : Vector3.UnitX;
        var up = Vector3.Cross(lateral, forward);
        // The rows become the model's X (lateral), Y (forward) and Z (up) axes.
        return Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            lateral.X, lateral.Y, lateral.Z, 0,
            forward.X, forward.Y, forward.Z, 0,
            up.X, up.Y, up.Z, 0,
            0, 0, 0, 1));
    }
}
