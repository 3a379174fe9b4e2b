/*
 * Tests that quickbar slots written into a character's GFF struct survive a GFF write and read,
 * and resolve back to the items they name. Character() builds a small character with one class, a
 * sword equipped in slot 16, and an inventory holding a potion at (2,3) and a bag at (0,0) whose
 * own item list holds a wand at (1,1). BicQuickbar.Write turns a QuickbarSlot plus item places
 * into an entry, Set stores it at a bar position, and Read rebuilds the whole bar. The tests show
 * that items are looked up by UUID first and by place second, and that MatchesItem compares a
 * stored entry with candidate item places.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Content;

namespace WelleDex.Tests.Aurora;

public class BicQuickbarTests
{
    /// <summary>
    /// Equipment slot given to items that sit in the inventory grid, as the potion below does.
    /// </summary>
    const uint NotEquipped = 0xFFFFFFFF;

    /// <summary>
    /// The equipped sword's struct type 16 matches Sword's equipment slot; inventory structs carry
    /// their list index as struct type.
    /// </summary>
    static GffStruct Character() => new GffStruct()
        .SetList("ClassList", [new GffStruct(2).SetInt("Class", 10)])
        .SetList("Equip_ItemList", [new GffStruct(16).SetString("Tag", "sword").SetString("UUID", "u-main")])
        .SetList("ItemList",
        [
            new GffStruct(0).SetString("Tag", "potion").SetWord("Repos_PosX", 2).SetWord("Repos_Posy", 3),
            new GffStruct(1).SetString("Tag", "bag").SetWord("Repos_PosX", 0).SetWord("Repos_Posy", 0)
                .SetList("ItemList", [new GffStruct(0).SetString("Tag", "wand").SetWord("Repos_PosX", 1).SetWord("Repos_Posy", 1)]),
        ]);

    /// <summary>
    /// The equipped sword: slot 16, no grid place, property -1 and a UUID matching the
    /// Equip_ItemList entry.
    /// </summary>
    static readonly BicQuickbarItem Sword = new(16, 0, 0, -1, "u-main");
    /// <summary>
    /// The potion at inventory place (2,3), with an empty UUID, so only its place can find it.
    /// </summary>
    static readonly BicQuickbarItem Potion = new(NotEquipped, 2, 3, -1, "");

    [Fact]
    public void QuickbarWrittenIntoACharacterIsReadBack()
    {
        var bic = Character();
        BicQuickbar.Set(bic, 0, BicQuickbar.Write(new QuickbarSlot { Kind = "spell", Id = 100, Class = 10, Meta = 1 }, 0, null, null));
        // A paired item slot: the sword is the primary item and the potion the secondary one.
        BicQuickbar.Set(bic, 1, BicQuickbar.Write(new QuickbarSlot { Kind = "item", Paired = true, Item = 7, SecondaryItem = 8 }, -1, Sword, Potion));
        BicQuickbar.Set(bic, 2, BicQuickbar.Write(new QuickbarSlot { Kind = "macro", Name = "Greet", Text = "/s hello" }, -1, null, null));
        // The sixth argument marks the item as inside a container, so place (1,1) resolves to the
        // wand in the bag rather than a top-level item.
        BicQuickbar.Set(bic, 4, BicQuickbar.Write(new QuickbarSlot { Kind = "item", Prop = 2 }, -1, new BicQuickbarItem(NotEquipped, 1, 1, 2, "", true), null));
        // Called before writing, so the saved-edits mark is part of what round-trips.
        BicQuickbar.MarkSaved(bic);

        // Writes to BIC bytes and reads them back, so every assertion checks what was persisted.
        bic = Gff.Read(Gff.Write(bic, Gff.BicType));
        var entries = BicQuickbar.Read(bic)!;

        Assert.True(BicQuickbar.HasSavedEdits(bic));
        // Read returns all 36 bar positions even though only four were set.
        Assert.Equal(36, entries.Length);
        Assert.Equal((2, 100, 10, 1), (entries[0].Type, entries[0].Parameter, entries[0].Class, entries[0].Meta));
        Assert.Equal(("spell", 10), (entries[0].SavedAction.Kind, entries[0].SavedAction.Class));

        Assert.Equal(1, entries[1].Type);
        Assert.True(entries[1].Paired);
        // Assert.Same shows the template is the struct in the character's own list, not a copy.
        Assert.Same(bic.GetList("Equip_ItemList")[0], entries[1].ItemTemplate);
        Assert.Same(bic.GetList("ItemList")[0], entries[1].SecondaryItemTemplate);
        Assert.Equal((7u, 8u), (entries[1].SavedAction.Item, entries[1].SavedAction.SecondaryItem));

        Assert.Equal((18, "Greet", "/s hello"), (entries[2].Type, entries[2].Label, entries[2].Command));
        // Position 3 was never set, so it reads as type 0 with no saved action.
        Assert.Equal(0, entries[3].Type);
        Assert.Null(entries[3].SavedAction);
        Assert.Equal("wand", entries[4].ItemTemplate!.GetString("Tag"));
        Assert.Equal(2, entries[4].Property);
        Assert.False(entries[4].UnsupportedItemOptions);
    }

    [Fact]
    public void ACharacterWithoutAQuickbarHasNone()
    {
        var bic = Character();
        // With no QBList in the struct, Read gives null rather than an empty bar.
        Assert.Null(BicQuickbar.Read(bic));
        Assert.False(BicQuickbar.HasSavedEdits(bic));
    }

    [Fact]
    public void AnItemIsFoundByItsUuidBeforeItsPlace()
    {
        var bic = Character();
        // Slot 32 holds nothing, yet the matching UUID still finds the sword.
        BicQuickbar.Set(bic, 0, BicQuickbar.Write(new QuickbarSlot { Kind = "item" }, -1, Sword with { EquipmentSlot = 32 }, null));
        // With the UUID emptied, the lookup falls back to slot 32 and finds no item.
        BicQuickbar.Set(bic, 1, BicQuickbar.Write(new QuickbarSlot { Kind = "item" }, -1, Sword with { EquipmentSlot = 32, Uuid = "" }, null));
        var entries = BicQuickbar.Read(bic)!;
        Assert.Equal("sword", entries[0].ItemTemplate!.GetString("Tag"));
        Assert.Null(entries[1].ItemTemplate);
    }

    [Fact]
    public void AGameWrittenSlotHasNoSavedActionAndMayHaveUnsupportedOptions()
    {
        // Raw QBList entries as the game stores them; the first refers to slot 16 and sets a
        // sub-property index, which Read reports as UnsupportedItemOptions.
        var bic = Character().SetList("QBList",
        [
            new GffStruct().SetByte("QBObjectType", 1).SetDWord("QBItemInvSlot", 16).SetByte("QBCastPropIndex", 0).SetByte("QBCastSubPropIdx", 3),
            new GffStruct().SetByte("QBObjectType", 4).SetInt("QBINTParam1", 42),
        ]);
        var entries = BicQuickbar.Read(bic)!;
        Assert.True(entries[0].UnsupportedItemOptions);
        Assert.Equal("sword", entries[0].ItemTemplate!.GetString("Tag"));
        Assert.Equal((4, 42), (entries[1].Type, entries[1].Parameter));
        Assert.All(entries, e => Assert.Null(e.SavedAction));
    }

    /// <summary>
    /// Each row compares a candidate pair with an entry stored for Sword and Potion: only an empty
    /// primary UUID still matches, while a changed place, container flag, equipment slot or
    /// property, or a missing secondary, does not.
    /// </summary>
    public static TheoryData<BicQuickbarItem, BicQuickbarItem?, bool> Matches => new()
    {
        { Sword, Potion, true },
        { Sword with { Uuid = "" }, Potion, true },
        { Sword, Potion with { X = 4 }, false },
        { Sword, Potion with { InContainer = true }, false },
        { Sword with { EquipmentSlot = 32 }, Potion, false },
        { Sword with { Property = 1 }, Potion, false },
        { Sword, null, false },
    };

    [Theory]
    [MemberData(nameof(Matches))]
    public void AStoredSlotMatchesOnlyTheSameItemPlaces(BicQuickbarItem item, BicQuickbarItem? other, bool matches)
    {
        var entry = BicQuickbar.Write(new QuickbarSlot { Kind = "item", Paired = true }, -1, Sword, Potion);
        Assert.Equal(matches, BicQuickbar.MatchesItem(entry, item, other));
    }
}
