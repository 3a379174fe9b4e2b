using System.Collections.Concurrent;
using System.Linq;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using static WelleDex.Aurora.Text;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using R = System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>Environment, modules, raw resources, timing, debug.</summary>
public static class MiscFunctions
{
    /// <summary>Event value key for the effect that ran the script.</summary>
    public const string RunScriptEffectKey = "RunScriptEffect";
    /// <summary>Event value key for the script type of that effect.</summary>
    public const string RunScriptEffectTypeKey = "RunScriptEffectScriptType";

    // --- Units / resources --- //
    [NwFunc("FeetToMeters")]         static object FeetToMeters(Call c) => c.F(0) * 0.3048f;
    /// <summary>
    /// 1 yard is 0.9144 m. For example, 10 yards becomes 9.144.
    /// </summary>
    [NwFunc("YardsToMeters")]        static object YardsToMeters(Call c) => c.F(0) * 0.9144f;
    /// <summary>
    /// The column name is argument 1 and the row is argument 2, the reverse of how the call reads.
    /// </summary>
    [NwFunc("Get2DAString")]         static object Get2DAString(Call c) => c.World.Resources.TwoDA(c.S(0)).Get(c.I(2), c.S(1));
    [NwFunc("Get2DAColumn")]         static object Get2DAColumn(Call c)
        { var cols = c.World.Resources.TwoDA(c.S(0)).Columns; int i = c.I(1); return i < 0 || i >= cols.Length ? "" : cols[i].ToLowerInvariant(); }
    [NwFunc("Get2DARowCount")]       static object Get2DARowCount(Call c) => c.World.Resources.TwoDA(c.S(0)).RowCount;

    /// <summary>Name-list table for the per-gender random name generator.</summary>
    public static string NameTable(int nameType) => nameType switch
    {
        /*NAME_FIRST*/-1 => "names", /*NAME_FIRST_ANIMAL*/0 => "animal", /*NAME_FIRST_FAMILIAR*/1 => "familiar",
        2 => "dwarfm", 3 => "dwarff", 4 => "dwarfl", 5 => "elfm", 6 => "elff", 7 => "elfl", 8 => "gnomem",
        9 => "gnomef", 10 => "gnomel", 11 => "halfelfm", 12 => "halfelff", 13 => "halfelfl", 14 => "halflingm",
        15 => "halflingf", 16 => "halflingl", 17 => "halforcm", 18 => "halforcf", 19 => "halforcl",
        20 => "humanm", 21 => "humanf", 22 => "humanl", _ => "",
    };

    /// <summary>An <c>.ltr</c> (Markov name model) parsed once per <see cref="ResMan"/>. Resolution and parse both
    /// miss to null, which is cached too — a <c>.ltr</c> that doesn't parse stays absent.</summary>
    public static Ltr? LoadLtr(ResMan rm, string resref) =>
        _ltrs.GetValue(rm, _ => new(StringComparer.OrdinalIgnoreCase)).GetOrAdd(resref, r =>
        {
            // Read with the Ltr resource type. A resref of another type with the same name is not
            // picked up.
            var raw = rm.Read(r, (ushort)ResType.Ltr);
            if (raw is null) return null;
            // Only InvalidDataException is turned into a cached null. Any other exception escapes
            // GetOrAdd, so nothing is stored and the next call tries again.
            try { return Aurora.Formats.Ltr.Parse(raw); } catch (InvalidDataException) { return null; }
        });

    /// <summary>The engine's <c>RandomName</c>(nType): a name generated from the table's <c>.ltr</c>; for
    /// <c>NAME_FIRST</c>, falling back to the <c>humanm</c> model when there is none.</summary>
    public static string RandomName(ResMan rm, int nameType)
    {
        var table = NameTable(nameType);
        // An unknown name type maps to "", so it never reaches the loader and the result is "".
        var ltr = table.Length > 0 ? LoadLtr(rm, table) : null;
        if (ltr is null && nameType == /*NAME_FIRST*/-1) ltr = LoadLtr(rm, "humanm");
        // Random.Shared can be used from any thread, so concurrent scripts need no lock here.
        return ltr?.Generate(Random.Shared, 3, 12) ?? "";
    }

    /// <summary>
    /// An omitted argument defaults to -1, which is NAME_FIRST.
    /// </summary>
    [NwFunc("RandomName")] static object RandomNameF(Call c) => RandomName(c.World.Resources, c.I(0, -1));

