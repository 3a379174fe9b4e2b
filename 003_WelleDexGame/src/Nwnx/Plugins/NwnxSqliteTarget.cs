/*
 * Two NWNX_Sql backends share one call pattern. Prepare stores or compiles a query and reports its
 * parameter count, Execute binds values and runs it, returning either rows or an affected-row
 * count, and DestroyPrepared drops that state. The SQLite target keeps one native statement handle
 * and sends all text through Encode/Decode so game text travels as bytes. The ADO target keeps
 * only the query text and counts placeholders itself, reopening its MySQL or PostgreSQL connection
 * when needed and converting each cell through Cell and GameText. Query failures come back as
 * false plus an error string, while the constructors can throw.
 */
using System.Text;
using WelleDex.Aurora;
using WelleDex.Game.Persistence;
using SQLitePCL;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// <c>NWNX_Sql_Type_SQLITE</c>: a SQLite database file at <see cref="Path"/>. Text goes in and out either as
/// Windows-1252 game text or, in UTF-8 mode, as those same bytes taken as code points 0..255 and encoded as UTF-8.
/// </summary>
public sealed class NwnxSqliteTarget : INwnxSqlTarget
{
    public const string Extension = ".sqlite3nwnxee";

    /// <summary>
    /// Game text is always Windows-1252, so both text modes start from these bytes.
    /// </summary>
    private static readonly Encoding Game = Text.Windows1252;

    private readonly sqlite3 _db;
    private readonly bool _utf8;

    /// <summary>
    /// The single live statement, replaced by each Prepare; _empty marks a Prepare whose text held
    /// no statement at all.
    /// </summary>
    private sqlite3_stmt? _stmt;
    private bool _empty;

    public string Type => "SQLITE";
    public bool NextQueryBinary { get; set; }

    public string Path { get; }

    public NwnxSqliteTarget(string path, bool utf8)
    {
        SqlDb.Init();
        Path = path;
        _utf8 = utf8;
        // SQLITE_OPEN_CREATE makes the file but not missing folders; GetFullPath lets a bare file
        // name still yield a directory.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);

        // SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE
        int rc = raw.sqlite3_open_v2(path, out _db,
            raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null);
        if (rc != raw.SQLITE_OK) throw new IOException($"cannot open {path}: {raw.sqlite3_errstr(rc).utf8_to_string()}");
        // Waits up to 2000 ms on a lock held by another connection before a step fails as busy.
        raw.sqlite3_busy_timeout(_db, 2000);
    }

    /// <summary>The game text as stored: its Windows-1252 bytes, or in UTF-8 mode those bytes as characters encoded
    /// once more as UTF-8.</summary>
    public byte[] Encode(string s)
    {
        // For example "é" becomes the single byte 0xE9; in UTF-8 mode that byte becomes char
        // U+00E9 and is stored as C3 A9.
        byte[] game = Game.GetBytes(s);
        if (!_utf8) return game;
        var chars = new char[game.Length];
        for (int i = 0; i < game.Length; i++) chars[i] = (char)game[i];

        return Encoding.UTF8.GetBytes(chars);
    }

    public string Decode(ReadOnlySpan<byte> bytes)
    {
        if (!_utf8) return Game.GetString(bytes);

        // Reverses Encode: C3 A9 decodes to U+00E9, which is narrowed to 0xE9 and read back as
        // "é"; any char above 255 becomes '?'.
        string chars = Encoding.UTF8.GetString(bytes);
        var b = new byte[chars.Length];
        for (int i = 0; i < chars.Length; i++) b[i] = chars[i] <= 255 ? (byte)chars[i] : (byte)'?';

        return Game.GetString(b);
    }

    /// <summary>
    /// SQLite's message is UTF-8, and it goes through Decode like stored text; in non-UTF-8 mode
    /// those bytes are read as Windows-1252.
    /// </summary>
    private string Error() => Decode(Encoding.UTF8.GetBytes(raw.sqlite3_errmsg(_db).utf8_to_string() ?? ""));

    public bool Prepare(string query, out int parameterCount, out string error)
    {
        // Only one statement lives at a time, so the previous one is finalized and the empty flag
        // cleared first.
        DestroyPrepared();
        parameterCount = -1; error = "";

        // The byte overload needs a terminating NUL, and SQLite compiles only the first statement
        // in the text.
        int rc = raw.sqlite3_prepare_v2(_db, Encode(query).Append((byte)0).ToArray(), out sqlite3_stmt stmt);
        if (rc != raw.SQLITE_OK) { error = Error(); stmt?.Dispose(); return false; }
        // A success with no statement means the text was empty or only comments; it counts as
        // prepared with zero parameters.
        if (stmt == null || stmt.IsInvalid) { stmt?.Dispose(); _empty = true; parameterCount = 0; return true; }

        _stmt = stmt;
        parameterCount = raw.sqlite3_bind_parameter_count(stmt);

        return true;
    }

