using WelleDex.Game.Objects;
using WelleDex.Game.Players;

namespace WelleDex.Game.Nwnx.Plugins;

internal static class VisibilityPlugin
{
    private const string P = "Visibility";

    // Overrides are kept per player id and target; a change flags the target so clients pick it up.
    [NwnxFunc(P, "SetVisibilityOverride")]
    private static void SetOverride(NwnxCall n)
    {
        var playerId = n.PopObjectId();
        var target = n.PopObject();
        var mode = n.PopInt();
        // Modes -1 to 4 are accepted. Any other mode, or a missing target, changes nothing and
        // flags nothing. The player id is never checked.
        if (target == null || mode is < -1 or > 4) return;
        n.World.System<VisibilityOverrides>().Set(playerId, target.Id, mode);
        n.World.MarkChanged(target);
    }

    [NwnxFunc(P, "GetVisibilityOverride")]
    private static void GetOverride(NwnxCall n)
    {
        var playerId = n.PopObjectId();
        var target = n.PopObject();
        if (target == null) return;   // nothing pushed for an invalid target
        n.Push(n.World.System<VisibilityOverrides>().Get(playerId, target.Id));
    }
}
