using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// A walk to a named target and an act on it. The target is resolved when the action runs,
/// not when it was queued.
/// </summary>
public abstract class ApproachAction : GameAction
{
    const uint NoObject = 0x7F000000;

    /// <summary>How far beyond the range a failed walk may stop and still act.</summary>
    const float ReachSkew = 3f;

    public uint Target = NoObject;
    public bool Run;
    public float Range;

    MoveAction? _move;

    /// <summary>Set once the owner has arrived.</summary>
    bool _arrived;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        // The target is looked up every tick; once it is gone the action fails, even after
        // arrival.
        GameObject? target = world.Get(Target);
        if (target is null) return ActionStatus.Failed;

        if (!_arrived)
        {
            // A non-creature owner, or one acting on itself, skips the walk.
            if (owner is Creature walker && !ReferenceEquals(walker, target))
            {
                // A target in another area fails rather than being walked to.
                if (!ReferenceEquals(target.Area, walker.Area)) return ActionStatus.Failed;

                // Made once and reused so the walk keeps its state across ticks.
                _move ??= new() { TargetObject = Target, Range = Range, Run = Run };
                ActionStatus moved = _move.Step(world, owner, dt);
                if (moved == ActionStatus.InProgress) return ActionStatus.InProgress;
                // A walk that stopped short but still within reach goes on to act; one that
                // failed further away gives up.
                if (moved == ActionStatus.Failed && Distance(walker, target) > Range + ReachSkew)
                    return ActionStatus.Failed;
            }
            _arrived = true;
        }

        return Arrive(world, owner, target);
    }

    /// <summary>
    /// Only X and Y count; height is ignored.
    /// </summary>
    static float Distance(GameObject a, GameObject b)
        => Vector2.Distance(new(a.Position.X, a.Position.Y), new(b.Position.X, b.Position.Y));

    /// <summary>What arriving <i>does</i> — the act on the target. Runs every tick once the owner
    /// has arrived, until it reports done or failed.</summary>
    protected abstract ActionStatus Arrive(World world, GameObject owner, GameObject target);

    /// <summary>Puts a creature back on its task once the work is done: the target is faced, and
    /// if this approach is still at the head of the queue a beat is queued behind it — the door
    /// recovery for a creature at a door, otherwise a half-second wait.</summary>
    protected static void Pause(World world, GameObject owner, GameObject target, ApproachAction self)
    {
        if (owner is Creature form && !ReferenceEquals(form, target)
            && new Vector2(target.Position.X - form.Position.X, target.Position.Y - form.Position.Y)
                is { } between && between.LengthSquared() > 1e-6f)
        {
            form.Facing = MathF.Atan2(between.Y, between.X);
            world.MarkChanged(form);
        }

        // The beat goes in behind this action, so it runs once this action leaves the queue. If
        // something else is at the head, nothing is queued.
        if (owner.Actions.Count > 0 && ReferenceEquals(owner.Actions[0], self))
        {
            owner.Actions.Insert(1, target is Door && owner is Creature
                ? new DoorRecoveryAction { Target = target.Id }
                : new WaitAction { Remaining = 0.5f });
        }
    }

    public override void Cancel(World world, GameObject owner) => _move?.Cancel(world, owner);
}

/// <summary>
/// Walk to a door and work it open. <see cref="NoReachWhenOpen"/> completes without acting on an
/// already-open one.
/// </summary>
public sealed class OpenDoorAction : ApproachAction
{
    /// <summary>Game time, in seconds, between pressing the handle and the door releasing.</summary>
    const double AnimationLeadIn = 1;

    public bool NoReachWhenOpen;

    /// <summary>NaN until the animation starts, then the game time the door releases at.</summary>
    double _releaseAt = double.NaN;

    public OpenDoorAction() { }

    /// <summary>The opening act (5) until the handle has been pressed, then none.</summary>
    public override int ActionType => double.IsNaN(_releaseAt) ? 5 : 65535;

    protected override ActionStatus Arrive(World world, GameObject owner, GameObject target)
    {
        if (target is Door door && owner is Creature opener)
        {
            // An already-open door still runs OnOpen but skips Open and the animation.
            if (NoReachWhenOpen && double.IsNaN(_releaseAt) && DoorService.IsOpen(door))
            {
                world.RunEvent(door, "OnOpen", new EventContext().Set("OpenedBy", owner.Id));
                Pause(world, owner, target, this);
                return ActionStatus.Done;
            }

            // The refusal is decided on the tick the animation starts, and the door releases
            // only once the lead-in has passed.
            if (double.IsNaN(_releaseAt))
            {
                // A refusal fails the action before the animation or the timer starts.
                if (DoorService.RefuseLockedOpen(world, door, owner)) return ActionStatus.Failed;
                _releaseAt = world.GameTime + AnimationLeadIn;

                Vector3 away = door.Position - opener.Position;
                opener.Facing = MathF.Atan2(away.Y, away.X);
                world.MarkChanged(opener);
                world.Output?.Notify("object-use", owner, new { Target = door.Id, Animation = "getmid" });
            }
            // The small tolerance lets a release time hit only through rounding count as reached.
            if (world.GameTime < _releaseAt - 0.0001) return ActionStatus.InProgress;
            // If the door is open when the lead-in ends, OnOpen runs here, and Open below is still
            // called.
            if (DoorService.IsOpen(door))
                world.RunEvent(door, "OnOpen", new EventContext().Set("OpenedBy", owner.Id));
        }

        // A door opener that is not a creature reaches Open with no lead-in. A target that is not
        // a door goes straight to the pause.
        if (target is Door && !DoorService.Open(world, target, owner)) return ActionStatus.Failed;

        Pause(world, owner, target, this);
        return ActionStatus.Done;
    }
}
