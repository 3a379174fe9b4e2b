/*
 * Binds the script engine's item, inventory, equipment and gold functions to the world's
 * InventorySystem, its item rules and the action queue of the executing object. Each handler reads
 * its arguments from the Call, checks that the objects exist and have the right type, and then
 * reads or writes the object or forwards the work to InventorySystem. Every path through Inv makes
 * sure the store is loaded first. Object results come back as ids, with OBJECT_INVALID in place of
 * null. Action functions only queue work on a commandable caller, and the event getters read the
 * current event's payload.
 */
using WelleDex.Game.Areas;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// Item, inventory and equipment nwscript functions.
/// </summary>
internal static class ItemFunctions
{
    // BASE_ITEM_INVALID.
    private const int BaseItemInvalid = 256;

    // OBJECT_INVALID.
    private const uint ObjectInvalid = 0x7F000000;

    // The inventory store, loaded before every use.
    private static InventorySystem Inv(Call c)
    {
        // EnsureLoaded runs on every call, so a handler never has to remember to load the store
        // before its first query.
        var s = c.World.Inventory;
        s.EnsureLoaded();
        return s;
    }

    // The object's id, or OBJECT_INVALID for none.
    private static uint IdOf(GameObject? o) => o?.Id ?? ObjectInvalid;

    // Queues the action on the executing object if it is commandable; a null
    // object queues nothing.
    private static void Enqueue(Call c, GameAction a)
    {
        var h = c.Self;
        // A missing Self or a non-commandable caller drops the action without any error, so the
        // script cannot tell that nothing was queued.
        if (h?.Commandable == true) h.Actions.Add(a);
    }

    [NwFunc("GetItemPossessor")]
    private static object Possessor(Call c)
        => (uint)(c.Obj<Item>(0) is { } i ? IdOf(Inv(c).Possessor(i, c.I(1) != 0)) : ObjectInvalid);

    [NwFunc("GetItemPossessedBy")]
    private static object PossessedBy(Call c)
        => (uint)(c.Obj(0) is { } h && InventorySystem.InventoryList(h) != null
            ? IdOf(Inv(c).FindByTag(h, c.S(1))) : ObjectInvalid);

    [NwFunc("GetFirstItemInInventory")]
    private static object FirstItem(Call c)
        => (uint)(c.Obj(0) is { } h && InventorySystem.InventoryList(h) != null
            ? IdOf(Inv(c).FirstItem(h)) : ObjectInvalid);

    [NwFunc("GetNextItemInInventory")]
    private static object NextItem(Call c)
        => (uint)(c.Obj(0) is { } h && InventorySystem.InventoryList(h) != null
            ? IdOf(Inv(c).NextItem(h)) : ObjectInvalid);

    [NwFunc("GetHasInventory")]
    private static object HasInventory(Call c) => Inv(c).HasInventory(c.Obj(0)) ? 1 : 0;

    // nItem is an inventory slot (0..17); a destroyed item reads as absent.
    [NwFunc("GetItemInSlot")]
    private static object InSlot(Call c)
    {
        int slot = c.I(0);
        var cr = c.Obj(1) as Creature;
        // Slots outside 0..17, and non-creature holders, give OBJECT_INVALID before the inventory
        // is loaded.
        if (cr == null || slot is < 0 or > 17) return ObjectInvalid;
        // The creature's inventory is loaded before Equipment is read, and EquipSlot.Bit turns the
        // slot number into the key the dictionary uses.
        Inv(c).Load(cr);
        return (uint)(cr.Equipment.TryGetValue(EquipSlot.Bit(slot), out var it) && !it.IsDestroyed
            ? it.Id : ObjectInvalid);
    }

    [NwFunc("CreateItemOnObject")]
    private static object CreateOn(Call c)
    {
        if (c.Obj(1) is not { } holder) return ObjectInvalid;
        // IdOf turns a failed creation, meaning a null result, into OBJECT_INVALID.
        return IdOf(Inv(c).CreateOn(c.S(0), holder, c.I(2, 1), c.S(3)));
    }

