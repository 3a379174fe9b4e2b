/*
 * Makes a world per test whose PersistenceSystem root is a new temporary folder, deleted again in
 * Dispose, with a baseitems table of two rows. The tests save through SaveGameService, then read
 * back folder names, the list of saves, screenshots and the quick-save slot, and check that a
 * refused save leaves nothing listed. The last test hands a GFF struct to
 * ObjectSerializer.Deserialize under several file type strings.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.SaveGames;

namespace WelleDex.Tests.Game;

/// <summary>
/// The save-game library of <see cref="SaveGameService"/> on a world with no module loaded,
/// whose user folder is a fresh temporary directory; and objects read back from their GFF form
/// by <see cref="ObjectSerializer.Deserialize"/>.
/// </summary>
public class SaveGameServiceTests : IDisposable
{
    /// <summary>
    /// Every temporary root made by NewWorld, deleted with its contents when the test class is
    /// disposed.
    /// </summary>
    readonly List<string> _roots = [];

    public void Dispose() => _roots.ForEach(root => Directory.Delete(root, true));

    World NewWorld()
    {
        var root = Directory.CreateTempSubdirectory("welledex-saves-").FullName;
        _roots.Add(root);
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        File.WriteAllText(Path.Combine(data, "baseitems.2da"), "2DA V2.0\n\nLabel\n0 Shortsword\n1 Longsword\n");
        var resources = new ResMan(new GamePaths(root, root));
        resources.Add(new DirectorySource(data));
        var world = new World(resources);
        // Points persistence at the temporary root, so the saves made in one test are the only
        // ones it lists.
        world.System<PersistenceSystem>().RootOverride = root;
        return world;
    }

    [Fact]
    public void SavesAreFiledBySlotAndNameAndListedBack()
    {
        var world = NewWorld();
        byte[] screen = [1, 2, 3];

        var first = SaveGameService.Save(world, "Before the gate", SaveSlotKind.Manual, screen, null);
        var second = SaveGameService.Save(world, "Inside", SaveSlotKind.Manual, null, null);
        var again = SaveGameService.Save(world, "before THE gate", SaveSlotKind.Manual, null, null);
        var quick = SaveGameService.Save(world, "", SaveSlotKind.Quick, null, null);

        // Folders are a six-digit slot and the name: the quick save keeps slot 1 as Quick Save
        // whatever name it gets, manual saves start at 2, and a name matching an earlier one
        // without regard to case reuses that slot under the new spelling.
        Assert.Equal("000002 - Before the gate", first.Folder);
        Assert.Equal("000003 - Inside", second.Folder);
        Assert.Equal("000002 - before THE gate", again.Folder);
        Assert.Equal(("000001 - Quick Save", SaveSlotKind.Quick), (quick.Folder, quick.Kind));
        Assert.Equal(quick.Folder, SaveGameService.QuickSaveFolder(world));
        // Slots 1, 2 and 3 remain, as the third manual save replaced slot 2.
        Assert.Equal(3, SaveGameService.List(world).Count);
        // The save written over took the slot without the screen it had before.
        Assert.Null(SaveGameService.ReadScreen(SaveGameService.SavesDir(world), again.Folder));
    }

    [Theory]
    [InlineData("  ", null)]               // a manual save needs a name
    [InlineData("Copy", "000009 - Gone")]  // an import folder holding no save
    public void ASaveThatCannotBeFiledIsRefused(string name, string? importFolder)
    {
        var world = NewWorld();

        // Both refusals throw before any folder is left to list.
        Assert.Throws<InvalidOperationException>(() => SaveGameService.Save(world, name, SaveSlotKind.Manual, null, importFolder));
        Assert.Empty(SaveGameService.List(world));
    }

    [Fact]
    public void AnImportedSaveIsCopiedUnderANewNameWithItsScreen()
    {
        var world = NewWorld();
        var original = SaveGameService.Save(world, "Original", SaveSlotKind.Manual, [9, 9], null);

        // The import folder is given relative, as ../ before the save's folder name; the copy
        // takes the next slot, 3, and brings the original's screen although none is passed.
        var copy = SaveGameService.Save(world, "Copy", SaveSlotKind.Manual, null, "../" + original.Folder);

        Assert.Equal("000003 - Copy", copy.Folder);
        Assert.Equal([9, 9], SaveGameService.ReadScreen(SaveGameService.SavesDir(world), copy.Folder));
    }

    [Theory]
    [InlineData("UTI ", true)]
    [InlineData("uti", true)]
    [InlineData("XYZ ", false)]
    public void AStoredItemIsReadBackByItsFileType(string type, bool read)
    {
        var world = NewWorld();
        // BaseItem 1 is the Longsword row of the baseitems table written by NewWorld.
        var head = new GffStruct(uint.MaxValue).SetInt("BaseItem", 1).SetString("Tag", "blade");

        // "UTI " and "uti" both read back as an Item carrying the struct's base item and tag; "XYZ
        // " does not.
        var item = ObjectSerializer.Deserialize(world, head, type, Location.Invalid, null, false, limbo: true);

        Assert.Equal(read, item is Item { BaseItem: 1, Tag: "blade" });
    }
}
