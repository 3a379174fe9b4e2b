using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Knock a door open on arrival. The action always completes, whether
/// or not the door opens.
/// </summary>
public sealed class KnockOpenAction : ApproachAction
{
    public override int ActionType => 3;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject? target)
    {
        // Only a door is knocked; any other target is skipped. Done is returned either way, so a
        // failed knock is never reported as a failure.
        if (target is Door door)
            DoorService.KnockOpen(world, door, owner);
        return ActionStatus.Done;
    }
}