    // --- Module / session --- //
    [NwFunc("GetModuleName")] static object ModuleName(Call c) => c.World.Module.Name.Resolve(c.World.Resources.Talk);
    [NwFunc("GetGameDifficulty")] static object Difficulty(Call c) => c.World.GameDifficulty;
    [NwFunc("StartNewModule")] static object StartNewModule(Call c)
    {
        // This only records the module and tells the clients. Nothing here unloads the current
        // module.
        c.World.PendingModule = c.S(0);
        c.World.NotifyAllPlayers("start-module", new { module = c.S(0) });
        return null;
    }
    [NwFunc("EndGame")] static object EndGame(Call c)
    {
        c.World.NotifyAllPlayers("end-game", new { movie = c.S(0) });
        return null;
    }
    [NwFunc("ActivatePortal")] static object ActivatePortal(Call c)
    {
        var pc = c.Obj<Creature>(0);
        // A non-PC or invalid object is ignored without error. The creature is both the subject
        // and the recipient of the notice.
        if (pc is not null && pc.IsPC)
            c.World.Output?.Notify("portal", pc, new { address = c.S(1), password = c.S(2), waypoint = c.S(3), seamless = c.I(4) != 0 }, pc);
        return null;
    }
    [NwFunc("SpawnScriptDebugger")] static object Debugger(Call c) => null;
    [NwFunc("BadBadReplaceMeThisDoesNothing")] static object BadBad(Call c) => new ItemProperty();
    [NwFunc("Reserved899")] static object Reserved899(Call c) => null;

    /// <summary>Override of a dialog <c>.tlk</c> string. An empty string removes the override, so the talk table
    /// is consulted again. Broadcast to all players.</summary>
    [NwFunc("SetTlkOverride")] static object SetTlkOverride(Call c)
    {
        int strRef = c.I(0);
        string text = c.S(1);
        // A removal is still broadcast, with empty text.
        if (text.Length == 0) c.World.TlkOverrides.Remove(strRef);
        else c.World.TlkOverrides[strRef] = text;
        c.World.NotifyAllPlayers("tlk-override", new { strref = strRef, text });
        return null;
    }

    // Pause is a bitfield — only the active-pause bit is set here. Broadcast when the state changes.
    [NwFunc("SetGameActivePause")] static object SetPause(Call c)
    {
        int before = c.World.PauseState;
        // The other bits are kept. For example, state 1 with the argument on becomes 3, and state
        // 3 with it off becomes 1.
        c.World.PauseState = c.I(0) != 0 ? before | 2 : before & ~2;
        // The broadcast goes out only when the value actually changed.
        if (before != c.World.PauseState) c.World.NotifyAllPlayers("pause", new { state = c.World.PauseState });
        return null;
    }
    [NwFunc("GetGamePauseState")] static object PauseState(Call c) => c.World.PauseState;
    [NwFunc("GetTickRate")] static object TickRate(Call c) => 30;

    /// <summary>xxHash32 of the string's bytes (CP1252), XORed with the xxHash32 of the empty input.</summary>
    [NwFunc("HashString")] static object Hash(Call c) => HashString(c.S(0));
    public static int HashString(string s)
    {
        var b = Windows1252.GetBytes(s);
        // XORing with the empty-input hash makes "" hash to 0.
        return (int)(XxHash32(b) ^ XxHash32(ReadOnlySpan<byte>.Empty));
    }

