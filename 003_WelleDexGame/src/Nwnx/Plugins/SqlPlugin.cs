namespace WelleDex.Game.Nwnx.Plugins;

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using WelleDex.Aurora;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;

/// <summary>One position in a prepared statement, with its type resolved when the script pushes it.
/// A Null is still a bound value: a position counts as provided once somebody gave it a value,
/// null or not.</summary>
public readonly record struct NwnxSqlValue(
    NwnxSqlValue.Kinds Kind,
    string Text = "",
    long Integer = 0,
    float Real = 0f,
    byte[]? Bytes = null)
{
    public enum Kinds { Null, Int, Float, String, ObjectId, Bytes }

    /// <summary>The bound value as text. An ObjectId is its signed value and a float its
    /// six-decimal form.</summary>
    public string AsText() => Kind switch
    {
        Kinds.ObjectId or Kinds.Int => Integer.ToString(CultureInfo.InvariantCulture),
        Kinds.Float => ((double)Real).ToString("F6", CultureInfo.InvariantCulture),
        _ => Text,
    };
}

/// <summary>NWNX's SQL plugin surface, against whichever backend the environment names.
///
/// <list type="bullet">
/// <item>Everything hangs off one prepared statement and one result set, kept per registry, so
/// running two queries at once is not supported.</item>
/// <item>Which driver is live is read once, at the first call; changing NWNX_SQL_TYPE afterwards
/// changes nothing but what GetDatabaseType reports.</item>
/// </list>
/// A statement that fails reports a zero id, GetLastError's text, and GetAffectedRows -1. A
/// successful non-SELECT reports the driver's affected row count.</summary>
public static class SqlPlugin
{
    private const string P = "SQL";

    /// <summary>The driver factory. Tests swap this for a target of their own.</summary>
    public static Func<NwnxRegistry, World, INwnxSqlTarget?>? TargetFactory;

    /// <summary>
    /// Keyed weakly on the registry: a registry's state lives as long as the registry does, and
    /// this table alone does not keep a registry alive.
    /// </summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, State> States = new();

    /// <summary>Per-registry state: one statement and one result set at a time.</summary>
    private sealed class State
    {
        public INwnxSqlTarget? Target;
        public string ConnectError = "";

        public string Query = "";
        // The parameter count the driver reported when the statement prepared — the bind bounds any
        // later call checks against. -1 until a statement has prepared.
        public int ParameterCount = -1;
        /// <summary>
        /// A null entry is a position never bound, unlike a bound Kinds.Null. The list only grows
        /// as far as the highest position bound, so it can be shorter than ParameterCount.
        /// </summary>
        public readonly List<NwnxSqlValue?> Binds = [];

        public List<object?[]> Rows = [];
        public int NextRow;
        /// <summary>
        /// Neither PrepareQuery nor ExecutePreparedQuery clears this; it holds the last row read
        /// until ReadNextRow moves on.
        /// </summary>
        public object?[]? ActiveRow;
        public bool Prepared;
        public int QueryId;
        public int Affected = -1;

        public string LastError = "";
    }

    private static State Get(NwnxCall n) => States.GetValue(n.Registry, _ => new State());

    private static INwnxSqlTarget? Target(NwnxCall n, State st)
    {
        if (st.Target is not null)
        {
            return st.Target;
        }
        try
        {
            // An unset factory, or one that returns null, falls back to CreateTarget. A failed
            // connect leaves Target null, so the next call that needs a target tries again.
            st.Target = TargetFactory?.Invoke(n.Registry, n.World) ?? CreateTarget(n.Registry, n.World);
            n.Registry.Log($"[nwnx] SQL: connected to {st.Target.Type}");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failed connection is reported to the log and kept for GetLastError.
            st.ConnectError = e.Message;
            n.Registry.Log($"[nwnx] SQL: cannot connect: {e.Message}");
        }
        return st.Target;
    }

