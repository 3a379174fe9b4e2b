namespace WelleDex.Client.UI.Classic.Creation;

/// <summary>Runs an action on an object in expression position.</summary>
internal static class ObjectLet
{
    /// <summary>
    /// Calls a once with o as it is, even when o is null.
    /// </summary>
    public static void Let<T>(this T o, System.Action<T> a) where T : class => a(o);
}
