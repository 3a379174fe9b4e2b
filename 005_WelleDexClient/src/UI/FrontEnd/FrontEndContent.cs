/*
 * Shared, stateless-looking helpers for the front end that really hold two pieces of static state:
 * a background task that reads the base install, and a cache of load-screen images. Begin starts
 * that task, and views then poll Base or await BaseAsync, so before Begin runs both yield null.
 * FindModules lists module packagings cheaply, and Describe later opens one and fills in its
 * details. LoadScreen picks a loadscreens 2DA row from a module's LoadScreen and Tileset, and
 * LoadScreenShots and Texture turn the chosen resref into textures. Hint and the Format helpers
 * produce display strings.
 */
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>
/// Sources the front-end's views draw from. The base install is read once for the whole menu
/// rather than per view: what it provides depends only on where it is.
///
/// This is presentation assistance, not a source of truth - the module list, the loading screens,
/// the hints. A view that asks for any of it and is handed nothing still works.
/// </summary>
public static class FrontEndContent
{
    /// <summary>
    /// Null until the first Begin; after that every caller shares this one task.
    /// </summary>
    private static Task<ClientContent>? _base;
    public static GamePaths? Paths { get; private set; }

    /// <summary>
    /// Starts reading the base install off the main thread. Safe to call again: the first call
    /// wins, so any view may ask for it before the window is shown.
    /// </summary>
    public static void Begin(GamePaths paths)
    {
        // Later calls return here without replacing the task, so Paths keeps the value from the
        // first call.
        if (_base is not null) return;
        Paths = paths;
        _base = Task.Run(() =>
        {
            try
            {
                // No module or hak resources are passed, so this content reflects only the base
                // install.
                return new ClientContent(ResMan.ForClient(paths, [], null));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                GD.PrintErr($"[frontend] base resources: {ex.Message}");
                // Only these three failure types are caught and turned into a null result; any
                // other exception faults the task, which leaves Base null and makes awaiting
                // BaseAsync rethrow.
                return null;
            }
        });
    }

    /// <summary>The base install's content, or null while it is still reading (or could not be).</summary>
    public static ClientContent? Base => _base is { IsCompletedSuccessfully: true } t ? t.Result : null;

    /// <summary>
    /// Before Begin this is an already completed task holding null, so an awaiting view continues
    /// at once.
    /// </summary>
    public static Task<ClientContent?> BaseAsync => _base ?? Task.FromResult<ClientContent?>(null);

    /// <summary>
    /// A row above 1 with a picture is used as is; otherwise a row is picked from those whose
    /// tileset matches, then from any row with a picture. Rows 0 and 1 are never chosen. Casting
    /// the seed to uint keeps the index in range for negative seeds: seed -1 with three candidates
    /// gives 4294967295 % 3 = 0.
    /// </summary>
    public static string LoadScreen(ResMan rm, int row, string tileset, int seed)
    {
        var table = rm.TwoDA("loadscreens");
        if (row > 1)
        {
            var named = table.Get(row, "BMPResRef");
            if (!string.IsNullOrEmpty(named)) return named;
        }
        var candidates = new List<int>();
        for (var r = 2; r < table.RowCount; r++)
        {
            if (table.Get(r, "BMPResRef").Length == 0) continue;
            if (string.Equals(table.Get(r, "TileSet"), tileset, StringComparison.OrdinalIgnoreCase)) candidates.Add(r);
        }
        if (candidates.Count == 0)
            for (var r = 2; r < table.RowCount; r++)
                if (table.Get(r, "BMPResRef").Length > 0) candidates.Add(r);
        // An empty result means the table has no usable picture at all.
        return candidates.Count == 0 ? "" : table.Get(candidates[(int)((uint)seed % (uint)candidates.Count)], "BMPResRef");
    }

    public static Texture2D? Texture(ClientContent? content, string resref)
    {
        if (content is null || resref.Length == 0) return null;
        var entry = content.Textures.Get(resref);
        if (entry is null) return null;
        // Entries stored upside down come back as a new flipped texture on every call; the others
        // return the stored texture itself.
        if (!entry.FlipV) return entry.Texture;
        var image = entry.Texture.GetImage();
        if (image is null) return entry.Texture;
        // Godot's Image cannot flip compressed data, so the image is decompressed first.
        if (image.IsCompressed()) image.Decompress();
        image.FlipY();
        return ImageTexture.CreateFromImage(image);
    }

    private static readonly Dictionary<string, List<Texture2D>> Shots = new(StringComparer.OrdinalIgnoreCase);

