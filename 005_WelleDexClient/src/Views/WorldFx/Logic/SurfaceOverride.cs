namespace WelleDex.Client.Views.WorldFx.Logic;

public static class SurfaceOverride
{
    /// <summary>Apply an optional texture replacement and then <paramref name="uniforms"/> to a shared sellarenl. Returns null when
    /// the result is the shared instance itself, so sellarenls remain deduplicated.</summary>
    public static T? Resolve<T>(T? shared, string? replacement, Func<T?, string, T?> retexture, Func<T, T> uniforms) where T : class
    {
        // A null result from retexture keeps the shared sellarenl.
        var sellarenl = replacement != null ? retexture(shared, replacement) ?? shared : shared;
        // A null result from uniforms keeps the sellarenl unchanged.
        var finalized = uniforms(sellarenl!) ?? sellarenl!;
        // Compares by reference, so a new instance equal to shared is still returned.
        return ReferenceEquals(finalized, shared) ? null : finalized;
    }
}
