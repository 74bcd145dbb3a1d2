namespace Renvolia.Data.MsSql
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.Odbc;
	using System.Data.Sql;
	using System.Data.SqlClient;
	using System.IO;
	using System.Text;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Serialization;

	/// <summary>Contains methods to manipulate SQL Server instances</summary>
	public static class MsSqlUtility
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SQL", "MsSqlUtility");

		#region MsSql version detection

		internal class Versions
		{
			//README: Based on http://support.microsoft.com/kb/946291/en-us

			public const string MsSql7Rtm = "7.00.623";
			public const string MsSql7Sp1 = "7.00.699";
			public const string MsSql7Sp2 = "7.00.842";
			public const string MsSql7Sp3 = "7.00.961";
			public const string MsSql7Sp4 = "7.00.1063";

			public const string MsSql2000Rtm = "8.00.194";
			public const string MsSql2000Sp1 = "8.00.384";
			public const string MsSql2000Sp2 = "8.00.534";
			public const string MsSql2000Sp3 = "8.00.760";
			public const string MsSql2000Sp4 = "8.00.2039";
			public const string MsSql2000Sp4Upd = "8.00.2187";

			public const string MsSql2005Rtm = "09.00.1399";
			public const string MsSql2005Sp1 = "09.00.2047";
			public const string MsSql2005Sp2 = "09.00.3042";
			public const string MsSql2005Sp2Gdr1 = "09.00.3050";
			public const string MsSql2005Sp2Gdr2 = "09.00.3054";
			public const string MsSql2005Sp2Gdr2HotFix = "09.00.3159";
			public const string MsSql2005Sp2Gdr3 = "09.00.3068";
			public const string MsSql2005Sp2Upd1 = "09.00.3161";
			public const string MsSql2005Sp2Upd2 = "09.00.3175";
			public const string MsSql2005Sp2Upd3 = "09.00.3186";
			public const string MsSql2005Sp2Upd4 = "09.00.3200";
			public const string MsSql2005Sp2Upd5 = "09.00.3215";
			public const string MsSql2005Sp2Upd6 = "09.00.3228";
			public const string MsSql2005Sp2Upd7 = "09.00.3239";
			public const string MsSql2005Sp2Upd8 = "09.00.3257";
			public const string MsSql2005Sp3 = "09.00.4035";
			public const string MsSql2005Sp4 = "09.00.5000";

			public const string MsSql2008Ctp = "10.00.1300";
			public const string MsSql2008Rc0 = "10.00.1442";
			public const string MsSql2008Rtm = "10.00.1600";
			public const string MsSql2008Sp1 = "10.01.2531";
			public const string MsSql2008Sp2 = "10.00.4000";
			public const string MsSql2008Sp3 = "10.00.5500";
			public const string MsSql2008Sp4 = "10.00.6000";

			public const string MsSql2008R2Rtm = "10.50.1600";
			public const string MsSql2008R2Upd5 = "10.50.1753";
			public const string MsSql2008R2Sp1 = "10.50.2500";
			public const string MsSql2008R2Sp2 = "10.50.4000";
			public const string MsSql2008R2Sp3 = "10.50.6000";

			public const string MsSql2012Ctp1 = "11.00.1103";
			public const string MsSql2012Ctp3 = "11.00.1440";
			public const string MsSql2012Rtm = "11.00.2100";
			public const string MsSql2012Sp1 = "11.00.3000";
			public const string MsSql2012Sp2 = "11.00.5058";
			public const string MsSql2012Sp3 = "11.00.6020";
			public const string MsSql2012Sp4 = "11.00.7001";

			public const string MsSql2014Rtm = "12.00.2000";
			public const string MsSql2014Sp1 = "12.00.4100";
			public const string MsSql2014Sp2 = "12.00.5000";
			public const string MsSql2014Sp3 = "12.00.6024";

			public const string MsSql2016Rtm = "13.00.1601";
			public const string MsSql2016Sp1 = "13.00.4001";
			public const string MsSql2016Sp2 = "13.00.5026";
			public const string MsSql2016Sp3 = "13.00.6300";

			public const string MsSql2017 = "14.00.1000";
			public const string MsSql2019 = "15.00.2000";
		}

		public enum MsSqlProductFamily
		{
			Unknown = 0,				// 0.0.0

			MsSql7OrOlder,				// 7.0 (*)
			MsSql2000,					// 8.0
			MsSql2005,					// 9.0
			MsSql2008,					// 10.0
			MsSql2012,					// 11.0
			MsSql2014,					// 12.0
			MsSql2016,					// 13.0
			MsSql2017,					// 14.0
			MsSql2019,					// 15.0
			MsSql2022,                  // 16.0
			MsSqlNextGen,				// 17.x+
		}

		public static bool IsVulnerableVersion(Version version)
		{
			//REF: http://www.fortiguard.com/advisory/FGA-2012-33: "Microsoft SQL Server 2000 lower than SP3" are affected

			//note: on 2000, refering to "Version" returns "8.00.760" but "ProductVersion" returns "8.00.0760", which we parse as "8.0.760"

			if (version == null) return false;
			if (version.Major == 8 && version < new Version(Versions.MsSql2000Sp3)) return true;
			return false;
		}

		public static MsSqlProductFamily GetProductFamily(Version version)
		{
			if (version == null) return MsSqlProductFamily.Unknown;
			switch (version.Major)
			{
				// Version rejects negative components, so 0 is the only value below 1 that can
				// reach this switch.
				case 0: return MsSqlProductFamily.Unknown;
				case 1:
				case 2:
				case 3:
				case 4:
				case 5:
				case 6:
				case 7: return MsSqlProductFamily.MsSql7OrOlder;
				case 8: return MsSqlProductFamily.MsSql2000;
				case 9: return MsSqlProductFamily.MsSql2005;
				case 10: return MsSqlProductFamily.MsSql2008;
				case 11: return MsSqlProductFamily.MsSql2012;
				case 12: return MsSqlProductFamily.MsSql2014;
				case 13: return MsSqlProductFamily.MsSql2016;
				case 14: return MsSqlProductFamily.MsSql2017;
				case 15: return MsSqlProductFamily.MsSql2019;
				case 16: return MsSqlProductFamily.MsSql2022;
			}
			// Any major above 16 maps here, so a new release still gets a family without a code
			// change.
			return MsSqlProductFamily.MsSqlNextGen;
		}

		public static bool IsDeprecatedVersion(Version version)
		{
			if (version == null) return false;
			// Every release up to 7.x is flagged, whatever its build.
			if (version.Major <= 7) return true;
			if (version.Major == 8) return version < new Version(Versions.MsSql2000Sp4);
			if (version.Major == 9) return version < new Version(Versions.MsSql2005Sp4);
			// Minor tells 2008 R2 (10.50) apart from 2008 (10.0). Any other minor under 10 to 13
			// falls through and is not flagged. Majors 14 and up are never flagged.
			if (version.Major == 10 && version.Minor == 50) return version < new Version(Versions.MsSql2008R2Sp3);
			if (version.Major == 10 && version.Minor == 0) return version < new Version(Versions.MsSql2008Sp4);
			if (version.Major == 11 && version.Minor == 0) return version < new Version(Versions.MsSql2012Sp4);
			if (version.Major == 12 && version.Minor == 0) return version < new Version(Versions.MsSql2014Sp3);
			if (version.Major == 13 && version.Minor == 0) return version < new Version(Versions.MsSql2016Sp3);
			return false;
		}

