/*
 * Implements the "Util" group of NWNX calls, each a static handler bound by its attribute that
 * pops arguments from an NwnxCall, reads or changes the world, the script host or the registry,
 * and pushes results back. The handlers pop in a fixed order, so reordering pops shifts every
 * later argument. GetFirstResRef and GetNextResRef share an iterator kept on the registry, so a
 * first call must come before the next calls. The file helpers all resolve paths through FileIn
 * inside a resource directory, and only the package under the user directory's "nwnx" folder is
 * ever written or cleaned. Changes to compiled scripts also drop cached copies so later runs load
 * the new files.
 */
using System.IO;
using System.Numerics;
using System.Text.RegularExpressions;

using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using static WelleDex.Aurora.Text;
using WelleDex.Game.Areas;
using WelleDex.Game.Conversations;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Compiler;
using WelleDex.Game.Scripting.Functions;

namespace WelleDex.Game.Nwnx.Plugins;

internal static class UtilPlugin
{
    /// <summary>
    /// Plugin name shared by every NwnxFunc attribute in this class.
    /// </summary>
    private const string P = "Util";

    [NwnxFunc(P, "GetCurrentScriptName")]
    private static void CurrentScriptName(NwnxCall n)
    {
        // Level 0 is the innermost running script; each higher level steps one frame outward.
        var level = n.PopInt();
        var running = n.Host?.VM.Running;
        // With three running scripts, level 0 gives index 2 and level 2 gives index 0, while level
        // 3 gives -1 and yields an empty name.
        var index = (running?.Count ?? 0) - 1 - level;
        n.Push(running != null && index >= 0 && index < running.Count ? running[index].Program.Name : "");
    }

    [NwnxFunc(P, "GetAsciiTableString")]
    private static void AsciiTable(NwnxCall n)
    {
        // Position i holds byte i, so the decoded string has 256 characters in code order.
        var bytes = new byte[256];
        // Slot 0 holds a space (32) rather than a zero byte.
        bytes[0] = 32;
        for (var i = 1; i < 256; i++) bytes[i] = (byte)i;
        n.Push(Windows1252.GetString(bytes));
    }

    [NwnxFunc(P, "Hash")]
    private static void Hash(NwnxCall n) => n.Push(MiscFunctions.HashString(n.PopString()));

    /// <summary>
    /// Null when no module source is set; callers then fall back to 0 or an empty string.
    /// </summary>
    private static string? ModulePath(World w) => w.Resources.ModuleSource?.Description;

    [NwnxFunc(P, "GetModuleMtime")]
    private static void ModuleMtime(NwnxCall n)
    {
        var path = ModulePath(n.World);
        // A missing path yields 0; the write time is taken as UTC and truncated to whole Unix
        // seconds in an int.
        n.Push(path != null && (File.Exists(path) || Directory.Exists(path))
            ? (int)new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds()
            : 0);
    }

