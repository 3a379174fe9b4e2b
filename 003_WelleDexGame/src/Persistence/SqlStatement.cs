using System;
using System.Linq;

using SQLitePCL;

namespace WelleDex.Game.Persistence
{
	/// <summary>
	/// A compiled statement, handed to scripts.
	/// </summary>
	/// <remarks>
	/// Parameter indexes are 1-based and column indexes 0-based, as in sqlite.
	/// </remarks>
	public sealed class SqlStatement : IDisposable
	{
		private sqlite3_stmt? _stmt;

		public SqlDb Db { get; }

		/// <summary>True while a row is current, valid until the next step.</summary>
		public bool HasRow { get; private set; }

		/// <summary>The last step of this statement failed.</summary>
		public bool Failed { get; private set; }

		/// <summary>
		/// Step, Reset, ParameterIndex and ColumnCount check this and return MISUSE or 0. The bind
		/// and column calls go through S instead and throw ObjectDisposedException once disposed.
		/// </summary>
		public bool IsValid => _stmt != null && Db.IsOpen;
		private sqlite3_stmt S => _stmt ?? throw new ObjectDisposedException("statement finalized");


		internal SqlStatement(SqlDb db, sqlite3_stmt stmt)
		{
			Db = db; _stmt = stmt;
		}

		public int Step()
		{
			if (!IsValid) { HasRow = false; return raw.SQLITE_MISUSE; }
			int rc = raw.sqlite3_step(S);
			HasRow = rc == raw.SQLITE_ROW;
			// Failed is set by any other code, such as SQLITE_BUSY or a constraint error.
			Failed = rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE;
			// a finished statement is reset, so it can run again
			if (rc == raw.SQLITE_DONE) raw.sqlite3_reset(S);
			return rc;
		}

		public int Reset(bool clearBinds)
		{
			if (!IsValid) return raw.SQLITE_MISUSE;
			HasRow = false;
			Failed = false;
			int rc = raw.sqlite3_reset(S);
			if (clearBinds) raw.sqlite3_clear_bindings(S);
			return rc;
		}

		/// <summary>
		/// Reset this statement if it is holding a row, so it no longer holds the connection.
		/// </summary>
		internal void ReleaseIfActive()
		{
			// Only the cursor is rewound; bindings stay.
			if (_stmt != null && HasRow) { raw.sqlite3_reset(_stmt); HasRow = false; }
		}

		public int ParameterIndex(string name) => IsValid ? raw.sqlite3_bind_parameter_index(S, name) : 0;
		public int BindInt(int i, long v) => raw.sqlite3_bind_int64(S, i, v);
		public int BindDouble(int i, double v) => raw.sqlite3_bind_double(S, i, v);
		public int BindText(int i, string v) => raw.sqlite3_bind_text(S, i, v);
		/// <summary>
		/// A zero-length blob is bound for an empty array, so the column holds an empty blob rather
		/// than NULL.
		/// </summary>
		public int BindBlob(int i, byte[] v) => v.Length == 0 ? raw.sqlite3_bind_zeroblob(S, i, 0) : raw.sqlite3_bind_blob(S, i, v);
		public int BindNull(int i) => raw.sqlite3_bind_null(S, i);

		public int ColumnCount => IsValid ? raw.sqlite3_column_count(S) : 0;
		public string ColumnName(int i) => raw.sqlite3_column_name(S, i).utf8_to_string() ?? "";
		public int ColumnType(int i) => raw.sqlite3_column_type(S, i);
		public long Int(int i) => raw.sqlite3_column_int64(S, i);
		public double Double(int i) => raw.sqlite3_column_double(S, i);
		public string Text(int i) => raw.sqlite3_column_text(S, i).utf8_to_string() ?? "";
		public byte[] Blob(int i) => raw.sqlite3_column_blob(S, i).ToArray();   // .ToArray(): must outlive the row

		public void Dispose()
		{
			HasRow = false;
			_stmt?.Dispose();
			_stmt = null;
		}
	}
}
