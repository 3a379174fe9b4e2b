using System.Linq;
using System.Numerics;

using WelleDex.Game.Objects;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Waits out a short recovery pause for a door target.
/// </summary>
public sealed class DoorRecoveryAction : GameAction
{
    public uint Target;

    /// <summary>
    /// The wait is fixed at half a second. It is one instance per action, so its remaining time
    /// carries across Step calls.
    /// </summary>
    readonly WaitAction _wait = new() { Remaining = 0.5f };

    public override int ActionType => 36;

    /// <summary>
    /// The result of the wait becomes this action's result.
    /// </summary>
    public override ActionStatus Step(World world, GameObject owner, float dt)
        => _wait.Step(world, owner, dt);

    /// <summary>
    /// Whether an open, close or recovery action for the target is
    /// still queued.
    /// </summary>
    public static bool Pending(Creature pc, uint target) => pc.Actions.Any(a => a switch
    {
        OpenDoorAction o => o.Target == target,
        CloseDoorAction c => c.Target == target,
        DoorRecoveryAction r => r.Target == target,
        _ => false,
    });
}
