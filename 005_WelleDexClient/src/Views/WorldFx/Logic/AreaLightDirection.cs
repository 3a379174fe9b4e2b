using System.Numerics;

namespace WelleDex.Client.Views.WorldFx.Logic;

public static class AreaLightDirection
{
    // Used when no usable script direction is set.
    public static readonly Vector3 Default = new(0.4332243f, 0.48737732f, 0.75814253f);

    public static Vector3 Current(bool sun, Vector3? scriptSun, Vector3? scriptMoon)
    {
        // A null vector, or one with length of 1e-6 or less, cannot be normalized and falls back
        // to Default.
        Vector3? f = sun ? scriptSun : scriptMoon;
        if (f is not Vector3 vector || vector.LengthSquared() <= 1e-12f)
        {
            return Default;
        }

        return Vector3.Normalize(vector);
    }

    // Area space is Z-up and the renderer is Y-up: (x,y,z) -> (x,z,-y).
    public static Vector3 ToRenderer(Vector3 area) => new(area.X, area.Z, -area.Y);

    /// <summary>
    /// This is the inverse of ToRenderer: (1,2,3) maps to (1,3,-2) and back to (1,2,3).
    /// </summary>
    public static Vector3 FromRenderer(Vector3 renderer) => new(renderer.X, -renderer.Z, renderer.Y);
}
