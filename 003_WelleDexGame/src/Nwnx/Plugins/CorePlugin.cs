using System;
using System.Collections.Generic;

namespace WelleDex.Game.Nwnx.Plugins;

public static class CorePlugin
{
    // Plugins that export no functions but still report as present.
    private static readonly HashSet<string> Functionless = new(StringComparer.Ordinal)
        { "core", "tweaks" };

    // Plugins always reported as absent.
    private static readonly HashSet<string> NotProvided = new(StringComparer.Ordinal)
        { "profiler", "ruby", "watchcat", "wsnetlayer" };

    public static bool PluginExists(string name)
    {
        // The name needs the NWNX_ prefix and something after it.
        if (!name.StartsWith("NWNX_", StringComparison.OrdinalIgnoreCase) || name.Length == 5) return false;
        var key = NwnxRegistry.PluginKey(name);
        // A name in the not-provided list reports absent even if it is registered. The sets
        // compare ordinally against the key from PluginKey.
        return !NotProvided.Contains(key)
            && (Functionless.Contains(key) || NwnxRegistry.HasPlugin(key));
    }

    [NwnxFunc("Core", nameof(PluginExists))]
    private static void Exists(NwnxCall n) => n.Push(PluginExists(n.PopString()));
}
