/*
 * Supports admits only Fountain emitters with Point2Point and Bezier on, both other Bezier values
 * zero, no inheritance, and Normal or Linked render; Position eases such particles from birth to
 * target.
 */
using System.Numerics;
using WelleDex.Content;

namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>Aurora's Point2Point physics at Bezier=1.</summary>
public static class PointToPoint
{
    public static bool Supports(EmitterData e) => e.P2P && e.P2PBezier && e.Is("Fountain") && e.P2PBezier2 == 0 && e.P2PBezier3 == 0 && !e.Inherit
        && (e.Render.Equals("Normal", StringComparison.OrdinalIgnoreCase) || e.Render.Equals("Linked", StringComparison.OrdinalIgnoreCase));

    /// <summary>Smoothstep from birth to target over the particle's life.</summary>
    public static Vector3 Position(Vector3 birth, Vector3 target, float age, float life)
    {
        var x = Math.Clamp(age / Math.Max(life, 1e-4f), 0, 1);
        // At x = 0.25 the weight is 0.156, and at x = 0.5 it is 0.5.
        return Vector3.Lerp(birth, target, x * x * (3 - 2 * x));
    }
}
