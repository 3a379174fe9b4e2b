using System.Numerics;
using WelleDex.Content;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Moves a creature through a linked doorway. A PC walking through an open transition door, or entering a
/// transition trigger, is carried to the destination the door or trigger names by tag; a door or trigger
/// with an `OnClick` script runs that script instead. After the jump the creature's associates are brought
/// along to where it landed.
/// </summary>
public sealed class TransitionService : IWorldSystem
{
    readonly World _world;
    /// <summary>
    /// A (creature, trigger) pair is kept while a creature stands in a transition trigger it
    /// arrived inside of. Its first entry event there is swallowed.
    /// </summary>
    readonly HashSet<(uint subject, uint trigger)> _arrivedInside = new();
    /// <summary>
    /// Master id mapped to the id of the area he left while still loading. A second departure
    /// overwrites the first.
    /// </summary>
    readonly Dictionary<uint, uint> _associatesWaiting = new();

    public int Order => 10;

    /// <summary>How close to a door's plane a step must end to count as entering the doorway.</summary>
    const float DoorwayReach = 0.25f;

    public TransitionService(World world)
    {
        _world = world;
        world.TriggerEntered += OnTriggerEntered;
        world.CreatureMoved += OnMoved;
        world.AreaTransition += OnArrived;
        // Transition also calls this after its own jump. The repeat finds no associates left in
        // the old area, so it moves nobody twice.
        world.CreatureLeftArea += (c, from) => { if (c.IsPC) BringAssociates(_world, c, from); };
        world.ObjectAdded += o =>
        {
            // A master who was still loading when he left an area is recorded as waiting; once he is added
            // to his new area, his associates are brought over from the old one.
            if (o is Creature c && c.Area is { } a && _associatesWaiting.Remove(c.Id, out var fromId) &&
                _world.Get(fromId) is Area from && !ReferenceEquals(from, a))
                BringAssociates(_world, c, from);
        };
    }

    /// <summary>
    /// Forget arrivals that landed inside a transition trigger once the creature has left it, or either
    /// of them is gone.
    /// </summary>
    public void Step(float dt)
    {
        if (_arrivedInside.Count == 0) return;
        // Once a pair is dropped, a later entry into that trigger carries the creature through
        // again.
        _arrivedInside.RemoveWhere(p =>
            _world.Get<Creature>(p.subject) is not { } c ||
            _world.Get<Trigger>(p.trigger) is not { } t || !ReferenceEquals(c.Area, t.Area) || !t.Contains(c.Position));
    }

    void OnTriggerEntered(Trigger t, Creature c)
    {
        if (t.TriggerType != 1 || !c.IsPC) return; // only transition triggers, and only for a PC
        // a move that passes closed doors means to carry on through
        if (c.Actions.Count > 0 && c.Actions[0] is MoveAction { PassClosedDoors: true }) return;
        // This keeps a PC who lands inside a transition trigger from being sent straight back
        // through it.
        if (_arrivedInside.Remove((c.Id, t.Id))) return;

        Transition(c, t);
    }

    void OnMoved(Creature c, Vector3 before)
    {
        // Only a PC moving on his own - with an action, a move goal or a move direction - walks through a door.
        if (!c.IsPC || c.Area is not { } area || (c.Actions.Count == 0 && c.MoveGoal == null && c.MoveDirection == Vector3.Zero)) return;

        foreach (var d in area.Doors)
            // Only an open door that is a transition or has a click script is walked through.
            if (d is { IsDestroyed: false, IsOpen: true } &&
                (d.IsTransition || d.Script("OnClick").Length > 0) && IntoDoorway(d, before, c.Position))
            {
                Transition(c, d);
                // Only the first door passed in one move is used.
                break;
            }
    }

