/*
 * Walks a creature toward an object or location that may lie in another area, advancing one phase
 * per Step call. Start either hands the whole job to a same-area MoveAction or plans a route of
 * doors and triggers. Leg and AtDoor walk to the current hop, and Take jumps the creature through
 * it. A Pause then leads back through AfterPause, which picks the next leg, a detour or the Final
 * walk. Progress between ticks lives in shared fields (_route, _hop, _legInPlan, _leg, _until),
 * and only one MoveAction sub-walk is live at a time, held in _leg unless SameArea has taken over.
 */
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.WorldObjects;

/// <summary>Moves a creature to an object or destination anywhere on the current server: same-area
/// targets are walked to directly; otherwise routes planned through doors and triggers are followed
/// one hop at a time.</summary>
public sealed class InterAreaMoveAction : GameAction
{
    /// <summary>
    /// Location reads TargetLocation, while Object and Pursuit read TargetObject. Pursuit also
    /// waits longer at doors, ends with a plain walk to the position once FirstPlan is false, and
    /// stops at range 0 from a recorded use point.
    /// </summary>
    public enum Goal { Object, Location, Pursuit }
    private enum Phase { Start, Leg, AtDoor, Pause, Detour, Final, NoRoute, Done }
    public Goal Kind = Goal.Object;
    /// <summary>
    /// Looked up through world.Get on every step, so once the object is missing or destroyed the
    /// action stops the creature and fails.
    /// </summary>
    public uint TargetObject = 0x7F000000u;
    public Location TargetLocation = Location.Invalid;
    public bool Run;
    /// <summary>
    /// Used as the stop distance for the same-area walk and for the final approach, either through
    /// Short or as a MoveAction range.
    /// </summary>
    public float Range = 1f;
    /// <summary>
    /// Only consulted when JumpOnTimeout is set, and compared against _elapsed, which grows only on
    /// steps where the target area resolves.
    /// </summary>
    public float Timeout = float.MaxValue;
    public bool JumpOnTimeout;
    /// <summary>
    /// While true, the leg with _legInPlan equal to 1 is walked rather than run, and the final walk
    /// choices in StepFinal and AfterPause change. It is cleared after a detour ends with the
    /// target still in another area.
    /// </summary>
    public bool FirstPlan { init => _firstPlan = value; }
    /// <summary>
    /// Once set, every later Step and Cancel is forwarded to this walk and the phase machine is no
    /// longer used.
    /// </summary>
    public MoveAction? SameArea;
    /// <summary>
    /// Set by the first successful jump through a transition and never cleared.
    /// </summary>
    public bool Transitioned { get; private set; }
    /// <summary>
    /// _lastWorldTime is refreshed at the top of Step, so this reflects the last step taken. For
    /// example, an arrival at 10.0 reads 65535 at 10.2 but 0 at 10.3; a pursuit waiting on an open
    /// door reads 3, and the second second of a no-route wait reads 36.
    /// </summary>
    public override int ActionType
        => _inClick ? 65535
            : Kind == Goal.Pursuit && !double.IsNaN(_doorWaitUntil) && _lastWorldTime < _doorWaitUntil ? 3
            : _phase == Phase.NoRoute && _noRouteWaiting ? 36
            : (Transitioned && _phase == Phase.Pause && _lastWorldTime - _arrivedAt < 0.25) ? 65535 : 0;

