using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Walk to a door or placeable and operate it: doors open or close,
/// placeables are used.
/// </summary>
public sealed class InteractAction : ApproachAction
{
    public InteractAction() { Run = true; }

    public override int ActionType => 15;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject? target)
    {
        // Only a creature can operate the target; any other owner fails at once.
        if (owner is not Creature pc) return ActionStatus.Failed;
        // A door toggles on its current state. Any target that is neither a door nor a placeable
        // fails.
        bool ok = target switch
        {
            Placeable p => DoorService.Use(world, p, pc),
            Door d => d.IsOpen
                ? DoorService.Close(world, d, pc)
                : DoorService.Open(world, d, pc),
            _ => false,
        };
        if (!ok) return ActionStatus.Failed;
        // The pause follows only a successful use, open or close.
        Pause(world, owner, target, this);
        return ActionStatus.Done;
    }
}