    /// <summary>Whether stepping from `from` to `to` passes through `d`.</summary>
    bool IntoDoorway(Door d, Vector3 from, Vector3 to)
    {
        // A doorway is only within reach of the door's own height.
        if (MathF.Abs(to.Z - d.Position.Z) > 2f) return false;

        var cos = MathF.Cos(d.Facing);
        var sin = MathF.Sin(d.Facing);
        var (a1, e1) = Plane(from);
        var (a2, e2) = Plane(to);
        // In the local frame, the facing runs along the door and the edge axis is across it. A
        // step that starts exactly on the plane never counts as crossing.
        bool crossed = e1 != 0 && MathF.Sign(e1) != MathF.Sign(e2); // the step crossed the door's plane
        // An approach also counts. For example, edge 0.6 then 0.2 is within DoorwayReach and
        // closer, even without crossing.
        bool inDoorway = MathF.Abs(e2) <= DoorwayReach && MathF.Abs(e2) < MathF.Abs(e1);
        if (!crossed && !inDoorway) return false;

        // Where the step crosses the door's plane gives the lateral offset along the door.
        float lateral = crossed ? a1 + (a2 - a1) * (e1 / (e1 - e2)) : a2;
        // For example, along values 0.5 to 1.5 and edge values 0.6 to -0.4 cross at 0.6 of the
        // step, giving a lateral of 1.1. That is outside the default half-width of 1.
        return MathF.Abs(lateral) <= DoorHalfWidth(d);

        // A point in d's local frame: along its facing, and across it.
        (float along, float edge) Plane(Vector3 p)
        {
            var o = p - d.Position;
            return (o.X * cos + o.Y * sin, -o.X * sin + o.Y * cos);
        }
    }

    /// <summary>The half-width of `d`'s footprint, read from its model once per door.</summary>
    float DoorHalfWidth(Door d)
    {
        // Without a loader the default is returned and nothing is cached.
        if (_world.Loader == null) return DefaultDoorHalfWidth;
        var model = _world.Loader.DoorModel(d);
        if (_doorHalfWidths.TryGetValue(model, out var half)) return half;

        half = DefaultDoorHalfWidth;
        if (_world.Models.GetWalkmesh(model, 2052) is { } wm)
        {
            var globals = wm.RestGlobals();
            // "dp_closed" point parts have no mesh and so are skipped here. If several "closed"
            // parts match, the last one wins, using its largest |X| in rest pose.
            for (int i = 0; i < wm.Parts.Count; i++)
                if (wm.Parts[i].Mesh is { Vertices: { Length: > 0 } } && wm.Parts[i].Name.Contains("closed", StringComparison.OrdinalIgnoreCase))
                    half = wm.Parts[i].Mesh!.Vertices.Max(v => MathF.Abs(Vector3.Transform(v, globals[i]).X));
        }
        // The default is cached as well, so a model without a matching walkmesh is not looked up
        // again.
        return _doorHalfWidths[model] = half;
    }

    /// <summary>Doors without a walkmesh, or without a loader, use this half-width.</summary>
    const float DefaultDoorHalfWidth = 1f;

    /// <summary>Door half-widths already read, by model name.</summary>
    readonly Dictionary<string, float> _doorHalfWidths = new(StringComparer.OrdinalIgnoreCase);

    void OnArrived(GameObject o, Area area)
    {
        // Any creature is recorded, but only a PC's entry is ever acted on.
        if (o is not Creature c) return;

        foreach (var t in area.Objects.OfType<Trigger>())
            if (t.TriggerType == 1 && t.Contains(c.Position)) _arrivedInside.Add((c.Id, t.Id));
    }

