using WelleDex.Content;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game;

/// <summary>
/// An in-progress behavior (script command, NPC action), advanced by the server's
/// action step.
/// </summary>
public abstract class GameAction
{
    /// <summary>The action-type the owner is showing while doing this; 65535
    /// (none) keeps the current animation.</summary>
    public virtual int ActionType => 0xFFFF;

    public abstract ActionStatus Step(World world, GameObject owner, float dt);

    public virtual void Cancel(World world, GameObject owner) { }

    /// <summary>True if this action survives the owner's queue being wiped.</summary>
    public virtual bool RetainsAfterQueueClear(World world, GameObject owner) => false;
}

/// <summary>Runs a <see cref="ScriptSituation"/> script on the action's owner.</summary>
public sealed class DoCommandAction : GameAction
{
    /// <summary>The situation whose script is run for the action's owner.</summary>
    public required ScriptSituation Situation;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        // The script step (this action, at Actions[0]) is removed before the script
        // runs, so a queue wipe during the script doesn't have to special-case it.
        if (owner.Actions.Count > 0 && ReferenceEquals(owner.Actions[0], this)) owner.Actions.RemoveAt(0);
        // Without a script runner nothing runs, but the action still reports Done.
        world.Scripts?.Run(Situation, owner.Id);
        return ActionStatus.Done;
    }
}

/// <summary>Blocks the owner for at least this many seconds (0 finishes on the
/// first step; a negative time waits indefinitely).</summary>
public sealed class WaitAction : GameAction
{
    public override int ActionType => 0x24; // ACTION_WAITING

    public float Remaining;
    private double _until = double.NaN;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        // Remaining is checked every step, so a negative wait only starts counting once it is set
        // to zero or above.
        if (Remaining < 0)
            return ActionStatus.InProgress;
        // NaN marks "not started". The deadline is fixed from world time on the first step, so
        // later changes to Remaining don't move it.
        if (double.IsNaN(_until))
            _until = world.GameTime + Remaining;
        // The 0.0001 s slack lets a wait that reaches its deadline, give or take rounding, finish
        // on that step rather than one step later.
        return world.GameTime >= _until - 0.0001 ? ActionStatus.Done : ActionStatus.InProgress;
    }
}

/// <summary>The owner speaks the text at the given volume. Finishes on the
/// same step it starts.</summary>
public sealed class SpeakAction : GameAction
{
    public string Text = "";
    public int Volume;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        WorldSpeech.Speak(world, owner, Text, Volume);
        return ActionStatus.Done;
    }
}

/// <summary>Plays an animation on the owner and blocks for its expected length.</summary>
public sealed class AnimationAction : GameAction
{
    public int Animation;
    public float Speed = 1;
    /// <summary>Explicit duration override (only applied when Animation &lt; 100, Animation != 2
    /// and Duration &gt; 0).</summary>
    public float Duration;

    private bool _started;
    private float _elapsed;
    private float _length;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (!_started)
        {
            _started = true;
            _length = BlockingTime(Animation, Speed, Duration);
            world.Output?.PlayAnimation(owner, Animation, Speed, Duration);
            // The start step adds no time. dt is counted only from the next step, so the owner
            // stays busy one step longer than the length.
            return ActionStatus.InProgress;
        }
        _elapsed += dt;
        return _elapsed >= _length - 0.0001f ? ActionStatus.Done : ActionStatus.InProgress;
    }

    /// <summary>How long, in seconds, the given animation keeps the owner busy.</summary>
    /// <remarks>An explicit Duration applies to animations below 100 (except 2), with 75 ms
    /// extra for animation 6; otherwise the animation's base length is divided by Speed.</remarks>
    public static float BlockingTime(int animation, float speed, float duration)
    {
        // For example, animation 6 with duration 0.5 blocks for 0.575 s. Animation 2 always
        // ignores the duration.
        if (animation < 100 && duration > 0 && animation != 2)
            return duration + (animation == 6 ? 0.075f : 0f);
        // A speed of zero or below counts as 1. For example, animation 4 at speed 2 blocks for 7 /
        // 2 = 3.5 s.
        return BaseLength(animation) / (speed > 0 ? speed : 1f);
    }

    private static float BaseLength(int animation)
    {
        // Unlisted animations from 16 to 99 last 1 s. Any other unlisted value, negatives
        // included, lasts 2 s.
        return animation switch
        {
            103 => 4f,
            104 => 0.5f,
            109 or 110 => 1.733f,
            111 or 114 or 115 or 116 => 1f,
            4 => 7f,
            5 or 6 => 1f,
            7 => 1.5f,
            12 => 0.867f,
            13 => 0.5f,
            14 => 2.833f,
            15 => 4f,
            >= 16 and < 100 => 1f,
            _ => 2f
        };
    }
}
