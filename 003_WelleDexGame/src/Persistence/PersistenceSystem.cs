namespace WelleDex.Game.Persistence;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.SaveGames;

/// <summary>
/// The game's persistence facility - everything that survives the process and
/// is not the running world: the campaign databases, the module database, the
/// per-character and per-object databases, object UUIDs and temporary
/// templates.
/// </summary>
public sealed class PersistenceSystem : IWorldSystem, IDisposable
{
    /// <summary>The table the campaign values live in.</summary>
    public const string CampaignTable = "db";

    /// <summary>The original's campaign table schema, reproduced verbatim
    /// because saved campaign databases must keep working.</summary>
    private const string CampaignSchema =
        "CREATE TABLE IF NOT EXISTS migrations (migration_label text not null, created_at int not null default (strftime('%s','now')), primary key (migration_label));"
        + "INSERT OR IGNORE INTO migrations (migration_label) VALUES ('schema');"
        + "INSERT OR IGNORE INTO migrations (migration_label) VALUES ('20191203190521');"
        + "CREATE TABLE IF NOT EXISTS db (varname varchar not null, playerid varchar not null, vartype tinyint not null, payload blob not null, compressed bool not null default false, unique(varname, playerid));"
        + "CREATE TABLE IF NOT EXISTS meta (key varchar, value varchar);";

    private readonly World _world;
    /// <summary>
    /// Keys from CampaignKey are already lower-cased. The case-insensitive comparer also covers
    /// keys that were added directly.
    /// </summary>
    private readonly Dictionary<string, SqlDb> _campaigns = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<uint, SqlDb> _characters = [];
    private readonly Dictionary<uint, SqlDb> _others = [];
    private SqlDb? _module;
    private MemorySource? _temp;

    /// <summary>Where the campaign databases live, in place of the world's
    /// user directory. Only the campaigns are written; the character and
    /// module databases live in memory.</summary>
    public string? RootOverride;

    /// <summary>A directory every world uses in place of its user directory,
    /// unless <see cref="RootOverride"/> is set.</summary>
    public static string? SandboxRoot;

    /// <summary>Where the system's messages go.</summary>
    public Action<string> Log = Console.WriteLine;

    public int Order => 1000; // after the scripts, so a write in the last script reaches the disk
    public string UserRoot => RootOverride ?? SandboxRoot ?? _world.Resources.Paths.UserRoot;
    public string DatabaseDir => Path.Combine(UserRoot, "database");

    public PersistenceSystem(World world) => _world = world;

    public void Step(float dt) => EndOfScripts();

    /// <summary>Lets every open database finish the scripts' work and drops
    /// the character and object databases whose owner is gone.</summary>
    public void EndOfScripts()
    {
        foreach (var db in AllOpen())
        { db.EndOfScripts(Log); }

        // ToList copies the entries so they can be removed inside the loop. Each dropped database
        // is disposed first.
        foreach (var (id, db) in _characters.ToList())
        {
            if (_world.Get(id) is null)
            {
                db.Dispose();
                _characters.Remove(id);
            }
        }

        foreach (var (id, db) in _others.ToList())
        {
            if (_world.Get(id) is null)
            {
                db.Dispose();
                _others.Remove(id);
            }
        }
    }

    private IEnumerable<SqlDb> AllOpen()
    {
        foreach (var db in _campaigns.Values) if (db.IsOpen) yield return db;
        foreach (var db in _characters.Values) if (db.IsOpen) yield return db;
        foreach (var db in _others.Values) if (db.IsOpen) yield return db;
        if (_module is { IsOpen: true }) yield return _module;
    }

