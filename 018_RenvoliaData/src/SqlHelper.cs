namespace Renvolia.Data
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlClient;
	using System.Data.Odbc;
	using System.Globalization;
	using System.Text;
	using Renvolia.Serialization;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Data.PostgreSql;
	using Renvolia.Data.Oracle;
	using Renvolia.Data.Sqlite;
	using Renvolia.Data.MsSql;
	using System.Threading.Tasks;
	using System.Threading;

	/// <summary>Base SQL API that abstracts the different database engines.</summary>
	[PublicAPI, EditorBrowsable(EditorBrowsableState.Advanced)]
	public static class SqlHelper
	{
		/// <summary>Seconds to wait when opening a connection before throwing an exception</summary>
		public const int DefaultConnectionTimeout = 5;

		/// <summary>Seconds to wait when executing a command before throwing an exception</summary>
		public const int DefaultCommandTimeout = 60;

		private static readonly SiouxSink Sioux = new SiouxSink("SQL", "SqlHelper");

		/// <summary>Default application name that is passed in the connection strings</summary>
		public static string ApplicationName { get; set; } = "Renvolia .NET Data Provider";

			#region SQL Formatting utility functions

		/// <summary>Formats a string as an another SQL Server type.</summary>
		/// <param name="type">SqlServer type to convert to</param>
		/// <param name="table">Name of a table (can contains a JOIN statement)</param>
		/// <returns>Name of the table(s), Encoded so that it can used direcly in a SQL Command or Query</returns>
		public static string FormatTables(SqlServerType type, string table)
		{
			// Null and empty are returned before table[0] is read, since indexing an empty string
			// would throw.
			if (String.IsNullOrEmpty(table))
			{
				return table;
				//NOTE: it's the responsibility of the caller to ban empty strings when needed
			}

			// MSSQL rules, tried in order: already bracketed, a subquery, INFORMATION_SCHEMA, or a
			// function call are left as they are. Otherwise every plain name is put under [dbo].
			if (type.IsMSSQL)
			{ // uses real table name if no mssql prefix
				char c = table[0];
				if (c == '[') return table; // has already got a mssql prefix
				if (c == '(') return table; // a sql function or a sql subquery

				if (c == 'I' && table.StartsWith("INFORMATION_SCHEMA.", StringComparison.Ordinal)) return table; // a predefined mssql dynamic view

				// A '(' and a ')' after the first character are taken as a function call such as
				// "Func(x)" and left untouched.
				if (table.IndexOf('(') > 0 && table.IndexOf(')') > 0) return table;
				// There's Left Join Func(), This should handle it
				int asIndex = table.IndexOf(" as ", StringComparison.OrdinalIgnoreCase);
				// A single table with no comma. A LEFT JOIN expression is passed through
				// unchanged.
				if (table.IndexOf(',') < 0)
				{
					if (table.IndexOf("LEFT JOIN", StringComparison.OrdinalIgnoreCase) > 0)
					{
						return table;
					}
					else if (asIndex > 0)
					{
						// Only the part before " as " is bracketed: "Users as u" becomes
						// "[dbo].[Users] as u".
						return "[dbo].[" + table.Substring(0, asIndex) + "]" + table.Substring(asIndex);
					}
					// "Users" becomes "[dbo].[Users]".
					return "[dbo].[" + table + "]";
				}
				else if (asIndex > 0) return table;
				// Reached only for a comma list with no alias, since a list with " as " was
				// returned untouched just above. ", " is collapsed first so the space does not end
				// up inside the brackets: "A, B" becomes "[dbo].[A], [dbo].[B]".
				return "[dbo].[" + string.Join("], [dbo].[", table.Replace(", ", ",").Split(new char[] { ',' })) + "]";
			}
			else if (type.IsOracle)
			{
				// Oracle: subqueries and function calls pass through unchanged, and plain names
				// get the SYSTEM schema.
				if (table[0] == '(') return table; // little sql hack (function or subquery)
				if (table.IndexOf('(') > 0 && table.IndexOf(')') > 0) return table; // function ?
				var asIndex = table.IndexOf(" as ", StringComparison.OrdinalIgnoreCase);
				if (table.IndexOf(',') < 0)
				{
					// A single name is prefixed even when it carries an alias: "T as x" becomes
					// "SYSTEM.T as x".
					return "SYSTEM." + table;
				}
				if (asIndex > 0) return table;
				// "A, B" becomes "SYSTEM.A, SYSTEM.B".
				return "SYSTEM." + string.Join(", SYSTEM.", table.Replace(", ", ",").Split(new char[] { ',' }));
			}

			// SQLite, PostgreSQL and any other family receive the name unchanged.
			return table; //sqlite and firebirds (and other) should be ok
		}

		/// <summary>Format a string as an another SQL Server type.</summary>
		/// <param name="type">SqlServer type to convert to</param>
		/// <param name="field">Name of a field to display</param>
		/// <returns>A string encoded so that it can used directly in a SQL clause</returns>
		/// <remarks>Reserved SQL Keywords can be usefull to the user, but prevents the SQL proxy from connecting to the underlying SQL Server</remarks>
		public static string FormatField(SqlServerType type, string field)
		{
			if (string.IsNullOrEmpty(field)) return field;

			if (type.IsMSSQL)
			{ // ensure field name is encapsulated in brackets '[' and ']'.
				// "Name" becomes "[Name]". A name that already starts with '[' is left as is.
				return field[0] == '[' ? field : '[' + field + ']';
			}
			if (type.IsSQLite)
			{ // don't format anything with sqlite, no because sqlite seems to work fine...:\
				return field;
			}
			if (type.IsPostgreSQL)
			{
				return PgSqlUtility.EscapePostgreFields(field);
			}

			// Oracle, and any family other than MSSQL, SQLite and PostgreSQL, ends here with an
			// exception.
			throw new NotImplementedException(string.Format("SqlHelper.FormatField not \"yet\" implemented for {0}", type));
		}

		/// <summary>Encode a string that can be used as value in a ODBC connection string</summary>
		/// <param name="value">Connection string value</param>
		/// <returns>Encoded connection string</returns>
		/// <remarks>If the value contains a ';', or start with '{', the string will enclosed with additional '{}'</remarks>
		public static string EncodeConnectionStringOdbcValue(string value)
		{
			Contract.NotNull(value, nameof(value));

			// A value containing ';', starting with '{', or starting or ending with a space is
			// wrapped in braces, and each '}' inside is doubled: "a;b}" becomes "{a;b}}}". Any
			// other value is returned unchanged, even if it contains '}'.
			if (value.Length == 0) return String.Empty;

			// ODBC supports ; and { } in a connection strings by ... enclosing the entire value inside { and }
			if (value.IndexOf(';') >= 0 || value[0] == '{' || value[0] == ' ' || value[value.Length - 1] == ' ')
			{ // contains forbidden chars, or starts/ends with space)
				// value => {value} with inner } => }}

				return "{" + value.Replace("}", "}}") + "}";
			}

			// it's good !
			return value;
		}

		/// <summary>Encode a string that can be used as value in a connection string</summary>
		/// <param name="value">Connection string value</param>
		/// <returns>Encoded connection string</returns>
		/// <remarks>If the value contains a ';', '"' or '\'', the string will be surrounded with the propert characters</remarks>
		public static string EncodeConnectionStringValue(string value)
		{
			Contract.NotNull(value, nameof(value));

			if (value.Length == 0) return string.Empty;
			// Examples: abc stays abc. a"b becomes 'a"b'. it's becomes "it's". A value with both
			// kinds of quote, a"b'c, becomes "a""b'c". " x" is wrapped in double quotes because of
			// its leading space.
			if ((value.IndexOfAny(MustEscapeInConnectionStringChars) < 0)
				&& (value[0] != ' ' && value[value.Length - 1] != ' '))
			{
				return value;
			}
			else if (value.IndexOf('"') >= 0 && value.IndexOf('\'') < 0)
				return '\'' + value + '\'';
			else // if value.IndexOf('\'') >= 0 and value doesn't include '"' OR if value contains both, the change of winning with '' is greater than ""
				return '"' + (value.Replace("\"", "\"\"")) + '"';
		}
		/// <summary>
		/// Read only inside method bodies, so its position among the static fields does not affect
		/// initialization order.
		/// </summary>
		private static readonly char[] MustEscapeInConnectionStringChars = ";'\"".ToCharArray();

		/// <summary>Create a suitable connection string for the specified database</summary>
		/// <param name="type">SQL server type (SQL2000,SQL2005, PostgreSQL, ...)</param>
		/// <param name="server">Server name, or IP address. Can be followed by ':PORT'</param>
		/// <param name="port">Server port number (optional, ignored if included in 'server')</param>
		/// <param name="database">Database name ("MyDatabase")</param>
		/// <param name="login">Login name (or empty to use windows authentication)</param>
		/// <param name="password">Password (or empty to use windows authentication)</param>
		/// <param name="options">Other options. Not standard : data source application name should be passed here</param>
		/// <param name="useSspi">True to use Windows Authentication, login and password should be empty</param>
		/// <param name="cnxTimeout">Timeout to open a connection to sql server (in seconds) or 0 for default timeout</param>
		/// <param name="applicationName">Application name</param>
		/// <param name="path">Path to the database</param>
		/// <returns>Connection string, including Connection Timeout if specified</returns>
		public static string GetConnectionString(SqlServerType type, string server, int port, string database, string login, string password, string options = null, bool useSspi = false, int cnxTimeout = 0, string applicationName = null, string path = null)
		{
			// Among the strings built below, only the MSSQL one includes the application name.
			if (string.IsNullOrEmpty(applicationName)) applicationName = SqlHelper.ApplicationName;

			if (port < 0) throw new ArgumentException("Port number should be >= 0 !", nameof(port));
			// Zero or negative timeouts become DefaultConnectionTimeout, which is 5 seconds.
			if (cnxTimeout <= 0) cnxTimeout = DefaultConnectionTimeout;

			// The port is taken from "host:port" only when no explicit port was given: "db01:1433"
			// gives server "db01" and port 1433, and a non-numeric port throws. When an explicit
			// port is passed, the colon stays in the server name.
			if (port == 0 && server != null && server.IndexOf(':') >= 0)
			{ // extract the port from the server string
				int p = server.LastIndexOf(':');
				port = StringConverters.ToInt32(server.Substring(p + 1), -1);
				if (port == -1) throw new ArgumentException("Invalid 'SERVER:PORT' syntax for '" + server + "'", nameof(server));
				server = server.Substring(0, p);
			}

			switch (type.Family)
			{
				#region MS-SQL
				case SqlServerFamily.MSSQL:
				{ // We Create the Connectionstring
					// This runs after the port was split off, so "localhost:1433" becomes
					// ".,1433".
					if (String.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase) || String.Equals(server, "local", StringComparison.OrdinalIgnoreCase) || server == "127.0.0.1" || server == "::1")
					{ // switch from 'localhost' to '.' or mssql tools will go apeshit...
						server = ".";
					}

					if (useSspi)
					{
						// User ID and Password are still written into the string below, but as
						// empty values.
						options = string.IsNullOrWhiteSpace(options) ? "Integrated Security=SSPI" : (options + ";Integrated Security=SSPI");
						login = string.Empty;
						password = string.Empty;
					}

					// Example: (MSSQL, "db01:1433", 0, "Sales", "sa", "pw", applicationName:
					// "App") gives "Data Source=db01,1433;Initial Catalog=Sales;User
					// ID=sa;Password=pw;Application Name=App;Connect Timeout=5". Caller options
					// are appended last and are not encoded.
					return $"Data Source={EncodeConnectionStringValue(server)}{(port < 1 ? string.Empty : $",{port.ToString(CultureInfo.InvariantCulture)}")}{(String.IsNullOrEmpty(database) ? String.Empty : $";Initial Catalog={EncodeConnectionStringValue(database)}")};User ID={EncodeConnectionStringValue(login)};Password={EncodeConnectionStringValue(password)};Application Name={EncodeConnectionStringValue(applicationName)};Connect Timeout={cnxTimeout.ToString(CultureInfo.InvariantCulture)}{(!string.IsNullOrEmpty(options) ? ";" + options : string.Empty)}";
				}
				#endregion
				#region SQLite
				case SqlServerFamily.SQLite:
				{
					if (database == null) throw new ArgumentException("database cannot be null with SQLite db!", nameof(database));
					// SQLite ignores server, port, login and password. A path is required unless
					// the database is ":memory:", compared case-insensitively.
					if (string.IsNullOrEmpty(path) && !string.Equals(database, ":memory:", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("path cannot be null with SQLite db!", nameof(path));

					return SqliteUtility.GetConnectionString(path, database, null, cnxTimeout, SqliteProvider.JournalMode.Default, SqliteProvider.SynchronousMode.Default, true, options);
				}
				#endregion
				#region PostgreSQL
				case SqlServerFamily.PostgreSQL:
				{
					// PostgreSQL uses the key "Timeout". Encoding=UTF8 is always appended after
					// the caller options.
					return $"Server={EncodeConnectionStringValue(server)}{(port < 1 ? string.Empty : $";Port={port.ToString(CultureInfo.InvariantCulture)}")}{(String.IsNullOrEmpty(database) ? String.Empty : $";Database={EncodeConnectionStringValue(database)}")};User ID={EncodeConnectionStringValue(login)};Password={EncodeConnectionStringValue(password)};Timeout={cnxTimeout.ToString(CultureInfo.InvariantCulture)}{(!string.IsNullOrEmpty(options) ? ";" + options : string.Empty)};Encoding=UTF8";
				}
				#endregion
				#region Oracle
				case SqlServerFamily.Oracle:
				{
					// The port falls back to 1521 when it is 0, and database is used as the
					// SERVICE_NAME. No application name is passed.
					return $@"Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={EncodeConnectionStringValue(server)})(PORT={(port > 0 ? port : 1521).ToString()}))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME={EncodeConnectionStringValue(database)})));User Id={EncodeConnectionStringValue(login)};Password={EncodeConnectionStringValue(password)};Connect Timeout={cnxTimeout.ToString(CultureInfo.InvariantCulture)}{(!string.IsNullOrEmpty(options) ? ";" + options : string.Empty)}";
				}
				#endregion
				#region Other/Unknown
				default:
				{
					// Families other than the four above throw.
					throw new ArgumentException($"The sql server type '{type}' is invalid", nameof(type));
				}
				#endregion
			}
		}

		/// <summary>Return the version of the database server used by the given connection</summary>
		/// <param name="cnx">Opened database connection</param>
		/// <returns>Version of the server, or null if the connection type is not supported</returns>
		/// <remarks><para>Supported Connection types ar: <see cref="T:System.Data.SqlClient.SqlConnection"/>, <see cref="T:Renvolia.Data.PostgreSQL.PgSqlProvider.PgSqlConnectionWrapper"/>, <see cref="T:System.Data.SQLite.SQLiteConnection"/>, <see cref="T:Renvolia.Data.Oracle.OracleProvider.OracleConnectionWrapper"/></para></remarks>
		[CanBeNull]
		public static Version GetServerVersion([NotNull] DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (cnx is SqlConnection sql) return new Version(sql.ServerVersion);
			if (SqliteUtility.IsSqliteConnection(cnx)) return SqliteUtility.GetServerVersion(cnx);
			if (PgSqlUtility.IsNpgsqlConnection(cnx)) return PgSqlUtility.GetServerVersion(cnx);
			if (OracleUtility.IsOracleConnection(cnx)) return OracleUtility.GetServerVersion(cnx);
			// ODBC connections, and any other type not tested above, yield null.
			return null;
		}

		/// <summary>Return the name of the .NET Data provider used by the given connection</summary>
		/// <param name="cnx">Opened database connection</param>
		/// <returns>Name of the Driver used by the connection</returns>
		/// <exception cref="System.NotImplementedException">If the connection type ({{cnx.GetType().FullName}}) is not supported</exception>
		/// <remarks>
		/// <para>Supported Connection types ar: <see cref="System.Data.SqlClient.SqlConnection" />, <see cref="System.Data.Odbc.OdbcConnection" />, <see cref="Renvolia.Data.PostgreSQL.PgSqlProvider.PgSqlConnectionWrapper" />, <see cref="T:System.Data.SQLite.SQLiteConnection" />, <see cref="Renvolia.Data.Oracle.OracleProvider.OracleConnectionWrapper" /></para>
		/// </remarks>
		[NotNull]
		public static string GetDriver([NotNull] DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));

			if (cnx is SqlConnection)
			{
				return $"System.Data.SqlClient v{KTL.GetAssemblyVersion(typeof(SqlConnection))}";
			}
			if (cnx is OdbcConnection odbc)
			{
				return odbc.Driver;
			}
			if (SqliteUtility.IsSqliteConnection(cnx))
			{
				return SqliteUtility.GetDriver(cnx);
			}
			if (PgSqlUtility.IsNpgsqlConnection(cnx))
			{
				return PgSqlUtility.GetDriver(cnx);
			}
			if (OracleUtility.IsOracleConnection(cnx))
			{
				return OracleUtility.GetDriver(cnx);
			}
			// Unlike GetServerVersion, ODBC is recognized here. Unknown connection types throw
			// instead of returning null.
			throw new NotImplementedException("Unknown connection type " + cnx.GetType().FullName);
		}

		/// <summary>Return the name of the database used by the given connection</summary>
		/// <param name="cnx">Database connection</param>
		/// <returns>Name of the database</returns>
		public static string GetDatabase([NotNull] DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));

			// For SQLite the database name is resolved by SqliteUtility; every other connection
			// reports cnx.Database.
			if (SqliteUtility.IsSqliteConnection(cnx))
			{
				return SqliteUtility.GetDatabase(cnx);
			}
			return cnx.Database;
		}

		/// <summary>Returns the SQL expression for the current date and time</summary>
		/// <param name="type">SQL Server type</param>
		public static string KeywordNow(SqlServerType type)
		{
			switch (type.Family)
			{
				case SqlServerFamily.MSSQL:
				{
					return "GETDATE()";
				}
				case SqlServerFamily.SQLite:
				{
					// SQLite returns local time as text with millisecond fractions.
					return "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
				}
				case SqlServerFamily.PostgreSQL:
				{
					// The (3) limits PostgreSQL's timestamp to milliseconds.
					return "CURRENT_TIMESTAMP(3)";
				}
				case SqlServerFamily.Oracle:
				{
					return "SYSDATE";
				}
				default:
				{
					// Unknown families fall back to the MSSQL function.
					return "GETDATE()";
				}
			}
		}

		/// <summary>Returns the SQL expression that extracts the year of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordYear(SqlServerType type, string value)
		{
			if (type.IsOracle) return "TRUNC(" + value + ",'YYYY')";
			if (type.IsPostgreSQL) return "EXTRACT(YEAR FROM " + value + ")";
			// strftime returns zero-padded text such as '2010' or '03', not an integer, so compare
			// against text or cast first. The same holds for every SQLite branch below.
			if (type.IsSQLite) return "strftime('%Y'," + value + ")";
			// MSSQL and any family not matched above use YEAR().
			return "YEAR(" + value + ")";
		}

		/// <summary>Returns the SQL expression that extracts the month of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordMonth(SqlServerType type, string value)
		{
			if (type.IsOracle) return "TRUNC(" + value + ",'MM')";
			if (type.IsPostgreSQL) return "EXTRACT(MONTH FROM " + value + ")";
			if (type.IsSQLite) return "strftime('%m'," + value + ")";
			return "MONTH(" + value + ")";
		}

		/// <summary>Returns the SQL expression that extracts the week number of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordWeek(SqlServerType type, string value)
		{
			if (type.IsMSSQL) return "DATEPART(ww," + value + ")";
			if (type.IsOracle) return "TRUNC(" + value + ",'WW')";
			if (type.IsPostgreSQL) return "EXTRACT(WEEK FROM " + value + ")";
			if (type.IsSQLite) return "strftime('%W'," + value + ")";
			// The fallback names WEEKOFYEAR, DAYOFWEEK, DAYOFMONTH, DAYOFYEAR, HOUR and MINUTE
			// must exist on any family not matched above.
			return "WEEKOFYEAR(" + value + ")";
		}

		/// <summary>Returns the SQL expression that extracts the day of the week of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordDayOfWeek(SqlServerType type, string value)
		{
			// Day numbering differs between engines: PostgreSQL DOW and SQLite %w give 0 for
			// Sunday, while MSSQL dw depends on the session's DATEFIRST.
			if (type.IsMSSQL) return "DATEPART(dw," + value + ")";
			if (type.IsOracle) return "TRUNC(" + value + ",'D')";
			if (type.IsPostgreSQL) return "EXTRACT(DOW FROM " + value + ")";
			if (type.IsSQLite) return "strftime('%w'," + value + ")";
			return "DAYOFWEEK(" + value + ")";
		}

		/// <summary>Returns the SQL expression that extracts the day of the month of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordDayOfMonth(SqlServerType type, string value)
		{
			if (type.IsMSSQL) return "DAY(" + value + ")";
			if (type.IsOracle) return "TRUNC(" + value + ",'DD')";
			if (type.IsPostgreSQL) return "EXTRACT(DAY FROM " + value + ")";
			if (type.IsSQLite) return "strftime('%d'," + value + ")";
			return "DAYOFMONTH(" + value + ")";
		}

		/// <summary>Returns the SQL expression that extracts the day of the year of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordDayOfYear(SqlServerType type, string value)
		{
			if (type.IsMSSQL) return "DATEPART(dy," + value + ")";
			if (type.IsOracle) return "TRUNC(" + value + ",'DDD')";
			if (type.IsPostgreSQL) return "EXTRACT(DOY FROM " + value + ")";
			if (type.IsSQLite) return "strftime('%j'," + value + ")";
			return "DAYOFYEAR(" + value + ")";
		}

		/// <summary>Returns the SQL expression that extracts the hour of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordHour(SqlServerType type, string value)
		{
			if (type.IsMSSQL) return "DATEPART(hour," + value + ")";
			if (type.IsOracle) return "TRUNC(" + value + ",'HH24')";
			if (type.IsPostgreSQL) return "EXTRACT(HOUR FROM " + value + ")";
			if (type.IsSQLite) return "strftime('%H'," + value + ")";
			return "HOUR(" + value + ")";
		}

		/// <summary>Returns the SQL expression that extracts the minute of a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="value">SQL expression of the date</param>
		public static string KeywordMinute(SqlServerType type, string value)
		{
			if (type.IsMSSQL) return "DATEPART(minute," + value + ")";
			if (type.IsOracle) return "TRUNC(" + value + ",'MI')";
			if (type.IsPostgreSQL) return "EXTRACT(MINUTE FROM " + value + ")";
			if (type.IsSQLite) return "strftime('%M'," + value + ")";
			return "MINUTE(" + value + ")";
		}

		/// <summary>Returns the SQL expression of the difference in seconds between two dates</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="from">SQL expression of the start date</param>
		/// <param name="to">SQL expression of the end date</param>
		public static string KeywordDiffSeconds(SqlServerType type, string from, string to)
		{
			// Arguments go from, then to, so the result is positive when to is later. PostgreSQL's
			// EPOCH of an interval can carry fractional seconds.
			if (type.IsPostgreSQL) return "EXTRACT(EPOCH FROM (" + to + " - " + from + "))";
			if (type.IsSQLite) return "round(strftime('%s'," + to + ")-strftime('%s'," + from + "))";
			// MSSQL and the fallback use DATEDIFF with MSSQL datepart abbreviations.
			return "DATEDIFF(ss," + from + "," + to + ")";
		}

		/// <summary>Returns the SQL expression of the difference in minutes between two dates</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="from">SQL expression of the start date</param>
		/// <param name="to">SQL expression of the end date</param>
		public static string KeywordDiffMinutes(SqlServerType type, string from, string to)
		{
			if (type.IsPostgreSQL) return "EXTRACT(MINUTE FROM (" + to + " - " + from + "))";
			if (type.IsSQLite) return "round(strftime('%M'," + to + ")-strftime('%M'," + from + "))";
			return "DATEDIFF(n," + from + "," + to + ")";
		}

		/// <summary>Returns the SQL expression of the difference in days between two dates</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="from">SQL expression of the start date</param>
		/// <param name="to">SQL expression of the end date</param>
		public static string KeywordDiffDays(SqlServerType type, string from, string to)
		{
			if (type.IsPostgreSQL) return "EXTRACT(DAY FROM (" + to + " - " + from + "))";
			if (type.IsSQLite) return "round(julianday(" + to + ")-julianday(" + from + ")+0.5)";
			return "DATEDIFF(d," + from + "," + to + ")";
		}

		/// <summary>Returns the SQL expression that rounds down a number</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="expr">SQL expression of the number</param>
		public static string KeywordFloor(SqlServerType type, string expr)
		{
			if (type.IsSQLite) return "round(" + expr + ")";
			return "FLOOR(" + expr + ")";
		}

		/// <summary>Returns the SQL expression of the number of seconds elapsed between an epoch and a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="expr">SQL expression of the date</param>
		/// <param name="epoch">Reference date</param>
		public static string KeywordEpochSeconds(SqlServerType type, string expr, DateTime epoch)
		{
			// Example with PostgreSQL and an epoch of 2000-01-01: "EXTRACT(EPOCH FROM (col -
			// TIMESTAMP '2000/01/01 00:00:00.000'))", wrapped in FLOOR(...) unless
			// DateDiffsAreIntegers.
			string epochExpr = DateToString(epoch, type);
			// The prefix types the quoted literal as a timestamp instead of leaving it an untyped
			// string.
			if (type.IsPostgreSQL) epochExpr = "TIMESTAMP " + epochExpr;
			expr = KeywordDiffSeconds(type, epochExpr, expr);
			return type.DateDiffsAreIntegers ? expr : KeywordFloor(type, expr);
		}

		/// <summary>Returns the SQL expression of the number of minutes elapsed between an epoch and a date</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="expr">SQL expression of the date</param>
		/// <param name="epoch">Reference date</param>
		public static string KeywordEpochMinutes(SqlServerType type, string expr, DateTime epoch)
		{
			string epochExpr = DateToString(epoch, type);
			if (type.IsPostgreSQL) epochExpr = "TIMESTAMP " + epochExpr;
			expr = KeywordDiffMinutes(type, epochExpr, expr);
			return type.DateDiffsAreIntegers ? expr : KeywordFloor(type, expr);
		}

		/// <summary>Returns the SQL query that reads the last identity inserted in a table</summary>
		/// <param name="type">SQL Server type</param>
		/// <param name="table">Name of the table</param>
		/// <param name="field">Name of the identity field</param>
		public static string KeywordLastIdentity(SqlServerType type, string table, string field)
		{
			// MSSQL and SQLite ignore table and field. Other families run MAX(field) on the table,
			// so both must already be formatted for the engine.
			if (type.IsMSSQL) return "SELECT @@IDENTITY";
			if (type.IsSQLite) return "SELECT last_insert_rowid();";
			return "SELECT MAX(" + field + ") FROM " + table + ";";
		}

		/// <summary>Converts a constant value within double quotes, into a SQL value for the targeted server</summary>
		/// <param name="value">A string surrounded with double quotes</param>
		/// <param name="type">type of the targeted server</param>
		/// <param name="utf8">useful when targeted server si MS SQL</param>
		/// <param name="specialCaseLowercaseMode">If true, the value is written in lower case (names that the server folds to lower case)</param>
		/// <returns>Encoded SQL constant value, that can be used directly within a SQL Statement</returns>
		public static string SQLEncode(string value, SqlServerType type, bool utf8 = true, bool specialCaseLowercaseMode = false)
		{ // do we want to return "(NULL)" instead of "NULL" ?
			// Null becomes the unquoted keyword NULL.
			if (value == null) return "NULL";
			if (specialCaseLowercaseMode) value = value.ToLowerInvariant();
			switch (type.Family)
			{
				#region Microsoft SQL Server
				case SqlServerFamily.MSSQL:
				{
					// "O'Brien" becomes N'O''Brien' when utf8 is set, and 'O''Brien' otherwise.
					return (utf8 ? "N'" : "'") + (value.IndexOf('\'') >= 0 ? value.Replace("'", "''") : value) + "'";
				}
				#endregion
				#region SQLite
				case SqlServerFamily.SQLite:
				{
					return "'" + value.Replace("'", "''") + "'";
				}
				#endregion
				#region PostgreSQL
				case SqlServerFamily.PostgreSQL:
				{
					// PostgreSQL also turns every backslash into a forward slash, so "C:\dir" is
					// sent as 'C:/dir'.
					return "'" + value.Replace("'", "''").Replace('\\', '/') + "'";
				}
				#endregion
				#region others
				default:
				{
					return '\'' + (value.IndexOf('\'') >= 0 ? value.Replace("'", "''") : value) + '\'';
				}
					#endregion
			}
		}

		/// <summary>Generate a SQL Expression that concatenate a list of sub-expressions</summary>
		/// <param name="args">sub-expressions to concatenate</param>
		/// <param name="type">SQL Server type</param>
		/// <returns>"expr1 + expr2 + ... exprN" with MS SQL or "expr1 || expr2 || ... || exprN" otherwise</returns>
		[Pure]
		public static string SQLConcat(IEnumerable<string> args, SqlServerType type)
		{
			// An empty sequence gives an empty string.
			if (type.IsMSSQL) return string.Join(" + ", args);
			return string.Join(" || ", args);
		}

			#endregion

			#region Reader fields

		/// <summary>Get the current record's field as a long (int64)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static long GetFieldLong([NotNull] this DbDataReader reader, int index, long defaultValue = 0)
		{
			// IsDBNull is tested before GetValue, so DBNull.Value never reaches the converters.
			return reader.IsDBNull(index) ? defaultValue : ObjectToLong(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as a long (int64)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static long? GetFieldLongNullable([NotNull] this DbDataReader reader, int index, long? defaultValue = default(long?))
		{
			if (reader.IsDBNull(index)) return defaultValue;
			// long.MinValue doubles as the "could not convert" marker, so a column that really
			// holds long.MinValue also comes back as defaultValue.
			long value = ObjectToLong(reader.GetValue(index), long.MinValue);
			if (value != long.MinValue) return value;
			return defaultValue;
		}

		/// <summary>Get the current record's field as an 32 bits integer (int)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static int GetFieldInt([NotNull] this DbDataReader reader, int index, int defaultValue = 0)
		{
			// ObjectToInt uses checked casts, so a 64-bit value outside the int range throws
			// OverflowException here instead of returning defaultValue.
			return reader.IsDBNull(index) ? defaultValue : ObjectToInt(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as an 32 bits integer (int)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static int? GetFieldIntNullable([NotNull] this DbDataReader reader, int index, int? defaultValue = default(int?))
		{
			if (reader.IsDBNull(index)) return defaultValue;
			// int.MinValue doubles as the failure marker, so a stored int.MinValue also yields
			// defaultValue. Out-of-range longs throw inside ObjectToInt rather than reaching this
			// check.
			int value = ObjectToInt(reader.GetValue(index), int.MinValue);
			if (value != int.MinValue) return value;
			return defaultValue;
		}

		/// <summary>Get the current record's field as a Double precision floating point (double)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static double GetFieldDouble([NotNull] this DbDataReader reader, int index, double defaultValue = 0)
		{
			return reader.IsDBNull(index) ? defaultValue : ObjectToDouble(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as a Double precision floating point (double)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static double? GetFieldDoubleNullable([NotNull] this DbDataReader reader, int index, double? defaultValue = default(double?))
		{
			if (reader.IsDBNull(index)) return defaultValue;
			// NaN marks a failed conversion, so a stored NaN also yields defaultValue.
			double value = ObjectToDouble(reader.GetValue(index), double.NaN);
			if (!double.IsNaN(value)) return value;
			return defaultValue;
		}

		/// <summary>Get the current record's field as a Single precision floating point (single)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static float GetFieldFloat([NotNull] this DbDataReader reader, int index, float defaultValue)
		{
			return reader.IsDBNull(index) ? defaultValue : ObjectToFloat(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as a Single precision floating point (single)</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static float? GetFieldFloatNullable([NotNull] this DbDataReader reader, int index, float? defaultValue = default(float?))
		{
			if (reader.IsDBNull(index)) return defaultValue;
			// NaN marks a failed conversion, so a stored NaN also yields defaultValue.
			float value = ObjectToFloat(reader.GetValue(index), float.NaN);
			if (!float.IsNaN(value)) return value;
			return defaultValue;
		}

		/// <summary>Get the current record's field as a string</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="fieldIndex">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		[ContractAnnotation("=>defaultValue:null")]
		public static string GetFieldString([NotNull] this DbDataReader reader, int fieldIndex, [CanBeNull] string defaultValue = null)
		{
			// Unlike the other getters, no conversion is applied. The value goes straight through
			// the reader's GetString, so the column must be one the provider can return as text.
			return reader.IsDBNull(fieldIndex) ? defaultValue : reader.GetString(fieldIndex);
		}

		/// <summary>Get the current record's field as a DateTime</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static DateTime GetFieldDate([NotNull] this DbDataReader reader, int index, DateTime defaultValue = default)
		{
			return reader.IsDBNull(index) ? defaultValue : ObjectToDateTime(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as a DateTime</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static DateTime? GetFieldDateNullable([NotNull] this DbDataReader reader, int index, DateTime? defaultValue = default(DateTime?))
		{
			if (reader.IsDBNull(index)) return defaultValue;
			// DateTime.MinValue marks a failed conversion, so a stored 0001-01-01 00:00:00 also
			// yields defaultValue.
			var value = ObjectToDateTime(reader.GetValue(index), DateTime.MinValue);
			if (value != DateTime.MinValue) return value;
			return defaultValue;
		}

		/// <summary>Get the current record's field as a TimeSpan</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static TimeSpan GetFieldTimeSpan([NotNull] this DbDataReader reader, int index, TimeSpan defaultValue)
		{
			return reader.IsDBNull(index) ? defaultValue : ObjectToTimeSpan(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as a TimeSpan?</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a number, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static TimeSpan? GetFieldTimeSpanNullable([NotNull] this DbDataReader reader, int index, TimeSpan? defaultValue = default(TimeSpan?))
		{
			if (reader.IsDBNull(index)) return defaultValue;
			// TimeSpan.MinValue marks a failed conversion, so a stored TimeSpan.MinValue also
			// yields defaultValue.
			var value = ObjectToTimeSpan(reader.GetValue(index), TimeSpan.MinValue);
			if (value != TimeSpan.MinValue) return value;
			return defaultValue;
		}

		/// <summary>Get the current record's field as a bool</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a Bool, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static bool GetFieldBool([NotNull] this DbDataReader reader, int index, bool defaultValue = false)
		{
			return reader.IsDBNull(index) ? defaultValue : ObjectToBool(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as a bool?</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <param name="defaultValue">Value returned if the field does not exist, is not convertible into a Bool, or is null</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or the defaultValue</returns>
		public static bool? GetFieldBoolNullable([NotNull] this DbDataReader reader, int index, bool? defaultValue = default(bool?))
		{
			return reader.IsDBNull(index) ? defaultValue : ObjectToBoolNullable(reader.GetValue(index), defaultValue);
		}

		/// <summary>Get the current record's field as a Guid</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or <see cref="Guid.Empty"/>.</returns>
		public static Guid GetFieldGuid([NotNull] this DbDataReader reader, int index)
		{
			// For a text column, ObjectToGuid calls new Guid(string), which throws FormatException
			// when the text is not a GUID.
			return reader.IsDBNull(index) ? Guid.Empty : ObjectToGuid(reader.GetValue(index));
		}

		/// <summary>Get the current record's field as a Guid?</summary>
		/// <param name="reader">Data Reader postionned on the current record</param>
		/// <param name="index">field index</param>
		/// <returns>Value of the field if exist (and is not DBNULL), or <see cref="Guid.Empty"/>.</returns>
		public static Guid? GetFieldGuidNullable([NotNull] this DbDataReader reader, int index)
		{
			if (reader.IsDBNull(index)) return null;
			Guid value = ObjectToGuid(reader.GetValue(index));
			if (value != Guid.Empty) return value;
			return null;
		}

		/// <summary>Convert an object (from a field in a sql query) into a DateTime</summary>
		/// <remarks>Handles null, DateTime and string, and retuns defaultValue otherwise</remarks>
		public static DateTime ObjectToDateTime(object value, DateTime defaultValue)
		{
			if (value == null) return defaultValue;
			if (value is DateTime dt) return dt;
			if (value is string s)
			{
				// TryParse without a culture uses the current culture, so text such as
				// "03/04/2010" is read differently on differently configured machines.
				if (!DateTime.TryParse(s, out dt)) return defaultValue;
				return dt;
			}
			return defaultValue;
		}

		/// <summary>Convert an object (from a field in a sql query) into a TimeSpan</summary>
		/// <remarks>Handles null, TimeSpan and Double (in seconds), and retuns defaultValue otherwise</remarks>
		public static TimeSpan ObjectToTimeSpan(object value, TimeSpan defaultValue)
		{
			if (value == null) return defaultValue;
			if (value is TimeSpan ts) return ts;
			// Only the time of day is kept; the date part is dropped.
			if (value is DateTime dt) return dt.TimeOfDay;
			// Any other numeric value, or numeric text, is taken as seconds: 90 gives 00:01:30.
			// TimeSpan.FromSeconds throws OverflowException beyond TimeSpan's range.
			var sec = ObjectToDouble(value, double.NaN);
			if (!double.IsNaN(sec)) return TimeSpan.FromSeconds(sec);
			return defaultValue;
		}

		/// <summary>Convert an objet (from a field in a sql query) into a Int64 (long)</summary>
		public static long ObjectToLong(object value, long defaultValue = 0)
		{
			if (value != null)
			{
				if (value is int i) return i;
				if (value is long l) return l;
				if (value is short s) return s;
				if (value is byte b) return b;
				if (value is bool f) return f ? 1 : 0;
				// Casting double, float or decimal truncates toward zero: 2.9 gives 2 and -2.9
				// gives -2. A decimal outside the long range throws OverflowException.
				if (value is double d) return (long)d;
				if (value is float g) return (long)g;
				if (value is decimal m) return (long)m;
				// This cast is unchecked, so a ulong above long.MaxValue wraps to a negative
				// number.
				if (value is ulong ul) return (long)ul;
				if (value is uint ui) return ui;
				if (value is ushort us) return us;
				if (value is string str)
				{
					return StringConverters.ToInt64(str, defaultValue);
				}
				// Only 4- and 8-byte arrays are read, through BitFlobuler.ToInt32BE and ToInt64BE.
				// Any other length falls through to defaultValue.
				if (value is byte[] arr)
				{
					switch (arr.Length)
					{
						case 4: return BitFlobuler.ToInt32BE(arr, 0);
						case 8: return BitFlobuler.ToInt64BE(arr, 0);
					}
				}
			}
			return defaultValue;
		}

		/// <summary>Convert an objet (from a field in a sql query) into Int32 (int)</summary>
		public static int ObjectToInt(object value, int defaultValue = 0)
		{
			if (value != null)
			{
				if (value is int i) return i;
				// long, ulong and uint go through checked casts, so values outside the int range
				// throw OverflowException. double, float and decimal are truncated toward zero (a
				// decimal out of range throws). byte arrays are not handled here, unlike
				// ObjectToLong.
				if (value is long l) return checked((int)l);
				if (value is short s) return s;
				if (value is byte b) return b;
				if (value is bool f) return f ? 1 : 0;
				if (value is double d) return (int)d;
				if (value is float g) return (int)g;
				if (value is decimal m) return (int)m;
				if (value is ulong ul) return checked((int)ul);
				if (value is uint ui) return checked((int)ui);
				if (value is ushort us) return us;
				if (value is string str)
				{
					return StringConverters.ToInt32(str, defaultValue);
				}
			}
			return defaultValue;
		}

		/// <summary>Try to convert an object (from a field in a sql query) into a Boolean</summary>
		public static bool TryObjectToBool(object value, out bool result)
		{
			// Any nonzero number counts as true, including NaN. DBNull.Value and unknown types
			// return false and leave result false.
			result = default(bool);
			if (value == null) return false;
			if (value is bool)
			{
				result = (bool)value;
				return true;
			}
			if (value is byte)
			{
				result = (((byte)value) != 0);
				return true;
			}
			if (value is short)
			{
				result = (((short)value) != 0);
				return true;
			}
			if (value is int)
			{
				result = (((int)value) != 0);
				return true;
			}
			if (value is long)
			{
				result = (((long)value) != 0);
				return true;
			}
			if (value is decimal)
			{
				result = (((decimal)value) != 0);
				return true;
			}
			if (value is double)
			{
				result = (((double)value) != 0.0d);
				return true;
			}
			if (value is float)
			{
				result = (((float)value) != 0.0f);
				return true;
			}
			if (value is ulong)
			{
				result = (((ulong)value) != 0);
				return true;
			}
			if (value is uint)
			{
				result = (((uint)value) != 0);
				return true;
			}
			if (value is ushort)
			{
				result = (((ushort)value) != 0);
				return true;
			}
			if (value is string)
			{
				// Text is accepted only through StringConverters.ToInt32, and a result of
				// int.MinValue is treated as failure. "1" gives true and "0" gives false.
				int v = StringConverters.ToInt32((string)value, int.MinValue);
				if (v == int.MinValue) return false;
				result = (v != 0);
				return true;
			}
			return false;
		}

		/// <summary>Convert an object (from a field in a sql query) into a Boolean</summary>
		public static bool ObjectToBool(object value, bool defaultValue)
		{
			if (!TryObjectToBool(value, out bool bRes))
				bRes = defaultValue;
			return bRes;
		}

		/// <summary>Convert an object (from a field in a sql query) into a Boolean</summary>
		public static bool? ObjectToBoolNullable(object value, bool? defaultValue)
		{
			return !TryObjectToBool(value, out var b) ? defaultValue : b;
		}

		/// <summary>Convert an object (from a field in a sql query) into a string</summary>
		[ContractAnnotation("value:null => defaultValue:null")]
		public static string ObjectToString(object value, string defaultValue = null)
		{
			if (value == null) return defaultValue;
			if (value is string str) return str;
			// Value types use ToString() with the current culture, so 1.5 may come out as "1,5".
			// byte arrays are decoded as UTF-8. Any other reference type gives defaultValue.
			if (value is System.ValueType) return value.ToString();
			if (value is byte[] arr) return System.Text.Encoding.UTF8.GetString(arr);
			return defaultValue;
		}

		/// <summary>Convert an objet (from a field in a sql query) into Double (double)</summary>
		public static double ObjectToDouble(object value, double defaultValue)
		{
			if (value != null)
			{
				if (value is double d)
					return d;
				if (value is float f)
					return f;
				if (value is int i)
					return i;
				if (value is short s)
					return s;
				if (value is long l)
					return l;
				if (value is decimal m)
					return (double)m;
				if (value is byte b)
					return b;
				// Text is parsed with the invariant culture, so "1.5" reads as one and a half on
				// every machine.
				if (value is string str)
					return StringConverters.ToDouble(str, defaultValue, CultureInfo.InvariantCulture);
				if (value is ulong ul)
					return ul;
				if (value is uint ui)
					return ui;
				if (value is ushort us)
					return us;
			}
			return defaultValue;
		}

		/// <summary>Convert an object (from a field in a sql query) into Float (Single)</summary>
		public static float ObjectToFloat(object value, float defaultValue)
		{
			if (value != null)
			{
				if (value is float f)
					return f;
				// Narrowing a double to float keeps only about seven significant digits. bool is
				// not handled here and yields defaultValue.
				if (value is double d)
					return (float)d;
				if (value is int i)
					return i;
				if (value is short s)
					return s;
				if (value is long l)
					return l;
				if (value is decimal m)
					return (float)m;
				if (value is byte b)
					return b;
				if (value is string str)
					return StringConverters.ToSingle(str, defaultValue, CultureInfo.InvariantCulture);
				if (value is ulong ul)
					return ul;
				if (value is uint ui)
					return ui;
				if (value is ushort us)
					return us;
			}
			return defaultValue;
		}

		/// <summary>Convert an objet (from a field in a sql query) into a Guid</summary>
		public static Guid ObjectToGuid(object value)
		{
			if (value == null) return Guid.Empty;
			if (value is Guid) return (Guid)value;
			// new Guid(string) throws FormatException for text that is not a GUID, so this does
			// not fall back to Guid.Empty.
			if (value is string str) return new Guid(str);
			// Only a 16-byte array is read; any other length gives Guid.Empty.
			if (value is byte[] arr && arr.Length == 16) return new Guid(arr);
			return Guid.Empty;
		}

		#endregion

		/// <summary>Convert a local DateTime into a SQL date</summary>
		/// <param name="date">Local DateTime</param>
		/// <param name="type">SQL Server type</param>
		/// <returns>SQL snippet for this date, that can be directly inserted into SQL queries</returns>
		public static string DateToString(DateTime date, SqlServerType type)
		{ // see if it seems to work good with sql2000
			// SQL Server reads the 'T'-separated form the same way whatever the session's
			// DATEFORMAT or language setting.
			if (type.IsMSSQL) return InternalFormatDate(date, '-', 'T', "'", "'"); // should work like a charm with 7.0, 2000...
			if (type.IsSQLite) return InternalFormatDate(date, '-', ' ', "'", "'");
			if (type.IsOracle) return InternalFormatDate(date, '-', ' ', "TO_DATE('", "','YYYY-MM-DD HH24:MI:SS.FF3')");
			// PostgreSQL and other families get slashes: '2010/10/10 15:13:24.356'.
			return InternalFormatDate(date, '/', ' ', "'", "'");
		}

		/// <summary>Truncates a DateTime so that it can be saved into MS SQL (that rounds fractions of seconds to xxx.000, xxx.003 and xxx.007)</summary>
		/// <param name="date">DateTime to truncate</param>
		/// <returns>Truncated DateTime (with fractions of seconds rounded down)</returns>
		public static DateTime TruncateDate(DateTime date)
		{
			// Truncation would shave the last ticks off MaxValue, so it would no longer compare
			// equal to DateTime.MaxValue.
			if (date == DateTime.MinValue || date == DateTime.MaxValue) return date;
			// Drops the ticks below one millisecond and keeps Kind: 24.3567891 s becomes 24.356 s.
			return new DateTime((date.Ticks / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond, date.Kind);
		}

		#region Internal Implementation...

		/// <summary>
		/// Copies text into buffer one char at a time and returns the position just past the copy.
		/// The caller must have reserved text.Length characters.
		/// </summary>
		private static unsafe char* CopyString(string text, char* buffer)
		{
			int len = text.Length;
			fixed (char* text2 = text)
			{
				char* source = text2;
				while ((len--) > 0)
				{
					*buffer++ = *source++;
				}
			}
			return buffer;
		}

		/// <summary>
		/// Writes a fixed-width "YYYY&lt;sep&gt;MM&lt;sep&gt;DD&lt;T&gt;hh:mm:ss.fff" between
		/// prefix and suffix. Milliseconds are cut off, not rounded, and Kind is ignored. Example:
		/// 2010-10-10 15:13:24.356 with '-', 'T', "'" and "'" gives '2010-10-10T15:13:24.356', 25
		/// characters in all.
		/// </summary>
		private static unsafe string InternalFormatDate(DateTime date, char dateSep, char dateTimeSep, string prefix, string suffix)
		{ // Fast Date formatter
			// The 23 counts every character written between prefix and suffix. If the layout
			// changes, this number must change with it, or the stack buffer is overrun or the
			// returned string is cut short.
			int len = 23; //YYYY-MM-DD hh:mm:ss.fff
			if (prefix != null) len += prefix.Length;
			if (suffix != null) len += suffix.Length;
			// The buffer lives only in this stack frame; new string(...) at the end copies it out
			// before returning.
			char* buffer = stackalloc char[len];
			char* p = buffer;
			if (prefix != null) p = CopyString(prefix, p);

			#region Date Part
			// DateTime years run from 1 to 9999, so four digits always suffice; year 800 is
			// written as "0800".
			int Year = date.Year;
			int number = Year / 1000;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			Year -= number * 1000;
			number = Year / 100;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			Year -= number * 100;
			number = Year / 10;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			Year -= number * 10;
			*((ushort*)p) = (ushort)(Year + '0');
			p++;
			*(p++) = dateSep;

			int Month = date.Month;
			// (n * 13) >> 7 equals n / 10 for every n from 0 to 68. That covers months, days,
			// hours, minutes and seconds, which never exceed 59. At 69 it gives 7, so do not reuse
			// it for larger values. Example: 12 * 13 = 156, 156 >> 7 = 1, and 12 - 10 = 2 gives
			// the second digit.
			number = (Month * 13) >> 7;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			*((ushort*)p) = (ushort)((Month - (10 * number)) + '0');
			p++;
			*(p++) = dateSep;

			int Day = date.Day;
			number = (Day * 13) >> 7;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			*((ushort*)p) = (ushort)((Day - (10 * number)) + '0');
			p++;
			*(p++) = dateTimeSep;
			#endregion

			#region Time Part
			int temp2, second;
			// Ticks below one millisecond are dropped here. The result fits in an int because a
			// day holds at most 86,399,999 ms.
			int ticks = (int)(date.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond); // remove ticks => get milliseconds in day (0..86399999)

			// Multiplying by a scaled reciprocal and shifting replaces the division by 3,600,000.
			// The long literal makes the product 64-bit. Worked through for 13:45:30.250, which is
			// 49,530,250 ms: 49,530,250 >> 7 = 386,955, times 9,773,437, then >> 38, gives 13
			// hours.
			temp2 = (int)((ticks >> 7) * 9773437L >> 38); // 9773437 ~= 2^45 / 3600000
			int hour = temp2;

			ticks -= hour * 3600000; // remaining milliseconds

			// The same trick with 60,000 ms. Continuing the example, 2,730,250 ms remain:
			// 2,730,250 >> 5 = 85,320, times 2,290,650, then >> 32, gives 45 minutes.
			temp2 = (int)((ticks >> 5) * 2290650L >> 32); // 2290650 ~= 2^37 / 60000
			int minute = temp2;
			ticks -= minute * 60000; // remaining milliseconds

			// The same trick with 1,000 ms. Continuing, 30,250 ms remain: 30,250 >> 3 = 3,781,
			// times 67,109, then >> 23, gives 30 seconds and leaves 250 ms.
			temp2 = (int)((ticks >> 3) * 67109L >> 23); // 67109 ~= 2^26 / 1000
			second = temp2;
			ticks -= second * 1000; // remaining contains fraction of seconds ellapsed

			number = (hour * 13) >> 7;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			*((ushort*)p) = (ushort)((hour - (10 * number)) + '0');
			p++;
			*(p++) = ':';

			number = (minute * 13) >> 7;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			*((ushort*)p) = (ushort)((minute - (10 * number)) + '0');
			p++;
			*(p++) = ':';

			number = (second * 13) >> 7;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			*((ushort*)p) = (ushort)((second - (10 * number)) + '0');
			p++;
			*(p++) = '.';

			// 41/4096 = 1/100
			number = (ticks * 41) >> 12;
			*((ushort*)p) = (ushort)(number + '0');
			p++;
			// The hundreds step is exact for 0..999 ms (999 * 41 >> 12 = 9), and the tens step
			// below for 0..99. For 250: 250 * 41 >> 12 = 2, 50 remains, 50 * 205 >> 11 = 5, 0
			// remains, so the output is "250".
			ticks -= number * 100;

			// 205/2048 = 1 / 10
			number = (ticks * 205) >> 11;
			*((ushort*)p) = (ushort)(number + '0'); p++;
			ticks -= number * 10;
			*((ushort*)p) = (ushort)(ticks + '0'); p++;
			#endregion

			// The pointer returned for the suffix is not needed, because the suffix is the last
			// write and fills the buffer exactly.
			if (suffix != null) CopyString(suffix, p);

			return new string(buffer, 0, len);
		}

		#endregion

		/// <summary>Convert the given SortBy statement into it's reverse equivalent</summary>
		/// <param name="sortBy">Sort statement "ABC DESC, DEF, GHI ASC"</param>
		/// <returns>Reverse sort statement "ABC ASC, DEF DESC, GHI DESC"</returns>
		public static string ReverseSortBy(string sortBy)
		{
			// Null gives an empty string.
			if (sortBy == null) return string.Empty;
			// Each item gets " DESC" appended, then " DESC DESC" is removed: "A DESC, B" becomes
			// "A DESC DESC, B DESC", which becomes "A, B DESC". Only upper-case DESC is
			// recognized, and ", " is the only spacing collapsed.
			return (string.Join(" DESC, ", sortBy.Replace(", ", ",").Split(SortSeparators)) + " DESC").Replace(" DESC DESC", string.Empty);
		}
		static readonly char[] SortSeparators = new char[] { ',' };

		/// <summary>Transforms an input pattern into a LIKE filter (ex: "foo*bar" => "foo%bar")</summary>
		[NotNull]
		public static string LikeMatch([NotNull] string value)
		{
			Contract.NotNull(value, nameof(value));

			// "*" becomes "%" and a doubled "%%" collapses: "foo*bar" gives "foo%bar", and "a**b"
			// gives "a%b".
			if (value.IndexOf('*') >= 0)
				return value.Replace('*', '%').Replace("%%", "%");
			// A pattern that already contains '%' is kept as written, apart from collapsing "%%".
			if (value.IndexOf('%') >= 0)
				return value.Replace("%%", "%");
			// Text with no wildcard becomes a contains match: "abc" gives "%abc%".
			return "%" + value + "%";
		}

		/// <summary>Transforms an input pattern into a LIKE filter, preserving original pattern if no wildcards are already present (ex: "foo*bar" => "foo%bar")</summary>
		[NotNull]
		public static string LikeMatchStrict([NotNull] string value)
		{
			Contract.NotNull(value, nameof(value));

			if (value.IndexOf('*') >= 0)
				return value.Replace('*', '%').Replace("%%", "%");
			if (value.IndexOf('%') >= 0)
				return value.Replace("%%", "%");
			// Text with no wildcard stays an exact match: "abc" gives "abc".
			return value;
		}

		/// <summary>Rounds down the seconds of a datetime</summary>
		/// <example>RoundDate2Sec(10/10/2010 15:13:24.356) => 10/10/2010 15:13:24.000</example>
		public static DateTime RoundDate2Sec(DateTime date)
		{
			// The result's Kind is Unspecified whatever the input's Kind was.
			return new DateTime((date.Ticks / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond);
		}

		/// <summary>
		/// 100,000 ticks are 10 ms, so this rounds down to hundredths of a second: 15:13:24.356
		/// becomes 15:13:24.350. Kind becomes Unspecified.
		/// </summary>
		public static DateTime RoundDate2Centi(DateTime date)
		{
			return new DateTime((date.Ticks / 100000) * 100000);
		}

		#region Connections

		/// <summary>Opens a connection to a SQL database.</summary>
		/// <param name="type">Type of SQL database to connect to</param>
		/// <param name="connectionString">Connection string to use</param>
		/// <returns>Opened connection</returns>
		/// <remarks>If an error occur while openning the connection, it will be closed before throwing the exception. If you have any doubt, you MUST explicitly close the returned connection when you are finished with it!.</remarks>
		/// <exception cref="System.InvalidOperationException">The Connection is already open.</exception>
		/// <exception cref="System.ArgumentException">Invalid SQL Type.</exception>
		/// <exception cref="System.ArgumentNullException">'connectionString' is null or empty.</exception>
		/// <exception cref="System.Data.SqlClient.SqlException">If ConnectionString actually named a database that dosen't exists, then we should use the error's message to extract the named database (right after the "while opening database '" text, and right befor the "." char)...The Pb is that I don't know if this message will be always the same on each SQL version, and in each language,so NOT tried to seek this kind of data in the message</exception>
		[NotNull]
		public static DbConnection OpenConnection(SqlServerType type, string connectionString)
		{
			Contract.NotNullOrEmpty(connectionString, nameof(connectionString));

			var cnx = CreateConnection(type, connectionString);
			try
			{
				cnx.Open();
			}
			catch
			{ //kill mofo
				// Errors from Dispose are swallowed so the caller sees the exception from Open.
				// throw; keeps its original stack trace.
				if (cnx.State != ConnectionState.Closed)
				{
					try { cnx.Dispose(); } catch { }
				}
				throw; // and let the caller decide...
			}
			return cnx;
		}

		/// <summary>Opens a connection to a SQL database.</summary>
		/// <param name="type">Type of SQL database to connect to</param>
		/// <param name="connectionString">Connection string to use</param>
		/// <param name="ct">Cancellation Token that can be used to cancel the attempt</param>
		/// <returns>Opened connection</returns>
		/// <remarks>If an error occur while openning the connection, it will be closed before throwing the exception. If you have any doubt, you MUST explicitly close the returned connection when you are finished with it!.</remarks>
		/// <exception cref="System.InvalidOperationException">The Connection is already open.</exception>
		/// <exception cref="System.ArgumentException">Invalid SQL Type.</exception>
		/// <exception cref="System.ArgumentNullException">'connectionString' is null or empty.</exception>
		/// <exception cref="System.Data.SqlClient.SqlException">If ConnectionString actually named a database that dosen't exists, then we should use the error's message to extract the named database (right after the "while opening database '" text, and right befor the "." char)...The Pb is that I don't know if this message will be always the same on each SQL version, and in each language,so NOT tried to seek this kind of data in the message</exception>
		[ItemNotNull]
		public static async Task<DbConnection> OpenConnectionAsync(SqlServerType type, string connectionString, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(connectionString, nameof(connectionString));

			var cnx = CreateConnection(type, connectionString);
			try
			{
				// ct cancels the open attempt itself.
				await cnx.OpenAsync(ct);
			}
			catch
			{ //kill mofo
				if (cnx.State != ConnectionState.Closed)
				{
					try { cnx.Dispose(); } catch { }
				}
				throw; // and let the caller decide...
			}
			return cnx;
		}

		/// <summary>Create a new non-opened connection to a database</summary>
		/// <param name="type">Type of database to connect to</param>
		/// <param name="connectionString">Connection string for this database</param>
		/// <returns>Non-open connection to the database</returns>
		/// <exception cref="System.ArgumentException">If the type of database is unknown</exception>
		/// <remarks>You must open the connection yourself before using it !</remarks>
		[NotNull]
		public static DbConnection CreateConnection(SqlServerType type, string connectionString)
		{
			switch (type.Family)
			{
				case SqlServerFamily.MSSQL:
				{
					return new SqlConnection(connectionString);
				}
				case SqlServerFamily.PostgreSQL:
				{
					return PgSqlUtility.CreateConnection(connectionString);
				}
				case SqlServerFamily.SQLite:
				{
					return SqliteUtility.CreateConnection(connectionString);
				}
				case SqlServerFamily.Oracle:
				{
					return OracleUtility.CreateConnection(connectionString);
				}
				default:
				{
					throw new ArgumentException($"Unknown database server type '{type}'", nameof(type));
				}
			}
		}

		/// <summary>Creates a new SQL Command to execute a SQL query or procedure and the specified connection and associates it with the specified transaction</summary>
		/// <param name="cnx">Connection that will be used to executed the command</param>
		/// <param name="sql">Sql code to be executed</param>
		/// <param name="timeout">Timelimit in seconds for the command execution. Doesn't behave itself the same on every database...</param>
		/// <param name="trans">Associated transaction, or NULL if the statement should not be associated with an explicit transaction (When set to null, the current transaction is used)</param>
		/// <returns>DbCommand created specificaly for the database {{<code><paramref name="cnx"/>.GetType()</code>}},</returns>
		/// <exception cref="System.ArgumentNullException">If {{<paramref name="cnx"/>}} is null</exception>
		/// <exception cref="System.ArgumentNullException">If {{<paramref name="sql"/>}} is null</exception>
		/// <exception cref="System.ArgumentException">If {{<paramref name="cnx"/>}} is of an unknown type</exception>
		[NotNull]
		public static DbCommand CreateCommand(DbConnection cnx, string sql, int timeout, DbTransaction trans)
		{
			var cmd = CreateCommand(cnx, sql, timeout);
			cmd.Transaction = trans;
			return cmd;
		}

		/// <summary>Creates a new SQL Command to execute a SQL query or procedure and the specified connection and associates it with the specified transaction</summary>
		/// <param name="cnx">Connection that will be used to executed the command</param>
		/// <param name="sql">Sql code to be executed</param>
		/// <param name="timeout">Timelimit in seconds for the command execution. Doesn't behave itself the same on every database...</param>
		/// <returns>DbCommand created specificaly for the database {{<paramref name="cnx"/>.GetType()}}</returns>
		/// <exception cref="System.ArgumentNullException">If {{<paramref name="cnx"/>}} is null</exception>
		/// <exception cref="System.ArgumentNullException">If {{<paramref name="sql"/>}} is null</exception>
		/// <exception cref="System.ArgumentException">If {{<paramref name="cnx"/>}} is of an unknown type</exception>
		[NotNull]
		public static DbCommand CreateCommand(DbConnection cnx, string sql, int timeout)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNull(sql, nameof(sql));


			// SqlConnection is tested first, and ODBC before Oracle. The provider helpers receive
			// the timeout unchanged.
			if (cnx is SqlConnection sqcnx)
			{ // MS-SQL Server provider
				var cmd = new SqlCommand(sql, sqcnx);
				// A timeout of zero or less keeps the provider's default command timeout.
				if (timeout > 0) cmd.CommandTimeout = timeout;
				return cmd;
			}
			if (SqliteUtility.IsSqliteConnection(cnx))
			{ // SQLite native wrapper
				return SqliteUtility.CreateCommand(cnx, sql, timeout);
			}
			if (PgSqlUtility.IsNpgsqlConnection(cnx))
			{
				return PgSqlUtility.CreateCommand(cnx, sql, timeout);
			}
			if (cnx is OdbcConnection ocnx)
			{ // Generic ODBC provider
				var cmd = new OdbcCommand(sql, ocnx);
				if (timeout > 0) cmd.CommandTimeout = timeout;
				return cmd;
			}
			if (OracleUtility.IsOracleConnection(cnx))
			{
				return OracleUtility.CreateCommand(cnx, sql, timeout);
			}
			throw new ArgumentException($"Invalid SQL connection type '{cnx.GetType().Name}'", nameof(cnx));
		}

		/// <summary>Creates a new SQL Command to execute a SQL query or procedure and the specified connection.</summary>
		/// <param name="cnx">Connection that will be used to executed the command</param>
		/// <param name="sql">Sql code to be executed</param>
		/// <returns>DbCommand created specificaly for the database {{<paramref name="cnx"/>.GetType()}}</returns>
		/// <exception cref="System.ArgumentNullException">If {{<paramref name="cnx"/>}} is null</exception>
		/// <exception cref="System.ArgumentNullException">If {{<paramref name="sql"/>}} is null</exception>
		/// <exception cref="System.ArgumentException">If {{<paramref name="cnx"/>}} is of an unknown type</exception>
		[NotNull]
		public static DbCommand CreateCommand(DbConnection cnx, string sql)
		{
			// Uses DefaultCommandTimeout, which is 60 seconds.
			return CreateCommand(cnx, sql, DefaultCommandTimeout);
		}

		/// <summary>Starts a database transaction.</summary>
		/// <param name="cnx">Open connection that will be used</param>
		/// <returns>Open transaction with {{<see cref="IsolationLevel.ReadCommitted"/>}} level.</returns>
		/// <exception cref="ArgumentNullException">If {{<paramref name="cnx"/>}} is null</exception>
		[NotNull]
		public static DbTransaction CreateTransaction(DbConnection cnx)
		{
			return CreateTransaction(cnx, IsolationLevel.ReadCommitted);
		}

		/// <summary>Starts a database transaction.</summary>
		/// <param name="cnx">Opened connection on which the transaction will be started</param>
		/// <param name="level">Transaction isolation level</param>
		/// <returns>Open transaction with the specified isolation level.</returns>
		/// <exception cref="ArgumentNullException">If {{<paramref name="cnx"/>}} is null</exception>
		[NotNull]
		public static DbTransaction CreateTransaction(DbConnection cnx, IsolationLevel level)
		{
			// The connection must already be open; nothing here opens it.
			return cnx.BeginTransaction(level);
		}

		/// <summary>Creates a new SQL DataAdapter object for filling a datatable, and specify the default connection, associated command and transaction (that can be null not using a Transaction)</summary>
		/// <param name="cnx">Connection used by the adapter (can be null)</param>
		/// <param name="sql">SQL code to execute</param>
		/// <param name="timeout">Timeout value for the execution of the request (doesn't behave the same way for every database type)</param>
		/// <param name="transaction"><b>[MS SQL SERVER ONLY]</b> Transaction that will be started when executing this query.This parameter is ignored for other SQL servers!</param>
		/// <returns>Data Adapter of the specified type</returns>
		[NotNull]
		public static DbDataAdapter CreateDataAdapter(DbConnection cnx, string sql, int timeout, DbTransaction transaction)
		{
			Contract.NotNullOrEmpty(sql, nameof(sql));

			if (cnx is SqlConnection sqcnx)
			{
				var adapter = new SqlDataAdapter();
				// The 'as' cast turns a transaction of another provider's type into null, so the
				// command then runs outside it.
				var cmd = new SqlCommand(sql, sqcnx, transaction as SqlTransaction);
				if (timeout > 0) cmd.CommandTimeout = timeout;
				adapter.SelectCommand = cmd;
				return adapter;
			}
			if (SqliteUtility.IsSqliteConnection(cnx))
			{
				return SqliteUtility.CreateDataAdapter(cnx, sql, timeout, transaction);
			}
			if (PgSqlUtility.IsNpgsqlConnection(cnx))
			{
				return PgSqlUtility.CreateDataAdapter(cnx, sql, timeout, transaction);
			}
			if (cnx is OdbcConnection odbc)
			{
				var adapter = new OdbcDataAdapter();
				var cmd = new OdbcCommand(sql, odbc, transaction as OdbcTransaction);
				if (timeout > 0) cmd.CommandTimeout = timeout;
				adapter.SelectCommand = cmd;
				return adapter;
			}
			if (OracleUtility.IsOracleConnection(cnx))
			{
				// The Oracle adapter receives no transaction.
				return OracleUtility.CreateDataAdapter(cnx, sql, timeout);
			}
			throw new ArgumentException($"Invalid connection type '{cnx.GetType().Name}'", nameof(cnx));
		}

		/// <summary>Creates a new SQL DataAdapter object for filling a datatable</summary>
		[NotNull]
		public static DbDataAdapter CreateDataAdapter(DbConnection cnx, string sql)
		{
			return CreateDataAdapter(cnx, sql, DefaultCommandTimeout, null);
		}

		#endregion

		#region ExecuteReader

		[NotNull]
		private static DbDataReader EnsureCommandWillBeDisposedWithTheReader(DbDataReader reader, DbCommand command)
		{
			// sqlite will simply discard the reader is the command is gone.
			// We want the Reader to close the command, as soon as it is done
			if (SqliteUtility.IsSqliteDataReader(reader))
			{
				// Only SQLite readers are linked to their command. For other providers the command
				// is left as it is.
				SqliteUtility.LinkCommandLifeTimeToReaderClose(reader);
			}
			return reader;
		}

		/// <summary>Execute a SQL query and returns a Data Reader on the results</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="timeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <param name="behavior">Behavior for the data reader</param>
		/// <returns>Data Reader</returns>
		/// <remarks>When the reader will be disposed of or closed, it will notify the command that it must be also released</remarks>
		[NotNull]
		public static DbDataReader ExecuteReader(DbConnection cnx, string sql, int timeout, DbTransaction transaction, CommandBehavior behavior)
		{
			return ExecuteReader(cnx, sql, timeout, transaction, null, behavior);
		}

		/// <summary>Execute a SQL query and returns a Data Reader on the results</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="timeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <param name="parameters">Dictionary of values for the query parameters, or null if not required</param>
		/// <param name="behavior">Behavior for the data reader</param>
		/// <returns>Data Reader</returns>
		/// <remarks>When the reader will be disposed of or closed, it will notify the command that it must be also released</remarks>
		[NotNull]
		public static DbDataReader ExecuteReader(DbConnection cnx, string sql, int timeout, DbTransaction transaction, Dictionary<string, object> parameters, CommandBehavior behavior)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (string.IsNullOrEmpty(sql)) throw new ArgumentException("sql cannot be null or empty", nameof(sql));

			DbCommand cmd = null;
			bool success = false;
			try
			{
				// A closed connection is opened here but never closed by this method; the caller
				// keeps ownership of it.
				if (cnx.State != ConnectionState.Open) cnx.Open();

				// create+prepare the query
				cmd = CreateCommand(cnx, sql, timeout, transaction);

				// Pass in parameters
				if (parameters != null && parameters.Count > 0)
				{
					// Each dictionary entry becomes one parameter; names and values are passed
					// through as given.
					foreach (var entry in parameters)
					{
						var p = cmd.CreateParameter();
						p.ParameterName = entry.Key;
						p.Value = entry.Value;
						cmd.Parameters.Add(p);
					}
				}

				var reader = cmd.ExecuteReader(behavior);
				// From this point the finally block leaves the command alone, because it now
				// belongs with the reader handed to the caller.
				success = true;
				return EnsureCommandWillBeDisposedWithTheReader(reader, cmd);
			}
			catch (InvalidOperationException x)
			{
				// tente une deconnectin/reconnexion en cas de perte de connectivité avec le serveur SQL
				if (x.Message.IndexOf("The connection is dead", StringComparison.Ordinal) >= 0)
				{ // OMGWTF!?!
					// The match is on English text with an ordinal comparison. The reconnection is
					// tried once, and any failure during it propagates to the caller.
					Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
					if (cmd != null)
					{
						cmd.Dispose();
						cmd = null;
					}
					// The command that failed was disposed first. Close and Open then run on the
					// same connection object the caller holds.
					cnx.Close();
					cnx.Open();
					cmd = CreateCommand(cnx, sql, timeout, transaction);
					if (parameters != null && parameters.Count > 0)
					{
						foreach (var entry in parameters)
						{
							var p = cmd.CreateParameter();
							p.ParameterName = entry.Key;
							p.Value = entry.Value;
							cmd.Parameters.Add(p);
						}
					}
					var reader = cmd.ExecuteReader(behavior);
					success = true;
					return EnsureCommandWillBeDisposedWithTheReader(reader, cmd);
				}
				else
				{
					throw;
				}
			}
			catch (DbException x)
			{
				// Il semble y avoir des problemes pour détecter les deconnexions du backend sql avec ia connection ODBC+MySQL:
				// les appels renvoient la même erreur ("Erreur de communication avec la liaison") 10-20 secondes après la déconnexion initiale
				// cela conduit a des timeout, et donc des erreurs utilisateurs (pas cool ... :rouge:)
				// On va detecter la premiere erreur, et retenter immédiatement

				if (SqliteUtility.IsSqliteException(x))
				{
					// Provider exceptions are replaced by translated ones thrown from here, so
					// their stack trace starts at this method.
					throw SqliteUtility.TranslateNativeException(x);
				}
				if (PgSqlUtility.IsNpgsqlException(x))
				{
					throw PgSqlUtility.TranslateNativeException(x);
				}
				if (OracleUtility.IsOracleException(x))
				{
					throw OracleUtility.TranslateNativeException(x);
				}
				// An ODBC "Lost connection" error gets the same one-shot reconnection as the
				// InvalidOperationException case above.
				if (x is OdbcException && x.Message.IndexOf("Lost connection", StringComparison.Ordinal) >= 0)
				{ // OMGWTF!?!
					if (Sioux.IsWarning) Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
					if (cmd != null)
					{
						cmd.Dispose();
						cmd = null;
					}
					cnx.Close();
					cnx.Open();
					cmd = CreateCommand(cnx, sql, timeout, transaction);
					if (parameters != null && parameters.Count > 0)
					{
						foreach (var entry in parameters)
						{
							var p = cmd.CreateParameter();
							p.ParameterName = entry.Key;
							p.Value = entry.Value;
							cmd.Parameters.Add(p);
						}
					}
					var reader = cmd.ExecuteReader(behavior);
					success = true;
					return EnsureCommandWillBeDisposedWithTheReader(reader, cmd);
				}
				throw;
			}
			finally
			{
				// any failure means we have to dispose the command
				if (!success && cmd != null) cmd.Dispose();
			}
		}

		/// <summary>Execute a SQL query and returns a Data Reader on the results</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="timeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <param name="parameters">Dictionary of values for the query parameters, or null if not required</param>
		/// <param name="behavior">Behavior for the data reader</param>
		/// <param name="ct">CancellationToken that can be used to signal the abort of the query, or NONE to execute without (potential) cancellation</param>
		/// <returns>Data Reader</returns>
		/// <remarks>When the reader will be disposed of or closed, it will notify the command that it must be also released</remarks>
		[NotNull]
		public static async Task<DbDataReader> ExecuteReaderAsync(DbConnection cnx, string sql, int timeout, DbTransaction transaction, Dictionary<string, object> parameters, CommandBehavior behavior, CancellationToken ct)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (string.IsNullOrEmpty(sql)) throw new ArgumentException("sql cannot be null or empty", nameof(sql));

			DbCommand cmd = null;
			bool success = false;
			try
			{
				if (cnx.State != ConnectionState.Open) await cnx.OpenAsync(ct);

				// create+prepare the query
				cmd = CreateCommand(cnx, sql, timeout, transaction);

				// Pass in parameters
				if (parameters != null && parameters.Count > 0)
				{
					foreach (var entry in parameters)
					{
						var p = cmd.CreateParameter();
						p.ParameterName = entry.Key;
						p.Value = entry.Value;
						cmd.Parameters.Add(p);
					}
				}

				// ct can cancel both the open above and the execution here.
				var reader = await cmd.ExecuteReaderAsync(behavior, ct);
				success = true;
				return EnsureCommandWillBeDisposedWithTheReader(reader, cmd);
			}
			catch (InvalidOperationException x)
			{
				// tente une deconnectin/reconnexion en cas de perte de connectivité avec le serveur SQL
				if (x.Message.IndexOf("The connection is dead", StringComparison.Ordinal) >= 0)
				{ // OMGWTF!?!
					Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
					if (cmd != null)
					{
						cmd.Dispose();
						cmd = null;
					}
					cnx.Close();
					cnx.Open();
					cmd = CreateCommand(cnx, sql, timeout, transaction);
					if (parameters != null && parameters.Count > 0)
					{
						foreach (var entry in parameters)
						{
							var p = cmd.CreateParameter();
							p.ParameterName = entry.Key;
							p.Value = entry.Value;
							cmd.Parameters.Add(p);
						}
					}
					var reader = await cmd.ExecuteReaderAsync(behavior, ct);
					success = true;
					return EnsureCommandWillBeDisposedWithTheReader(reader, cmd);
				}
				else
				{
					throw;
				}
			}
			catch (DbException x)
			{
				// Il semble y avoir des problemes pour détecter les deconnexions du backend sql avec ia connection ODBC+MySQL:
				// les appels renvoient la même erreur ("Erreur de communication avec la liaison") 10-20 secondes après la déconnexion initiale
				// cela conduit a des timeout, et donc des erreurs utilisateurs (pas cool ... :rouge:)
				// On va detecter la premiere erreur, et retenter immédiatement

				if (SqliteUtility.IsSqliteException(x))
				{
					throw SqliteUtility.TranslateNativeException(x);
				}
				if (PgSqlUtility.IsNpgsqlException(x))
				{
					throw PgSqlUtility.TranslateNativeException(x);
				}
				if (OracleUtility.IsOracleException(x))
				{
					throw OracleUtility.TranslateNativeException(x);
				}
				if (x is OdbcException && x.Message.IndexOf("Lost connection", StringComparison.Ordinal) >= 0)
				{ // OMGWTF!?!
					if (Sioux.IsWarning) Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
					if (cmd != null)
					{
						cmd.Dispose();
						cmd = null;
					}
					cnx.Close();
					cnx.Open();
					cmd = CreateCommand(cnx, sql, timeout, transaction);
					if (parameters != null && parameters.Count > 0)
					{
						foreach (var entry in parameters)
						{
							var p = cmd.CreateParameter();
							p.ParameterName = entry.Key;
							p.Value = entry.Value;
							cmd.Parameters.Add(p);
						}
					}
					var reader = await cmd.ExecuteReaderAsync(behavior, ct);
					success = true;
					return EnsureCommandWillBeDisposedWithTheReader(reader, cmd);
				}
				throw;
			}
			finally
			{
				// any failure means we have to dispose the command
				if (!success && cmd != null) cmd.Dispose();
			}
		}

		/// <summary>Execute a SQL query and returns a Data Reader on the results</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="behavior">Behavior for the data reader</param>
		/// <returns>Data Reader</returns>
		/// <remarks>When the reader will be disposed of or closed, it will notify the command that it must be also released</remarks>
		[NotNull]
		public static DbDataReader ExecuteReader(DbConnection cnx, string sql, CommandBehavior behavior)
		{
			return ExecuteReader(cnx, sql, DefaultCommandTimeout, null, behavior);
		}

		#endregion

		#region ExecuteNonQuery

		/// <summary>Execute a SQL query and does not wait for the results</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <returns>Return value of ExecuteNonQuery, which is the count of records affected by the query</returns>
		public static int ExecuteNonQuery(DbConnection cnx, string sql)
		{
			return ExecuteNonQuery(cnx, sql, DefaultCommandTimeout, null);
		}

		/// <summary>Execute a SQL query and does not wait for the results</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="commandTimeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <returns>Return value of ExecuteNonQuery, which is the count of records affected by the query</returns>
		public static int ExecuteNonQuery(DbConnection cnx, string sql, int commandTimeout, DbTransaction transaction = null)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNullOrEmpty(sql, nameof(sql));

			try
			{
				if (cnx.State != ConnectionState.Open) cnx.Open();

				// create & execute the query
				using (var cmd = CreateCommand(cnx, sql, commandTimeout, transaction))
				{
					// For statements other than INSERT, UPDATE and DELETE, SqlClient reports -1
					// instead of a row count.
					return cmd.ExecuteNonQuery();
				}
			}
			catch (InvalidOperationException x)
			{
				// tente une deconnectin/reconnexion en cas de perte de connectivité avec le serveur SQL
				if (x.Message.IndexOf("The connection is dead", StringComparison.Ordinal) < 0) throw;

				// One retry only; a second failure propagates.
				Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
				cnx.Close();
				cnx.Open();

				using (var cmd = CreateCommand(cnx, sql, commandTimeout, transaction))
				{
					return cmd.ExecuteNonQuery();
				}
			}
			catch (DbException x)
			{
				if (SqliteUtility.IsSqliteException(x))
				{
					throw SqliteUtility.TranslateNativeException(x);
				}
				if (PgSqlUtility.IsNpgsqlException(x))
				{
					throw PgSqlUtility.TranslateNativeException(x);
				}
				if (OracleUtility.IsOracleException(x))
				{
					throw OracleUtility.TranslateNativeException(x);
				}
				throw;
			}
		}

		/// <summary>Execute a SQL query and does not wait for the results</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="timeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <param name="ct">CancellationToken that can be used to signal the abort of the query, or NONE to execute without (potential) cancellation</param>
		/// <returns>Return value of ExecuteNonQuery, which is the count of records affected by the query</returns>
		public static async Task<int> ExecuteNonQueryAsync(DbConnection cnx, string sql, int timeout, DbTransaction transaction, CancellationToken ct)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNullOrEmpty(sql, nameof(sql));

			try
			{
				// ConfigureAwait(false) means the continuations do not come back to the caller's
				// synchronization context.
				if (cnx.State != ConnectionState.Open) await cnx.OpenAsync(ct).ConfigureAwait(false);

				// create & execute the query
				using (var cmd = CreateCommand(cnx, sql, timeout, transaction))
				{
					return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
				}
			}
			catch (InvalidOperationException x)
			{
				// tente une deconnectin/reconnexion en cas de perte de connectivité avec le serveur SQL
				if (x.Message.IndexOf("The connection is dead", StringComparison.Ordinal) < 0) throw;

				Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
				cnx.Close();
				await cnx.OpenAsync(ct).ConfigureAwait(false);

				using (var cmd = CreateCommand(cnx, sql, timeout, transaction))
				{
					return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
				}
			}
			catch (DbException x)
			{
				if (SqliteUtility.IsSqliteException(x))
				{
					throw SqliteUtility.TranslateNativeException(x);
				}
				if (PgSqlUtility.IsNpgsqlException(x))
				{
					throw PgSqlUtility.TranslateNativeException(x);
				}
				if (OracleUtility.IsOracleException(x))
				{
					throw OracleUtility.TranslateNativeException(x);
				}
				throw;
			}
		}

		#endregion

		#region ExecuteScalar

		/// <summary>Execute a SQL query and return the value of the first cell of the first row, and ignores the rest of the returned data</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="timeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <returns>Value of the first cell of the first row, or <c>null</c> if the resultset was empty</returns>
		public static object ExecuteScalar(DbConnection cnx, string sql, int timeout, DbTransaction transaction)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (string.IsNullOrEmpty(sql)) throw new ArgumentException("sql cannot be null or empty", nameof(sql));

			try
			{
				if (cnx.State != ConnectionState.Open) cnx.Open();

				// create & execute the query
				using (var cmd = CreateCommand(cnx, sql, timeout, transaction))
				{
					// A NULL first cell comes back as DBNull.Value. null is returned only when
					// there are no rows.
					return cmd.ExecuteScalar();
				}
			}
			catch (InvalidOperationException x)
			{
				// tente une deconnectin/reconnexion en cas de perte de connectivité avec le serveur SQL
				if (x.Message.IndexOf("The connection is dead", StringComparison.Ordinal) < 0) throw;

				Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
				cnx.Close();
				cnx.Open();

				using (var cmd = CreateCommand(cnx, sql, timeout, transaction))
				{
					return cmd.ExecuteScalar();
				}
			}
			catch (DbException x)
			{
				if (SqliteUtility.IsSqliteException(x))
				{
					throw SqliteUtility.TranslateNativeException(x);
				}
				if (PgSqlUtility.IsNpgsqlException(x))
				{
					throw PgSqlUtility.TranslateNativeException(x);
				}
				if (OracleUtility.IsOracleException(x))
				{
					throw OracleUtility.TranslateNativeException(x);
				}
				throw;
			}
		}

		/// <summary>Execute a SQL query and return the value of the first cell of the first row, and ignores the rest of the returned data</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <returns>Value of the first cell of the first row, or <c>null</c> if the resultset was empty</returns>
		public static object ExecuteScalar(DbConnection cnx, string sql)
		{
			return ExecuteScalar(cnx, sql, DefaultCommandTimeout, null);
		}

		/// <summary>Execute a SQL query and return the value of the first cell of the first row, and ignores the rest of the returned data</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="timeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <param name="ct">CancellationToken that can be used to signal the abort of the query, or NONE to execute without (potential) cancellation</param>
		/// <returns>Value of the first cell of the first row, or <c>null</c> if the resultset was empty</returns>
		public static async Task<object> ExecuteScalarAsync(DbConnection cnx, string sql, int timeout, DbTransaction transaction, CancellationToken ct)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (string.IsNullOrEmpty(sql)) throw new ArgumentException("sql cannot be null or empty", nameof(sql));

			try
			{
				if (cnx.State != ConnectionState.Open) await cnx.OpenAsync(ct).ConfigureAwait(false);

				// create & execute the query
				using (var cmd = CreateCommand(cnx, sql, timeout, transaction))
				{
					return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
				}
			}
			catch (InvalidOperationException x)
			{
				// tente une deconnectin/reconnexion en cas de perte de connectivité avec le serveur SQL
				if (x.Message.IndexOf("The connection is dead", StringComparison.Ordinal) < 0) throw;

				Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
				cnx.Close();
				await cnx.OpenAsync(ct).ConfigureAwait(false);

				using (var cmd = CreateCommand(cnx, sql, timeout, transaction))
				{
					return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
				}
			}
			catch (DbException x)
			{
				if (SqliteUtility.IsSqliteException(x))
				{
					throw SqliteUtility.TranslateNativeException(x);
				}
				if (PgSqlUtility.IsNpgsqlException(x))
				{
					throw PgSqlUtility.TranslateNativeException(x);
				}
				if (OracleUtility.IsOracleException(x))
				{
					throw OracleUtility.TranslateNativeException(x);
				}
				throw;
			}
		}

		/// <summary>Execute a SQL query and return the value of the first cell of the first row, and ignores the rest of the returned data</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="ct">CancellationToken that can be used to signal the abort of the query, or NONE to execute without (potential) cancellation</param>
		/// <returns>Value of the first cell of the first row, or <c>null</c> if the resultset was empty</returns>
		public static Task<object> ExecuteScalarAsync(DbConnection cnx, string sql, CancellationToken ct)
		{
			return ExecuteScalarAsync(cnx, sql, DefaultCommandTimeout, null, ct);
		}

		#endregion

		#region ExecuteThen

		/// <summary>Execute a NonQuery sql command, then the Scalar argument on the same connection and the same transaction. They will both be wrapped in the same transaction</summary>
		/// <param name="cnx">DbConnection to use to execute both command. Nust be non-null and open</param>
		/// <param name="type">Type of server</param>
		/// <param name="sql1">NonQuery sql statement that must be executed BEFORE the scalar statement. May not be null or empty</param>
		/// <param name="sql2">Sclar sql statement that must be executed AFTER the NonQuery statement, and will have access to any side-efects of the first command. Must be non null or empty</param>
		/// <param name="timeout">Timeout for both commands</param>
		/// <param name="transaction">Optional transaction that will be used BY BOTH query. It is the responsibilty of the caller to dispose it afterward</param>
		/// <returns>Result of the scalar statement, or null if the NonQuery statement did not affect any row (SQLite only)</returns>
		/// <remarks>If the NonQuery statement returns 0, then the scalar query will die silently</remarks>
		public static object ExecuteNonQueryThenScalar(DbConnection cnx, SqlServerType type, string sql1, string sql2, int timeout, DbTransaction transaction)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (string.IsNullOrEmpty(sql1)) throw new ArgumentException("sql1 cannot be null or empty", nameof(sql1));
			if (string.IsNullOrEmpty(sql2)) throw new ArgumentException("sql2 cannot be null or empty", nameof(sql2));

			// verifier que la connection est bien ouverte
			DbTransaction trans = null;
			try
			{
				if (cnx.State != ConnectionState.Open) cnx.Open();

				// A transaction is created only when the caller passed none, and only that created
				// transaction is committed below. A caller's transaction is left for the caller to
				// commit.
				trans = transaction ?? CreateTransaction(cnx);

				// ensure that the two command will be executed as one in a transaction

				switch (type.Family)
				{
					case SqlServerFamily.SQLite:
						{//appantly, sqlite doesn't permit to combine SELECT and INSERT. It was working on System.Data.Sqlite v1.xx, but discriminates it since v2.xx ...

							// One command runs both statements in turn by swapping CommandText, so
							// both share the connection and the transaction.
							using (var cmd = CreateCommand(cnx, sql1, timeout, trans))
							{
								// When sql1 affects no row, sql2 never runs and null is returned
								// after the rollback.
								if (cmd.ExecuteNonQuery() == 0)
								{
									trans.Rollback();
									return null;
								}

								cmd.CommandText = sql2;
								var result = cmd.ExecuteScalar();
								if (transaction == null) trans.Commit();
								return result;
							}
						}
					case SqlServerFamily.PostgreSQL:
						{//PostgreSQL appeares to strip whitespaces when logging, so we must add a linefeed so that the log looks good
							// Both statements are sent as one batch, separated by ';' and a line
							// break.
							using (var cmd = CreateCommand(cnx, sql1 + ";" + Environment.NewLine + sql2, timeout, trans))
							{
								var result = cmd.ExecuteScalar();
								if (transaction == null) trans.Commit();
								return result;
							}
						}
					default:
						{ // We Exec It
							// Other families get only a line break between the statements, with no
							// ';', so sql1 must be terminated in a way the engine accepts.
							using (var cmd = CreateCommand(cnx, sql1 + Environment.NewLine + sql2, timeout, trans))
							{
								var result = cmd.ExecuteScalar();
								if (transaction == null) trans.Commit();
								return result;
							}
						}
				}

			}
			catch (Exception x)
			{
				// Cancel the transaction
				if (trans != null) trans.Rollback();
				// Only DbException goes through translation; every other exception is rethrown
				// unchanged after the rollback.
				if (x is DbException)
				{
					if (SqliteUtility.IsSqliteException(x))
					{
						throw SqliteUtility.TranslateNativeException(((DbException)x));
					}
					if (PgSqlUtility.IsNpgsqlException(x))
					{
						throw PgSqlUtility.TranslateNativeException(x);
					}
					if (OracleUtility.IsOracleException(x))
					{
						throw OracleUtility.TranslateNativeException(x);
					}
				}
				throw;
			}
		}

		#endregion

		#region ExecuteDataSet

		/// <summary>Execute a SQL query and returns a DataSet</summary>
		/// <param name="cnx">Opened Database connection</param>
		/// <param name="sql">SQL query to execute</param>
		/// <param name="timeout">Number of second after which the query will be cancelled (note: this does'nt works with every database!)</param>
		/// <param name="transaction">Transaction in which the query will be executed</param>
		/// <returns>DataSet containing the resultset</returns>
		public static DataSet ExecuteDataSet(DbConnection cnx, string sql, int timeout, DbTransaction transaction)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNullOrEmpty(sql, nameof(sql));

			var result = new DataSet();
			// An invariant Locale keeps sorting, filtering and case comparisons in the tables
			// independent of the machine's culture.
			result.Locale = CultureInfo.InvariantCulture;

			DbDataAdapter adapter = null;
			try
			{
				// assure that connection is open & retry in case of error

				adapter = CreateDataAdapter(cnx, sql, timeout, transaction);
				// Fill opens a closed connection itself. If the connection was closed on entry and
				// is still open afterwards, it is closed here.
				bool wasClosed = cnx.State == ConnectionState.Closed;
				adapter.Fill(result);
				if (wasClosed && cnx.State != ConnectionState.Closed)
				{
					cnx.Close();
				}
			}
			catch (InvalidOperationException x)
			{
				// tente une deconnectin/reconnexion en cas de perte de connectivité avec le serveur SQL
				if (x.Message.IndexOf("The connection is dead", StringComparison.Ordinal) < 0) throw;
				{ // OMGWTF!?!
					// One retry only, on a fresh adapter; a second failure propagates.
					Sioux.Warning("Connection with SQL database " + cnx.Database + " lost. Retrying...");
					if (adapter != null)
					{
						adapter.Dispose();
						adapter = null;
					}
					cnx.Close();
					cnx.Open();
					adapter = CreateDataAdapter(cnx, sql, timeout, transaction);
					adapter.Fill(result);
					cnx.Close();
				}
			}
			catch (DbException x)
			{
				if (SqliteUtility.IsSqliteException(x))
				{
					throw SqliteUtility.TranslateNativeException(x);
				}
				if (PgSqlUtility.IsNpgsqlException(x))
				{
					throw PgSqlUtility.TranslateNativeException(x);
				}
				if (OracleUtility.IsOracleException(x))
				{
					throw OracleUtility.TranslateNativeException(x);
				}
				throw;
			}
			finally
			{
				adapter?.Dispose();
			}
			return result;
		}

		#endregion

		#region Exception Handling

		/// <summary>Get the user friendly message of an exception thrown by very specific Sql Server</summary>
		/// <param name="e">Exception to explain</param>
		/// <param name="sqlProxy">Optional SQL Proxy</param>
		/// <returns>Returns the Intended message if the specified SQL exception is a special case, or the Exception's message otherwise</returns>
		public static string GetErrorMessage(this Exception e, SqlProxy sqlProxy)
		{
			if (sqlProxy != null)
			{
				if (sqlProxy.Type.IsMSSQL)
				{ // do some specific stuff when we know the connection string
					if (e is SqlException sql)
					{
						// The friendly message is tried only for an MSSQL proxy with a
						// SqlException; everything else gets the generic formatting.
						string msg = MsSqlUtility.GetFriendlyConnectErrorMessage(sql, sqlProxy.Database, sqlProxy.Login, sqlProxy.SecuredConnectionString);
						if (msg != null) return msg;
					}
				}
			}

			return GetErrorMessage(e);
		}

		/// <summary>Get the user friendly message of an exception thrown by very specific Sql Server</summary>
		/// <param name="e">Exception to explain</param>
		/// <param name="cnx">Optional connection</param>
		/// <returns>Returns the Intended message if the specified SQL exception is a special case, or the Exception's message otherwise</returns>
		public static string GetErrorMessage(Exception e, DbConnection cnx)
		{
			if (cnx is SqlConnection)
			{ // do some specific stuff when we know the connection string
				if (e is SqlException sql)
				{
					var cnxStr = new SqlConnectionStringBuilder(cnx.ConnectionString);
					string msg = MsSqlUtility.GetFriendlyConnectErrorMessage(sql, cnxStr.InitialCatalog, cnxStr.UserID, "mssql://" + cnxStr.UserID + "@" + sql.Server + "/" + cnxStr.InitialCatalog);
					if (msg != null) return msg;
				}
			}

			return GetErrorMessage(e);
		}

		/// <summary>Get the user friendly message of an exception thrown by very specific Sql Server</summary>
		public static string GetErrorMessage(Exception e, string database, string login, string securedConnectionString)
		{
			if (e is SqlException sql)
			{ // do some specific stuff when we know the connection string
				if (securedConnectionString == null)
				{
					securedConnectionString = "mssql://" + (login == null ? "" : login + "@") + sql.Server + "/" + database;
				}
				string msg = MsSqlUtility.GetFriendlyConnectErrorMessage(sql, database, login, securedConnectionString);
				if (msg != null) return msg;
			}

			return GetErrorMessage(e);
		}

		/// <summary>Returns the error message associated with this Exception</summary>
		/// <param name="e">Exception whose error message to resolve</param>
		/// <returns>Error message with all nested errors included, or the message of the exception if there are no nested errors</returns>
		internal static string FormatOdbcExceptionMessage(OdbcException e)
		{
			if (e.Errors == null || e.Errors.Count == 0) return e.Message;

			var sb = new StringBuilder();

			string lastError = null;
			for (int i = 0; i < e.Errors.Count; i++)
			{
				// Only a repeat of the immediately preceding message is dropped; identical
				// messages further apart are all kept.
				if (e.Errors[i].Message != lastError)
				{
					if (i != 0) sb.Append(Environment.NewLine);
					sb.Append(e.Errors[i].Message);
					// The native error is written in hex: 1045 appears as "E0x415".
					sb.Append(" (E0x").Append(e.Errors[i].NativeError.ToString("X"));
					sb.Append(" S").Append(e.Errors[i].SQLState);
					if (e.Errors[i].Source.Length > 0) sb.Append(" in ").Append(e.Errors[i].Source);
					sb.Append(")");
					lastError = e.Errors[i].Message;
				}
			}
			return sb.ToString();
		}

		/// <summary>Returns the best possible user friendly message for this exception</summary>
		public static string GetErrorMessage(Exception e)
		{
			// A null exception still yields a message instead of throwing.
			if (e == null) return "Null Exception!";

			if (e is SqlException sqle)
			{ // concatene les erreurs imbriquées en un seul message
				return MsSqlUtility.FormatExceptionMessage(sqle);
			}

			if (e is OdbcException odbce)
			{ // concatene les erreurs imbriquées en un seul message
				return FormatOdbcExceptionMessage(odbce);
			}

			// The provider checks run before the generic DbException branch, so their formatters
			// take precedence.
			if (SqliteUtility.IsSqliteException(e))
			{
				return SqliteUtility.FormatExceptionMessage(e);
			}

			if (PgSqlUtility.IsNpgsqlException(e))
			{
				return PgSqlUtility.FormatExceptionMessage(e);
			}
			if (OracleUtility.IsOracleException(e))
			{
				return OracleUtility.FormatExceptionMessage(e);
			}

			// afficher les autres exceptions plus bieng
			if (e is System.Data.DataException || e is DbException)
			{ // Exception "standards"
				// Exceptions not matched so far get their full type name as a prefix, e.g.
				// "[System.TimeoutException] message".
				return e.Message;
			}
			// default
			return "[" + e.GetType().FullName + "] " + e.Message;
		}

		/// <summary>Attempts to specialize an error (most notably on opening connections)</summary>
		/// <param name="e">Exception that occured</param>
		/// <param name="database">Database name</param>
		/// <param name="login">Login name</param>
		/// <param name="securedConnectionString">Secured connection string</param>
		/// <returns><code>null</code> if the error is not recognized, or an enhanced error message</returns>
		public static string GetFriendlyConnectErrorMessage(Exception e, string database, string login, string securedConnectionString)
		{
			// null means the error is not recognized, and callers fall back to their own message.
			if (e == null) return null;
			if (e is SqlException sql)
			{
				return MsSqlUtility.GetFriendlyConnectErrorMessage(sql, database, login, securedConnectionString);
			}
			// The file name is matched by ordinal comparison and must appear after the first
			// character of the message.
			if (e is System.IO.FileNotFoundException && e.Message.IndexOf("System.EnterpriseServices.dll", StringComparison.Ordinal) > 0)
				return "The System.EnterpriseServices.dll v2.0.0.0 is missing from the GAC, and must be added manually. If the problem persits, please repair or reinstall the .NET Framework 2.0. Internal error: " + e.Message;
			return null;
		}

		/// <summary>Returns true if the exception is related to an SQL execution exception</summary>
		/// <param name="e">Exception to check</param>
		/// <returns>true if the error is an error that comes from a sql server, else false</returns>
		public static bool IsSqlError(Exception e)
		{
			// DbException subclasses from other providers return false.
			if (e is SqlException) return true;
			if (e is OdbcException) return true;
			if (SqliteUtility.IsSqliteException(e)) return true;
			if (PgSqlUtility.IsNpgsqlException(e)) return true;
			if (OracleUtility.IsOracleException(e)) return true;
			return false;
		}

		/// <summary>Dieces if the exception is a deadlock error that we should automatically retry</summary>
		/// <param name="e">Exception to check</param>
		/// <returns>true if the error is a deadlock, else false</returns>
		public static bool IsSafelyRetryableSqlError(Exception e)
		{
			// 1205 is SQL Server's deadlock-victim error. Errors from other engines are never
			// reported as retryable.
			if (e is SqlException sql && sql.Number == 1205)
			{ // deadlock
				return true;
			}
			return false;
		}

		/// <summary>Dieces if the exception is a server timeout error</summary>
		/// <param name="e">Exception to check</param>
		/// <returns>true if the error is a timeout, else false</returns>
		public static bool IsLocalTimeout(Exception e)
		{
			// Number -2 with class 11 and state 0 is the client-side error SqlClient raises when
			// the command timeout expires.
			if (e is SqlException sql && sql.Number == -2 && sql.State == 0 && sql.Class == 11)
			{ // timeout
				return true;
			}
			return false;
		}

		/// <summary>Dieces if the exception is a primary key constraint violatio</summary>
		/// <param name="e">Exception to check</param>
		/// <returns>true if the error is a primary key conflict</returns>
		public static bool IsPrimaryKeyConstraintViolation(Exception e)
		{
			if (e is SqlException sql)
			{
				// 2627 is SQL Server's PRIMARY KEY or UNIQUE constraint violation. Duplicates in a
				// unique index (2601) and errors from other engines return false.
				if (sql.Number == 2627) return true;
				return false;
			}
			return false;
		}

		#endregion

		/// <summary>Converts a Guid into a string that can be used directly in an SQL string</summary>
		/// <param name="guid">Guid to encode</param>
		/// <param name="serverType">Type of SQL server</param>
		public static unsafe string EncodeGuid(Guid guid, SqlServerType serverType)
		{
			// Reads the Guid's bytes straight from memory, so on little-endian hardware the order
			// matches Guid.ToByteArray. Example: 00112233-4455-6677-8899-AABBCCDDEEFF is written
			// as 0x33221100554477668899AABBCCDDEEFF for MSSQL and
			// x'33221100554477668899AABBCCDDEEFF' for SQLite.
			var pGuid = (byte*)(&guid);
			byte b;
			bool sqlite = serverType.IsSQLite;
			// MSSQL and SQLite get a binary literal of the raw 16 bytes in memory order, with no
			// byte swapping. Every other family gets the quoted textual form built below.
			if (sqlite || serverType.IsMSSQL)
			{
				//x'7F141E482987F54F8D99BDFB7BA23384'
				//0x7F141E482987F54F8D99BDFB7BA23384
				int len = sqlite ? 2 + 16 * 2 + 1 : 2 + 16 * 2;
				char* b2 = stackalloc char[len];
				char* p = b2;

				if (sqlite)
				{
					*(p++) = 'x'; *(p++) = '\'';
				}
				else
				{ // mssql
					*(p++) = '0'; *(p++) = 'x';
				}

				b = *pGuid;
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[1];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[2];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[3];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[4];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[5];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[6];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[7];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[8];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[9];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[10];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[11];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[12];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[13];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[14];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[15];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				if (sqlite) *p = '\'';
				return new string(b2, 0, len);
			}
			else
			{ // oracle, pgsql, others?
			  //'7F141E48-2987-F54F-8D99-BDFB7BA23384'
				int len = 38;
				// 38 characters: the 36 of the hyphenated form plus two quotes.
				char* b2 = stackalloc char[len], p = b2;
				*(p++) = '\'';
				// Bytes 3,2,1,0, then 5,4, then 7,6 undo the little-endian storage of the first
				// three fields, while bytes 8 to 15 keep their order. The output is therefore
				// guid.ToString("D") in upper case and quoted:
				// '00112233-4455-6677-8899-AABBCCDDEEFF' for the example above.
				b = pGuid[3];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[2];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[1];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = *pGuid;
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				*p++ = '-';
				b = pGuid[5];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[4];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				*p++ = '-';
				b = pGuid[7];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[6];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				*p++ = '-';
				b = pGuid[8];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[9];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				*p++ = '-';
				b = pGuid[10];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[11];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[12];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[13];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[14];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				b = pGuid[15];
				*(p++) = "0123456789ABCDEF"[(b >> 4) & 0xF];
				*(p++) = "0123456789ABCDEF"[b & 0xF];
				*p = '\'';
				return new string(b2, 0, len);
			}
		}

		/// <summary>Return a new sequential Guid, that is well suited for use as a clustered primary key</summary>
		public static Guid NewSequentialGuid()
		{
			return KTL.NewSequentialGuid();
		}

		#region Discovery

		/// <summary>Detect the running SQL Servers (MS-SQL only)</summary>
		/// <param name="type">Type of SQL Server to look for. Currently, only MS-SQL will return anything useful</param>
		/// <returns>List of the SQL Servers that are responsing to a discovery request (can be empty), or null if discovery is not supported</returns>
		public static List<SqlServerInfo> DiscoverSqlServers(SqlServerType type)
		{
			// null means discovery is unsupported or the scan failed; an empty list means no
			// server answered.
			List<SqlServerInfo> res;
			if (type.Family == SqlServerFamily.MSSQL)
			{
				if (MsSqlUtility.CanDetectedNetworkServers)
				{
					try
					{
						res = MsSqlUtility.ListDetectedServers();
					}
					catch (Exception x)
					{
						Sioux.Error("Failed to scan for MS SQL servers in the network!", x);
						res = null;
					}
				}
				else
				{
					Sioux.Warning("Discovery of networked MS SQL servers is not available on .NET 1.1 builds! Please upgrade to the .NET 3.5 builds of Watchdoc");
					return null;
				}
			}
			else
			{
				Sioux.Warning($"Discovery of network SQL servers of type {type} is not supported");
				return null;
			}
			return res;
		}

		#endregion

		#region Databases

		/// <summary>List all databases on the target SQL Server</summary>
		/// <param name="proxy">SQL proxy</param>
		/// <param name="showSystemDatabases">If false (default) only list user databases, and ignores system databases. If true, list all databases on the server</param>
		/// <returns>List of all databases, or null if the type of database is not supported.</returns>
		public static List<SqlDatabaseInfo> ListDatabasesOnServer(SqlProxy proxy, bool showSystemDatabases)
		{
			Contract.NotNull(proxy, nameof(proxy));

			switch (proxy.Type.Family)
			{
				case SqlServerFamily.MSSQL:
				{
					// All three branches connect with pooling enabled and dispose the connection
					// before returning.
					using (var cnx = proxy.Connect(true))
					{
						var lst = MsSqlUtility.ListDatabases(cnx);
						if (lst == null) return null;
						var result = new List<SqlDatabaseInfo>(lst.Count);
						foreach (var info in lst)
						{
							if (!showSystemDatabases && info.IsSystem) continue;
							result.Add(info.ToSqlDatabaseInfo());
						}
						return result;
					}
				}
				case SqlServerFamily.SQLite:
				{
					//SQLite can only use a single database per connections =(

					using (var cnx = proxy.Connect(true))
					{
						// SQLite always gets a single entry named after the connection's
						// DataSource; showSystemDatabases has no effect.
						var results = new List<SqlDatabaseInfo>(1);
						results.Add(new SqlDatabaseInfo()
						{
							Type = SqlServerSubType.SQLite,
							Name = cnx.DataSource,
							Version = GetServerVersion(cnx),
							IsSystem = false,
							IsValid = true,
						});
						return results;
					}
				}
				case SqlServerFamily.PostgreSQL:
				{
					using (var cnx = proxy.Connect(true))
					{
						var lst = PgSqlUtility.ListDatabases(cnx);
						if (lst == null) return null;
						var result = new List<SqlDatabaseInfo>(lst.Count);
						foreach (var info in lst)
						{
							if (!showSystemDatabases && info.IsSystem) continue;
							result.Add(info.ToSqlDatabaseInfo());
						}
						return result;
					}
				}
				default:
				{
					// Oracle and any other family get null.
					Sioux.Warning($"Listing databases for SQL servers of type {proxy.Type} is not supported");
					return null;
				}
			}
		}

		#endregion

	}

}
