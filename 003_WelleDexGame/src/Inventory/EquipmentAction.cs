using WelleDex.Game.Objects;
using WelleDex.Game.Skills;

namespace WelleDex.Game.Inventory;

/// <summary>
/// An action that changes what the hands hold in one step, and announces a draw to the
/// client when either hand's item changed.
/// </summary>
public abstract class EquipmentAction : ItemAction
{
    /// <summary>Makes the change.</summary>
    protected abstract ActionStatus Execute(World world, Creature creature);

    public sealed override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (owner is not Creature creature)
        {
            return ActionStatus.Failed;
        }

        // Equipment is keyed by slot bit (1 << slot). Both hands are captured before Execute so a
        // change can be detected after it.
        var mainItem = creature.Equipment.GetValueOrDefault(EquipSlot.RightHand);
        var offItem = creature.Equipment.GetValueOrDefault(EquipSlot.LeftHand);
        var step = Execute(world, creature);
        var mainChanged = mainItem != creature.Equipment.GetValueOrDefault(EquipSlot.RightHand);
        var offChanged = offItem != creature.Equipment.GetValueOrDefault(EquipSlot.LeftHand);
        if (mainChanged || offChanged)
        {
            // The right-hand draw when the right hand changed or both hands are used,
            // the left-hand draw otherwise.
            var expression = mainChanged || UsesBothHands ? "drwright" : "drwleft";
            world.Output?.Notify("equipment-draw", creature, new { Animation = expression });
        }

        // The draw is announced whenever a hand's item changed, even when the step itself reports
        // failure.
        return step;
    }

    /// <summary>Whether the draw always names the right hand.</summary>
    protected virtual bool UsesBothHands => false;
}

/// <summary>
/// Equips two items to the right and the left hand in one step, or returns both when
/// both are already held there. The items are named by id rather than read from the
/// slots when the step lands.
/// </summary>
public sealed class EquipPairAction : EquipmentAction
{
    /// <summary>
    /// The items for the right and the left hand.
    /// </summary>
    public uint MainItem;
    public uint SecondaryItem;

    protected override bool UsesBothHands => true;

    protected override ActionStatus Execute(World world, Creature pc)
    {
        // Both items must exist, be different, and belong to the creature. A polymorphed creature
        // always fails.
        if (pc.PolymorphForm is not null || MainItem == SecondaryItem ||
            world.Get<Item>(MainItem) is not { IsDestroyed: false } main ||
            world.Get<Item>(SecondaryItem) is not { IsDestroyed: false } off ||
            world.Inventory.Owner(main) != pc || world.Inventory.Owner(off) != pc)
        {
            return ActionStatus.Failed;
        }

        var inventory = world.Inventory;
        var wearingMain = pc.Equipment.GetValueOrDefault(EquipSlot.RightHand) == main;
        var wearingOff = pc.Equipment.GetValueOrDefault(EquipSlot.LeftHand) == off;
        // Both already in place acts as a toggle: the left item is removed first, then the right
        // one.
        if (wearingMain && wearingOff)
        {
            var returnedOff = inventory.Unequip(pc, off, null, false);
            var returnedMain = inventory.Unequip(pc, main, null, false);
            return returnedOff && returnedMain ? ActionStatus.Done : ActionStatus.Failed;
        }

        // Two-handed items are refused for either hand.
        static bool CanWield(World world, InventorySystem inventory, Creature pc, Item item, int bit)
        {
            return (inventory.Rules.EquipableSlots(item.BaseItem) & bit) != 0 &&
                   !inventory.Rules.IsTwoHanded(item.BaseItem, pc.Size) &&
                   world.CanEquipByLevel(pc, item) && inventory.HasProficiency(pc, item) &&
                   world.System<SkillSystem>().CanUseItem(pc, item, out _) &&
                   inventory.Rules.FitsWielder(item.BaseItem, pc.Size);
        }

        if (!CanWield(world, inventory, pc, main, EquipSlot.RightHand) ||
            !CanWield(world, inventory, pc, off, EquipSlot.LeftHand))
        {
            return ActionStatus.Failed;
        }

        // Stow whatever else the left hand holds, the shield included.
        if (pc.Equipment.GetValueOrDefault(EquipSlot.LeftHand) is { } bar && bar != off)
        {
            inventory.Unequip(pc, bar, null, true);
        }

        // An item already in its own hand is taken off and put back on rather than skipped.
        if (wearingMain)
        {
            inventory.Unequip(pc, main, null, true);
        }

        var mainDrawn = inventory.Equip(pc, main, EquipSlot.Index(EquipSlot.RightHand));
        if (wearingOff)
        {
            inventory.Unequip(pc, off, null, true);
        }

        var offDrawn = inventory.Equip(pc, off, EquipSlot.Index(EquipSlot.LeftHand));
        // Done only when both equips succeed. A failed left-hand equip leaves the right-hand item
        // equipped.
        return mainDrawn && offDrawn
            ? ActionStatus.Done : ActionStatus.Failed;
    }
}