    /// <summary>Picks the backend NWNX_SQL_TYPE names (SQLite by default), or throws for a name
    /// that is none of them.</summary>
    public static INwnxSqlTarget? CreateTarget(NwnxRegistry reg, World world)
    {
        // An unset NWNX_SQL_TYPE means SQLite; the name is trimmed and upper-cased, so " mysql "
        // picks MySQL.
        string type = (reg.Env("NWNX_SQL_TYPE") ?? "SQLITE").Trim().ToUpperInvariant();
        bool utf8 = reg.EnvBool("NWNX_SQL_USE_UTF8");
        // With NWNX_SQL_DATABASE unset the SQLite file is nwnx.sqlite3nwnxee. An unknown type
        // throws, and Target turns that into ConnectError.
        return type switch
        {
            // One SQLite file the whole module shares, in the persistence database directory.
            "SQLITE" => new NwnxSqliteTarget(Path.Combine(world.System<PersistenceSystem>().DatabaseDir,
                (reg.Env("NWNX_SQL_DATABASE") ?? "nwnx") + ".sqlite3nwnxee"), utf8),
            "MYSQL" => new NwnxAdoTarget(NwnxAdoTarget.Kind.MySql, reg),
            "POSTGRESQL" => new NwnxAdoTarget(NwnxAdoTarget.Kind.PostgreSql, reg),
            _ => throw new InvalidOperationException($"unknown NWNX_SQL_TYPE '{type}'"),
        };
    }

    /// <summary>Only a non-empty error replaces the last one.</summary>
    private static void SetError(State st, string error)
    {
        if (error.Length > 0)
        {
            st.LastError = error;
        }
    }

    private static void ClearPrepared(State st)
    {
        // Only the statement and its binds go; Rows and ActiveRow stay, so rows already fetched
        // can still be read after DestroyPreparedQuery.
        st.Target?.DestroyPrepared();
        st.Prepared = false;
        st.ParameterCount = -1;
        st.Binds.Clear();
    }

    [NwnxFunc(P, "PrepareQuery")]
    private static void PrepareQuery(NwnxCall n)
    {
        string query = n.PopString();
        State st = Get(n);
        // The old statement goes before the new one prepares, so a failed prepare leaves nothing
        // to execute.
        ClearPrepared(st);
        st.Rows = [];
        st.NextRow = 0;
        st.Affected = -1;
        var t = Target(n, st);
        if (t is null)
        {
            // SetError leaves LastError as it was when ConnectError is empty.
            SetError(st, st.ConnectError);
            n.Push(0);
        }
        else if (!t.Prepare(query, out int parameters, out string error))
        {
            SetError(st, error);
            n.Push(0);
        }
        else
        {
            st.Prepared = true;
            st.Query = query;
            st.ParameterCount = parameters;
            n.Push(1);
        }
    }

    [NwnxFunc(P, "ExecutePreparedQuery")]
    private static void ExecutePreparedQuery(NwnxCall n)
    {
        State st = Get(n);
        var t = st.Target;
        if (!st.Prepared || t is null)
        {
            n.Registry.Log("[nwnx] SQL: trying to execute a prepared query without a successful PrepareQuery");
            n.Push(0);
            return;
        }
        // The id is taken before the driver runs, so a failed execute uses one up too and the log
        // names it.
        int id = ++st.QueryId;
        // Rows are emptied before executing, so a failure leaves no stale result set to read.
        st.Rows = [];
        st.NextRow = 0;
        if (!t.Execute(st.Binds, out var rows, out int affected, out string error))
        {
            st.Affected = -1;
            SetError(st, error);
            n.Registry.Log($"[nwnx] SQL: query {id} failed: {error}");
            n.Push(0);
            return;
        }
        st.Rows = rows ?? [];
        // AffectedRows is the statement's own count for a non-SELECT and -1 after a SELECT.
        st.Affected = rows is null ? affected : -1;
        n.Push(id);
    }

    [NwnxFunc(P, "ReadyToReadNextRow")]
    private static void Ready(NwnxCall n)
    {
        State st = Get(n);
        n.Push(st.NextRow < st.Rows.Count);
    }

    [NwnxFunc(P, "ReadNextRow")]
    private static void ReadNextRow(NwnxCall n)
    {
        State st = Get(n);
        if (st.NextRow < st.Rows.Count)
        {
            // Past the end, ActiveRow stays on the last row read.
            st.ActiveRow = st.Rows[st.NextRow++];
        }
    }

    /// <summary>The cell at a column of the active row; false when there is no active row or the
    /// column is out of range.</summary>
    private static bool Cell(State st, int column, out object? value)
    {
        value = null;
        var row = st.ActiveRow;
        if (row is null || column < 0 || column >= row.Length)
        {
            return false;
        }
        value = row[column];
        return true;
    }