    // Decides against the loaded inventory and creates nothing.
    [NwFunc("GetBaseItemFitsInInventory")]
    private static object Fits(Call c)
    {
        int baseItem = c.I(0);
        GameObject? h = c.Obj(1);
        InventorySystem s = Inv(c);
        // A null holder, a negative base item or a holder with no inventory answers 0 without
        // loading anything.
        if (h == null || baseItem < 0 || !s.HasInventory(h)) return 0;
        s.Load(h);
        return s.BaseItemFits(h, baseItem) ? 1 : 0;
    }

    // Targets stay passive ids and resolve at perform time.
    [NwFunc("ActionEquipItem")]
    private static object ActionEquip(Call c)
    {
        // The item is stored as an id, so an item destroyed before the action runs is dealt with
        // when the action is performed, not here.
        Enqueue(c, new EquipItemAction { ItemId = c.O(0), Slot = c.I(1) });
        return null;
    }

    [NwFunc("ActionUnequipItem")]
    private static object ActionUnequip(Call c)
    {
        Enqueue(c, new UnequipItemAction { ItemId = c.O(0) });
        return null;
    }

    [NwFunc("ActionPickUpItem")]
    private static object ActionPickUp(Call c)
    {
        Enqueue(c, new PickUpItemAction { ItemId = c.O(0) });
        return null;
    }

    [NwFunc("ActionPutDownItem")]
    private static object ActionPutDown(Call c)
    {
        Enqueue(c, new PutDownItemAction { ItemId = c.O(0) });
        return null;
    }

    [NwFunc("ActionGiveItem")]
    private static object ActionGive(Call c)
    {
        // Give and take check now that the item and the other object exist, and queue nothing when
        // either one is missing.
        if (c.Obj<Item>(0) != null && c.Obj(1) != null)
            Enqueue(c, new TransferItemAction { ItemId = c.O(0), Other = c.O(1) });
        return null;
    }

    [NwFunc("ActionTakeItem")]
    private static object ActionTake(Call c)
    {
        if (c.Obj<Item>(0) != null && c.Obj(1) != null)
            Enqueue(c, new TransferItemAction { ItemId = c.O(0), Other = c.O(1), Take = true });
        return null;
    }

    [NwFunc("ActionUseItemOnObject")]
    private static object UseOnObject(Call c)
    {
        // Both use-item functions build the same UseItemAction and differ only in whether they set
        // Target or TargetLocation.
        Enqueue(c, new UseItemAction
        {
            ItemId = c.O(0),
            Property = c.IP(1),
            Target = c.O(2),
            SubPropertyIndex = c.I(3),
            DecrementCharges = c.I(4, 1) != 0
        });
        return null;
    }

    [NwFunc("ActionUseItemAtLocation")]
    private static object UseAtLocation(Call c)
    {
        Enqueue(c, new UseItemAction
        {
            ItemId = c.O(0),
            Property = c.IP(1),
            TargetLocation = c.L(2),
            SubPropertyIndex = c.I(3),
            DecrementCharges = c.I(4, 1) != 0
        });
        return null;
    }

    private static IEnumerable<Item> Carried(Call c, Creature cr)
        => Inv(c).AllItems(cr).Where(i => !i.IsDestroyed);

    private static void EquipBest(Call c, List<(Item, int)> choice)
    {
        // The pairs are queued in the order MostDamagingWeapon returns them, one equip action for
        // each.
        foreach (var (it, slot) in choice)
            Enqueue(c, new EquipItemAction { ItemId = it.Id, Slot = slot });
    }

    [NwFunc("ActionEquipMostDamagingMelee")]
    private static object EquipMelee(Call c)
    {
        // A caller that is not a creature queues nothing.
        if (c.Self is Creature cr)
            EquipBest(c, MostDamagingWeapon.Melee(c.World, cr, c.Obj(0), c.I(1) != 0, true));
        return null;
    }