    public void Transition(Creature c, GameObject transition)
    {
        // An object with a click script decides the transition itself: run it, with the creature as clicker.
        if (transition.Script("OnClick").Length > 0)
        {
            // This path does not jump or bring associates; the script decides what happens.
            _world.RunEvent(transition, "OnClick", new EventContext().Set("Clicking", c.Id));
            return;
        }

        // With no target, the creature keeps its actions and stays where it is.
        var target = ResolveTarget(_world, transition);
        if (target == null) return;

        var where = c.IsPC ? Destination(_world, target) : NpcDestination(_world, target);

        // A destination with no valid area goes nowhere.
        if (where.Area == GameObject.InvalidId) return;

        // The creature arrives with no queued actions and no move direction, so nothing from
        // before the jump keeps steering it.
        ActionQueues.Clear(_world, c);
        c.MoveDirection = Vector3.Zero;
        // This is read before the jump, because afterwards the creature's area is the new one, or
        // null while loading.
        var from = c.Area;
        _world.Jump(c, where);

        if (from != null) BringAssociates(_world, c, from);
    }

    /// <summary>
    /// Bring the master's associates still standing in `from` over to where he landed, clearing their
    /// actions. If the master is still loading, the move is deferred until he is added to his new area.
    /// </summary>
    public static void BringAssociates(World world, Creature master, Area from)
    {
        // Mid-load the master has no area yet; remember where he came from until he arrives.
        if (master.Area == null && master.Player is { IsAreaLoading: true })
        {
            // This is resumed by the ObjectAdded handler once the master is added to an area other
            // than the one he left.
            world.System<TransitionService>()._associatesWaiting[master.Id] = from.Id;
            return;
        }
        if (master.Area is not { } to || ReferenceEquals(to, from)) return;

        // A PC's associates land on his spot; anyone else's a step ahead of him along his facing.
        var arrival = master.IsPC ? master.Position : master.Position + new Vector3(MathF.Cos(master.Facing), MathF.Sin(master.Facing), 0f);

        foreach (var a in AssociateService.AllAssociates(world, master))
        {
            // Associates in another area, dead ones and destroyed ones stay where they are.
            if (a.Area != from || a.IsDead || a.IsDestroyed) continue;

            ActionQueues.Clear(world, a);
            Movement.Stop(a);
            // All associates land on the same point with the master's facing.
            world.Jump(a, new Location(to.Id, arrival, master.FacingDegrees));
        }
    }

    /// <summary>Where an NPC stands after going through: at the destination, or facing the door it arrives at.</summary>
    public static Location NpcDestination(World world, GameObject target) =>
        target is Door d ? DoorLanding(world, d, 1f, false) :
        target.Area == null ? Location.Invalid : target.Location;

    /// <summary>How far out from an arrival door the player lands.</summary>
    public const float PlayerDoorArrivalOut = 0.8f;

    static Location DoorLanding(World world, Door d, float outward, bool facingAway)
    {
        if (d.Area is not { } area) return Location.Invalid;

        // By default 0.9 in front of the door's anchor.
        var local = new Vector2(0, -0.9f);

        // A door whose walkmesh carries a "dp_closed" point in front of it lands there instead.
        if (world.Loader != null && world.Models.GetWalkmesh(world.Loader.DoorModel(d),
            2052) is { } wm)
        {
            var globals = wm.RestGlobals();
            // Points behind the door (Y >= 0) are ignored, and the last point in front wins.
            for (int i = 0; i < wm.Parts.Count; i++)
                if (wm.Parts[i].Mesh == null && wm.Parts[i].Name.Contains("dp_closed", StringComparison.OrdinalIgnoreCase) &&
                    globals[i].Translation.Y < 0)
                    local = new Vector2(globals[i].Translation.X, globals[i].Translation.Y);
        }
        // For example, the default (0, -0.9) with outward 0.8 becomes (0, -1.7). At facing 0 that
        // lands 1.7 in front along -Y; at facing π/2 it lands at +1.7 X.
        local.Y -= outward;

        var cos = MathF.Cos(d.Facing);
        var sin = MathF.Sin(d.Facing);
        var pos = d.Position + new Vector3(local.X * cos - local.Y * sin, local.X * sin + local.Y * cos, 0f);
        // Stand on the ground under the landing, searched from the door's own height.
        if (area.Walkmesh.GroundHeight(pos.X, pos.Y, d.Position.Z) is { } drop) pos.Z = drop;

        // Facing away from the door when leaving it, towards it otherwise.
        var away = facingAway ? pos - d.Position : d.Position - pos;
        // The result is kept in 0 to 360 degrees, so an atan2 of -90 becomes 270.
        var facing = MathF.Atan2(away.Y, away.X) * 180f / MathF.PI;
        return new Location(area.Id, pos, facing < 0 ? facing + 360 : facing);
    }

