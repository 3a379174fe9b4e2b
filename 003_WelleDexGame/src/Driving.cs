using System.Numerics;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Net;

namespace WelleDex.Game;

/// <summary>Server-side driving intent. Holds the client's latest input and then applies it
/// from the creature's tick, where pressed keys and the mouse target become the existing
/// movement mode and travel system.</summary>
public static class Driving
{
    /// <summary>Keyboard turn rate in radians per second.</summary>
    public const float TurnRate = 2.2f;

    /// <summary>Turn rate in radians per second while moving forward without running.</summary>
    public const float RunningTurnRate = 2.6f;

    /// <summary>Accepts one input sample; it stays valid for 0.75 seconds.</summary>
    public static void Receive(World world, Creature c, DriveInputMessage input)
    {
        // A sample with any NaN or infinite part is dropped whole. Math.Clamp would pass a NaN
        // turn through into Facing.
        if (!float.IsFinite(input.Direction.X) || !float.IsFinite(input.Direction.Y) ||
            !float.IsFinite(input.Direction.Z) || !float.IsFinite(input.Turn)) return;
        if (!input.Active)
        {
            // A release with no held input does nothing.
            if (c.DriveInput is { } old)
            {
                // Prod finishes a step that was merely released. Mouse left stops at once.
                bool pressed = old.Direction != Vector3.Zero && c.DriveStepRemaining > 0;
                // A keyboard release with a step or a minimum turn still running is left for Step
                // to finish. A mouse release or a spent keyboard one stops now.
                if (!old.Mouse && (pressed || c.DriveTurnRemaining > 0)) c.DriveReleased = true;
                else Movement.Stop(c);
                world.MarkChanged(c);
            }
            return;
        }
        // Releases are handled above this check, so a dead or helpless creature can still let go.
        if (c.IsDead || !c.Commandable || CreatureRules.IsHelpless(c)) return;
        if (c.Actions.Count > 0) ActionQueues.Clear(world, c);
        c.MoveGoal = null;
        input.Turn = Math.Clamp(input.Turn, -1, 1);
        // Any keyboard turn whose sign differs from the held one counts here, including a turn
        // started from none. A released input counts as no turn.
        bool reverse = !input.Mouse && input.Turn != 0 &&
            Math.Sign(input.Turn) != Math.Sign(c.DriveReleased ? 0 : c.DriveInput?.Turn ?? 0);
        // This sets a minimum turn of π/6, about 0.52 rad. At 2.2 rad/s it takes about 0.24 s, and
        // Step finishes it even after a quick release.
        if (reverse) c.DriveTurnRemaining = (float)(Math.PI / 6);
        // Stationary keyboard turning has no walk step to wait on.
        if (input.Mouse || input.Turn == 0) c.DriveTurnRemaining = 0;
        // Keyboard movement is clamped to ±1. The mouse target is a world position.
        if (!input.Mouse) input.Direction = Vector3.Clamp(input.Direction, new(-1, -1, 0), new(1, 1, 0));
        // Any direction change resets the movement timer. Turn changes and comparable
        // mouse samples instead preserve timer and release state.
        if (c.DriveInput is { } held && !c.DriveReleased &&
            input.Mouse == held.Mouse && input.Direction == held.Direction && input.Walk == held.Walk) { }
        else
        {
            c.DriveHeldTime = 0;
            // A sideways or turn-only input gets 0.5 s. One with a forward or backward part gets
            // 0.4 s.
            c.DriveStepRemaining = StepSeconds(input);
        }
        c.DriveReleased = false;
        c.DriveInput = input;
        // Each accepted sample moves the expiry to 0.75 s past the current world time.
        c.DriveExpires = world.Time + 0.75;
    }

    /// <summary>Duration of one keyboard movement step for this input shape.</summary>
    private static float StepSeconds(DriveInputMessage input) => input.Direction.Y == 0 ? 0.5f : 0.4f;

