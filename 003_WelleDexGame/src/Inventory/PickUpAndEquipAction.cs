using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Inventory;

/// <summary>
/// Picks up an item lying on the ground and then puts it straight into the
/// first slot its base item can go in, so no one has to click twice.
/// </summary>
public sealed class PickUpAndEquipAction : ItemAction
{
    public uint ItemId;
    // -1 = first valid slot; >=0 = the slot to use.
    public int Slot = -1;
    public bool Offhand;        // prefer the offhand slot

    private PickUpItemAction _pickup;
    private bool _acquired;     // PickUpItemAction finished: we own it now

    public override int ActionType => 1;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (owner is not Creature pc)
            return ActionStatus.Failed;

        // The pickup is stepped until it reports Done, and any other status, including Failed, is
        // passed straight back. After Done, one more InProgress tick passes before equipping
        // starts.
        if (!_acquired)
        {
            _pickup ??= new PickUpItemAction { ItemId = ItemId };
            var st = _pickup.Step(world, owner, dt);
            if (st != ActionStatus.Done)
                return st;
            _acquired = true;
            return ActionStatus.InProgress;
        }

        // The picked-up item is found through the pickup's result id. It fails if the item is
        // gone, destroyed or no longer in this creature's inventory.
        Item item = world.Get<Item>(_pickup.ResultItemId);
        if (item == null || item.IsDestroyed || world.Inventory.Owner(item) != pc)
            return ActionStatus.Failed;

        Item it = item;
        int slots = world.Inventory.Rules.EquipableSlots(it.BaseItem);
        int slot = Slot;
        // With Offhand set and no explicit slot, slot 5 is used. Slot 4 is used instead only when
        // bit 16 is set in the mask and the creature has no entry under key 16.
        if (slot < 0 && Offhand)
        {
            slot = 5;
            if ((slots & 16) != 0 && !pc.Equipment.ContainsKey(16))
                slot = 4;
        }
        else if (slot < 0)
        {
            // Otherwise the lowest slot index from 0 to 17 whose bit is in the mask wins.
            for (int i = 0; i < 18; i++)
                if ((slots & EquipSlot.Bit(i)) != 0) { slot = i; break; }
        }
        if (slot < 0)
            return ActionStatus.Failed;     // not equipable

        return new EquipItemAction { ItemId = it.Id, Slot = slot }.Step(world, pc, dt);
    }

    /// <summary>
    /// Only the pickup can be cancelled; before the first Step there is nothing to cancel.
    /// </summary>
    public override void Cancel(World world, GameObject owner)
        => _pickup?.Cancel(world, owner);
}
