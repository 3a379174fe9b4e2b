using System.Text.Json;

namespace WelleDex.Content;

/// <summary>
/// Local install settings, read from config/local.json. Find uses WELLEDEX_CONFIG when it is set,
/// else walks upward from the application's base directory. LiveUserData points writes at the game's
/// own user folder; left off, they land in the sandbox folder.
/// </summary>
public sealed class LocalConfig
{
    public string GameRoot { get; set; } = "";
    public string UserRoot { get; set; } = "";
    public bool LiveUserData { get; set; }
    public string Module { get; set; } = "";
    public string Language { get; set; } = "en";
    public string? DevDisplay { get; set; }
    public string? NimTools { get; set; }

    /// <summary>Where sandbox-mode writes land: out/sandbox-userdata in a dev clone, else userdata/ beside config/.</summary>
    public string? SandboxFolder { get; private set; }

    /// <summary>Null when writes go to the live user folder, else the sandbox folder.</summary>
    public string? WriteRoot => LiveUserData ? null : SandboxFolder;

    // A project checkout is identified by its solution file; anywhere else userdata/ beside config/
    // becomes the sandbox.
    static LocalConfig WithSandbox(LocalConfig c, string configPath)
    {
        // Two levels up from the config file: C:\ow\config\local.json gives C:\ow. GetFullPath
        // comes first so a relative path still has a parent folder.
        string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(configPath))!)!;
        c.SandboxFolder = File.Exists(Path.Combine(root, "WelleDex.slnx"))
            ? Path.Combine(root, "out", "sandbox-userdata")
            : Path.Combine(root, "userdata");
        return c;
    }

    public static LocalConfig? Find(string? startDir = null)
    {
        string? env = Environment.GetEnvironmentVariable("WELLEDEX_CONFIG");
        // The variable wins only when it names an existing file. A set but missing path falls
        // through to the upward walk.
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return Load(env);
        var d = new DirectoryInfo(string.IsNullOrEmpty(startDir) ? AppContext.BaseDirectory : startDir);
        while (d != null)
        {
            string p = Path.Combine(d.FullName, "config", "local.json");
            if (File.Exists(p)) return Load(p);
            // Parent is null at the filesystem root, which ends the walk. Find returns null if no
            // config/local.json is found on the way.
            d = d.Parent;
        }
        return null;
    }

    /// <summary>
    /// The folders a game install may be in: every Steam library first, then the usual GOG
    /// folders on each fixed drive, then the Beamdog and GOG folders under the user's profile.
    /// </summary>
    static IEnumerable<string> GameFolderCandidates()
    {
        foreach (string library in SteamLibraries())
            yield return Path.Combine(library, "steamapps", "common", "Neverwinter Nights");

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // GOG keeps whatever folder the player chose, so the common spots are probed on each
        // fixed drive. A library buried deeper is not guessed for.
        foreach (string drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed)
                     .Select(d => d.RootDirectory.FullName))
        {
            yield return Path.Combine(drive, "GOG Games", "Neverwinter Nights Enhanced Edition");
            yield return Path.Combine(drive, "Program Files (x86)", "GOG Galaxy", "Games", "Neverwinter Nights Enhanced Edition");
        }

        yield return Path.Combine(appData, "Beamdog Client", "00829");
        yield return Path.Combine(home, "Beamdog Library", "00829");
        yield return Path.Combine(home, "GOG Games", "Neverwinter Nights Enhanced Edition");
    }

    static IEnumerable<string> SteamLibraries()
    {
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            // A missing key or value gives null, which the type test skips.
            if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string s)
                roots.Add(s);
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        }
        else
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            roots.Add(Path.Combine(home, ".local", "share", "Steam"));
            roots.Add(Path.Combine(home, ".steam", "steam"));
            roots.Add(Path.Combine(home, "Library", "Application Support", "Steam"));
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in roots)
        {
            // Paths are compared in full form and ignoring case, so the same folder reached by two
            // routes is yielded once. Its libraryfolders.vdf is still read.
            if (seen.Add(Path.GetFullPath(root)))
                yield return root;

            // Each further library is declared in this file as `"path"		"X:\\SteamLibrary"`.
            string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;
            foreach (string line in File.ReadLines(vdf))
            {
                string[] parts = line.Split('"').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                if (parts.Length != 2 || parts[0] != "path") continue;
                // The file writes each backslash twice, so "D:\\SteamLibrary" becomes
                // D:\SteamLibrary.
                string library = parts[1].Replace("\\\\", "\\");
                if (seen.Add(Path.GetFullPath(library)))
                    yield return library;
            }
        }
    }

    /// <summary>
    /// Linux uses ~/.local/share. Every other platform uses the Documents folder.
    /// </summary>
    static string DefaultUserFolder() => OperatingSystem.IsLinux()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Neverwinter Nights")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Neverwinter Nights");

    /// <summary>
    /// Looks for an installed game folder; null when none is found. The user folder is the
    /// game's default one and sandbox writes go to <paramref name="dataDir"/>.
    /// </summary>
    public static LocalConfig? Detect(string dataDir)
    {
        // A folder under Beamdog/GOG/Steam without the game's key file is not a game folder.
        string? gameRoot = GameFolderCandidates().FirstOrDefault(IsGameFolder);
        // Candidates are produced lazily and the first match stops the search, so later drives and
        // libraries are never probed.
        if (gameRoot == null) return null;

        return new LocalConfig { GameRoot = gameRoot, UserRoot = DefaultUserFolder(), SandboxFolder = dataDir };
    }

    /// <summary>A game folder is one whose data folder holds nwn_base.key.</summary>
    public static bool IsGameFolder(string dir)
        => File.Exists(Path.Combine(dir, "data", "nwn_base.key"));

    public static LocalConfig Load(string path)
    {
        // Case-insensitive so keys such as "gameRoot" bind to GameRoot.
        var o = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A JSON document that is just null yields the defaults. The sandbox folder always follows
        // the config file's location and is never read from the JSON.
        return WithSandbox(JsonSerializer.Deserialize<LocalConfig>(File.ReadAllText(path), o) ?? new LocalConfig(), path);
    }
}
