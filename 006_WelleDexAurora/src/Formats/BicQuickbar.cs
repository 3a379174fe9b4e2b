using System.Text.Json;
using WelleDex.Content;

namespace WelleDex.Aurora.Formats;

/// <summary>
/// A character's quickbar as its BIC keeps it: the list <c>QBList</c>, one struct per slot, whose
/// <c>QBObjectType</c> says what the slot holds (0 empty, 1 item, 2 spell, 3 skill, 4 feat,
/// 6 talk, 7 attack, 8 emote, 10 mode, 18 macro, 40 examine). A slot WelleDex wrote also keeps its
/// whole action in <c>WelleDexAction</c>, and the character a marker that it was saved with edits.
/// Item slots find their item by its UUID, else by where it is: the equipment slot, or the cell of
/// the inventory grid (inside a container when flagged).
/// </summary>
public static class BicQuickbar
{
    /// <summary>The number of slots: three bars of twelve.</summary>
    public const int Slots = 36;

    private const string List = "QBList";
    private const string SavedMarker = "WelleDexQBSaved";
    private const string Action = "WelleDexAction";
    /// <summary>The equipment slot of an item that isn't equipped.</summary>
    private const uint NotEquipped = 0xFFFFFFFF;
    /// <summary>The byte an absent index (-1) is stored as.</summary>
    private const byte NoIndex = 0xFF;

    /// <summary>Field names of the item a slot uses, and of the second item of a pair.</summary>
    private static readonly ItemFields Primary = new("QBItemInvSlot", "QBItemReposX", "QBItemReposY", "QBItemInCont", "QBItemUUID");
    private static readonly ItemFields Secondary = new("QBSecInvSlot", "QBSecReposX", "QBSecReposY", "QBSecInCont", "QBSecUUID");

    private sealed record ItemFields(string Slot, string X, string Y, string InContainer, string Uuid);

    /// <summary>The slots <paramref name="bic"/> keeps, or null when it keeps no quickbar. A spell
    /// slot's class index becomes the class id it points at in <c>ClassList</c>.</summary>
    public static BicQuickbarEntry[]? Read(GffStruct bic)
    {
        if (!bic.Has(List)) return null;
        var classes = bic.GetList("ClassList");
        return bic.GetList(List).Select(e =>
        {
            var classIndex = (int)e.GetInt("QBMultiClass", NoIndex);
            var paired = e.GetInt("QBPaired") != 0;
            return new BicQuickbarEntry(
                Type: (int)e.GetInt("QBObjectType"),
                Parameter: (int)e.GetInt("QBINTParam1"),
                Class: classIndex < classes.Count ? (int)classes[classIndex].GetInt("Class", -1) : -1,
                Meta: (int)e.GetInt("QBMetaType", NoIndex),
                ItemTemplate: FindItem(bic, e, Primary),
                Property: Index(e, "QBCastPropIndex"),
                // A chosen sub-property of a cast-spell property is a choice WelleDex can't offer.
                UnsupportedItemOptions: Index(e, "QBCastSubPropIdx") >= 0,
                SavedAction: SavedAction(e)!,
                SecondaryItemTemplate: paired ? FindItem(bic, e, Secondary) : null,
                Paired: paired,
                Label: e.GetString("QBLabel"),
                Command: e.GetString("QBCommandLine"));
        }).ToArray();
    }

    /// <summary>Marks <paramref name="bic"/> as saved with quickbar edits.</summary>
    public static void MarkSaved(GffStruct bic) => bic.SetByte(SavedMarker, 1);

    /// <summary>Whether <paramref name="bic"/> was saved with quickbar edits.</summary>
    public static bool HasSavedEdits(GffStruct bic) => bic.GetInt(SavedMarker) != 0;

    /// <summary>Whether the stored slot <paramref name="qbEntry"/> still points at these items:
    /// the same equipment slot, or the same grid cell when not equipped, and the same property;
    /// and a second item exactly when it is paired.</summary>
    public static bool MatchesItem(GffStruct qbEntry, BicQuickbarItem item, BicQuickbarItem? other)
    {
        if (qbEntry.GetInt("QBObjectType") != 1 || Index(qbEntry, "QBCastPropIndex") != item.Property) return false;
        if (!Matches(qbEntry, Primary, item)) return false;
        var paired = qbEntry.GetInt("QBPaired") != 0;
        return other == null ? !paired : paired && Matches(qbEntry, Secondary, other);
    }

    /// <summary>Puts <paramref name="entry"/> in slot <paramref name="i"/> of the quickbar of
    /// <paramref name="bic"/>, making the list, with empty slots, where there is none yet.</summary>
    public static void Set(GffStruct bic, int i, GffStruct entry)
    {
        var list = bic.Field(List)?.Value as List<GffStruct>;
        if (list == null)
        {
            list = new List<GffStruct>();
            bic.SetList(List, list);
        }
        while (list.Count < Math.Max(Slots, i + 1)) list.Add(Empty());
        list[i] = entry;
    }

