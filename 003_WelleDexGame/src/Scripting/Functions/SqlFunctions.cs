/*
 * Exposes SQLite queries to scripts. A prepare call builds an SqlQuery around one prepared
 * statement for a campaign or object database. Bind calls fill its named parameters, SqlStep
 * advances it row by row, getters read columns of the current row, and SqlResetQuery rewinds it
 * for reuse. The SqlQuery's Error, Executed and Done fields decide which later calls still act.
 * Usable is the gate for binding, stepping, column reads and reset, and it returns null without a
 * new report once Error is set.
 */
using System;
using System.Linq;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// sqlite* compatibility. A query is one live prepared statement. Reset+rebind reuses it, which
/// is what the "same query, new bindings" idiom relies on. Failures set the query's error
/// (SqlGetError), log, and send an "SQL error" message to every player.
/// </summary>
static class SqlFunctions
{
    static PersistenceSystem Sys(Call c) { return c.World.System<PersistenceSystem>(); }

    static void Fail(Call c, SqlQuery q, string message, int code = 1)
    {
        // The decorated text, with code, database label, script name and SQL, becomes the query's
        // Error. SqlGetError therefore returns this form, not the raw SQLite message.
        message = "sqlite error: " + message + " (code=" + code + ", db=" + q.Db
                  + ", script=" + c.Thread.Program.Name + ", query=" + q.Sql + ")";
        q.Error = message;
        c.Host.Log("[sql] " + c.Function.Name + " (" + c.Thread.Program.Name + "): " + message);
        // The broadcast reaches live player characters only when the world has an output channel.
        // The log line and Error are set regardless.
        if (c.World.Output != null)
            foreach (Creature cr in c.World.AllObjects.OfType<Creature>().Where(x => x.IsPC && !x.IsDestroyed))
                c.World.Output.SendMessage(cr, "SQL error: " + message);
    }

    // ---- preparing ----

    static SqlQuery Prepared(Call c, SqlDb db, string sql, string dbName)
    {
        // Fail runs before Db is assigned, so the message for a missing database shows the query's
        // default Db label.
        var q = new SqlQuery { Sql = sql };
        if (db == null) { Fail(c, q, "no such database"); return q; }
        q.Db = dbName;
        if (sql.Trim().Length == 0) return q;                    // executing an empty query is a silent no-op
        // An empty query leaves Statement null and Error empty, which Usable turns into a quiet
        // null for every later call.
        q.Statement = db.Prepare(sql, out string err);
        // On a failed prepare, the message combines the text returned by Prepare with the handle's
        // extended error code.
        if (q.Statement == null) Fail(c, q, err, SQLitePCL.raw.sqlite3_extended_errcode(db.Handle));
        return q;
    }

    /// <summary>SqlPrepareQueryCampaign(sCampaign, sQuery). An unloadable campaign still gets
    /// a failing query object, so scripts read a clean SqlGetError (with the real reason logged).</summary>
    [NwFunc("SqlPrepareQueryCampaign")]
    static object PrepareCampaign(Call c)
    {
        // An IOException while opening or creating the campaign database is only logged. db stays
        // null, so Prepared reports "no such database" on the query it returns.
        SqlDb db = null;
        try { db = Sys(c).Campaign(c.S(0), create: true); }
        catch (System.IO.IOException e) { c.Host.Log("[sql] " + e.Message); }
        return Prepared(c, db, c.S(1), "Campaign(" + c.S(0) + ")");
    }

    [NwFunc("SqlPrepareQueryObject")]
    static object PrepareObject(Call c)
    {
        // The label is "Module()" for the module and "Player(tag)" otherwise; a null owner gives
        // "Player()".
        var owner = c.Obj(0);
        return Prepared(c, Sys(c).ObjectDb(owner), c.S(1),
                        (owner is Module ? "Module()" : "Player(" + owner?.Tag + ")"));
    }

    [NwFunc("SqlDestroyDatabase")]
    static object Destroy(Call c)
    {
        // A missing object database is skipped by the null-conditional call.
        Sys(c).ObjectDb(c.Obj(0))?.DropSchema();
        return null;
    }

    [NwFunc("SqlGetError")] static object Error(Call c) { return c.Q(0).Error; }

    // ---- binding ----

    static SqlStatement Usable(Call c, SqlQuery q)
    {
        if (q.Error.Length > 0) return null;                     // failed at prepare: already reported
        // Only a statement that exists but is no longer valid gets reported here. A null Statement
        // from an empty query returns null quietly.
        if (q.Statement is SqlStatement st && st.IsValid) return st;
        if (q.Statement != null) Fail(c, q, "query is not prepared or its database was destroyed");
        return null;
    }

