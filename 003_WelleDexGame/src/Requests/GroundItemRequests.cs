/*
 * Serves two client requests for items lying on the ground in the player's area. Both require the
 * item to be undestroyed, held by the ground possessor, usable on the ground, and the player's
 * action queue to accept work. Carry only notifies the player with a snapshot of the item, while
 * Equip validates the requested slot and then queues a pick-up-and-equip action.
 */
using System.Numerics;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Requests;

static class GroundItemRequests
{
    const uint GroundPossessor = 0x7F000000;
    const int OffHandBit = 32;
    const int SlotCount = 18;

    [ClientRequest("ground-item-carry")]
    static void Carry(Request request)
    {
        if (!(request.Obj<Item>("item") is { Area: not null, IsDestroyed: false } item
              && item.Area == request.Player.Area && item.Possessor == GroundPossessor
              && item.UseableOnGround
              && ActionQueues.Accepts(request.Player)))
            return;
        var inv = request.World.Inventory;
        request.World.Output?.Notify(
            "ground-item-carry", item, new
            {
                area = item.Area.Id, id = item.Id, name = item.Name.Resolve(request.World.Resources.Talk),
                baseItem = item.BaseItem, stack = item.StackSize,
                icon = inv.Icon(item, request.Player),
                identified = item.Identified, info = inv.ItemInfo(item, request.Player),
            }, request.Player);
    }

    [ClientRequest("equip-ground")]
    static void Equip(Request request)
    {
        if (!(request.Obj<Item>("item") is { Area: not null, IsDestroyed: false } item
              && item.Area == request.Player.Area && item.Possessor == GroundPossessor
              && item.UseableOnGround
              && ActionQueues.Accepts(request.Player)))
            return;
        bool offhand = request.Bool("offhand");
        int slot = request.Int("slot", -1);
        int eligible = request.World.Inventory.Rules.EquipableSlots(item.BaseItem);
        // Slot -1 means no specific slot. Offhand requires the off-hand bit in the item's
        // eligibility mask, and an explicit slot must be 0..17 with its bit set, so slot 18 or an
        // ineligible slot is ignored.
        if (eligible == 0 || offhand && (eligible & OffHandBit) == 0
            || slot < -1 || slot >= SlotCount
            || slot >= 0 && (eligible & EquipSlot.Bit(slot)) == 0)
            return;
        ActionQueues.EnqueuePlayerTask(request.World, request.Player, new Inventory.PickUpAndEquipAction
        {
            ItemId = item.Id,
            Offhand = offhand,
            Slot = slot,
        });
    }
}
