namespace WelleDex.Game.SaveGames;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Scripting;

/// <summary>
/// Reads native save games: the summary shown for a save slot, and a full restore of a save
/// into a fresh world.
/// </summary>
public static class NativeSaveGame
{
    const uint NativeModuleId = 0;

    /// <summary>
    /// This returns the first *.sav in case-insensitive name order that opens with the module
    /// marker. It returns null when the folder is missing or no such file exists.
    /// </summary>
    public static string? Archive(string folder)
    {
        if (!Directory.Exists(folder)) return null;
        return Directory.EnumerateFiles(folder, "*.sav").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault(IsModuleArchive);
    }

    /// <summary>A module archive opens with the "MOD " marker; any other archive in the save folder does not.</summary>
    static bool IsModuleArchive(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var marker = new byte[8];
            // A file shorter than 8 bytes does not count as a module archive.
            return stream.Read(marker, 0, 8) == 8 && Encoding.ASCII.GetString(marker, 0, 4) == "MOD ";
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static SaveInfo ReadInfo(string folder)
    {
        var name = Path.GetFileName(folder);
        var module = Archive(folder) ?? throw new FileNotFoundException("no saved game in '" + name + "'");
        // The slot kind comes only from the folder name's prefix.
        SaveSlotKind kind = name.StartsWith("000000", StringComparison.Ordinal) ? SaveSlotKind.Auto
                          : name.StartsWith("000001", StringComparison.Ordinal) ? SaveSlotKind.Quick
                          : SaveSlotKind.Manual;
        using var source = new ErfSource(module);
        var ifo = Gff.Read(source.Read(ResKey.Of("module", 2014)) ?? throw new InvalidDataException("module.ifo missing"));
        string character = "", areaName = "", pcName = "";
        var pc = ifo.GetList("Mod_PlayerList").FirstOrDefault();
        if (pc != null)
        {
            pcName = string.Join(" ", new[] { pc.GetLocString("FirstName").FirstString, pc.GetLocString("LastName").FirstString }.Where(x => x.Length > 0));
            uint areaId = (uint)pc.GetInt("AreaId", 0x7F000000);
            var ga = ifo.GetList("Mod_Area_list").FirstOrDefault(a => (uint)a.GetInt("ObjectId", 0x7F000000) == areaId);
            areaName = ga?.GetString("Area_Name", "") ?? "";
            if (areaName.Length > 0 && source.Read(ResKey.Of(areaName, 2012)) is { } areGff) character = Gff.Read(areGff).GetLocString("Name").FirstString;
        }
        // This drops the first nine characters, so "000000 - Foo" gives "Foo". A name of nine
        // characters or fewer is kept whole.
        string catalogue = name.Length > 9 ? name[9..] : name;
        // Hour and minute are zero-padded, so 7 and 5 show as "07:05".
        string date = $"Year {ifo.GetInt("Mod_StartYear", 0)}, month {ifo.GetInt("Mod_StartMonth", 0)}, day {ifo.GetInt("Mod_StartDay", 0)}, {ifo.GetInt("Mod_StartHour", 0):D2}:{ifo.GetInt("Mod_StartMinute", 0):D2}";
        return new SaveInfo(name, catalogue, kind, File.GetLastWriteTime(module),
                            ifo.GetLocString("Mod_Name").FirstString, character, areaName, pcName, date, module, PlayedSeconds: 0,
                            HasScreen: File.Exists(Path.Combine(folder, "screen.tga")));
    }

    /// <summary>
    /// Restore a save into a <b>fresh</b> world. When the save's archive carries compiled scripts,
    /// or no module path is given, the archive itself is the module; otherwise the archive is
    /// layered over the installed module.
    /// </summary>
    public static LoadedGame Load(World current, string folder, string modulePath = null)
    {
        var archive = Archive(folder) ?? throw new FileNotFoundException("no saved game in '" + Path.GetFileName(folder) + "'");
        var info = ReadInfo(folder);

        var paths = current.Resources.Paths;
        ResMan res;
        // When the save's archive holds any compiled script it becomes the whole module. Otherwise
        // it is added first over the installed module, so its resources are found before the
        // module's own.
        bool archivedCode; using (var probe = new ErfSource(archive))
            archivedCode = probe.Keys.Any(k => k.Type == ResType.FromExtension("ncs"));
        if (archivedCode || modulePath == null) res = ResMan.ForModule(paths, archive);
        else                         { res = ResMan.ForModule(paths, modulePath); res.AddFirst(new ErfSource(archive)); }

        var world = new World(res) { GameDifficulty = current.GameDifficulty };
        // The persistence root and log carry over to the fresh world.
        var savedPersistence = current.System<Game.Persistence.PersistenceSystem>();
        var persistence = world.System<Game.Persistence.PersistenceSystem>();
        persistence.RootOverride = savedPersistence.RootOverride;
        persistence.Log = savedPersistence.Log;
        const uint Native = NativeModuleId;

        // Reference equality keeps two distinct objects apart even if they compare equal. The
        // callback is cleared right after loading, so later loads add no entries.
        var structs = new Dictionary<GameObject, GffStruct>(ReferenceEqualityComparer.Instance);
        world.ObjectLoaded = (o, s) => structs[o] = s;
        world.LoadModule();
        world.ObjectLoaded = null;

        world.EnableScripts(current.Scripts?.Definitions);
        var previousEngine = current.Scripts;
        if (previousEngine is { } scripts && world.Scripts is { } engine)
        {
            engine.Log = scripts.Log;
            engine.VM.JitThreshold = scripts.VM.JitThreshold;
            engine.VM.InstructionLimit = scripts.VM.InstructionLimit;
        }
        var restored = new WorldSnapshot.Restored();
        var warnings = new List<string>();

        var module = world.Module.Ifo;
        // Saved id 0 always means the module itself. A later mapping of the same saved id
        // overwrites an earlier one.
        var byNative = new Dictionary<uint, GameObject> { [Native] = world.Module };

        var areaList = module.GetList("Mod_Area_list");

        // Each saved area entry maps by its resref to the area the fresh module loaded.
        foreach (var saved in areaList)
        {
            var area = world.Areas.FirstOrDefault(a => a.ResRef.Equals(saved.GetString("Area_Name", ""), StringComparison.OrdinalIgnoreCase));
            if (area != null && saved.Has("ObjectId")) byNative[(uint)saved.GetInt("ObjectId", 0)] = area;
        }
        // Every loaded object that carries its saved ObjectId maps to it.
        foreach (var (o, s) in structs)
            if (s.Has("ObjectId")) byNative[(uint)s.GetInt("ObjectId", 0)] = o;
        // The items each object holds map beneath their owner.
        foreach (var o in world.AllObjects.ToList()) MapContents(o, byNative);
        // The ObjectId only carries the saved identity and is not read back as state.
        foreach (var s in structs.Values) s.Remove("ObjectId");

        var players = new List<(Creature Player, GffStruct Gff)>();
        foreach (var creature in module.GetList("Mod_PlayerList"))
        {
            var player = world.Creatures.FromTemplate(creature);
            player.VaultFile = "";
            world.Register(player);
            if (creature.Has("ObjectId")) byNative[(uint)creature.GetInt("ObjectId", 0)] = player;
            creature.Remove("ObjectId");
            MapContents(player, byNative);
            players.Add((player, creature));
        }

        foreach (var (player, creature) in players)
        {
            // The player goes to the saved area if its id maps to an area, else to the module's
            // entry area, else to the first area. A player with none gets a warning, is never
            // added to structs, and so gets none of its saved state.
            var area = byNative.GetValueOrDefault((uint)creature.GetInt("AreaId", 0x7F000000)) as Area
                       ?? world.FindArea(world.Module.EntryArea)
                       ?? world.Areas.FirstOrDefault();
            if (area == null)
            {
                warnings.Add(player.Name.FirstString + ": no area to place the player in");
                continue;
            }
            var position = new Vector3(creature.GetFloat("XPosition"), creature.GetFloat("YPosition"), creature.GetFloat("ZPosition"));
            // Atan2 of the saved orientation vector yields the facing in radians.
            world.AddToArea(player, area, position, MathF.Atan2(creature.GetFloat("YOrientation"),
                                                 creature.GetFloat("XOrientation")), enterEvent: true);
            // The saved state overwrites what the fresh template assigned.
            structs[player] = creature;
            string commnty = creature.GetString("Mod_CommntyName", "");
            restored.Players.Add((player, commnty));
        }

        // Everything placed finally takes its saved state.
        foreach (var (o, gff) in structs)
            ObjectStateGff.Read(world, o, gff, warnings, native => (uint)(native == 0x7F000000 ? 0x7F000000 : byNative.TryGetValue(native, out var m) ? m.Id : 0x7F000000));
        // This runs after the state is read, so it sees the saved hit points.
        foreach (var (o, gff) in structs)
            if (o is Creature saved && gff.Has("CurrentHitPoints")) RestoreDeath(saved);
        // Object-valued locals and locations point at the fresh objects.
        foreach (var o in world.AllObjects.ToList())
            RemapLocals(o.Locals, native => (uint)(native == 0x7F000000 ? 0x7F000000 : byNative.TryGetValue(native, out var m) ? m.Id : 0x7F000000));

        // Each player's journal comes back from the per-entry locals the player carries.
        foreach (var (pc, _) in players) RestoreJournal(world, pc);

        // The queue after the areas exist, so every target resolves.
        foreach (var entry in module.GetList("EventQueue"))
            Schedule(world, entry, native => (uint)(native == 0x7F000000 ? 0x7F000000 : byNative.TryGetValue(native, out var m) ? m.Id : 0x7F000000), warnings);

        // The saved module database, if any, is loaded into the fresh world.
        var repository = res.Read("module", 2077);
        // A missing or empty database is skipped. A malformed one becomes a warning, while any
        // other exception propagates.
        if (repository is { Length: > 0 })
        {
            try { persistence.ModuleDb(world.Module).Load(CompressedBuffer.Unwrap("SQL3", repository)); }
            catch (InvalidDataException fault) { warnings.Add("module database not restored: " + fault.Message); }
        }

        foreach (string warning in warnings) restored.Warnings.Add(warning);
        return new LoadedGame { World = world, Info = info, Restored = restored };
    }

    /// <summary>
    /// A creature saved at -11 hit points or below comes back dead, with its queued actions cleared.
    /// </summary>
    public static void RestoreDeath(Creature c)
    {
        // The cut-off is strict: -10 stays alive and -11 dies. A creature already dead is left
        // untouched.
        if (c.IsDead || c.CurrentHitPoints > -11) return;
        c.IsDead = true;
        c.Actions.Clear();
    }

    /// <summary>Map the equipped and held items of an object, and theirs in turn, under their saved
    /// ObjectId, and drop that key from each item's template.</summary>
    static void MapContents(GameObject o, Dictionary<uint, GameObject> byNative)
    {
        // For a creature, the equipped items come first, then the inventory. Recursion reaches
        // items held inside items.
        var contents = o switch
        {
            Creature c  => c.Equipment.Values.Concat(c.Inventory),
            Placeable p => (IEnumerable<Item>)p.Inventory,
            Store s     => s.Inventory,
            Item i      => i.Inventory,
            _ => Array.Empty<Item>(),
        };
        foreach (var item in contents)
        {
            if (item.Template.Has("ObjectId")) byNative[(uint)item.Template.GetInt("ObjectId", 0)] = item;
            item.Template.Remove("ObjectId");
            MapContents(item, byNative);
        }
    }

    static void RemapLocals(LocalVariables v, Func<uint, uint> map)
    {
        // The keys are copied first, so values can be replaced while looping.
        foreach (string key in v.Objects.Keys.ToList()) v.Objects[key] = map(v.Objects[key]);
        foreach (string key in v.Locations.Keys.ToList())
        {
            var l = v.Locations[key];
            // Only the area id is remapped; position and facing stay as saved.
            v.Locations[key] = new Location(map(l.Area), l.Position, l.FacingDegrees);
        }
    }

    /// <summary>
    /// Rebuild the journal from the integer locals NW_JOURNAL_ENTRY&lt;Id&gt;, NW_JOURNAL_DATE&lt;Id&gt;
    /// and NW_JOURNAL_TIME&lt;Id&gt; of every known journal category.
    /// </summary>
    static void RestoreJournal(World world, Creature pc)
    {
        var service = world.System<Game.Players.JournalService>();
        foreach (var (name, state) in pc.Locals.Ints.ToList())
        {
            if (!name.StartsWith("NW_JOURNAL_ENTRY", StringComparison.Ordinal)) continue;
            // "NW_JOURNAL_ENTRY" is 16 characters, so "NW_JOURNAL_ENTRYq1" gives tag "q1". Tags
            // with no known category are skipped, and a missing date or time reads as 0.
            string tag = name[16..];
            if (!service.Categories.TryGetValue(tag, out var category)) continue;
            pc.Journal[category.Tag] = new Game.Players.JournalState
            {
                Tag = category.Tag, State = state,
                Day = pc.Locals.Ints.GetValueOrDefault("NW_JOURNAL_DATE" + tag),
                Time = pc.Locals.Ints.GetValueOrDefault("NW_JOURNAL_TIME" + tag),
            };
        }
    }

    /// <summary>
    /// Put one stored command back on the script queue. A script-system command carries its
    /// script's name and code, its instruction pointer and its stack, and is resumed where it
    /// stopped. Every other kind is not read by this engine yet, and says so.
    /// </summary>
    static void Schedule(World world, GffStruct e, Func<uint, uint> map, List<string> warnings)
    {
        var engine = world.Scripts;
        // Without a script engine the whole saved queue is dropped, with no warning.
        if (engine == null) return;

        // Only script-system commands (event id 1) are read.
        GffStruct child = e.GetInt("EventId") == 1 ? e.GetStruct("EventData") : null;
        if (child is null) { warnings.Add($"saved event {e.GetInt("EventId")} is not read yet; dropped"); return; }

        string kind = child.GetString("Name", "");
        byte[] stored = child.GetBytes("Code");
        // A command whose script has since been replaced runs its own saved code rather than
        // resuming against foreign instructions.
        var definition = engine.ProgramFor(kind);
        // Saved code is reused only when it matches the current script's code byte for byte.
        // Otherwise it is wrapped as a standalone program.
        if (definition == null || !stored.AsSpan().SequenceEqual(definition.Code))
        {
            if (stored.Length == 0) { warnings.Add("a delayed command of '" + kind + "' has no code; dropped"); return; }
            // The 13-byte header is "NCS V1.0", one byte 0x42, then the total length big-endian.
            // For example, 100 bytes of code give a length of 113.
            var wrapped = new byte[13 + stored.Length];
            Encoding.ASCII.GetBytes("NCS V1.0").CopyTo(wrapped, 0);
            wrapped[8] = 0x42; BinaryPrimitives.WriteUInt32BigEndian(wrapped.AsSpan(9), (uint)wrapped.Length);
            stored.CopyTo(wrapped, 13);
            try { definition = new NcsProgram(kind, wrapped); }
            catch (InvalidDataException ex) { warnings.Add($"a delayed command of '{kind}': {ex.Message}; dropped"); return; }
        }

        var variables = child.GetStruct("Stack") ?? new GffStruct(0);
        var flat = variables.GetList("Stack").Select(c => Cell(world, c, map, warnings)).ToArray();
        // Cells below BasePointer are globals and the rest are locals. With 5 cells and
        // BasePointer 7, all 5 are globals and there are no locals.
        int basePointer = (int)Math.Clamp(variables.GetInt("BasePointer"), 0, flat.Length);
        uint self = map((uint)e.GetInt("ObjectId", 0x7F000000));
        var situation = new ScriptSituation
        {
            Program = definition,
            ResumeIp = (int)child.GetInt("InstructionPtr"),
            Globals = flat[..basePointer],
            Locals = flat[basePointer..],
            Self = self,
        };
        var clock = world.Clock;
        long dayMs = 24L * clock.HourMs;
        // The due time is in milliseconds and the delay in seconds. With Day 2, Time 500 and
        // HourMs 60000, the command is due at 2,880,500; at TotalMs 2,880,000 that is 0.5 s. A
        // time already past runs at once.
        double delay = (e.GetInt("Day") * dayMs + e.GetInt("Time") - clock.TotalMs) / 1000d;
        engine.Schedule(Math.Max(0, delay), situation, self);
    }

    /// <summary>Read one stack cell by its engine-defined type. Plain values and objects are saved
    /// inline; engine-defined values are saved under GameDefinedStrct and rebuilt here.</summary>
    static Cell Cell(World world, GffStruct c, Func<uint, uint> map, List<string> warnings)
    {
        // Types 3 to 6 are stored inline. Types 16 to 23 map to NssType 7 to 14, so 18 gives 9.
        int type = (int)c.GetInt("Type");
        switch (type)
        {
            case 3: return Scripting.Cell.Int((int)c.GetInt("Value"));
            case 4: return Scripting.Cell.Float(c.GetFloat("Value"));
            case 5: return Scripting.Cell.Ref(c.GetString("Value", ""));
            case 6: return Scripting.Cell.Obj(map((uint)c.GetInt("Value", 0x7F000000)));
        }
        if (type is >= 16 and < 24)
        {
            var vt = (NssType)(7 + (type - 16));
            var block = c.GetStruct("GameDefinedStrct");
            object? value = block != null ? EngineValue(world, vt, block, map) : null;
            // A missing block, or a value EngineValue cannot rebuild, falls back to the type's
            // default.
            return Scripting.Cell.Ref(value ?? world.Scripts.DefaultEngineValue(vt));
        }
        warnings.Add($"a saved script stack cell of type {type} is not read yet");
        // An unknown type still yields a default cell, so the stack keeps its length.
        return default;
    }

    /// <summary>A location or effect on the stack, rebuilt from its saved structure. Any other
    /// engine-defined value yields null, so the caller uses the type's default value.</summary>
    static object? EngineValue(World world, NssType type, GffStruct s, Func<uint, uint> map)
    {
        switch (type)
        {
            case NssType.Location when s.Has("PositionX"):
                // The facing is in degrees within [0, 360). A vector (0, -1) gives -90, which
                // becomes 270.
                float o = MathF.Atan2(s.GetFloat("OrientationY"), s.GetFloat("OrientationX")) * 180f / MathF.PI;
                if (o < 0) o += 360f;
                return new Location(map((uint)s.GetInt("Area", 0x7F000000)), new Vector3(s.GetFloat("PositionX"), s.GetFloat("PositionY"), s.GetFloat("PositionZ")), o);
            case NssType.Effect when s.Has("Type"):
                return Persistence.NativeEffects.Read(world, s, out _, null, map);
        }
        return null;
    }
}