    /// <summary>
    /// This is the shared path for the typed binders. Argument 0 is the query and argument 1 the
    /// parameter name, and the delegate receives the statement and the resolved parameter index.
    /// </summary>
    static object Bind(Call c, System.Func<SqlStatement, int, int> bind)
    {
        SqlQuery q = c.Q(0);
        SqlStatement st = Usable(c, q);
        if (st == null) return null;
        // Binding is refused once SqlStep has run. SqlResetQuery clears Executed so binding works
        // again.
        if (q.Executed) { Fail(c, q, "already executed"); return null; }
        int i = st.ParameterIndex(c.S(1));
        // An index of 0 means the name matched no parameter in the statement.
        if (i == 0) { Fail(c, q, "no such named parameter: " + c.S(1)); return null; }
        int rc = bind(st, i);
        // A non-OK bind result is reported with the connection's error message and that result
        // code.
        if (rc != SQLitePCL.raw.SQLITE_OK) Fail(c, q, st.Db.ErrorMessage, rc);
        return null;
    }

    /// <summary>
    /// Writes the components joined by colons, in the x:y:z form that ParseVector reads back.
    /// </summary>
    static string VectorText(System.Numerics.Vector3 v)
    { return CoreFunctions.FloatToString(v.X, 0, 6) + ":" + CoreFunctions.FloatToString(v.Y, 0, 6) + ":"
           + CoreFunctions.FloatToString(v.Z, 0, 6); }

    /// <summary>Reads "x:y:z" leniently (each component is a leading-decimal, C atof).</summary>
    static readonly System.Text.RegularExpressions.Regex VectorPattern = new System.Text.RegularExpressions.Regex(
        @"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?):\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?):\s*"
        + @"([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)");
    static System.Numerics.Vector3 ParseVector(string text)
    {
        // Only the three leading numbers matter, and text after z is ignored. For example, " 1.5:
        // -2:3abc" reads as (1.5, -2, 3), while "1:2" fails the pattern and reads as the zero
        // vector.
        var m = VectorPattern.Match(text);
        return m.Success
            ? new System.Numerics.Vector3(CoreFunctions.ParseLeadingFloat(m.Groups[1].Value),
                                          CoreFunctions.ParseLeadingFloat(m.Groups[2].Value),
                                          CoreFunctions.ParseLeadingFloat(m.Groups[3].Value))
            : System.Numerics.Vector3.Zero;
    }

    /// <summary>
    /// The typed binders differ only in how argument 2 is stored: ints as integers, floats as
    /// doubles, and strings, vectors and JSON as text.
    /// </summary>
    [NwFunc("SqlBindInt")]     static object BindInt(Call c)    { return Bind(c, (st, i) => st.BindInt(i, c.I(2))); }
    [NwFunc("SqlBindFloat")]   static object BindFloat(Call c)  { return Bind(c, (st, i) => st.BindDouble(i, c.F(2))); }
    [NwFunc("SqlBindString")]  static object BindString(Call c) { return Bind(c, (st, i) => st.BindText(i, c.S(2))); }
    [NwFunc("SqlBindVector")]  static object BindVector(Call c) { return Bind(c, (st, i) => st.BindText(i, VectorText(c.V(2)))); }
    [NwFunc("SqlBindJson")]    static object BindJson(Call c)   { return Bind(c, (st, i) => st.BindText(i, JsonFunctions.Dump(c.J(2)))); }

    [NwFunc("SqlBindObject")]
    static object BindObject(Call c)
    {
        var obj = c.Obj(2);
        // Argument 3 is passed to the serializer as a flag. A null object, or one the serializer
        // cannot store, yields no blob.
        byte[] blob = obj != null && ObjectSerializer.CanStore(obj)
                      ? ObjectSerializer.ToBytes(c.World, obj, c.I(3) != 0) : null;
        if (blob == null)
        {
            // NULL it, so a rerun that failed here can't leak the previous run's value
            var q = c.Q(0); var nst = Usable(c, q);
            // The parameter is nulled only if the query is usable and the name resolves to an
            // index above 0. Fail runs in either case.
            if (nst != null && nst.ParameterIndex(c.S(1)) is > 0 and int ni) nst.BindNull(ni);
            Fail(c, q, obj == null ? "SqlBindObject: invalid object"
                                   : "SqlBindObject: " + obj.Type + " objects cannot be serialized");
            return null;
        }
        // Only this path goes through Bind's already-executed and parameter-name checks.
        return Bind(c, (st, i) => st.BindBlob(i, blob));
    }

    // ---- stepping ----