    /// <summary>
    /// What a transition object leads to: the object tagged with its link, resolved once and remembered.
    /// Link mode 1 prefers a door, mode 2 a waypoint; otherwise any door or waypoint, else anything with the tag.
    /// </summary>
    public static GameObject? ResolveTarget(World world, GameObject o)
    {
        if (!o.TransitionResolved)
        {
            (string linked, byte mode) = o is Door d ? (d.LinkedTo, d.LinkedToFlags) :
                o is Trigger t ? (t.LinkedTo, t.LinkedToFlags) : ("", (byte)0);
            // An empty link, or a target id already set, marks the object resolved without a
            // lookup. A tag with no hits stays unresolved and is looked up again on the next call.
            if (linked.Length > 0 && o.TransitionTargetId == GameObject.InvalidId)
            {
                var hits = world.ByTag(linked);
                var pref = mode == 1 ? hits.FirstOrDefault(x => x is Door)
                         : mode == 2 ? hits.FirstOrDefault(x => x is Waypoint) : null;
                pref ??= hits.FirstOrDefault(x => x is Door or Waypoint) ?? hits.FirstOrDefault();
                if (pref != null) { o.TransitionTargetId = pref.Id; o.TransitionResolved = true; }
            }
            else o.TransitionResolved = true;
        }
        return world.Get(o.TransitionTargetId);
    }

    /// <summary>Where the PC stands after going through: at the destination, or just outside the door, facing away.</summary>
    public static Location Destination(World world, GameObject target) =>
        target is Door d ? DoorLanding(world, d, PlayerDoorArrivalOut, true) :
        target.Area == null ? Location.Invalid : target.Location;

    /// <summary>
    /// Handle a player's click on an object. An open transition door carries him through; any other door
    /// is opened or closed; a placeable runs its click script and is used if useable; a transition trigger
    /// carries him through, and any other trigger runs its click script.
    /// </summary>
    public void Click(Creature c, GameObject? target)
    {
        switch ((object?)target)
        {
            // This case must come before the general Door case, or transition doors would only
            // open and close.
            case Door candidate when candidate.IsOpen && (candidate.IsTransition || candidate.Script("OnClick").Length > 0):
                  // An open transition or click-scripted door is walked through.
                  c.Actions.Add(new TransitionAction { Target = candidate.Id });
                  break;
            case Door d:
                  // Any other door is walked to and opened or closed.
                  c.Actions.Add(!d.IsOpen ? new OpenDoorAction { Target = d.Id } : new CloseDoorAction { Target = d.Id });
                  break;
            case Placeable p:
                  _world.RunEvent(p, "OnClick", new EventContext().Set("Clicking", c.Id));
                  // The click script runs even when the placeable is not useable, and it runs
                  // before the interaction is queued.
                  if (p.Useable) c.Actions.Add(new InteractAction { Target = p.Id, Range = 1.5f });
                  break;
            // This must come before the general Trigger case, or transition triggers would only
            // run their script.
            case Trigger f when f.TriggerType == 1:
                  // A transition trigger carries him through once he is within reach.
                  c.Actions.Add(new TransitionAction { Target = f.Id, Range = 1f });
                  break;
            case Trigger f:
                  _world.RunEvent(f, "OnClick", new EventContext().Set("Clicking", c.Id));
                  break;
        }
    }
}
