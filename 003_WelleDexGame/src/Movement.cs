using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Skills;
using WelleDex.Net;

namespace WelleDex.Game;

/// <summary>
/// Creature locomotion: a walk toward a goal, or a direct heading, stepped over the walkmesh
/// and past the other creatures in the way.
/// </summary>
public static class Movement
{
    /// <summary>
    /// Fraction of the remaining arc turned per second on a direct heading. TurnRate*dt is clamped
    /// to 1, so at dt 0.05 half the gap closes each step, and a dt of 0.1 or more snaps straight to
    /// the heading.
    /// </summary>
    const float TurnRate = 10f;
    const float MaxStep = 0.9f;
    const int EffectForceWalk = 90;

    /// <summary>
    /// The creature's current movement speed; <paramref name="walking"/> tells whether it walks
    /// rather than runs. A walk may be capped by the creature's overrides.
    /// </summary>
    public static float MaxSpeed(World world, Creature c, out bool walking)
    {
        var factor = CreatureRules.MovementSpeedFactor(world, c);
        // Stage 0 runs. A walk request, always-walk, a slow, or either walk-forcing effect lifts
        // it to at least 1, and mode stages plus a PC's load stage can push it higher.
        var stage = Math.Max(c.WalkRequested || c.AlwaysWalk || CreatureRules.IsSlowed(c) || c.Effects.Any(e => e.Type is 28 or EffectForceWalk) ? 1 : 0,
            SkillSystem.ModeStages(world, c) + (c.IsPC ? c.LoadStage : 0));
        walking = stage > 0;
        // Each stage past the first halves the walk rate. WalkRate 2 at stage 3 with factor 1
        // gives 2 * 0.25 = 0.5.
        var speed = (stage == 0 ? c.RunRate : c.WalkRate * MathF.Pow(0.5f, stage - 1)) * factor;
        // The cap limits walking only; a run keeps its full rate.
        if (walking && c.Overrides?.WalkRateCap is { } cap) speed = MathF.Min(speed, cap);
        return speed;
    }