    [NwFunc("ActionEquipMostDamagingRanged")]
    private static object EquipRanged(Call c)
    {
        if (c.Self is Creature cr)
            EquipBest(c, MostDamagingWeapon.Ranged(c.World, cr, c.Obj(0), true));
        return null;
    }

    [NwFunc("ActionEquipMostEffectiveArmor")]
    private static object EquipArmor(Call c)
    {
        if (c.Self is not Creature cr) return null;

        ItemRules r = Inv(c).Rules;
        // OrderByDescending is stable, so when two pieces have the same AC, the one that comes
        // first in AllItems wins.
        Item? best = Carried(c, cr)
            .Where(i => i.BaseItem == 16 && i.Identified)
            .OrderByDescending(r.ACValue)
            .FirstOrDefault();
        // A creature with no identified candidate keeps what it wears.
        if (best == null) return null;

        cr.Equipment.TryGetValue(2, out Item? current);
        // Strictly better than the equipped armor.
        if (!ReferenceEquals(current, best) && (current == null || r.ACValue(best) > r.ACValue(current)))
            Enqueue(c, new EquipItemAction { ItemId = best.Id, Slot = 1 });
        return null;
    }

    // An object from the event payload, or OBJECT_INVALID if it no longer exists.
    private static uint EvObj(Call c, string key)
        => (uint)(c.World.Get(c.Event.Obj(key)) is { } ? c.Event.Obj(key) : ObjectInvalid);

    [NwFunc("GetPCItemLastEquipped")]
    private static object LastEquipped(Call c) => EvObj(c, "EquippedItem");

    [NwFunc("GetPCItemLastEquippedBy")]
    private static object LastEquippedBy(Call c) => EvObj(c, "EquippedBy");

    [NwFunc("GetPCItemLastUnequipped")]
    private static object LastUnequipped(Call c) => EvObj(c, "UnequippedItem");

    [NwFunc("GetPCItemLastUnequippedBy")]
    private static object LastUnequippedBy(Call c) => EvObj(c, "UnequippedBy");

    [NwFunc("GetPCItemLastEquippedSlot")]
    private static object LastEquippedSlot(Call c)
        => c.Event.Values.TryGetValue("EquippedSlot", out var v) && v is int i ? i : -1;

    [NwFunc("GetPCItemLastUnequippedSlot")]
    private static object LastUnequippedSlot(Call c)
        => c.Event.Values.TryGetValue("UnequippedSlot", out var v) && v is int i ? i : -1;

    // The event's item, else the executing object's last cast item; a departed
    // item reads as invalid.
    [NwFunc("GetSpellCastItem")]
    private static object SpellCastItem(Call c)
    {
        // The event payload comes first. The executing object's last spell is used only when the
        // payload has no live item, and that item must also still exist in the world.
        uint id = EvObj(c, "SpellCastItem");
        return id != ObjectInvalid ? id
            : c.Self?.LastSpell?.CastItem is { } cast && c.World.Get(cast) != null ? cast
            : ObjectInvalid;
    }

    [NwFunc("GetGold")]
    private static object Gold(Call c)
        => c.Obj(0) is Creature cr ? cr.Gold : 0;

    [NwFunc("GiveGoldToCreature")]
    private static object GiveGold(Call c)
    {
        // Zero or negative amounts are ignored, so this function can never take gold away.
        if (c.Obj<Creature>(0) is not { } cr || c.I(1) <= 0) return null;
        InventorySystem inv = Inv(c);
        // The message goes out only when ChangeGold reports success and the creature is a player.
        if (inv.ChangeGold(cr, c.I(1)) && cr.IsPC)
            c.World.Output?.SendMessage(cr, c.World.TlkStringOverridden(62489).Replace("<CUSTOM0>", c.I(1).ToString()));
        return null;
    }

    [NwFunc("TakeGoldFromCreature")]
    private static object TakeGold(Call c)
    {
        int amount = c.I(0);
        if (c.Obj<Creature>(1) is not { } source || amount <= 0) return null;

