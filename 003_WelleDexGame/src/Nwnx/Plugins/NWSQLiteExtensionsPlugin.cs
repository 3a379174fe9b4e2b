/*
 * Exposes SQLite extensions to the game: named Mersenne-Twister generators callable from SQL, and
 * an nwscript call that copies a 2DA resource into a module-database table made read-only by
 * triggers. Settings are cached per registry in Cached and re-read once the registry's
 * EnvironmentVariable source changes. Opened must run for each database for the MT_ functions to
 * exist there. All databases opened under one registry share one dictionary of generators, so a
 * seed set through one database affects values read through another.
 */
using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Persistence;

namespace WelleDex.Game.Nwnx.Plugins;

/// NWSQLiteExtensions: the seeded Mersenne-Twister functions, the 2DA table and databases
/// on all object types.
public static class NWSQLiteExtensionsPlugin
{
    /// The current value of both settings, re-read whenever the environment variables
    /// come from a different source.
    private sealed record Settings(
        Func<string, string> Source,
        bool AllObjects,
        bool Mersenne);

    /// The Mersenne-Twister states by name, shared by the MT_SEED, MT_VALUE and
    /// MT_DISCARD functions.
    private static readonly ConditionalWeakTable<NwnxRegistry, Dictionary<string, MersenneTwister>>
        Twisters = new();

    /// <summary>
    /// Keyed weakly by registry, so an entry lives only as long as its registry does.
    /// </summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, Settings> Cached = new();

    private static NwnxRegistry Registry(World w) => NwnxRegistry.Of(w);

    private static Settings Of(World w)
    {
        var r = Registry(w);
        // A cached entry is reused only while the registry still reads variables through an equal
        // delegate; otherwise both flags are read again.
        if (Cached.TryGetValue(r, out var cached) && cached.Source == r.EnvironmentVariable) return cached;
        cached = new(r.EnvironmentVariable,
            r.EnvBool("NWNX_NWSQLITEEXTENSIONS_ENABLE_DATABASE_ON_ALL_OBJECT_TYPES"),
            r.EnvBool("NWNX_NWSQLITEEXTENSIONS_ENABLE_MERSENNE_TWISTER_FUNCTIONS"));
        Cached.AddOrUpdate(r, cached);
        return cached;
    }

    private const string P = "NWSQLiteExtensions";
    private const string Env2DA = "NWNX_NWSQLITEEXTENSIONS_ENABLE_2DA_VIRTUAL_TABLE_MODULE";
    private const string EnvMersenne = "NWNX_NWSQLITEEXTENSIONS_ENABLE_MERSENNE_TWISTER_FUNCTIONS";
    private const string EnvAllObjects = "NWNX_NWSQLITEEXTENSIONS_ENABLE_DATABASE_ON_ALL_OBJECT_TYPES";

    /// The resource type of a 2DA.
    private const ushort TwoDAType = 2017;

    /// <summary>The most values MT_DISCARD skips in one call, so that no call holds SQL up
    /// for long.</summary>
    private const long MaxDiscard = 10_000_000;

    /// Whether databases are enabled on all object types.
    public static bool DatabaseOnAllObjects(World w) => Of(w).AllObjects;

    /// Registers the SQL functions on each opened database.
    public static void Opened(World w, SqlDb db)
    {
        // With the Mersenne flag off, none of the three functions is registered on this database.
        if (!Of(w).Mersenne) return;
        // Ordinal comparison makes generator names case-sensitive, so "Loot" and "loot" are
        // separate streams.
        var twisters = Twisters.GetValue(Registry(w), _ => new(StringComparer.Ordinal));
        SQLitePCL.raw.sqlite3_create_function(db.Handle, "MT_SEED", 2, 1, null, (ctx, _, args) =>
        {
            var name = SQLitePCL.raw.sqlite3_value_text(args[0]).utf8_to_string() ?? "";
            // An empty or NULL name seeds nothing and yields 0; MT_VALUE yields -1 in the same
            // case.
            if (name.Length == 0) { SQLitePCL.raw.sqlite3_result_int(ctx, 0); return; }
            // Reseeding a name replaces its generator, restarting that stream from the new seed.
            twisters[name] = new((uint)SQLitePCL.raw.sqlite3_value_int64(args[1]));
            SQLitePCL.raw.sqlite3_result_int(ctx, 1);
        });
        SQLitePCL.raw.sqlite3_create_function(db.Handle, "MT_VALUE", 1, 1, null, (ctx, _, args) =>
        {
            var name = SQLitePCL.raw.sqlite3_value_text(args[0]).utf8_to_string() ?? "";
            if (name.Length == 0) { SQLitePCL.raw.sqlite3_result_int(ctx, -1); return; }
            SQLitePCL.raw.sqlite3_result_int64(ctx, Twister(twisters, name).Next());
        });
        SQLitePCL.raw.sqlite3_create_function(db.Handle, "MT_DISCARD", 2, 1, null, (ctx, _, args) =>
        {
            var name = SQLitePCL.raw.sqlite3_value_text(args[0]).utf8_to_string() ?? "";
            if (name.Length == 0) { SQLitePCL.raw.sqlite3_result_int(ctx, 0); return; }
            var twister = Twister(twisters, name);
            // The count is capped at MaxDiscard, so 25,000,000 skips 10,000,000 values; zero or a
            // negative count skips nothing but still returns 1.
            for (var left = Math.Min(SQLitePCL.raw.sqlite3_value_int64(args[1]), MaxDiscard); left > 0; left--) twister.Next();
            SQLitePCL.raw.sqlite3_result_int(ctx, 1);
        });
    }