    /// <summary>
    /// The file name a campaign name maps to: its ASCII letters, digits and
    /// underscores, lower-cased; null when none are left.
    /// </summary>
    public static string? CampaignKey(string name)
    {
        // Every other character is dropped, including non-ASCII letters. For example, "My
        // Campaign-2" becomes "mycampaign2".
        string s = new(name.Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').ToArray());
        return s.Length == 0 ? null : s.ToLowerInvariant();
    }

    public string CampaignPath(string key) => Path.Combine(DatabaseDir, key + ".sqlite3");

    public SqlDb? Campaign(string name, bool create = true)
    {
        if (CampaignKey(name) is not { } key) return null;
        // A cached database that has since been closed is opened again and replaces the entry.
        if (_campaigns.TryGetValue(key, out var cached) && cached.IsOpen) return cached;

        string path = CampaignPath(key);
        if (!create && !File.Exists(path)) return null; // a read for a campaign nobody wrote

        try { cached = SqlDb.Open(path); }
        catch (IOException e)
        { Log($"[campaign] {key}: cannot open ({e.Message})"); return null; }

        // The schema's own tables are marked as protected.
        cached.ProtectedTables = BuiltinTables;
        Opened(cached);

        // Applied on every open; the statements only create what is missing.
        try { cached.Exec(CampaignSchema); }
        catch (InvalidOperationException e)
        { cached.Dispose(); Log($"[campaign] {key}: unreadable database ({e.Message})"); return null; }

        return _campaigns[key] = cached;
    }

    /// <summary>The tables the campaign schema defines.</summary>
    private static readonly string[] BuiltinTables = ["db", "migrations", "meta"];

    public void DestroyCampaign(string name)
    {
        if (CampaignKey(name) is not { } key) return;
        // The open handle is disposed before deleting, so the file is not still in use. The
        // journal, WAL and shared-memory side files go with it. A failed delete is logged and the
        // remaining files are still tried.
        if (_campaigns.Remove(key, out var db)) db.Dispose();
        string path = CampaignPath(key);
        foreach (string f in new[] { path, path + "-journal", path + "-wal", path + "-shm" })
        {
            try { if (File.Exists(f)) File.Delete(f); }
            catch (IOException e) { Log("[campaign] cannot delete " + f + ": " + e.Message); }
        }
    }

    /// <summary>The database a script on this object reads and writes right
    /// now, or null when the object has none.</summary>
    public SqlDb? ObjectDb(GameObject o) => o switch
    {
        Module m => ModuleDb(m),
        Creature { } cr when FamiliarPossession.SessionOf(cr) is { } session
            => CharacterDb(session.PlayerCreature ?? cr),

        null or Area => null,

        // Other objects get a database of their own when the plugin allows it.
        _ when NWSQLiteExtensionsPlugin.DatabaseOnAllObjects(_world) => OtherDb(o),

        _ => null,
    };

    private SqlDb OtherDb(GameObject o)
    {
        // One in-memory database per object id. EndOfScripts disposes it once the object no longer
        // exists.
        if (_others.TryGetValue(o.Id, out var db) && db.IsOpen) return db;
        var fresh = Opened(SqlDb.OpenMemory());
        return _others[o.Id] = fresh;
    }

    private SqlDb Opened(SqlDb db)
    {
        NWSQLiteExtensionsPlugin.Opened(_world, db);
        return db;
    }

    public SqlDb ModuleDb(Module m)
    {
        // There is one module database whatever module is passed. Only the call that creates it
        // assigns m.Database.
        if (_module is { IsOpen: true }) return _module;
        _module = Opened(SqlDb.OpenMemory());
        m.Database = _module;
        return _module;
    }

    public SqlDb CharacterDb(Creature c)
    {
        if (c.Database is { IsOpen: true } existing) return existing;

        var db = Opened(SqlDb.OpenMemory());
        var stored = c.Template.GetStruct("SQLite");

        // The stored image carries an ``SQL3`` header; one that cannot be
        // unwrapped is not handed to SQLite.
        if (stored?.GetBytes("Data") is { Length: > 0 } image)
        {
            // If unwrapping fails, the character keeps a fresh empty database. The flag set below
            // keeps that empty one from replacing the stored image.
            try { db.Load(CompressedBuffer.Unwrap("SQL3", image)); }
            catch (InvalidDataException e)
            {
                // A database that cannot be read is not written back, so the
                // stored copy is kept.
                c.DatabaseUnreadable = true;
                Log($"[sql] {c.Name.FirstString}: character database not restored (it will be kept as stored): {e.Message}");
            }
        }

        c.Database = db;
        // Registered here so EndOfScripts drops it once the creature is gone.
        _characters[c.Id] = db;
        return db;
    }

    /// <summary>The character's database as a struct to store with the
    /// character: the serialized image, compressed behind an ``SQL3`` header.
    /// Null when there is no open database or the stored one could not be
    /// read.</summary>
    public static GffStruct? CharacterDbStruct(Creature c)
    {
        if (c.Database is not { IsOpen: true } db)
        { return null; }

        // Returning null leaves the character's previously stored image in place.
        if (c.DatabaseUnreadable)
        { return null; }

        byte[] data = CompressedBuffer.Wrap("SQL3", db.Serialize(), 2);
        return new GffStruct(10)
            .Set("Data", GffType.Void, data)
            .SetDWord("Size", (uint)data.Length);
    }

    /// <summary>
    /// Items, creatures, placeables, triggers, doors, waypoints, stores,
    /// encounters and areas - the objects that can carry a UUID.
    /// </summary>
    public static bool CanCarryUuid(GameObject o) => o is
        Item or Creature or Placeable or Trigger or Door or Waypoint or Store or Encounter or Area;

    /// <summary>The object's UUID, assigning a fresh one the first time.</summary>
    public string GetUuid(GameObject o)
    {
        if (!CanCarryUuid(o)) return "";
        // A UUID counts as the object's only while the table still points back to this object.
        if (o.Uuid is not null && Owner(o.Uuid) == o) return o.Uuid;

        // A UUID carried in the object's template is claimed first, so a
        // reference to it from a save still finds the object.
        if (o.Uuid is null && TemplateAccess.TemplateOf(o)?.GetString("UUID", "") is { Length: > 0 } fromTemplate
            && TryClaim(o, fromTemplate))
        { return fromTemplate; }

        string uuid;
        // The loop rejects any UUID that has an entry in the table, stale ones included. TryClaim
        // below therefore meets no live owner.
        do { uuid = Guid.NewGuid().ToString(); } while (_uuids.ContainsKey(uuid));
        TryClaim(o, uuid);
        return uuid;
    }

    public void RefreshUuid(GameObject o)
    {
        if (!CanCarryUuid(o)) return;

        // The old UUID is released only if this object still owns it. An entry held by another
        // object is left alone.
        if (o.Uuid is not null && Owner(o.Uuid) == o) _uuids.Remove(o.Uuid);

        o.Uuid = null;
        string uuid;
        do { uuid = Guid.NewGuid().ToString(); } while (_uuids.ContainsKey(uuid));
        TryClaim(o, uuid);
    }

    /// <summary>Gives the object this UUID unless another live object holds
    /// it; a collision raises ``NWNX_ON_UUID_COLLISION``, is logged and
    /// fails.</summary>
    public bool TryClaim(GameObject o, string uuid)
    {
        // A UUID whose table entry points at a gone object, or at one now carrying another UUID,
        // has no owner and can be reclaimed.
        var existing = Owner(uuid);
        if (existing is not null && existing != o)
        {
            var collision = NwnxEvent.Begin(_world, "NWNX_ON_UUID_COLLISION", o)?.Add("UUID", uuid);
            collision?.Before();
            Log($"[uuid] {o}: UUID {uuid} already belongs to {existing}; the new object gets none");
            collision?.After();
            return false;
        }
        // When an object switches UUID, its previous entry is released so a lookup of that value
        // no longer finds it.
        if (o.Uuid is not null && o.Uuid != uuid && Owner(o.Uuid) == o) _uuids.Remove(o.Uuid);
        o.Uuid = uuid;
        _uuids[uuid] = o.Id;
        return true;
    }

    private readonly Dictionary<string, uint> _uuids = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An entry counts only while its object is alive and still carries that exact UUID. Stale
    /// entries are ignored, not removed.
    /// </summary>
    private GameObject? Owner(string uuid) =>
        _uuids.TryGetValue(uuid, out uint id) && _world.Get(id) is { } o && o.Uuid == uuid ? o : null;

    public GameObject? ByUuid(string uuid)
    {
        // An empty UUID never matches, not even an object whose template carries an empty one.
        if (uuid.Length == 0) return null;
        if (Owner(uuid) is { } o) return o;

        // An object whose template carries this UUID but that never claimed
        // it: claim it now.
        foreach (var cand in _world.AllObjects)
        {
            // This scans every object in the world, and the first unclaimed match takes the UUID.
            if (cand.Uuid is null && !cand.IsDestroyed && CanCarryUuid(cand)
                && string.Equals(TemplateAccess.TemplateOf(cand)?.GetString("UUID", ""), uuid, StringComparison.OrdinalIgnoreCase)
                && TryClaim(cand, uuid))
            { return cand; }
        }
        return null;
    }

    /// <summary>Puts a resource into the ``TEMP:`` source, which is looked up
    /// ahead of all others.</summary>
    public void SetTemplate(string resref, ushort type, byte[] data)
    {
        // The source is created on first use and put ahead of all others, so a TEMP: template
        // overrides a resource with the same key.
        if (_temp is null) _world.Resources.AddFirst(_temp = new MemorySource("TEMP:"));
        _temp.Set(ResKey.Of(resref, type), data);
    }

    public void Dispose()
    {
        _world.System<NwnxRegistry>().Shutdown();
        foreach (var db in _campaigns.Values) db.Dispose();
        foreach (var db in _characters.Values) db.Dispose();
        _module?.Dispose();
        _campaigns.Clear();
        _characters.Clear();
        _module = null;
    }
}

/// <summary>
/// A writable in-memory resource source, used for the ``TEMP:`` templates.
/// </summary>
public sealed class MemorySource : IResourceSource
{
    public string Description { get; }
    private readonly Dictionary<ResKey, byte[]> _data = [];

    public MemorySource(string description) => Description = description;

    public void Set(ResKey key, byte[]? data)
    {
        // Set, Contains, Read and Keys lock the same dictionary, so they can be called from
        // different threads.
        lock (_data)
        {
            if (data is null) _data.Remove(key);
            else _data[key] = data;
        }
    }

    public bool Contains(ResKey key)
    {
        lock (_data) return _data.ContainsKey(key);
    }

    public byte[]? Read(ResKey key)
    {
        lock (_data) return _data.TryGetValue(key, out var d) ? d : null;
    }

    public IEnumerable<ResKey> Keys
    {
        // Returns a copy, so callers can enumerate it while Set runs.
        get { lock (_data) return _data.Keys.ToList(); }
    }
}