        // No more than the source owns.
        int taken = Math.Min(amount, source.Gold);

        InventorySystem inv = Inv(c);
        bool plot = c.I(2) != 0;
        // With no creature running the script, the gold is removed through AddGold. With a
        // creature running it, a failed ChangeGold stops everything, so no message is sent and
        // nothing is passed on.
        if (c.Self is not Creature)
            inv.AddGold(source, -taken);
        else if (!inv.ChangeGold(source, -taken))
            return null;

        if (taken > 0 && source.IsPC)
            c.World.Output?.SendMessage(source, c.World.TlkStringOverridden(62490).Replace("<CUSTOM0>", taken.ToString()));

        // Unless destroyed, the gold goes to the creature running the script when
        // it is another creature.
        if (!plot && c.Self is Creature claimant && !ReferenceEquals(claimant, source))
            inv.ChangeGold(claimant, taken);

        return null;
    }

    [NwFunc("GetGoldPieceValue")]
    private static object Value(Call c)
        => c.Obj<Item>(0) is { } i ? Inv(c).Rules.GoldValue(i) : 0;

    // BASE_ITEM_INVALID for no item.
    [NwFunc("GetBaseItemType")]
    private static object BaseType(Call c)
        => c.Obj<Item>(0)?.BaseItem ?? BaseItemInvalid;

    [NwFunc("GetItemACValue")]
    private static object AC(Call c)
        => c.Obj<Item>(0) is { } i ? Inv(c).Rules.ACValue(i) : 0;

    [NwFunc("GetWeaponRanged")]
    private static object Ranged(Call c)
        => c.Obj<Item>(0) is { } i && Inv(c).Rules.IsRangedWeapon(i.BaseItem) ? 1 : 0;

    [NwFunc("GetIsWeaponEffective")]
    private static object WeaponEffective(Call c)
    {
        // A missing target counts as effective.
        if (c.Obj(0) is not { } target) return 1;
        ItemRules rules = Inv(c).Rules;

        int wielded = 0;
        if (c.Self is Creature cr && cr.Equipment.TryGetValue(
            c.I(1) != 0 ? 32 : 16, out var weapon))
            wielded = rules.Enhancement(weapon);
        // Enhancement above +5 maps one power step higher.
        int power = wielded <= 5 ? wielded : wielded + 1;

        int needed = 0;
        foreach (var e in target.Effects)
            if (e.Type == 7)
                needed = Math.Max(needed, e.Ints[1]);
        if (target is Creature tc)
            foreach (var item in tc.Equipment.Values)
                foreach (var p in item.Properties)
                    if (p.Type == 22)
                        needed = Math.Max(needed, p.SubType < 5 ? p.SubType + 1 : p.SubType + 2);

        // A target with no requirement, where needed is 0, is always effective.
        return needed == 0 || power >= needed ? 1 : 0;
    }

    [NwFunc("GetNumStackedItems")]
    private static object NumStacked(Call c)
        => c.Obj<Item>(0)?.StackSize ?? 0;

    [NwFunc("GetItemStackSize")]
    private static object StackSize(Call c)
        => c.Obj<Item>(0)?.StackSize ?? 0;

    [NwFunc("SetItemStackSize")]
    private static object SetStackSize(Call c)
    {
        if (c.Obj<Item>(0) is not { } i) return null;
        // The size is clamped to 1..MaxStack, so 0 becomes 1 and anything above the base item's
        // maximum becomes that maximum. Changed then tells the inventory system about the new
        // size.
        i.StackSize = Math.Clamp(c.I(1), 1, Inv(c).Rules.MaxStack(i.BaseItem));
        Inv(c).Changed(i);
        return null;
    }

    [NwFunc("GetItemCharges")]
    private static object Charges(Call c)
        => c.Obj<Item>(0)?.Charges ?? 0;

    [NwFunc("SetItemCharges")]
    private static object SetCharges(Call c)
    {
        if (c.Obj<Item>(0) is { } i)
            Inv(c).SetCharges(i, c.I(1));
        return null;
    }