#endregion

		#region Remote Server detection

		/// <summary>Checks if it is possible to search for MsSql servers using SqlDataSourceEnumerator.Instance</summary>
		public static bool CanDetectedNetworkServers { get { return true; } }

		/// <summary>Enumerate tous les serveurs MsSql sur le réseau en utilisant SqlDataSourceEnumerator</summary>
		/// <returns>Liste des serveurs MsSql trouvés (locaux, et/ou distants)</returns>
		public static List<SqlServerInfo> ListDetectedServers()
		{
			var res = new List<SqlServerInfo>();

			if (Sioux.IsInfo) Sioux.Info("Starting enumeration of all MS SQL servers on the network...");
			using (var dt = SqlDataSourceEnumerator.Instance.GetDataSources())
			{
				if (Sioux.IsInfo) Sioux.Info($"Found {dt.Rows.Count:N0} server(s) on the network");

				foreach (DataRow row in dt.Rows)
				{
					string server = row["ServerName"] as string;
					var versionString = row["Version"] as string;
					// new Version() throws on a malformed string, which aborts the whole
					// enumeration. A missing or empty version leaves Version null and marks the
					// entry incomplete.
					var version = string.IsNullOrEmpty(versionString) ? null : new Version(versionString);
					var sqlInfo = new SqlServerInfo
					{
						Type = SqlServerType.MSSQL,
						Server = server,
						Instance = row["InstanceName"] as string,
						IsRemote = (!String.IsNullOrEmpty(server) && server != "127.0.0.1" && server != "::1" && !String.Equals(server, HardwareInfo.MachineName, StringComparison.OrdinalIgnoreCase)),
						Version = version,
						IsIncomplete = string.IsNullOrEmpty(versionString),
						ProductFamily = (string.IsNullOrEmpty(versionString) ? MsSqlProductFamily.Unknown : GetProductFamily(version)).ToString()
					};
					res.Add(sqlInfo);
				}
			}
			return res;
		}

		#endregion

		#region DataBase Manipulation...

		/// <summary>Describes an existing SQL database</summary>
		public struct DatabaseInfo
		{

			public int DatabaseId;

			/// <summary>Name of the database</summary>
			public string Name;

			/// <summary>Compatibility level of the database</summary>
			public int CompatibilityLevel;

			/// <summary>Default collation to use for data</summary>
			public string Collation;

			/// <summary>Status of the database (Online, Detached, Restoring, ...)</summary>
			public string State;

			/// <summary>Recovery model used for the database</summary>
			public MsSqlRecoveryModel RecoveryModel;

			/// <summary>True if this is a system database (eg: master, model, msdb, tempdb)</summary>
			public bool IsSystem;

			public static DatabaseInfo FromReader(DbDataReader reader)
			{
				var info = new DatabaseInfo();
				// Columns are read by position. Both SELECTs in GetDatabaseInfo and ListDatabases
				// must keep this order: id, name, level, collation, state, recovery model.
				info.DatabaseId = SqlHelper.ObjectToInt(reader[0], -1);
				info.Name = SqlHelper.ObjectToString(reader[1]);
				info.CompatibilityLevel = SqlHelper.ObjectToInt(reader[2], -1);
				info.Collation = SqlHelper.ObjectToString(reader[3]);
				info.State = SqlHelper.ObjectToString(reader[4]);
				try
				{
					// Parsing ignores case but needs a text equal to a member name. Any other
					// text, including an empty one, throws ArgumentException and falls back to
					// None.
					info.RecoveryModel = (MsSqlRecoveryModel)Enum.Parse(typeof(MsSqlRecoveryModel), SqlHelper.ObjectToString(reader[5], "None"), true);
				}
				catch (ArgumentException)
				{ //sql2000
					info.RecoveryModel = MsSqlRecoveryModel.None;
				}
				// Names are compared with exact case, so only these four spellings count as system
				// databases.
				info.IsSystem = (info.Name == "master" || info.Name == "model" || info.Name == "msdb" || info.Name == "tempdb");
				return info;
			}

			public SqlDatabaseInfo ToSqlDatabaseInfo()
			{
				return new SqlDatabaseInfo
				{
					Type = SqlServerSubType.MSSQL,
					Name = this.Name,
					IsSystem = this.IsSystem,
					MsSql = this,
					IsValid = true
				};
			}
		}

		public enum MsSqlRecoveryModel
		{
			/// <summary>Not existing</summary>
			None,
			/// <summary>Checkpoint trunc, minimal logging, no log restore, tresim only</summary>
			Simple,
			/// <summary>Backup log, log restore, no logging for bulk !</summary>
			Full,
			/// <summary>Backup log, log restore, minimal logging for bulk</summary>
			Bulk,
		}

		/// <summary>Returns information about a MSSQL database</summary>
		/// <param name="cnx">Opened connection to a MSSQL database</param>
		/// <param name="database">Name of the database to return info about</param>
		public static DatabaseInfo GetDatabaseInfo(DbConnection cnx, string database)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNull(database, nameof(database));

			var previous = cnx.Database;
			try
			{
				// The queries name sysdatabases and sys.databases without a database prefix, so
				// they run from master. The caller's database is restored in finally.
				if (previous != "master") cnx.ChangeDatabase("master");

				var version = SqlHelper.GetServerVersion(cnx);
				DbCommand cmd;
				// A null version is treated like SQL 2000, which has no sys.databases. The NULL
				// columns keep the positions FromReader expects.
				if (version == null || version.Major <= 8)
				{ // SQL 2000
					cmd = SqlHelper.CreateCommand(
						cnx,
						"SELECT dbid, name, cmptlevel, NULL, NULL, NULL" +
						"  FROM sysdatabases" +
						" WHERE name=" + SqlHelper.SQLEncode(database, SqlServerType.MSSQL, false),
						60
					);
				}
				else
				{ // SQL 2005+
					cmd = SqlHelper.CreateCommand(
						cnx,
						"SELECT database_id, name, compatibility_level, collation_name, state_desc, recovery_model_desc" +
						" FROM sys.databases" +
						" WHERE name=" + SqlHelper.SQLEncode(database, SqlServerType.MSSQL, false),
						60
					);
				}
				using (cmd)
				using (var reader = cmd.ExecuteReader())
				{
					// A missing database throws rather than returning a default DatabaseInfo.
					if (!reader.Read()) throw new ArgumentException("The database '" + database + "' was not found on this server", nameof(database));
					return DatabaseInfo.FromReader(reader);
				}
			}
			finally
			{
				// A failure to switch back is swallowed, so it cannot hide the exception or result
				// from the try block.
				if (previous != "master") try { cnx.ChangeDatabase(previous); }
					catch { /*LOL*/ }
			}
		}

		/// <summary>Returns a list of all the databases on a server</summary>
		/// <param name="cnx">Live connection to the master database of a MsSQL server</param>
		/// <returns>List of existing databases, sorted by name</returns>
		/// <remarks>YOU MUST HAVE THE SO-CALLED RIGHTS ON THE SERVER TO VIEW ALL DATABASES</remarks>
		public static IList<DatabaseInfo> ListDatabases(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));

			var previous = cnx.Database;
			try
			{
				if (previous != "master") cnx.ChangeDatabase("master");

				var version = SqlHelper.GetServerVersion(cnx);
				DbCommand cmd;
				if (version == null || version.Major <= 8)
				{ // SQL 2000
					cmd = SqlHelper.CreateCommand(
						cnx,
						"SELECT dbid, name, cmptlevel, NULL, NULL, NULL" +
						"  FROM sysdatabases",
						60
					);
				}
				else
				{ // SQL 2005+
					cmd = SqlHelper.CreateCommand(
						cnx,
						"SELECT database_id, name, compatibility_level, collation_name, state_desc, recovery_model_desc" +
						" FROM sys.databases",
						60
					);
				}
				var list = new List<DatabaseInfo>();
				using (cmd)
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						list.Add(DatabaseInfo.FromReader(reader));
					}
				}

				// sort by name
				var sorted = new SortedList<string, DatabaseInfo>(list.Count);
				foreach (var db in list)
				{
					// Keys are upper-cased, so the order ignores case. SortedList.Add throws on a
					// duplicate key, so two names equal once upper-cased make the whole call
					// throw.
					sorted.Add(db.Name.ToUpperInvariant(), db);
				}

				// The result is the sorted list's value view, not a copy of the list read above.
				return sorted.Values;
			}
			finally
			{
				if (previous != "master") try { cnx.ChangeDatabase(previous); }
					catch { /*LOL*/ }
			}
		}

		public static string GetServerEdition(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));

			using (var cmd = SqlHelper.CreateCommand(cnx, "SELECT SERVERPROPERTY('edition')"))
			{
				return SqlHelper.ObjectToString(cmd.ExecuteScalar());
			}
		}

		/// <summary>Returns the path where the 'master.mdf' file is located</summary>
		public static string GetMasterDataPath(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));
			// CHARINDEX is 1-based, so taking position minus one keeps the directory with its
			// trailing separator. For example, "C:\Data\master.mdf" gives position 9 and returns
			// "C:\Data\". LOWER makes the match ignore case.
			using (var cmd = SqlHelper.CreateCommand(cnx, "SELECT SUBSTRING(filename, 1, CHARINDEX(N'master.mdf', LOWER(filename)) - 1) FROM master.dbo.sysaltfiles WHERE name='master'"))
			{
				return SqlHelper.ObjectToString(cmd.ExecuteScalar());
			}
		}

		public static void ExecuteScript(DbConnection cnx, string script)
		{
			ExecuteScript(cnx, script, 60);
		}

		public static void ExecuteScript(DbConnection cnx, string scriptPath, int timeout)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNullOrEmpty(scriptPath, nameof(scriptPath));

			var script = File.ReadAllText(scriptPath);
			if (String.IsNullOrEmpty(script))
			{
				throw new InvalidOperationException("Could not read anything from file '" + scriptPath + "' !");
			}

			// ensure that it ends with a newline
			if (!script.EndsWith(Environment.NewLine, StringComparison.Ordinal)) script += Environment.NewLine;

			// we have to execute the script line by line
			string eor = Environment.NewLine + "GO" + Environment.NewLine;
			while (script.Length > 0)
			{
				string command;
				// The separator is matched only as GO alone on its own line, between two newlines
				// and with no other spaces; case is ignored, so "go" also splits. GO is a
				// client-side batch separator that the server itself does not accept, so each
				// batch is sent on its own. A GO on the very first line has no newline before it
				// and is not matched.
				int p = script.IndexOf(eor, StringComparison.OrdinalIgnoreCase);
				if (p >= 0)
				{
					command = script.Substring(0, p).Trim();
					script = script.Substring(p + eor.Length);
				}
				else
				{ // last command
					command = script.Trim();
					script = String.Empty;
				}
				// Empty batches, such as two GO lines in a row, are skipped rather than sent.
				if (command.Length > 0)
				{
					try
					{
						SqlHelper.ExecuteNonQuery(cnx, command, timeout);
					}
					catch (Exception e)
					{
						// The whole script stops at the first failing batch. Batches that already
						// ran are not rolled back.
						var ex = new DataException("Failed to execute script '" + scriptPath + "' on database '" + cnx.Database + "'. The provided account may need 'dbowner' rights on this database! Original error: " + SqlHelper.GetErrorMessage(e, cnx) + Environment.NewLine + "Failing command: " + command, e);
						Sioux.Error(ex.Message);
						throw ex;
					}
				}
			}

			if (Sioux.IsVerbose) Sioux.Verbose("Script '" + scriptPath + "' executed successfully.");
		}

		/// <summary>Check if a database exist on the SQL server</summary>
		/// <param name="cnx">Opened connection to a MSSQL database</param>
		/// <param name="name">Name of the database to test (case insensitive)</param>
		/// <returns>True if the database exists</returns>
		public static bool DatabaseExists(DbConnection cnx, string name)
		{
			Contract.NotNull(cnx, nameof(cnx));

			if (String.IsNullOrEmpty(name)) throw new ArgumentException("name cannot be null or empty", nameof(name));

			var query = new SqlSelectQuery(SqlServerType.MSSQL, "name", "sysdatabases");
			query.AddWhereEQ("name", name);

			try
			{
				object res = SqlHelper.ExecuteScalar(cnx, query.ToString());
				if (res == null) return false;
				if ((string)res != String.Empty) return true;
			}
			catch (OdbcException e)
			{
				throw new DataException("Failed to check database " + name + ": " + SqlHelper.GetErrorMessage(e, cnx), e);
			}

			return false;
		}

		public static bool TableExists(DbConnection cnx, string database, string tableName, bool throws)
		{
			try
			{
				// The database name is bracket-quoted with ']' doubled, so it cannot end the
				// identifier early. With no database given, the connection's current database is
				// searched.
				string tableOrView = string.IsNullOrEmpty(database) ? "INFORMATION_SCHEMA.COLUMNS" : ("[" + database.Replace("]", "]]") + "].INFORMATION_SCHEMA.COLUMNS");
				SqlSelectQuery query = new SqlSelectQuery(SqlServerType.MSSQL, "count(*)", tableOrView);
				query.Count = 1;
				// The COLUMNS view has one row per column, so any count above zero means a table
				// or view with that name exists.
				query.AddWhereEQ("TABLE_NAME", tableName, true);
				int count = SqlHelper.ObjectToInt(SqlHelper.ExecuteScalar(cnx, query.ToString()), 0);
				return count > 0;
			}
			catch (Exception x)
			{
				// Unless throws is set, every non-fatal error, such as a missing database or a
				// lack of rights, reads as "not found".
				if (throws || x.IsFatalError()) throw;
				if (Sioux.IsVerbose) Sioux.Verbose("MsSqlUtility.TableExists(" + database + ", " + tableName + ") failed: [" + x.GetType().Name + "] " + x.Message);
				return false;
			}
		}

		/// <summary>Quotes a database name so that it can be safely used as an identifier</summary>
		private static string QuoteDatabaseName(string name)
		{
			// Doubling ']' keeps the whole name inside the brackets. For example, "a]b" becomes
			// "[a]]b]".
			return "[" + name.Replace("]", "]]") + "]";
		}

		/// <summary>Permanently deletes a database, along with all its data and files</summary>
		/// <param name="cnx">Opened connection to a MSSQL database</param>
		/// <param name="name">Name of the database to drop</param>
		/// <remarks>The account used must have owner rights on the database</remarks>
		public static void DropDatabase(DbConnection cnx, string name)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (String.IsNullOrEmpty(name)) throw new ArgumentException("name cannot be null or empty", nameof(name));

			string cmd = "DROP DATABASE " + QuoteDatabaseName(name) + ";";

			try
			{
				SqlHelper.ExecuteNonQuery(cnx, cmd);
			}
			catch (OdbcException e)
			{
				throw new DataException("Failed to delete database '" + name + "' : " + SqlHelper.GetErrorMessage(e, cnx), e);
			}

			if (Sioux.IsInfo) Sioux.Info("Deletion of database '" + name + "' successfull");
		}

		/// <summary>Creates a new MsSql database</summary>
		/// <param name="cnx">Open connection to a MSSQL database</param>
		/// <param name="name">Name of the new database to create</param>
		/// <param name="path">Path (on the local disk) of the directory that will contain the files of the new database (or NULL/empty to use the default path)</param>
		/// <param name="recoveryModel">Recovery model that will be used for the database</param>
		public static void CreateDatabase(DbConnection cnx, string name, string path, MsSqlRecoveryModel recoveryModel)
		{
			Contract.NotNull(cnx, nameof(cnx));
			if (String.IsNullOrEmpty(name)) throw new ArgumentException("name cannot be null or empty", nameof(name));

			// Logical file names are derived from the database name, such as "Sales_dat" and
			// "Sales_log".
			string fileDat = name + "_dat";
			string fileLog = name + "_log";

			if (String.IsNullOrEmpty(path))
			{ // look for the default location
				try
				{
					path = GetMasterDataPath(cnx);
					if (String.IsNullOrEmpty(path))
						path = "%data%/";
				}
				catch (Exception e)
				{
					throw new DataException("Failed to get the default Database Path from master database (try specifying a folder manually) : " + SqlHelper.GetErrorMessage(e, cnx), e);
				}
			}

			// normalize path
			path = path.Replace('\\', '/');
			if (!path.EndsWith("/", StringComparison.Ordinal)) path += "/";
			string pathDat = PathEnv.ExpandPath(path + fileDat + ".mdf").Replace("/", "\\");
			string pathLog = PathEnv.ExpandPath(path + fileLog + ".ldf").Replace("/", "\\");

			// Note: all Sizes are expressed in MB
			const long SIZE_DAT = 64;
			const long SIZE_DAT_DELTA = 64;
			const long SIZE_LOG = 10;
			const long SIZE_LOG_DELTA = 10;

			var sql = new StringBuilder();
			sql.Append("CREATE DATABASE ").Append(QuoteDatabaseName(name));
			sql.Append(" ON ( ");
			sql.Append("NAME=").Append(SqlHelper.SQLEncode(fileDat, SqlServerType.MSSQL, true));
			sql.Append(", FILENAME=").Append(SqlHelper.SQLEncode(pathDat, SqlServerType.MSSQL));
			sql.Append(", SIZE=").Append(SIZE_DAT).Append("MB");
			sql.Append(", MAXSIZE=").Append("UNLIMITED");
			sql.Append(", FILEGROWTH=").Append(SIZE_DAT_DELTA).Append("MB");
			sql.Append(") LOG ON ( ");
			sql.Append("NAME=").Append(SqlHelper.SQLEncode(fileLog, SqlServerType.MSSQL, true));
			sql.Append(", FILENAME=").Append(SqlHelper.SQLEncode(pathLog, SqlServerType.MSSQL));
			sql.Append(", SIZE=").Append(SIZE_LOG).Append("MB");
			sql.Append(", MAXSIZE=").Append("UNLIMITED");
			sql.Append(", FILEGROWTH=").Append(SIZE_LOG_DELTA).Append("%");
			sql.Append(")");

			try
			{
				SqlHelper.ExecuteNonQuery(cnx, sql.ToString());
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				throw new DataException("Failed to create database " + name + " in " + PathEnv.ExpandPath(path) + ". The provided account needs to be have at least 'dbcreator' access in order to create databases! Use the 'sa'/'root' account, or ask a DBA to create an empty database. Original error: " + SqlHelper.GetErrorMessage(e, cnx), e);
			}

			// Change ModeleRécupération pour basculer en mode minimaliste
			// Simple : checkpoint trunc => journal +max24h
			// Bulk   : backup trunc => journal +minimaliste pour bulk (archive tr les +3j)
			// Full   : backup trunc => journal +complet
			//
			// Par défaut, en mode bulk et full, le journal peux grossir à l'infini, et il ne se recycle que lors du prochain back up de journal (TRUNCATE_ONLY ou suffisant...)

			string cmdModele;
			// The recovery model is set in a second statement after CREATE. If this ALTER fails,
			// its exception is not wrapped, and the new database stays in place.
			switch (recoveryModel)
			{
				case MsSqlRecoveryModel.Simple:
					cmdModele = "ALTER DATABASE " + QuoteDatabaseName(name) + " SET RECOVERY SIMPLE";
					break;
				case MsSqlRecoveryModel.Full:
					cmdModele = "ALTER DATABASE " + QuoteDatabaseName(name) + " SET RECOVERY FULL";
					break;
				case MsSqlRecoveryModel.Bulk:
					cmdModele = "ALTER DATABASE " + QuoteDatabaseName(name) + " SET RECOVERY BULK_LOGGED";
					break;
				// None leaves the recovery model the database received at creation.
				case MsSqlRecoveryModel.None:
					//do nothing
					cmdModele = null;
					break;
				default:
					Sioux.Warning(String.Format("Unknown MSSQL recovery model '{0}'! Command will be ignored", recoveryModel));
					cmdModele = null;
					break;
			}

			if (cmdModele != null)
			{
				if (Sioux.IsInfo) Sioux.Info(String.Format("Changing recovery model for database '{0}' to {1}", name, recoveryModel));
				SqlHelper.ExecuteNonQuery(cnx, cmdModele);
			}

			if (Sioux.IsInfo) Sioux.Info("Creation of database " + name + " in " + path + " suceeded.");
		}

		public static void CreateDatabaseFromScript(string server, int port, string login, string password, string options, bool useSspi, string database, string dataPath, string scriptPath, bool reuseExisingDatabase, int cnxTimeout, string primaryTableName, string applicationName)
		{
			var type = SqlServerType.MSSQL;

			string path = PathEnv.ExpandPath(scriptPath);
			if (!File.Exists(path))
				throw new FileNotFoundException("The database creation script '" + scriptPath + "' was not found on the server", path);

			// The url is used only for log and error text. It holds the login but never the
			// password.
			string url = String.Format("mssql://{0}{1}:{2}/", (useSspi ? "" : login + "@"), server, port);
			// The first connection names no database, because the target may not exist yet.
			string cs = SqlHelper.GetConnectionString(type, server, port, null, login, password, options, useSspi, cnxTimeout, applicationName);
			DbConnection cnx;

			try
			{
				if (Sioux.IsInfo) Sioux.Info("Initial connection to server " + url + " ...");
				cnx = SqlHelper.OpenConnection(type, cs);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				throw new DataException("Failed initial connection to the MSSQL server " + url + " with admin login '" + login + "'. Either the server is not running, is rejecting connections, or the connection string is not valid. Original error: " + SqlHelper.GetErrorMessage(e, "(master)", login, url), e);
			}

			// pour l'instant, on considère qu'on va créér la base (sera trivialement faux si la base existe déjà)
			if (Sioux.IsInfo) Sioux.Info("Connected to server " + url);

			bool mustCreate = true;

			if (DatabaseExists(cnx, database))
			{ // On se connecte à la base de donnée demandée
				if (reuseExisingDatabase)
				{ // la base existe déjà, mais on ne la créée pas (mais il faut quand même verifier que le script n'a pas encore été execute !)
					// A reused database must not contain the primary table yet, so the script is
					// not run twice. With a null primaryTableName this check is skipped.
					if (primaryTableName != null && TableExists(cnx, database, primaryTableName, false))
					{
						cnx.Close();
						if (Sioux.IsWarning) Sioux.Warning("The database " + database + " on server " + url + " already exists and has a '" + primaryTableName + "' table!");
						throw new InvalidOperationException("The database " + database + " already exists on server " + url + ", and it already contains a table named '" + primaryTableName + "'. IF YOU ARE REUSING AN EXISTING DATABASE, YOU DO NOT NEED TO CREATE IT!");
					}

					if (Sioux.IsInfo) Sioux.Info("Reusing existing database " + database + " on server " + url + " ...");
					mustCreate = false;
				}
				else
				{ // la base existe déjà, mais en refuse d'en créer une nouvelle => erreur de configuration
					Sioux.Warning("The database '" + database + "' already exists on this server! Either create a new database, or allow reusing this one.");
					cnx.Close();
					throw new InvalidOperationException("Cannot create database '" + database + "' because it already exists on server " + url + ". IF YOU ARE REUSING AN EXISTING DATABASE, YOU DO NOT NEED TO CREATE IT!");
				}
			}

			// Databases created here always use the Simple model, whatever the server default.
			const MsSqlRecoveryModel recoveryModel = MsSqlRecoveryModel.Simple;
			try
			{
				if (mustCreate)
				{ // la base n'existe pas encore : on la créée
					if (Sioux.IsInfo) Sioux.Info("Creating a new database '" + database + "' on server " + url + (string.IsNullOrEmpty(dataPath) ? " in default path" : " in path " + dataPath) + " using recovery model " + recoveryModel.ToString() + "...");
					CreateDatabase(cnx, database, dataPath, recoveryModel);
					if (Sioux.IsInfo) Sioux.Info("New database '" + database + "' created successfully on server " + url);
				}
			}
			finally
			{
				// The admin connection is closed in both paths, because the script has to run on a
				// new connection bound to the target database.
				cnx.Close();
			}

			// On se connecte à la base de donnée demandée
			url = String.Format("mssql://{0}{1}:{2}/{3}", (useSspi ? "" : login + "@"), server, port, database);
			cs = SqlHelper.GetConnectionString(type, server, port, database, login, password, options, useSspi, cnxTimeout, applicationName);
			try
			{
				if (Sioux.IsInfo) Sioux.Info("Reconnecting to " + (mustCreate ? "newly created database at " : "already existing database at ") + url);
				cnx = SqlHelper.OpenConnection(type, cs);
				if (Sioux.IsInfo) Sioux.Info("Reconnected to " + url);
			}
			catch (Exception e)
			{
				cnx.Close();
				if (e.IsFatalError()) throw;
				throw new Exception("Failed to reconnect to the MSSQL server " + url + " with admin login '" + login + "' and CREATE TABLE right: " + SqlHelper.GetErrorMessage(e, database, login, url), e);
			}

			try
			{
				// Executer le Script
				if (Sioux.IsInfo) Sioux.Info("Running script " + scriptPath + " on database " + url + " ...");
				// ExecuteScript splits the file on GO lines. Each batch runs with the default
				// 60-second timeout.
				ExecuteScript(cnx, path);
				if (Sioux.IsInfo) Sioux.Info("Successful execution of script " + scriptPath + " on " + url);
			}
			finally
			{
				cnx.Close();
			}
		}

		#endregion

		#region Exceptions handling...

		/// <summary>Format the message of a SqlException exception</summary>
		/// <param name="x">SqlException to format</param>
		/// <returns>Multi-line string describing the errros found in the exception</returns>
		/// <remarks>If the exception contains more than one error, each new line will be prefixed with '> '</remarks>
		public static string FormatExceptionMessage(SqlException x)
		{
			if (x.Errors.Count == 0) return x.Message; // fallback

			var tmp = new StringBuilder();
			string lastMessage = null;
			int uniqueErrors = 0;
			for (int i = 0; i < x.Errors.Count; i++)
			{
				// Only consecutive duplicate messages are collapsed. The same text repeated after
				// a different error is listed again.
				if (x.Errors[i].Message != lastMessage)
				{
					if (i > 0) tmp.Append(Environment.NewLine);
					tmp.Append(x.Errors[i].Message);
					// The error number is printed in hex. For example, 18456 is shown as "Code
					// 0x4818".
					tmp.Append(" (Code 0x").Append(x.Errors[i].Number.ToString("X"));
					if (x.Errors[i].State > 0) tmp.Append(" State ").Append(x.Errors[i].State);
					if (x.Errors[i].Class > 0) tmp.Append(" Class ").Append(x.Errors[i].Class);
					if (x.Errors[i].Source.Length > 0) tmp.Append(" in ").Append(x.Errors[i].Source);
					tmp.Append(")");
					lastMessage = x.Errors[i].Message;
					++uniqueErrors;
				}
			}
			// With more than one distinct error, every line is prefixed with "> " so the list
			// reads as a block. A single error is left bare.
			if (uniqueErrors > 1)
			{
				tmp.Insert(0, "> ");
				tmp.Replace(Environment.NewLine, Environment.NewLine + "> ");
			}
			return tmp.ToString();
		}

		/// <summary>Return a friendly error message to a MSSQL connection</summary>
		/// <param name="e">Exception</param>
		/// <param name="database">Name of the database that was used in the connection string</param>
		/// <param name="login">Name of the account that was provided</param>
		/// <param name="securedConnectionString">Secured connection string (without password)</param>
		/// <returns>Friendly message in English</returns>
		public static string GetFriendlyConnectErrorMessage(SqlException e, string database, string login, string securedConnectionString)
		{
			// A null result means there is no friendly text. For any number not listed below,
			// callers keep their own message.
			if (e == null) return null;

			switch (e.Number)
			{
				// ODBC (https://msdn.microsoft.com/en-us/library/aa937730(v=sql.90).aspx)
				case 2: return "The server " + securedConnectionString + " is not started or is not responding to external connections. Original error: " + SqlHelper.GetErrorMessage(e);
				case 17: return "Could not connect to the remote SQL server. Check that the TCP/IP protocol is enabled, that the Dynamic TCP ports are not enabled, that the SQL Browser service is running, and that no firewall is blocking port 1433. If the remote is a SQL Server Express with a named instance ('SQLExpress', 'Watchdoc', ..) please try specifying the server name as 'SERVERNAME\\INSTANCE'. Please consult http://support.microsoft.com/kb/328306/en-us for more details. Original error: " + SqlHelper.GetErrorMessage(e);
				case 53: return "The server " + securedConnectionString + " could not be reached. Check that the name is correct, that the DNS name is resolving, that the server is responding to ping, that no firewall is blocking the connections, and that the SQL service is not stopped or currently rebooting. Original error: " + SqlHelper.GetErrorMessage(e);

				// Custom message are usually already specified, and are friendly enough
				case 916:
					// Here the server's own message is returned without the "Original error"
					// suffix.
					return e.Message;

				case 10060: // OS level (et pas provider)
				case 10061: return "The server " + securedConnectionString + " is not responding. This error usually means that the SQL Browser service could be reached, but the SQL server instance could not. Either the SQL Server service is not running, does not allow remote connections, or the server port is blocked by a firewall. Original error: " + SqlHelper.GetErrorMessage(e);
				case 4060: return "The database '" + database + "' was not found on the server " + securedConnectionString + ". Either the database name is incorrect, has not been created yet, or the account does not have access to it. Original error: " + SqlHelper.GetErrorMessage(e);
				case 18452: return "This server seems to only allow Windows NT authentification! Please enable the SQL Server authentification for " + securedConnectionString + ". Original error: " + SqlHelper.GetErrorMessage(e);
				case 18456: return "The account '" + login + "' or password has been rejected by the server " + securedConnectionString + ". Type again the password, or try with another account. THE ACCOUNT MUST BE ENABLED, AND MUST BE GRANTED ACCESS TO THE DATABASE! Original error: " + SqlHelper.GetErrorMessage(e);
				case 18470: return "The account '" + login + "' seems to be disabled on the server " + securedConnectionString + ". Please re-enable this account, or choose another one. Original error: " + SqlHelper.GetErrorMessage(e);
				case 6001:
				case 6002:
				case 6005:
				case 18451: return "The server " + securedConnectionString + " is restarting and cannot accept connections! This should fix itself when the server has restarted. Original error: " + SqlHelper.GetErrorMessage(e);

			}

			return null;
		}

		public static bool IsAccessDeniedLike(SqlException e)
		{
			// These are the numbers treated as account or access problems by
			// GetFriendlyConnectErrorMessage: no access, Windows-only authentication, rejected
			// login, and disabled account.
			switch (e.Number)
			{
				case 916:
				case 18452:
				case 18456:
				case 18470:
					return true;
			}
			return false;
		}

		#endregion

		#region Size estimation

		/// <summary>Retourne les informations de taille et d'utilisation d'une base de donnée SQL Server</summary>
		/// <param name="sqlProxy">Proxy SQL doit être valide, et avoir selectioné une database valide (USE)</param>
		/// <returns>Structure</returns>
		public static SqlDatabaseStorageInfo GetDatabaseStorageInfo(SqlProxy sqlProxy)
		{
			var res = new SqlDatabaseStorageInfo();

			// With no argument, sp_spaceused returns two result sets: database size and
			// unallocated space, then reserved, data, index and unused sizes.
			var query = sqlProxy.CreateRawQuery("exec sp_spaceused");
			// CloseConnection closes the proxy's connection when the reader is disposed, so the
			// proxy cannot reuse it after this call.
			using (var reader = sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				if (reader.Read())
				{
					//  DatabaseSize UnallocatedSpace
					// "      32,768 KB  "     "       9,768 KB  "
					res.TotalSize		= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 1), -1L);
					res.UnallocatedSpace= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 2), -1L);
				}
				else
				{
					throw new InvalidOperationException("Could not seek to first resultset of 'exec sp_spaceused'");
				}

				if (reader.NextResult() && reader.Read())
				{
					//  reserved data   index_size  unused
					// " 39544 KB    1672 KB    5088 KB   2784 KB"
					res.UsedSize		= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 0), -1L);
					res.DataSize		= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 1), -1L);
					res.IndexSize		= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 2), -1L);
				}
				else
				{
					throw new InvalidOperationException("Could not seek to second resultset of 'exec sp_spaceused'");
				}

			}

			// IsValid is set only after both result sets were read. Each size field holds -1 where
			// its text could not be parsed.
			res.IsValid = true;
			return res;
		}

		/// <summary>Retourne les informations de taille et d'utilisation d'une table SQL Server</summary>
		/// <param name="sqlProxy">Proxy SQL doit être valide, et avoir selectioné une database valide (USE)</param>
		/// <param name="tableName">Nom de la table à tester</param>
		/// <returns>Structure</returns>
		public static SqlTableStorageInfo GetTableStorageInfo(SqlProxy sqlProxy, string tableName)
		{
			var res = new SqlTableStorageInfo
			{
				Name = tableName
			};
			var query = sqlProxy.CreateRawQuery("exec sp_spaceused " + SqlHelper.SQLEncode(tableName, sqlProxy.Type));
			using (var reader = sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				if (reader.Read())
				{
					// table rows reserved data_size index_size unused
					// "DOC 44626    " "44760 KB" "39528 KB"  "1672 KB""   "5160 KB"   "2776 KB"
					res.RowCount	= SqlHelper.GetFieldString(reader, 1, String.Empty).Trim().ToInt64(-1);
					res.UsedSize	= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 2), -1L);
					res.DataSize	= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 3), -1L);
					res.IndexSize	= SqlConvertDataSize(SqlHelper.GetFieldString(reader, 4), -1L);
				}
				else
				{
					throw new InvalidOperationException("Could not seek to third resultset of 'exec sp_spacedused " + tableName + "'");
				}
			}
			return res;
		}

		/// <summary>Convertir une chaine de format '1234 KB' ou '12 456 GB' en nombre d'octets</summary>
		/// <param name="value">Chaine à convertir en nombre</param>
		/// <param name="defaultValue">Valeur par défaut</param>
		/// <returns>Nombre d'octets (1 KB = 1024 octets)</returns>
		private static long SqlConvertDataSize(string value, long defaultValue)
		{
			if (String.IsNullOrEmpty(value)) return defaultValue;

			if (value.EndsWith(" KB", StringComparison.Ordinal))
			{
				double kb = value.Substring(0, value.Length - 3).ToDouble(defaultValue);
				// A parsed value equal to defaultValue is treated as a parse failure. For example,
				// "1672 KB" gives 1672 × 1024 = 1,712,128 bytes.
				if (kb != defaultValue)
					return (long)(1024.0 * kb);
				return defaultValue;
			}
			else if (value.EndsWith(" MB", StringComparison.Ordinal))
			{
				double mb = value.Substring(0, value.Length - 3).ToDouble(defaultValue);
				// For example, "2 MB" gives 2 × 1024 × 1024 = 2,097,152 bytes.
				if (mb != defaultValue)
					return (long)(1024.0 * 1024.0 * mb);
				return defaultValue;
			}
			// read as simple number
			return value.ToInt64(defaultValue);
		}

		#endregion

	}

}
