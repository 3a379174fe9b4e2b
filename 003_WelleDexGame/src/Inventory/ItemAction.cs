using System;
using System.Linq;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using System.Numerics;

namespace WelleDex.Game.Inventory;

/// <summary>
/// Base for item actions: walks the owner within reach of a target, and logs failures.
/// </summary>
public abstract class ItemAction : GameAction
{
    /// <summary>How close is close enough to touch.</summary>
    public const float ReachRange = 2f;

    /// <summary>
    /// The walk in progress. It is null when not walking, so the next Approach starts a new one.
    /// </summary>
    private MoveAction? _approach;

    /// <summary>One step of approaching <paramref name="target"/>. Done once close
    /// enough, InProgress while still walking, Failed when the target is elsewhere.</summary>
    protected ActionStatus Approach(World world, GameObject owner,
        GameObject target, float dt, float range = ReachRange, bool run = false)
    {
        // Only creatures walk; any other owner counts as already in reach.
        if (owner is not Creature c) return ActionStatus.Done;
        // Two objects that are both in no area count as apart, not together.
        if (target.Area != owner.Area || target.Area == null) return ActionStatus.Failed;

        // Distance is measured on the ground only; height is left out.
        if (Vector2.Distance(
                new Vector2(c.Position.X, c.Position.Y),
                new Vector2(target.Position.X, target.Position.Y)) <= range)
        {
            // Stop the walk as soon as the owner is in reach, even if the walk hasn't finished on
            // its own.
            _approach?.Cancel(world, owner);
            _approach = null;
            return ActionStatus.Done;
        }

        // Stop a little short of the range.
        _approach ??= new MoveAction
        {
            TargetObject = target.Id,
            Range = range * 0.75f,
            Run = run,
            // Something between it and the object that never clears shouldn't hold
            // the player there.
            Timeout = 20f,
        };
        // With the default reach of 2, the walk aims for 1.5, so stopping lands inside reach
        // rather than on its edge.
        var result = _approach.Step(world, owner, dt);
        // Clearing a finished walk lets a later Approach start a fresh one. Failed and InProgress
        // pass straight back.
        if (result == ActionStatus.Done) _approach = null;
        return result;
    }

    /// <summary>
    /// Cancelling only stops a walk that is under way.
    /// </summary>
    public override void Cancel(World world, GameObject owner)
        => _approach?.Cancel(world, owner);

    /// <summary>Logs the failure to the script log and fails.</summary>
    protected static ActionStatus Fail(World world, string name)
    {
        // Without a script host nothing is logged, but the action still fails.
        world.Scripts?.Log.Invoke($"[script] {name} failed.");
        return ActionStatus.Failed;
    }
}

public sealed class EquipItemAction : EquipmentAction
{
    public uint ItemId;
    public int Slot;

    /// <summary>Equip into a hand chosen here rather than <see cref="Slot"/>: the right
    /// hand if the item fits there and it is empty, else the left. The item must be the
    /// creature's own and fit the left hand.</summary>
    public bool OffhandCommand;

    protected override ActionStatus Execute(World world, Creature c)
    {
        var item = world.Get<Item>(ItemId);
        if (item == null) return Fail(world, "ActionEquipItem");

        int slot = Slot;
        if (OffhandCommand)
        {
            // The offhand form only takes items the creature already owns.
            if (world.Inventory.Owner(item) != c) return ActionStatus.Failed;
            int ok = world.Inventory.Rules.EquipableSlots(item.BaseItem);
            // 32: may go in the left hand.
            if ((ok & 32) == 0) return ActionStatus.Failed;

            // 16: may go in the right hand. Slot 4 is the right hand, 5 the left.
            slot = ((ok & 16) != 0
                && !c.Equipment.ContainsKey(16))
                    ? 4
                    : 5;
        }

        var ev = NwnxEvent.Begin(world, "NWNX_ON_ITEM_EQUIP", c)?
            .Add("ITEM", item)
            .Add("SLOT", slot);
        // When Before returns true, the equip is skipped, yet the action still ends Done. After is
        // called whenever Begin gave an event.
        if (ev?.Before() == true)
        {
            ev.After();
            return ActionStatus.Done;
        }

        bool ok2 = world.Inventory.Equip(c, item, slot);
        // After runs whether or not the equip worked.
        ev?.After();
        return ok2 ? ActionStatus.Done : Fail(world, "ActionEquipItem");
    }
}

