using System.Numerics;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Inventory;

/// <summary>
/// Drops an amount of gold. With a destination the creature first walks there and
/// turns to face it; then the get-low plays for its duration, a gold stack of the amount
/// is left on the ground, and only then is the amount taken off the creature's purse.
/// </summary>
public sealed class DropGoldAction : GameAction, IGroundReach
{
    /// <summary>How long the get-low plays before the gold lands.</summary>
    public const float Duration = 1.5f;

    public int Count;
    /// <summary>Where the gold lands: null is at the creature's feet.</summary>
    public Location? Destination;

    readonly GroundReachNotice _notice = new();
    MoveAction? _approach;
    bool _inRange;
    float _elapsed;

    public override int ActionType => 2;

    /// <summary>Whether the gold lands within reach of where the owner stands; a drop at
    /// the owner's feet always does.</summary>
    public bool ReachesWhereItStands(World world, GameObject owner) =>
        GroundReachNotice.Near(owner, Destination);

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        // Checked again on every step. Gold spent mid-action, a count beyond the purse, or a
        // destination in another area fails the action and closes the approach and the notice.
        if (owner is not Creature creature || creature.Area is null ||
            Count <= 0 || Count > creature.Gold ||
            Destination is { } at && at.Area != creature.Area.Id)
        {
            Cancel(world, owner);
            return ActionStatus.Failed;
        }

        if (!_inRange && Destination is { } target)
        {
            var step = new Vector2(target.Position.X - creature.Position.X,
                                   target.Position.Y - creature.Position.Y);
            // The same 1.001 reach as GroundReachNotice.Near, so a destination within reach needs
            // no walk. The walk stops one unit short along the line: from 5 units away it ends 1
            // unit from the spot.
            if (step.Length() > 1.001f)
            {
                // Built once and reused on later steps, so the walk keeps its own progress.
                _approach ??= new MoveAction
                {
                    Target = target.Position - new Vector3(Vector2.Normalize(step), 0),
                    Run = true
                };
                var walk = _approach.Step(world, creature, dt);
                if (walk is not ActionStatus.Done)
                {
                    return walk;
                }
            }

            _approach?.Cancel(world, creature);
            var facing = new Vector2(target.Position.X - creature.Position.X,
                                 target.Position.Y - creature.Position.Y);
            // Facing changes only when more than 0.001 units separate the two points, since Atan2
            // of a zero vector gives no direction.
            if (facing.LengthSquared() > 1e-6f) { creature.Facing = MathF.Atan2(facing.Y, facing.X); }
            world.MarkChanged(creature);
            _inRange = true;
        }

        // Called on every step; the notice itself decides whether anything is sent.
        _notice.Update(world, creature, GameObject.InvalidId, Duration - _elapsed);
        // The add happens before the compare. With dt 0.5, the first two steps wait and the third
        // finishes.
        if ((_elapsed += dt) < Duration)
        {
            return ActionStatus.InProgress;
        }

        var heap = world.Items.FromBlueprint("nw_it_gold001");
        if (heap is null)
        {
            // A missing blueprint fails before the purse is touched.
            return ActionStatus.Failed;
        }

        heap.StackSize = Count;
        world.Register(heap);
        if (!world.Inventory.Drop(heap, Destination ?? creature.Location, creature))
        {
            // The registered heap is destroyed so a failed drop leaves no stray gold object.
            world.Destroy(heap);
            return ActionStatus.Failed;
        }

        // Only now is the purse let go of: a drop that fails leaves the gold where it was.
        world.Inventory.AddGold(creature, -Count);
        world.Output?.Notify("item-placed", creature,
            new { Item = heap.Id, Sound = world.Inventory.Rules.InventorySound(heap) }, creature);
        world.Output?.Notify("inventory-open", creature, world.Inventory.InventoryView(creature), creature);
        return ActionStatus.Done;
    }

    public override void Cancel(World world, GameObject owner)
    {
        _approach?.Cancel(world, owner);
        _notice.Cancel(world, owner);
    }
}