    /// <summary>xxHash32.</summary>
    public static uint XxHash32(ReadOnlySpan<byte> data, uint seed = 0)
    {
        // Input is consumed in 16-byte stripes, then 4-byte words, then single bytes. For example,
        // 21 bytes are one stripe, one word and one byte.
        int i = 0, len = data.Length;
        uint h;
        if (len >= 16)
        {
            uint v0 = seed + 0x9e3779b1 + 0x85ebca77, v1 = seed + 0x85ebca77, v2 = seed, v3 = seed - 0x9e3779b1;
            for (; i + 16 <= len; i += 16)
            {
                v0 = Rotl(v0 + Read32(data, i) * 0x85ebca77, 13) * 0x9e3779b1;
                v1 = Rotl(v1 + Read32(data, i + 4) * 0x85ebca77, 13) * 0x9e3779b1;
                v2 = Rotl(v2 + Read32(data, i + 8) * 0x85ebca77, 13) * 0x9e3779b1;
                v3 = Rotl(v3 + Read32(data, i + 12) * 0x85ebca77, 13) * 0x9e3779b1;
            }
            h = Rotl(v0, 1) + Rotl(v1, 7) + Rotl(v2, 12) + Rotl(v3, 18);
        }
        else h = seed + 0x165667b1;
        // The total length is mixed in, so inputs that differ only by trailing zero bytes still
        // hash differently.
        h += (uint)len;
        for (; i + 4 <= len; i += 4) h = Rotl(h + Read32(data, i) * 0xc2b2ae3d, 17) * 0x27d4eb2f;
        for (; i < len; i++)         h = Rotl(h + data[i] * 0x165667b1u, 11) * 0x9e3779b1;
        // The final avalanche spreads every input bit across the whole result.
        h ^= h >> 15; h *= 0x85ebca77; h ^= h >> 13; h *= 0xc2b2ae3d; h ^= h >> 16;
        return h;
    }
    /// <summary>
    /// Callers pass r between 1 and 18, so both shifts stay within 0..31.
    /// </summary>
    internal static uint Rotl(uint x, int r) => (x << r) | (x >> (32 - r));
    /// <summary>
    /// The loop bounds guarantee that 4 bytes remain at i.
    /// </summary>
    internal static uint Read32(ReadOnlySpan<byte> d, int i) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(d[i..]);

    /// <summary>Classifies a source by its alias name. First match wins, in this order — <c>HAK:</c> is decided by
    /// file extension, everything else by path and source kind. The bool marks the game's own data.</summary>
    public static (string Name, bool App) Classify(IResourceSource s, GamePaths paths)
    {
        var path = s.Description.Replace('\\', '/');
        // Trailing slashes are trimmed so that "/u/" and "/u" both give "/u/override".
        var user = paths.UserRoot.Replace('\\', '/').TrimEnd('/');
        var game = paths.GameRoot.Replace('\\', '/').TrimEnd('/');
        // This check comes first, so a .hak that lies under the game root is still HAK: and not
        // NWNDATA:.
        if (path.EndsWith(".hak", StringComparison.OrdinalIgnoreCase)) return ("HAK:", false);
        if (path.Equals(user + "/development", StringComparison.OrdinalIgnoreCase)) return ("DEVELOPMENT:", false);
        if (path.Equals(user + "/override", StringComparison.OrdinalIgnoreCase)) return ("OVERRIDE:", false);
        // Only directory sources can be NWNX:, and they match by their last path segment wherever
        // they sit.
        if (s is DirectorySource && Path.GetFileName(path.TrimEnd('/')).Equals("nwnx", StringComparison.OrdinalIgnoreCase))
            return ("NWNX:", false);
        // A key/bif source counts as game data even when it lies outside the game root.
        return s is KeyBifSource || path.StartsWith(game + "/", StringComparison.OrdinalIgnoreCase)
            ? ("NWNDATA:", true) : ("CURRENTGAME:", false);
    }

    /// <summary>The alias of the first source that holds the resource, or empty when none does.</summary>
    [NwFunc("ResManGetAliasFor")]
    static object AliasFor(Call c)
    {
        var rm = c.World.Resources;
        // The type is truncated to 16 bits, so out-of-range values wrap around.
        var key = ResKey.Of(c.S(0), (ushort)c.I(1));
        if (key.ResRef.Length == 0) return "";
        // The source order decides the answer when several sources hold the key.
        foreach (var s in rm.Sources)
        {
            if (!s.Contains(key)) continue;
            var alias = Classify(s, rm.Paths).Name;
            var path = s.Description.Replace('\\', '/');
            var game = rm.Paths.GameRoot.Replace('\\', '/').TrimEnd('/');
            // The alias is the path relative to the game root, with the extension dropped. For
            // example, root "/g" and "/g/data/base.key" give "HD0INSTALL:data/base". A key/bif
            // source outside the root stays "NWNDATA:".
            if (alias == "NWNDATA:" && path.StartsWith(game + "/", StringComparison.OrdinalIgnoreCase))
                return "HD0INSTALL:" + Path.ChangeExtension(path[(game.Length + 1)..], null);
            // currentgame aliases by the source file's name, extension omitted.
            if (alias == "CURRENTGAME:") return alias + Path.GetFileNameWithoutExtension(path.TrimEnd('/'));
            return alias;
        }
        return "";
    }