    public static List<Texture2D> LoadScreenShots(ClientContent? content, string resref)
    {
        if (content is null || resref.Length == 0) return [];
        // The cache is keyed only by resref, case-insensitively, and empty results are stored as
        // well, so a resref that found nothing is never looked up again. A null content or an
        // empty resref returns early and is not cached.
        if (Shots.TryGetValue(resref, out var cached)) return cached;
        var result = new List<Texture2D>();
        var entry = content.Textures.Get(resref);
        if (entry is not null)
        {
            var image = entry.Texture.GetImage();
            if (image is not null)
            {
                if (image.IsCompressed()) image.Decompress();
                if (entry.FlipV) image.FlipY();
                // Mipmaps are dropped before cutting so GetRegion works on the base level alone;
                // Shot builds new ones for each piece.
                image.ClearMipmaps();
                // A 512x512 image whose margins are dark carries two panels and is cut into them;
                // anything else is kept whole.
                if (image.GetWidth() == 512 && image.GetHeight() == 512
                    && Dark(image, 490, 20, 20, 210) && Dark(image, 2, 282, 22, 200))
                {
                    // The top panel starts at (3,3) and the bottom one is shifted right to
                    // (35,261); both crops stay inside the 512x512 image.
                    result.Add(Shot(image.GetRegion(new Rect2I(3, 3, 477, 248))));
                    result.Add(Shot(image.GetRegion(new Rect2I(35, 261, 473, 246))));
                }
                else result.Add(Shot(image));
            }
        }
        Shots[resref] = result;
        return result;
    }