    /// <summary>A text cell is pushed as it is; a byte cell is decoded by the SQLite target when that
    /// is the live backend and as Windows-1252 otherwise; any other cell pushes the empty string. A
    /// missing cell pushes nothing.</summary>
    [NwnxFunc(P, "ReadDataInActiveRow")]
    private static void ReadData(NwnxCall n)
    {
        int column = n.PopInt();
        State st = Get(n);
        if (!Cell(st, column, out object? value))
        {
            return;
        }
        n.Push(value switch
        {
            string s => s,
            byte[] bytes => st.Target is NwnxSqliteTarget sqlite
                ? sqlite.Decode(bytes)
                : WelleDex.Aurora.Text.Windows1252.GetString(bytes),
            _ => "",
        });
    }

    /// <summary>The position a bind names, or -1 (logged) when no statement is prepared or the
    /// position is outside its parameters.</summary>
    private static int Position(NwnxCall n, State st)
    {
        int pos = n.PopInt();
        // With two parameters, positions 0 and 1 pass; every position fails while ParameterCount
        // is -1.
        if (!st.Prepared || pos < 0 || pos >= st.ParameterCount)
        {
            n.Registry.Log($"[nwnx] SQL: prepared argument position {pos} out of bounds");
            return -1;
        }
        // Binding position 2 first pads the list to [null, null, value].
        while (st.Binds.Count <= pos)
        {
            st.Binds.Add(null);
        }
        return pos;
    }

    private static void Bind(NwnxCall n, Func<NwnxCall, NwnxSqlValue> value)
    {
        State st = Get(n);
        int pos = Position(n, st);
        // Position pops first, so the position comes before the value in argument order. The value
        // is popped even when the position was rejected, so a bad position still takes the whole
        // argument list off the stack.
        var v = value(n);
        if (pos >= 0)
        {
            st.Binds[pos] = v;
        }
    }

    [NwnxFunc(P, "PreparedInt")]
    private static void PreparedInt(NwnxCall n) =>
        Bind(n, c => new NwnxSqlValue(NwnxSqlValue.Kinds.Int, Integer: c.PopInt()));

    [NwnxFunc(P, "PreparedString")]
    private static void PreparedString(NwnxCall n) =>
        Bind(n, c => new NwnxSqlValue(NwnxSqlValue.Kinds.String, Text: c.PopString()));

    [NwnxFunc(P, "PreparedFloat")]
    private static void PreparedFloat(NwnxCall n) =>
        Bind(n, c => new NwnxSqlValue(NwnxSqlValue.Kinds.Float, Real: c.PopFloat()));

    [NwnxFunc(P, "PreparedNULL")]
    private static void PreparedNull(NwnxCall n) => Bind(n, _ => new NwnxSqlValue(NwnxSqlValue.Kinds.Null));

    [NwnxFunc(P, "PreparedObjectId")]
    private static void PreparedObjectId(NwnxCall n) =>
        // The id's own two's-complement value as a signed int.
        Bind(n, c => new NwnxSqlValue(NwnxSqlValue.Kinds.ObjectId, Integer: (int)c.PopObjectId()));

    /// <summary>Binds the serialized form of an object: base64 text when isString is set, the raw
    /// bytes when it is not. An object that cannot be stored binds an empty value.</summary>
    [NwnxFunc(P, "PreparedObjectFull")]
    private static void PreparedObjectFull(NwnxCall n) => Bind(n, c =>
    {
        var o = c.PopObject();
        bool isString = c.PopInt() != 0;
        byte[]? bytes = o is not null && ObjectSerializer.CanStore(o)
            ? ObjectSerializer.ToBytes(c.World, o, true)
            : null;
        return isString
            ? new NwnxSqlValue(NwnxSqlValue.Kinds.String, Text: bytes is null ? "" : Convert.ToBase64String(bytes))
            : new NwnxSqlValue(NwnxSqlValue.Kinds.Bytes, Bytes: bytes ?? []);
    });

    /// <summary>OBJECT_INVALID.</summary>
    private const uint Invalid = 0x7F000000;