    /// <summary>The n-th (from 1) resref of the given type that begins with the prefix, in ordinal order across all
    /// sources. The game's own data is searched only when asked for, and an alias narrows the search to its sources.</summary>
    [NwFunc("ResManFindPrefix")]
    static object FindPrefix(Call c)
    {
        var rm = c.World.Resources;
        string prefix = c.S(0).ToLowerInvariant();
        ushort type = (ushort)c.I(1);
        // Group is 1-based and defaults to the first match. Zero or a negative value gives "".
        int group = c.I(2, 1);
        bool searchBaseData = c.I(3) != 0;
        // Colons are trimmed on both sides, so "HAK" and "HAK:" select the same sources.
        string onlyAlias = c.S(4).TrimEnd(':');
        if (group < 1) return "";
        // The set drops a resref that several sources hold and sorts ordinally. For example, {a1,
        // a10, a2} with group 2 gives "a10".
        var hits = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var s in rm.Sources)
        {
            var info = Classify(s, rm.Paths);
            if (info.App && !searchBaseData) continue;
            if (onlyAlias.Length > 0 && !info.Name.TrimEnd(':').Equals(onlyAlias, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var k in s.Keys) if (k.Type == type && k.ResRef.StartsWith(prefix, StringComparison.Ordinal))
                hits.Add(k.ResRef);
        }
        // ElementAt walks the set, so the cost grows with the group number.
        return hits.Count >= group ? hits.ElementAt(group - 1) : "";
    }

    /// <summary>Raw bytes of a resource: <c>sMode</c> 0 = text (up to the first NUL), 1 = base64, 2 = hex.</summary>
    [NwFunc("ResManGetFileContents")]
    static object FileContents(Call c)
    {
        var raw = c.World.Resources.Read(c.S(0), (ushort)c.I(1));
        if (raw is null) return "";
        // Any mode other than 1 or 2 falls back to text.
        return c.I(2) switch
        {
            1 => Convert.ToBase64String(raw),
            2 => Convert.ToHexString(raw).ToLowerInvariant(),
            _ => Windows1252.GetString(raw, 0, Array.IndexOf(raw, (byte)0) is >= 0 and var n ? n : raw.Length),
        };
    }

    [NwFunc("CompileScript")]
    static object CompileScript(Call c)
    {
        string resref = c.S(0).ToLowerInvariant();
        // With the wrap flag, the source is treated as the body of a main function.
        string source = c.I(2) != 0 ? "void main() {" + c.S(1) + "}" : c.S(1);
        byte[]? ncs = Scripting.Compiler.NssCompiler.Compile(source, resref, c.Host.Definitions, c.Host.ScriptSource,
            out string errors, mainOnly: false);
        // On failure nothing is registered, and the message ends with a newline.
        if (ncs is null) return "ERROR: FILE NOT COMPILED SUCCESSFULLY: " + errors + "\n";
        c.Host.Register(resref, new NcsProgram(resref, ncs));
        return ""; // success reports no diagnostics. the engine registers the result by name.
    }

    [NwFunc("GetEventScript")]
    static object GetEventScript(Call c)
    {
        var o = c.Obj(0);
        // An invalid object or an event slot unknown to that object gives "".
        if (o is null || EventScripts.Field(o, c.I(1)) is not { } field) return "";
        return o.Script(field);
    }
    [NwFunc("SetEventScript")]
    static object SetEventScript(Call c)
    {
        var o = c.Obj(0);
        // An invalid object or slot gives 0 and changes nothing.
        if (o is null || EventScripts.Field(o, c.I(1)) is not { } field) return 0;
        string resref = c.S(2);
        // Written even when unchanged; only a real change to a door marks it changed.
        bool changed = !o.Script(field).Equals(resref, StringComparison.OrdinalIgnoreCase);
        o.Scripts[field] = resref;
        if (changed && o is Door) c.World.MarkChanged(o);
        return 1;
    }

    // --- Event / debug context --- //
    [NwFunc("GetLastRunScriptEffect")]
    static object LastRunScriptEffect(Call c) =>
        c.Event.Values.TryGetValue(RunScriptEffectKey, out var v) && v is Effect e ? e : c.Host.DefaultEngineValue(NssType.Effect);
    [NwFunc("GetLastRunScriptEffectScriptType")]
    static object LastRunScriptEffectType(Call c) => c.Event.Int(RunScriptEffectTypeKey);

