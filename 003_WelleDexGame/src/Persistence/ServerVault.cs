using WelleDex.Aurora.Formats;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Game.Persistence;

/// <summary>
/// The server vault. <c>servervault</c> in the user directory, with a folder per player, and a
/// <c>playerkey.txt</c> that says whose it is.
/// </summary>
public static class ServerVault
{
    public const string LocalFolder = "local";
    public const string KeyFile = "playerkey.txt";

    /// <summary>Where this player's own characters live, and where they are written.</summary>
    public static string VaultDir(World world, Creature c)
    {
        // A creature without a player takes the name of its familiar controller. The folder keeps
        // the name's case, and with no usable name it is "local".
        var name = Sanitize((c.Player ?? c.FamiliarController)?.PlayerName ?? "", true);
        return Path.Combine(world.System<PersistenceSystem>().UserRoot, "servervault", name.Length > 0 ? name : LocalFolder);
    }

    /// <summary>A character's name, made into something safe to be a file name: lowercase letters
    /// and digits only, cut at 16 characters.</summary>
    public static string BaseFileName(World world, Creature c)
    {
        // Keeps only ASCII letters and digits, lowercased: "Ana-Lu 2" becomes "analu2".
        var name = Sanitize(c.Name.Resolve(world.Resources.Talk));
        if (name.Length > 16)
            name = name[..16];
        return name.Length > 0 ? name : "character";
    }

    /// <summary>
    /// keepCase mode drops only invalid file name characters and spaces. Both modes trim leading
    /// and trailing dots, so "..x." gives "x".
    /// </summary>
    static string Sanitize(string s, bool keepCase = false)
    {
        var chars = s.Where(ch => keepCase
            ? !Path.GetInvalidFileNameChars().Contains(ch) && ch != ' '
            : char.IsAsciiLetterOrDigit(ch)).ToArray();
        var t = new string(chars).Trim('.');
        return keepCase ? t : t.ToLowerInvariant();
    }

    /// <summary>
    /// The write folder comes first, so its files win over a same-named file under the resources
    /// user root.
    /// </summary>
    static IEnumerable<string> ReadDirs(World world, string player)
    {
        var name = Sanitize(player, true);
        if (name.Length == 0) name = LocalFolder;
        var write = Path.Combine(world.System<PersistenceSystem>().UserRoot, "servervault", name);
        yield return write;
        var real = Path.Combine(world.Resources.Paths.UserRoot, "servervault", name);
        // The comparison ignores case, so one folder reached two ways isn't read twice.
        if (!real.Equals(write, StringComparison.OrdinalIgnoreCase))
            yield return real;
    }

