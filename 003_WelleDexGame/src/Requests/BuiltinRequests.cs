using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Game.Combat;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Functions;
using Location = WelleDex.Game.Objects.Location;

namespace WelleDex.Game.Requests;

/// <summary>
/// The client requests the game itself handles: the inventory, equipping, dropping and picking up items, the
/// store screens, the action modes, respawning, NUI and GUI events and targeted clicks.
/// </summary>
internal static class BuiltinRequests
{
    [ClientRequest("inventory")]
    static void Inventory(Request r)
    {
        // Familiars and animal companions cannot carry or equip items, so they do not get an inventory to open.
        if (r.Player.Player?.FamiliarMaster != null)
        {
            r.World.Output?.Notify("inventory-denied", r.Player, new { strref = 68708 }, r.Player);
            r.World.Output?.SendMessage(r.Player, r.World.Resources.TlkString(68708));
            return;
        }

        var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_INVENTORY_OPEN", r.Player)?.Add("TARGET_INVENTORY", r.Player);
        // When a plugin takes over the open, After still runs so every Before is paired with an
        // After, but the inventory view is not sent.
        if (nwnx?.Before() == true) { nwnx.After(); return; }
        r.World.Output?.Notify("inventory-open", r.Player, r.World.Inventory.InventoryView(r.Player), r.Player);
        nwnx?.After();
    }

    [ClientRequest("equip")]
    static void Equip(Request r)
    {
        var item = r.Obj<Item>("item");
        if (item == null || !r.Owns(item)) return;
        int slot = r.Int("slot", -1);
        // No slot given: put it in the first slot its base item allows.
        if (slot < 0) slot = FirstSlot(r.World, item);
        // A base item with no equipable slot queues nothing.
        if (slot < 0) return;
        ActionQueues.EnqueuePlayerTask(r.World, r.Player, new EquipItemAction
        {
            ItemId = item.Id, Slot = slot, OffhandCommand = r.Bool("offhand"),
        });
    }

    [ClientRequest("unequip")]
    static void Unequip(Request r)
    {
        var item = r.Obj<Item>("item");
        if (item == null || !r.Owns(item)) return;
        ActionQueues.EnqueuePlayerTask(r.World, r.Player, new UnequipItemAction { ItemId = item.Id });
    }

    [ClientRequest("drop")]
    static void Drop(Request r)
    {
        var item = r.Obj<Item>("item");
        if (item == null || !r.Owns(item) || !item.Droppable || !ActionQueues.Accepts(r.Player)) return;
        if (!ItemDropDestination.Read(r, out var destination)) return;
        // With no chosen spot the plugin gets the player's own position as the drop point.
        var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_INPUT_DROP_ITEM", r.Player)?.Add("ITEM", item)
            .Position("POS_", destination?.Position ?? r.Player.Position);
        if (nwnx?.Before() == true) { nwnx.After(); return; }   // a plugin withdrew the order
        // After runs before the task is queued, so the item is still in the inventory when a
        // plugin's after hook sees it.
        nwnx?.After();
        var task = new PutDownItemAction { ItemId = item.Id, Destination = destination };
        ActionQueues.EnqueuePlayerTask(r.World, r.Player, task);
        // The map pin for that spot.
        if (destination is { } spot && r.World.Output is GameServer server) server.TrackOrder(r.Player, task, spot.Position);
    }

    [ClientRequest("pickup")]
    static void PickUp(Request r)
    {
        var item = r.Obj<Item>("item");
        // Only an item lying loose on the ground in the player's own area can be picked up.
        if (item == null || item.Area == null || item.Area != r.Player.Area
            || item.Possessor != 0x7F000000u || !item.UseableOnGround || !ActionQueues.Accepts(r.Player)) return;
        // "X"/"Y" name the inventory cell the item's whole footprint must fit at; without them the item goes
        // wherever it fits.
        int x = r.Int("x", -1), y = r.Int("y", -1);
        // Either key alone counts as a placement; the missing one stays -1.
        bool placed = r.Element("x") != null || r.Element("y") != null;
        var (width, height) = r.World.Inventory.Footprint(item);
        // The check covers the whole width by height footprint placed at x,y, not just its corner
        // cell.
        if (placed && !r.World.Inventory.Shape(r.Player).Contains(x, y, width, height)) return;
        ActionQueues.EnqueuePlayerTask(r.World, r.Player, new PickUpItemAction
        {
            ItemId = item.Id, Cell = x < 0 ? null : (x, y),
        });
    }

    /// <summary>The first inventory slot a base item may be equipped in, or -1 when it can be worn nowhere.</summary>
    static int FirstSlot(World world, Item item)
    {
        int slots = world.Inventory.Rules.EquipableSlots(item.BaseItem);
        // Bits 0 to 17 are checked and the lowest set bit wins: a mask of 0b0110 gives slot 1.
        for (int slot = 0; slot < 18; slot++)
            if ((slots & (1 << slot)) != 0) return slot;
        return -1;
    }

    /// <summary>The store whose screen the player has open, or null when there is none.</summary>
    static Store? OpenStore(Request r) => r.World.Inventory.SessionOf(r.Player)?.Store;