    [NwFunc("SqlStep")]
    static object Step(Call c)
    {
        SqlQuery q = c.Q(0);
        // This check catches a query that never went through Prepared: no statement, no error,
        // empty SQL and the default Db label. An empty query that was prepared has its Db set, so
        // it falls through to a quiet 0 instead.
        if (q.Statement == null && q.Error.Length == 0 && q.Sql.Length == 0 && q.Db == "(unknown db)")
        { Fail(c, q, "no query to step"); return 0; }
        SqlStatement st = Usable(c, q);
        // Once Done is set, further steps return 0 without touching the statement until a reset.
        if (st == null || q.Done) return 0;
        // Executed is set before stepping, so binding stays blocked even if this step fails.
        q.Executed = true;
        int rc = st.Step();
        if (rc == SQLitePCL.raw.SQLITE_ROW) return 1;
        // Any result other than a row ends the query. SQLITE_DONE ends it quietly; anything else
        // is reported with the extended error code.
        q.Done = true;
        if (rc != SQLitePCL.raw.SQLITE_DONE) Fail(c, q, st.Db.ErrorMessage, SQLitePCL.raw.sqlite3_extended_errcode(st.Db.Handle));
        return 0;
    }

    /// <summary>The current row, or null (nw's reads are lenient: out of range reads back zero
    /// values rather than raising).</summary>
    static SqlStatement Row(Call c)
    {
        SqlQuery q = c.Q(0);
        SqlStatement st = Usable(c, q);
        if (st == null || !st.HasRow) return null;
        int i = c.I(1);
        // The column index is checked here too, so each getter returns its zero value for a
        // missing row or an out-of-range column, e.g. column 3 of a two-column result.
        return i >= 0 && i < st.ColumnCount ? st : null;
    }

    [NwFunc("SqlGetInt")]    static object GetInt(Call c)    { SqlStatement st = Row(c); return st != null ? (int)st.Int(c.I(1)) : 0; }
    [NwFunc("SqlGetFloat")]  static object GetFloat(Call c)  { SqlStatement st = Row(c); return st != null ? (float)st.Double(c.I(1)) : 0f; }
    [NwFunc("SqlGetString")] static object GetString(Call c) { SqlStatement st = Row(c); return st != null ? st.Text(c.I(1)) : ""; }

    [NwFunc("SqlGetVector")]
    static object GetVector(Call c)
    {
        SqlStatement st = Row(c);
        if (st == null) return System.Numerics.Vector3.Zero;
        int col = c.I(1);
        // a vector column holds 12 raw little-endian bytes; anything else reads as text
        if (st.ColumnType(col) == SQLitePCL.raw.SQLITE_BLOB && st.Blob(col) is { Length: 12 } b)
            return new System.Numerics.Vector3(System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(b),
                                               System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(4)),
                                               System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(8)));
        // Non-blob values, and blobs of any other length, go through ParseVector, so malformed
        // text reads as the zero vector.
        return ParseVector(st.Text(col));
    }

    [NwFunc("SqlGetJson")]
    static object GetJson(Call c)
    {
        SqlStatement st = Row(c);
        if (st == null) return JsonValue.Null;
        return JsonFunctions.Parse(st.Text(c.I(1)));
    }

    [NwFunc("SqlGetObject")]
    static object GetObject(Call c)
    {
        SqlStatement st = Row(c);
        if (st == null) return GameObject.InvalidId;
        // Arguments 2 to 4 go straight to the deserializer. A null result is reported on the
        // query, and the invalid id is returned.
        var o = ObjectSerializer.FromBytes(c.World, st.Blob(c.I(1)), c.L(2), c.Obj(3), c.I(4) != 0);
        if (o == null) { Fail(c, c.Q(0), "SqlGetObject: column does not hold a valid object for that location"); return GameObject.InvalidId; }
        return o.Id;
    }

    // ---- reuse ----

    [NwFunc("SqlResetQuery")]
    static object Reset(Call c)
    {
        SqlQuery q = c.Q(0);
        SqlStatement st = Usable(c, q);
        // Rewinds the statement and clears Executed and Done, so binding and stepping work again.
        // A nonzero argument 1 also clears the existing bindings.
        if (st != null)
        { st.Reset(clearBinds: c.I(1) != 0); q.Executed = q.Done = false; }
        return null;
    }

    [NwFunc("SqlGetColumnCount")]
    static object ColumnCount(Call c) { SqlStatement st = Usable(c, c.Q(0)); return st != null ? st.ColumnCount : 0; }

    [NwFunc("SqlGetColumnName")]
    static object ColumnName(Call c)
    {
        SqlQuery q = c.Q(0);
        SqlStatement st = Usable(c, q);
        if (st == null) return "";
        int i = c.I(1);
        // Unlike the value getters, an out-of-range index here is reported as an error, not just
        // answered with an empty value.
        if (i < 0 || i >= st.ColumnCount) { Fail(c, q, "column index out of range"); return ""; }
        return st.ColumnName(i);
    }
}
