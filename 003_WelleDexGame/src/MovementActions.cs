/*
 * Drives creatures through the world with queued actions. MoveAction turns a point, an object or
 * an "away from" request into a goal point and a stop distance each step. It plans a path around
 * personal-space obstacles and writes the next waypoint and direction into the creature's movement
 * fields. It also handles arrival effects, timeouts and getting stuck. JumpAction teleports and
 * then queues a short wait. RandomWalkAction wanders around its starting spot by running private
 * MoveAction legs with pauses between them.
 */
using System.Numerics;

namespace WelleDex.Game;

using Objects;
using Rules;
using Scripting;

public sealed class MoveAction : GameAction
{
    public override int ActionType => 0;

    public uint TargetObject = 0x7F000000u;
    public Vector3 Target;
    public bool TargetOrigin;
    public bool ClosedUsePoint;
    public bool NoBraking;
    public float GiveUpWithin;
    public bool Run;
    public bool AllowBackward;
    private bool? _backward;
    public bool Away;
    public bool JumpOnTimeout;
    public bool PassClosedDoors;
    public bool TakeDoorTransition;
    public const float TriggerUseRadius = 0.5f;
    public const float UseTolerance = 0.1f;
    public float? MinRange;
    public float Range = 1f;
    public bool RetryWait = true;
    private const float RetryDelay = 0.5f;
    public float Timeout = 30f;
    public int MaxSearch = 60000;
    private bool _started;
    private float _elapsed;
    private float _stuck;
    private Vector3 _last;
    private Vector3? _awayGoal;
    private (Vector3 Point, float Stand)? _usePoint;
    private const float AwayDelay = 0.3f;
    private List<Vector3>? _path;
    private bool _noPath;
    private Vector3 _pathGoal;
    private int _repaths;
    private Vector2? _approach;
    private Vector3 _aim;
    private TriggerUse _triggerUse;
    private Vector3? _trapAim;
    public const float TrapApproachOutside = 0.5f;
    public const float TrapStopShort = 0.17f;
    private float _stop;
    private Vector3? _clearGoal;
    private const float ClearMargin = 0.02f;

    /// <summary>
    /// Returns the stop distance for a target object. For a creature it is 0.3 plus both personal
    /// spaces, so spaces of 0.5 and 0.4 give 1.2. A trigger whose type is not 1 adds
    /// TriggerUseRadius to the mover's radius. Anything else uses only the mover's radius.
    /// </summary>
    public static float Clearance(World world, Creature mover, GameObject target)
    {
        if (target is Creature c)
            return 0.3f + PersonalSpace(world, mover) + PersonalSpace(world, c);
        return target is Trigger { TriggerType: not 1 }
            ? WelleDex.Game.PersonalSpace.Radius(world, mover) + TriggerUseRadius
            : WelleDex.Game.PersonalSpace.Radius(world, mover);
    }

    public static float PersonalSpace(World world, Creature c) => WelleDex.Game.PersonalSpace.CreatureSpace(world, c);

    /// <summary>
    /// Null until a path has been planned; after that it is the goal that path was planned for.
    /// </summary>
    public Vector3? PlannedDestination => _path != null ? _pathGoal : null;

    /// <summary>
    /// Horizontal length, ignoring height.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector2(v.X, v.Y).Length();

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (owner is not Creature c || c.Area == null) return ActionStatus.Failed;

        if (CreatureRules.MovementSpeedFactor(world, c) <= 0)
        {
            Movement.Stop(c);
            return ActionStatus.Failed;
        }

        // A blocked-move flag is consumed once and reset. The action removes itself from the queue
        // head, so the queue runner's same-head check will not drop the following action. It
        // stamps the time used by the RetryWait check below, then reports the blocker either to
        // the door service or as a ScriptOnBlocked event.
        if (c.MoveBlockedBy != 0x7F000000u)
        {
            uint door = c.MoveBlockedBy;
            c.MoveBlockedBy = 0x7F000000u;
            Movement.Stop(c);
            if (c.Actions.Count > 0 && ReferenceEquals(c.Actions[0], this)) c.Actions.RemoveAt(0);
            c.LastBlockedAt = world.GameTime;
            if (world.Get<Door>(door) is {} d)
                WorldObjects.DoorService.ReportBlocked(world, c, d);
            else
            {
                c.LastBlockingDoor = door;
                world.RunEvent(c, "ScriptOnBlocked", new EventContext().Set("BlockingDoor", door));
            }
            return ActionStatus.Failed;
        }