    private static Texture2D Shot(Image image)
    {
        // Generates mipmaps on the image it is given, changing it in place, then wraps it in a new
        // texture.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Whether the region, sampled on a sparse grid, is close to black on average.
    /// </summary>
    private static bool Dark(Image image, int x, int y, int w, int h)
    {
        // For the 20x210 strip at (490,20), every third column and every fourth row is read: 7
        // columns by 53 rows, or 371 samples.
        float sum = 0f;
        var n = 0;
        for (var j = y; j < y + h; j += 4)
            for (var i = x; i < x + w; i += 3)
            {
                var c = image.GetPixel(i, j);
                sum += c.R + c.G + c.B;
                n++;
            }
        // Requires the mean channel value below 0.05 on Godot's 0 to 1 scale; an empty region
        // counts as not dark.
        return n > 0 && sum / (n * 3) < 0.05f;
    }

    public static string Hint(ResMan rm, bool campaign, Random? random = null)
    {
        var hints = rm.TwoDA("loadhints");
        var hintRows = new List<int>();
        for (var r = 0; r < hints.RowCount; r++)
            if (hints.GetInt(r, "HINT", -1) > 0 && (campaign || hints.GetInt(r, "CAMPAIGNONLY", 0) == 0))
                hintRows.Add(r);
        if (hintRows.Count == 0) return "";
        // Without a supplied generator the shared one is used, so tests can pass a seeded Random
        // to get a repeatable choice.
        var row = hintRows[(random ?? Random.Shared).Next(hintRows.Count)];
        // The chosen hint has its markup removed by NwnText.Strip and is then trimmed.
        return NwnText.Strip(rm.TlkString((uint)hints.GetInt(row, "HINT", 0))).Trim();
    }

    /// <summary>One entry per module packaging; <see cref="Describe"/> fills one in when it is first shown.</summary>
    public sealed class ModuleInfo
    {
        /// <summary>
        /// A module folder or a packed module file; FileName trims trailing slashes first, so a
        /// folder path ending in '/' still yields its folder name.
        /// </summary>
        public required string Path;
        public required string Group;
        public string FileName => System.IO.Path.GetFileNameWithoutExtension(Path.TrimEnd('/', '\\'));
        /// <summary>
        /// Matches the group label assigned in FindModules, so the two strings must stay the same.
        /// </summary>
        public bool Official => Group == "Official campaign";
        public string Title => Name.Length > 0 ? Name : FileName;

        public string Name = "";
        public string Description = "";
        public string EntryArea = "";
        public string Tileset = "";
        public string MinVersion = "";
        public int LoadScreen;
        public List<string> Haks = [];
        public List<string> MissingHaks = [];
        public int AreaCount;
        public long SizeBytes;
        /// <summary>
        /// Read marks that Describe has run; Readable is set only when it succeeded.
        /// </summary>
        public bool Read;
        public bool Readable;
    }
    public static List<ModuleInfo> FindModules(GamePaths paths)
    {
        // Result order is folders that contain module.ifo, then .mod files, each sorted
        // case-insensitively, then the campaign files in CampaignOrder.
        var result = new List<ModuleInfo>();
        var inst = System.IO.Path.Combine(paths.UserRoot, "modules");
        if (System.IO.Directory.Exists(inst))
        {
            foreach (var d in System.IO.Directory.EnumerateDirectories(inst).Where(d => System.IO.File.Exists(System.IO.Path.Combine(d, "module.ifo"))).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                result.Add(new ModuleInfo { Path = d, Group = "Your modules" });
            foreach (var f in System.IO.Directory.EnumerateFiles(inst, "*.mod").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                result.Add(new ModuleInfo { Path = f, Group = "Your modules" });
        }
        var camp = System.IO.Path.Combine(paths.GameRoot, "data", "nwm");
        if (System.IO.Directory.Exists(camp))
            foreach (var f in System.IO.Directory.EnumerateFiles(camp, "*.nwm").OrderBy(CampaignOrder))
                result.Add(new ModuleInfo { Path = f, Group = "Official campaign" });
        return result;
    }
    private static string CampaignOrder(string path)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        // Builds a sort key: Prelude first as "0", then "1"+name for chapters and "2"+name for XP1
        // files, then everything else as "3"+name. "Chapter2" becomes "1Chapter2" and so sorts
        // ahead of any XP1 file.
        return name.StartsWith("Prelude") ? "0" : name.StartsWith("Chapter") ? "1" + name : name.StartsWith("XP1") ? "2" + name : "3" + name;
    }
    public static void Describe(ModuleInfo m, GamePaths paths, TalkTable? talk)
    {
        if (m.Read) return;
        // Marked before reading, so a module that failed is not retried on later calls.
        m.Read = true;
        try
        {
            var isDir = Directory.Exists(m.Path);
            // For a folder, only the files directly inside it are counted; subfolders are left
            // out.
            m.SizeBytes = isDir ? new DirectoryInfo(m.Path).EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(f => f.Length) : new FileInfo(m.Path).Length;
            IResourceSource source = isDir ? new DirectorySource(m.Path) : new ErfSource(m.Path);
            // Packed sources may hold an open file; the using disposes the source only when it is
            // IDisposable.
            using var disposable = source as IDisposable;
            var ifo = Gff.Read(source.Read(ResKey.Of("module", ResType.Ifo)) ?? []);
            m.Name = NwnText.Strip(ifo.GetLocString("Mod_Name").Resolve(talk)).Trim();
            m.Description = NwnText.Strip(ifo.GetLocString("Mod_Description").Resolve(talk)).Trim();
            m.Haks = [.. ResMan.ModuleHaks(ifo)];
            // A hak counts as missing when no file exists at the path paths.Hak gives for its
            // name.
            m.MissingHaks = m.Haks.Where(h => !File.Exists(paths.Hak(h))).ToList();
            m.EntryArea = ifo.GetString("Mod_Entry_Area");
            m.AreaCount = ifo.GetList("Mod_Area_list").Count;
            m.MinVersion = ifo.GetString("Mod_MinGameVer");
            // The entry area's ARE record supplies the LoadScreenID and Tileset that LoadScreen
            // later uses to choose a picture.
            if (m.EntryArea.Length > 0)
            {
                var are = source.Read(ResKey.Of(m.EntryArea, ResType.Are));
                if (are is not null)
                {
                    var a = Gff.Read(are);
                    m.LoadScreen = (int)a.GetInt("LoadScreenID");
                    m.Tileset = a.GetString("Tileset");
                }
            }
            m.Readable = true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            // The error message replaces the description shown to the user; Readable stays false.
            m.Description = $"This module could not be read: {ex.Message}";
        }
    }
    /// <summary>
    /// Returns null when the base talk table file is absent, and callers such as Describe accept a
    /// null table.
    /// </summary>
    public static TalkTable? BaseTalk(GamePaths paths) =>
        File.Exists(paths.BaseTlk) ? new TalkTable(File.ReadAllBytes(paths.BaseTlk)) : null;

    /// <summary>
    /// Uses 1024-based units: 1,500,000 bytes gives "1.4 MB", and 500 bytes rounds down to 0 KB and
    /// is raised to "1 KB".
    /// </summary>
    public static string FormatSize(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB"
        : bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):0.#} MB"
        : $"{Math.Max(1, bytes / (1L << 10))} KB";

    public static string FormatPlayTime(double seconds)
    {
        // Negative input is clamped to zero; 3725 seconds gives "1h 02m", and 30 seconds gives
        // "1m" because of the one-minute floor.
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes:00}m" : $"{Math.Max(1, span.Minutes)}m";
    }

    public static string FormatAgo(DateTime when)
    {
        // Compared against local time, so a UTC value would be off by the zone offset; a time in
        // the future gives a negative delta and shows as "just now".
        var delta = DateTime.Now - when;
        // A delta of 26 hours gives TotalDays 1.08 and shows "yesterday"; from 30 days on the date
        // is printed using the current culture's month names.
        return delta.TotalMinutes < 1 ? "just now" : delta.TotalHours < 1 ? $"{(int)delta.TotalMinutes} min ago"
            : delta.TotalDays < 1 ? $"{(int)delta.TotalHours} h ago" : delta.TotalDays < 2 ? "yesterday"
            : delta.TotalDays < 30 ? $"{(int)delta.TotalDays} days ago" : when.ToString("d MMM yyyy");
    }

    public static Texture2D? Tga(byte[]? data)
    {
        // A TGA header alone is 18 bytes, so data of that length or shorter cannot hold any
        // pixels.
        if (data is null || data.Length <= 18) return null;
        var image = new Image();
        if (image.LoadTgaFromBuffer(data) != Error.Ok) return null;
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
}