    [NwnxFunc(P, "GetModuleFile")]
    private static void ModuleFile(NwnxCall n)
    {
        var path = ModulePath(n.World);
        // Trailing slashes are trimmed first so a directory-backed module still yields its folder
        // name rather than an empty string.
        n.Push(path != null ? Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\')) : "");
    }

    [NwnxFunc(P, "GetModuleTlkFile")]
    private static void ModuleTlk(NwnxCall n)
        => n.Push(n.World.Module.Ifo.GetString("Mod_CustomTlk", ""));

    [NwnxFunc(P, "GetCustomToken")]
    private static void CustomToken(NwnxCall n)
    {
        var token = n.PopInt();
        // Token numbers of zero or below, and unset tokens, give an empty string.
        n.Push(token > 0 ? n.World.System<ConversationService>().CustomTokens.GetValueOrDefault(token, "") : "");
    }

    public static string StripColors(string s)
        => Regex.Replace(s, @"<c.{3}>|</c>", "", RegexOptions.Singleline);

    [NwnxFunc(P, "StripColors")]
    private static void Strip(NwnxCall n) => n.Push(StripColors(n.PopString()));

    [NwnxFunc(P, "IsValidResRef")]
    private static void IsValidResRef(NwnxCall n)
    {
        var resRef = n.PopString();
        var type = (ushort)n.PopInt();
        // An empty name returns false without asking the resource manager.
        n.Push(resRef.Length > 0 && n.World.Resources.Contains(resRef, type));
    }

    [NwnxFunc(P, "GetEnvironmentVariable")]
    private static void EnvVar(NwnxCall n) => n.Push(n.Registry.EnvironmentVariable(n.PopString()) ?? "");

    [NwnxFunc(P, "GetMinutesPerHour")]
    private static void GetMinutesPerHour(NwnxCall n) => n.Push(n.World.Clock.MinutesPerHour);

    [NwnxFunc(P, "SetMinutesPerHour")]
    private static void SetMinutesPerHour(NwnxCall n)
    {
        var v = n.PopInt();
        // Zero or negative values are ignored, keeping the clock's current rate.
        if (v > 0) n.World.Clock.MinutesPerHour = v;
    }

    [NwnxFunc(P, "GetDawnHour")]
    private static void GetDawn(NwnxCall n) => n.Push(n.World.Clock.DawnHour);

    [NwnxFunc(P, "GetDuskHour")]
    private static void GetDusk(NwnxCall n) => n.Push(n.World.Clock.DuskHour);

    [NwnxFunc(P, "SetDawnHour")]
    private static void SetDawn(NwnxCall n)
    {
        var v = n.PopInt();
        // Only hours 0 through 23 are accepted; anything else leaves the dawn hour unchanged.
        if (v is >= 0 and <= 23) n.World.Clock.DawnHour = v;
    }

    [NwnxFunc(P, "SetDuskHour")]
    private static void SetDusk(NwnxCall n)
    {
        var v = n.PopInt();
        // Same range check as SetDawnHour.
        if (v is >= 0 and <= 23) n.World.Clock.DuskHour = v;
    }

    [NwnxFunc(P, "EncodeStringForURL")]
    private static void EncodeUrl(NwnxCall n) => n.Push(Uri.EscapeDataString(n.PopString()));

    [NwnxFunc(P, "Get2DARowCount")]
    private static void RowCount(NwnxCall n)
        => n.Push(n.World.Resources.TwoDA(n.PopString()).RowCount);

    [NwnxFunc(P, "GetServerTicksPerSecond")]
    private static void Ticks(NwnxCall n) => n.Push(30);   // the fixed loop rate

    [NwnxFunc(P, "GetUserDirectory")]
    private static void UserDirectory(NwnxCall n) => n.Push(n.World.System<PersistenceSystem>().UserRoot);

    [NwnxFunc(P, "GetTTY")]
    private static void Tty(NwnxCall n) => n.Push("");

    [NwnxFunc(P, "PluginExists")]
    private static void PluginExists(NwnxCall n) => n.Push(NwnxRegistry.HasPlugin(n.PopString()));

    [NwnxFunc(P, "GetInstructionLimit")]
    private static void GetInstructionLimit(NwnxCall n) => n.Push(n.Host?.VM.InstructionLimit ?? 0);

    [NwnxFunc(P, "SetInstructionLimit")]
    private static void SetInstructionLimit(NwnxCall n)
    {
        var limit = n.PopInt();
        // Zero or negative resets the limit to 1 << 20, which is 1,048,576 instructions; without a
        // host the call does nothing.
        if (n.Host != null) n.Host.VM.InstructionLimit = limit > 0 ? limit : 1 << 20;
    }

    [NwnxFunc(P, "GetInstructionsExecuted")]
    private static void InstructionsExecuted(NwnxCall n) => n.Push(n.Thread?.InstructionsExecuted ?? 0);

    [NwnxFunc(P, "SetInstructionsExecuted")]
    private static void SetInstructionsExecuted(NwnxCall n)
    {
        // Negative input is clamped to 0 before either counter is set.
        var value = Math.Max(0, n.PopInt());
        if (n.Host == null) return;
        n.Host.VM.InstructionsUsed = value;
        if (n.Thread != null) n.Thread.InstructionsExecuted = value;   // both names for one counter; keep them agreed
    }

    [NwnxFunc(P, "GetScriptParamIsSet")]
    private static void ScriptParamIsSet(NwnxCall n)
    {
        var name = n.PopString();
        // Script parameters live in the current event's values under a "param:" prefix, so name
        // "x" is checked as "param:x".
        n.Push(n.Host != null && n.Host.CurrentEvent.Values.ContainsKey("param:" + name));
    }

    [NwnxFunc(P, "GetScriptReturnValue")]
    private static void ScriptReturnValue(NwnxCall n) => n.Push(n.Host?.VM.LastConditionalResult ?? 0);

    [NwnxFunc(P, "SetCurrentlyRunningEvent")]
    private static void SetCurrentlyRunningEvent(NwnxCall n)
    {
        var type = n.PopInt();
        var ctx = n.Host?.CurrentEvent;
        if (ctx == null) return;
        ctx.Set("EventScriptType", type);
        // The direct event type is only overwritten when already present, never added.
        if (ctx.Values.ContainsKey("DirectEventScriptType")) ctx.Set("DirectEventScriptType", type);
    }

    [NwnxFunc(P, "SetItemActivator")]
    private static void SetItemActivator(NwnxCall n)
    {
        // Pops the object id even when there is no host, keeping the argument stack consistent.
        n.Host?.CurrentEvent.Set("Activator", n.PopObjectId());
    }

    [NwnxFunc(P, "RegisterServerConsoleCommand")]
    private static void RegisterConsole(NwnxCall n)
    {
        var command = n.PopString();
        var script = n.PopString();
        // Registering the same command again replaces its script; the call always reports 1.
        n.Registry.ConsoleCommands[command] = script;
        n.Push(1);
    }

    [NwnxFunc(P, "UnregisterServerConsoleCommand")]
    private static void UnregisterConsole(NwnxCall n)
        => n.Registry.ConsoleCommands.Remove(n.PopString());

    [NwnxFunc(P, "GetWorldTime")]
    private static void WorldTime(NwnxCall n)
    {
        var offsetSeconds = n.PopFloat();
        var clock = n.World.Clock;
        // The offset in seconds becomes milliseconds and is added to the current time of day.
        var time = clock.TimeOfDayMs + (long)(offsetSeconds * 1000f);
        var day = (int)clock.DayNumber;
        var dayMs = 24L * clock.HourMs;

        // Normalises across day boundaries: with a 2,880,000 ms day, time 1,000 and offset -2 s
        // give -1,000, which becomes 2,879,000 on the previous day.
        while (time < 0) { time += dayMs; day--; }
        while (time >= dayMs) { time -= dayMs; day++; }

        // Pushes the day number first, then the milliseconds into that day.
        n.Push(day);
        n.Push((int)time);
    }

    [NwnxFunc(P, "GetHighResTimeStamp")]
    private static void HighRes(NwnxCall n)
    {
        // DateTime ticks are 100 ns, so this is the elapsed time since the Unix epoch in those
        // units.
        var ticks = DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks;
        n.Push((int)(ticks / TimeSpan.TicksPerSecond));
        // The sub-second remainder divided by 10 turns 100 ns ticks into microseconds, pushed
        // after the whole seconds.
        n.Push((int)(ticks % TimeSpan.TicksPerSecond / 10));   // microseconds
    }

    [NwnxFunc(P, "SetResourceOverride")]
    private static void SetResourceOverride(NwnxCall n)
    {
        var type = (ushort)n.PopInt();
        var name = n.PopString();
        var source = n.PopString();
        // Names must be 1 to 16 characters and the source at most 16; otherwise nothing is
        // changed.
        if (name.Length is 0 or > 16 || source.Length > 16) return;

        n.World.Resources.SetOverride(type, name, source);
        if (type == ResType.Ncs) n.World.Scripts?.Forget(name);   // reload from the override next run
    }

    [NwnxFunc(P, "GetResourceOverride")]
    private static void GetResourceOverride(NwnxCall n)
    {
        var type = (ushort)n.PopInt();
        var name = n.PopString();
        // An unset override reads back as an empty string.
        n.Push(n.World.Resources.GetOverride(type, name) ?? "");
    }

    [NwnxFunc(P, "GetFirstResRef")]
    private static void FirstResRef(NwnxCall n)
    {
        var type = n.PopInt();
        var filter = n.PopString();
        var omitCore = n.PopInt() != 0;

        Regex? regex = null;
        // A filter that does not parse leaves regex null, the same as no filter.
        try { if (filter.Length > 0) regex = new Regex(filter); }
        catch (ArgumentException) { /* bad regex matches everything */ }

        var resources = n.World.Resources;
        // Ordinal sorting dedupes a resref found in several sources and gives a stable iteration
        // order.
        var found = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var source in resources.Sources)
        {
            // With omitCore set, sources classified as application resources are skipped.
            if (omitCore && MiscFunctions.Classify(source, resources.Paths).App) continue;
            foreach (var key in source.Keys)
                if (key.Type == type && (regex == null || regex.IsMatch(key.ResRef))) found.Add(key.ResRef);
        }

        // Replaces any earlier iteration; the list is a snapshot, so later resource changes are
        // not seen until the next first call.
        n.Registry.ResRefIterator = found.ToList();
        n.Registry.ResRefIndex = 0;
        // Reuses GetNextResRef so the first result is pushed the same way as every later one.
        NextResRef(n);
    }

