using System;
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic;

// Item actions shared by the classic windows: equip, use, drop, examine and the item menus.
public sealed class ClassicItems
{
    public required ClassicContext Ctx;
    public ClassicInventoryWindow Inventory;
    public ClassicStoreWindow Store;
    public ClassicBarterWindow Barter;
    public ClassicExamineItem Examine;
    public ClassicStackSplit Split;
    public ClassicConfirm Confirm;
    public ClientSession Session => Ctx.Session;
    public InventoryPanel Data => Ctx.Inventory;
    public ClassicAssets Assets => Ctx.Assets;

    /// <summary>Whether the item can be worn in the given equip slot.</summary>
    public static bool Fits(ItemEntry item, int slot) => item.Info is { } info && (info.Slots & (1 << slot)) != 0;

    private static string PrimaryVerb(ItemEntry item)
    {
        if (item.IsBag) return "open";
        // A usable item that can also be worn is equipped, not used.
        if (item.Info?.Usable == true && item.Info.Slots == 0) return "use";
        return item.Info?.Slots > 0 ? "equip" : "examine";
    }

    /// <summary>The item's default action: unequip, open, use, equip or examine.</summary>
    public void Primary(ItemEntry item)
    {
        // An equipped item is always unequipped, whatever its verb would be.
        if (item.Slot >= 0) { Session.Request("unequip", new { item = item.Id }); return; }
        switch (PrimaryVerb(item))
        {
            case "open": Inventory.OpenBag(item); break;
            case "use": Session.Request("item-use", new { item = item.Id }); break;
            case "equip": Session.Request("equip", new { item = item.Id }); break;
            default: ExamineItem(item.Id); break;
        }
    }

    public void ExamineItem(uint id) => Ctx.Examine.Examine(id);

    public void Drop(ItemEntry item) => Drop(item, new { item = item.Id });

    /// <summary>Drops an item at the ground point under the pointer.</summary>
    public void DropOnWorld(ItemEntry item)
    {
        if (Session.Area is not { } area) return;
        // The pointer is read relative to the inventory window; without a ground hit nothing
        // drops.
        if (Ctx.Interaction.PickGround(ItemDragging.Pointer(Inventory)) is not { } at) return;
        Drop(item, new { item = item.Id, area = area.Info.AreaId,
            position = new[] { at.X, at.Y, at.Z } });
    }

    private void Drop(ItemEntry item, object request)
    {
        // Plot items are never dropped, with or without confirmation.
        if (item.Info?.Plot == true) return;
        void Launch() => Session.Request("drop", request);
        // Only items worth 1000 or more ask first; an item with no Info drops at once.
        if (item.Info?.Value >= 1000) Confirm.Ask("Drop " + item.Name + " on the ground?", Launch);
        else Launch();
    }

    /// <summary>Opens the radial menu for an inventory item.</summary>
    public void ShowMenu(ItemEntry item, Vector2 at)
    {
        if (Data.Radial is not { } radial) return;
        // The sell entries are offered only when the store is open at the moment the menu opens.
        radial.OpenInventory(item, at, Data, new Func<bool>(() => Inventory.IsOpen), Drop, Split.Show, Inventory.OpenBag,
            Store is { IsOpen: true } ? x => Store.Sell(x, true) : null,
            Store is { IsOpen: true } ? Store.CanSell : null);
    }

    /// <summary>Opens a radial menu for an item with the caller's own entries; <paramref name="valid"/>
    /// decides whether the menu stays open.</summary>
    public void ShowForeignMenu(ItemEntry item, Vector2 at, Func<bool> valid, params (int At, string Label, string Icon, Action Act)[] entries)
    {
        if (Data.Radial is not { } radial) return;
        // An entry without an action shows disabled; one with an empty Icon falls back to a plain
        // entry.
        radial.OpenItemMenu(item, at, valid, () => RadialMenu.FixedRing(
            entries.Select(e => (e.At, e.Icon.Length > 0 ? RadialMenu.Icon(new() { Label = e.Label, Glyph = "bag", Disabled = e.Act is null, Act = e.Act }, e.Icon)
                : new RadialEntry { Label = e.Label, Glyph = e.Label == "Examine" ? "eye" : "bag", Disabled = e.Act is null, Act = e.Act })).ToArray()));
    }
}
