/*
 * Brings the statistics collector up against its SQL database and works out which schema version
 * that database holds. Init reads the "stats" configuration and rewrites a few legacy settings. It
 * then builds the SqlProxy, connects, and calls CheckDB. Only after that does it set
 * DatabaseVersion, DBStatus and IsReady, in that order. CheckDB runs CheckTable once per table,
 * collects one exception per failing table, and matches the resulting pattern of statuses, first
 * missing columns and error counts against known older layouts. A match yields a version;
 * otherwise it throws. CheckIsReady and CheckIfDatabaseNeedsReboot depend on a completed Init, and
 * TestInit skips the connection entirely by injecting a proxy and a version.
 */
#nullable disable

namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using Renvolia.Charting;
	using Renvolia.Collections.Caching;
	using Renvolia.Configuration;
	using Renvolia.Data;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Logging;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Statistics.Replication;
	using JetBrains.Annotations;

	public partial class StatCollector
	{
		/// <summary>
		/// Stays Invalid until CheckDB succeeds inside Init, and CheckIfDatabaseNeedsReboot
		/// compares a fresh check against it.
		/// </summary>
		public StatDbVersion DatabaseVersion = StatDbVersion.Invalid;

		/// <summary>
		/// Each Known flag guards its value: the public accessors below return a default struct, an
		/// empty dictionary or MinValue while the flag is false, and Init resets both flags to
		/// false.
		/// </summary>
		private bool s_dbStorageKnown;
		private SqlDatabaseStorageInfo s_dbStorageInfo;
		private DateTime s_dbStorageLastUpdate;
		private bool s_dbMetadataKnown;
		private Dictionary<string, string> s_dbMetadata;
		private DateTime s_dbMetadataLastUpdate;

		/// <summary>
		/// Captured from the CheckDB status in Init; ServerEdition falls back to DBStatus when this
		/// is null.
		/// </summary>
		[CanBeNull]
		private string s_serverEdition;

		/// <summary>
		/// Loaded by Init and TestInit; the SQL connection settings are read from the "statssql"
		/// child of ConfigStatsConfig.
		/// </summary>
		internal ConfigNode ConfigStats;
		internal ConfigNode ConfigStatsConfig;

		/// <summary>Log file for SQL queries</summary>
		private LogWriter Log;

		// Table names

		private const string TABLE_METADATA = "metadata";
		private const string TABLE_DOCUMENTS = "documents";
		private const string TABLE_ROLES = "roles";
		private const string TABLE_MEMBERS = "members";
		private const string TABLE_TRANSACTIONS = "transactions";
		private const string TABLE_INCIDENTS = "incidents";
		private const string TABLE_SERVERCOUNTERS = "servercounters";
		private const string TABLE_QUEUESCOUNTERS = "queuescounters";
		private const string TABLE_FILTERS = "filters";
		private const string TABLE_SERVERS = "servers";
		private const string TABLE_QUEUES = "queues";
		private const string TABLE_CARDS = "cards";
		private const string TABLE_FORMATBREAKDOWN = "formatbreakdown";
		private const string TABLE_BILLINGCODES = "billingcodes";
		private const string TABLE_BILLINGCODESEXCEPTIONS = "billingcodesexceptions";
		private const string TABLE_DOCUMENTSEVENTS = "documents_events";
		private const string TABLE_USERJOBS = "userjobs";
		private const string TABLE_DEVICESETTINGS = "device_settings";
		private const string TABLE_LOCATIONS = "locations";

		// maximum field size
		public const int FIELD_docQUEUE_MAX = 64;
		public const int FIELD_docQGROUP_MAX = 64;
		public const int FIELD_docQSITE_MAX = 64;
		public const int FIELD_docKEY_MAX = 50;
		public const int FIELD_docDOMAIN_MAX = 64;
		public const int FIELD_docUSER_MAX = 128;
		public const int FIELD_docFULLNAME_MAX = 128;
		public const int FIELD_docREDIRECTED_MAX = 64;
		public const int FIELD_docTRAY_MAX = 32;
		public const int FIELD_docTITLE_MAX = 255;

		/// <summary>Nombre d'éléments à partir duquel on passe en mode batch</summary>
		private const int LevelsDefaultBatchThreshold = 10;
		/// <summary>
		/// Starts at the default of 10 and can differ per instance.
		/// </summary>
		private int s_levelsBatchThreshold = LevelsDefaultBatchThreshold;

		// L'utilisation du mode batch dépend d'une analyse préalable combinant le nombre d'ajout et la version de base de données
		private bool s_levelsBatchMode = false;
		// Requêtes d'insertion des mesures de position dans les files d'attente
		private SqlMultipleInsertQuery s_levelsQueuesQueries = null;

		private bool s_dataReplicationDirty = true;

		private StatReplicationMonitor s_dataReplicationMonitor;
		private StatMigrationMonitor s_dataMigrationMonitor;

		/// <summary>
		/// Stays null until Init reaches proxy creation or TestInit injects one, which is why
		/// ServerType and ChangeApplicationSessionId test it for null.
		/// </summary>
		public SqlProxy SQLProxy { get; private set; }

		public WatchdocContext Context { get; }

		/// <summary>
		/// Assigned only at the end of a successful Init, just before IsReady becomes true.
		/// </summary>
		private StatsCheckDbStatus DBStatus { get; set; }

		/// <summary>
		/// Rendered in hexadecimal by GetApplicationName so that each session's connections carry a
		/// distinct application name.
		/// </summary>
		private long s_applicationSessionId = DateTime.Now.Ticks;

		// Mise en cache des requêtes XML (eg: docs par voie, etc...)
		private readonly DynamicCache<GraphData> s_graphCache = new DynamicCache<GraphData>(TimeSpan.FromHours(1), DynamicCacheOptions.ExpireSlidingFirstAccess);

		/// <summary>
		/// The graph, XML and object caches each keep entries for one hour with the
		/// ExpireSlidingFirstAccess option. These Enabled flags are get-only and true in the shown
		/// code.
		/// </summary>
		public bool IsGraphCacheEnabled { get; } = true;

		// Mise en cache des requêtes XML (eg: docs par voie, etc...)
		private readonly DynamicCache<string> s_xmlQueryCache = new DynamicCache<string>(TimeSpan.FromHours(1), DynamicCacheOptions.ExpireSlidingFirstAccess);

		public bool IsXmlQueryCacheEnabled { get; } = true;

		// Cache objet des requêtes
		private readonly DynamicCache<object> s_objectQueryCache = new DynamicCache<object>(TimeSpan.FromHours(1), DynamicCacheOptions.ExpireSlidingFirstAccess);

		public bool IsObjectQueryCacheEnabled { get; } = true;

		// Mémorisation des rôles déjà parsés
		private readonly Dictionary<string, long> s_rolesCache = new Dictionary<string, long>();

		/// <summary>
		/// Only stores the context; configuration, connection and schema checks wait for Init or
		/// TestInit.
		/// </summary>
		public StatCollector(WatchdocContext context)
		{
			this.Context = context;
		}

		// Server

		public string LastErrorMessage { get; private set; }

		public Version ServerVersion { get; private set; }

		public string ServerDriver { get; private set; }

		/// <summary>
		/// Returns Invalid while no proxy exists, that is, before Init creates one or when stats
		/// are disabled.
		/// </summary>
		public SqlServerType ServerType => SQLProxy?.Type ?? SqlServerType.Invalid;

		/// <summary>
		/// Prefers the edition captured during Init; returns null when neither that field nor
		/// DBStatus is set.
		/// </summary>
		public string ServerEdition => s_serverEdition ?? DBStatus?.DatabaseInfo.Edition;

		/// <summary>Base name des applications (utilisée pour le suivi des connexions)</summary>
		internal string DefaultConnectionStringApplicationName => Oem.Watchdoc.Name + " Statistics (" + this.Context.ServerName + " " + AWDSpoolMonitor.ServerVersion + ")";

		/// <summary>Informations sur les tailles de fichiers et la quantité d'espace libre sur le volume contenant la base de données</summary>
		public bool HasDatabaseStorageInfo => this.s_dbStorageKnown && this.s_dbStorageInfo.IsValid;

		public SqlDatabaseStorageInfo DatabaseStorageInfo => this.s_dbStorageKnown ? this.s_dbStorageInfo : default;

		/// <summary>
		/// Requires the metadata to be known and to hold at least one entry; a null dictionary
		/// counts as empty.
		/// </summary>
		public bool HasDatabaseMetadata => this.s_dbMetadataKnown && (this.s_dbMetadata?.Count ?? 0) > 0;

		/// <summary>
		/// While the metadata is unknown, each call returns a new empty dictionary, so changes made
		/// by callers are not kept.
		/// </summary>
		public Dictionary<string, string> DatabaseMetadata => this.s_dbMetadataKnown ? this.s_dbMetadata : new Dictionary<string, string>();

		public DateTime DatabaseStorageLastUpdated => this.s_dbStorageKnown ? this.s_dbStorageLastUpdate : DateTime.MinValue;

		/// <summary>
		/// Picks a lifetime from how far the query's end date lies in the past. More than one day
		/// back gives 10 hours, any earlier time gives 30 minutes, and now or later gives 5
		/// minutes. For example, a date_to two days ago yields 10 hours and one an hour ago yields
		/// 30 minutes; caching false always yields zero.
		/// </summary>
		private static TimeSpan GetCacheLifeTime(bool caching, DateTime date_to)
		{
			if (caching)
			{
				if (date_to < DateTime.Now.AddDays(-1.0))
				{
					return TimeSpan.FromHours(10.0);
				}
				if (date_to < DateTime.Now)
				{
					return TimeSpan.FromMinutes(30.0);
				}
				return TimeSpan.FromMinutes(5.0);
			}
			return TimeSpan.Zero;
		}

		/// <summary>
		/// Appends the session id in hex to the base name; a session id of 255 would add the suffix
		/// " (#FF)".
		/// </summary>
		internal string GetApplicationName()
		{
			return this.DefaultConnectionStringApplicationName + " (#" + this.s_applicationSessionId.ToString("X") + ")";
		}

		/// <summary>
		/// Takes the new id from GlobalTime ticks and pushes the new name to an existing proxy so
		/// its later connections use it. Without a proxy, Init assigns the name when it creates one
		/// and the configuration supplies none.
		/// </summary>
		internal void ChangeApplicationSessionId()
		{
			this.s_applicationSessionId = Renvolia.Time.GlobalTime.Now.Ticks;
			if (SQLProxy != null)
			{
				this.SQLProxy.ApplicationName = this.GetApplicationName();
			}
		}

		/// <summary>
		/// Guard for members that need a completed Init or TestInit.
		/// </summary>
		private void CheckIsReady()
		{
			if (!IsReady)
			{
				throw new InvalidOperationException("Database is not ready");
			}
		}

		/// <summary>
		/// Returns at once if already ready. Returns early, without setting IsReady, when stats are
		/// disabled. Any connection or schema failure records LastErrorMessage, logs it and
		/// rethrows.
		/// </summary>
		public void Init()
		{
			if (this.IsReady)
			{ // Already has been initialized
				return;
			}
			// Clears server details from any earlier attempt so a failed run leaves no stale
			// values.
			this.LastErrorMessage = null;
			this.ServerVersion = null;
			this.ServerDriver = null;
			this.s_serverEdition = null;
			this.s_dbStorageKnown = false;
			this.s_dbMetadataKnown = false;
			this.s_dbMetadata = null;
			this.ConfigStats = this.Context.GetConfigNode("stats", true);
			this.ConfigStatsConfig = this.Context.GetConfigNode("stats/stats-config", true);
			// This check runs before the stats-enabled test, so a MySQL setting throws even when
			// stats are disabled.
			var dbServerType = this.ConfigStatsConfig.GetString("statssql/dbmtype", string.Empty);
			if (dbServerType == "MYSQL")
			{
				var ex = new NotSupportedException("MySQL is no longer supported.");
				this.LastErrorMessage = ex.Message;
				Sioux.Error(this.LastErrorMessage, ex);
				throw ex;
			}
			// Runs before the stats-enabled test, so the interruption message is recorded even
			// when the collector does not go on to connect.
			if (this.LastDataReplicationError == null && !this.LastDataReplicationCompletionDate.HasValue && this.LastDataReplicationStartDate.HasValue)
			{ // la dernière réplication a été interrompu
				this.LastDataReplicationError = "Previously running data replication was interrupted.";
			}
			if (this.LastDataMigrationError == null && !this.LastDataMigrationCompletionDate.HasValue && this.LastDataMigrationStartDate.HasValue)
			{ // la dernière migration a été interrompue
				this.LastDataMigrationError = "Previously running data migration was interrupted.";
			}
			// Leaves IsReady untouched, so CheckIsReady keeps throwing for a disabled collector.
			if (!this.ConfigStats.GetBoolean("stats-enabled", false))
			{ // The stats are disabled
				return;
			}

			UpdateIsFlags();

			// The log writer exists only when the SQL-to-disk flag is set after UpdateIsFlags;
			// otherwise it is nulled so that a writer from an earlier run is not reused.
			if (this.IsLogSqlToDisk)
			{
				this.Log = new LogWriter(new LogWriterOptions("sql_queries", "./Logs/", 20971520, 5, true, "./Logs/Archive/", 100), OnLogStart, OnLogResume, null, null);
				this.Log.Initialize();
			}
			else
			{
				this.Log = null;
			}

			// Converts an MSDE setting to MSSQL with the local machine as server, adding
			// "\instance" when an instance is named. For example, machine SRV01 with instance
			// SQLEXPRESS becomes "SRV01\SQLEXPRESS". Because dbmtype is rewritten and a save is
			// scheduled, the conversion happens once.
			ConfigNode config = this.ConfigStatsConfig.GetConfigNode("statssql");
			if (config.GetString("dbmtype", string.Empty) == "MSDE")
			{
				var instance = config.GetString("instance", string.Empty);
				var host = Environment.MachineName;
				host = string.IsNullOrEmpty(instance) ? host : host + "\\" + instance;
				config.SetString("server", host);
				config.RemoveNode("instance");
				config.SetString("dbmtype", "MSSQL");
				Config.SaveLater();
				Sioux.Info("Stats SQL configuration updated: MSDE configuration converted to MSSQL with server string '" + host + "'");
			}
			// The proxy is built from the node after the MSDE conversion, so the conversion must
			// come first. The application name is set only when the configuration leaves it null.
			this.SQLProxy = new SqlProxy(config, this.Context.SecureConfig);
			if (SQLProxy.ApplicationName == null)
			{
				SQLProxy.ApplicationName = GetApplicationName();
			}

			// A missing export version counts as 1. Any version below 2 is raised to 2, and
			// remote-format is forced to AUTO only when that node already exists. The save makes
			// this a one-time step.
			var exportConfig = this.ConfigStats.GetConfigNode("export");
			if (exportConfig.GetInt("@version", 1) < 2)
			{
				bool retroCompat = false;
				if (exportConfig.NodeExists("replication/remote-format"))
				{ // Configuration pour le format AUTO
					exportConfig.SetString("replication/remote-format", "AUTO");
					retroCompat = true;
				}
				exportConfig.SetInt("@version", 2);
				Config.SaveLater();
				Sioux.Info("Stats SQL configuration updated: Upgraded export version to 2 (" + (retroCompat ? "Changed remote-format to AUTO" : "No changes") + ")");
			}
			// Copies only when next-actual-date is absent; if next-scheduled-date is also absent,
			// an empty string is stored.
			if (!this.ConfigStats.NodeExists("export/replication/@next-actual-date"))
			{ // Dans les versions précédentes c'est juste next-scheduled-date qui est utilisé et sauvegardé. Il faut recopier next-scheduled-date dans next-actual-date.
				this.ConfigStats.SetString("export/replication/@next-actual-date", this.ConfigStats.GetString("export/replication/@next-scheduled-date", string.Empty));
			}

			// The cache is cleared and the collector marked not ready before connecting, so a
			// failure below leaves IsReady false and DatabaseVersion Invalid.
			ClearCache();
			IsReady = false;
			this.DatabaseVersion = StatDbVersion.Invalid;

			// Only logs a warning for the sa login with an empty password on MSSQL; initialization
			// continues.
			if (SQLProxy.IsMSSQL && SQLProxy.Login == "sa" && string.IsNullOrEmpty(SQLProxy.Password))
			{
				Sioux.Warning("Compte SA avec password vide détecté. Veuillez modifier le password du compte SA pour pouvoir l'utiliser en toute sécurité. Note: un password vide ou avec une valeur par défaut représente une faille de sécurité importante.");
			}
			if (Sioux.IsInfo)
			{
				Sioux.Info("Connecting to the stats database " + SQLProxy.SecuredConnectionString + " ...");
			}
			StatsCheckDbStatus dbStatus;
			try
			{
				// The measured time covers connecting, reading version and driver, and subtype
				// detection, but not CheckDB. It is logged only when bench stats are on.
				long elapsed = HiPerfTimer.Ticks;

				// The using declaration disposes the connection when the try block ends, including
				// when CheckDB throws.
				using var cnx = SQLProxy.Connect(true);

				this.ServerVersion = SqlHelper.GetServerVersion(cnx);
				this.ServerDriver = SqlHelper.GetDriver(cnx);

				SQLProxy.DetectServerSubType(cnx);

				elapsed = HiPerfTimer.Ticks - elapsed;
				if (this.IsBenchStats)
				{
					Sioux.Info("Initial connection to " + this.SQLProxy.SecuredConnectionString + " took " + HiPerfTimer.FormatDurationMs(elapsed, 1));
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info(string.Format("Connected to {0}, {1} version {2}, using driver {3}", this.SQLProxy.SecuredConnectionString, this.SQLProxy.Type, SqlHelper.GetServerVersion(cnx), SqlHelper.GetDriver(cnx)));
				}
				// Passing keepOpened false makes CheckDB close the connection in its finally
				// block. A normal return always yields a new status object.
				CheckDB(this.SQLProxy, cnx, false, out dbStatus);
				if (dbStatus != null)
				{
					this.s_serverEdition = dbStatus.DatabaseInfo.Edition;
				}
			}
			catch (Exception ex)
			{
				// The message is built through SqlHelper with the proxy, and the bare throw
				// rethrows the original exception with its stack.
				this.LastErrorMessage = SqlHelper.GetErrorMessage(ex, this.SQLProxy);
				Sioux.Error(this.LastErrorMessage);
				throw;
			}
			if (dbStatus == null)
			{
				this.DatabaseVersion = StatDbVersion.Invalid;
			}
			else
			{
				this.DatabaseVersion = dbStatus.Version;
			}
			// Runs only after the schema version is known. The roles cache is emptied so that
			// entries from a previous connection are not looked up.
			ScrapeNotPrintedJobs();
			ScrapeUnblockedJobs();
			this.s_rolesCache.Clear();

			ManageAggregationSchedule();

			// DBStatus and IsReady are set only after the scrape and aggregation steps, so an
			// exception there leaves the collector not ready. UpdateStorageStats runs after
			// IsReady becomes true.
			this.DBStatus = dbStatus;
			IsReady = true;
			Sioux.Verbose("Statistics database ready");
			UpdateStorageStats();
		}

		/// <summary>
		/// Skips connecting and schema checks. It forces stats-enabled to true in the
		/// configuration, uses the given proxy, and maps an Invalid version to Version60.
		/// LastErrorMessage and the log writer are left as they were.
		/// </summary>
		public void TestInit([NotNull] SqlProxy proxy, StatDbVersion version = StatDbVersion.Invalid)
		{
			Contract.NotNull(proxy, nameof(proxy));
			this.ConfigStats = this.Context.GetConfigNode("stats", true);
			this.ConfigStatsConfig = this.Context.GetConfigNode("stats/stats-config", true);
			this.ConfigStats.SetBoolean("stats-enabled", true);
			ClearCache();
			UpdateIsFlags();
			SQLProxy = proxy;
			this.DatabaseVersion = version == StatDbVersion.Invalid ? StatDbVersion.Version60 : version;
			IsReady = true;
		}

		/// <summary>
		/// Copies the proxy's missing, extra and invalid column lists into arrays, using empty
		/// arrays instead of null. FirstMissing stays null when no column is missing, and CheckDB
		/// uses it to recognize older schemas. This method never throws for a bad table; it logs a
		/// warning and appends one exception, creating the list on first use, so the list stays
		/// null when every table passes.
		/// </summary>
		public static void CheckTable(out StatsCheckDbStatus.CheckTableStatus result, SqlProxy proxy, DbConnection cnx, Version serverVersion, string table, string[] requiredFields, bool firstIsIdentity, ref IList<Exception> errors)
		{
			result = new StatsCheckDbStatus.CheckTableStatus();
			result.Name = table;
			result.Status = proxy.CheckTable(cnx, table, requiredFields, firstIsIdentity, out var missing, out var extra, out var invalid, serverVersion);
			result.MissingFields = missing == null || missing.Count == 0 ? Array.Empty<string>() : missing.ToArray();
			if (result.MissingFields.Length > 0)
			{
				result.FirstMissing = result.MissingFields[0];
			}
			result.ExtraFields = extra == null || extra.Count == 0 ? Array.Empty<string>() : extra.ToArray();
			result.InvalidFields = invalid == null || invalid.Count == 0 ? Array.Empty<string>() : invalid.ToArray();

			if (result.Status != SqlProxy.CheckTableResult.Success)
			{
				if (errors == null)
				{
					errors = new List<Exception>();
				}
				Exception ex;
				switch (result.Status)
				{
					case SqlProxy.CheckTableResult.TableMissing:
						ex = new DataException("The required table '" + table + "' was not found! Please check that this is the correct database and/or execute the appropriate SQL script");
						break;
					case SqlProxy.CheckTableResult.TableObsoleteSchema:
						ex = new DataException("The table '" + table + "' may be for an older schema version, because it is missing the following required columns: " + string.Join(", ", result.MissingFields));
						break;
					case SqlProxy.CheckTableResult.TableHasExtraColumns:
						ex = new DataException("The table '" + table + "' may be for a newer schema version, because it has some extra unknown columns: " + string.Join(", ", result.ExtraFields));
						break;
					// Reads InvalidFields[0], so this status requires the proxy to report at least
					// one invalid column.
					case SqlProxy.CheckTableResult.TablePrimaryKeyIncorrect:
						ex = new DataException("The table '" + table + "' primary key '" + result.InvalidFields[0] + "' is not configured as an IDENTITY column! It can be the result of an incomplete backup or data migration.");
						break;
					case SqlProxy.CheckTableResult.TableAnyColumnsIncorrect:
						ex = new DataException("The table '" + table + "' has some columns that are not properly configured: " + string.Join(", ", result.InvalidFields));
						break;
					case SqlProxy.CheckTableResult.TableCompletelyIncorrect:
						ex = new DataException("The table '" + table + "' seems to be from a completely different schema! All following columns are missing: " + string.Join(", ", result.MissingFields) + ". Instead, the following columns where found: " + string.Join(", ", result.ExtraFields));
						break;
					default:
						// The message embeds the result object itself, not just its status.
						ex = new InvalidOperationException(string.Format("Internal error ({0}) while trying to check table {1}", result, table));
						break;
				}
				Sioux.Warning(ex.Message);
				errors.Add(ex);
			}
		}

		/// <summary>
		/// Verifies the database to have not a nut in the head. If the database is bad formed, an exception is thrown.
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="cnx"></param>
		/// <param name="keepOpened"> </param>
		/// <param name="status">Information about the version, the distribution and the configuration of the connected database.</param>
		internal static void CheckDB([NotNull] SqlProxy sql, [NotNull] DbConnection cnx, bool keepOpened, [NotNull] out StatsCheckDbStatus status)
		{
			// status.Version starts as Invalid. It becomes an older version only when a known
			// failure pattern matches, and becomes Version60 at the end when nothing failed.
			Contract.NotNull(sql, nameof(sql));
			Contract.NotNull(cnx, nameof(cnx));
			status = new StatsCheckDbStatus();
			status.Version = StatDbVersion.Invalid;
			try
			{
				// Detection runs only when auto-detection is enabled and has not happened yet, so
				// repeated checks do not repeat it.
				if (sql.AutoDetectServerType && !sql.HasDetectedServerType)
				{
					sql.DetectServerSubType(cnx);
				}
				
				// Required tables
				status.DatabaseInfo = sql.PerformDBChecks(cnx);
				IList<Exception> exceptions = null;
				Version serverVersion = status.DatabaseInfo.Version;

				// Fourteen tables are checked in a fixed order, with identity-first checking only
				// for roles, documents, incidents and transactions. Each call adds at most one
				// exception, so exceptions.Count equals the number of failing tables.
				CheckTable(out status.Members, sql, cnx, serverVersion, Tables.Members, RequiredFields.Members, false, ref exceptions);
				CheckTable(out status.Roles, sql, cnx, serverVersion, Tables.Roles, RequiredFields.Roles, true, ref exceptions);
				CheckTable(out status.ServerCounters, sql, cnx, serverVersion, Tables.ServerCounters, RequiredFields.ServerCounters, false, ref exceptions);
				CheckTable(out status.QueuesCounters, sql, cnx, serverVersion, Tables.QueuesCounters, RequiredFields.QueuesCounters, false, ref exceptions);
				CheckTable(out status.Documents, sql, cnx, serverVersion, Tables.Documents, RequiredFields.Documents, true, ref exceptions);
				CheckTable(out status.Incidents, sql, cnx, serverVersion, Tables.Incidents, RequiredFields.Incidents, true, ref exceptions);
				CheckTable(out status.Transactions, sql, cnx, serverVersion, Tables.Transactions, RequiredFields.Transactions, true, ref exceptions);
				CheckTable(out status.BillingCodes, sql, cnx, serverVersion, Tables.BillingCodes, RequiredFields.BillingCodes, false, ref exceptions);
				CheckTable(out status.BillingCodesExceptions, sql, cnx, serverVersion, Tables.BillingCodesExceptions, RequiredFields.BillingCodesExceptions, false, ref exceptions);
				CheckTable(out status.DocumentsEvents, sql, cnx, serverVersion, Tables.DocumentsEvents, RequiredFields.DocumentEvents, false, ref exceptions);
				CheckTable(out status.UserJobs, sql, cnx, serverVersion, Tables.UserJobs, RequiredFields.UserJobs, false, ref exceptions);
				CheckTable(out status.DeviceSettings, sql, cnx, serverVersion, Tables.DeviceSettings, RequiredFields.DeviceSettings, false, ref exceptions);
				CheckTable(out status.Metadata, sql, cnx, serverVersion, Tables.Metadata, RequiredFields.Metadata, false, ref exceptions);
				CheckTable(out status.Locations, sql, cnx, serverVersion, Tables.Locations, RequiredFields.Locations, false, ref exceptions);

				// The first three branches throw for databases too old to use. The later branches
				// recognize v4.1, v4.2, v5.1, v5.2 and v5.4 by exact statuses, first missing
				// columns and failure counts; a match sets the version and discards the
				// exceptions.
				if (exceptions != null && exceptions.Count > 0)
				{ // Something wrong
					// Members is checked first, so when it fails exceptions[0] is the members
					// error, and that is what gets thrown.
					if (status.Members.Status != SqlProxy.CheckTableResult.Success && status.Transactions.Status != SqlProxy.CheckTableResult.Success)
					{ // v3.0, v3.1 or v3.5 database?
						Sioux.Warning("The database " + sql.Database + " is not even a version 3.0");
						throw exceptions[0];
					}
					else if (status.QueuesCounters.Status == SqlProxy.CheckTableResult.TableMissing
						&& status.ServerCounters.Status == SqlProxy.CheckTableResult.TableMissing)
					{
						// Both counter tables are missing here. Matching first missing columns in
						// documents, roles and incidents give a version-specific message; any
						// other combination rethrows the first recorded error.
						if ( // v3.0 database
								 status.Documents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
							&& status.Roles.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
							&& status.Incidents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema)
						{
							if (status.Documents.FirstMissing == "docQGROUP"
							&& status.Roles.FirstMissing == "roleDESC"
							&& status.Incidents.FirstMissing == "incCACHEYEAR")
							{
								throw new DataException("The statistics database '" + sql.Database + "' is out of date (v3.0) and must be updated manually.");
							}
							if (status.Documents.FirstMissing == "docRCOST"
							&& status.Roles.FirstMissing == "roleDESC"
							&& status.Incidents.FirstMissing == "incDATERESOLVED")
							{
								throw new DataException("The statistics database '" + sql.Database + "' is out of date (v3.1) and must be updated manually.");
							}
						}
						throw exceptions[0];
					}
					else if (status.ServerCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
							 && status.QueuesCounters.Status == SqlProxy.CheckTableResult.TableMissing
							 && status.ServerCounters.FirstMissing == "cntSRVFREEMEMORY")
					{
						// Obsolete server counters that lack cntSRVFREEMEMORY, together with a
						// missing queue counters table, mark this older layout.
						throw new DataException("The statistics database '" + sql.Database + "' is out of date (v4.0 RTM with missing table 'queuescounters') and must be updated manually.");
					}
					else if (status.Documents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.Documents.FirstMissing == "docSOURCEID"
					 && status.Incidents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.Incidents.FirstMissing == "incMOVED"
					 && status.Transactions.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.Transactions.FirstMissing == "trMOVED"
					 && status.ServerCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.ServerCounters.FirstMissing == "cntMOVED"
					 && status.QueuesCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.QueuesCounters.FirstMissing == "cntMOVED"
					 && status.BillingCodes.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.BillingCodesExceptions.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.DocumentsEvents.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.Metadata.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.UserJobs.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.DeviceSettings.Status == SqlProxy.CheckTableResult.TableMissing
					 && exceptions.Count == 12)
					{ // v4.1
						// Eleven failing tables are named here, so a count of 12 means exactly one
						// more fails. Members must pass, or the first branch would have thrown
						// because transactions fails, so the extra failure is either roles or
						// locations.
						status.Version = StatDbVersion.Version41;
						exceptions = null;
					}
					else if (status.Documents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.Documents.FirstMissing == "docINCOLOR"
					 && status.ServerCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.ServerCounters.FirstMissing == "cntSRVWDVERSION"
					 && status.QueuesCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
					 && status.QueuesCounters.FirstMissing == "cntIPADDRESS"
					 && status.BillingCodes.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.BillingCodesExceptions.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.DocumentsEvents.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.Metadata.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.UserJobs.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.DeviceSettings.Status == SqlProxy.CheckTableResult.TableMissing
					 && status.Locations.Status == SqlProxy.CheckTableResult.TableMissing
					 && exceptions.Count == LevelsDefaultBatchThreshold)
					{ // v4.2
						// The ten named failures match the count of 10 exactly. Members, roles,
						// incidents and transactions must therefore all pass.
						status.Version = StatDbVersion.Version42;
						exceptions = null;
					}
					else if (status.Documents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.Documents.FirstMissing == "docCOMPLETED"
						 && status.ServerCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.ServerCounters.FirstMissing == "cntPRINTAPICALLS"
						 && status.BillingCodes.Status == SqlProxy.CheckTableResult.Success
						 && status.BillingCodesExceptions.Status == SqlProxy.CheckTableResult.Success
						 && status.DocumentsEvents.Status == SqlProxy.CheckTableResult.Success
						 && status.Metadata.Status == SqlProxy.CheckTableResult.TableMissing
						 && status.UserJobs.Status == SqlProxy.CheckTableResult.TableMissing
						 && status.DeviceSettings.Status == SqlProxy.CheckTableResult.TableMissing
						 && status.Locations.Status == SqlProxy.CheckTableResult.TableMissing
						 && status.QueuesCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.QueuesCounters.FirstMissing == "cntSERIAL"
						 && exceptions.Count == 7)
					{ // v5.1
						// Seven named failures match the count of 7, so every other table,
						// including the three billing and event tables, passes.
						status.Version = StatDbVersion.Version51;
						exceptions = null;
					}
					else if (status.Documents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.Documents.FirstMissing == "docCOMPLETED"
						 && status.BillingCodes.Status == SqlProxy.CheckTableResult.Success
						 && status.BillingCodesExceptions.Status == SqlProxy.CheckTableResult.Success
						 && status.DocumentsEvents.Status == SqlProxy.CheckTableResult.Success
						 && status.Metadata.Status == SqlProxy.CheckTableResult.TableMissing
						 && status.UserJobs.Status == SqlProxy.CheckTableResult.Success
						 && status.DeviceSettings.Status == SqlProxy.CheckTableResult.Success
						 && status.QueuesCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.QueuesCounters.FirstMissing == "cntSERIAL"
						 && status.Locations.Status == SqlProxy.CheckTableResult.TableMissing
						 && exceptions.Count == 4)
					{ // v5.2
						// Four named failures: documents, queue counters, metadata and locations;
						// every other table, server counters included, must pass. The v5.1 branch
						// needs seven failures, so the two patterns cannot both match.
						status.Version = StatDbVersion.Version52;
						exceptions = null;
					}
					else if (status.Documents.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.Documents.FirstMissing == "docSOURCETYPE"
						 && status.QueuesCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.QueuesCounters.FirstMissing == "cntSERIAL"
						 && status.ServerCounters.Status == SqlProxy.CheckTableResult.TableObsoleteSchema
						 && status.ServerCounters.FirstMissing == "cntPRINTAPICALLS"
						 && status.Locations.Status == SqlProxy.CheckTableResult.TableMissing
						 && exceptions.Count == 4)
					{ // v5.4
						// Four named failures: documents, queue counters, server counters and
						// locations; metadata is not among them, so it must pass along with the
						// rest.
						status.Version = StatDbVersion.Version54;
						exceptions = null;
					}

					// Reached only when no known pattern matched. A single error is thrown
					// unchanged; several are joined into one DataException with one "* " line per
					// message.
					if (exceptions != null && exceptions.Count > 0)
					{
						if (exceptions.Count == 1)
						{
							throw exceptions[0];
						}
						var ex = new StringBuilder("Several problems where found for this database:");
						foreach (var exception in exceptions)
						{
							ex.Append(Environment.NewLine);
							ex.Append("* ");
							ex.Append(exception.Message);
						}
						throw new DataException(ex.ToString());
					}

				}
				// Still Invalid here only when all fourteen tables passed, which is read as
				// Version60.
				if (status.Version == StatDbVersion.Invalid)
				{
					status.Version = StatDbVersion.Version60;
				}
			}
			finally
			{
				// Runs on success and on every throw above, so with keepOpened false the caller
				// always gets a closed connection.
				if (!keepOpened)
				{
					cnx.Close();
				}
			}
		}

		/// <summary>
		/// Opens a new connection and repeats CheckDB, then reboots only when the new version value
		/// is higher than the one in memory; an equal or lower value does nothing. Exceptions from
		/// the connection or the check reach the caller.
		/// </summary>
		public void CheckIfDatabaseNeedsReboot()
		{
			Sioux.Debug("Checking if the statistic database has still the same version than the one in memory");
			if (this.IsReady && this.SQLProxy != null)
			{
				var versionIsDifferent = false;
				using (var cnx = this.SQLProxy.Connect(true))
				{
					CheckDB(SQLProxy, cnx, false, out var status);
					versionIsDifferent = status.Version > this.DatabaseVersion;
				}
				if (versionIsDifferent)
				{
					Sioux.Info("Database version change detected. Rebooting the StatCollector");
					Reboot();
				}
			}
			else
			{
				Sioux.Warning("Could not check statistic database version because the StatCollector is not ready or it has no proxy");
			}
		}

	}
}