    [ClientRequest("store-buy")]
    static void StoreBuy(Request r)
    {
        // A cell is passed only when both x and y are zero or more; otherwise it is null.
        if (OpenStore(r) is not { } store || r.Obj<Item>("item") is not { } item) return;
        (int, int)? cell = r.Int("x", -1) is >= 0 and var sx && r.Int("y", -1) is >= 0 and var sy ? (sx, sy) : null;

        // The store's sell price is what a purchase costs here; selling the other way reports
        // BuyPrice.
        var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_STORE_REQUEST_BUY", r.Player)?.Add("ITEM", item).Add("STORE", store)
            .Add("PRICE", r.World.Inventory.SellPrice(store, item, r.Player));
        // A vetoed purchase still reports RESULT as false, so the after hook always sees a RESULT
        // whether or not the purchase went ahead.
        if (nwnx?.Before() == true) { nwnx.Add("RESULT", false).After(); return; }
        bool bought = r.World.Inventory.Buy(r.Player, store, item, cell);
        nwnx?.Add("RESULT", bought).After();
    }

    [ClientRequest("store-sell")]
    static void StoreSell(Request r)
    {
        // Unlike a purchase, a sale needs the player to own the item.
        if (OpenStore(r) is not { } store || r.Obj<Item>("item") is not { } item || !r.Owns(item)) return;

        var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_STORE_REQUEST_SELL", r.Player)?.Add("ITEM", item).Add("STORE", store)
            .Add("PRICE", r.World.Inventory.BuyPrice(store, item, r.Player));
        if (nwnx?.Before() == true) { nwnx.Add("RESULT", false).After(); return; }
        bool sold = r.World.Inventory.Sell(r.Player, store, item);
        nwnx?.Add("RESULT", sold).After();
    }

    /// <summary>The store screen's identify button: make out an item the player is carrying unidentified.</summary>
    [ClientRequest("store-identify")]
    static void StoreIdentify(Request r)
    {
        if (OpenStore(r) is not { } store || r.Obj<Item>("item") is not { } item || !r.Owns(item)) return;
        var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_ITEM_PAY_TO_IDENTIFY", r.Player)?.Add("ITEM", item).Add("STORE", store);
        if (nwnx?.Before() == true) { nwnx.After(); return; }  // a plugin suppressed it: the item stays unidentified
        r.World.Inventory.Identify(r.Player, store, item);
        nwnx?.After();
    }

    [ClientRequest("store-close")]
    static void StoreClose(Request r) => r.World.Inventory.CloseStore(r.Player);

    /// <summary>The action-mode toolbar (battle mode and the like): turns a mode on or off for the character.</summary>
    [ClientRequest("action-mode")]
    static void ActionMode(Request r)
    {
        // A missing or negative mode is ignored.
        int mode = r.Int("mode", -1);
        if (mode >= 0) AbilityRequests.SetMode(r.World, r.Player, mode, r.Bool("on"));
    }

    /// <summary>
    /// The death screen's Respawn button: fires the module's <c>Mod_OnSpawnBtnDn</c> event, once, when the death
    /// panel offered a respawn.
    /// </summary>
    [ClientRequest("respawn")]
    static void Respawn(Request r)
    {
        var session = r.Player.Player;
        if (session is not { DeathPanelRespawn: true }) return;  // only the death panel offers one; no forged respawns

        // Cleared before the module event runs, so a repeated click or a request arriving during
        // the event cannot fire the respawn a second time.
        session.DeathPanelRespawn = false;
        r.World.RunEvent(r.World.Module, "Mod_OnSpawnBtnDn", new EventContext().Set("Respawner", r.Player.Id));
    }

    /// <summary>An WelleDex NUI window's control event, handed to the NUI service with its parsed payload.</summary>
    [ClientRequest("nui-event")]
    static void NuiEvent(Request r)
    {
        // An absent payload reaches the service as null.
        var payload = r.Element("payload") is { } p ? JsonFunctions.Parse(p.GetRawText()) : null;
        r.World.System<NuiService>().HandleEvent(r.Player, r.Int("token"), r.Str("type"),
            r.Str("element"), r.Int("index", -1), payload);
    }

    /// <summary>An WelleDex NUI window's bind write (<c>SetBind</c>), attributed to the player's client: "bind" names it, "value" carries the written value.</summary>
    [ClientRequest("nui-bind")]
    static void NuiBind(Request r) => r.World.System<NuiService>().ClientSetBind(
        r.Player, r.Int("token"), r.Str("bind"),
        r.Element("value") is { } value ? JsonNode.Parse(value.GetRawText()) : null,
        r.Int("index", -1));

    /// <summary>The client GUI's events, passed on to the player events.</summary>
    [ClientRequest("gui-event")]
    static void GuiEvent(Request r)
        => PlayerEvents.GuiEvent(r.World, r.Player, r.Int("type"), r.Int("integer"), r.Id("object"), r.Vec("vector"));

    /// <summary>A targeted click: the named object here, else ground (<c>GameObject.InvalidId</c> with the point).</summary>
    [ClientRequest("target")]
    static void Target(Request r)
    {
        // Only a click the game is waiting for counts; a stray click is dropped.
        if (!r.Player.AwaitingTarget) return;
        // Cleared before the target event runs, so a handler that asks for another target keeps
        // its new request instead of having it wiped afterwards.
        r.Player.AwaitingTarget = false;
        PlayerEvents.TargetSelected(r.World, r.Player, r.Id("object"), r.Vec("position"));
    }
}
