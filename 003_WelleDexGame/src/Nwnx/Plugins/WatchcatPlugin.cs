/*
 * Registers Watchcat's DisableUntilScriptExit as a call that pops nothing, pushes nothing and
 * changes nothing.
 */
namespace WelleDex.Game.Nwnx.Plugins;

internal static class WatchcatPlugin
{
    [NwnxFunc("Watchcat", "DisableUntilScriptExit")]
    private static void DisableUntilScriptExit(NwnxCall n)
    {
        // Accepted and ignored.
    }
}