        // Before its first real step, an action that is not at the head of the owner's queue waits
        // while less than 0.5 s has passed since the last block. This includes a leg run by
        // RandomWalkAction.
        if (!_started && RetryWait && world.GameTime - c.LastBlockedAt < RetryDelay
            && (c.Actions.Count <= 0 || !ReferenceEquals(c.Actions[0], this)))
            return ActionStatus.InProgress;
        _started = true;
        GameObject? anchor = null;
        // When TargetObject differs from 0x7F000000u, the target must exist and be in the
        // creature's area, otherwise the move fails.
        if (TargetObject != 0x7F000000u)
        {
            anchor = world.Get(TargetObject);
            if (anchor == null || anchor.Area != c.Area)
            {
                Movement.Stop(c);
                return ActionStatus.Failed;
            }
        }
        // The current stop point and its tolerance; within tolerance, the arrival.
        Vector3 goal;
        bool arrived;
        if (Away)
        {
            // The away goal is fixed on first use. It lies Range further along the line from the
            // origin through the creature. For example, origin (0,0), creature (1,0) and Range 3
            // give goal (4,0). If the creature is already Range or more away, the move is done. If
            // it stands on the origin, it heads opposite its facing.
            if (_awayGoal == null)
            {
                Vector3 origin = anchor != null ? anchor.Position : Target;
                Vector2 away = new(c.Position.X - origin.X, c.Position.Y - origin.Y);
                if (away.Length() >= Range) return ActionStatus.Done;
                away = away.LengthSquared() > 1e-6f
                    ? Vector2.Normalize(away)
                    : new Vector2(-MathF.Cos(c.Facing), -MathF.Sin(c.Facing));
                _awayGoal = c.Position + new Vector3(away * Range, 0);
            }
            goal = _awayGoal.Value;
            arrived = Flat(goal - c.Position) < 0.001f;
            // The first 0.3 s of an away move only accumulates time, and that time also counts
            // toward Timeout.
            if (_elapsed < AwayDelay)
            {
                _elapsed += dt;
                return ActionStatus.InProgress;
            }
        }
        else if (anchor != null)
        {
            Vector3 live = anchor.Position;
            float clearOut = MinRange ?? Clearance(world, c, anchor);
            // Doors and placeables are approached at a cached use point whose stand distance
            // replaces the clearance unless MinRange is set.
            if (!TargetOrigin && anchor is Door or Placeable)
            {
                _usePoint ??= WorldObjects.DoorService.UsePoint(world, c, anchor, ClosedUsePoint);
                if (_usePoint is (var p, var stand))
                {
                    live = p;
                    clearOut = MinRange ?? stand;
                }
            }
            float stand2 = MathF.Max(Range, clearOut);
            _triggerUse = TriggerUse.None;
            // Trigger use applies only to polygons with more than two points. Type 1 is walked
            // into for a transition. Type 2 is aimed at a point just outside its nearest edge and
            // held without finishing. Other triggers with an OnClick script are clicked when the
            // creature is inside and held otherwise.
            if (TakeDoorTransition && !TargetOrigin && anchor is Trigger tgt && tgt.Geometry is { Count: > 2 })
            {
                bool inside = tgt.Contains(c.Position) || tgt.OutlineDistance(c.Position) < 0.01f;
                if (tgt.TriggerType == 1)
                {
                    stand2 = 0;
                    _triggerUse = TriggerUse.Transition;
                }
                else if (tgt.TriggerType == 2)
                {
                    _trapAim ??= TrapApproachPoint(tgt, c.Position);
                    live = _trapAim.Value;
                    stand2 = TrapStopShort;
                    _triggerUse = TriggerUse.Hold;
                }
                else if (tgt.Script("OnClick").Length > 0)
                {
                    _triggerUse = inside ? TriggerUse.Click : TriggerUse.Hold;
                    stand2 = MathF.Max(Range, WelleDex.Game.PersonalSpace.Radius(world, c));
                }
                // A transition or click while the creature is already inside forces arrival
                // through an infinite stop distance, which is then reset to 0 so the goal math
                // stays finite.
                if (_triggerUse is TriggerUse.Transition or TriggerUse.Click && inside) stand2 = float.MaxValue;
            }
            Vector2 offset = new(live.X - c.Position.X, live.Y - c.Position.Y);
            float flatDist = offset.Length();
            arrived = flatDist <= stand2 + 0.001f;
            // A non-transition trigger with an outline also counts as reached when its outline is
            // within the creature's radius plus 0.5 plus 0.1.
            if (!arrived && !TargetOrigin && _triggerUse == TriggerUse.None && anchor is Trigger gr
                && gr.TriggerType != 1 && gr.Geometry.Count > 1)
                arrived = gr.OutlineDistance(c.Position) <= WelleDex.Game.PersonalSpace.Radius(world, c) + TriggerUseRadius + UseTolerance;
            if (stand2 == float.MaxValue) stand2 = 0;
            // The goal is the point stand2 short of the target along the line toward the creature.
            // With the target at (10,0), the creature at (0,0) and stand2 2, the goal is (8,0).
            // Once a free side has been chosen, the goal stays on that side instead.
            goal = flatDist > 0.0001f ? live - new Vector3(offset / flatDist * stand2, 0) : c.Position;
            if (_approach is var d0 && d0 != null) goal = live + new Vector3(d0.Value * stand2, 0);
            // The aim and stop distance are kept for FreeSide, Stoppable and the GiveUpWithin
            // check.
            _aim = live;
            _stop = stand2;
        }
        else
        {
            // For a plain point move, a goal pushed clear of obstacles replaces Target on every
            // later step.
            goal = _clearGoal ?? Target;
            arrived = Flat(goal - c.Position) < 0.001f;
        }
        _elapsed += dt;
        if (arrived)
        {
            Movement.Stop(c);
            // Reaching an open door with a transition or an OnClick script, with Range at most 1,
            // crosses it. A closed one keeps the action waiting until it opens.
            if (TakeDoorTransition && Range <= 1f && anchor is Door crossed && crossed.IsOpen &&
                (crossed.IsTransition || crossed.Script("OnClick").Length > 0))
                world.System<WorldObjects.TransitionService>().Transition(c, crossed);
            else if (TakeDoorTransition && Range <= 1f && anchor is Door dr && !dr.IsOpen &&
                (dr.IsTransition || dr.Script("OnClick").Length > 0))
                return ActionStatus.InProgress;
            switch (_triggerUse)
            {
                case TriggerUse.Transition:
                    world.System<WorldObjects.TransitionService>().Transition(c, anchor!);
                    break;
                case TriggerUse.Click:
                    world.RunEvent(anchor!, "OnClick",
                        new EventContext().Set("Clicking", c.Id));
                    break;
                // Hold keeps the action alive at the stop point indefinitely; only cancellation or
                // another failure path ends it.
                case TriggerUse.Hold:
                    return ActionStatus.InProgress;
            }
            return ActionStatus.Done;
        }
        // Elapsed time is the whole life of the action. On timeout the creature either fails or is
        // jumped to the current goal and then waits 0.75 s.
        if (_elapsed > Timeout)
        {
            Movement.Stop(c);
            if (!JumpOnTimeout) return ActionStatus.Failed;
            world.Jump(c, new Location(c.Area!.Id, goal, c.FacingDegrees));
            if (c.Actions.Count > 0 && ReferenceEquals(c.Actions[0], this))
                c.Actions.Insert(1, new WaitAction { Remaining = 0.75f });
            return ActionStatus.Done;
        }
        c.WalkRequested = !Run;
        // An outside request to replan drops the path.
        if (c.MoveReplan)
        {
            c.MoveReplan = false;
            _path = null;
        }
        // A path is replanned when none exists or when the goal has drifted more than 1.5 from the
        // goal the path was planned for, as happens with a moving target. Away moves use no
        // obstacles and no path.
        if (_path == null || Flat(_pathGoal - goal) > 1.5f)
        {
            var obstacles = Away ? null : WelleDex.Game.PersonalSpace.Obstacles(world, c, anchor);
            // If the stop point lies inside an obstacle, a free side is chosen once and kept in
            // _approach, so later steps keep using it.
            if (anchor != null && obstacles != null && Taken(goal, obstacles)
                && FreeSide(c, obstacles) is { } side)
            {
                _approach = side;
                goal = _aim + new Vector3(side * _stop, 0);
            }
            // A point goal inside an obstacle is pushed just outside it once, and only if that
            // spot has ground and is free.
            if (anchor == null && !Away && _clearGoal == null && obstacles != null && ClearOf(c, goal, obstacles) is { } c2)
                _clearGoal = goal = c2;
            // When pathfinding fails, the path becomes one waypoint at the farthest point
            // reachable in a straight line, and _noPath enables the GiveUpWithin exit.
            _path = Away ? null : (PassClosedDoors ? c.Area.MovementPathfinder : c.Area.Pathfinder)
                .FindPath(c.Position, goal, MaxSearch, obstacles, WelleDex.Game.PersonalSpace.Radius(world, c));
            _noPath = _path == null;
            _path ??= [Reachable(c, goal)];
            _pathGoal = goal;
        }
        // The last waypoint follows the live goal. Waypoints within 0.05 of the creature are
        // dropped, except the last.
        _path[^1] = goal;
        while (_path.Count > 1 && Flat(_path[0] - c.Position) < 0.05f) _path.RemoveAt(0);
        // Backward walking is decided once. It needs AllowBackward, a point target and a
        // single-waypoint path. The goal must be within 1 unit and at least 135° from the facing,
        // meaning the dot product is at most −0.707. Walking backward also forces walking pace.
        if (_backward == null)
        {
            Vector2 delta = new(goal.X - c.Position.X, goal.Y - c.Position.Y);
            Vector2 forward = new(MathF.Cos(c.Facing), MathF.Sin(c.Facing));
            float dist = delta.LengthSquared();
            _backward = AllowBackward && TargetObject == 0x7F000000u && _path.Count == 1 && dist > 0 && dist <= 1
                && Vector2.Dot(Vector2.Normalize(delta), forward) <= -MathF.Cos(0.7853982f);
        }
        c.MoveBackward = _backward.Value;
        if (c.MoveBackward) c.WalkRequested = true;
        Vector3 waypoint = _path[0];
        c.MoveGoal = waypoint;
        c.MovePassClosedDoors = PassClosedDoors;
        // Braking is requested only toward the final waypoint.
        c.MoveArrive = _path.Count == 1 && !NoBraking;
        Vector2 toward = new(waypoint.X - c.Position.X, waypoint.Y - c.Position.Y);
        c.MoveDirection = toward.LengthSquared() > 1e-8f
            ? new Vector3(Vector2.Normalize(toward), 0)
            : new Vector3(MathF.Cos(c.Facing), MathF.Sin(c.Facing), 0);
        // Stuck time grows while the creature moves less than 0.01 per step.
        if (Vector3.DistanceSquared(_last, c.Position) < 0.0001f) _stuck += dt; else _stuck = 0;
        _last = c.Position;
        // With GiveUpWithin set, the move succeeds if the creature is within that distance of the
        // aim when no path was found or after 0.25 s stuck.
        if (!Away && anchor != null && GiveUpWithin > 0 && (_noPath || _stuck >= 0.25f)
            && Flat(_aim - c.Position) <= GiveUpWithin + 0.001f)
        {
            Movement.Stop(c);
            return ActionStatus.Done;
        }
        // After 1.5 s stuck the path is replanned. A fourth time fails the move.
        if (_stuck > 1.5f)
        {
            if (++_repaths > 3) { Movement.Stop(c); return ActionStatus.Failed; }
            _path = null;
            _stuck = 0;
        }
        return ActionStatus.InProgress;
    }

    /// <summary>
    /// Traces straight toward the goal on the walkmesh. If the trace is blocked, it stops 1% of the
    /// way short of the hit and snaps to ground height, keeping the current height when no ground
    /// is found.
    /// </summary>
    private static Vector3 Reachable(Creature c, Vector3 goal)
    {
        var mesh = c.Area!.Walkmesh;
        float fraction = mesh.Trace(c.Position, goal, 0.9f, false);
        if (fraction >= 0.999f) return goal;
        Vector3 end = Vector3.Lerp(c.Position, goal, MathF.Max(0, fraction - 0.01f));
        return new Vector3(end.X, end.Y, mesh.GroundHeight(end.X, end.Y, c.Position.Z, 0.9f, false, false, false)
            ?? c.Position.Z);
    }

    /// <summary>
    /// Finds the nearest point on any polygon edge, including the closing edge. It then steps 0.5
    /// from there toward the creature's side, or along +X when the creature is on the edge.
    /// </summary>
    private static Vector3 TrapApproachPoint(Trigger t, Vector3 from)
    {
        Vector2 pt = new(from.X, from.Y);
        Vector2 contact = pt;
        float best = float.MaxValue;
        for (int i = 0, j = t.Geometry.Count - 1; i < t.Geometry.Count; j = i++)
        {
            Vector2 a = new(t.Geometry[j].X, t.Geometry[j].Y);
            Vector2 b = new(t.Geometry[i].X, t.Geometry[i].Y);
            Vector2 edge = b - a;
            float t1 = edge.LengthSquared() > 1e-8f
                ? Math.Clamp(Vector2.Dot(pt - a, edge) / edge.LengthSquared(), 0f, 1f) : 0;
            Vector2 onEdge = a + edge * t1;
            float dist = Vector2.Distance(pt, onEdge);
            if (dist < best)
            {
                best = dist;
                contact = onEdge;
            }
        }

        Vector2 normal = pt - contact;
        normal = normal.LengthSquared() > 1e-8f ? Vector2.Normalize(normal) : Vector2.UnitX;
        Vector2 aim = contact + normal * TrapApproachOutside;
        return new Vector3(aim.X, aim.Y, from.Z);
    }

    /// <summary>
    /// Obstacle circles are shrunk by ClearMargin before testing, so a radius of 1 blocks only
    /// within 0.98.
    /// </summary>
    private static bool Taken(Vector3 p, List<(Vector2 Centre, float Radius)> obstacles)
    {
        foreach (var (centre, blocked) in obstacles)
        {
            float radius = blocked - ClearMargin;
            if (Vector2.DistanceSquared(centre, new Vector2(p.X, p.Y)) < radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Only the first obstacle containing the goal is handled. The goal is moved to that obstacle's
    /// unshrunk rim along the line from the centre, using the creature's side if the goal is at the
    /// centre. The result is null if that spot has no ground or lies in another obstacle.
    /// </summary>
    private static Vector3? ClearOf(Creature c, Vector3 goal, List<(Vector2 Centre, float Radius)> obstacles)
    {
        Vector2 at = new(goal.X, goal.Y);
        foreach (var (centre, blocked) in obstacles)
        {
            float radius = blocked - ClearMargin;
            Vector2 delta = at - centre;
            if (delta.LengthSquared() >= radius * radius) continue;
            if (delta.LengthSquared() < 1e-8f) delta = new Vector2(c.Position.X, c.Position.Y) - centre;
            if (delta.LengthSquared() < 1e-8f) return null;
            Vector2 clear = centre + Vector2.Normalize(delta) * (radius + ClearMargin);
            if (c.Area!.Walkmesh.GroundHeight(clear.X, clear.Y, goal.Z, 1f, false, false, false) is not { } ground) return null;
            Vector3 candidate = new(clear.X, clear.Y, ground);
            return Taken(candidate, obstacles) ? null : candidate;
        }
        return null;
    }

    // The approach of the closest side on which the target is reachable and the creature can stop
    private Vector2? FreeSide(Creature c, List<(Vector2 Centre, float Radius)> obstacles)
    {
        Vector2 approach = new(c.Position.X - _aim.X, c.Position.Y - _aim.Y);
        float from = approach.LengthSquared() > 1e-6f ? MathF.Atan2(approach.Y, approach.X) : c.Facing + MathF.PI;
        Vector2 backward = new(MathF.Cos(from), MathF.Sin(from));
        Vector2 left = new(backward.Y, -backward.X);
        Vector2 target = new(_aim.X, _aim.Y);
        Vector2 straight = target + backward * _stop;
        foreach (var (centre, blocked) in obstacles)
        {
            float blockedReach = blocked - ClearMargin + ClearMargin;
            if (Vector2.DistanceSquared(centre, straight) >= blockedReach * blockedReach) continue;
            float h = Vector2.Distance(centre, target);
            if (h < 0.0001f || _stop < 0.0001f) continue;
            float c0 = (_stop * _stop + h * h - blockedReach * blockedReach) / (2 * _stop * h);
            if (c0 is < -1 or > 1) continue;
            float a = MathF.Acos(c0);
            float toward = MathF.Atan2(centre.Y - target.Y, centre.X - target.X);
            Vector2 first = new(MathF.Cos(toward + a), MathF.Sin(toward + a));
            Vector2 second = new(MathF.Cos(toward - a), MathF.Sin(toward - a));
            if (Vector2.Dot(second, left) > Vector2.Dot(first, left)) (first, second) = (second, first);
            foreach (var option in (Vector2[])[first, second])
                if (Stoppable(c, option, obstacles)) return option;
        }
        for (int step = 1; step <= 12; step++)
            foreach (int sign in (int[])[-1, 1])
            {
                float evenStep = from + sign * step * MathF.PI / 12;
                Vector2 evenOption = new(MathF.Cos(evenStep), MathF.Sin(evenStep));
                if (Stoppable(c, evenOption, obstacles)) return evenOption;
            }
        return null;
    }

    /// <summary>
    /// A side is usable when its stop point is outside all obstacles, has ground, and has a clear
    /// straight trace to the aim.
    /// </summary>
    private bool Stoppable(Creature c, Vector2 dir, List<(Vector2 Centre, float Radius)> obstacles)
    {
        var mesh = c.Area!.Walkmesh;
        Vector3 landing = _aim + new Vector3(dir * _stop, 0);
        return !Taken(landing, obstacles)
            && mesh.GroundHeight(landing.X, landing.Y, _aim.Z, 1f, false, false, false) is { } ground
            && mesh.Trace(landing with { Z = ground }, _aim, 0.9f, false) >= 0.999f;
    }

    /// <summary>
    /// Cancelling only halts the creature's movement.
    /// </summary>
    public override void Cancel(World world, GameObject owner)
    {
        if (owner is Creature c) Movement.Stop(c);
    }

    /// <summary>
    /// Sets what happens when the creature arrives at a trigger.
    /// </summary>
    private enum TriggerUse
    {
        None,
        Transition,
        Click,
        Hold,
    }
}

/// <summary>
/// Teleports on its first step and finishes at once. When at the queue head, it first inserts a
/// 0.75 s wait right after itself.
/// </summary>
public sealed class JumpAction : GameAction
{
    public override int ActionType => 65535;

    public required Location Destination;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        world.Jump(owner, Destination);
        if (owner.Actions.Count > 0 && ReferenceEquals(owner.Actions[0], this))
            owner.Actions.Insert(1, new WaitAction { Remaining = 0.75f });
        return ActionStatus.Done;
    }
}

/// <summary>
/// Never finishes on its own. Home is the position at the first step. Each leg heads 2–8 units from
/// home on a random bearing, with Range 0.5 and an 8 s timeout. A pause of 1–4 s follows every leg,
/// whether it succeeded or not. Legs are kept here rather than in the queue.
/// </summary>
public sealed class RandomWalkAction : GameAction
{
    public override int ActionType => 43;

    private MoveAction? _leg;
    private float _pause;
    private Vector3? _home;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        Vector3 home = _home ??= owner.Position;
        if (_pause > 0)
        {
            _pause -= dt;
            return ActionStatus.InProgress;
        }

        if (_leg == null)
        {
            float bearing = Random.Shared.NextSingle() * MathF.PI * 2;
            float distance = 2 + Random.Shared.NextSingle() * 6;
            _leg = new MoveAction
            {
                Target = home + new Vector3(MathF.Cos(bearing) * distance, MathF.Sin(bearing) * distance, 0),
                Range = 0.5f, Timeout = 8, MaxSearch = 2500,
            };
        }

        if (_leg.Step(world, owner, dt) != ActionStatus.InProgress)
        {
            _leg = null;
            _pause = 1 + Random.Shared.NextSingle() * 3;
        }
        return ActionStatus.InProgress;
    }

    public override void Cancel(World world, GameObject owner) => _leg?.Cancel(world, owner);
}