    /// <summary>
    /// Needs DriveInput to be set, because it is dereferenced without a check.
    /// </summary>
    public static void Step(World world, Creature c, float dt)
    {
        var drive = c.DriveInput!;
        // The 1e-5 margin absorbs float leftovers from repeatedly subtracting dt.
        if (c.DriveReleased && (drive.Direction == Vector3.Zero ||
            c.DriveStepRemaining <= 1e-5f) && c.DriveTurnRemaining <= 1e-5f)
        {
            Movement.Stop(c);
            c.Speed = 0;
            c.Mode = MovementMode.Stand;
            world.MarkChanged(c);
            return;
        }
        float moveDt = dt;
        if (!drive.Mouse && drive.Direction != Vector3.Zero)
        {
            // Prod samples first: after 0.05s the switch adopts the full-step timer.
            if (!c.DriveReleased && c.DriveHeldTime >= 0.05f)
                c.DriveStepRemaining = StepSeconds(drive);
            c.DriveHeldTime += dt;
            // Prod emits no movement after a partial step, only facing.
            moveDt = Math.Min(dt, c.DriveStepRemaining);
            // For example, dt 0.05 with 0.02 left moves for 0.02 s and empties the timer. Later
            // ticks get moveDt 0 until the timer is refilled.
            c.DriveStepRemaining = Math.Max(0, c.DriveStepRemaining - moveDt);
        }
        float y = drive.Direction.Y, x = drive.Direction.X;
        // Walking is requested explicitly, or whenever the keyboard is not moving forward.
        c.WalkRequested = drive.Walk || (!drive.Mouse && y <= 0);
        float speed = Movement.MaxSpeed(world, c, out bool walking);
        bool run = !walking;
        MovementMode mode = MovementMode.Stand;
        Vector2 direction;
        if (drive.Mouse)
        {
            // Walks to within 0.1 of the target, with speed limited by stopping at that point.
            Vector2 delta = new(drive.Direction.X - c.Position.X, drive.Direction.Y - c.Position.Y);
            float distance = delta.Length();
            // The target must lie on walkable ground.
            bool ground = c.Area.Walkmesh.GroundHeight(
                drive.Direction.X, drive.Direction.Y, drive.Direction.Z, 0.9f, false) is not null;
            if (distance < 0.1f || !ground) direction = default;
            else
            {
                // Face the target before checking speed.
                c.Facing = MathF.Atan2(delta.Y, delta.X);
                direction = delta / distance;
                // c.Speed still holds last tick's speed here. From rest, with a limit of 4 and dt
                // 0.1, the first tick reaches at most 0.4, and braking caps it near the target.
                speed = Math.Min(c.Speed + speed * dt, Movement.BrakingStep(speed, distance, dt) / dt);
                mode = !run || speed <= c.WalkRate ? MovementMode.MouseWalk : MovementMode.MouseRun;
            }
        }
        else
        {
            // A faster rate while walking forward, the base rate otherwise.
            float turn = MathF.Abs(drive.Turn) * (y > 0 && !run ? RunningTurnRate : TurnRate) * dt;
            if (c.DriveReleased) turn = Math.Min(turn, c.DriveTurnRemaining);
            c.DriveTurnRemaining = Math.Max(0, c.DriveTurnRemaining - turn);
            c.Facing += MathF.Sign(drive.Turn) * turn;
            // Keeps Facing within [-π, π] so repeated turning cannot grow it without bound.
            c.Facing = MathF.IEEERemainder(c.Facing, MathF.PI * 2);
            // Once the step time is used up, only facing changes.
            if (moveDt <= 0) y = x = 0;
            Vector2 forward = new(MathF.Cos(c.Facing), MathF.Sin(c.Facing));
            // The x part runs along forward turned a quarter turn clockwise.
            direction = forward * y + new Vector2(forward.Y, -forward.X) * x;
            // A diagonal such as (1, 1) has length √2 and is scaled back to 1, so it is no faster
            // than a straight move.
            if (direction.LengthSquared() > 1) direction = Vector2.Normalize(direction);
            if (y == 0 && x != 0)
            {
                // Strafing moves at 0.8 of full speed.
                speed *= 0.8f;
                mode = x < 0 ? MovementMode.StrafeLeft : MovementMode.StrafeRight;
            }
            else if (y < 0) mode = MovementMode.Backward;
            else if (y > 0) mode = x == 0 ? run ? MovementMode.Run : MovementMode.Walk
                : run ? x < 0 ? MovementMode.RunForwardLeft : MovementMode.RunForwardRight
                : x < 0 ? MovementMode.WalkForwardLeft : MovementMode.WalkForwardRight;
            else if (turn > 0) mode = drive.Turn > 0 ? MovementMode.TurnRight : MovementMode.TurnLeft;
        }
        c.Speed = 0;
        c.MoveDirection = new(direction, 0);
        // With a zero run rate the creature can still turn but never moves.
        if (direction.LengthSquared() > 0 && c.RunRate > 0)
        {
            Vector2 delta = direction * speed * moveDt;
            // A step is refused by the walkmesh or by another creature's personal space.
            Vector3? Attempt(Vector2 amount)
            {
                var next = Movement.Step(c.Area, c.Position, amount);
                return next is { } v && PersonalSpace.Step(world, c, v) is null ? v : null;
            }
            // On refusal, each axis is tried alone.
            Vector3? moved = Attempt(delta) ?? Attempt(new(delta.X, 0)) ?? Attempt(new(0, delta.Y));
            // If every attempt is refused, the creature stays put and shows as still, even while
            // turning.
            if (moved is { } next)
            {
                // Speed is measured over the whole dt. A partial step of 0.02 s in a 0.05 s tick
                // reports 40% of the requested speed, and a single-axis fallback also lowers it.
                c.Speed = Vector3.Distance(c.Position, next) / dt;
                c.Position = next;
                c.Area.CreatureGrid.Update(c);
            }
            else mode = MovementMode.Stand;
        }
        c.Mode = mode;
        world.MarkChanged(c);
    }
}