public sealed class UnequipItemAction : EquipmentAction
{
    public uint ItemId;

    /// <summary>Where in the inventory the item goes. If given and the item doesn't fit
    /// there, nothing is unequipped; null lets packing choose the spot.</summary>
    public (int X, int Y)? Cell;

    protected override ActionStatus Execute(World world, Creature c)
    {
        var item = world.Get<Item>(ItemId);
        // A missing item fails without a script log line, unlike in equipping.
        if (item == null) return ActionStatus.Failed;

        // The asked-for cell must hold the item.
        if (Cell is { } cell && !world.Inventory.FitsAt(c, item, cell.X, cell.Y))
            return ActionStatus.Failed;

        var ev = NwnxEvent.Begin(world, "NWNX_ON_ITEM_UNEQUIP", c)?
            .Add("ITEM", item);
        // As with equipping, a skipped unequip still ends Done.
        if (ev?.Before() == true) { ev.After(); return ActionStatus.Done; }

        // A null Cell is passed on, so packing chooses the spot.
        bool ok = world.Inventory.Unequip(c, item, Cell);
        ev?.After();
        return ok ? ActionStatus.Done : ActionStatus.Failed;
    }
}

public sealed class PickUpItemAction : ItemAction, IGroundReach
{
    public uint ItemId;

    /// <summary>Where the item goes in the picker's inventory, if it goes somewhere
    /// particular. Null is wherever packing puts it.</summary>
    public (int X, int Y)? Cell;

    public override int ActionType => 1;

    public const float Duration = 1.3f;

    /// <summary>How close the picker has to get to the item.</summary>
    public const float Reach = 1f;

    /// <summary>How long a player takes to pick an item up; others take
    /// <see cref="Duration"/>.</summary>
    public const float PlayerDuration = 1.5f;

    /// <summary>
    /// True when the item lies in the owner's area within Reach, measured on the ground.
    /// </summary>
    public bool ReachesWhereItStands(World world, GameObject owner)
    {
        var item = world.Get<Item>(ItemId);
        return item?.Area != null && item.Area == owner.Area
            && Vector2.Distance(
                new Vector2(item.Position.X, item.Position.Y),
                new Vector2(owner.Position.X, owner.Position.Y)) <= Reach;
    }

    /// <summary>The item as it ended up in the inventory, or the invalid object id
    /// (0x7F000000).</summary>
    public uint ResultItemId = 0x7F000000u;

    /// <summary>
    /// Below zero until the picker has arrived. After that, timing starts and Approach isn't called
    /// again.
    /// </summary>
    private float _elapsed = -1f;
    private readonly GroundReachNotice _notice = new();

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        var item = world.Get<Item>(ItemId);
        // Only an item lying on the ground can be picked up: it must have no possessor, be usable
        // there, and be in a creature picker's area. Otherwise the walk and the notice are
        // cancelled.
        if (item == null || item.Area == null
                         || item.Possessor != 0x7F000000u
                         || !item.UseableOnGround
                         || owner is Creature && owner.Area != item.Area)
        {
            Cancel(world, owner);
            return Fail(world, "ActionPickUpItem");
        }