    public bool Execute(IReadOnlyList<NwnxSqlValue?> binds, out List<object?[]>? rows,
        out int affected, out string error)
    {
        rows = null; affected = -1; error = "";
        // After an empty Prepare the error is whatever SQLite currently reports rather than the
        // fixed text.
        if (_stmt == null) { error = _empty ? Error() : "no prepared query"; return false; }

        // Reset rewinds a statement run before, and clearing bindings turns parameters left out of
        // this call into NULL.
        raw.sqlite3_reset(_stmt);
        raw.sqlite3_clear_bindings(_stmt);
        // Values are bound as text; NULLs and byte values are bound as NULL.
        for (int i = 0; i < binds.Count; i++)
        {
            // Bind slot i + 1 matches binds[i], since SQLite parameters are 1-based.
            if (binds[i] is not { } v) continue; // NULL/unbound is bound as NULL already

            if (v.Kind is NwnxSqlValue.Kinds.Null or NwnxSqlValue.Kinds.Bytes)
            {
                raw.sqlite3_bind_null(_stmt, i + 1);
                continue;
            }

            raw.sqlite3_bind_text(_stmt, i + 1, Encode(v.AsText()));
        }

        // A statement that returns no columns, such as an UPDATE, has a count of zero, which later
        // selects the affected-row result.
        int columns = raw.sqlite3_column_count(_stmt);
        var data = new List<object?[]>();
        int step;
        while ((step = raw.sqlite3_step(_stmt)) == raw.SQLITE_ROW)
        {
            // The caller gets bytes even for TEXT columns and decodes them itself.
            var row = new object?[columns];
            for (int c = 0; c < columns; c++)
                // Every non-NULL column comes back as its raw bytes.
                row[c] = raw.sqlite3_column_type(_stmt, c) == raw.SQLITE_NULL ? null : raw.sqlite3_column_blob(_stmt, c)
                    .ToArray();
            data.Add(row);
        }

        // Rows read before the failure are dropped, and the reset leaves the statement ready for
        // another Execute.
        if (step != raw.SQLITE_DONE) { error = Error(); raw.sqlite3_reset(_stmt); return false; }

        raw.sqlite3_reset(_stmt);
        // A query with columns always yields a list, possibly empty; otherwise sqlite3_changes
        // gives the rows touched by the last write.
        if (columns > 0) rows = data;
        else affected = raw.sqlite3_changes(_db);

        return true;
    }

    public void DestroyPrepared()
    {
        _stmt?.Dispose();
        _stmt = null;
        _empty = false;
    }

    public void Dispose()
    {
        // The statement is finalized before the connection closes.
        DestroyPrepared();
        raw.sqlite3_close_v2(_db);
        _db.Dispose();
    }
}

/// <summary>NWNX_Sql's MySQL ('?' placeholders) and PostgreSQL ('$1'/'$2'...) targets, over MySqlConnector and
/// Npgsql.</summary>
public sealed class NwnxAdoTarget : INwnxSqlTarget
{
    public enum Kind { MySql, PostgreSql }

    private readonly Kind _kind;
    private readonly string _connectionString;
    /// <summary>
    /// Kept open across calls; Connection() replaces it whenever it is not Open.
    /// </summary>
    private System.Data.Common.DbConnection? _connection;

    /// <summary>
    /// Only the text is held, and nothing is prepared on the server.
    /// </summary>
    private string? _query;

    public string Type => _kind == Kind.MySql ? "MYSQL" : "POSTGRESQL";
    public bool NextQueryBinary { get; set; }

