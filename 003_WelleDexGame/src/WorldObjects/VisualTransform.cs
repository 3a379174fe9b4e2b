namespace WelleDex.Game.WorldObjects;

/// <summary>One animated visual transform: a value eased from <see cref="From"/> to
/// <see cref="To"/> over <see cref="LerpDuration"/> seconds, optionally repeated and, with
/// <see cref="Behavior"/> 1, running back and forth.</summary>
public sealed class VisualTransform
{
    public float From;
    public float To;
    public int LerpType;
    public float LerpDuration;
    public double StartTime;
    public bool PauseWithGame;
    public int Behavior;
    public int Repeats;

    public float ValueAt(double time)
    {
        // Without an easing type or with a non-positive duration, the value is To at once.
        if (LerpType == 0 || LerpDuration <= 0f) return To;
        double elapsed = time - StartTime;
        if (elapsed < 0) return From;
        // A negative Repeats never ends; otherwise Repeats + 1 cycles play. With duration 2 and
        // Repeats 1, play stops at elapsed 4.
        int cycle = (int)(elapsed / LerpDuration);
        // When back-and-forth playback ends on an odd Repeats, the last cycle ran backward and it
        // stops at From.
        if (Repeats >= 0 && cycle > Repeats)
            return Behavior == 1 && Repeats % 2 == 1 ? From : To;
        float t = (float)(elapsed / LerpDuration - cycle);
        // Odd cycles run backward in back-and-forth mode.
        if (Behavior == 1 && cycle % 2 == 1) t = 1f - t;
        // Unknown easing types jump straight to To. Linear from 0 to 10 over 2 s gives 2.5 at 0.5
        // s.
        float eased = LerpType switch
        {
            1 => t,
            2 => t * t * (3f - 2f * t),
            3 => 0.5f - MathF.Sin(MathF.Asin(1f - 2f * t) / 3f),
            4 => 1f - MathF.Cos(t * MathF.PI * 0.5f),
            5 => MathF.Sin(t * MathF.PI * 0.5f),
            6 => t * t,
            7 => t * t * t * (t * (6f * t - 15f) + 10f),
            _ => 1f,
        };
        return From + (To - From) * eased;
    }

    /// <summary>The value a transform has when none is set.</summary>
    public static float Default(int transform) => transform is 10 or 40 ? 1f : 0f;
}