        if (_elapsed < 0)
        {
            // Walk up to the item first, then face it.
            var ns = Approach(world, owner, item, dt, Reach, run: true);
            // Approach aims for 0.75 of Reach, so the picker walks to within 0.75 of the item.
            if (ns != ActionStatus.Done) return ns == ActionStatus.Failed ? Fail(world, "ActionPickUpItem") : ns;
            _elapsed = 0f;

            if (owner is Creature reaching)
            {
                var toward = item.Position - reaching.Position;
                // An item right underfoot gives no direction, so the facing is left as it was.
                if (toward.X * toward.X + toward.Y * toward.Y > 1e-6f)
                    reaching.Facing = MathF.Atan2(toward.Y, toward.X);
                world.MarkChanged(reaching);
            }
        }

        if (owner is Creature c)
        {
            float needed = c.IsPC ? PlayerDuration : Duration;
            // The notice gets the time left before this step. For example, a player 0.5 into 1.5
            // is told 1.0.
            _notice.Update(world, c, item.Id, needed - _elapsed);
            // An owner that isn't a creature takes the item without waiting.
            if ((_elapsed += dt) < needed) return ActionStatus.InProgress;
        }

        if (Cell is { } cell)
        {
            // Into the asked-for cell. Where the move used the item up, what now sits in
            // that cell is the result.
            if (!world.Inventory.MoveToCell(item, owner, cell.X, cell.Y, owner)
                && !item.IsDestroyed)
            {
                return Fail(world, "ActionPickUpItem");
            }

            // If no item sits in that cell afterwards, the result is the invalid id.
            ResultItemId = item.IsDestroyed
                ? (world.Inventory.Items(owner).FirstOrDefault(i => i.InvX == cell.X && i.InvY == cell.Y)?.Id
                    ?? 0x7F000000u)
                : item.Id;
            return ActionStatus.Done;
        }

        var taken = world.Inventory.MoveTo(item, owner, owner, true);
        // If the item was used up and nothing came back, the action still ends Done, with the
        // invalid id.
        ResultItemId = taken?.Id ?? 0x7F000000u;
        return taken != null || item.IsDestroyed ? ActionStatus.Done
            : Fail(world, "ActionPickUpItem");
    }

    public override void Cancel(World world, GameObject owner)
    {
        _notice.Cancel(world, owner);
        base.Cancel(world, owner);
    }
}

public sealed class PutDownItemAction : ItemAction, IGroundReach
{
    public uint ItemId;

    /// <summary>Where the item is put down; null puts it at the owner's feet.</summary>
    public Location? Destination;

    public override int ActionType => 2;

    public const float Duration = 1.2f;

    /// <summary>How long a player takes to put an item down; others take
    /// <see cref="Duration"/>.</summary>
    public const float PlayerDuration = 1.5f;
    private MoveAction? _walk;
    /// <summary>
    /// Set once walking and facing are over, so they run only once.
    /// </summary>
    private bool _started;

    private float _elapsed;
    private readonly GroundReachNotice _notice = new();

    public bool ReachesWhereItStands(World world, GameObject owner) => GroundReachNotice.Near(owner, Destination);

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        var item = world.Get<Item>(ItemId);
        // The owner must own the item and be in an area, and a given destination must lie in that
        // same area.
        if (item == null || world.Inventory.Owner(item) != owner
                         || owner.Area == null || Destination is { } dest && dest.Area != owner.Area.Id)
        {
            Cancel(world, owner);
            return Fail(world, "ActionPutDownItem");
        }

