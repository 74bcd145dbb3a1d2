namespace Renvolia.Data.Sqlite
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using System;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Text;

	public static class SqliteUtility
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SQL", "SqliteUtility");

		/// <summary>Returns the path of the database provided the folder path and database name.</summary>
		/// <remarks>This method also appends .db to the database name if needed.</remarks>
		public static string GetDatabasePath(string path, string dbName)
		{
			Contract.NotNull(dbName, nameof(dbName));

			// ":memory:" is kept only when no folder is given. With a folder it becomes a file
			// named ":memory:.db" inside it.
			if (String.IsNullOrEmpty(path) && String.Equals(dbName, ":memory:", StringComparison.OrdinalIgnoreCase))
				return ":memory:";

			// Worked example: path "data" and dbName "main" give Path.Combine("data", "main.db"),
			// then MapPath.
			if (!dbName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
			{ // on force l'extension ".db" si elle manque
				dbName += ".db";
			}

			// ".", an empty path and loopback host names all mean the bare file name, which is
			// resolved by PathEnv.MapPath.
			if (String.IsNullOrEmpty(path) || path == "." || path == "127.0.0.1" || path == "::1" || String.Equals(path, "localhost", StringComparison.OrdinalIgnoreCase))
			{ // chemin local
				path = null; // => juste le nom de la DB
			}

			path = path != null ? Path.Combine(path, dbName) : dbName;

			return PathEnv.MapPath(path);
		}

		/// <summary>Returns the Sqlite connection string provided the database full path, and different options.</summary>
		public static string GetConnectionString(string fullPath, string password, int cnxTimeout, SqliteProvider.JournalMode journalMode, SqliteProvider.SynchronousMode synchronousMode, bool failIfMissing, string options)
		{
			// fullPath and password go through EncodeConnectionStringValue. options is appended
			// last and raw, so it must already be ';'-separated key=value pairs.
			var sb = new StringBuilder("Data Source=").Append(SqlHelper.EncodeConnectionStringValue(fullPath));
			if (!String.IsNullOrEmpty(password))
				sb.Append(";Password=").Append(SqlHelper.EncodeConnectionStringValue(password));
			// Zero or a negative value omits the key and leaves the driver default.
			if (cnxTimeout > 0)
				sb.Append(";Default Timeout=").Append(cnxTimeout.ToString(CultureInfo.InvariantCulture));
			// The enum name is written as is, e.g. WAL gives "Journal Mode=WAL".
			if (journalMode != SqliteProvider.JournalMode.Default)
				sb.Append(";Journal Mode=").Append(journalMode.ToString());
			if (synchronousMode != SqliteProvider.SynchronousMode.Default)
				sb.Append(";Synchronous=").Append(synchronousMode.ToString());
			if (failIfMissing)
				sb.Append(";FailIfMissing=true");
			if (!String.IsNullOrEmpty(options))
				sb.Append(";").Append(options);
			return sb.ToString();
		}

		/// <summary>Returns the Sqlite connection string provided the folder path and database name.</summary>
		public static string GetConnectionString(string path, string dbName, string password, int cnxTimeout, SqliteProvider.JournalMode journalMode, SqliteProvider.SynchronousMode synchronousMode, bool failIfMissing, string options)
		{
			return GetConnectionString(GetDatabasePath(path, dbName), password, cnxTimeout, journalMode, synchronousMode, failIfMissing, options);
		}

		/// <summary>Returns the Sqlite connection string provided the folder path and database name.</summary>
		public static string GetConnectionString(string path, string dbName, bool failIfMissing, string options)
		{
			return GetConnectionString(path, dbName, null, 0, SqliteProvider.JournalMode.Default, SqliteProvider.SynchronousMode.Default, failIfMissing, options);
		}

		/// <summary>Indicates whether this library is supported.</summary>
		public static bool IsSupported
		{
			get
			{
				return true;
			}
		}

		/// <summary>Execute a Transact-SQL script.</summary>
		public static void ExecuteScript(DbConnection cnx, string scriptPath)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNullOrEmpty(scriptPath, nameof(scriptPath));

			string script = File.ReadAllText(scriptPath);
			try
			{
				// The whole file is sent as one command, with a 60 s timeout and no transaction.
				SqlHelper.ExecuteNonQuery(cnx, script, commandTimeout: 60, transaction: null);
			}
			catch (Exception e)
			{
				var ee = new DataException("Failed to execute script '" + scriptPath + "' : " + SqlHelper.GetErrorMessage(e, cnx) + Environment.NewLine, e);
				Sioux.Error(ee.Message);
				throw ee;
			}
			if (Sioux.IsVerbose) Sioux.Verbose("Script '" + scriptPath + "' executed successfully.");
		}

		#region Tests

		/// <summary>Test if DbConnection is a SQLite connection.</summary>
		public static bool IsSqliteConnection(DbConnection cnx)
		{
			// Matches on the type name only, ignoring case and namespace.
			return cnx != null && string.Equals(cnx.GetType().Name, "sqliteconnection", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Test if Exception is specific to SQLite.</summary>
		public static bool IsSqliteException(Exception e)
		{
			if (e == null) return false;
			string name = e.GetType().Name;
			// E.g. SQLiteException matches.
			return name.StartsWith("sqlite", StringComparison.OrdinalIgnoreCase) &&
					name.EndsWith("exception", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Test if DbDataReader is specific to SQlite.</summary>
		public static bool IsSqliteDataReader(DbDataReader reader)
		{
			return reader != null && string.Equals(reader.GetType().Name, "sqlitedatareader", StringComparison.OrdinalIgnoreCase);
		}

		#endregion

		/// <summary>Enable command life time to match reader life time.</summary>
		/// <remarks>When data reader is closed, the command is disposed.</remarks>
		public static void LinkCommandLifeTimeToReaderClose(DbDataReader reader)
		{
			SqliteProvider.LinkCommandLifeTimeToReaderClose(reader);
		}


		/// <summary>Create a new SQL connection from a valid connection string.</summary>
		public static DbConnection CreateConnection(string connectionString)
		{
			return SqliteProvider.CreateConnection(connectionString);
		}

		/// <summary>Create a new SQL command from a valid connection and true detailed explaination about the database reference used in sql.</summary>
		public static DbCommand CreateCommand(DbConnection cnx, string sql, int timeout)
		{
			return SqliteProvider.CreateCommand(cnx, sql, timeout, null);
		}

		/// <summary>Create a new SQL adapter from a valid connection and true detailed explaination about the database reference used in sql.</summary>
		public static DbDataAdapter CreateDataAdapter(DbConnection cnx, string sql, int timeout, DbTransaction transaction)
		{
			return SqliteProvider.CreateDataAdapter(cnx, sql, timeout, transaction);
		}

		/// <summary>Returns the server version.</summary>
		public static System.Version GetServerVersion(DbConnection cnx)
		{
			return SqliteProvider.GetServerVersion(cnx);
		}

		/// <summary>Returns the driver that is used by the given connection.</summary>
		/// <param name="cnx">A valid connection.</param>
		/// <returns>The driver used to connect (for instance ODP, FX for OracleConnection or SQLOLEDB, MSOLEDB, SOLOEDB for OleDbConnection)</returns>
		public static string GetDriver(DbConnection cnx)
		{
			return SqliteProvider.GetDriver(cnx);
		}

		/// <summary>Returns the current active database name.</summary>
		public static string GetDatabase(DbConnection cnx)
		{
			return SqliteProvider.GetDatabase(cnx);
		}

		/// <summary>Format a DbException message as much as possible.</summary>
		public static string FormatExceptionMessage(Exception e)
		{
			return SqliteProvider.FormatExceptionMessage(e);
		}

		/// <summary>Translate some native exception (typically from Oracle) into managed exception (DataException...)</summary>
		public static Exception TranslateNativeException(DbException e)
		{
			if (e == null) return null;
			if (IsSqliteException(e))
				return new DataException(e.GetType().Name + ": " + FormatExceptionMessage(e));
			return e;
		}

		/// <summary>Determines whether the specified exception is a related to data integrity (such as a duplicate key during insert)</summary>
		public static bool IsPrimaryKeyViolation(Exception e)
		{
			return e is DbException ex && SqliteProvider.IsPrimaryKeyViolation(ex);
		}

		/// <summary>Crée une base de données via un script SQLite a partir du type de database.</summary>
		public static void CreateDatabaseFromScripts(string path, string database, string password, string[] scripts, bool overwrite, int cnxTimeout)
		{
			// Every script path is expanded and checked before the database file is touched, so a
			// missing script leaves an existing file in place.
			var fullPath = new string[scripts.Length];
			for (int i = 0; i < scripts.Length; i++)
			{
				fullPath[i] = PathEnv.ExpandPath(scripts[i]);
				if (!File.Exists(fullPath[i]))
				{
					throw new InvalidOperationException("The data base creation script '" + fullPath[i] + "' was not found!");
				}
			}

			// check if database already exists
			string databasePath = GetDatabasePath(path, database);
			FileInfo f = new FileInfo(databasePath);
			if (f.Exists)
			{
				Sioux.Verbose("The SQLite database '" + database + "' already exists on this server in '" + databasePath + "'");

				// A zero-length file is reused even when overwrite is false. A non-empty file is
				// kept when overwrite is false, and the scripts then run against it.
				if (f.Length == 0)
				{
					if (Sioux.IsVerbose) Sioux.Verbose("Reusing empty SQLite database '" + databasePath + "' ...");
				}
				else if (overwrite)
				{
					if (Sioux.IsVerbose) Sioux.Verbose("Dropping old SQLite database '" + databasePath + "' ...");
					File.Delete(databasePath);
					if (Sioux.IsInfo) Sioux.Info("Previous SQLite database '" + databasePath + "' has been deleted");
				}
			}

			// création de la base de données
			string options = null;
			// New databases open in WAL journal mode with Normal synchronous. failIfMissing is
			// false, so opening creates the file.
			var journalMode = SqliteProvider.JournalMode.WAL;
			var synchronousMode = SqliteProvider.SynchronousMode.Normal;

			var cnx = default(DbConnection);
			string cnxString = GetConnectionString(databasePath, password, cnxTimeout, journalMode, synchronousMode, false, options);
			try
			{
				cnx = SqlHelper.OpenConnection(SqlServerType.SQLite, cnxString);
			}
			catch (Exception e1)
			{
				if (cnx != null) cnx.Close();
				// Fatal errors are rethrown without wrapping. The others get a friendlier message.
				if (ExceptionExtensions.IsFatalError(e1)) throw;

				string cnxstr = "sqlite://" + databasePath;
				string msg = SqlHelper.GetFriendlyConnectErrorMessage(e1, database, null, cnxstr);
				if (String.IsNullOrEmpty(msg)) msg = "Failed to connect to the database '" + database + "' and CREATE TABLE right: " + SqlHelper.GetErrorMessage(e1);

				throw new Exception(msg, e1);
			}

			if (Sioux.IsDebug) Sioux.Debug("Connected to the SQLite database " + database);

			// création des tables
			try
			{
				// Scripts run in array order on one connection. The first failure stops the rest,
				// and objects created by earlier scripts remain.
				for (int i = 0; i < fullPath.Length; i++)
				{
					ExecuteScript(cnx, fullPath[i]);
				}
			}
			finally
			{
				if (cnx != null) cnx.Dispose();
			}
		}

		/// <summary>Crée une database a partir d'un type de database.</summary>
		public static void CreateDatabaseFromScript(string path, string database, string password, string script, bool overwrite, int cnxTimeout)
		{
			CreateDatabaseFromScripts(path, database, password, new string[] { script }, overwrite, cnxTimeout);
		}

		public static SqlDatabaseStorageInfo GetDatabaseStorageInfo(SqlProxy sqlProxy)
		{
			Contract.NotNull(sqlProxy, nameof(sqlProxy));
			var info = default(SqlDatabaseStorageInfo);

			// compute from file size on disk

			var path = GetDatabasePath(sqlProxy.Path, sqlProxy.Database);
			// A missing file returns the default info with IsValid false. Otherwise all three
			// sizes equal the file length.
			var db = new FileInfo(path);
			if (db.Exists)
			{
				info.IsValid = true;
				info.TotalSize = info.UsedSize = info.DataSize = db.Length;
			}

			return info;
		}
	}

	#region -- SqliteProvider --

	/// <summary>Utilitaire de connexion SQLite standard.</summary>
	[DebuggerDisplay("State={State.ToString()}, CnxString={m_cnxString}")]
	public sealed class SqliteProvider : IDisposable
	{
		public enum JournalMode { Default = 0, Delete = 1, Truncate = 2, Persist = 3, Memory = 4, WAL = 5, Off = 6 }

		public enum SynchronousMode { Default = 0, Off = 1, Normal = 2, Full = 3 }

		#region Private Data Members

		private DbConnection m_cnx = null;
		private readonly string m_cnxString = null;

		#endregion

		public static string GetDriver(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));
			var ass = cnx.GetType();
			// When ver is null the result ends with a trailing space.
			var ver = Renvolia.Tools.KTL.GetAssemblyVersion(ass);
			return "System.Data.SQLite " + ver?.ToString();
		}

		public static string GetDatabase(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));
			var db = ((System.Data.SQLite.SQLiteConnection) cnx).Database;
			// A name without '.' or '/' is returned as is. Otherwise the file name is returned
			// without its extension, e.g. "C:\data\main.db" gives "main".
			if (db.IndexOf('.') < 0 && db.IndexOf('/') < 0) return db;
			return Path.GetFileNameWithoutExtension(db);
		}

		public static System.Version GetServerVersion(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));
			string v = ((System.Data.SQLite.SQLiteConnection) cnx).ServerVersion;
			if (v != null)
			{
				return new System.Version(v);
			}
			return null;
		}

		public static DbConnection CreateConnection(string cnxString)
		{
			return new System.Data.SQLite.SQLiteConnection(cnxString);
		}

		public static DbCommand CreateCommand(DbConnection cnx, string sql, int timeout, DbTransaction transaction)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNull(sql, nameof(sql));

			var cmd = new System.Data.SQLite.SQLiteCommand(sql, (System.Data.SQLite.SQLiteConnection) cnx, (System.Data.SQLite.SQLiteTransaction) transaction);
			// Zero or a negative timeout keeps the driver default.
			if (timeout > 0) cmd.CommandTimeout = timeout;
			return cmd;
		}

		public static DbDataAdapter CreateDataAdapter(DbConnection cnx, string sql, int timeout, DbTransaction transaction)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNull(sql, nameof(sql));
			var adapter = new System.Data.SQLite.SQLiteDataAdapter();
			var cmd = (System.Data.SQLite.SQLiteCommand)CreateCommand(cnx, sql, timeout, transaction);
			adapter.SelectCommand = cmd;
			return adapter;
		}

		public static string FormatExceptionMessage(Exception e)
		{
			if (e == null) return "null exception";
			if (e is System.Data.SQLite.SQLiteException x)
			{
				return x.Message;
			}
			return e.Message;
		}

		public static bool IsPrimaryKeyViolation(Exception e)
		{
			// 19 is SQLite's SQLITE_CONSTRAINT result code. It is shared by unique, not-null,
			// check and foreign-key failures.
			if (e is System.Data.SQLite.SQLiteException x && x.ErrorCode == 19)
			{
				return true;
			}
			return false;
		}

		public static void LinkCommandLifeTimeToReaderClose(DbDataReader reader)
		{
			if (reader is System.Data.SQLite.SQLiteDataReader x)
			{
				// Closing the reader then disposes its command.
				x.DisposeCommandOnClose = true;
			}
		}

		/// <summary>
		/// Runs once, before any member of this class is used. System.Data.SQLite reads this
		/// variable to find the folder of its native interop library.
		/// </summary>
		static SqliteProvider()
		{
			// Il est parfois nécessaire de reindiquer ce chemin explicitement.
			Environment.SetEnvironmentVariable("PreLoadSQLite_BaseDirectory", PathEnv.MapPath("%lib%"));
		}

		/// <summary>Crée un utilitaire de connexion à partir du nom d'une base de données SQLite.</summary>
		public SqliteProvider(string path)
			: this(path, null, JournalMode.Default, SynchronousMode.Default, 0, null)
		{
		}

		/// <summary>Crée un utilitaire de connexion à partir du nom d'une base de données SQLite.</summary>
		public SqliteProvider(string path, string password, JournalMode journalMode, SynchronousMode synchronousMode, int cnxTimeoutMs, string options)
		{
			// The path goes to the full-path overload, so no ".db" is appended and no MapPath is
			// applied. FailIfMissing is false, so Open creates a missing file.
			m_cnxString = SqliteUtility.GetConnectionString(path, password, cnxTimeoutMs, journalMode, synchronousMode, false, options);
			m_cnx = CreateConnection(m_cnxString);
		}

		/// <summary>Open the connection to the database.</summary>
		public void Open()
		{
			if (m_cnx == null) throw new ObjectDisposedException(GetType().Name);
			m_cnx.Open();
		}

		/// <summary>Close the connection to the database.</summary>
		public void Close()
		{
			// After Close, Open, ExecuteScalar and ExecuteNonQuery throw ObjectDisposedException.
			Dispose();
		}

		/// <summary>Retourne la version du moteur SQL.</summary>
		public System.Version ServerVersion
		{
			// Returns null once disposed.
			get { return m_cnx != null ? GetServerVersion(m_cnx) : null; }
		}

		/// <summary>Execute une requête en lecture seule.</summary>
		/// <returns>Retourne le premier objet du premier résultat de la requête.</returns>
		public object ExecuteScalar(string sql)
		{
			if (m_cnx == null) throw new ObjectDisposedException(GetType().FullName);

			// The connection is opened if closed and always closed in finally. Even a connection
			// that was already open is closed when the call returns.
			if (m_cnx.State == ConnectionState.Closed) m_cnx.Open();
			try
			{
				using (var cmd = CreateCommand(m_cnx, sql, 0, null))
				{
					return cmd.ExecuteScalar();
				}
			}
			finally
			{
				if (m_cnx != null) m_cnx.Close();
			}
		}

		/// <summary>Execute une requête (sans resultats).</summary>
		/// <returns>Retourne le nombre de lignes affectées.</returns>
		public int ExecuteNonQuery(string sql)
		{
			if (m_cnx == null) throw new ObjectDisposedException(GetType().FullName);

			if (m_cnx.State == ConnectionState.Closed) m_cnx.Open();
			try
			{
				using (var cmd = CreateCommand(m_cnx, sql, 0, null))
				{
					return cmd.ExecuteNonQuery();
				}
			}
			finally
			{
				if (m_cnx != null) m_cnx.Close();
			}
		}

		/// <summary>Execute une requête en lecture.</summary>
		/// <remarks>Utilisez un using pour assurer la libération de l'objet.</remarks>
		public DbDataReader ExecuteReader(string sql)
		{
			// Unlike the other Execute methods, this one does not close the connection, because
			// the returned reader still needs it. It stays open until Close or Dispose.
			if (m_cnx.State == ConnectionState.Closed) m_cnx.Open();
			DbCommand cmd = null;
			try
			{
				cmd = CreateCommand(m_cnx, sql, 0, null);
				var cur = cmd.ExecuteReader();
				// SQLite compte les connexions au nombre de readers
				// donc le ExecuteReader de la commande fait +1 sur le nombre de connexions à la base sqlite.
				// on libere à la fermeture du DataReader.
				LinkCommandLifeTimeToReaderClose(cur);
				return cur;
			}
			catch (Exception)
			{
				// On failure only the command is released. The connection stays open.
				if (cmd != null) cmd.Dispose();
				throw;
			}
		}

		/// <summary>Connection string utilisée.</summary>
		public string ConnectionString
		{
			get { return m_cnxString; }
		}

		/// <summary>Etat de la connexion.</summary>
		public ConnectionState State
		{
			// Reports Closed once disposed.
			get { return m_cnx != null ? m_cnx.State : ConnectionState.Closed; }
		}

		/// <summary>Libère les ressources.</summary>
		public void Dispose()
		{
			// The connection is closed, not disposed. Setting it to null makes repeated calls
			// harmless.
			if (m_cnx != null) m_cnx.Close();
			m_cnx = null;
		}
	}

	#endregion

}
