/*
 * Restores and saves a character's quickbar. BindItems reads the saved slot entries from the
 * character's template and binds each slot to a carried or equipped item with the same template,
 * filling QuickbarItems and QuickbarSecondaryItems. Write takes the client's quickbar slots and
 * goes through them one by one, writing back only those the client edited or that already held an
 * item and are still bound. ItemLocation turns a bound item into its position as the client sees
 * it. Write skips an untouched item slot with no bound item, so untouched slots are kept only if
 * BindItems filled them first.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Content;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Persistence;

/// <summary>Saving and loading the quickbar.</summary>
public static class QuickbarPersistence
{
    /// <summary>Binds the saved item slots to the character's carried or equipped items, matched by template.</summary>
    public static void BindItems(Creature character)
    {
        // With no saved entries, both dictionaries are left as they are.
        var entries = BicQuickbar.Read(character.Template);
        if (entries == null)
            return;
        // Equipped items come before inventory, so when two items share a template, the equipped
        // one is found first and is the one bound.
        var items = Items(character.Equipment.Values.Concat(character.Inventory)).ToList();
        for (var i = 0; i < entries.Length; i++)
        {
            // Only the template is compared, so several slots naming the same template all bind to
            // the same first match.
            var item = items.FirstOrDefault(item => item.Template == entries[i].ItemTemplate);
            if (item != null)
                character.QuickbarItems[i] = item;
            // The secondary match is independent of the primary, so it can bind even when the
            // primary finds nothing.
            var secondary = items.FirstOrDefault(item => item.Template == entries[i].SecondaryItemTemplate);
            if (secondary != null)
                character.QuickbarSecondaryItems[i] = secondary;
        }
    }

    /// <summary>
    /// Walks depth-first, giving each item before the contents of its own inventory, down through
    /// nested containers.
    /// </summary>
    static IEnumerable<Item> Items(IEnumerable<Item> items)
    {
        foreach (var item in items)
        {
            yield return item;
            foreach (var inner in Items(item.Inventory))
                yield return inner;
        }
    }

    /// <summary>Writes the GUI quickbar back into the character's own quickbar. Slots the client never touched are written back untouched.</summary>
    public static void Write(World world, Creature character, GffStruct bic)
    {
        var slots = QuickbarRequests.Read(world, character, _ => {});
        if (slots == null)
            return;
        // A missing saved quickbar becomes an empty array, so own is false for every slot and only
        // edited slots get written.
        var saved = BicQuickbar.Read(character.Template) ?? Array.Empty<BicQuickbarEntry>();
        if (character.QuickbarEdits.Count > 0)
            BicQuickbar.MarkSaved(bic);
        for (var i = 0; i < slots.Length; i++)
        {
            var modified = character.QuickbarEdits.ContainsKey(i);
            var slot = slots[i];
            // Reaching the later saved[i] lookups without an edit requires own, and own already
            // checks i < saved.Length.
            var own = i < saved.Length && (saved[i].SavedAction?.Kind == "item" || saved[i] is { Type: 1, UnsupportedItemOptions: false });
            if (!modified && !own)
                continue;
            if (!modified && !character.QuickbarItems.ContainsKey(i) && !character.QuickbarSecondaryItems.ContainsKey(i))
                continue;
            var item = ItemLocation(character, i, slot);
            // The two hands, where there are two.
            var other = slot?.Paired == true ? ItemLocation(character, i, slot, true) : null;
            // An untouched slot whose location still matches its original QBList entry keeps the
            // original entry.
            if (!modified && saved[i].SavedAction == null && item != null && BicQuickbar.MatchesItem(character.Template.GetList("QBList")[i], item, other))
                continue;
            // ItemLocation returns a location only when the slot is bound, so the dictionary
            // lookups here cannot miss.
            if (item != null)
                item = item with {Uuid = world.System<PersistenceSystem>().GetUuid(character.QuickbarItems[i])};
            if (other != null)
                other = other with {Uuid = world.System<PersistenceSystem>().GetUuid(character.QuickbarSecondaryItems[i])};
            var classIndex = slot == null ? -1 : character.Classes.FindIndex(c => c.Class == slot.Class);
            // A spell slot with no class takes the first class that knows or has memorized the
            // spell id, or -1 if none does.
            if (slot is {Kind: "spell", Class: -1})
                classIndex = character.Classes.FindIndex(c => c.KnownSpells.Any(l => l.Contains(slot.Id)) || c.Memorized.Any(l => l.Any(s => s.Item1 == slot.Id)));
            BicQuickbar.Set(bic, i, BicQuickbar.Write(slot, classIndex, item, other));
        }
    }

    /// <summary>Lets the client calculate the item back from where it is now. <c>0xFFFFFFFF</c> means it isn't equipped.</summary>
    static BicQuickbarItem? ItemLocation(Creature character, int index, QuickbarSlot? slot, bool secondary = false)
    {
        var items = secondary ? character.QuickbarSecondaryItems : character.QuickbarItems;
        if (slot?.Kind != "item" || !items.TryGetValue(index, out var item) || item.IsDestroyed)
            return null;
        var equipped = EffectSystem.OwnEquipment(character);
        if (!equipped.Any(kv => kv.Value == item) && !Items(character.Inventory).Contains(item))
            return null;
        var equippedSlot = equipped.FirstOrDefault(kv => kv.Value == item).Key;
        // A key of 0 or below, including the default when the item is not equipped, becomes -1,
        // and the cast to uint turns it into 0xFFFFFFFF.
        var equippedStart = (uint)(equippedSlot > 0 ? equippedSlot : -1);
        // Only the primary item carries a property choice.
        var prop = secondary ? -1 : slot.Prop;
        if (prop >= 0)
        {
            if (prop >= item.Properties.Count)
                return null;
            // The client counts the properties with the cast-spell ones (type 15) first.
            var choice = item.Properties[prop];
            // Example: properties [A type 5, B type 15, C type 15] with prop 0 pick A, and in the
            // reordered list [B, C, A] it becomes index 2.
            prop = item.Properties
                .Where(p => p.Type == 15)
                .Concat(item.Properties.Where(p => p.Type != 15))
                .ToList()
                .IndexOf(choice);
        }
        // Negative grid positions are clamped to 0. The last flag is true for an item that is
        // neither equipped nor directly in the top inventory, that is, one inside a container.
        return new BicQuickbarItem(equippedStart, Math.Max(0, item.InvX), Math.Max(0, item.InvY), prop, "", equippedStart == uint.MaxValue && !character.Inventory.Contains(item));
    }
}
