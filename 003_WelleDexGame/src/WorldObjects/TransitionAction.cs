using System.Numerics;

using WelleDex.Game.Objects;
using WelleDex.Game.Rules;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Walk to a transition door or trigger, open a shut door first, then
/// hand the walker to TransitionService.
/// </summary>
public sealed class TransitionAction : ApproachAction
{
    public override int ActionType => 15;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject? target)
    {
        if (owner is not Creature pc) return ActionStatus.Failed;

        // A shut door must open first, and a failed open stops the transition. Open doors and
        // other targets go straight through.
        if (target is Door d && !d.IsOpen && !DoorService.Open(world, d, pc))
            return ActionStatus.Failed;

        world.System<TransitionService>().Transition(pc, target);
        return ActionStatus.Done;
    }
}
