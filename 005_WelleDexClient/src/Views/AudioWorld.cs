using Godot;

namespace WelleDex.Client.Views;

/// <summary>
/// What every sound in the area needs to know, set each frame by the world effects player: where the
/// listener stands and the area's time of day.
/// </summary>
public static class AudioWorld
{
    /// <summary>The listener's position, or null with no camera.</summary>
    public static Vector3? Listener;

    /// <summary>The area clock's hour, 0 to 23.</summary>
    public static int Hour;

    public static bool Night;
}
