using System.Numerics;

using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Walk to a locked object and unlock it on arrival. A magic unlock
/// passes no opener to the door service.
/// </summary>
public sealed class UnlockAction : ApproachAction
{
    public bool Magic;
    public UnlockAction() { Run = true; }

    public override int ActionType => 13;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject? target)
    {
        // When Begin yields null, every script step below is skipped and the unlock goes ahead
        // directly.
        var script = NwnxEvent.Begin(world, "NWNX_ON_OBJECT_UNLOCK", owner)?.Add("DOOR", target!)
            .Add("THIEVES_TOOL", (GameObject?)null).Add("ACTIVE_PROPERTY_INDEX", 0);
        // A Before that returns true vetoes the unlock. After still runs, with a false result,
        // before the action fails.
        if (script?.Before() == true)
        {
            script.Add("ACTION_RESULT", false).After();
            return ActionStatus.Failed;
        }

        bool ok = Magic
            ? DoorService.Unlock(world, target!, null, true)
            : DoorService.Unlock(world, target!, owner, true);
        // The script sees the real outcome of the unlock.
        script?.Add("ACTION_RESULT", ok).After();
        return ok ? ActionStatus.Done : ActionStatus.Failed;
    }
}
