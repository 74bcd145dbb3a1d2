/*
 * Adapts SQL text and ADO.NET objects to PostgreSQL through Npgsql. It rewrites single-quoted
 * field names and SELECT aliases into double-quoted identifiers, recognizes Npgsql types by name,
 * and builds connections, commands and adapters. Server errors become DataException text with SQL
 * state and severity. Storage figures and database lists are read from PostgreSQL catalog
 * functions, and each query's columns are read back by position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Renvolia.Text;
using Renvolia.Tools;

namespace Renvolia.Data.PostgreSql
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	public static class PgSqlUtility
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SQL", "PgSqlUtility");

		/// <summary>Adds escaping around field aliases in a field list (in a SELECT statement) to support aliases with spaces and lower-case letter.</summary>
		/// <remarks><para>"SELECT count(*) as total, p.* as all FROM ..." becomes "SELECT count(*) as "total", p.* as "all" FROM ..."</para><para>This is a hack, and will only work in simple cases.</para></remarks>
		public static string EscapePostgreSelectFields(string value)
		{
			// Strings under six characters are returned as is, since a match needs " as " plus at
			// least one character of alias.
			if (value == null || value.Length < 6) return value;

			int p;
			var startAt = 0;
			// Each pass rebuilds value, so startAt moves past the current match; a match at
			// position 0 ends the loop.
			while ((p = value.IndexOf(" as ", startAt, StringComparison.OrdinalIgnoreCase)) > 0)
			{ // ids ending at p
				int n;

				// Unbalanced parentheses before the match mean it lies inside a call such as
				// CAST(x as int), so it is skipped.
				if (StringExtensions.CountOccurences(value, 0, p, '(') != StringExtensions.CountOccurences(value, 0, p, ')'))
				{ // inside a function call => do not touch
					startAt = p + 3;
					continue;
				}

				char c = value[p + 4];
				if (c == '\'' || c == '"')
				{ // find matching close quote
					// For a quoted alias like "a as 'x y'": p=1, the quote is at 5 and n=9, and
					// the quotes are swapped to give a as "x y". If no closing quote is found, the
					// loop stops.
					n = value.IndexOf(c, p + 6);
					if (n <= p) break;
					value = value.Substring(0, p + 4) + "\"" + value.Substring(p + 5, n - p - 5) + "\"" + value.Substring(n + 1);
				}
				else
				{ // find field separator
					// An unquoted alias runs to the next comma or to the end, so "a as total, b"
					// with p=1 and n=10 becomes a as "total", b.
					n = value.IndexOf(',', p + 5);
					if (n < p) n = value.Length;
					value = value.Substring(0, p + 4) + "\"" + value.Substring(p + 4, n - p - 4) + "\"" + value.Substring(n);
				}
				startAt = p + 1;
			}
			return value;
		}

		/// <summary>Converts MS-Sql specific syntax like 'field' to PgSQL syntax "field" in a SQL expression</summary>
		/// <param name="value">Single field name or comma-separated list of fields (SELECT)</param>
		public static string EscapePostgreFields(string value)
		{
			if (string.IsNullOrEmpty(value)) return value;
			// Without a single quote there is nothing to convert, so the input is returned
			// unchanged.
			if (value.IndexOf('\'') < 0) return value;

			var array = value.Split(',');
			for (int i = 0; i < array.Length; i++)
			{
				string f = array[i].Trim();
				if (string.IsNullOrEmpty(f)) throw new FormatException("Invalid empty field: [\'" + value + "\']");

				// n points at the name's closing quote, moved back past a trailing ASC or DESC.
				// For "'Name' DESC": length 11, so n=10-5=5, giving "Name" DESC.
				int n = f.Length - 1;
				string s = string.Empty;
				if (f.EndsWith("' DESC", StringComparison.OrdinalIgnoreCase))
				{
					n -= 5;
					s = " DESC";
				}
				else if (f.EndsWith("' ASC", StringComparison.OrdinalIgnoreCase))
				{
					n -= 4;
					s = " ASC";
				}

				// Only entries enclosed in single quotes are replaced; the others keep their
				// untrimmed text before the join with ", ".
				if (f[0] == '\'' && f[n] == '\'')
				{ // 'FieldName'
					array[i] = "\"" + f.Substring(1, n - 1) + "\"" + s;
				}
			}
			return string.Join(", ", array);
		}

		public static bool IsNpgsqlConnection(DbConnection cnx)
		{
			return cnx != null && cnx.GetType().Name == "NpgsqlConnection";
		}

		public static bool IsNpgsqlException(Exception e)
		{
			var type = e?.GetType().Name;
			return type == "NpgsqlException" || type == "PostgresException";
		}

		public static bool IsNpgsqlDataReader(DbDataReader? reader)
		{
			// Any type in the Npgsql namespace counts, not only one reader class.
			return reader?.GetType().FullName?.StartsWith("Npgsql.", StringComparison.Ordinal) == true;
		}

		public static DbConnection CreateConnection(string connectionString)
		{
			return new Npgsql.NpgsqlConnection(connectionString);
		}

		public static DbCommand CreateCommand(DbConnection? cnx, string sql, int timeout)
		{
			var cmd = new Npgsql.NpgsqlCommand(sql, cnx as Npgsql.NpgsqlConnection);
			if (timeout > 0) cmd.CommandTimeout = timeout;
			return cmd;
		}

		public static DbDataAdapter CreateDataAdapter(DbConnection cnx, string sql, int timeout, DbTransaction transaction)
		{
			var adapter = new Npgsql.NpgsqlDataAdapter();
			var cmd = new Npgsql.NpgsqlCommand(sql, cnx as Npgsql.NpgsqlConnection, transaction as Npgsql.NpgsqlTransaction);
			if (timeout > 0) cmd.CommandTimeout = timeout;
			adapter.SelectCommand = cmd;
			return adapter;
		}

		public static Version? GetServerVersion(DbConnection cnx)
		{
			try
			{
				string version = ((Npgsql.NpgsqlConnection) cnx).ServerVersion;
				if (Sioux.IsDebug) Sioux.Debug("PostgreSQL Version: " + version);

				if (string.IsNullOrEmpty(version)) return null;
				version = version.Trim();
				// Only the text before the first space is parsed, so "9.6.3 extra" gives 9.6.3.
				// Any failure returns null and is logged only when profiling is on and the error
				// looks like a bug.
				int p = version.IndexOf(' ');
				if (p == -1) return new Version(version);
				return new Version(version.Remove(p));
			}
			catch (Exception e)
			{
				if (Sioux.IsProfile && e.IsLikelyBug()) Sioux.Error("Failed to Get/Parse PostgreSQL Version", e);
				return null;
			}
		}

		public static string GetDriver(DbConnection cnx)
		{
			return "Npgsql3 v" + KTL.GetAssemblyVersion(typeof(Npgsql.NpgsqlConnection));
		}

		public static string FormatExceptionMessage(Exception e)
		{
			var ex = e as Npgsql.NpgsqlException;
			if (ex == null) return e.Message;
			var postgresException = ex as Npgsql.PostgresException;
			if (postgresException != null) return postgresException.MessageText + " (" + postgresException.SqlState + ", " + postgresException.Severity + ")";
			return e.Message;
		}

		public static Exception TranslateNativeException(Exception e)
		{
			if (IsNpgsqlException(e))
			{
				return new DataException("NpgsqlException: " + FormatExceptionMessage(e));
			}
			return e;
		}

		public static bool IsPrimaryKeyViolation(Exception? e)
		{
			var ex = e as Npgsql.PostgresException;
			// Only the SQL state is checked, so any PostgresException with that state returns
			// true; other exceptions and null give false.
			if (ex != null && ex.SqlState == "23505")
			{
				return true;
			}
			return false;
		}

		public static SqlDatabaseStorageInfo GetDatabaseStorageInfo(SqlProxy sqlProxy)
		{
			var res = new SqlDatabaseStorageInfo();
			var q = sqlProxy.CreateRawQuery("SELECT datid, pg_database_size(datid) as size FROM pg_stat_database db WHERE datname=" + SqlHelper.SQLEncode(sqlProxy.Database, SqlServerType.PostgreSQL, false));
			// CloseConnection makes disposing the reader close the connection too. PostgreSQL
			// reports a single database size here, so it fills total, used and data sizes alike.
			using (var reader = sqlProxy.ExecuteReader(q, CommandBehavior.CloseConnection))
			{
				if (reader.Read())
				{
					res.TotalSize = SqlHelper.GetFieldLong(reader, 1, -1);
					res.UsedSize = res.TotalSize;
					res.DataSize = res.TotalSize;
				}
				else
				{
					throw new InvalidOperationException("This database does not seem to exist on the server");
				}
			}
			res.IsValid = true;
			return res;
		}

		public static SqlTableStorageInfo GetTableStorageInfo(SqlProxy sqlProxy, string tableName)
		{
			var tsi = new SqlTableStorageInfo() { Name = tableName };
			var q = sqlProxy.CreateRawQuery("select count(*), pg_total_relation_size(" + SqlHelper.SQLEncode(tableName, sqlProxy.Type, specialCaseLowercaseMode: true) + "), pg_relation_size(" + SqlHelper.SQLEncode(tableName, sqlProxy.Type, specialCaseLowercaseMode: true) + ") from " + SqlHelper.FormatTables(sqlProxy.Type, tableName) + ";");
			try
			{
				using (var reader = sqlProxy.ExecuteReader(q, CommandBehavior.CloseConnection))
				{

					if (reader.Read())
					{
						// Columns are row count, total relation size and main relation size.
						// IndexSize is their difference, which is everything stored beyond the
						// main data.
						tsi.RowCount = SqlHelper.GetFieldLong(reader, 0, -1);
						tsi.UsedSize = SqlHelper.GetFieldLong(reader, 1, -1);
						tsi.DataSize = SqlHelper.GetFieldLong(reader, 2, -1);
						tsi.IndexSize = tsi.UsedSize - tsi.DataSize;
					}
					else
					{
						throw new InvalidOperationException("Could not seek to third resultset of 'exec sp_spacedused " + tableName + "'");
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Npgsql errors are swallowed, and the result keeps only its name with default
				// figures; other non-fatal errors are rethrown.
				if (IsNpgsqlException(e)) { /* no data */ }
				else throw;
			}
			return tsi;
		}

		[DebuggerDisplay("Name={Name}")]
		public struct DatabaseInfo
		{
			public readonly int DatabaseId;
			public readonly string? Name;
			public string? Encoding;
			public string? Collation;
			public readonly bool IsSystem;

			/// <summary>
			/// Columns are read by position and must follow the ListDatabases query order: oid,
			/// name, encoding, collation. Only the database named postgres is flagged as system.
			/// </summary>
			public DatabaseInfo(DbDataReader reader)
			{
				this.DatabaseId = SqlHelper.GetFieldInt(reader, 0, -1);
				this.Name = SqlHelper.GetFieldString(reader, 1);
				this.Encoding = SqlHelper.GetFieldString(reader, 2);
				this.Collation = SqlHelper.ObjectToString(reader[3]);
				this.IsSystem = this.Name == "postgres";
			}

			public SqlDatabaseInfo ToSqlDatabaseInfo()
			{
				return new SqlDatabaseInfo()
				{
					Type = SqlServerSubType.PostgreSQL,
					Name = this.Name,
					IsSystem = this.IsSystem,
					PgSql = this,
					IsValid = true 
				};
			}
		}

		public static IList<DatabaseInfo> ListDatabases(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));

			// Keyed on the upper-cased name, so results come back in case-insensitive name order;
			// two names differing only in case would make Add throw.
			var dbs = new SortedList<string, DatabaseInfo>();
			// Template databases are excluded, and the command is created with a timeout of 60.
			using (var cmd = SqlHelper.CreateCommand(cnx, "SELECT oid, datname, pg_encoding_to_char(encoding), datcollate FROM pg_database WHERE datistemplate=false;", 60))
			{
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var db = new DatabaseInfo(reader);
						dbs.Add(db.Name!.ToUpperInvariant(), db);
					}
				}
			}
			return dbs.Values;
		}

	}

}