    // How long to stand after arriving through a transition before carrying on.
    public const float ArrivalPause = 1.3f;
    /// <summary>
    /// Pause after a detour ends with an object target still in another area, before planning
    /// again.
    /// </summary>
    public const float DetourPause = 1f;
    // How long a creature may stand still near a door's use point before the leg counts as arrived.
    public const float ArrivalInvalid = 0.25f;
    // How often a click transition is fired again while the creature waits on it.
    public const float ClickRetry = 0.67f;
    /// <summary>
    /// Delay after a door is seen open before it is taken, applied only from the second leg of a
    /// plan onward. The deadline is held in _doorWaitUntil and reset to NaN after each jump.
    /// </summary>
    public const float PursuitDoorWait = 0.9f;
    public const float DoorWait = 0.4f;
    public const float DoorArrivalOut = 1f;
    /// <summary>
    /// Time the creature has moved less than 0.01 units between steps while walking to a door,
    /// compared with _stallAt, the previous step's position.
    /// </summary>
    private float _stall;
    private Vector3 _stallAt;
    private Phase _phase = Phase.Start;
    private bool _firstPlan = true;
    /// <summary>
    /// Game time of the last jump, read by ActionType for the 0.25 s window after arrival.
    /// </summary>
    private double _arrivedAt = double.NegativeInfinity;
    private float _elapsed;
    private double _lastWorldTime;
    /// <summary>
    /// A failed plan waits in two 1 s halves: first with this false, then true, then it replans.
    /// </summary>
    private bool _noRouteWaiting;
    private double _doorWaitUntil = double.NaN;
    /// <summary>
    /// Doors and triggers from AreaRoutes.Plan. _hop indexes the next one and is advanced only by a
    /// completed jump in Take.
    /// </summary>
    private List<GameObject>? _route;
    private int _hop;
    // Legs the current route has had.
    private int _legInPlan;
    /// <summary>
    /// The current sub-walk, shared by the Leg, Detour and Final phases. It is set to null on phase
    /// changes so the next phase builds its own.
    /// </summary>
    private MoveAction? _leg;
    /// <summary>
    /// Deadline for Pause and NoRoute. _afterPause is the phase a Pause resumes into.
    /// </summary>
    private double _until;
    private Phase _afterPause;
    private bool _lastByTrigger;
    /// <summary>
    /// Use point of the door last passed through, taken before the jump, or null when the hop was a
    /// trigger. StepFinal may walk toward these coordinates before the target.
    /// </summary>
    private Vector3? _sourceUse;
    /// <summary>
    /// False while StepFinal still owes a first walk toward _sourceUse before the walk to the
    /// target.
    /// </summary>
    private bool _final2;
    /// <summary>
    /// Set once the first walk up to a trigger, stopping short of it, has ended.
    /// </summary>
    private bool _triggerApproached;
    // Whether the pause before the final walk into a trigger has been had.
    private bool _triggerPaused;
    /// <summary>
    /// Throttles: a click transition fires at most once per ClickRetry, and a blocked door is
    /// reported at most every 0.05 s.
    /// </summary>
    private double _nextClick;
    private double _nextBlock;
    // While the transition's click handler runs.
    private bool _inClick;

    /// <summary>
    /// For a Location goal, the area comes from TargetLocation.Area and the object is null. For the
    /// other kinds, a missing or destroyed object yields a null area.
    /// </summary>
    private (Area? Area, Vector3 Position, GameObject? Object) Target(World world)
    {
        if (Kind == Goal.Location) return (world.Get(TargetLocation.Area) as Area, TargetLocation.Position, null);
        var target = world.Get(TargetObject);
        if (target == null || target.IsDestroyed) return (null, default, null);
        var (area, position) = world.Whereabouts(target);
        return (area, position, target);
    }

    /// <summary>
    /// The checks run in order: the owner is a creature, the same-area delegate, area loading,
    /// whether the target still resolves, then the timeout, all before the phase switch.
    /// </summary>
    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        _lastWorldTime = world.GameTime;
        if (owner is not Creature c) return ActionStatus.Failed;
        if (SameArea != null) return SameArea.Step(world, owner, dt);
        // A creature without an area waits only while its player's area is loading; otherwise the
        // action fails.
        if (c.Area == null)
            return c.Player?.IsAreaLoading == true ? ActionStatus.InProgress : ActionStatus.Failed;