    public NwnxAdoTarget(Kind kind, NwnxRegistry reg)
    {
        _kind = kind;
        var host = reg.Env("NWNX_SQL_HOST") ?? "localhost";
        // A port of 0 or less leaves the driver's default port in place.
        int port = reg.EnvInt("NWNX_SQL_PORT", 0);
        string? charset = reg.Env("NWNX_SQL_CHARACTER_SET");

        if (kind == Kind.MySql)
        {
            var b = new MySqlConnector.MySqlConnectionStringBuilder
            {
                Server = host,
                UserID = reg.Env("NWNX_SQL_USERNAME") ?? "",
                Password = reg.Env("NWNX_SQL_PASSWORD") ?? "",
                Database = reg.Env("NWNX_SQL_DATABASE") ?? "",
                // queries may use @user variables
                AllowUserVariables = true,
            };

            if (port > 0) b.Port = (uint)port;
            if (charset != null) b.CharacterSet = charset; // NWNX_SQL_CHARACTER_SET
            _connectionString = b.ConnectionString;
        }
        else
        {
            var b = new Npgsql.NpgsqlConnectionStringBuilder
            {
                Host = host,
                Username = reg.Env("NWNX_SQL_USERNAME"),
                Password = reg.Env("NWNX_SQL_PASSWORD"),
                Database = reg.Env("NWNX_SQL_DATABASE"),
            };

            if (port > 0) b.Port = port;
            if (charset != null) b.ClientEncoding = charset; // NWNX_SQL_CHARACTER_SET
            _connectionString = b.ConnectionString;
        }

        // Connecting here makes bad settings throw at construction rather than on the first query.
        Connection();
    }

    private System.Data.Common.DbConnection Connection()
    {
        // Any connection that is not Open, closed or broken, is disposed and replaced by a new
        // opened one.
        if (_connection is { State: System.Data.ConnectionState.Open }) return _connection;
        _connection?.Dispose();
        _connection = _kind == Kind.MySql ? new MySqlConnector.MySqlConnection(_connectionString) : new Npgsql.NpgsqlConnection(_connectionString);
        _connection.Open();
        return _connection;
    }

    /// <summary>How many parameters a query takes: the count of '?' (MySQL) or the highest '$n' (PostgreSQL), skipping
    /// quoted strings and identifiers ('a', "a", `a`) and SQL comments.</summary>
    public static int CountPlaceholders(string query, Kind kind)
    {
        // For MySQL "SELECT ?, '?' -- ?\n, ?" gives 2, and for PostgreSQL "SELECT $2, $1, '$3'"
        // gives 2, the highest number rather than a count.
        int most = 0;
        for (int i = 0; i < query.Length; i++)
        {
            char c = query[i];
            switch (c)
            {
                case '\'' or '"' or '`':
                {
                    // The scan skips to the matching closing quote; a doubled quote char stays
                    // inside, and in MySQL a backslash also skips the next char.
                    i++;
                    while (i < query.Length)
                    {
                        if (query[i] == '\\' && kind == Kind.MySql) { i++; }
                        else if (query[i] == c) { if (i + 1 < query.Length && query[i + 1] == c) { i++; } else break; }
                        i++;
                    }

                    break;
                }
                // A line comment runs to the newline; '#' starts one only for MySQL.
                case '-' when i + 1 < query.Length && query[i + 1] == '-':
                case '#' when kind == Kind.MySql:
                {
                    while (i < query.Length && query[i] != '\n') i++;
                    break;
                }
                case '/' when i + 1 < query.Length && query[i + 1] == '*':
                {
                    int end = query.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? query.Length : end + 1;
                    break;
                }
                case '?' when kind == Kind.MySql: most++; break;
                case '$' when kind == Kind.PostgreSql && i + 1 < query.Length && char.IsAsciiDigit(query[i + 1]):
                {
                    int end = i + 1;
                    while (end < query.Length && char.IsAsciiDigit(query[end])) end++;
                    // NumberStyles.None rejects signs and spaces, and a number too large for int
                    // fails to parse and is ignored.
                    if (int.TryParse(query.AsSpan(i + 1, end - i - 1), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out int n)) most = Math.Max(most, n);
                    // i ends on the last digit so the loop increment moves past the number.
                    i = end - 1;
                    break;
                }
            }
        }

        return most;
    }

    /// <summary>
    /// Never fails here; syntax errors only surface in Execute.
    /// </summary>
    public bool Prepare(string query, out int parameterCount, out string error)
    {
        error = "";
        _query = query;
        parameterCount = CountPlaceholders(query, _kind);
        return true;
    }

