using System;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Camera bookkeeping that has to behave the same whether it is driven by a dead
/// zone or by the right mouse button.
/// </summary>
public static class CameraModes
{
    /// <summary>How far back the driving camera sits.  Fixed, because it is a
    /// different framing rather than a zoom choice.</summary>
    public const float DrivingDistance = 6.0f;

    /// <summary>The mode after this one, cycling chase -> driving -> topdown ->
    /// chase.</summary>
    public static CameraMode Next(CameraMode m) => m switch
    {
        CameraMode.Chase => CameraMode.Driving,
        CameraMode.Driving => CameraMode.TopDown,
        _ => CameraMode.Chase,
    };

    /// <summary>The stored number as a mode.  Anything out of range -- a
    /// hand-edited option file -- is the top-down view.</summary>
    public static CameraMode FromInt(int v) => v is < 0 or > 2 ? CameraMode.TopDown : (CameraMode)v;

    /// <summary>The word for it, for the button that cycles this.</summary>
    public static string Name(CameraMode m) => m switch
    {
        CameraMode.Chase => "Chase camera",
        CameraMode.Driving => "Driving camera",
        _ => "Top-down camera",
    };

    /// <summary>
    /// Turn partway toward a target, the short way round a circle, by at most
    /// <paramref name="maxStep"/>.
    /// </summary>
    public static float TurnToward(float current, float target, float maxStep)
    {
        // Wrapping the difference takes the short way round: from 3.0 to -3.0 radians the turn is
        // about +0.28, not -6.0.
        float d = Wrap(target - current);
        // Within one step it lands exactly on the target; otherwise it moves maxStep in the
        // direction of the wrapped difference.
        return Math.Abs(d) <= maxStep ? current + d : current + MathF.CopySign(maxStep, d);
    }

    /// <summary>Wrap an angle into (-Pi, Pi].</summary>
    public static float Wrap(float a)
    {
        // % keeps the dividend's sign, so this lands in (-Tau, Tau) and one correction below is
        // enough.
        a %= MathF.Tau;
        // -Pi itself becomes Pi, which keeps the range half-open as documented.
        if (a <= -MathF.PI) a += MathF.Tau;
        else if (a > MathF.PI) a -= MathF.Tau;
        return a;
    }
}
