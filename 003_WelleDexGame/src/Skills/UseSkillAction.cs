using System;
using System.Numerics;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Spells;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Skills;

/// <summary>
/// Uses a skill on something - on yourself or on the ground if <see cref="Target"/> is invalid or
/// your own id and a <see cref="Spot"/> is set.
/// </summary>
/// <remarks>
/// <para>
/// Trap skills are <see cref="Skill"/> 2 (disarm, with <see cref="SubSkill"/> 100 flag, 101 recover,
/// 102 examine) and 15 (set); they run a timing bar before they resolve.
/// </para>
/// </remarks>
public sealed class UseSkillAction : ApproachAction
{
    public int Skill;
    public int SubSkill;
    /// <summary>
    /// The ground spot the skill is used on, when there is no target object.
    /// </summary>
    public Location? Spot;
    private MoveAction? _walk;
    private bool _atSpot;
    private bool _pvpChecked;
    private NwnxEvent? _trapEvent;
    private Vector3? _trapStart;
    private bool _trapSetOff;

    /// <summary>The delay added before a trap skill resolves.</summary>
    public const float LeadIn = 0.2f;
    /// <summary>
    /// How close a trap user walks to a placeable's origin.
    /// </summary>
    public const float PlaceableReach = 1.78f;
    /// <summary>
    /// How close a trap user walks to a door, and how far outside a trigger's edge the walk ends.
    /// </summary>
    public const float DoorReach = 1f, TriggerReach = 1f;

    /// <summary>
    /// The item used with the skill, or the invalid object id when there is none.
    /// </summary>
    public uint ItemId = 0x7F000000u;

    /// <summary>
    /// NaN means the timing bar has not started yet.
    /// </summary>
    private double _resolveAt = double.NaN;

    /// <inheritdoc />
    public override int ActionType => Skill switch
    {
        9 => 13,
        2 => SubSkill switch
        {
            100 => 10,
            101 => 9,
            102 => 11,
            _ => 8,
        },
        15 => 12,
        13 => 34,
        18 => 18,
        4 => 33,
        0 => 16,
        _ => 65535,
    };

    /// <summary>
    /// Checked once per action: a hostile skill used on a creature that PvP rules protect is refused.
    /// </summary>
    private bool RefusedForPvp(World world, GameObject owner)
    {
        // Later steps always pass, so the refusal can happen only on the first step.
        if (_pvpChecked) return false;
        _pvpChecked = true;
        if (owner is not Creature me || world.Get(Target) is not Creature them || them == me
            || !IsHostile(world, Skill)) return false;
        return world.RefusesPvp(me, them);
    }

    private static bool IsHostile(World world, int skill)
    {
        var skills = world.Resources.TwoDA("skills");
        // A skill outside the table's rows, or a row without the column, counts as not hostile.
        return skill >= 0 && skill < skills.RowCount && skills.GetInt(skill, "HostileSkill", 0) != 0;
    }

    /// <summary>
    /// Animal Empathy and Taunt work from 3 m; the other skills from 2 m.
    /// </summary>
    public static float RangeFor(int skill) => skill is 0 or 18 ? 3f : 2f;

    private bool TrapSkill => Skill is 2 or 15;

