using System;
using WelleDex.Client.Preferences;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// The D-pad as a ring of eight directions, laid out over however many
/// wedges a prompt has.
/// </summary>
public static class RadialNav
{
    /// <summary>Degrees of the canonical wedge a direction sits at.</summary>
    public static float Bearing(RadialDirection d) => (int)d * 45f;

    /// <summary>The wedge a direction is drawn at among the ones that exist,
    /// or -1 if it has none.</summary>
    public static int Wedge(int wedges, int used, RadialDirection d)
    {
        if (wedges <= 0 || used <= 0) return -1;
        float step = 360f / wedges;
        // MathF.Round rounds halves to even. With 4 wedges a bearing of 315 gives 3.5, which
        // rounds to 4, and the modulo folds that back to wedge 0.
        int i = (int)MathF.Round(Bearing(d) / step) % wedges;
        // Only the first `used` wedges are drawn.
        return i < used ? i : -1;
    }
}