    // The property is matched on the item by id.
    [NwFunc("SetItemPropertyUsesPerDayRemaining")]
    private static object SetUses(Call c)
    {
        if (c.Obj<Item>(0) is not { } i) return null;
        ItemProperty ip = c.IP(1);
        // The property passed in is used only for its Id. If the item has no property with that
        // Id, nothing happens.
        if (i.Properties.FirstOrDefault(prop => prop.Id == ip.Id) is not { } p) return null;

        int max = InventorySystem.MaxUsesPerDay(p);
        // Properties whose maximum is 0 or less are left alone.
        if (max > 0)
        {
            // Negative inputs keep their low byte, so -1 becomes 255. Positive inputs are capped,
            // so 10 with a maximum of 3 becomes 3.
            p.UsesPerDay = c.I(2) < 0 ? c.I(2) & 0xFF : Math.Min(c.I(2), max);
            Inv(c).Changed(i);
        }
        return null;
    }

    [NwFunc("GetIdentified")]
    private static object Identified(Call c)
        => c.Obj<Item>(0)?.Identified == true ? 1 : 0;

    [NwFunc("SetIdentified")]
    private static object SetIdentified(Call c)
    {
        if (c.Obj<Item>(0) is not { } i) return null;
        i.Identified = c.I(1) != 0;
        // The item is repriced after the flag changes, before anything reads its value again.
        i.Reprice();
        return null;
    }

    [NwFunc("GetDroppableFlag")]
    private static object Droppable(Call c)
        => c.Obj<Item>(0)?.Droppable == true ? 1 : 0;

    [NwFunc("SetDroppableFlag")]
    private static object SetDroppable(Call c)
    {
        // This setter and the flag setters below change only the field, with no Changed or
        // EquipmentChanged call.
        if (c.Obj<Item>(0) is { } i) i.Droppable = c.I(1) != 0;
        return null;
    }

    [NwFunc("GetStolenFlag")]
    private static object Stolen(Call c)
        => c.Obj<Item>(0)?.Stolen == true ? 1 : 0;

    [NwFunc("SetStolenFlag")]
    private static object SetStolen(Call c)
    {
        if (c.Obj<Item>(0) is { } i) i.Stolen = c.I(1) != 0;
        return null;
    }

    [NwFunc("GetItemCursedFlag")]
    private static object Cursed(Call c)
        => c.Obj<Item>(0)?.Cursed == true ? 1 : 0;

    [NwFunc("SetItemCursedFlag")]
    private static object SetCursed(Call c)
    {
        if (c.Obj<Item>(0) is { } i) i.Cursed = c.I(1) != 0;
        return null;
    }

    [NwFunc("GetPickpocketableFlag")]
    private static object Pickpocketable(Call c)
        => c.Obj<Item>(0)?.Pickpocketable == true ? 1 : 0;

    [NwFunc("SetPickpocketableFlag")]
    private static object SetPickpocketable(Call c)
    {
        if (c.Obj<Item>(0) is { } i) i.Pickpocketable = c.I(1) != 0;
        return null;
    }

    [NwFunc("GetInfiniteFlag")]
    private static object Infinite(Call c)
        => c.Obj<Item>(0)?.Infinite == true ? 1 : 0;

    [NwFunc("SetInfiniteFlag")]
    private static object SetInfinite(Call c)
    {
        if (c.Obj<Item>(0) is { } i) i.Infinite = c.I(1) != 0;
        return null;
    }

    [NwFunc("GetHiddenWhenEquipped")]
    private static object HiddenWhenEquipped(Call c)
        => c.Obj<Item>(0)?.HiddenWhenEquipped == true ? 1 : 0;

    [NwFunc("SetHiddenWhenEquipped")]
    private static object SetHiddenWhenEquipped(Call c)
    {
        if (c.Obj<Item>(0) is not { } i) return null;
        i.HiddenWhenEquipped = c.I(1) != 0;