    [NwFunc("HideEffectIcon")]
    static object HideEffectIcon(Call c)
    {
        // A clone is marked, so the caller's effect keeps its icon. The linked effects of the
        // clone are marked too.
        var e = (Effect)c.E(0).Clone();
        EffectIcons.Hide(e);
        foreach (var l in e.Linked) EffectIcons.Hide(l);
        return e;
    }

    /// <summary>
    /// This is the index of the current thread in the running list. If it is not there, the top is
    /// assumed, and an empty list gives -1.
    /// </summary>
    static int Level(Call c) { int at = c.Host.VM.Running.LastIndexOf(c.Thread); return at >= 0 ? at : c.Host.VM.Running.Count - 1; }
    static ScriptThread? ThreadAt(Call c, int level) => level == -1 ? c.Thread
        : level is >= 0 and var l && l <= Level(c) && l < c.Host.VM.Running.Count ? c.Host.VM.Running[l] : null;
    [NwFunc("GetScriptInstructionsRemaining")]
    static object InstructionsRemaining(Call c) => Math.Max(0, c.Thread.VM.InstructionLimit - c.Thread.VM.InstructionsUsed);
    [NwFunc("GetScriptRecursionLevel")] static object RecursionLevel(Call c) => Math.Max(0, Level(c));
    [NwFunc("GetScriptName")] static object ScriptName(Call c) => ThreadAt(c, c.I(0, -1))?.Program.Name ?? "";
    [NwFunc("GetScriptChunk")] static object ScriptChunk(Call c)
    {
        var t = ThreadAt(c, c.I(0, -1));
        return t is null ? "" : ScriptChunks.Of(t.Program);
    }
    [NwFunc("AbortRunningScript")] static object Abort(Call c)
    {
        // A message is logged only when it is non-empty.
        if (c.S(0).Length > 0) c.Host.Log($"[script] {c.Thread.Program.Name}: {c.S(0)}");
        // The abort is only requested, and this call still returns normally.
        c.Thread.RequestAbort();
        return null;
    }
    [NwFunc("SetJmp")] static object SetJmp(Call c)
    {
        c.Thread.MarkJump(c.S(0));
        return 0;
    }
    [NwFunc("LongJmp")] static object LongJmp(Call c)
    {
        c.Thread.RequestJump(c.S(0), c.I(1, 1));
        return null;
    }
    [NwFunc("GetIsValidJmp")] static object IsValidJmp(Call c) => c.Thread.HasJump(c.S(0)) ? 1 : 0;

    /// <summary>The running script's stack as JSON: the current frame with its IP, base pointer and stack pointer, then one
    /// frame per return address. <paramref name="bIncludeStack"/> adds the live stack cells with their type.</summary>
    [NwFunc("GetScriptBacktrace")] static object Backtrace(Call c)
    {
        var t = c.Thread;
        // Frame 0 is the current position. Frames from return addresses carry only an ip and the
        // same program name.
        var frames = new System.Text.Json.Nodes.JsonArray { new System.Text.Json.Nodes.JsonObject
            { ["ip"] = t.CallIp, ["bp"] = t.BasePointer, ["sp"] = t.StackPointer, ["file"] = t.Program.Name } };
        foreach (var r in t.ReturnAddresses)
            frames.Add(new System.Text.Json.Nodes.JsonObject { ["ip"] = r, ["file"] = t.Program.Name });
        var result = new System.Text.Json.Nodes.JsonObject { ["frames"] = frames };
        // The stack is included unless the argument is explicitly 0.
        if (c.I(0, 1) != 0)
        {
            var stack = new System.Text.Json.Nodes.JsonArray();
            foreach (var cell in t.StackCells)
                stack.Add(cell.R switch
                {
                    null => new System.Text.Json.Nodes.JsonObject { ["type"] = "int", ["data"] = cell.I },
                    string s => new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["data"] = s },
                    JsonValue jv => new System.Text.Json.Nodes.JsonObject { ["type"] = "json", ["data"] = JsonFunctions.Dump(jv) },
                    var other => new System.Text.Json.Nodes.JsonObject { ["type"] = other.GetType().Name.ToLowerInvariant() },
                });
            result["stack"] = stack;
        }
        return new JsonValue(result);
    }

    private static readonly R.ConditionalWeakTable<ResMan, ConcurrentDictionary<string, Ltr>> _ltrs = new();
}