    /// <summary>Advance <paramref name="c"/> by <paramref name="dt"/> seconds.</summary>
    public static void Step(World world, Creature c, float dt)
    {
        if (c.Area == null) return;
        if (c.DriveInput != null)
        {
            // Driving keeps control only while the creature is alive, commandable and unexpired,
            // with no queued actions. Otherwise its state is cleared and the step falls through
            // with a zero direction.
            if (!c.IsDead && c.Commandable && world.Time <= c.DriveExpires && c.Actions.Count == 0)
            {
                Driving.Step(world, c, dt);
                return;
            }
            c.DriveInput = null;
            c.DriveReleased = false;
            c.DriveHeldTime = c.DriveStepRemaining = c.DriveTurnRemaining = 0;
            c.MoveDirection = Vector3.Zero;
        }
        // Reset each step to the value IsIdle reads as unblocked, so only a step blocked this tick
        // names a blocker.
        c.MoveBlockedBy = 0x7f000000;
        // The previous speed, compared at the end to decide whether the creature must be marked
        // changed.
        var runRate = c.Speed;
        var moved = false;
        var walking = c.WalkRequested;
        if (c.MoveGoal is { } goal && c.MoveDirection != Vector3.Zero)
        {
            var toGoal = new Vector2(goal.X - c.Position.X, goal.Y - c.Position.Y);
            var distance = toGoal.Length();
            var spd = MaxSpeed(world, c, out walking);
            c.Speed = 0;
            // A goal already reached, no speed, or a zero run rate leaves the creature in place
            // with speed 0.
            if (distance > 1e-4f && spd > 0 && c.RunRate > 0)
            {
                // no momentum: the final commit lands on the goal instead of stopping at distance 0.
                var step = c.MoveArrive ? BrakingStep(spd, distance, dt) : MathF.Min(spd * dt, distance);
                // The actual speed this step, which is below the maximum while braking.
                var speed = step / dt;
                // backward: face away from the target.
                c.Facing = c.MoveBackward ? MathF.Atan2(-toGoal.Y, -toGoal.X) : MathF.Atan2(toGoal.Y, toGoal.X);
                var moveStep = toGoal / distance * step;
                if (ClosedDoorBlocking(world, c, moveStep) is { } moveDoor)
                {
                    c.MoveBlockedBy = moveDoor.Id;
                    Stop(c);
                }
                else if (TryMove(c, moveStep) is { } next)
                {
                    // The last step lands exactly on the goal's X and Y, with Z from the walkmesh,
                    // so no float residue is left.
                    var snapped = step >= distance ? new Vector3(goal.X, goal.Y, next.Z) : next;
                    // a crossing creature. An NPC meeting a PC replans; anything else in the way stops the walk.
                    var crossing = PersonalSpace.Step(world, c, snapped);
                    // The NPC keeps its goal and only stops for this step; Stop would discard the
                    // walk.
                    if (crossing != null && crossing.IsPC && !c.IsPC)
                    {
                        c.MoveReplan = true;
                        c.Speed = 0;
                    }
                    else if (crossing != null)
                    {
                        c.MoveBlockedBy = crossing.Id;
                        Stop(c);
                    }
                    else
                    {
                        c.Position = snapped;
                        c.Area.CreatureGrid.Update(c);
                        c.Speed = speed;
                        moved = true;
                    }
                }
            }
        }
        else
        {
            var heading = new Vector2(c.MoveDirection.X, c.MoveDirection.Y);
            c.Speed = 0;
            if (heading.LengthSquared() > 1e-4f && c.RunRate > 0)
            {
                var stepMax = MaxSpeed(world, c, out walking);
                var desired = MathF.Atan2(heading.Y, heading.X);
                // Travel follows the turned facing, not the wanted heading, so the path curves
                // toward it.
                c.Facing = LerpAngle(c.Facing, desired, Math.Clamp(TurnRate * dt, 0f, 1f));
                var dir = new Vector2(MathF.Cos(c.Facing), MathF.Sin(c.Facing));
                var v = dir * stepMax * dt;
                // Commit the heading, or else slide along one of its components, whichever still moves.
                var next = Unblocked(world, c, TryMove(c, v))
                    ?? Unblocked(world, c, TryMove(c, new Vector2(v.X, 0)))
                    ?? Unblocked(world, c, TryMove(c, new Vector2(0, v.Y)));
                if (next is { } newPos)
                {
                    c.Position = newPos;
                    c.Area.CreatureGrid.Update(c);
                    c.Speed = stepMax;
                    moved = true;
                }
            }
        }
        // rotate toward the locked target while still moving.
        if (moved && c.Overrides?.LockOrientationTo is { } lockId && lockId != 0x7f000000 && world.Get(lockId) is { } lockTarget && lockTarget.Area == c.Area)
            c.Facing = MathF.Atan2(lockTarget.Position.Y - c.Position.Y, lockTarget.Position.X - c.Position.X);
        // Set only on the step that stops a moving creature, from whether it is in combat.
        if (!moved && c.Mode != MovementMode.Stand) c.IdleStance = !c.InCombat;
        if (moved) NwnxMovement.Moved(world, c);
        var mode = !moved ? MovementMode.Stand : c.MoveBackward ? MovementMode.Backward : walking ? MovementMode.Walk : MovementMode.Run;
        // Also sends a creature whose speed or mode changed without moving, such as one that has
        // just stopped.
        if (moved || runRate != c.Speed || mode != c.Mode)
        {
            c.Mode = mode;
            world.MarkChanged(c);
        }
    }