        // An equipped item refreshes its holder's equipment.
        InventorySystem inv = Inv(c);
        // The holder's equipment is refreshed only when the item is worn by a creature, meaning
        // SlotOf gives a slot of 0 or more. Items in a bag or on the ground change only the flag.
        if (inv.Holder(i) is Creature cr && InventorySystem.SlotOf(cr, i) is { } slot && slot >= 0)
            inv.EquipmentChanged(cr, i, slot);
        return null;
    }

    // Creatures and doors read their override, usable by default.
    [NwFunc("GetUseableFlag")]
    private static object Useable(Call c)
    {
        switch (c.Obj(0))
        {
            case Placeable p:
                return p.Useable ? 1 : 0;
            case Item i:
                return i.UseableOnGround ? 1 : 0;
            case Creature or Door:
                // Creatures and doors with no stored override read as usable, which is 1.
                return Inv(c).UseableOverrides.TryGetValue(c.Obj(0)!.Id, out bool v) ? v ? 1 : 0 : 1;
            default:
                // Every other kind of object reads as 0.
                return 0;
        }
    }

    [NwFunc("SetUseableFlag")]
    private static object SetUseable(Call c)
    {
        bool on = c.I(1) != 0;
        switch (c.Obj(0))
        {
            // Static placeables ignore the setter, and object types not listed here are not
            // changed at all.
            case Placeable p when !p.Static:
                p.Useable = on;
                c.World.MarkChanged(p);
                break;
            case Item i:
                // Items change the flag without any MarkChanged call, unlike placeables, creatures
                // and doors.
                i.UseableOnGround = on;
                break;
            case Creature or Door:
                // The override is keyed by the object id, which is the same key GetUseableFlag
                // looks up.
                Inv(c).UseableOverrides[c.O(0)] = on;
                c.World.MarkChanged(c.Obj(0)!);
                break;
        }
        return null;
    }

    [NwFunc("CopyItem")]
    private static object CopyItem(Call c)
    {
        if (c.Obj<Item>(0) is not { } src) return ObjectInvalid;
        // IdOf turns a failed copy into OBJECT_INVALID.
        return IdOf(Inv(c).CopyItem(src, c.Obj(1), c.I(2) != 0));
    }

    [NwFunc("CopyItemAndModify")]
    private static object CopyAndModify(Call c)
    {
        if (c.Obj<Item>(0) is not { } src) return ObjectInvalid;
        return IdOf(Inv(c).CopyAndModify(src, c.I(1), c.I(2), c.I(3), c.I(4) != 0));
    }

    // -1 for no item.
    [NwFunc("GetItemAppearance")]
    private static object Appearance(Call c)
        => c.Obj<Item>(0) is { } i ? Inv(c).GetAppearance(i, c.I(1), c.I(2)) : -1;

    // An area, module or invalid source declines.
    [NwFunc("CopyObject")]
    private static object CopyObject(Call c)
    {
        if (c.Obj(0) is not { } src || src is Area or Module) return ObjectInvalid;
        // The tag passes through ObjectFunctions.CleanTag before the copy gets it.
        return IdOf(Inv(c).CopyObject(src, c.L(1), c.Obj(2), ObjectFunctions.CleanTag(c.S(3)), c.I(4) != 0));
    }

    // The inventory panel opens only for a player looker.
    [NwFunc("OpenInventory")]
    private static object OpenInventory(Call c)
    {
        // Nothing opens unless both arguments are creatures and the looker is a player.
        if (c.Obj<Creature>(0) is not { } who || c.Obj<Creature>(1) is not { IsPC: true } looker)
            return null;
        c.World.Output?.Notify("inventory-open", who, Inv(c).InventoryView(who), looker);
        return null;
    }

    [NwFunc("StoreCameraFacing")]
    private static object StoreCamera(Call c)
    {
        // The notice is sent only to a player running the script, and its payload is empty.
        if (c.Self is Creature cr && cr.IsPC)
            c.World.Output?.Notify("camera-store", cr, new { }, cr);
        return null;
    }
}
