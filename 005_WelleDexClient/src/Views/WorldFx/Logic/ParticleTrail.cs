namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>
/// Particle births for an emitter dragged through space at a constant density. <c>emit = density × distance</c>
/// carries the fractional remainder into the next frame.
/// </summary>
public static class ParticleTrail
{
    /// <summary>A very fast mover is capped at this many births per frame.</summary>
    public const int MaxParticles = 2000;

    public readonly record struct Births(int Count, double First, double Step)
    {
        /// <summary>Normalized birth time of a particle within the frame, clamped to [0, 1].</summary>
        public float Fraction(int index) => (float)Math.Clamp(First + index * Step, 0, 1);
    }

    /// <summary>Advance one frame. <c>carry</c> holds the birth credit in [0, 1).</summary>
    public static Births Advance(double distance, double density, ref double carry)
    {
        var total = distance * density;
        // NaN, infinite, zero or negative totals give no births and leave carry unchanged.
        if (!double.IsFinite(total) || total <= 0) return default;
        var pending = Math.Clamp(carry, 0, 1);
        // The epsilon lets a total that lands just short of a whole number still produce its
        // birth.
        var boundary = Math.Floor(pending + total + 1e-9);
        // Births beyond MaxParticles are dropped, not deferred; carry keeps only the fraction.
        carry = Math.Clamp(pending + total - boundary, 0, 1);
        var count = (int)Math.Min(boundary, MaxParticles);
        // Example: pending 0.5 and total 2 give 2 births at 0.25 and 0.75, with carry 0.5. When
        // capped, First moves later so the last births are the ones kept.
        return new Births(count, (1 - pending + boundary - count) / total, 1 / total);
    }
}