    [NwnxFunc(P, "GetNextResRef")]
    private static void NextResRef(NwnxCall n)
    {
        var iterator = n.Registry.ResRefIterator;
        // The index advances only when a name is returned; once past the end every call returns an
        // empty string.
        n.Push(iterator != null && n.Registry.ResRefIndex < iterator.Count
            ? iterator[n.Registry.ResRefIndex++] : "");
    }

    /// <summary>
    /// Type 0 matches every object except areas and the module; codes with no case match nothing.
    /// </summary>
    private static bool OfType(GameObject o, int type) => type switch
    {
        0 => o is not (Area or Module),
        5 => o is Creature,
        6 => o is Item,
        7 => o is Trigger,
        9 => o is Placeable,
        10 => o is Door,
        11 => o is AreaOfEffect,
        12 => o is Waypoint,
        13 => o is Encounter,
        14 => o is Store,
        16 => o is Sound,
        _ => false,
    };

    // Creation order: an item carried by a creature created after it sorts with its possessor,
    // just behind the possessor itself.
    private static (uint, int, uint) CreationOrder(World w, GameObject o)
    {
        // Example: creature 20 holding item 15 gives the item key (20, 1, 15) and the creature
        // (20, 0, 0); newest first, the item lists right before its holder and both before object
        // 19.
        if (o is Item item)
            if (w.Get(item.Possessor) is Creature wearer && wearer.Id > o.Id) return (wearer.Id, 1, o.Id);
        // Every other object sorts by its own id alone.
        return (o.Id, 0, 0);
    }

