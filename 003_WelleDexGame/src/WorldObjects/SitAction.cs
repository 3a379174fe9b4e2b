using System.Numerics;

using WelleDex.Game.Objects;
using WelleDex.Game.Rules;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Walk within reach of a seat, take it, and keep running while seated;
/// the action ends once the seat is left.
/// </summary>
public sealed class SitAction : ApproachAction
{
    bool _seated;

    /// <summary>
    /// Sitting can start from 1.2 away, but the seated check below allows only 0.5 of drift.
    /// </summary>
    public SitAction() => Range = 1.2f;

    public override int ActionType => 37;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject? target)
    {
        if (owner is not Creature pc || target is not Placeable seat) return ActionStatus.Failed;
        // _seated makes the sit happen once; later Arrive calls only watch the seat.
        if (!_seated)
        {
            if (!DoorService.Sit(world, pc, seat)) return ActionStatus.Failed;
            _seated = true;
        }
        if (pc.SittingOn == seat.Id
            && (pc.Area != seat.Area || Vector3.Distance(pc.Position, seat.Position) > 0.5f))
            // Moved away from the seat: stand up.
            DoorService.StandUp(world, pc);
        // Running while on this seat keeps the action alive for the whole sit; it is Done once the
        // seat is left.
        return pc.SittingOn == seat.Id ? ActionStatus.InProgress : ActionStatus.Done;
    }

    public override void Cancel(World world, GameObject owner)
    {
        base.Cancel(world, owner);
        // Stand up on cancel only if this action did the seating.
        if (_seated && owner is Creature pc) DoorService.StandUp(world, pc);
    }
}