    /// <summary>The read side of PreparedObjectFull: rebuilds an object from a cell of the active row
    /// and pushes its id, or OBJECT_INVALID when the cell is missing or cannot be read.</summary>
    [NwnxFunc(P, "ReadFullObjectInActiveRow")]
    private static void ReadFullObject(NwnxCall n)
    {
        // Every argument is popped before the cell is checked, so an early return leaves none on
        // the stack.
        int column = n.PopInt();
        var owner = n.PopObject();
        float x = n.PopFloat();
        float y = n.PopFloat();
        float z = n.PopFloat();
        bool isString = n.PopInt() != 0;
        State st = Get(n);
        if (!Cell(st, column, out object? value))
        {
            n.PushObject(Invalid);
            return;
        }
        byte[]? bytes = null;
        if (isString)
        {
            // Base64 text; a cell that is not base64 reads as nothing.
            try
            {
                // A byte cell holding base64 is read through Latin1, which maps each byte to one
                // char; Trim drops whitespace around the text.
                string text = value is string s ? s : value is byte[] bs ? Encoding.Latin1.GetString(bs) : "";
                bytes = Convert.FromBase64String(text.Trim());
            }
            catch (FormatException)
            {
                bytes = null;
            }
        }
        else
        {
            // The raw cell; only a byte cell is read.
            bytes = value as byte[];
        }
        // An empty value, as PreparedObjectFull binds for an object it cannot store, reads back as
        // OBJECT_INVALID without deserializing.
        GameObject? made = bytes is { Length: > 0 } ? Deserialize(n.World, bytes, owner, new(x, y, z)) : null;
        n.PushObject(made?.Id ?? Invalid);
    }

    private static GameObject? Deserialize(World world, byte[] data, GameObject? owner, System.Numerics.Vector3 at)
    {
        if (owner is Areas.Area area)
        {
            // An area owner places the object at the given position in that area.
            return Placed(world, ObjectSerializer.FromBytes(
                world, data, new(area.Id, at, 0), null, true), area, at);
        }
        // Any other owner loads into its own area, or else the world's first area; with no area at
        // all nothing is made.
        var on = owner?.Area ?? world.Areas.FirstOrDefault();
        if (on is null)
        {
            return null;
        }
        // Outside an area owner, the object loads at the default position.
        var load = new Location(on.Id, default, 0);
        // An item owner hands the object to whoever holds that item; a creature, a store or a
        // placeable with an inventory takes it itself.
        GameObject? parent = owner switch
        {
            Item ownerItem => world.Inventory.Owner(ownerItem),
            Creature or Store => owner,
            Placeable { HasInventory: true } => owner,
            _ => null,
        };
        var made = Placed(world, ObjectSerializer.FromBytes(world, data, load, parent, true), on, default);
        var item = made as Item;
        // An item that ended up in an area, and anything that is neither a creature nor an item, is
        // taken out of the area again.
        bool placed = item is not null && item.Area is not null;
        if (placed || made is not null and not Creature and not Item)
        {
            world.LiftFromArea(made!);
        }
        return made;
    }

    /// <summary>A creature deserialized into the area gets its arrival there.</summary>
    private static GameObject? Placed(World world, GameObject? o, Areas.Area area, System.Numerics.Vector3 at)
    {
        if (o is Creature creature && creature.Area == area)
        {
            world.AddToArea(creature, area, at, creature.Facing, true, false);
        }
        return o;
    }

    [NwnxFunc(P, "GetAffectedRows")]
    private static void AffectedRows(NwnxCall n) => n.Push(Get(n).Affected);

    [NwnxFunc(P, "GetDatabaseType")]
    private static void DatabaseType(NwnxCall n)
    {
        State st = Get(n);
        // Asking the type also attempts a connection. Without a target it reports NWNX_SQL_TYPE
        // upper-cased but not trimmed, or the empty string when unset.
        n.Push(Target(n, st)?.Type ?? (n.Registry.Env("NWNX_SQL_TYPE") ?? "").ToUpperInvariant());
    }

    [NwnxFunc(P, "DestroyPreparedQuery")]
    private static void Destroy(NwnxCall n) => ClearPrepared(Get(n));

    [NwnxFunc(P, "GetLastError")]
    private static void LastError(NwnxCall n)
    {
        State st = Get(n);
        n.Push(st.LastError);
        // Reading the error clears it, so a second call returns the empty string until something
        // fails again.
        st.LastError = "";
    }

    [NwnxFunc(P, "GetPreparedQueryParamCount")]
    private static void ParamCount(NwnxCall n) => n.Push(Get(n).ParameterCount);

    [NwnxFunc(P, "PostgreSQL_SetNextQueryResultsBinaryMode")]
    private static void BinaryMode(NwnxCall n)
    {
        State st = Get(n);
        var t = Target(n, st);
        if (t is not null)
        {
            t.NextQueryBinary = true;
        }
    }

    /// <summary>Closes the target of a registry that is shutting down.</summary>
    public static void Close(NwnxRegistry reg)
    {
        if (!States.TryGetValue(reg, out State? st))
        {
            return;
        }
        // With the state removed, a later call on this registry starts from a fresh State and
        // connects again.
        st.Target?.Dispose();
        States.Remove(reg);
    }
}
