using System;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// The driving cursor: an arrow pointing from the avatar toward the drag
/// target, chosen from one of sixteen directions.
/// </summary>
public static class MouseDriving
{
    /// <summary>0.2 s, same units as <c>GetTime</c>.</summary>
    public const double HoldSeconds = 0.2;

    /// <summary>The threshold between the short and the long arrow, in world
    /// units.</summary>
    public const float LongArrowDistance = 2.0f;

    /// <summary>(x, y) is the target relative to the camera's own yaw.
    ///
    /// atan2(x, -y) is the angle clockwise from straight up, so multiplying by
    /// 8/pi and rounding puts the target into one of the 16 sectors, added to
    /// the first cursor index of the short (75) or long (59) arrow set.</summary>
    public static int Cursor(float x, float y, bool shortArrow)
        => (shortArrow ? 75 : 59) + ((int)MathF.Floor(MathF.Atan2(x, -y) * 8f / MathF.PI + 0.5f) + 16) % 16;
}