    /// <inheritdoc />
    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (RefusedForPvp(world, owner)) return ActionStatus.Failed;
        // Usability is checked only until the bar starts, so a trap attempt under way is not
        // re-checked.
        if (owner is Creature who && TrapSkill && double.IsNaN(_resolveAt)
            && !world.System<SkillSystem>().CanUse(who, Skill)) return ActionStatus.Failed;
        if (Spot is { } spot && (Target == 0x7F000000u || Target == owner.Id))
        {
            // The ground: walk up to it first.
            if (!_atSpot && owner is Creature me)
            {
                // A ground spot in a different area fails at once rather than walking.
                if (me.Area?.Id != spot.Area) return ActionStatus.Failed;
                // Read before the move is created, so this is true only on the first step.
                bool fresh = _walk is null;
                _walk ??= new MoveAction { Target = spot.Position, Range = Range, Run = true };
                var r = _walk.Step(world, owner, dt);
                // The ground move is announced only when the first step leaves the walk still
                // running. A walk that ends at once raises no move event.
                if (r == ActionStatus.InProgress && fresh && TrapSkill && TrapBefore(world, me, null, needsToMove: true)) { _walk.Cancel(world, owner); return ActionStatus.Failed; }
                if (r == ActionStatus.InProgress) return r;
                _atSpot = true;
            }
            return Arrive(world, owner, owner);
        }
        // Trap skills walk to the trap itself first: outside a trigger's edge, to a placeable's
        // origin, or up to a door.
        if (TrapSkill && owner is Creature trapper && world.Get(Target) is { } trap && !ReferenceEquals(trap, owner))
        {
            if (!_atSpot)
            {
                // A trap in a different area cannot be reached, so the action fails.
                if (ReferenceEquals(trap.Area, trapper.Area) is false) return ActionStatus.Failed;
                // Recorded on the first step and kept, so later steps measure from the original
                // position.
                var start = _trapStart ??= trapper.Position;
                _walk ??= trap is Trigger wt
                    ? new MoveAction { Target = OutsideEdge(wt, trapper.Position), Range = 0.1f, Run = true }
                    : trap is Placeable
                        ? new MoveAction { TargetObject = Target, TargetOrigin = true, Range = PlaceableReach, Run = true }
                        : new MoveAction { TargetObject = Target, Range = DoorReach, Run = true };
                var r = _walk.Step(world, owner, dt);
                // Once the creature has left its starting point, the move is announced once and
                // may be refused.
                if (Vector3.DistanceSquared(trapper.Position, start) > 0.0025f
                    && TrapBefore(world, trapper, trap, needsToMove: true)) { _walk.Cancel(world, owner); return ActionStatus.Failed; }
                if (r == ActionStatus.InProgress) return r;
                _atSpot = true;
            }
            return Arrive(world, owner, trap);
        }
        // Targets that are not traps use the base approach.
        return base.Step(world, owner, dt);
    }

    /// <summary>
    /// The point used when walking to a trigger: the nearest edge point moved
    /// <see cref="TriggerReach"/> outward from <paramref name="from"/>, or <paramref name="from"/>
    /// itself when it is inside the trigger or already within that distance of an edge.
    /// </summary>
    private static Vector3 OutsideEdge(Trigger t, Vector3 from)
    {
        // Fewer than three points enclose no area, so the walk goes to the creature's own
        // position.
        if (t.Geometry.Count < 3 || t.Contains(from)) return from;
        var p = new Vector2(from.X, from.Y);
        Vector2 best = p;
        float bestD = float.MaxValue;
        // j trails i, so each pass covers one edge, including the closing edge from the last point
        // back to the first.
        for (int i = 0, j = t.Geometry.Count - 1; i < t.Geometry.Count; j = i++)
        {
            var a = new Vector2(t.Geometry[j].X, t.Geometry[j].Y);
            var b = new Vector2(t.Geometry[i].X, t.Geometry[i].Y);
            var edge = b - a;
            float len2 = edge.LengthSquared();
            // A zero-length edge uses its start point, which avoids dividing by zero.
            float k = len2 < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(p - a, edge) / len2, 0f, 1f);
            var onEdge = a + edge * k;
            float d = Vector2.Distance(p, onEdge);
            if (d < bestD) { bestD = d; best = onEdge; }
        }
        // Because of this return, the point found below is always more than 1 m away, so the
        // normalized direction is never a zero vector.
        if (bestD <= TriggerReach) return from;
        var outward = Vector2.Normalize(p - best);
        // For example, from (5,0) with the nearest edge point at (0,0), the walk target is (1,0).
        var point = best + outward * TriggerReach;
        // Only X and Y are used for the search; the height stays that of the starting point.
        return new Vector3(point.X, point.Y, from.Z);
    }

    /// <inheritdoc />
    protected override ActionStatus Arrive(World world, GameObject owner, GameObject target)
    {
        if (owner is not Creature c || !CastSpellAction.CanAct(world, c)) return ActionStatus.Failed;
        var skills = world.System<SkillSystem>();
        var item = world.Get<Item>(ItemId);
        // An item the creature does not hold counts as no item.
        if (item is not null && !ReferenceEquals(world.Inventory.Owner(item), c)) item = null;

        // A trap skill first checks and announces the attempt, then runs its timing bar, and
        // resolves once the bar has run out.
        if (TrapSkill)
        {
            // On the ground the target is the creature itself, so there is no trap object.
            var trap = (Spot.HasValue && target == c ? null : target) as GameObject;
            if (double.IsNaN(_resolveAt))
            {
                bool allowed = Skill == 2
                    ? skills.CanDisableTrap(c, target, SubSkill)
                    : item is not null && skills.CanSetTrap(c, item, trap is Door or Placeable ? trap : null);
                if (!allowed) return ActionStatus.Failed;
                if (TrapBefore(world, c, trap ?? target, needsToMove: false)) return ActionStatus.Failed;
                Face(world, c, Spot?.Position ?? trap?.Position ?? target.Position);
                float duration = skills.TrapSkillDuration(Skill, SubSkill);
                // For example, a 3 s duration started at game time 100 resolves at 103.2.
                _resolveAt = world.GameTime + LeadIn + duration;
                // The bar takes milliseconds, so 2.5 s becomes 2500.
                NwnxTimingBar.Start(world, c, TimingBarId, (int)MathF.Round(duration * 1000));
                world.Output?.PlayAnimation(c, 12, 1, duration);
                return ActionStatus.InProgress;
            }
            // The 1e-4 tolerance stops a rounding error in game time from holding the result back
            // a whole extra step.
            if (world.GameTime < _resolveAt - 1e-4) return ActionStatus.InProgress;
            var ev = SkillEvent(world, c, trap ?? target, item);
            if (ev?.Before() is true) { ev.Add("ACTION_RESULT", false).After(); TrapAfter(false); NwnxTimingBar.Ended(world, c, cancelled: false); return ActionStatus.Failed; }
            bool ok = Skill == 2
                ? skills.DisableTrap(c, target, SubSkill)
                : item is not null && skills.SetTrap(c, item, trap, Spot ?? target.Location);
            ev?.Add("ACTION_RESULT", ok).After();
            TrapAfter(ok);
            NwnxTimingBar.Ended(world, c, cancelled: false);
            return ok ? ActionStatus.Done : ActionStatus.Failed;
        }
        var before = SkillEvent(world, c, target, item);
        if (before?.Before() is true)
        {
            before.Add("ACTION_RESULT", false).After();
            return ActionStatus.Failed;
        }
        Animate(world, c);
        // Healing goes through the healer's kit event when a kit is used.
        bool healDone = Skill is 4
            && target is Creature patient && HealerKit(world, c, patient, item,
                () => skills.Heal(c, patient, item));
        bool performed = Skill switch
        {
            9 => skills.OpenLock(c, target, item),
            13 => target is Creature v && skills.PickPocket(c, v),
            18 => target is Creature u && skills.Taunt(c, u),
            4 => healDone,
            0 => target is Creature a && skills.AnimalEmpathy(c, a),
            // A mode skill turns its mode on, or off when it is already on.
            5 or 8 => skills.SetActionMode(c, SkillIds.ModeStealth, on: !c.StealthMode),
            6 or 14 or 17 => skills.SetActionMode(c,
                    SkillIds.ModeDetect, on: !c.DetectMode),
            7 => target is Item it && skills.TryIdentify(c, it),
            _ => false,
        };
        before?.Add("ACTION_RESULT", performed).After();
        return performed ? ActionStatus.Done : ActionStatus.Failed;
    }

    /// <summary>
    /// The "use skill" event: the item used, the target (none when the skill is used on the
    /// ground), the skill and sub-skill, and the position aimed at.
    /// </summary>
    private NwnxEvent? SkillEvent(World world, Creature c, GameObject target, Item? item)
        => NwnxEvent.Begin(world, "NWNX_ON_USE_SKILL", c)?
            .Add("USED_ITEM_OBJECT_ID", item)
            .Add("TARGET_OBJECT_ID", target == c && Spot.HasValue ? null : target)
            .Add("SKILL_ID", Skill)
            .Add("SUB_SKILL_ID", SubSkill)
            .Position("TARGET_POSITION_", Spot?.Position ?? target.Position);

    private static void Face(World world, Creature c, System.Numerics.Vector3 at)
    {
        var d = at - c.Position;
        // Under 1 mm of horizontal offset gives no usable direction, so the facing stays as it is.
        if (d.X * d.X + d.Y * d.Y < 1e-6f) return;
        c.Facing = MathF.Atan2(d.Y, d.X);
        world.MarkChanged(c);
    }

    /// <inheritdoc />
    public override void Cancel(World world, GameObject owner)
    {
        // The bar was started only if a resolve time was set.
        if (owner is Creature c && !double.IsNaN(_resolveAt)) NwnxTimingBar.Ended(world, c, cancelled: true);
        // Any attempt event still held is closed with a failed result.
        TrapAfter(result: false);
        _walk?.Cancel(world, owner);
        base.Cancel(world, owner);
    }

    private void Animate(World world, Creature c)
    {
        int animation = Skill switch
        {
            4 or 9 => 12,
            13 => 106,
            18 => 108,
            _ => -1,
        };
        if (animation >= 0) world.Output?.PlayAnimation(c, animation, 1f, animation == 12 ? 1.5f : 0f);
    }

    private int TimingBarId => Skill == 15 ? 5 : SubSkill switch
    {
        100 => 1,
        101 => 2,
        102 => 4,
        _ => 3,
    };

    private string TrapEventName => Skill == 15 ? "NWNX_ON_TRAP_SET" : SubSkill switch
    {
        100 => "NWNX_ON_TRAP_FLAG",
        101 => "NWNX_ON_TRAP_RECOVER",
        102 => "NWNX_ON_TRAP_EXAMINE",
        _ => "NWNX_ON_TRAP_DISARM",
    };

    /// <summary>
    /// The trap event: the trap kit, target and position when setting a trap, the trap itself
    /// otherwise.
    /// </summary>
    private NwnxEvent? TrapEvent(World world, Creature c, GameObject? trap)
    {
        var ev = NwnxEvent.Begin(world, TrapEventName, c);
        if (ev is null) return null;
        if (Skill == 15)
            ev.AddObject("TRAP_OBJECT_ID", ItemId)
              .Add("TARGET_OBJECT_ID", trap == c ? null : trap)
              .Position("TARGET_POSITION_", Spot?.Position ?? trap?.Position ?? c.Position);
        else
            ev.Add("TRAP_OBJECT_ID", trap);
        return ev;
    }

    /// <summary>Once per attempt and once per announced move: the trap event's Before, which may refuse.</summary>
    private bool TrapBefore(World world, Creature c, GameObject? trap, bool needsToMove)
    {
        // Two separate once-only guards: a move is announced at most once per action, and an
        // attempt at most once while its event is held. The move flag is set before the event is
        // raised, so a move with no event is never retried.
        if (needsToMove ? _trapSetOff : _trapEvent is not null) return false;
        if (needsToMove) _trapSetOff = true;
        var ev = TrapEvent(world, c, trap);
        if (ev is null) return false;
        // The attempt event is kept open so TrapAfter can raise its After once the skill resolves
        // or the action is cancelled.
        if (!needsToMove) _trapEvent = ev;
        ev.Add("NEEDS_TO_MOVE", needsToMove);
        if (!ev.Before()) return false;
        // A refused Before gets its After here with a false result. Clearing the held event stops
        // TrapAfter from raising a second After.
        ev.Remove("NEEDS_TO_MOVE").Add("ACTION_RESULT", false).After();
        _trapEvent = null;
        return true;
    }

    /// <summary>
    /// Healing with a kit raises the healer's kit event; a handled Before decides the outcome from
    /// its result, otherwise the heal itself runs.
    /// </summary>
    private bool HealerKit(World world, Creature c, Creature patient, Item? kit, Func<bool> heal)
    {
        var ev = kit is null ? null : NwnxEvent.Begin(world, "NWNX_ON_HEALER_KIT", c);
        // With no kit, or no event raised, the heal runs directly.
        if (ev is null) return heal();
        ev.Add("TARGET_OBJECT_ID", patient).Add("ITEM_OBJECT_ID", kit).Add("ITEM_PROPERTY_INDEX", 0)
            .Add("MOVE_TO_TARGET", false);
        // A handled Before decides the outcome itself: a result of "3" means not done. The After
        // reports 2 when done and 3 when not.
        bool done = ev.Before() ? ev.Result != "3" : heal();
        ev.Add("ACTION_RESULT", done ? 2 : 3).After();
        return done;
    }

    private void TrapAfter(bool result)
    {
        _trapEvent?.Remove("NEEDS_TO_MOVE").Add("ACTION_RESULT", result).After();
        _trapEvent = null;
    }
}