    [NwnxFunc(P, "GetLastCreatedObject")]
    private static void LastCreatedObject(NwnxCall n)
    {
        var type = n.PopInt();
        var index = n.PopInt();
        // Indexes are 1-based; 1 is the newest matching object.
        if (index < 1) { n.PushObject(GameObject.InvalidId); return; }

        // Destroyed objects are skipped before counting, so they never take an index.
        var created = n.World.AllObjects                                   // creation order, newest first
            .Where(o => !o.IsDestroyed && OfType(o, type))
            .OrderByDescending(o => CreationOrder(n.World, o))
            .Skip(index - 1).FirstOrDefault();
        n.PushObject(created?.Id ?? GameObject.InvalidId);
    }

    [NwnxFunc(P, "CreateDoor")]
    private static void CreateDoor(NwnxCall n)
    {
        var blueprint = n.PopString();
        var location = n.PopLocation();
        var tag = n.PopString();
        var appearance = n.PopInt();

        var world = n.World;
        // Returns an invalid object when the area is not found, no loader exists, or the blueprint
        // cannot be read as a door.
        if (world.Get(location.Area) is not Area area || world.Loader == null
            || world.Resources.ReadGff(blueprint, ResType.Utd) is not { } gff)
        { n.PushObject(GameObject.InvalidId); return; }

        // A negative appearance keeps the blueprint's own value.
        if (appearance >= 0) gff.SetDWord("Appearance", (uint)appearance);

        // The location's facing is in degrees and is converted to radians before computing the
        // bearing.
        var bearing = GameObject.BearingFor(location.FacingDegrees * float.Pi / 180f);
        var door = world.Loader.CreateDoor(area, gff, location.Position, bearing);
        // The resref is set before the tag and before the door joins the area.
        door.ResRef = blueprint;
        if (tag.Length > 0) world.SetTag(door, tag);
        world.AddToArea(door, area, location.Position, bearing, false, true);
        n.PushObject(door.Id);
    }