        // Walk to within a metre of the spot first, then face it.
        if (!_started)
        {
            if (owner is Creature c && Destination is { } spot)
            {
                float dx = spot.Position.X - c.Position.X;
                float dy = spot.Position.Y - c.Position.Y;
                // Walking starts only beyond a metre; the extra 0.001 leaves room for rounding.
                if (new Vector2(dx, dy).Length() > 1.001f)
                {
                    _walk ??= new MoveAction
                    {
                        // Aim a metre short of the spot, along the way there.
                        Target = spot.Position
                            - new Vector3(Vector2.Normalize(new Vector2(dx, dy)), 0),
                        Run = true
                    };
                    // For a spot 5 east of the owner, the walk aims 4 east.
                    var ns = _walk.Step(world, c, dt);
                    // InProgress and Failed from the walk pass straight back.
                    if (ns != ActionStatus.Done) return ns;
                }

                // Stops the walk even when it has already finished, and does nothing if there was
                // none.
                _walk?.Cancel(world, c);

                // Check the distance again once there's nothing left to walk.
                dx = spot.Position.X - c.Position.X;
                dy = spot.Position.Y - c.Position.Y;
                // After walking, a slightly looser 1.01 is allowed; any further off and the
                // put-down fails.
                if (new Vector2(dx, dy).Length() > 1.01f)
                    return ActionStatus.Failed;

                // Face the spot before setting the item down.
                if (dx * dx + dy * dy > 1e-6f) c.Facing = MathF.Atan2(dy, dx);
                world.MarkChanged(c);
            }

            // An owner that isn't a creature, or a missing destination, skips walking and facing.
            _started = true;
        }

        if (owner is Creature a)
        {
            float needed = a.IsPC ? PlayerDuration : Duration;
            _notice.Update(world, a, item.Id, needed - _elapsed);
            // As with picking up, the notice gets the time left before this step, and an owner
            // that isn't a creature drops the item at once.
            if ((_elapsed += dt) < needed) return ActionStatus.InProgress;
        }

        // With no destination, the item goes at the owner's location with the facing zeroed.
        if (!world.Inventory.Drop(item, Destination ?? owner.Location with { FacingDegrees = 0 }, owner))
            return Fail(world, "ActionPutDownItem");

        // Tell the player's client it went down, and send the inventory view again.
        if (owner is Creature p && p.IsPC)
        {
            // Only a player's client is told.
            world.Output?.Notify("item-placed", p,
                new { Item = item.Id, Sound = world.Inventory.Rules.InventorySound(item) }, p);
            world.Output?.Notify("inventory-open", p, world.Inventory.InventoryView(p), p);
        }

        return ActionStatus.Done;
    }

    public override void Cancel(World world, GameObject owner)
    {
        _walk?.Cancel(world, owner);
        _notice.Cancel(world, owner);
        base.Cancel(world, owner);
    }
}

public sealed class TransferItemAction : ItemAction
{
    /// <summary>
    /// Seconds spent waiting, instead of walking, when Other can't be walked to.
    /// </summary>
    public const float OtherAreaWait = 0.32f;
    public uint ItemId;

    /// <summary>The creature or container the item goes into or comes out of.</summary>
    public uint Other;

    /// <summary>True to take the item out of <see cref="Other"/>, false to give it.</summary>
    public bool Take;

    /// <summary>Going after a container standing in the area, like going after an item.</summary>
    private MoveAction? _walk;

    /// <summary>Set once the owner has walked up to <see cref="Other"/>, or waited out
    /// <see cref="OtherAreaWait"/> where it can't.</summary>
    private bool _reached;

    /// <summary>
    /// Below zero until that wait has begun.
    /// </summary>
    private float _waited = -1f;

    /// <summary>
    /// The type follows the phase: walking, waiting, or neither.
    /// </summary>
    public override int ActionType => _walk != null ? 0
        : (_waited >= 0 && !_reached) ? 36
            : 65535;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        var item = world.Get<Item>(ItemId);
        var other = world.Get(Other);
        // Moving an item to or from the owner itself fails.
        if (item == null || other == null || other == owner) return ActionStatus.Failed;

        var inv = world.Inventory;

        // Giving has no walk: the owner must hold the item, and it moves at once.
        if (!Take)
        {
            if (inv.Holder(item) != owner) return ActionStatus.Failed;
            return inv.MoveTo(item, other, owner, true) != null || item.IsDestroyed
                ? ActionStatus.Done
                : ActionStatus.Failed;
        }

        // Taking needs Other to own the item.
        if (inv.Owner(item) != other) return ActionStatus.Failed;

