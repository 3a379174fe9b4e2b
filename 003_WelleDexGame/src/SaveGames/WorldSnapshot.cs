using System.Text.Json.Nodes;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Players;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Net;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.SaveGames;

/// <summary>
/// Captures and restores the <see cref="World"/>
/// (design/17-saving.md): every <see cref="GameObject"/> with a stable
/// key, each system's state, the script host's delayed commands, the timers,
/// the clock, the possessing players, the 'TEMP:' templates, the characters'
/// databases and the module database.
///
/// A save is WelleDex's <b>own format</b>: a JSON envelope that names the
/// format version and the engine build that wrote it. A format newer than
/// this engine reads is refused when the save loads.
///
/// What one file points at is written once, under its key. Character
/// databases are written with the <b>binary GFF codec</b>, base64-encoded.
/// </summary>
public static class WorldSnapshot
{
    /// <summary>
    /// Apply refuses any save whose format is above this value. Raising it makes engines built with
    /// the old value refuse the new saves.
    /// </summary>
    public const int FormatVersion = 1;

    public sealed class Restored
    {
        /// <summary>Player creatures and their account names, in player order: the engine links
        /// one to a connection after a load.</summary>
        public readonly List<(Creature Creature, string Player)> Players = [];
        /// <summary>What could not be restored: an unknown object type, a system that no longer
        /// exists, a delayed command whose script is missing, a module database that does not load.</summary>
        public readonly SortedSet<string> Warnings = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Serializes <paramref name="world"/>. What the snapshot writer could not write is
    /// listed in <paramref name="warnings"/>.
    /// </summary>
    public static JsonObject Capture(World world, out IReadOnlyCollection<string> warnings)
    {
        var writer = new SnapshotWriter(world);
        // The keys are the world's ids, so a file that is written twice has the same bytes.
        foreach (var o in world.AllObjects.OrderBy(o => o.Id)) writer.KeyOf(o);

        var root = new JsonObject();
        foreach (var (name, field) in SnapshotTypes.Fields(typeof(World)))
        {
            if (World.SnapshotExcludedFields.Contains(name) || typeof(Delegate).IsAssignableFrom(field.FieldType) || SnapshotTypes.IsSkipped(field.FieldType))
                continue;
            var value = writer.Write(field.GetValue(world), field.FieldType, allowDelegates: false);
            // An omitted value writes no key at all, rather than a null.
            if (!SnapshotWriter.IsOmitted(value)) root[name] = value;
        }

        var systems = new JsonArray();
        foreach (IWorldSystem system in world.Systems)
            systems.Add(new JsonObject
            {
                ["type"] = system.GetType().FullName,
                ["fields"] = writer.Fields(system, system.GetType(), closure: false),
            });

        var host = new JsonObject();
        if (world.Scripts is { } scripts)
        {
            host["seq"] = scripts.ScheduleSequence;
            host["params"] = writer.Write(scripts.PendingParams, scripts.PendingParams.GetType(), false);
            var scheduled = new JsonArray();
            foreach (var (situation, self, at, seq) in scripts.PendingScheduled)
                scheduled.Add(new JsonObject
                {
                    ["at"] = at, ["seq"] = seq, ["self"] = self,
                    ["s"] = writer.Write(situation, typeof(ScriptSituation), false),
                });
            host["scheduled"] = scheduled;
        }

        var timers = new JsonArray();
        foreach (var (cb, at, seq) in world.PendingTimers)
        {
            var v = writer.Write(cb, typeof(Action), true);
            // A callback the writer omits is not saved; what it can write goes into the file.
            if (SnapshotWriter.IsOmitted(v) || v is null) continue;
            timers.Add(new JsonObject { ["at"] = at, ["seq"] = seq, ["do"] = v });
        }

        var objects = new JsonArray();
        var extra = new JsonObject();
        var dbs = new JsonObject();
        // Objects are recorded in the order the writer hands them out, not in id order.
        while (writer.TryNextPending(out GameObject next))
        {
            var record = new JsonObject
            {
                ["k"] = writer.KeyOf(next), ["id"] = next.Id, ["t"] = SnapshotTypes.TypeName(next.GetType()),
                // Not every GameObject is registered in World.Objects: only the registered
                // ones are handed back to the world's registry on load.
                ["reg"] = world.IsRegistered(next),
            };
            if (next is Area a)
            {
                record["resref"] = a.ResRef;
                // An empty SourceResRef says the area is loaded from its file under its own
                // name, so a load can find the same area again by that name.
                record["src"] = a.SourceResRef;
            }
            record["f"] = writer.Fields(next, next.GetType(), false);
            objects.Add(record);
            if (next is Creature body && PersistenceSystem.CharacterDbStruct(body) is { } settings)
                dbs[writer.KeyOf(next)] = Convert.ToBase64String(Gff.Write(settings, "GFF "));
        }
        // This runs only once every pending object has been written.
        writer.FinishReferences();
        if (dbs.Count > 0) extra["characterDbs"] = dbs;

        // A module database that is not open is not saved, and the load then leaves the module
        // database as it is.
        if (world.Module.Database is { IsOpen: true } db)
            extra["moduleDb"] = Convert.ToBase64String(db.Serialize());

        // A 'TEMP:' template is carried by the save, because the objects spawned from it need
        // it after a load. Only the host's own 'TEMP:' memory source is saved.
        var temps = new JsonArray();
        foreach (var memory in world.Resources.Sources.OfType<MemorySource>().Where(s => s.Description == "TEMP:"))
            foreach (ResKey key in memory.Keys)
                if (memory.Read(key) is { } bytes)
                    temps.Add(new JsonObject
                    {
                        ["resref"] = key.ResRef, ["type"] = key.Type, ["data"] = Convert.ToBase64String(bytes),
                    });
        if (temps.Count > 0) extra["tempTemplates"] = temps;

        // The possessing players: the creature, the account that controls it and its vault
        // file, so the account can be relinked after a load.
        var players = new JsonArray();
        foreach (Creature possessor in FamiliarPossession.Players(world))
            players.Add(new JsonObject
            {
                ["obj"] = writer.KeyOf(possessor),
                ["player"] = (possessor.Player ?? possessor.FamiliarController)?.PlayerName ?? "",
                ["vaultFile"] = possessor.VaultFile,
            });

        warnings = writer.Warnings;
        return new JsonObject
        {
            ["format"] = FormatVersion,
            ["engine"] = typeof(World).Assembly.ManifestModule.ModuleVersionId.ToString(),
            ["time"] = world.Time,
            ["nextId"] = world.NextObjectId,
            ["timerSeq"] = world.TimerSequence,
            ["players"] = players,
            ["world"] = root,
            ["systems"] = systems,
            ["host"] = host,
            ["timers"] = timers,
            ["objects"] = objects,
            ["extra"] = extra,
        };
    }

