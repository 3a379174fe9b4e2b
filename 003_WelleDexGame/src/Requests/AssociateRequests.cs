using WelleDex.Game.Objects;
using WelleDex.Game.Society;

namespace WelleDex.Game.Requests;

/// <summary>
/// Command menu on a PC associate.
/// </summary>
internal static class AssociateRequests
{
    /// <summary>command is the client-chosen menu slot; AssociateService decides what it
    /// means for the target.</summary>
    [ClientRequest("associate-command")]
    private static void Command(Request r)
    {
        var target = r.Obj<Creature>("target");
        // A target outside any area, or a player outside one, is ignored; a missing command
        // arrives as 0.
        if (target is not { Area: not null } || r.Player.Area == null) return;
        AssociateService.Command(r.World, r.Player, target, r.Int("command", 0));
    }
}