        if (owner is Creature go && !_reached)
        {
            // Only something that isn't a creature can already count as near; a creature in the
            // same area is always walked up to.
            bool near = other is not Creature && other.Area == go.Area
                && Vector2.Distance(
                    new Vector2(go.Position.X, go.Position.Y),
                    new Vector2(other.Position.X, other.Position.Y)) <= ReachRange;
            // In the same area, walk; in another area or in none, wait out OtherAreaWait instead.
            if (other.Area != null && other.Area == go.Area && !near)
            {
                // Walk over to it: right up to a creature, to within a metre of anything
                // else.
                _walk ??= new MoveAction
                {
                    TargetObject = other.Id,
                    Range = other is Creature ? 0f : 1f,
                    MinRange = other is Creature ? 1f : null,
                    Run = true,
                    Timeout = 30f,
                };
                if (_walk.Step(world, go, dt) == ActionStatus.InProgress)
                    return ActionStatus.InProgress;
                // Finished - or gave up, which the transfer's failure will say in the
                // ordinary way.
                _walk = null;
            }
            else if (!near)
            {
                // With a wait of 0.32 and steps of 0.1, the fourth step goes on to the transfer.
                if (_waited < 0) _waited = 0;
                if ((_waited += dt) < OtherAreaWait) return ActionStatus.InProgress;
            }

            // Walking or waiting happens only once; later steps go straight to the transfer.
            _reached = true;
        }

        var moved = inv.MoveTo(item, owner, owner, true);
        return moved != null || item.IsDestroyed ? ActionStatus.Done : ActionStatus.Failed;
    }

    public override void Cancel(World world, GameObject owner)
    {
        _walk?.Cancel(world, owner);
        base.Cancel(world, owner);
    }
}

public sealed class UseItemAction : ItemAction
{
    public uint ItemId;
    public required ItemProperty Property;
    public int SubPropertyIndex;

    /// <summary>The object the item is used on, or the invalid object id (0x7F000000) for
    /// a location or self target.</summary>
    public uint Target = 0x7F000000u;

    /// <summary>Where a location target is; ignored for an object target. An unset
    /// location leaves the user using it at their own feet.</summary>
    public Location TargetLocation = Location.Invalid;

    /// <summary>False to use the item without spending its charges.</summary>
    public bool DecrementCharges = true;

    private WelleDex.Game.Spells.CastSpellAction? _cast;
    private WelleDex.Game.Skills.UseSkillAction? _setTrap;

    /// <summary>Set once a spell cast from the item has begun; the cast then ends if the
    /// item is gone.</summary>
    private bool _endsWhenConsumed;

    public override int ActionType => 19;

    /// <summary>
    /// Kept through a queue clear only once a cast from the item is under way and the cast itself
    /// is kept.
    /// </summary>
    public override bool RetainsAfterQueueClear(World world, GameObject owner)
        => _endsWhenConsumed && _cast?.RetainsAfterQueueClear(world, owner) == true;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        var inv = world.Inventory;

        // Once a trap is being set, that action runs to its end.
        if (_setTrap != null) return _setTrap.Step(world, owner, dt);

        // A cast runs to its end, unless the item was used up.
        if (_cast != null)
        {
            if (_endsWhenConsumed && world.Get<Item>(ItemId) == null)
            {
                _cast.Cancel(world, owner);
                return ActionStatus.Done;
            }

            return _cast.Step(world, owner, dt);
        }

        var item = world.Get<Item>(ItemId);
        // Only the owner of the item may use it.
        if (item == null || inv.Owner(item) != owner) return ActionStatus.Failed;

        // The property as the item still bears it, or else one like it in type, subtype
        // and cost.
        var bound = item.Properties.FirstOrDefault(p => p == Property)
            ?? item.Properties.FirstOrDefault(p => p.Type == Property.Type
                && p.SubType == Property.SubType && p.CostTableValue == Property.CostTableValue);
        if (bound == null || !bound.Useable) return ActionStatus.Failed;