    /// <summary>
    /// Replaces <paramref name="world"/>'s contents with what <paramref name="snap"/> holds.
    /// A format that cannot be read <b>throws before a byte of the world is touched</b>
    /// (design/17-saving.md).
    /// </summary>
    public static Restored Apply(World world, JsonObject snap)
    {
        // A missing "format" is refused like a newer one. Any version at or below FormatVersion is
        // read, and a non-integer value throws from GetValue.
        var format = snap["format"]?.GetValue<int>();
        if (format is null or > FormatVersion)
            throw new InvalidDataException($"save format {snap["format"]} is not supported by this engine");

        var result = new Restored();

        // ---- Step 1: fresh objects for everything in the file. ----
        var byKey = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        // Reusable areas are matched by resref, ignoring case. Of several with the same resref
        // only the first can be reused, and each is reused at most once because a match removes
        // it.
        var registered = new List<GameObject>();
        // An area the current set of files loads, waiting to be found again by its name.
        Dictionary<string, Area> redownload = world.Areas
            .Where(a => a.SourceResRef.Length == 0)
            .GroupBy(a => a.ResRef, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Per kept area: its tiles and the walkmesh owners of its doors as the current files
        // loaded them, so the walkmesh pass can tell whether the saved game changed them.
        var walkmeshes = new Dictionary<Area, (TileInfo[] Tiles, HashSet<int> Door)>();

        JsonArray objectArray = snap["objects"] as JsonArray ?? [];
        foreach (JsonObject o in objectArray.OfType<JsonObject>())
        {
            // "k" and "t" are required; a record missing either throws rather than producing a
            // warning.
            var key = o["k"]!.GetValue<string>();
            var type = o["t"]!.GetValue<string>();
            Type? clrType = SnapshotTypes.ResolveType(type);
            if (clrType is null || !typeof(GameObject).IsAssignableFrom(clrType))
            {
                // A skipped object gets no byKey entry, so its fields, character database and
                // player link are skipped later too.
                result.Warnings.Add($"object {key}: unknown type {type}");
                continue;
            }

            GameObject obj;
            if (clrType == typeof(Module))
                obj = world.Module;                                 // the instance already running
            else if (clrType == typeof(Area) && o["src"]?.GetValue<string>() is "" or null
                     && o["resref"]?.GetValue<string>() is { } name && redownload.Remove(name, out Area reused))
            {
                // The area the current files loaded is kept, and what the saved game placed
                // in it is laid over.
                obj = reused;
                // The tiles are cloned and the door owners copied here, before step 2 populates
                // fields, because that population can overwrite both with the saved state;
                // RestoreWalkmesh compares against these copies.
                walkmeshes[reused] = (
                    (TileInfo[])reused.Tiles.Clone(),
                    reused.ObjectsOf<Door>().Select(d => d.WalkmeshOwner).Where(x => x != 0).ToHashSet());
            }
            else
                obj = (GameObject?)Activator.CreateInstance(clrType, nonPublic: true)
                      ?? throw new InvalidDataException($"cannot create {clrType.Name}");

            obj.Id = o["id"]!.GetValue<uint>();
            // If a key appears twice, the later object replaces the earlier one in byKey.
            byKey[key] = obj;
            // An object without "reg", or with "reg" false, is created but not given to the
            // world's registry.
            if (o["reg"]?.GetValue<bool>() == true) registered.Add(obj);
        }

        // Registered objects are the ones a typed reference can be resolved against after the load.
        world.ReplaceObjects(registered);

        // ---- Step 2: fields. Roots and objects now exist, so references resolve directly. ----
        var reader = new SnapshotReader(world, byKey);
        // The world's root fields are populated first, then systems, the script host, timers and
        // object fields.
        if (snap["world"] is JsonObject rootFields) reader.Populate(world, rootFields);

        JsonArray systemArray = snap["systems"] as JsonArray ?? [];
        foreach (JsonObject sys in systemArray.OfType<JsonObject>())
        {
            var typeName = sys["type"]!.GetValue<string>();
            // Systems are matched by full type name. A running system absent from the file keeps
            // its current state.
            IWorldSystem? current = world.Systems.FirstOrDefault(x => x.GetType().FullName == typeName);
            if (current is null) { result.Warnings.Add($"system {typeName} no longer exists"); continue; }
            JsonObject? fields = sys["fields"] as JsonObject;
            if (fields is not null) reader.Populate(current, fields);
        }

        if (snap["host"] is JsonObject host && world.Scripts is { } scripts)
        {
            scripts.ScheduleSequence = host["seq"]?.GetValue<long>() ?? 0;
            reader.Read(host["params"], scripts.PendingParams.GetType(), scripts.PendingParams);
            var scheduled = new List<(ScriptSituation, uint, double, long)>();
            JsonArray scheduledArray = host["scheduled"] as JsonArray ?? [];
            foreach (JsonObject d in scheduledArray.OfType<JsonObject>())
            {
                ScriptSituation? situation = reader.Read<ScriptSituation>(d["s"], null);
                // A situation that reads as null is dropped with the same warning as one whose
                // program is missing.
                if (situation?.Program is null)
                    result.Warnings.Add("a delayed command's script is missing; dropped");
                else scheduled.Add((situation, d["self"]!.GetValue<uint>(), d["at"]!.GetValue<double>(), d["seq"]!.GetValue<long>()));
            }
            scripts.ReplaceScheduled(scheduled);
        }

        // ---- Timers. ----
        var timers = new List<(Action cb, double at, long seq)>();
        // A timer whose callback reads as null is dropped without a warning.
        JsonArray timerArray = snap["timers"] as JsonArray ?? [];
        foreach (JsonObject t in timerArray.OfType<JsonObject>())
            if (reader.Read<Action?>(t["do"], null) is { } cb)
                timers.Add((cb, t["at"]!.GetValue<double>(), t["seq"]!.GetValue<long>()));

        // ---- Object fields. ----
        foreach (JsonObject o in objectArray.OfType<JsonObject>())
            if (byKey.TryGetValue(o["k"]!.GetValue<string>(), out GameObject? obj) && o["f"] is JsonObject objectFields)
                reader.Populate(obj, objectFields);

        world.ReplaceTimers(timers);
        // A save without timerSeq keeps the running world's sequence, whereas a missing script
        // "seq" resets to 0.
        world.TimerSequence = snap["timerSeq"]?.GetValue<long>() ?? world.TimerSequence;

        uint maxId = registered.Count == 0 ? 0 : registered.Max(o => o.Id);
        // The next id never falls back onto a registered object. For example, a saved nextId of 40
        // with registered ids up to 57 gives 58. Unregistered objects' ids are not counted.
        world.NextObjectId = Math.Max((uint)(snap["nextId"]?.GetValue<uint>() ?? 0), maxId + 1);

        // ---- Actions. ----
        // A delayed command whose script is missing is dropped from the action queues.
        foreach (GameObject obj in byKey.Values)
            obj.Actions.RemoveAll(a => a is DoCommandAction z && z.Situation is { Program: null });

        // ---- Areas: walkmesh, and the routing built from it. ----
        foreach (Area area in world.Areas) RestoreWalkmesh(world, area, walkmeshes);

        // ---- Databases, templates and the player directory. ----
        RestorePersistence(world, snap["extra"] as JsonObject, byKey, result);

        // The curse penalties of the registered creatures are rebuilt from what was restored.
        foreach (Creature creature in registered.OfType<Creature>())
            world.System<EffectSystem>().RestoreCursePenalties(creature);

        // ---- The possessing players. ----
        JsonArray playerArray = snap["players"] as JsonArray ?? [];
        // A player whose object is unknown or not a Creature is skipped without a warning.
        foreach (JsonObject p in playerArray.OfType<JsonObject>())
            if (byKey.TryGetValue(p["obj"]!.GetValue<string>(), out GameObject? obj) && obj is Creature possessor)
                result.Players.Add((possessor, p["player"]?.GetValue<string>() ?? ""));

        // What the reader could not restore.
        foreach (string w in reader.Warnings) result.Warnings.Add(w);

        return result;
    }

    // ---- Walkmesh: kept when unchanged, rebuilt otherwise ----

    /// <summary>
    /// An area kept from the current files keeps its walkmesh when neither its tile layout nor
    /// its walkmesh doors differ from what those files loaded; every other area is rebuilt.
    /// The doors' state is synced into the walkmesh afterwards in either case.
    /// </summary>
    private static void RestoreWalkmesh(World world, Area area, Dictionary<Area, (TileInfo[], HashSet<int>)> reused)
    {
        // An area not kept from the current files is always rebuilt.
        bool rebuild = true;
        if (reused.TryGetValue(area, out var fresh))
        {
            bool sameLayout = fresh.Item1.Length == area.Tiles.Length && fresh.Item1.AsSpan().SequenceEqual(area.Tiles);
            // This checks only that every door owner now in the area was among those the files
            // loaded. A door the save no longer has does not by itself force a rebuild.
            bool sameDoors = area.ObjectsOf<Door>().Where(d => d.WalkmeshOwner != 0).All(d => fresh.Item2.Contains(d.WalkmeshOwner));
            rebuild = !sameLayout || !sameDoors;
        }

        if (rebuild)
        {
            WalkmeshBuilder.Rebuild(world, area);
            // A rebuilt walkmesh invalidates the routing, so the pathfinder is reset with it.
            area.ResetPathfinder();
        }
        // The door tiles hold whichever state the save left them in, so the walk-door hook is
        // what brings walkability and routing back in line with the doors.
        DoorService.SyncWalkmesh(area);
    }

    // ---- Persistence (design/17-saving.md) ----

    private static void RestorePersistence(World world, JsonObject? extra, Dictionary<string, GameObject> byKey, Restored result)
    {
        // With no "extra" section, templates, character databases and the module database are all
        // left as they are.
        if (extra is null) return;
        var persistence = world.System<PersistenceSystem>();

        // 'TEMP:' first: an object spawned from a generated template finds its blueprint there.
        JsonArray temps = extra["tempTemplates"] as JsonArray ?? [];
        foreach (JsonObject t in temps.OfType<JsonObject>())
            persistence.SetTemplate(t["resref"]!.GetValue<string>(), t["type"]!.GetValue<ushort>(), Convert.FromBase64String(t["data"]!.GetValue<string>()));

        if (extra["characterDbs"] is JsonObject dbs)
        {
            // Keys that do not name a restored Creature are skipped without a warning.
            foreach ((string key, JsonNode? node) in dbs)
            {
                // A null entry has no database to put back.
                if (byKey.TryGetValue(key, out GameObject? obj) && obj is Creature body && node is not null)
                {
                    // Unlike the module database, bad base64 or GFF data here is not turned into a
                    // warning; the exception leaves Apply after the world has been changed.
                    var struc = Gff.Read(Convert.FromBase64String(node.GetValue<string>()));
                    // The saved database is laid into the template's "SQLite" field just long
                    // enough for the persistence system to load it; the field is then put back
                    // as it was.
                    GffField? link = body.Template.Field("SQLite");
                    if (link is not null)
                    {
                        // The field's type and value are kept so they can be put back after
                        // CharacterDb reads the struct.
                        GffType type = link.Type;
                        object? value = link.Value;
                        link.Type = GffType.Struct;
                        link.Value = struc;
                        persistence.CharacterDb(body);
                        link.Type = type;
                        link.Value = value;
                    }
                    else
                    {
                        // With no "SQLite" field, one is added for the load and removed again, so
                        // the template ends without it.
                        body.Template.SetStruct("SQLite", struc);
                        persistence.CharacterDb(body);
                        body.Template.Remove("SQLite");
                    }
                }
            }
        }

        if (extra["moduleDb"]?.GetValue<string>() is { } moduleDb)
        {
            // Only InvalidDataException becomes a warning; any other exception from decoding or
            // loading leaves Apply.
            try { world.System<PersistenceSystem>().ModuleDb(world.Module).Load(Convert.FromBase64String(moduleDb)); }
            catch (InvalidDataException e) { result.Warnings.Add($"module database not restored: {e.Message}"); }
        }
    }
}
