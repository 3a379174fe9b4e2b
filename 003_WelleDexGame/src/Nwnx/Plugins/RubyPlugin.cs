/*
 * Handles the Ruby Evaluate call without running any code: it pops the string argument and pushes
 * an empty string.
 */
using WelleDex.Game.Nwnx;

namespace WelleDex.Game.Nwnx.Plugins;

internal static class RubyPlugin
{
    [NwnxFunc("Ruby", "Evaluate", UnsupportedReason = "WelleDex has no Ruby interpreter; the code is not run and the result is empty")]
    private static void Evaluate(NwnxCall n) { n.PopString(); n.Push(""); }  // no interpreter: empty result
}