    private System.Data.Common.DbParameter Parameter(System.Data.Common.DbCommand cmd, NwnxSqlValue? value)
    {
        // PostgreSQL gets text typed as 'unknown', so the server resolves it from the context like a literal;
        // a byte value goes as BYTEA.
        if (_kind == Kind.PostgreSql)
        {
            var p = new Npgsql.NpgsqlParameter();
            switch (value)
            {
                case null or { Kind: NwnxSqlValue.Kinds.Null }: p.Value = DBNull.Value; p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown; break;
                case { Kind: NwnxSqlValue.Kinds.Bytes }: p.Value = value.Value.Bytes ?? []; p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Bytea; break;
                default: p.Value = value.Value.AsText(); p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown; break;
            }

            return p;
        }

        // Parameters are unnamed, so they match placeholders by position for both drivers.
        var par = cmd.CreateParameter();
        par.Value = value switch
        {
            // MySqlConnector takes plain CLR values: the value is unwrapped
            null or { Kind: NwnxSqlValue.Kinds.Null } => DBNull.Value,
            { Kind: NwnxSqlValue.Kinds.Int } => value.Value.Integer,
            { Kind: NwnxSqlValue.Kinds.Float } => value.Value.Real,
            { Kind: NwnxSqlValue.Kinds.ObjectId } => value.Value.Integer,
            { Kind: NwnxSqlValue.Kinds.Bytes } => value.Value.Bytes ?? [],
            _ => value.Value.Text,
        };
        return par;
    }


    public bool Execute(IReadOnlyList<NwnxSqlValue?> binds, out List<object?[]>? rows, out int affected, out string error)
    {
        rows = null; affected = -1; error = "";
        // The flag is read and cleared up front, so it covers only this one call even when the
        // call fails.
        bool binary = NextQueryBinary;
        NextQueryBinary = false;
        if (_query == null) { error = "no prepared query"; return false; }

        try
        {
            using var cmd = Connection().CreateCommand();
            cmd.CommandText = _query;
            int placeholders = CountPlaceholders(_query, _kind);
            // Binds beyond the placeholder count are ignored and missing ones become NULL, so 3
            // placeholders with 1 bind add 2 NULLs.
            for (int i = 0; i < placeholders; i++) cmd.Parameters.Add(Parameter(cmd, i < binds.Count ? binds[i] : null));

            using var reader = cmd.ExecuteReader();
            // No result columns means a write, so the affected count is returned and rows stays
            // null.
            if (reader.FieldCount == 0) { affected = reader.RecordsAffected; return true; }

            var data = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                // With the binary flag set, the first column's bytes stay raw instead of PostgreSQL's \x hex text.
                for (int c = 0; c < row.Length; c++) row[c] = Cell(reader.IsDBNull(c) ? null : reader.GetValue(c), binary && c == 0);
                data.Add(row);
            }

            rows = data;
            return true;
        }
        catch (System.Data.Common.DbException x)
        {
            // Only these two exception types become an error string; any other propagates to the
            // caller.
            error = GameText(x.Message);
            return false;
        }
        catch (InvalidOperationException x)
        {
            error = GameText(x.Message);
            return false;
        }
    }

    /// <summary>
    /// Order matters: float and double must match before the general IFormattable case so they get
    /// round-trip "R" formatting.
    /// </summary>
    private object? Cell(object? v, bool binary)
    {
        switch (v)
        {
            case null: return null;
            case byte[] blob:
                // For example bytes {0x01, 0xAB} become "\x01ab" unless the binary flag keeps them
                // raw.
                if (_kind == Kind.PostgreSql && !binary) return "\\x" + Convert.ToHexString(blob).ToLowerInvariant();
                return blob;
            case string s: return GameText(s);
            case bool b: return _kind == Kind.PostgreSql ? (b ? "t" : "f") : (b ? "1" : "0");
            case DateTime d:
                // On PostgreSQL any DateTime at exactly midnight prints as a date only.
                string format = d.TimeOfDay == TimeSpan.Zero && _kind == Kind.PostgreSql ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss";
                return d.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            case float f: return f.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            case double d: return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            case IFormattable f: return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            default: return GameText(v.ToString() ?? "");
        }
    }
    /// <summary>
    /// Each char is round-tripped alone, so a surrogate pair's halves each become '?'.
    /// </summary>
    private static string GameText(string s)
    {
        // Characters that Windows-1252 can't hold become '?'.
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(Text.Windows1252.GetString(Text.Windows1252.GetBytes(c.ToString())) == c.ToString() ? c : '?');

        return sb.ToString();
    }

    /// <summary>
    /// The connection stays open; only the query text is dropped.
    /// </summary>
    public void DestroyPrepared() => _query = null;

    public void Dispose()
    {
        // A later Connection() call would open a fresh connection.
        _connection?.Dispose();
        _connection = null;
    }
}