        var (area, position, obj) = Target(world);
        if (area == null)
        {
            // A Location goal whose area no longer resolves counts as done, whereas a lost object
            // fails.
            if (Kind == Goal.Location) return ActionStatus.Done;
            Movement.Stop(c);
            return ActionStatus.Failed;
        }

        _elapsed += dt;
        // Teleports the creature to the target when the time runs out. A 0.75 s wait is queued
        // directly after this action, but only if it heads the queue.
        if (JumpOnTimeout && _elapsed > Timeout)
        {
            Movement.Stop(c);
            world.Jump(c, new Location(area.Id, position, c.FacingDegrees));
            if (c.Actions.Count > 0 && ReferenceEquals(c.Actions[0], this))
                c.Actions.Insert(1, new WaitAction { Remaining = 0.75f });
            return ActionStatus.Done;
        }

        switch (_phase)
        {
            case Phase.Start:
            {
                // This delegation happens only before any transition. Object walks may pass closed
                // doors; Pursuit walks may not.
                if (ReferenceEquals(area, c.Area) && !Transitioned)
                {
                    SameArea = Kind == Goal.Location
                        ? new MoveAction { Target = position, Run = Run, PassClosedDoors = true }
                        : new MoveAction { TargetObject = TargetObject, Run = Run, Range = Range, PassClosedDoors = Kind == Goal.Object };
                    return SameArea.Step(world, owner, dt);
                }
                return Replan(world, c, area, position);
            }
            case Phase.NoRoute:
                // NoRoute never gives up, and retries planning every two seconds.
                if (world.GameTime < _until) return ActionStatus.InProgress;
                if (!_noRouteWaiting) { _noRouteWaiting = true; _until = world.GameTime + 1; return ActionStatus.InProgress; }
                _noRouteWaiting = false;
                return Replan(world, c, area, position);
            case Phase.Pause:
                if (world.GameTime < _until) return ActionStatus.InProgress;
                _phase = _afterPause;
                return AfterPause(world, c, area, position, dt);
            case Phase.Leg:
            case Phase.AtDoor:
                return StepLeg(world, c, area, position, dt);
            case Phase.Detour:
                var d = _leg!.Step(world, c, dt);
                if (d == ActionStatus.InProgress) return d;
                _leg = null;
                // A location walk is complete once the detour ends; an object goal in
                // another area is planned again after a short pause.
                if (Kind == Goal.Location) return Finish(c);
                if (!ReferenceEquals(area, c.Area)) { _firstPlan = false; Pause(world, DetourPause, Phase.Start); return ActionStatus.InProgress; }
                return Finish(c);
            case Phase.Final:
                return StepFinal(world, c, area, position, obj, dt);
        }
        return ActionStatus.Done;
    }

    private ActionStatus Finish(Creature c)
    {
        Movement.Stop(c);
        _phase = Phase.Done;
        return ActionStatus.Done;
    }

    /// <summary>
    /// Switches to Pause. When the time is up, Step moves to 'then' and runs AfterPause in the same
    /// step.
    /// </summary>
    private void Pause(World world, float seconds, Phase then) { _phase = Phase.Pause; _until = world.GameTime + seconds; _afterPause = then; }

    /// <summary>
    /// If the creature is already in the target's area, this goes straight to Final without
    /// planning. Otherwise it resets _hop and _legInPlan to 0, so the next door leg runs without
    /// braking and skips the door wait.
    /// </summary>
    private ActionStatus Replan(World world, Creature c, Area? area, Vector3 position)
    {
        if (ReferenceEquals(area, c.Area))
        {
            _phase = Phase.Final;
            return ActionStatus.InProgress;
        }
        _route = AreaRoutes.Plan(world, c.Area!, c.Position, area!);
        _hop = 0;
        _legInPlan = 0;
        if (_route == null || _route.Count == 0)
        {
            // An empty or null route finishes a Location goal; other goals stop and enter the
            // NoRoute wait.
            if (Kind == Goal.Location) return Finish(c);
            Movement.Stop(c);
            _phase = Phase.NoRoute;
            _noRouteWaiting = false;
            _until = world.GameTime + 1;
            return ActionStatus.InProgress;
        }
        _phase = Phase.Leg;
        _leg = null;
        _triggerApproached = _triggerPaused = false;
        return ActionStatus.InProgress;
    }

    /// <summary>
    /// Example: with Run and FirstPlan both true, the legs are run except the one with _legInPlan
    /// equal to 1, which is walked.
    /// </summary>
    private bool LegRun => Run && !(_firstPlan && _legInPlan == 1);

    private ActionStatus StepLeg(World world, Creature c, Area? area, Vector3 position, float dt)
    {
        // If the hop was destroyed or is not in the creature's current area, the route is planned
        // again from where the creature stands.
        var hop = _route![_hop];
        if (hop.IsDestroyed || !ReferenceEquals(hop.Area, c.Area)) return Replan(world, c, area, position);
        if (hop is Door portal)
        {
            if (_phase == Phase.Leg)
            {
                // The leg is built once and reused across steps. It heads to DoorStand, and
                // NoBraking is set only on the first leg of a plan.
                _leg ??= new MoveAction { Target = DoorStand(world, c, portal), Run = LegRun, PassClosedDoors = true, Timeout = float.MaxValue, NoBraking = _legInPlan == 0 };
                var r = _leg.Step(world, c, dt);
                if (r == ActionStatus.InProgress && DoorService.UsePoint(world, c, portal, true) is { } sp)
                {
                    // Close enough to the use point, or standing still just short of it.
                    var gap = Vector2.Distance(Flat(sp.Item1), Flat(c.Position));
                    // A move of under 0.01 units since the last step counts as standing still, and
                    // any larger move resets the timer.
                    _stall = Vector3.DistanceSquared(_stallAt, c.Position) < 0.0001f ? _stall + dt : 0f;
                    _stallAt = c.Position;
                    // Example: with a use range of 1, a gap of 1.04 counts as arrived at once, and
                    // a gap of 1.8 counts after 0.25 s of standing still.
                    if (gap <= sp.Item2 + 0.05f || gap <= sp.Item2 + 1f && _stall >= ArrivalInvalid)
                    { _leg.Cancel(world, c); r = ActionStatus.Done; }
                }
                if (r == ActionStatus.InProgress) return r;

                _leg = null;
                // A failed leg keeps the Leg phase with _leg null, so the next step builds a fresh
                // walk to the door.
                if (r == ActionStatus.Failed) return ActionStatus.InProgress;
                _phase = Phase.AtDoor;
            }
            if (!portal.IsOpen)
            {
                // If reporting the block queued new actions and this action heads the queue, they
                // are moved in front of it. The phase returns to Leg so the door is approached
                // again afterwards.
                if (world.GameTime >= _nextBlock)
                {
                    _nextBlock = world.GameTime + 0.05;
                    c.LastBlockedAt = world.GameTime;
                    var before = c.Actions.Count;
                    DoorService.ReportBlocked(world, c, portal);
                    if (c.Actions.Count > before && c.Actions.Count > 0 && ReferenceEquals(c.Actions[0], this))
                    {
                        var after = c.Actions.GetRange(before, c.Actions.Count - before);
                        c.Actions.RemoveRange(before, after.Count);
                        c.Actions.InsertRange(0, after);
                        _phase = Phase.Leg;
                    }
                }
                // Drifted away from the door while waiting: walk back to it.
                if (DoorService.UsePoint(world, c, portal, true) is { } o
                    && Vector2.Distance(Flat(o.Item1), Flat(c.Position)) > o.Item2 + 1.5f)
                    _phase = Phase.Leg;
                return ActionStatus.InProgress;
            }
            // The first door of a plan is taken at once; later doors wait PursuitDoorWait or
            // DoorWait after being seen open.
            if (_legInPlan > 0)
            {
                if (double.IsNaN(_doorWaitUntil)) _doorWaitUntil = world.GameTime
                    + (Kind == Goal.Pursuit ? PursuitDoorWait : DoorWait);
                if (world.GameTime < _doorWaitUntil) return ActionStatus.InProgress;
            }
            return Take(world, c, portal);
        }

        // Any hop that is not a Door is treated as a Trigger from here on.
        var trigger = (Trigger)hop;
        if (trigger.Contains(c.Position)) return Take(world, c, trigger);
        if (_leg == null)
        {
            var near = NearestOnPolygon(trigger, c.Position);
            // Arriving means the creature entered this area by a door. It then first walks to 0.9
            // short of the trigger's edge, pauses 0.5 s, and only then walks in.
            var arriving = _legInPlan > 0 && !_lastByTrigger;
            if (arriving && !_triggerApproached)
            {
                // First walk up to the trigger, stopping a little short of its edge.
                var back = Flat(c.Position) - Flat(near);
                // Example: with the creature 3 units east of the nearest edge point, the target is
                // 0.9 east of that point.
                var shortOf = back.LengthSquared() > 1e-6f ? Vector2.Normalize(back) * 0.9f : Vector2.Zero;
                _leg = new MoveAction { Target = near + new Vector3(shortOf, 0), Run = LegRun, Timeout = float.MaxValue };
            }
            else
            {
                if (arriving && !_triggerPaused)
                {
                    _triggerPaused = true;
                    Pause(world, 0.5f, Phase.Leg);
                    return ActionStatus.InProgress;
                }
                var centroid = Centroid(trigger);
                // Aimed slightly past the crossing point, toward the trigger's middle.
                var through = arriving ? near : Crossing(trigger, c.Position, centroid) ?? near;
                var across = Flat(centroid) - Flat(through);
                var aim = across.LengthSquared() > 0.04f ? through + new Vector3(Vector2.Normalize(across) * 0.15f, 0) : centroid;
                _leg = new MoveAction { Target = aim, Run = LegRun, Timeout = float.MaxValue };
            }
        }
        var result = _leg.Step(world, c, dt);
        // Entering the trigger at any point during the walk takes it immediately.
        if (trigger.Contains(c.Position)) { _leg = null; return Take(world, c, trigger); }
        else if (result != ActionStatus.InProgress)
        {
            _leg = null;
            // A Location goal that already transitioned ends after this approach, without entering
            // the trigger.
            if (_legInPlan > 0 && !_lastByTrigger && !_triggerApproached) _triggerApproached = true;
            if (Kind == Goal.Location && Transitioned && _triggerApproached) return Finish(c);
        }

        return ActionStatus.InProgress;
    }

    /// <summary>Uses the transition the creature stands at: firing its click handler for a click
    /// transition, following the transition to its target otherwise.</summary>
    private ActionStatus Take(World world, Creature c, GameObject via)
    {
        // A Location goal makes at most one transition; reaching another hop after that ends the
        // action.
        if (Kind == Goal.Location && Transitioned) return Finish(c);
        // With an OnClick script the creature is stopped and only the script runs, with no jump
        // made here. It is fired again every ClickRetry while the creature stays on this hop.
        if (via.Script("OnClick").Length > 0)
        {
            Movement.Stop(c);
            if (world.GameTime >= _nextClick)
            {
                _nextClick = world.GameTime + ClickRetry;
                _inClick = true;
                try
                {
                    world.RunEvent(via, "OnClick", new EventContext().Set("Clicking", c.Id));
                }
                finally { _inClick = false; }
            }
            return ActionStatus.InProgress;   // a held click keeps firing, one each retry period
        }
        var rawTarget = TransitionService.ResolveTarget(world, via);
        // An unresolvable target replans with the creature's own area as the target area, which
        // always lands in the Final phase.
        if (rawTarget == null || rawTarget.Area == null) return Replan(world, c, c.Area, c.Position);
        {
            var sourceArea = c.Area!;
            // The use point is read before the jump, while the creature still stands by the door.
            _sourceUse = via is Door portal0 && DoorService.UsePoint(world, c, portal0, true) is { } use ? use.Item1 : null;
            var dest = TransitionService.NpcDestination(world, rawTarget);
            Movement.Stop(c);
            _leg = null;
            world.Jump(c, dest);
            // A jump that left the creature in the same area, with nothing loading, is retried on
            // a later step with the same hop and phase.
            if (ReferenceEquals(c.Area, sourceArea) && c.Player?.IsAreaLoading != true)
                return ActionStatus.InProgress;

            // A closed arrival door is opened on arrival.
            if (rawTarget is Door arrived && !arrived.IsOpen)
                DoorService.Open(world, arrived, arrived);
            TransitionService.BringAssociates(world, c, sourceArea);
            Transitioned = true;
            _doorWaitUntil = double.NaN;
            _lastByTrigger = via is Trigger;
            // The bookkeeping runs only after a real area change, so _hop and _legInPlan count
            // completed hops.
            _hop++;
            _legInPlan++;
            _arrivedAt = world.GameTime;
            _triggerApproached = _triggerPaused = false;
            Pause(world, ArrivalPause, Phase.Start);   // stand a moment before carrying on
            return ActionStatus.InProgress;
        }
    }

    /// <summary>Decides how to carry on once a pause has run out.</summary>
    private ActionStatus AfterPause(World world, Creature c, Area? area, Vector3 position, float dt)
    {
        // Resumes the trigger walk after its 0.5 s pause.
        if (_phase == Phase.Leg) return StepLeg(world, c, area, position, dt);
        if (_phase != Phase.Start) return ActionStatus.InProgress;
        // Replans when nothing has been crossed yet, when no route is kept, or when the hop index
        // is 0 after a door.
        if (!(Transitioned && _route != null) || _hop == 0 && !_lastByTrigger)
            return Replan(world, c, area, position);
        // After a trigger the route is dropped. A Location goal detours to the ground at the
        // target position, and an object in this area gets the final walk directly. Otherwise the
        // creature detours to 1 unit short of the spot, then pauses and replans.
        if (_lastByTrigger)
        {
            _route = null;
            if (Kind == Goal.Location)
            {
                _leg = new MoveAction { Target = OnGround(c.Area!, position, c.Position), Timeout = float.MaxValue };
                _phase = Phase.Detour;
                return ActionStatus.InProgress;
            }
            if (ReferenceEquals(area, c.Area))
            {
                _phase = Phase.Final;
                _final2 = true;
                return ActionStatus.InProgress;
            }
            _leg = new MoveAction { Target = Short(c, OnGround(c.Area!, position, c.Position), 1f), Timeout = float.MaxValue };
            _phase = Phase.Detour;
            return ActionStatus.InProgress;
        }
        if (ReferenceEquals(area, c.Area))
        {
            _phase = Phase.Final;
            // The extra walk toward the recorded use point happens only on a single-hop first plan
            // through a door.
            _final2 = !(_route.Count == 1 && _firstPlan) || _sourceUse == null;
            return ActionStatus.InProgress;
        }
        // A route used up while the target is still elsewhere is planned again.
        if (_hop >= _route.Count) return Replan(world, c, area, position);
        _phase = Phase.Leg;
        _leg = null;
        return StepLeg(world, c, area, position, dt);
    }

    /// <summary>The last walk inside the target's area, first back to the transition's use point where
    /// one was recorded, then to the target itself.</summary>
    private ActionStatus StepFinal(World world, Creature c, Area? area, Vector3 position, GameObject? obj, float dt)
    {
        // Walks out of the target's area send the action back to planning.
        if (!ReferenceEquals(area, c.Area)) return Replan(world, c, area, position);
        if (_leg == null)
            _leg = !_final2 && _sourceUse is { } u
                ? new MoveAction { Target = Short(c, OnGround(c.Area!, u, c.Position), Kind == Goal.Pursuit ? 0 : Range), Timeout = float.MaxValue }
                : Kind == Goal.Location || obj == null
                    ? new MoveAction { Target = position, Timeout = float.MaxValue }
                    : Kind == Goal.Pursuit && !_firstPlan
                        ? new MoveAction { Target = position, Timeout = float.MaxValue }
                        : obj is not Creature
                            ? ((_route is [_] && _firstPlan && !_lastByTrigger)
                                || !Transitioned ? new MoveAction { Target = Short(c, position, Range), Timeout = float.MaxValue }
                                : new MoveAction { Target = position, Timeout = float.MaxValue })
                            : new MoveAction { TargetObject = obj.Id, Range = Range, Timeout = float.MaxValue };
        var r = _leg.Step(world, c, dt);
        if (r == ActionStatus.InProgress) return r;

        _leg = null;
        // The walk toward the use point ended, so the next step builds the walk to the target.
        if (!_final2)
        {
            _final2 = true;
            return ActionStatus.InProgress;
        }
        Movement.Stop(c);
        _phase = Phase.Done;
        // Failure of the last walk is reported only for object goals; Location goals always end
        // Done.
        return r == ActionStatus.Failed && Kind != Goal.Location ? ActionStatus.Failed : ActionStatus.Done;
    }

    /// <summary>A spot at the door's use range on the approaching creature's side, if it stands on the
    /// walkmesh with a clear line to the use point; otherwise a spot to the side of the door.</summary>
    public static Vector3 DoorStand(World world, Creature c, Door door)
    {
        // Without a use point, the door's own position with range 1 is used.
        var u = DoorService.UsePoint(world, c, door, true) ?? (door.Position, 1f);
        var walkmesh = c.Area!.Walkmesh;
        var bearing = Flat(c.Position) - Flat(u.Item1);
        if (bearing.LengthSquared() > 1e-6f)
        {
            // Accepted only if ground lies within 1 unit of the use point's height and the trace
            // back to the use point is at least 0.999 clear.
            var t1 = Flat(u.Item1) + Vector2.Normalize(bearing) * u.Item2;
            if (walkmesh.GroundHeight(t1.X, t1.Y, u.Item1.Z, 1f, false, false, false) is float h1
                && walkmesh.Trace(new Vector3(t1.X, t1.Y, h1), u.Item1, 0.9f, false) >= 0.999f)
                return new Vector3(t1.X, t1.Y, h1);
        }
        // Perpendicular to the door's facing, flipped toward the use point's side of the door, or
        // toward the creature when the use point sits on the door.
        var side = new Vector2(-MathF.Sin(door.Facing), MathF.Cos(door.Facing));
        var offset = Flat(u.Item1) - Flat(door.Position);
        if (offset.LengthSquared() < 1e-6f) offset = bearing;
        if (Vector2.Dot(offset, side) < 0) side = -side;
        var p = Flat(u.Item1) + side * u.Item2;
        // Looks for ground within 2 units of height, falling back to the use point's height.
        return new Vector3(p.X, p.Y, walkmesh.GroundHeight(p.X, p.Y, u.Item1.Z, 2f, false, false, false) ?? u.Item1.Z);
    }

    /// <summary>The point short of <paramref name="p"/> by <paramref name="range"/> on the way from the creature.</summary>
    private static Vector3 Short(Creature c, Vector3 p, float range)
    {
        // Example: creature at (0,0), p at (10,0), range 2 gives (8,0) at p's height. A creature
        // already within range gets its own position.
        var d = Flat(p) - Flat(c.Position);
        var dist = d.Length();
        if (dist <= range) return c.Position;
        var s = Flat(c.Position) + d / dist * (dist - range);
        return new Vector3(s.X, s.Y, p.Z);
    }

    private static Vector2 Flat(Vector3 v) => new(v.X, v.Y);
    private static Vector3 Centroid(Trigger t)
    {
        // The plain average of the vertices, or the trigger's position when it has none.
        if (t.Geometry.Count == 0) return t.Position;
        var sum = Vector3.Zero;
        foreach (var p in t.Geometry) sum += p;
        return sum / t.Geometry.Count;
    }

    /// <summary>Crossing of a trigger's own edge with a straight walk from 'from' toward 'to', or 'null'.</summary>
    private static Vector3? Crossing(Trigger t, Vector3 from, Vector3 to)
    {
        if (t.Geometry.Count < 3) return null;
        var p0 = Flat(from);
        var d = Flat(to) - p0;
        var best = float.MaxValue;
        // s is the fraction along the walk and u the fraction along the edge. The smallest s with
        // both in 0 to 1 is the first crossing, returned at from's height.
        for (int i = 0, j = t.Geometry.Count - 1; i < t.Geometry.Count; j = i++)
        {
            var a = Flat(t.Geometry[j]);
            var e = Flat(t.Geometry[i]) - a;
            var denom = d.X * e.Y - d.Y * e.X;
            if (MathF.Abs(denom) < 1e-8f) continue;
            var w = a - p0;
            var s = (w.X * e.Y - w.Y * e.X) / denom;
            var u = (w.X * d.Y - w.Y * d.X) / denom;
            if (s >= 0 && s <= 1 && u >= 0 && u <= 1 && s < best) best = s;
        }
        if (best == float.MaxValue) return null;
        var c = p0 + d * best;
        return new Vector3(c.X, c.Y, from.Z);
    }

    /// <summary>Nearest point on the trigger's edge polygon to the given position.</summary>
    private static Vector3 NearestOnPolygon(Trigger t, Vector3 p)
    {
        // With fewer than two vertices there are no edges, so the trigger's position is used.
        if (t.Geometry.Count < 2) return t.Position;
        var pt = Flat(p);
        var best = Flat(t.Geometry[0]);
        var dist = float.MaxValue;
        for (int i = 0, j = t.Geometry.Count - 1; i < t.Geometry.Count; j = i++)
        {
            var a = Flat(t.Geometry[j]);
            var b = Flat(t.Geometry[i]);
            var ab = b - a;
            var s = ab.LengthSquared() > 1e-8f ? System.Math.Clamp(Vector2.Dot(pt - a, ab) / ab.LengthSquared(), 0f, 1f) : 0f;
            var q = a + ab * s;
            var dd = Vector2.DistanceSquared(q, pt);
            if (dd < dist) { dist = dd; best = q; }
        }
        return new Vector3(best.X, best.Y, p.Z);
    }

    /// <summary>The walkmesh ground at the given position, or, where there is none, the furthest point
    /// reachable toward it from <paramref name="from"/>.</summary>
    private static Vector3 OnGround(Area area, Vector3 p, Vector3 from)
    {
        // Ground is searched within 50 units of from's height. Failing that, the code traces
        // toward a level copy of p, backs off 0.01 of the traced fraction, and looks for ground
        // within 2.
        if (area.Walkmesh.GroundHeight(p.X, p.Y, from.Z, 50f, false, false, false) is { } z) return p with { Z = z };
        var level = p with { Z = from.Z };
        var n = Vector3.Lerp(from, level, System.MathF.Max(0f, area.Walkmesh.Trace(from, level, 0.9f, false) - 0.01f));
        return n with { Z = area.Walkmesh.GroundHeight(n.X, n.Y, from.Z, 2f, false, false, false) ?? from.Z };
    }

    /// <summary>Stops the current walk and the creature.</summary>
    public override void Cancel(World world, GameObject owner)
    {
        // Only the walks and the creature are stopped. The phase and route fields are left as they
        // were.
        SameArea?.Cancel(world, owner);
        _leg?.Cancel(world, owner);
        if (owner is Creature c) Movement.Stop(c);
    }
}
