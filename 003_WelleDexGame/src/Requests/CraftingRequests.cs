using WelleDex.Game.Conversations;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Requests;

internal static class CraftingRequests
{
    // Client-originated: crafting rides the same verb the other client
    // requests use (attribute-based dispatch, JSON payloads).

    /// <summary>Begin the crafting conversation ("x0_skill_ctrap") with the
    /// player as both speaker and listener.</summary>
    [ClientRequest("craft")]
    private static void Craft(Request r) =>
        r.World.System<ConversationService>().Start(r.Player, r.Player, "x0_skill_ctrap");
}