    /// <summary>Whether this name owns its own server vault, and the key matches if it does.
    /// An empty key passes an unclaimed folder; any other key claims it.</summary>
    public static bool ClaimFolder(World world, string player, string key)
    {
        var name = Sanitize(player, keepCase: true);
        if (name.Length == 0) name = LocalFolder;
        var dir = Path.Combine(world.System<PersistenceSystem>().UserRoot, "servervault", name);
        var file = Path.Combine(dir, KeyFile);
        // Both sides are trimmed and compared case-sensitively. The key file is looked for under
        // the write root only.
        if (File.Exists(file))
            return string.Equals(File.ReadAllText(file).Trim(), key.Trim(), StringComparison.Ordinal);
        // An empty key on an unclaimed folder passes and writes nothing, so the folder stays open
        // to the next key.
        if (key.Trim().Length == 0)
            return true;
        // The first non-empty key claims the folder, and later calls must match it.
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, key.Trim());
        return true;
    }

    /// <summary>Lists the characters, reading each one's `<c>FirstName</c>/<c>LastName</c>`, `<c>ClassList</c>`,
    /// and `<c>Portrait</c>` out of its <c>bic</c>. A file that can't be read is skipped.</summary>
    public static List<CharacterEntry> List(World world, string player)
    {
        // File names compare case-insensitively, so a character present in both folders is listed
        // once, from the first folder.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<CharacterEntry>();
        var res = world.Resources;
        var classtable = world.Resources.TwoDA("classes");
        foreach (var dir in ReadDirs(world, player))
        {
            if (!Directory.Exists(dir))
                continue;
            // Sorted so the listing order doesn't depend on the file system.
            foreach (var path in Directory.EnumerateFiles(dir, "*.bic").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var file = Path.GetFileNameWithoutExtension(path);
                if (!seen.Add(file))
                    continue;
                // Only IO and format errors skip a file; any other exception ends the listing.
                try
                {
                    var s = Gff.Read(File.ReadAllBytes(path));
                    var name = s.GetLocString("FirstName").Resolve(res.Talk) + " " + s.GetLocString("LastName").Resolve(res.Talk);
                    // Level sums the class levels: Fighter 3 and Rogue 2 list as "Fighter 3 /
                    // Rogue 2", level 5.
                    var classes = s.GetList("ClassList").Select(c => ((int)c.GetInt("Class"), (int)c.GetInt("ClassLevel"))).ToList();
                    entries.Add(new CharacterEntry
                    {
                        File = file,
                        Name = name.Trim(),
                        Classes = string.Join(" / ", classes.Select(c => $"{world.Resources.TlkString((uint)classtable.GetInt(c.Item1, "Name"))} {c.Item2}")),
                        Level = classes.Sum(c => c.Item2),
                        Portrait = s.GetString("Portrait")
                    });
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException)
                {
                }
            }
        }
        return entries;
    }

    /// <summary>Reads one of the player's characters. The file name must be a bare name.</summary>
    public static GffStruct? Load(World world, string player, string file)
    {
        // Refusing separators and ".." keeps the name to a single file inside a vault folder.
        if (file.Length == 0 || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || file.Contains(".."))
            return null;
        foreach (var dir in ReadDirs(world, player))
        {
            // As in List, the first folder holding the file wins.
            var path = Path.Combine(dir, file + ".bic");
            if (File.Exists(path))
                return Gff.Read(File.ReadAllBytes(path));
        }
        return null;
    }

    /// <summary>Puts the character in its own vault directory. The file name is chosen at the
    /// first save, from the name as it then is, and kept afterwards.</summary>
    public static string Export(World world, Creature c)
    {
        // When c has a player, that player's creature is saved in its place.
        c = c.Player?.PlayerCreature ?? c;
        var nwnx = NwnxEvent.Begin(world, "NWNX_ON_SERVER_CHARACTER_SAVE", c);
        // A handler that skips the save still gets After, and the caller gets "" instead of a
        // path.
        if (nwnx?.Before() == true)
        {
            nwnx.After();
            return "";
        }
        // From here on, After runs on every exit, including a throw.
        using var dispose = new NwnxEvent.AfterScope(nwnx);
        var persistence = world.System<PersistenceSystem>();
        var dir = VaultDir(world, c);
        Directory.CreateDirectory(dir);
        var uuid = persistence.GetUuid(c);
        // Renaming the character later keeps writing to the same file.
        if (c.VaultFile.Length == 0)
            c.VaultFile = ChooseFileName(world, c, dir, uuid);
        var obj = ObjectSerializer.CreatureGff(world, c, uint.MaxValue, true, false);
        var path = Path.Combine(dir, c.VaultFile + ".bic");
        // The data goes to a temporary file that is then moved over, so a failed write leaves the
        // old .bic intact.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, Gff.Write(obj, "BIC "));
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    /// <summary>Another character in the same folder already using this file, under another uuid,
    /// makes this one a new file: the base name, truncated to make room, with a number on the end.</summary>
    static string ChooseFileName(World world, Creature c, string dir, string uuid)
    {
        var name = BaseFileName(world, c);
        for (var n = 0; n < 1000; n++)
        {
            // The number replaces trailing characters to keep 16 in all: n 1–9 keeps 15, 10–99
            // keeps 14, 100–999 keeps 13. For example, "abcdefghijklmnop" with n 12 gives
            // "abcdefghijklmn12".
            var candidate = n == 0 ? name : name[..Math.Min(name.Length, 15 - (int)Math.Log10(n))] + n;
            var path = Path.Combine(dir, candidate + ".bic");
            if (!File.Exists(path))
                return candidate;
            // A file that can't be read counts as taken.
            try
            {
                // A file holding the same uuid belongs to this character and is reused.
                var other = Gff.Read(File.ReadAllBytes(path)).GetString("UUID");
                if (other.Equals(uuid, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
            }
        }
        // When all 1000 candidates are taken, the base name is used.
        return name;
    }
}
