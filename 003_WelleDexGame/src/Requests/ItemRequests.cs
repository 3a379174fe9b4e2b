/*
 * Handles client requests on the player's inventory: using, splitting, moving and arranging items,
 * and dropping gold. Each request validates ownership and state up front. It then either changes
 * inventory directly or queues a player action for use, unequip and gold drop. Split runs inside
 * an NWNX event that can cancel it.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Requests;

static class ItemRequests
{
    const uint NoObject = 0x7F000000;
    const int CastSpellProperty = 15;
    const int HealersKitProperty = 80;

    [ClientRequest("item-use")]
    static void Use(Request r)
    {
        if (r.Player.IsDead || !r.Player.Commandable || r.Player.Area == null)
            return;
        if (!(r.Obj<Item>("item") is { } item && r.Owns(item))) return;
        WelleDex.Game.Inventory.InventorySystem inv = r.World.Inventory;
        // Picks the first usable property with DurationType 1 or 2 that is either a cast-spell
        // property allowed by CanUseItemProperty or a healer's kit property.
        ItemProperty property = item.Properties.FirstOrDefault(p =>
            p.Useable && p.DurationType is 1 or 2
            && (p.Type == CastSpellProperty
                ? inv.CanUseItemProperty(item, p)
                : p.Type == HealersKitProperty));
        if (property == null) return;
        uint target = r.Id("target");
        // Potions always target the player, and an id that resolves to no object also falls back
        // to the player.
        if (ItemRules.IsPotion(item.BaseItem) || r.World.Get(target) == null)
            target = r.Player.Id;
        ActionQueues.EnqueuePlayerTask(r.World, r.Player, new UseItemAction
        {
            ItemId = item.Id, Property = property, Target = target
        });
    }

    [ClientRequest("item-split")]
    static void Split(Request r)
    {
        if (!(r.Obj<Item>("item") is { } item && r.Owns(item))) return;
        // Equipped items cannot be split.
        if (InventorySystem.SlotOf(r.Player, item) >= 0) return;
        int n = r.Int("count");
        InventorySystem inv = r.World.Inventory;
        var before = NwnxEvent.Begin(r.World, "NWNX_ON_ITEM_SPLIT", r.Player)?
            .Add("ITEM", item).Add("NUMBER_SPLIT_OFF", n);
        if (before?.Before() == true) { before.After(); return; }
        // The using declaration disposes this scope on every exit below, including the early
        // returns.
        using var _ = new NwnxEvent.AfterScope(before);
        var host = inv.Holder(item);
        if (host == null || inv.Split(item, n) is not { } stack) return;
        if (inv.MoveTo(stack, host, merge: false) == null)
        {
            // no free square: the split-off stack merges back rather than vanishing
            item.StackSize += stack.StackSize;
            r.World.Destroy(stack);
        }
    }

    [ClientRequest("item-move")]
    static void Move(Request r)
    {
        if (!(r.Obj<Item>("item") is { } item)) return;
        InventorySystem inv = r.World.Inventory;
        var open = r.World.System<ContainerService>().OpenFor(r.Player);
        uint targetId = r.Id("target");
        // Target 0, NoObject or an unknown id all mean the player's own inventory.
        GameObject o = targetId is 0 or NoObject ? r.Player : r.World.Get(targetId) ?? r.Player;
        // Items may go only to the player, a container the player owns, or the currently open
        // container. They may come only from the player or from that open container.
        bool own = o == r.Player || o is Item container && inv.Owner(container) == r.Player;
        if (!own && o != open) return;
        bool fromOpen = open != null && inv.Owner(item) == open;
        if (!r.Owns(item) && !fromOpen) return;
        int x = r.Int("x", -1), y = r.Int("y", -1);
        // Without a cell, an equipped item is unequipped through a queued action; any other item
        // is moved to the target unless it is already there.
        if (x < 0 || y < 0)
        {
            if (o == r.Player && InventorySystem.SlotOf(r.Player, item) >= 0)
                ActionQueues.EnqueuePlayerTask(r.World, r.Player, new UnequipItemAction { ItemId = item.Id });
            else if (inv.Holder(item) != o)
                inv.MoveTo(item, o, r.Player, true);
        }
        else if (o == r.Player && InventorySystem.SlotOf(r.Player, item) >= 0)
        {
            // An equipped item dropped on a cell is unequipped only if it fits at that cell.
            if (inv.FitsAt(r.Player, item, x, y))
                ActionQueues.EnqueuePlayerTask(
                    r.World, r.Player, new UnequipItemAction { ItemId = item.Id, Cell = (x, y) });
        }
        else
            inv.MoveToCell(item, o, x, y, r.Player);
    }

    [ClientRequest("inventory-arrange")]
    static void Arrange(Request r)
    {
        InventorySystem inv = r.World.Inventory;
        // Arranges a container the player owns, otherwise the player's own inventory.
        GameObject owner = r.Obj<Item>("target") is { } c && inv.Owner(c) == r.Player
            ? c : r.Player;
        inv.AutoArrange(owner);
    }

    [ClientRequest("drop-gold")]
    static void DropGold(Request r)
    {
        int n = r.Int("amount");
        // The amount must be between 1 and the gold carried.
        if (!(n > 0 && n <= r.Player.Gold)) return;
        if (!ActionQueues.Accepts(r.Player)) return;
        // False means an invalid position; a null destination means the default floor drop.
        if (!ItemDropDestination.Read(r, out WelleDex.Game.Objects.Location? where)) return;
        var action = new DropGoldAction { Count = n, Destination = where };
        ActionQueues.EnqueuePlayerTask(r.World, r.Player, action);
        if (where is {} target && r.World.Output is GameServer server)
            server.TrackOrder(r.Player, action, target.Position);
    }
}
