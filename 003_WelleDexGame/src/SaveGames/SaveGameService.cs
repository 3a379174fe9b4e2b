using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Persistence;

namespace WelleDex.Game.SaveGames;

/// <summary>
/// The save-game library: one folder per save under <see cref="SavesDir"/>, named
/// "NNNNNN - Name". Number 000000 is the autosave, 000001 the quick save, and manual saves
/// count up from 000002. A folder holds the world as a module archive (<c>savegame.sav</c>,
/// built by <see cref="AuroraSaveResources"/>) and, when one was taken, its screen
/// (<c>screen.tga</c>). <see cref="NativeSaveGame"/> reads both back.
/// </summary>
public static class SaveGameService
{
    /// <summary>The file the world's archive is written to inside its save folder.</summary>
    public const string ArchiveName = "savegame.sav";

    /// <summary>The screen shown for a save, as the client sent it.</summary>
    public const string ScreenName = "screen.tga";

    const int AutoNumber = 0, QuickNumber = 1, FirstManualNumber = 2;

    /// <summary>Where the world's saves live: "saves" under its user folder.</summary>
    public static string SavesDir(World world) => Path.Combine(world.System<PersistenceSystem>().UserRoot, "saves");

    /// <summary>Writes a line to the save log.</summary>
    public static void Log(string line) => Console.WriteLine(line);

    /// <summary>The world's saves, newest first.</summary>
    public static List<SaveInfo> List(World world) => List(SavesDir(world));

    /// <summary>
    /// Every save in <paramref name="dir"/>, newest first. A folder without an archive is not a
    /// save and is passed over; one whose archive cannot be read is logged and passed over.
    /// </summary>
    public static List<SaveInfo> List(string dir)
    {
        var saves = new List<SaveInfo>();
        if (!Directory.Exists(dir)) return saves;
        foreach (string folder in Directory.EnumerateDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
        {
            if (NativeSaveGame.Archive(folder) is null) continue;
            try { saves.Add(NativeSaveGame.ReadInfo(folder)); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
                or ArgumentException or IndexOutOfRangeException)
            {
                Log($"[save] {Path.GetFileName(folder)} not listed: {e.Message}");
            }
        }
        return saves.OrderByDescending(s => s.SavedAt).ToList();
    }

    /// <summary>The screen of one save in <paramref name="dir"/>; null when it has none.</summary>
    public static byte[]? ReadScreen(string dir, string folder)
    {
        string path = Path.Combine(FolderPath(dir, folder), ScreenName);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>The folder of the world's quick save; null until there is one.</summary>
    public static string? QuickSaveFolder(World world) =>
        List(world).FirstOrDefault(s => s.Kind == SaveSlotKind.Quick)?.Folder;

    /// <summary>
    /// Saves the running <paramref name="world"/> under <paramref name="name"/> into the slot of
    /// <paramref name="kind"/>; a manual save of a name already in use replaces that save. With
    /// <paramref name="importFolder"/>, the save in that folder of the library is copied instead
    /// (under its own name when <paramref name="name"/> is empty). The folder is written aside
    /// first and only then takes the slot's place.
    /// </summary>
    /// <exception cref="InvalidOperationException">A manual save without a name, or an import
    /// folder that holds no save.</exception>
    public static SaveInfo Save(World world, string name, SaveSlotKind kind, byte[]? screen, string? importFolder)
    {
        string dir = SavesDir(world);
        string? source = null;
        if (importFolder is not null)
        {
            source = FolderPath(dir, importFolder);
            if (NativeSaveGame.Archive(source) is null)
                throw new InvalidOperationException($"there is no saved game in '{Path.GetFileName(source)}'");
            if (name.Trim().Length == 0) name = NativeSaveGame.ReadInfo(source).Name;
        }
        name = CleanName(name, kind);
        string slot = $"{Number(dir, name, kind):D6} - ";
        string target = Path.Combine(dir, slot + name);

        Directory.CreateDirectory(dir);
        string aside = Path.Combine(dir, ".writing-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(aside);
        try
        {
            if (source is not null)
            {
                foreach (string file in Directory.EnumerateFiles(source))
                    File.Copy(file, Path.Combine(aside, Path.GetFileName(file)));
            }
            else
            {
                List<ErfEntry> entries = AuroraSaveResources.Build(world, warning => Log("[save] " + warning));
                File.WriteAllBytes(Path.Combine(aside, ArchiveName), Erf.Write(entries, "MOD "));
            }
            // A new screen replaces the one the copied save brought along.
            if (screen is { Length: > 0 }) File.WriteAllBytes(Path.Combine(aside, ScreenName), screen);
            // The save held in the slot before, under whatever name, gives way.
            foreach (string taken in Directory.EnumerateDirectories(dir, slot + "*").ToList())
                Directory.Delete(taken, true);
            Directory.Move(aside, target);
        }
        finally
        {
            if (Directory.Exists(aside)) Directory.Delete(aside, true);
        }
        return NativeSaveGame.ReadInfo(target);
    }

    /// <summary>
    /// Builds the world of the save in <paramref name="folder"/> of the library, over
    /// <paramref name="modulePath"/> or, when that is null, over the module
    /// <paramref name="current"/> runs. <paramref name="current"/> itself is left untouched.
    /// </summary>
    public static LoadedGame Load(World current, string folder, string? modulePath) =>
        NativeSaveGame.Load(current, FolderPath(SavesDir(current), folder),
            modulePath ?? current.Resources.ModuleSource?.Description);

    /// <summary>
    /// A save folder by name: only the last part of <paramref name="folder"/> counts, so a name
    /// never reaches outside <paramref name="dir"/>.
    /// </summary>
    static string FolderPath(string dir, string folder) => Path.Combine(dir, Path.GetFileName(folder.TrimEnd('/', '\\')));

    /// <summary>
    /// The name a save is filed under: trimmed, with characters no file name may hold turned into
    /// '_'. The autosave and quick save have a name of their own when given none.
    /// </summary>
    static string CleanName(string name, SaveSlotKind kind)
    {
        string clean = new(name.Trim().Select(ch => ch is '/' or '\\' || Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        if (clean.Length > 0) return clean;
        return kind switch
        {
            SaveSlotKind.Auto => "Auto Save",
            SaveSlotKind.Quick => "Quick Save",
            _ => throw new InvalidOperationException("a save needs a name"),
        };
    }

    /// <summary>
    /// The folder number of a save: the fixed slot of the autosave and quick save; for a manual
    /// save the number of the manual save of that name (ignoring case), else the next one free.
    /// </summary>
    static int Number(string dir, string name, SaveSlotKind kind)
    {
        if (kind == SaveSlotKind.Auto) return AutoNumber;
        if (kind == SaveSlotKind.Quick) return QuickNumber;
        int next = FirstManualNumber;
        if (!Directory.Exists(dir)) return next;
        foreach (string folder in Directory.EnumerateDirectories(dir).Select(Path.GetFileName))
        {
            if (folder is not { Length: >= 9 } || folder[6..9] != " - " || !int.TryParse(folder[..6], out int number)
                || number < FirstManualNumber) continue;
            if (folder[9..].Equals(name, StringComparison.OrdinalIgnoreCase)) return number;
            next = Math.Max(next, number + 1);
        }
        return next;
    }
}
