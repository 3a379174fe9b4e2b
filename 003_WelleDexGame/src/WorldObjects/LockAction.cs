/*
 * Locks the target on arrival, wrapping the attempt in an NWNX lock event.
 */
using System.Numerics;

using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Walk up to an object and lock it on arrival.
/// </summary>
public sealed class LockAction : ApproachAction
{
    public LockAction() { Run = true; }

    public override int ActionType => 14;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject? target)
    {
        var script = NwnxEvent.Begin(world, "NWNX_ON_OBJECT_LOCK", owner)?.Add("DOOR", target!);
        // When Before returns true, the lock is never tried, and After still reports a false
        // result.
        if (script?.Before() == true)
        {
            script.Add("ACTION_RESULT", false).After();
            return ActionStatus.Failed;
        }

        bool ok = DoorService.Lock(world, target!, owner);
        // Without an event, script is null and the result goes unreported.
        script?.Add("ACTION_RESULT", ok).After();
        return ok ? ActionStatus.Done : ActionStatus.Failed;
    }
}