        // Without an event, the use goes ahead directly.
        var ev = NwnxEvent.Begin(world, "NWNX_ON_USE_ITEM", owner);
        if (ev != null)
        {
            // The position is only filled in for a location target, so an object
            // target's position stays zero.
            var position = world.Get(Target) == null && TargetLocation.Area != Location.Invalid.Area
                ? TargetLocation.Position
                : Vector3.Zero;
            ev.Add("ITEM_OBJECT_ID", item)
              .AddObject("TARGET_OBJECT_ID", Target)
              .Add("ITEM_PROPERTY_INDEX", item.Properties.IndexOf(bound))
              .Add("ITEM_SUB_PROPERTY_INDEX", SubPropertyIndex)
              .Position("TARGET_POSITION_", position)
              .Add("USE_CHARGES", DecrementCharges);
            // When Before returns true, the use is skipped and the action ends Failed.
            if (ev.Before()) { ev.After(); return ActionStatus.Failed; }
        }

        // The event is handed on, so it is closed once StartUse knows which path it takes.
        return StartUse(world, owner, item, bound, dt, ev);
    }

    private ActionStatus StartUse(World world, GameObject owner, Item item, ItemProperty prop, float dt,
        NwnxEvent? ev)
    {
        var inv = world.Inventory;

        // A trap kit's property (type 70) sets its trap with skill 15, on the target
        // object, or else at the target location or the owner's feet.
        if (prop.Type == 70 && owner is Creature)
        {
            // A trap aimed at the owner itself goes on the spot instead.
            bool toTarget = world.Get(Target) is { } tgt && tgt != owner;
            _setTrap = new WelleDex.Game.Skills.UseSkillAction
            {
                Skill = 15, ItemId = item.Id,
                Target = toTarget ? Target : owner.Id,
                Spot = toTarget ? null
                    : TargetLocation.Area != Location.Invalid.Area ? TargetLocation : owner.Location,
                Range = WelleDex.Game.Skills.UseSkillAction.RangeFor(15),
            };
            // The event closes before the trap's first step.
            ev?.After();
            return _setTrap.Step(world, owner, dt);
        }

        // A cast-spell property (type 15) casts the spell iprp_spells names; any other
        // property is applied directly.
        int spellId = prop.Type == 15
            ? world.Resources.TwoDA("iprp_spells").GetInt(prop.SubType, "SpellIndex", -1) : -1;
        // A property that doesn't cast a spell, or one with no SpellIndex for its subtype, is
        // applied directly.
        if (spellId < 0)
        {
            ev?.After();
            return inv.UseItemProperty(owner, item, prop, Target, TargetLocation, DecrementCharges)
                ? ActionStatus.Done
                : ActionStatus.Failed;
        }

        // A creature has to be able to activate the item.
        var creature = owner as Creature;
        // An owner that isn't a creature may always cast from the item.
        bool mayCast = creature == null
            || world.System<WelleDex.Game.Skills.SkillSystem>().CanActivateSpellItem(creature, item);
        // The event closes whether or not the cast is allowed.
        ev?.After();
        if (!mayCast) return ActionStatus.Failed;

        // Set before the cast's first step, which may already finish it.
        _endsWhenConsumed = true;
        _cast = new WelleDex.Game.Spells.CastSpellAction
        {
            Spell = spellId, Target = Target, TargetLocation = TargetLocation,
            ItemId = item.Id, ItemProperty = prop, DecrementCharges = DecrementCharges,
            // The cast reports this action's type.
            Type = ActionType,
        };
        return _cast.Step(world, owner, dt);
    }

    public override void Cancel(World world, GameObject owner)
    {
        // At most one of these is ever set.
        _cast?.Cancel(world, owner);
        _setTrap?.Cancel(world, owner);
        base.Cancel(world, owner);
    }
}
