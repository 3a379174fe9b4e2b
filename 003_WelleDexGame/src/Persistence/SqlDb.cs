using SQLitePCL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace WelleDex.Game.Persistence
{
	/// <summary>
	/// An open SQLite database: its handle, the authorizer that guards its tables, and a weak
	/// record of every statement prepared on it.
	/// </summary>
	public sealed class SqlDb : IDisposable
	{
		/// <summary>Table names a script may neither drop nor alter, nor drop a trigger on.</summary>
		public readonly HashSet<string> UndroppableTables = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The native handle is kept beside a weak reference, so a handle whose SqlStatement was
		/// collected can still be finalized here.
		/// </summary>
		private sealed record TrackedStatement(WeakReference<SqlStatement> Owner, sqlite3_stmt Handle);
		private readonly List<TrackedStatement> _statements = new();
		private static bool _initialised;

		// set while the database works on its own behalf, past the authorizer
		internal bool Internal;

		public sqlite3 Handle { get; private set; }
		public string FilePath { get; }
		public string[] ProtectedTables { get; set; }
		public bool IsOpen { get; private set; }


		/// <summary>Initialises the native library once.</summary>
		public static void Init()
		{
			if (_initialised) return;
			Batteries_V2.Init();
			_initialised = true;
		}

		private SqlDb(sqlite3 handle, string path)
		{
			Handle = handle;
			FilePath = path;
			IsOpen = true;
			SqlBuiltins.Register(this);
			raw.sqlite3_set_authorizer(handle, Authorize, null);
		}


		public static SqlDb Open(string path)
		{
			Init();
			// SQLite creates a missing file but not its folder, so the folder is created first.
			// The full path also gives a relative name with no folder part a directory to create.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
			int rc = raw.sqlite3_open_v2(path, out var handle, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null);
			if (rc != raw.SQLITE_OK)
				throw new IOException($"sqlite: cannot open {path}: {raw.sqlite3_errstr(rc).utf8_to_string()}");
			// a brief wait for the file lock beats failing here
			raw.sqlite3_busy_timeout(handle, 2000);
			return new SqlDb(handle, path);
		}

		public static SqlDb OpenMemory()
		{
			Init();
			if (raw.sqlite3_open_v2(":memory:", out var handle, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null)
				!= raw.SQLITE_OK)
				throw new IOException("sqlite: cannot open an in-memory database");
			// FilePath is null for an in-memory database; EndOfScripts logs it as "memory".
			return new SqlDb(handle, null);
		}

		// ------------------------------------------------------------
		//  Enforcement: what a script may do to WelleDex's own tables.

		/// <summary>The authorizer set at open: denies a script's changes to the undroppable
		/// tables and to <see cref="ProtectedTables"/>, unless <see cref="Internal"/> is set.</summary>
		private int Authorize(object userData, int action, string p0, string p1, string dbName, string trigger)
		{
			// While Internal is set, every action is allowed, on undroppable and protected tables
			// alike.
			if (Internal) return raw.SQLITE_OK;

			// an undroppable table may not be dropped or altered, nor have a trigger on it dropped
			if (UndroppableTables.Count > 0
				&& (action == raw.SQLITE_DROP_TABLE && UndroppableTables.Contains(p0)
					|| (action == raw.SQLITE_DROP_TRIGGER || action == raw.SQLITE_ALTER_TABLE) && UndroppableTables.Contains(p1)))
				return raw.SQLITE_DENY;

			// With no protected list, only the undroppable rule above applies.
			if (ProtectedTables == null) return raw.SQLITE_OK;

			string name = action switch
			{
				raw.SQLITE_DELETE or raw.SQLITE_DROP_TABLE or raw.SQLITE_INSERT or raw.SQLITE_UPDATE =>
					p0, // the table written to or dropped
				raw.SQLITE_ALTER_TABLE =>
					p1, // the table being altered
				raw.SQLITE_CREATE_INDEX or raw.SQLITE_CREATE_TRIGGER or raw.SQLITE_DROP_INDEX or raw.SQLITE_DROP_TRIGGER =>
					p1, // the table an index or trigger is on
				_ => null,                                 // not about one table
			};
			return name != null && ProtectedTables.Contains(name, StringComparer.OrdinalIgnoreCase)
				? raw.SQLITE_DENY : raw.SQLITE_OK;
		}
		public string ErrorMessage => IsOpen ? raw.sqlite3_errmsg(Handle).utf8_to_string() ?? "" : "database is closed";

		public SqlStatement? Prepare(string sql, out string error)
		{
			error = "";
			if (!IsOpen) { error = "database is closed"; return null; }
			// SQLite consults the authorizer while compiling, so a denied action fails here rather
			// than at step.
			var rc = raw.sqlite3_prepare_v2(Handle, sql, out var stmt);
			if (rc != raw.SQLITE_OK || stmt == null || stmt.IsInvalid)
			{
				error = ErrorMessage;
				stmt?.Dispose();
				// When SQLite reports no message, the caller still gets a non-empty error.
				if (error.Length == 0) error = "empty query";
				return null;
			}
			var s = new SqlStatement(this, stmt);
			lock (_statements)
			{
				// Pruning on every prepare stops the list growing with statements that scripts
				// dropped without disposing.
				CollectStatements(); // prune dead handles first
				_statements.Add(new TrackedStatement(new WeakReference<SqlStatement>(s), stmt));
			}
			return s;
		}

		// ------------------------------------------------------------
		//  Privileged work: setup, restore and conversion are not scripts.

		/// <summary>
		/// Exec on the database's own behalf, past the authorizer.
		/// </summary>
		public void Exec(string sql)
		{
			// Internal is cleared in finally, so a failed exec cannot leave the authorizer
			// bypassed.
			Internal = true;
			try
			{
				string err;
				var rc = raw.sqlite3_exec(Handle, sql, out err);
				if (rc != raw.SQLITE_OK) throw new InvalidOperationException($"sqlite: {err ?? ErrorMessage}");
			}
			finally { Internal = false; }
		}

		/// <summary>
		/// Prepare past the authorizer too; throws when the statement cannot be prepared.
		/// </summary>
		public SqlStatement PrepareInternal(string sql)
		{
			Internal = true;
			// Authorization happens at compile time, so the returned statement keeps its
			// permission after Internal is cleared.
			try { return Prepare(sql, out string err) ?? throw new InvalidOperationException($"sqlite: {err}"); }
			finally { Internal = false; }
		}

		// ------------------------------------------------------------
		//  What may outlive a script, and may not.

		/// <summary>
		/// The statements still referenced and valid; the handles of the others are finalized.
		/// </summary>
		private IEnumerable<SqlStatement> LiveStatements()
		{
			lock (_statements) return CollectStatements();
		}
		private List<SqlStatement> CollectStatements()
		{
			var alive = new List<SqlStatement>();
			// The list is walked backwards so RemoveAt never shifts an entry not yet visited.
			for (int i = _statements.Count - 1; i >= 0; i--)
			{
				var t = _statements[i];
				if (t.Owner.TryGetTarget(out var s) && s.IsValid) alive.Add(s);
				else { t.Handle.Dispose(); _statements.RemoveAt(i); }
			}
			return alive;
		}

		/// <summary>
		/// The end of a task's scripts: every statement still mid-query is reset, and a
		/// transaction a script left open is rolled back.
		/// </summary>
		public void EndOfScripts(Action<string>? log)
		{
			if (!IsOpen) return;

			// release statements still holding a row
			foreach (var s in LiveStatements()) s.ReleaseIfActive();

			// outside autocommit a script left a transaction open
			if (raw.sqlite3_get_autocommit(Handle) == 0)
			{
				log?.Invoke($"[sql] rolling back a transaction left open by a script ({FilePath ?? "memory"})");
				raw.sqlite3_exec(Handle, "ROLLBACK");
			}
		}

		/// <summary>
		/// Drops every trigger, view and table in the database, then vacuums it.
		/// </summary>
		public void DropSchema()
		{
			if (!IsOpen) return;

			// release statements and any open transaction before dropping
			foreach (var s in LiveStatements()) s.ReleaseIfActive();
			// VACUUM cannot run inside a transaction, so a leftover one is rolled back before
			// anything is dropped.
			if (raw.sqlite3_get_autocommit(Handle) == 0) raw.sqlite3_exec(Handle, "ROLLBACK");

			var objects = new List<(string Kind, string Name)>();
			// Names starting sqlite_ belong to SQLite and cannot be dropped. Indexes are listed
			// but go with their tables.
			var c = PrepareInternal("SELECT type, name FROM sqlite_master WHERE name NOT LIKE 'sqlite_%'");
			while (c.Step() == raw.SQLITE_ROW) objects.Add((c.Text(0), c.Text(1)));
			c.Dispose();
			// Triggers and views go before the tables they may refer to. Dropping a table also
			// drops its triggers, hence IF EXISTS.
			foreach (var kind in new[] { "trigger", "view", "table" })
				foreach (var (_, name) in objects.Where(o => o.Kind == kind))
					Exec($"DROP {kind.ToUpperInvariant()} IF EXISTS \"{name.Replace("\"", "\"\"")}\"");

			Exec("VACUUM");
		}

		/// <summary>
		/// The whole database image, for a save: backed up into a temporary file and read back.
		/// </summary>
		public byte[] Serialize()
		{
			// A fresh GUID per call keeps concurrent saves from sharing a file.
			var tmp = Path.Combine(Path.GetTempPath(), $"welledex-sql-{Guid.NewGuid():N}.sqlite3");
			try
			{
				int rc = raw.sqlite3_open_v2(tmp, out var image, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null);
				using (image)
				{
					if (rc != raw.SQLITE_OK)
						throw new IOException("sqlite: cannot open a temporary database image");
					var backup = raw.sqlite3_backup_init(image, "main", Handle, "main");
					// Passing -1 copies every page in one step.
					var ok = raw.sqlite3_backup_step(backup, -1);
					raw.sqlite3_backup_finish(backup);
					// The image is closed before the file is read back.
					raw.sqlite3_close_v2(image);
					if (ok != raw.SQLITE_DONE)
						throw new IOException($"sqlite: saving database failed ({ok})");
				}
				return File.ReadAllBytes(tmp);
			}
			finally { TryDelete(tmp); }
		}

		/// <summary>Restore the database from an image made by <see cref="Serialize"/>.</summary>
		public void Load(byte[] image)
		{
			var tmp = Path.Combine(Path.GetTempPath(), $"welledex-sql-{Guid.NewGuid():N}.sqlite3");
			try
			{
				File.WriteAllBytes(tmp, image);
				int rc = raw.sqlite3_open_v2(tmp, out var from, raw.SQLITE_OPEN_READONLY, null);
				using (from)
				{
					if (rc != raw.SQLITE_OK)
						throw new InvalidDataException("sqlite: unreadable database image");
					// The backup overwrites the live main database page by page, replacing its
					// whole content.
					var backup = raw.sqlite3_backup_init(Handle, "main", from, "main");
					var ok = raw.sqlite3_backup_step(backup, -1);
					raw.sqlite3_backup_finish(backup);
					raw.sqlite3_close_v2(from);
					// The check comes after finish and close, so both handles are released before
					// throwing.
					if (ok != raw.SQLITE_DONE)
						throw new InvalidDataException($"sqlite: restoring database failed ({ok})");
				}
			}
			finally { TryDelete(tmp); }
		}

		private static void TryDelete(string path)
		{
			// A leftover temp file must not fail a save or restore, so delete errors are ignored.
			try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}

		public void Dispose()
		{
			if (!IsOpen) return;
			// Statements are finalized first; sqlite3_close_v2 only defers the close while
			// statements remain.
			foreach (var s in LiveStatements()) s.Dispose();
			lock (_statements) _statements.Clear();
			// Clearing IsOpen before closing makes every SqlStatement's IsValid false.
			IsOpen = false;
			raw.sqlite3_close_v2(Handle);
			Handle.Dispose();
		}
	}
}