    /// <summary>
    /// The closed door the proposed step would carry across, or null. Only a creature allowed to
    /// pass closed doors asks, and only a door the walkmesh trace lets the step through counts.
    /// </summary>
    static Door? ClosedDoorBlocking(World world, Creature c, Vector2 step)
    {
        // Creatures without the pass flag get no door check here, and a zero step crosses nothing.
        if (!c.MovePassClosedDoors || step.LengthSquared() < 1e-12f) return null;
        var walkmesh = c.Area.Walkmesh;
        var delta = c.Position + new Vector3(step, 0);
        var block = walkmesh.ClosedDoorBetween(c.Position, delta, MaxStep);
        if (block == 0 || world.Get<Door>((uint)block) is not { } door || door.IsOpen) return null;
        // A door counts only if the mesh trace lets the whole step through; a step the trace cuts
        // short is not put down to the door.
        return walkmesh.Trace(c.Position, delta, MaxStep, true) >= 0.999f ? door : null;
    }

    /// <summary>
    /// The step toward a goal <paramref name="dist"/> away at <paramref name="max"/> speed that
    /// brakes to a stop at it within <paramref name="dt"/> seconds.
    /// </summary>
    public static float BrakingStep(float max, float dist, float dt)
    {
        // Braking decelerates at max per second squared, so stopping from full speed takes one
        // second and covers max/2. Example: max 4, dist 1, dt 0.1 leaves a speed of sqrt(8) - 0.4
        // ≈ 2.43 with 0.74 still to go, so the step is 0.26. Expects max and dt above zero.
        float half = max / 2, tEnv = dt, rEnv = dist;
        if (rEnv > half)
        {
            // Time at full speed before the braking zone; if it covers dt, the whole step is at
            // full speed.
            var flat = (rEnv - half) / max;
            if (flat >= tEnv) return max * tEnv;
            tEnv -= flat;
            rEnv = half;
        }
        var stop = MathF.Sqrt(2 * max * rEnv) - max * tEnv;
        // A remaining speed at or below zero means the goal is reached within dt.
        return stop <= 0 ? dist : dist - stop * stop / (2 * max);
    }

    /// <summary>Cancel any driving and walk intent.</summary>
    public static void Stop(Creature c)
    {
        // Speed, Actions and MoveBlockedBy are left as they are; Step sets the blocker before
        // calling.
        c.DriveInput = null;
        c.DriveReleased = false;
        c.DriveHeldTime = c.DriveStepRemaining = c.DriveTurnRemaining = 0;
        c.MoveGoal = null;
        c.MoveArrive = false;
        c.MoveBackward = false;
        c.MovePassClosedDoors = false;
        c.MoveDirection = Vector3.Zero;
    }

    /// <summary>The position <paramref name="next"/>, if no other creature stands in the way of it.</summary>
    static Vector3? Unblocked(World world, Creature c, Vector3? next) =>
        next is { } n && PersonalSpace.Step(world, c, n) == null ? n : null;

    /// <summary>
    /// Attempt a proposed horizontal step through the walkmesh. Returns the resulting position
    /// if the destination is walkable, or null if the mesh refuses it.
    /// </summary>
    static Vector3? TryMove(Creature c, Vector2 step) => Step(c.Area, c.Position, step);

    /// <summary>The walkmesh step, without the creature's own bookkeeping.</summary>
    public static Vector3? Step(Area area, Vector3 from, Vector2 step)
    {
        // A near-zero step returns null, which callers read as refused.
        if (step.LengthSquared() < 1e-12f) return null;
        var delta = from + new Vector3(step, 0);
        if (area.Walkmesh.GroundHeight(delta.X, delta.Y, from.Z, MaxStep, false, false, false) is not { } ground) return null;
        delta.Z = ground;
        return delta;
    }

    /// <summary>Rotate <paramref name="from"/> toward <paramref name="to"/> by the shortest arc.</summary>
    static float LerpAngle(float from, float to, float t)
    {
        // C# % keeps the sign of the dividend, so d starts within (-2π, 2π) and is folded into
        // [-π, π]. From 3 to -3 the turn is +0.28 across the seam rather than -6. The result is
        // not wrapped, so facing can drift past ±π.
        var d = (to - from) % MathF.Tau;
        if (d > MathF.PI) d -= MathF.Tau;
        if (d < -MathF.PI) d += MathF.Tau;
        return from + d * t;
    }
}