    /// <summary>The stored form of <paramref name="slot"/>; null gives an empty slot.
    /// <paramref name="classIndex"/> is the spell's class as an index into the character's classes,
    /// <paramref name="item"/> and <paramref name="other"/> where the slot's items are.</summary>
    public static GffStruct Write(QuickbarSlot? slot, int classIndex, BicQuickbarItem? item, BicQuickbarItem? other)
    {
        var e = Empty();
        if (slot == null) return e;
        var type = slot.Kind switch
        {
            "item" => 1,
            "spell" => 2,
            "skill" => 3,
            "feat" => 4,
            "emote" => Emotes.QuickbarType,
            "mode" => 10,
            "macro" => 18,
            "command" => slot.Arg switch { "talk" => 6, "attack" => 7, "examine" => 40, _ => 0 },
            _ => 0,
        };
        e.SetByte("QBObjectType", type);
        switch (type)
        {
            case 1:
                e.SetByte("QBCastPropIndex", item?.Property ?? slot.Prop);
                if (item != null) WriteItem(e, Primary, item);
                if (slot.Paired)
                {
                    e.SetByte("QBPaired", 1);
                    if (other != null) WriteItem(e, Secondary, other);
                }
                break;
            case 2:
                e.SetInt("QBINTParam1", slot.Id);
                e.SetByte("QBMultiClass", classIndex);
                e.SetByte("QBMetaType", slot.Meta);
                break;
            case 8:
                e.SetInt("QBINTParam1", Emotes.Find(slot.Arg)?.Id ?? -1);
                break;
            case 18:
                e.SetString("QBLabel", slot.Name);
                e.SetString("QBCommandLine", slot.Text);
                break;
            case 3 or 4 or 10:
                e.SetInt("QBINTParam1", slot.Id);
                break;
        }
        e.SetString(Action, JsonSerializer.Serialize(slot));
        return e;
    }

    private static GffStruct Empty() => new GffStruct().SetByte("QBObjectType", 0);

    private static void WriteItem(GffStruct e, ItemFields f, BicQuickbarItem item)
    {
        e.SetDWord(f.Slot, item.EquipmentSlot);
        e.SetByte(f.X, item.X);
        e.SetByte(f.Y, item.Y);
        e.SetByte(f.InContainer, item.InContainer ? 1 : 0);
        if (item.Uuid.Length > 0) e.SetString(f.Uuid, item.Uuid);
    }

    private static bool Matches(GffStruct e, ItemFields f, BicQuickbarItem item)
    {
        var slot = (uint)e.GetInt(f.Slot, NotEquipped);
        if (slot != item.EquipmentSlot) return false;
        return slot != NotEquipped
            || e.GetInt(f.X) == item.X && e.GetInt(f.Y) == item.Y && e.GetInt(f.InContainer) != 0 == item.InContainer;
    }

    /// <summary>An index byte, where 0xFF (or no field) is -1.</summary>
    private static int Index(GffStruct e, string label)
    {
        var v = (int)e.GetInt(label, NoIndex);
        return v == NoIndex ? -1 : v;
    }

    private static QuickbarSlot? SavedAction(GffStruct e)
    {
        if (e.GetString(Action) is not { Length: > 0 } json) return null;
        // A saved action that can't be read leaves the slot to its stored fields.
        try { return JsonSerializer.Deserialize<QuickbarSlot>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The item struct of <paramref name="bic"/> the slot fields name: the one with its
    /// UUID, else the equipped one in its slot, else the one in its grid cell, top-level or inside
    /// a container.</summary>
    private static GffStruct? FindItem(GffStruct bic, GffStruct e, ItemFields f)
    {
        if (!e.Has(f.Slot)) return null;
        var equipped = bic.GetList("Equip_ItemList");
        var carried = bic.GetList("ItemList");
        if (e.GetString(f.Uuid) is { Length: > 0 } uuid)
        {
            var byUuid = equipped.Concat(Nested(carried))
                .FirstOrDefault(i => string.Equals(i.GetString("UUID"), uuid, StringComparison.OrdinalIgnoreCase));
            if (byUuid != null) return byUuid;
        }
        var slot = (uint)e.GetInt(f.Slot, NotEquipped);
        if (slot != NotEquipped) return equipped.LastOrDefault(i => i.StructType == slot);
        var x = e.GetInt(f.X);
        var y = e.GetInt(f.Y);
        var pool = e.GetInt(f.InContainer) != 0 ? carried.SelectMany(c => Nested(c.GetList("ItemList"))) : carried;
        return pool.FirstOrDefault(i => i.Has("Repos_PosX") && i.GetInt("Repos_PosX") == x && i.GetInt("Repos_Posy") == y);
    }

    /// <summary>Each item, then the items inside it.</summary>
    private static IEnumerable<GffStruct> Nested(IEnumerable<GffStruct> items)
    {
        foreach (var item in items)
        {
            yield return item;
            foreach (var inner in Nested(item.GetList("ItemList"))) yield return inner;
        }
    }
}
