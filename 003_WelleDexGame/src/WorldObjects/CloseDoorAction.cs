/*
 * Closes the target door once the owner arrives, then pauses the owner and reports Done.
 */
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Close a door by command.
/// </summary>
public sealed class CloseDoorAction : ApproachAction
{
    public override int ActionType => 6;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject? target)
    {
        // OnClosed runs only for a creature owner, and only when the door already reads as not
        // open.
        if (target is Door && owner is Creature && !DoorService.IsOpen(target))
            world.RunEvent(target, "OnClosed", new EventContext().Set("ClosedBy", owner.Id));
        // Targets that are not doors skip closing yet still pause and finish as Done.
        if (target is Door && !DoorService.Close(world, target, owner)) return ActionStatus.Failed;
        Pause(world, owner, target, this);
        return ActionStatus.Done;
    }
}
