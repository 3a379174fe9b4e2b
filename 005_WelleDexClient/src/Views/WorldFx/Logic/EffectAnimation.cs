/*
 * Decides whether a duration phase waits for cessation: only when the names include cessation and
 * all the others are fade, compared case-insensitively.
 */
namespace WelleDex.Client.Views.WorldFx.Logic;

public static class EffectAnimation
{
    public static bool WaitsForCessation(string phase, IEnumerable<string> animations)
    {
        if (phase != "duration") return false;
        // The sequence is read twice, so it is materialized once; an empty list yields false.
        var names = animations.ToArray();
        return names.Any(n => n.Equals("cessation", StringComparison.OrdinalIgnoreCase))
            && names.All(n => n.Equals("cessation", StringComparison.OrdinalIgnoreCase) || n.Equals("fade", StringComparison.OrdinalIgnoreCase));
    }
}