    [NwnxFunc(P, "UpdateClientObject")]
    private static void UpdateClientObject(NwnxCall n)
    {
        // Every client already has the object, so the update is simply re-flagging it.
        var obj = n.PopObject();
        // The second argument is popped and discarded so the stack stays aligned.
        n.PopObjectId();
        // A null object is ignored silently.
        if (obj != null) n.World.MarkChanged(obj);
    }

    [NwnxFunc(P, "SetStartingLocation")]
    private static void SetStartingLocation(NwnxCall n)
    {
        var tag = n.PopString();
        var position = n.PopLocation();
        var direction = n.PopVector();

        // The area is looked up by tag; no match reports 0 and leaves the module entry point
        // unchanged.
        var area = n.World.FindArea(tag);
        if (area == null) { n.Push(0); return; }

        var module = n.World.Module;
        // The entry point stores the area's resref, the location's position and the separately
        // passed direction.
        module.EntryArea = area.ResRef;
        module.EntryPosition = position.Position;
        module.EntryDirection = direction;
        n.Push(1);
    }

    [NwnxFunc(P, "GetStringLevenshteinDistance")]
    private static void Levenshtein(NwnxCall n)
    {
        var s1 = n.PopString();
        var s2 = n.PopString();
        // A single row of the edit-distance table suffices: row[j] holds the previous row's value
        // until it is overwritten.
        var row = new int[s2.Length + 1];
        for (var j = 0; j <= s2.Length; j++) row[j] = j;
        for (var i = 1; i <= s1.Length; i++)
        {
            // diag carries the previous row's entry at j-1, the substitution cell.
            var diag = row[0];
            row[0] = i;
            for (var j = 1; j <= s2.Length; j++)
            {
                var keep = row[j];
                // Deletion, insertion and substitution costs, each 1; matching characters cost
                // nothing, so "kitten" to "sitting" gives 3.
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diag + (s1[i - 1] == s2[j - 1] ? 0 : 1));
                diag = keep;
            }
        }
        // Either string empty gives the other's length.
        n.Push(row[s2.Length]);
    }

    [NwnxFunc(P, "RawPrint")]
    private static void RawPrint(NwnxCall n) => (n.Host?.Log ?? n.Registry.Log)(n.PopString());

    [NwnxFunc(P, "EffectTypeCast")]
    private static void EffectTypeCast(NwnxCall n)
    {
        // An item property becomes a permanent effect carrying it; anything else comes back as the item
        // property its effect carries, or a fresh one when there is none.
        var q = n.PopValue();
        // Only a value holding an ItemProperty takes the first branch; anything else, including
        // null, takes the second.
        if (q?.Value is ItemProperty p)
        {
            var e = EffectConstants.Of(n.World);
            n.Push(new NwnxValue(NwnxType.Effect, new Effect
            {
                Type = 100000, DurationType = e.Permanent,
                Property = p
            }));
        }
        else n.Push(new NwnxValue(NwnxType.ItemProperty, (q?.Value as Effect)?.Property ?? new ItemProperty()));
    }

    // --- script and resource files ---

    // The NWNX package folder under the user directory.
    private static string NwnxDir(World w) => Path.Combine(w.System<PersistenceSystem>().UserRoot, "nwnx");

    /// <summary>
    /// Looks up the package source by its directory path so repeated calls reuse one source instead
    /// of adding duplicates.
    /// </summary>
    private static DirectorySource NwnxSource(World w)
    {
        var dir = NwnxDir(w);
        // Matching uses the source description, which must equal the combined path exactly.
        if (w.Resources.Sources.OfType<DirectorySource>().FirstOrDefault(s => s.Description == dir) is { } existing) return existing;
        Directory.CreateDirectory(dir);                                   // "if not, create"
        var source = new DirectorySource(dir);
        w.Resources.AddFirst(source);   // a freshly created package wins lookups
        return source;
    }

    // A package by alias: "NWNX" is the package itself; any other alias names the directory-backed resource
    // path that carries it.
    private static DirectorySource? AliasDirectory(World w, string alias)
    {
        // A trailing colon is optional: "NWNX:" and "nwnx" name the same package.
        alias = alias.TrimEnd(':');
        if (alias.Equals("NWNX", StringComparison.OrdinalIgnoreCase)) return NwnxSource(w);
        // Other aliases match the classified name of any directory source, case-insensitively; the
        // first match wins and null means none.
        return w.Resources.Sources.OfType<DirectorySource>().FirstOrDefault(
            s => MiscFunctions.Classify(s, w.Resources.Paths).Name.TrimEnd(':').Equals(alias, StringComparison.OrdinalIgnoreCase));
    }

    // Only the NWNX package is writable; a non-empty alias must name it.
    private static DirectorySource? WritableDirectory(World w, string alias)
        => alias.Length == 0 || alias.TrimEnd(':').Equals("NWNX", StringComparison.OrdinalIgnoreCase)
            ? NwnxSource(w) : null;

    // `<dir>/<lowercased name>.<ext>` with the name validated as a resref: at most 16 characters and nothing
    // the platform rejects in a file name. The resolved path's parent is verified to be the package root, so
    // a crafted name cannot traverse out of it.
    private static string? FileIn(string dir, string name, ushort type)
    {
        // Rejects empty or over-16-character names, path separators, colons, invalid file name
        // characters, and names made only of dots.
        if (name.Length is 0 or > 16 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.IndexOfAny(['/', '\\', ':']) >= 0 || name.Trim('.').Length == 0) return null;
        // The file name is always lowercased, so "MyScript" and "myscript" map to the same file.
        var full = Path.GetFullPath(Path.Combine(dir, name.ToLowerInvariant() + "." + ResType.Extension(type)));
        // The comparison ignores case only on Windows, matching that platform's file names.
        return string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ? full : null;
    }

    // A write into the NWNX package refreshes its index so the next read sees the new bytes.
    private static bool Write(World w, string name, ushort type, byte[] data)
    {
        var nwnx = NwnxSource(w);   // sellarenlise the package first, so the new file shadows an earlier copy
        // A name that fails FileIn's checks returns false before anything is written.
        var path = FileIn(nwnx.Description, name, type);
        if (path == null) return false;
        // Write failures from I/O or permissions become false; other exceptions propagate.
        try { File.WriteAllBytes(path, data); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        // Refresh runs only after a successful write.
        nwnx.Refresh();
        return true;
    }

    [NwnxFunc(P, "AddScript")]
    private static void AddScript(NwnxCall n)
    {
        var name = n.PopString();
        var body = n.PopString();
        // The fourth argument is popped and discarded.
        var main = n.PopInt() != 0;
        _ = n.PopString();
        // Without a script host nothing is compiled or written, and the message is returned.
        if (n.Host == null) { n.Push("no script host"); return; }
        // Compile before writing: a source that fails to compile never shadows the original script,
        // and the message rides back as the return value.
        var compiled = NssCompiler.Compile(main ? "void main() {" + body + "}" : body, name, n.Host.Definitions, n.Host.ScriptSource, out var error, false);
        if (compiled == null) n.Push(error);
        else if (!Write(n.World, name, ResType.Ncs, compiled)) n.Push("could not write " + name);
        else { n.Host.Forget(name); n.Push(""); }
    }

    [NwnxFunc(P, "AddNSSFile")]
    private static void AddNssFile(NwnxCall n)
    {
        var name = n.PopString();
        var contents = n.PopString();
        // The third argument is popped and discarded.
        _ = n.PopString();
        // Contents are encoded as Windows-1252 and written to the package only; the result is true
        // when the file was written.
        n.Push(Write(n.World, name, ResType.Nss, Windows1252.GetBytes(contents)));
    }

    [NwnxFunc(P, "RemoveNWNXResourceFile")]
    private static void RemoveFile(NwnxCall n)
    {
        var name = n.PopString();
        var type = n.PopInt();
        var source = n.PopString();
        // Only the package is accepted as the source, and the name must pass FileIn; either
        // failure reports 0.
        if (WritableDirectory(n.World, source) is not { } dir || FileIn(dir.Description, name, (ushort)type) is not { } path)
        { n.Push(0); return; }
        var removed = false;
        // A missing file or a failed delete reports false, but the directory is still refreshed
        // below.
        try { if (File.Exists(path)) { File.Delete(path); removed = true; } } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        dir.Refresh();
        // Compiled scripts are dropped from the cache even when the delete failed.
        if (type == ResType.Ncs) n.World.Scripts?.Forget(name);   // no loaded copy should outlive its file
        n.Push(removed);
    }

    [NwnxFunc(P, "CleanResourceDirectory")]
    private static void CleanDirectory(NwnxCall n)
    {
        var source = n.PopString();
        var type = n.PopInt();
        // Unlike removal, an empty source is refused here rather than meaning the package.
        if (source.Length == 0 || WritableDirectory(n.World, source) is not { } dir) { n.Push(0); return; }
        foreach (var file in Directory.EnumerateFiles(dir.Description))
        {
            // Only resource-shaped names count; everything unasked for stays.
            if (!ResKey.TryParse(Path.GetFileName(file), out var key) || (type != 0xFFFF && key.Type != type)) continue;
            try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The cached script is dropped even if its delete threw.
            if (key.Type == ResType.Ncs) n.World.Scripts?.Forget(key.ResRef);   // a removed script must not stay runnable
        }
        dir.Refresh();
        // Always reports 1 once the source is accepted, however many deletes failed.
        n.Push(1);
    }

    [NwnxFunc(P, "UpdateResourceDirectory")]
    private static void UpdateDirectory(NwnxCall n)
    {
        var source = n.PopString();
        // Any alias that resolves may be refreshed here, not only the package.
        if (AliasDirectory(n.World, source) is not { } dir) { n.Push(0); return; }
        dir.Refresh();
        n.Push(1);
    }
}
