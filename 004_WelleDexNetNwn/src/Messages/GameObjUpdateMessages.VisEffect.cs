using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static partial class GameObjUpdateMessages
{
    public sealed partial class GameObjUpdateVisEffect
    {
        /// <summary>
        /// Whether the source block (source id, nodes, source location) follows the target
        /// location: only for effects that start at a source, the beams ("B") and projectiles
        /// ("P") of the <c>visualeffects</c> 2DA's Type_FD column, the same test an object's
        /// visual effect update makes for its creator.
        /// </summary>
        private static bool UsesSource(ushort visualEffectId, INwnContext ctx) =>
            NwnCond.InSet(ctx.TwoDA("visualeffects", NwnCond.Row(visualEffectId), "Type_FD"), ["B", "P"]);
    }
}