    private static MersenneTwister Twister(Dictionary<string, MersenneTwister> all, string name)
    {
        // A name used before any MT_SEED gets a generator seeded with 5489, the standard MT19937
        // default, so its values are still reproducible.
        if (!all.TryGetValue(name, out var t)) all[name] = t = new(5489u);
        return t;
    }

    /// One name quoted as an SQL identifier.
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// The nwscript call: builds a real table holding the 2DA's rows and returns whether
    /// it succeeded.
    [NwnxFunc("NWSQLiteExtensions", "CreateVirtual2DATable")]
    private static void CreateVirtual2DATable(NwnxCall n)
    {
        // Arguments are popped in the order resref, hints, table.
        var resref = n.PopString();
        var hints = n.PopString();
        var table = n.PopString();
        // The 2DA flag is read on each call rather than cached.
        if (!n.Registry.EnvBool(Env2DA) || resref.Length == 0 ||
            !n.World.Resources.Contains(resref, TwoDAType))
        {
            n.Push(0); return;
        }
        // An empty table name makes the table take the resref's name.
        if (table.Length == 0) table = resref;
        var two = n.World.Resources.TwoDA(resref);
        var db = n.World.System<PersistenceSystem>().ModuleDb(n.World.Module);
        var columns = two.Columns.Select((c, i) =>
        {
            // Each hint character types the column at its index: hints "12" on three columns give
            // INTEGER, REAL, TEXT; columns beyond the hints are TEXT.
            var kind = i < hints.Length ? hints[i] switch
            {
                '1' => " INTEGER",
                '2' => " REAL",
                _ => " TEXT",
            } : " TEXT";
            return Quote(c) + kind;
        });
        // Quote doubles embedded quotes, so my"table becomes "my""table".
        var q = Quote(table);
        try
        {
            db.Exec($"DROP TABLE IF EXISTS {q};CREATE TABLE {q} ({string.Join(", ", columns)});");
            // Raised only while rows are written and lowered in the finally, so a failed insert
            // still resets it.
            db.Internal = true;
            try
            {
                // Parameter 1 is the rowid and column c binds at c + 2, as the loop below uses.
                var stmt = db.Prepare(
                    $"INSERT INTO {q} (rowid{string.Concat(two.Columns.Select(c => ", " + Quote(c)))}) VALUES (?{string.Concat(two.Columns.Select(_ => ", ?"))})", out var err)
                    ?? throw new InvalidOperationException(err);
                using (stmt)
                {
                    // Wrapping all inserts in one transaction commits the rows together.
                    db.Exec("BEGIN");
                    for (var r = 0; r < two.RowCount; r++)
                    {
                        // Clearing binds leaves empty or null cells unbound, so they are stored as
                        // NULL rather than as the previous row's value.
                        stmt.Reset(clearBinds: true);
                        // The rowid is the 2DA row index, starting at 0.
                        stmt.BindInt(1, r);
                        for (var col = 0; col < two.Columns.Length; col++)
                        {
                            var value = two.Get(r, col);
                            if (value != null && value.Length > 0) stmt.BindText(col + 2, value);
                        }
                        stmt.Step();
                    }
                    db.Exec("COMMIT");
                }
            }
            finally
            {
                db.Internal = false;
            }
            // The table mirrors the 2DA, so it is kept read-only.
            var msg = $"table {table} may not be modified".Replace("'", "''");
            // Each trigger is dropped first so a repeated call recreates it; the message has its
            // single quotes doubled because it sits inside an SQL string literal.
            foreach (var op in new[] { "INSERT", "UPDATE", "DELETE" })
                db.Exec($"DROP TRIGGER IF EXISTS temp.{Quote(table + "_nwnx_" + op.ToLowerInvariant())};" +
                    $"CREATE TEMP TRIGGER {Quote(table + "_nwnx_" + op.ToLowerInvariant())} BEFORE {op} ON main.{q} BEGIN SELECT RAISE(ABORT, '{msg}'); END;");
            db.UndroppableTables.Add(table);
            n.Push(1);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught, including a failed Prepare, which is
            // logged and reported to the script as 0.
            n.Registry.Log($"[nwnx] {P}: cannot create table {table} for {resref}: {ex.Message}");
            n.Push(0);
        }
    }
}

/// The Mersenne Twister MT19937.
public sealed class MersenneTwister
{
    private const int N = 624;
    private readonly uint[] mt = new uint[N];
    private int index;

    /// Seeds the way the classic implementation does: one word seeded, the rest derived.
    public MersenneTwister(uint seed)
    {
        mt[0] = seed;
        for (var i = 1; i < N; i++)
            mt[i] = 1812433253u * (mt[i - 1] ^ (mt[i - 1] >> 30)) + (uint)i;
        // Setting index to N makes the first Next regenerate the state before returning anything.
        index = N;
    }

    /// The next value, regenerating the whole state every 624 of them.
    public uint Next()
    {
        if (index >= N)
        {
            for (var i = 0; i < N; i++)
            {
                // Joins the top bit of this word with the low 31 bits of the next, wrapping at the
                // end of the array.
                var x = (mt[i] & 0x80000000u) | (mt[(i + 1) % N] & 0x7fffffffu);
                // Words near the end read indices that wrap to the start, which were already
                // regenerated earlier in this pass.
                mt[i] = mt[(i + 397) % N] ^ (x >> 1) ^ ((x & 1) != 0 ? 0x9908b0dfu : 0u);
            }
            index = 0;
        }
        var y = mt[index++];
        // These four shifts and masks are the MT19937 tempering step applied to the raw state
        // word.
        y ^= y >> 11;
        y ^= (y << 7) & 0x9d2c5680u;
        y ^= (y << 15) & 0xefc60000u;
        y ^= y >> 18;
        return y;
    }
}
