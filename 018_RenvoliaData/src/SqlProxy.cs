namespace Renvolia.Data
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.Odbc;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Configuration;
	using Renvolia.Data.Entities;
	using Renvolia.Data.MsSql;
	using Renvolia.Data.Sqlite;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Mathematics.Statistics;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>SQL Proxy is a lightweight wrapper around a SQL connection.</summary>
	/// <remarks>
	/// <para>This class can be used to build custom queries safely by using the correct escaping characters depending on the type of database server being used.</para>
	/// <para><b>Tutorial</b>:</para>
	/// <para>1) Create a configuration in <i>options.xml</i>:</para>
	/// <example><code>
	/// &lt;option name='foo' hive='localmachine'&gt;
	///   &lt;dbmtype&gt;sqlite&lt;/dbmtype&gt;
	///   &lt;path&gt;&lt;/path&gt;
	///   &lt;database&gt;mydatabase&lt;/database&gt;
	/// &lt;/option&gt;
	/// </code></example>
	/// <para>2) Connect to the database:</para>
	/// <example><code>
	/// var database = new SqlProxy(Configuration.GetNode("foo"));
	/// using (var cnx = database.Connect(true))
	/// {
	/// 	// do some joyful stuff
	/// }
	/// </code></example>
	/// <para>3) (optional) Check that the database exists and is using the correct table structure</para>
	/// <example><code>
	/// database.CheckConnection();
	/// database.PerformDBChecks(cnx);
	/// </code></example>
	/// <para>4) Execute an ad-hoc query:</para>
	/// <example><code>
	/// var free = database.CreateSelectQuery("field1, field2", "Table");
	/// free.Where.AppendFormat("{0}=2 and {1}={2}", "field1", "field2", database.KeywordNow());
	/// var rows = database.ExecuteDataSet(free, cnx);
	/// </code></example>
	/// </remarks>
	[DebuggerDisplay("DbmType={m_dbmtype}, Tag={m_tag}, CnxString={m_connectionString}")]
	public sealed class SqlProxy
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SQL", nameof(SqlProxy));

		/// <summary>Indicates if the parameters of the connection are fetched from a configuration file</summary>
		private readonly bool m_fromConfig;

		/// <summary>Configuration node containing the connection parameters</summary>
		private ConfigNode m_configNode;

		/// <summary>Secure configuration reader used to decrypt the password</summary>
		private readonly IXmlSecureConfigReader m_secureConfig;

		/// <summary>Type of the SQL server</summary>
		private SqlServerType m_dbmtype = SqlServerType.Invalid;

		/// <summary>Name of the host</summary>
		private readonly string m_server;

		/// <summary>Port</summary>
		private readonly int m_port;

		/// <summary>Name/path of the database</summary>
		private readonly string m_database;

		/// <summary>Path</summary>
		private readonly string m_path;

		/// <summary>Login</summary>
		private readonly string m_login;

		/// <summary>Password</summary>
		private readonly string m_password;

		/// <summary>Additional Connection Options</summary>
		/// <remarks>Used by MySQL and ODBC</remarks>
		private readonly string m_options;

		/// <summary>Application name</summary>
		private string m_applicationName;

		/// <summary>True if the connection should use Integrated Security (Windows Authentication)</summary>
		private readonly bool m_useSspi;

		/// <summary>Automatically generated connection string for this instance</summary>
		private string m_connectionString;

		/// <summary>Connection string without the password</summary>
		private string m_securedCnxString;

		/// <summary>Timeout (in seconds) when connecting to the server</summary>
		private int m_cnxTimeout;

		/// <summary>Timeout (in seconds) when running a command</summary>
		private int m_cmdTimeout;

		/// <summary>Arbitrary string used by the application layer as profiling tag</summary>
		private string m_tag;

		/// <summary>Detected server version (if any)</summary>
		private Version m_serverVersion;

		/// <summary>True if the database instance is using a deprecated server version</summary>
		private bool m_isVersionDeprecated;

		/// <summary>If true, will automatically detect the server version</summary>
		private bool m_autoDetectSubType = true;

		/// <summary>True if detection has already been done</summary>
		private bool m_hasDetectedSubType;

		/// <summary>Profiling statistics for this instance</summary>
		private ProfilingInfo ProfilingLocal { get; } = new ProfilingInfo();

		/// <summary>Performance counter that can monitor hits/s and perf/s over the last 60s, for this specific instance with only requests of the same type (SELECT, UPDATE, INSERT, EXECUTE, DML, ...)</summary>
		private ProfilingInfo[] ProfilingLocalByTypes { get; } = Enumerable.Range(0, 10).Select(_ => new ProfilingInfo()).ToArray();

		/// <summary>Profiling statistics for all instances</summary>
		public static ProfilingInfo ProfilingGlobal { get; } = new ProfilingInfo(TimeSpan.FromHours(24), TimeSpan.FromMinutes(1));

		/// <summary>
		/// These are the freeze thresholds used by ProfilingUpdate. SELECT is allowed the longer
		/// delay.
		/// </summary>
		private static readonly TimeSpan DELAY_FREEZE_SELECT = TimeSpan.FromSeconds(2);
		private static readonly TimeSpan DELAY_FREEZE_OTHER = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Holds the counters for one scope. Duration, Last and Max hold HiPerfTimer ticks. The
		/// rolling counters exist only when a window is passed to the constructor, so per-instance
		/// counters keep totals only. ProfilingGlobal also keeps a 24-hour window in 1-minute
		/// steps.
		/// </summary>
		public sealed class ProfilingInfo
		{
			public long Hits;
			public long Duration;
			public long Failures;
			public long Freezes;
			public long FreezesDuration;
			public long Last;
			public long Max;
			public RollingCounter RunningHits { get; }
			public RollingCounter RunningDuration { get; }
			public RollingCounter RunningFailures { get; }
			public RollingCounter RunningFreezes { get; }

			public ProfilingInfo()
			{ }

			public ProfilingInfo(TimeSpan maxRange, TimeSpan quanta)
			{
				this.RunningHits = new RollingCounter(maxRange, quanta);
				this.RunningDuration = new RollingCounter(maxRange, quanta);
				this.RunningFailures = new RollingCounter(maxRange, quanta);
				this.RunningFreezes = new RollingCounter(maxRange, quanta);
			}

			public void Update(TimeSpan ts, long ticks, bool failure, bool freeze)
			{
				//note: no lock is better for perf, and if we have inaccuracies it doesn't matter much.
				Interlocked.Increment(ref this.Hits);
				Interlocked.Add(ref this.Duration, ticks);
				// Last and Max are plain writes, so two concurrent updates may leave either value.
				// The note above accepts this.
				this.Last = ticks;
				if (ticks > this.Max) this.Max = ticks;
				if (failure) Interlocked.Increment(ref this.Failures);
				if (freeze)
				{
					Interlocked.Increment(ref this.Freezes);
					Interlocked.Add(ref this.FreezesDuration, ticks);
				}
				// These null checks let the parameterless ProfilingInfo use the same method, since
				// its rolling counters are never created.
				if (this.RunningHits != null) this.RunningHits.Add(ts, 1);
				if (this.RunningDuration != null) this.RunningDuration.Add(ts, ticks);
				if (failure && this.RunningFailures != null) this.RunningFailures.Add(ts, 1);
				if (freeze && this.RunningFreezes != null) this.RunningFreezes.Add(ts, 1);
			}

			public void Reset()
			{
				this.Hits = 0;
				this.Duration = 0;
				this.Failures = 0;
				this.Freezes = 0;
				this.FreezesDuration = 0;
				this.Last = 0;
				this.Max = 0;
			}

		}

		/// <summary>Indicates if profiling is enabled.</summary>
		private bool m_profEnabled = true;

		#region Constructor...

		/// <summary>Creates a new SQL proxy object</summary>
		/// <param name="type">Server type</param>
		/// <param name="server">Hostname of the server (or null for SQLite)</param>
		/// <param name="path">Folder that contains the database file (or null for a remote database server)</param>
		/// <param name="database">Name of the database (or the database file name without the extension for SQLite)</param>
		/// <param name="login">Login used for authentification</param>
		/// <param name="password">Password used for authentification</param>
		/// <param name="options">Extra connection options (optional)</param>
		/// <param name="useSspi">If true, the connection to the database will be done using the current credentials of the application (Windows only). If false, <paramref name="login"/> and <paramref name="password"/> will be needed</param>
		/// <param name="cnxTimeout">Timout (in seconds) when connecting to the server</param>
		/// <param name="cmdTimeout">Timout (in seconds) when running a command</param>
		public SqlProxy(SqlServerType type, string server, int port, string path, string database, string login, string password, string options = null, bool useSspi = false, int cnxTimeout = 0, int cmdTimeout = 0)
		{
			m_dbmtype = type;
			m_server = server;
			m_port = port;
			m_path = path;
			m_database = database;
			m_login = login;
			m_password = password;
			m_options = options;
			m_useSspi = useSspi;
			m_cnxTimeout = cnxTimeout;
			m_cmdTimeout = cmdTimeout;

			// Negative ports become 0, which also drops the port from SecuredConnectionString. A
			// zero or negative connect timeout becomes 5 seconds, and a zero or negative command
			// timeout becomes 60 seconds.
			if (m_port < 0) m_port = 0;
			if (m_cnxTimeout <= 0) m_cnxTimeout = 5;
			if (m_cmdTimeout <= 0) m_cmdTimeout = 60;
		}

		/// <summary>Creates a new SQL proxy object</summary>
		/// <param name="connectionString">Connection string</param>
		public SqlProxy(SqlServerType type, string connectionString)
		{
			Contract.NotNull(connectionString, nameof(connectionString));

			m_dbmtype = type;

			foreach (var kvp in ParseConnectionString(connectionString))
			{
				// Keys are matched case-insensitively. Any key not listed throws, so a
				// provider-native string that uses other key names is rejected.
				switch (kvp.Key.ToLowerInvariant())
				{
					case "server":
						m_server = kvp.Value;
						break;

					case "port":
						m_port = kvp.Value.ToInt32(0);
						break;

					case "database":
						m_database = kvp.Value;
						break;

					case "path":
						m_path = kvp.Value;
						break;

					case "login":
						m_login = kvp.Value;
						break;

					case "password":
						m_password = kvp.Value;
						break;

					case "application name":
						m_applicationName = kvp.Value;
						break;

					case "connect timeout":
						m_cnxTimeout = kvp.Value.ToInt32(0);
						break;

					case "command timeout":
						m_cmdTimeout = kvp.Value.ToInt32(0);
						break;

					case "options":
						m_options = kvp.Value;
						// The test is ordinal and case-sensitive. "Integrated Security=SSPI"
						// enables SSPI, while "integrated security=sspi" does not, and SSPI must
						// appear after index 0.
						m_useSspi = m_options != null && m_options.IndexOf("Integrated Security", StringComparison.Ordinal) >= 0 && m_options.IndexOf("SSPI", StringComparison.Ordinal) > 0;
						break;

					default:
						throw new InvalidOperationException($"Unsupported parameter '{kvp.Key}' in Connection String for {type}");
				}
			}
		}

		/// <summary>Creates a new SQL Proxy using an Xml node as configuration</summary>
		/// <param name="configNode">Node that contains the configuration params</param>
		/// <exception cref="System.ArgumentException">If configPath does not point to a valid Xml node that contains SQL configuration parameters.</exception>
		public SqlProxy(ConfigNode configNode, IXmlSecureConfigReader security)
		{
			m_fromConfig = true;
			m_configNode = configNode;
			m_secureConfig = security;

			// Only the node's existence is checked here. The other settings are read from the node
			// by the properties on every access.
			if (configNode.Node == null)
			{
				throw new ArgumentException("The config path " + configNode.XPath + " is incorrect", nameof(configNode));
			}

			m_cnxTimeout = (int)configNode.GetLong("cnxtimeout", 5);
			m_cmdTimeout = (int)configNode.GetLong("cmdtimeout", 60);
			// The same fallbacks as the main constructor apply when the config holds zero or a
			// negative value.
			if (m_cnxTimeout <= 0) m_cnxTimeout = 5;
			if (m_cmdTimeout <= 0) m_cmdTimeout = 60;
		}

		/// <summary>Creates a copy of an existing instance</summary>
		/// <param name="proxy">Source instance to copy</param>
		public SqlProxy(SqlProxy proxy)
		{
			// Only settings are copied. Profiling counters, the tag, cached connection strings and
			// detection state start fresh. The server type is copied as it stands, including a
			// detected subtype.
			m_fromConfig = proxy.m_fromConfig;
			m_configNode = proxy.m_configNode;
			m_secureConfig = proxy.m_secureConfig;

			m_dbmtype = proxy.m_dbmtype;
			m_server = proxy.m_server;
			m_port = proxy.m_port;
			m_database = proxy.m_database;
			m_login = proxy.m_login;
			m_password = proxy.m_password;
			m_options = proxy.m_options;
			m_useSspi = proxy.m_useSspi;
			m_applicationName = proxy.m_applicationName;
			m_path = proxy.m_path;
			m_cnxTimeout = proxy.m_cnxTimeout;
			m_cmdTimeout = proxy.m_cmdTimeout;
		}

		/// <summary>Creates a copy of an existing instance, using a specific application name</summary>
		/// <param name="proxy">Source instance to copy</param>
		/// <param name="applicationName">Name of this application, that will be used in the connection string</param>
		public SqlProxy(SqlProxy proxy, string applicationName)
			: this(proxy)
		{
			// This is set after the copy, so it overrides the source's application name.
			m_applicationName = applicationName;
		}

		#endregion

		#region Static Helpers

		public static SqlProxy NewSQLiteConnection(string path, string database, string password)
		{
			// Zero timeouts fall back to the constructor defaults of 5 and 60 seconds.
			return new SqlProxy(SqlServerType.SQLite, null, 0, path, database, null, password, null, false, 0, 0);
		}

		public static SqlProxy NewSQLiteInMemoryConnection()
		{
			return new SqlProxy(SqlServerType.SQLite, null, 0, null, ":MEMORY:", null, null, null, false, 0, 0);
		}

		public static SqlProxy NewMsSqlServerConnection(string server, string database, string login, string password)
		{
			return new SqlProxy(SqlServerType.MSSQL, server, 0, null, database, login, password, null, false, 0, 0);
		}

		public static SqlProxy NewMsSqlServerSspiConnection(string server, string database)
		{
			return new SqlProxy(SqlServerType.MSSQL, server, 0, null, database, null, null, null, true, 0, 0);
		}

		/// <summary>Crée une nouvelle connexion SQL depuis un ConnectionStringSettings</summary>
		/// <param name="providerName">Nom du provider (nom invariable de la librairie .NET utilisée)</param>
		/// <param name="connectionString">Chaîné de connexion</param>
		/// <returns>Nouvelle connexion SQL</returns>
		public static SqlProxy FromConnectionStringSettings(string providerName, string connectionString)
		{
			Contract.NotNullOrEmpty(providerName, nameof(providerName));
			Contract.NotNullOrEmpty(connectionString, nameof(connectionString));
			// The provider invariant name is mapped through FromKeyword. Unknown names throw here
			// instead of producing a proxy with an Invalid type.
			var dbmtype = SqlServerType.FromKeyword(providerName);
			if (dbmtype == SqlServerType.Invalid)
			{
				throw new InvalidOperationException("Unsupported SQL Provider type '" + providerName + "'");
			}

			return new SqlProxy(dbmtype, connectionString);
		}

		#endregion

		#region Les 3 conneries de la chaîne de connexion!

		private static void ParseSkipWhiteSpaces(string value, int n, ref int p)
		{
			while (p < n && char.IsWhiteSpace(value[p]))
				++p;
		}

		private static string ParseReadIdentifier(string value, int n, ref int p)
		{
			if (p >= n) return null;

			// s marks the start of the key. e tracks one past the last non-space character and
			// starts before s, so a key with no visible characters comes out as an empty string.
			// For example, "Server = x" gives the key "Server".
			int s = p, e = p - 1;
			while (p < n)
			{
				// The '=' or ';' that stops the key is consumed, so p ends just past it. A segment
				// with no '=' still yields a key, and the text of the next segment is then read as
				// its value.
				char c = value[p++];
				if (c == '=' || c == ';')
				{
					break;
				}
				if (!char.IsWhiteSpace(c))
				{
					e = p;
				}
			}
			if (e <= s)
				return String.Empty;

			return value.Substring(s, e - s);
		}

		private static string ParseReadValue(string value, int n, ref int p)
		{
			if (p >= n) return null;

			int state = 0;
			char prev = '\0';
			var buff = new StringBuilder();
			bool foundSep = false;

			while (p < n && state != 1)
			{
				var prevRaw = prev;
				var c = prev = value[p++];
				switch (state)
				{

					case 0:
						// A quote anywhere in an unquoted value switches to quoted mode and keeps
						// the text read so far. For example, ab"c;d" gives abc;d, with the ';'
						// kept as part of the value.
						if (c == '"')
						{ // valeur avec guillements
							state = 2;
						}
						else if (c == ';')
						{
							state = 1; // fini
							foundSep = true;
						}
						else
						{
							buff.Append(c);
						}
						break;

					case 2:
						// A quote that follows a backslash does not close the value.
						if (prevRaw == '\\')
						{
							if (c == '"') buff.Append('"');
							else if (c == '\\') buff.Append('\\');
							else buff.Append('\\').Append(c);
							prev = '\0';
						}
						else if (c == '"')
						{ // fin
							// After the closing quote, any characters up to the next ';' are left
							// in place for the next key read.
							state = 1;
						}
						else if (c != '\\')
						{
							buff.Append(c);
						}
						break;
				}
			}

			// Parsing follows three states: 0 for an unquoted value, 2 inside double quotes, and 1
			// once the value is complete. Reaching the end of the input inside quotes returns
			// null, and ParseConnectionString treats null as the signal to stop.
			if (state == 2)
			{
				return null;
			}
			// Only an unquoted value, ended by ';' or by the end of the input, is trimmed. A quoted
			// value keeps its inner and edge spaces exactly as written.
			if (!foundSep && state == 1)
			{
				return buff.ToString();
			}
			return buff.ToString().Trim();
		}

		private static IEnumerable<KeyValuePair<string, string>> ParseConnectionString(string cnxString)
		{
			int p = 0, n = cnxString.Length;
			while (p < n)
			{
				ParseSkipWhiteSpaces(cnxString, n, ref p);
				var key = ParseReadIdentifier(cnxString, n, ref p);
				// A null key means the input is exhausted.
				if (key == null) break;
				ParseSkipWhiteSpaces(cnxString, n, ref p);
				var value = ParseReadValue(cnxString, n, ref p);
				// A null value stops parsing, and the pending key is not yielded.
				if (value == null) break;
				yield return new KeyValuePair<string, string>(key, value);
			}
		}

		#endregion

		#region Public Properties

		/// <summary>Indicate si la connexion est sur un serveur Microsft SQL Server</summary>
		public bool IsMSSQL => this.Type.IsMSSQL;

		/// <summary>Indicate si la connexion est sur un serveur SQLite</summary>
		public bool IsSQLite => this.Type.IsSQLite;

		/// <summary>Indicate si la connexion utilise PostgreSQL</summary>
		public bool IsPostgreSQL => this.Type.IsPostgreSQL;

		/// <summary>Indicate si la connexion utilise Oracle</summary>
		public bool IsOracle => this.Type.IsOracle;

		/// <summary>Type du serveur SQL accédé</summary>
		public SqlServerType Type
		{
			get
			{
				if (m_dbmtype != SqlServerType.Invalid)
				{
					return m_dbmtype;
				}
				if (!m_fromConfig)
				{
					return SqlServerType.Invalid;
				}
				// The type is resolved from config once and cached. An unknown keyword yields
				// Invalid, which sends the next access back to the config. Refresh clears the
				// cached type.
				m_dbmtype = SqlServerType.FromKeyword(m_configNode.GetString("dbmtype", String.Empty));
				return m_dbmtype;
			}
		}

		/// <summary>Name ou IP du serveur SQL</summary>
		public string Server
		{
			get
			{
				return m_fromConfig ? m_configNode.GetString("server", String.Empty) : m_server;
			}
		}

		/// <summary>Port du serveur SQL</summary>
		public int Port
		{
			get
			{
				return m_fromConfig ? m_configNode.GetInt("port", 0) : m_port;
			}
		}

		/// <summary>Nom de la base de donnée</summary>
		public string Database
		{
			get
			{
				return m_fromConfig ? m_configNode.GetString("database", String.Empty) : m_database;
			}
		}

		/// <summary>Path pour atteindre l'exe ou le fichier de la BDD</summary>
		public string Path
		{
			get
			{
				return m_fromConfig ? m_configNode.GetString("path", String.Empty) : m_path;
			}
		}

		/// <summary>Login pour se connecter au serveur (vide si Sspi activé)</summary>
		public string Login
		{
			get
			{
				return m_fromConfig ? m_configNode.GetString("login", String.Empty) : m_login;
			}
		}

		/// <summary>Password crypté en clair</summary>
		public string Password
		{
			get
			{
				if (!m_fromConfig)
				{
					return m_password;
				}
				// encrypté ?
				if (m_configNode.GetString("password/@type") != "password")
				{
					// A password element whose type attribute is not "password" is taken as plain
					// text.
					return m_configNode.GetString("password", String.Empty);
				}
				// An encrypted password needs the secure reader. Without it, this throws rather
				// than returning the cipher text.
				if (m_secureConfig == null)
				{
					throw new InvalidOperationException("A Secure Config accessor is required to decrypt the password for " + this.Type.Family + " databases!");
				}
				return m_configNode.GetEncryptedString(m_secureConfig, "password", String.Empty);
			}
		}

		/// <summary>True si les paramètres de connexions doivent utiliser l'identification windows en cours (Sspi)</summary>
		public bool UseSspiAuthentication
		{
			get
			{
				return m_fromConfig ? m_configNode.GetBoolean("sspi", false) : m_useSspi;
			}
		}

		/// <summary>Options de connexion additionelles</summary>
		public string Options
		{
			get
			{
				return m_fromConfig ? m_configNode.GetString("options", String.Empty) : m_options;
			}
		}

		/// <summary>Nom de l'application</summary>
		public string ApplicationName
		{
			get
			{
				// An explicitly set name, even an empty one, wins over the config "name" value.
				// Only null falls back to the config.
				return (m_fromConfig && m_applicationName == null) ? m_configNode.GetString("name") : m_applicationName;
			}
			set
			{
				m_applicationName = value;
				// The cached connection strings embed this value, so they are dropped and rebuilt
				// on the next use.
				m_connectionString = m_securedCnxString = null;
			}
		}

		/// <summary>Timout (in seconds) when connecting to the server</summary>
		public int ConnectionTimeout
		{
			get
			{
				return m_cnxTimeout;
			}
			set
			{
				m_cnxTimeout = value;
				// The connect timeout is part of the generated string, so both caches are dropped.
				m_connectionString = m_securedCnxString = null;
			}
		}

		/// <summary>Timout (in seconds) when running a command</summary>
		public int CommandTimeout
		{
			get
			{
				return m_cmdTimeout;
			}
			set
			{
				m_cmdTimeout = value;
				// Both caches are dropped here as well, matching the other setters.
				m_connectionString = m_securedCnxString = null;
			}
		}

		/// <summary>Arbitrary profiling tag for this connection</summary>
		public string Tag
		{
			get
			{
				return m_tag;
			}
			set
			{
				m_tag = value;
			}
		}

		/// <summary>If true, the connection will automatically detect the specific server version (CheckConnection or PerformDBChecks will update the server subtype)</summary>
		public bool AutoDetectServerType
		{
			get
			{
				return m_autoDetectSubType;
			}
			set
			{
				m_autoDetectSubType = value;
			}
		}

		/// <summary>True if the specific server version has already been detected</summary>
		public bool HasDetectedServerType => m_hasDetectedSubType;

		/// <summary>Update Performance counters for all requests</summary>
		/// <param name="type">Type of the requeste</param>
		/// <param name="ticks">Duration (in HiPerfTimer ticks) of the request</param>
		/// <param name="failure">True if this request was a failure</param>
		private void ProfilingUpdate(QueryType type, long ticks, bool failure)
		{
			if (!m_profEnabled) return;

			// A call counts as a freeze at 2 seconds or more for SELECT, and at 1 second or more
			// for any other type.
			bool freeze = (type == QueryType.Select) ? HiPerfTimer.GetDuration(ticks) >= DELAY_FREEZE_SELECT : HiPerfTimer.GetDuration(ticks) >= DELAY_FREEZE_OTHER;
			// The instance, per-type and global counters all receive the same time-of-day stamp.
			var clock = DateTime.Now.TimeOfDay;
			ProfilingLocal.Update(clock, ticks, failure, freeze);
			var index = (int)type;
			// The query type is used as an array index. Every QueryType value must therefore fall
			// in 0..9 to match the ten per-type counters.
			ProfilingLocalByTypes[index].Update(clock, ticks, failure, freeze);
			ProfilingGlobal.Update(clock, ticks, failure, freeze);
		}

		/// <summary>Reset profiling counters for this proxy instance</summary>
		public void ProfilingReset()
		{
			// While profiling is disabled, a reset does nothing. The counters are cleared when
			// profiling is re-enabled instead.
			if (!m_profEnabled) return;

			ProfilingLocal.Reset();
			foreach (var counter in this.ProfilingLocalByTypes)
			{
				counter.Reset();
			}
		}

		/// <summary>Enable/Disable profiling for this instance</summary>
		public bool ProfilingEnabled
		{
			get { return m_profEnabled; }
			set
			{
				if (value != m_profEnabled)
				{
					m_profEnabled = value;
					// Turning profiling back on clears this instance's counters, so they do not
					// mix with figures gathered before it was switched off.
					if (value) ProfilingReset();
				}

			}
		}

		/// <summary>Total number of requests ran on this instance</summary>
		public long RequestsCount => this.ProfilingLocal.Hits;

		/// <summary>Total count of failures on this instance</summary>
		public long FailuresCount => this.ProfilingLocal.Failures;

		/// <summary>Total count of slow requests on this instance</summary>
		public long FreezesCount => this.ProfilingLocal.Freezes;

		/// <summary>Total cumulated duration of slow requests on this instance</summary>
		public TimeSpan FreezesDuration => TimeSpan.FromTicks(this.ProfilingLocal.FreezesDuration);

		/// <summary>Total cumulated duration of all requests on this instance</summary>
		public TimeSpan TotalDuration => HiPerfTimer.GetDuration(this.ProfilingLocal.Duration);


		/// <summary>Duration of the last request on this instance</summary>
		public TimeSpan LastDuration => HiPerfTimer.GetDuration(this.ProfilingLocal.Last);

		/// <summary>Maximum duration of all request on this instance</summary>
		public TimeSpan MaxDuration => HiPerfTimer.GetDuration(this.ProfilingLocal.Max);

		/// <summary>Total number of requests ran on all instances</summary>
		public static long GlobalRequestsCount => ProfilingGlobal.Hits;

		/// <summary>Total count of failures on all instances</summary>
		public static long GlobalFailuresCount => ProfilingGlobal.Failures;

		/// <summary>Total count of slow requests on all instances</summary>
		public static long GlobalFreezesCount => ProfilingGlobal.Freezes;

		/// <summary>Total cumulated duration of all requests on all instances</summary>
		public static TimeSpan GlobalTotalDuration => HiPerfTimer.GetDuration(ProfilingGlobal.Duration);

		/// <summary>Duration of the last request on all instances</summary>
		public static TimeSpan GlobalLastDuration => HiPerfTimer.GetDuration(ProfilingGlobal.Last);

		/// <summary>Maximum duration of all requests on all instances</summary>
		public static TimeSpan GlobalMaxDuration => HiPerfTimer.GetDuration(ProfilingGlobal.Max);


		/// <summary>Refresh the connection settings from the config file (if any), the next time the connection will be Open</summary>
		/// <remarks>Will have no effect if the instance was not using a config file</remarks>
		public void Refresh()
		{
			//note: used by XSQL
			if (!m_fromConfig)
			{
				return;
			}
			// Clearing the type as well makes the next Type access reread dbmtype, which also
			// discards a detected subtype.
			m_connectionString = null;
			m_securedCnxString = null;
			m_dbmtype = SqlServerType.Invalid;
		}

		#endregion

		#region Connection and helpers...

		public string ConnectionString
		{
			get
			{
				// The string is built once and cached until Refresh or a setter clears it.
				// Config-backed values are not reread while the cache is set.
				return m_connectionString ??= SqlHelper.GetConnectionString(this.Type, this.Server, this.Port, this.Database, this.Login, this.Password, this.Options, this.UseSspiAuthentication, this.ConnectionTimeout, this.ApplicationName, this.Path);
			}
		}

		public string SecuredConnectionString
		{
			get
			{
				if (m_securedCnxString != null)
				{
					return m_securedCnxString;
				}

				switch (m_dbmtype.Family)
				{
					case SqlServerFamily.MSSQL:
						{
							m_securedCnxString =
								"mssql://" +
								(this.UseSspiAuthentication ? "" : this.Login + "@") +
								this.Server +
								(this.Port > 0 ? ":" + this.Port : String.Empty) +
								"/" +
								this.Database;
							break;
						}
					case SqlServerFamily.PostgreSQL:
						{
							m_securedCnxString =
								"pgsql://" +
								this.Login + "@" +
								this.Server +
								(this.Port > 0 ? ":" + this.Port : String.Empty) +
								"/" +
								this.Database;
							break;
						}
					case SqlServerFamily.SQLite:
						{
							m_securedCnxString =
								"sqlite://" +
								SqliteUtility.GetDatabasePath(this.Path, this.Database);
							break;
						}
					case SqlServerFamily.Oracle:
						{
							m_securedCnxString =
								"oracle://" +
								this.Login + "@" +
								this.Server +
								(this.Port > 0 ? ":" + this.Port : String.Empty) +
								"/" +
								this.Database;
							break;
						}
					default:
						{
							m_securedCnxString = $"dbtype={this.Type}{(String.IsNullOrEmpty(this.Server) ? String.Empty : "; server=" + this.Server)}{(String.IsNullOrEmpty(this.Path) ? String.Empty : "; path=" + this.Path)}; db={this.Database}; user={this.Login}; timeout={this.ConnectionTimeout}";
							break;
						}
				}

				return m_securedCnxString;
			}
		}

		public string ComputeDbPath()
		{
			if (this.Type.Family == SqlServerFamily.SQLite)
			{
				return SqliteUtility.GetDatabasePath(this.Path, this.Database);
			}
			throw new InvalidOperationException("Cannot determine database path for " + this.SecuredConnectionString);
		}

		/// <summary>Ouvre une connexion avec la base de connexion</summary>
		/// <param name="open">Si true, ouvre effectivement la connexion, sinon instantancie simplement l'objet sans ouvrir la connexion réelle</param>
		/// <returns>Connexion SQL déjà ouverte (si open vrai), ou pas (si open faux)</returns>
		/// <remarks>Ne pas oublier de libérer la connexion avec un Dispose, faute de quoi elle restera ouverte tant que le GC n'aura pas tout nettoyé.
		/// Il est IMPORTANT de ne pas garder une connexion ouverte trop longtemps, surtout sur Firebird!
		/// Il est PAS IMPORTANT d'utiliser un TransactionScope, que l'on considère comme plutôt dangereux dans les conditions normales d'utilisation.
		/// Il est RECOMMANDE d'utiliser la connection avec un using...</remarks>
		public DbConnection Connect(bool open)
		{
			try
			{
				// With open false, the connection is created but not opened. The caller owns it in
				// both cases.
				return open ? SqlHelper.OpenConnection(this.Type, this.ConnectionString) : SqlHelper.CreateConnection(this.Type, this.ConnectionString);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Non-fatal errors are logged with a message chosen by exception type and then
				// rethrown unchanged. Fatal errors pass through unlogged.
				LogConnectionErrorMessage(e);
				throw;
			}
		}

		/// <summary>Ouvre une connexion avec la base de connexion</summary>
		/// <param name="open">Si true, ouvre effectivement la connexion, sinon instantancie simplement l'objet sans ouvrir la connexion réelle</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Connexion SQL déjà ouverte (si open vrai), ou pas (si open faux)</returns>
		/// <remarks>Ne pas oublier de libérer la connexion avec un Dispose, faute de quoi elle restera ouverte tant que le GC n'aura pas tout nettoyé.
		/// Il est IMPORTANT de ne pas garder une connexion ouverte trop longtemps, surtout sur Firebird!
		/// Il est PAS IMPORTANT d'utiliser un TransactionScope, que l'on considère comme plutôt dangereux dans les conditions normales d'utilisation.
		/// Il est RECOMMANDE d'utiliser la connection avec un using...</remarks>
		public async Task<DbConnection> ConnectAsync(bool open, CancellationToken ct)
		{
			try
			{
				if (open)
				{
					return await SqlHelper.OpenConnectionAsync(this.Type, this.ConnectionString, ct);
				}
				else
				{
					return SqlHelper.CreateConnection(this.Type, this.ConnectionString);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				LogConnectionErrorMessage(e);
				throw;
			}
		}

		/// <summary>
		/// The message is chosen from the exception type. The server is described through
		/// SecuredConnectionString.
		/// </summary>
		private void LogConnectionErrorMessage(Exception error)
		{
			if (error is SqlException exSql)
			{
				string message = MsSqlUtility.GetFriendlyConnectErrorMessage(exSql, this.Database, this.Login, this.SecuredConnectionString);
				if (!String.IsNullOrEmpty(message))
				{
					Sioux.Fatal(message);
				}
				else
				{
					Sioux.Fatal($"Failed to connect to the MSSQL server at {this.SecuredConnectionString}: {MsSqlUtility.FormatExceptionMessage(exSql)}");
				}
			}
			else if (error is OdbcException odbc)
			{
				if (odbc.Errors != null && odbc.Errors.Count > 0)
				{
					// Only the first ODBC error's native code selects the message. Codes not
					// listed here get the generic text.
					var code = odbc.Errors[0].NativeError;
					switch (code)
					{
						case 17: //MySQL
						case 2003:
							{
								Sioux.Fatal($"Failed to connect to the ODBC database server at {this.SecuredConnectionString}: {SqlHelper.FormatOdbcExceptionMessage(odbc)}");
								break;
							}
						case 18456:
						case 1045:
							{
								Sioux.Fatal($"Database login or password invalid at {this.SecuredConnectionString} (ODBC): {SqlHelper.FormatOdbcExceptionMessage(odbc)}");
								break;
							}
						case 4060:
						case 1044:
							{
								Sioux.Fatal($"Failed to connect to the ODBC database '{this.Database}' at {this.SecuredConnectionString}: {SqlHelper.FormatOdbcExceptionMessage(odbc)}");
								break;
							}
						default:
							{
								Sioux.Fatal($"Failed to connect to the ODBC database at {this.SecuredConnectionString}: {SqlHelper.FormatOdbcExceptionMessage(odbc)}");
								break;
							}
					}
				}
				else
				{
					Sioux.Fatal($"Failed to connect to the ODBC database at {this.SecuredConnectionString}: {SqlHelper.FormatOdbcExceptionMessage(odbc)}");
				}
			}
			else
			{
				var sbInner = new StringBuilder();
				if (error.InnerException != null)
				{
					sbInner.Append(" || InnerException : ").Append(SqlHelper.GetErrorMessage(error.InnerException));
				}
				Sioux.Fatal($"Internal error while connecting to database {this.SecuredConnectionString}: {SqlHelper.GetErrorMessage(error)}{sbInner}", error);
			}
		}

		/// <summary>Crée une nouvelle transaction sur une connexion existante</summary>
		/// <param name="cnx">Connexion ouverte sur laquelle on va démarrer une nouvelle transaction</param>
		/// <param name="isolationLevel">Niveau d'isolation de la transaction</param>
		/// <returns>Nouvelle transaction, en cours ou pas (il faut appeler la méthode Begin())</returns>
		public DbTransaction CreateNewTransaction(DbConnection cnx, IsolationLevel isolationLevel)
		{
			Contract.NotNull(cnx, nameof(cnx));
			return cnx.BeginTransaction(isolationLevel);
		}

		/// <summary>Check if the connection is okay and the the database is available</summary>
		/// <remarks>
		/// <para>If the operation fails for any reason (SQL server not running, wrong login/password, ...), an error will be logged and the original exception re-thrown.</para>
		/// <para>If successful, and the <see cref="AutoDetectServerType"/> property is true, the <see cref="Type"/> property will be updated to reflect the specific sub type.</para>
		/// <para>Note: if you are doing other operations after, it is recommended to use <see cref="PerformDBChecks"/> instead!</para>
		/// </remarks>
		/// <exception cref="System.Exception">Si le test de la connexion a échoué</exception>
		public void CheckConnection()
		{
			using (var cnx = Connect(true))
			{
				try
				{
					// query the version
					var version = SqlHelper.GetServerVersion(cnx);
					// Detection runs at most once per instance on this path.
					// DetectServerSubType(cnx) forces a fresh detection.
					if (version != null && m_autoDetectSubType && !m_hasDetectedSubType)
					{
						// save for later
						m_serverVersion = version;
						DetectServerSubType(version);
					}
				}
				catch (Exception)
				{
					// Lorsque SQL Server voit que sa base de données est "indisponible", il ferme les connexions en attente dans le pool, mais comme il n’a pas de notification
					// périodique, il ne fait ça qu’à la demande. En pratique, ça veut dire que lorsque vous obtenez une connexion depuis ADO.NET, l’objet connexion
					// peut penser que la connexion est ouverte, mais en fait sur le serveur la connexion n’est plus ouverte.
					if (cnx is SqlConnection sqlc)
					{
						// Pour lutter contre ça, il faut toujours nettoyer les pools ADO.NET lorsqu’une connexion SQL Server dysfonctionne
						// (il n’y a pas tout un tas d’ambigüité dans les exceptions rattrapées lorsqu’un problème arrive). Il suffit simplement de faire ce code:
						if (Sioux.IsDebug)
						{
							Sioux.Debug("Clearing SQL Server connection pool for " + SecuredConnectionString + " ...");
						}
						// The pool is cleared only for SqlConnection; other providers just
						// rethrow. Failures inside Connect itself occur outside this try, so they
						// are logged but do not clear the pool.
						SqlConnection.ClearPool(sqlc);
						if (Sioux.IsInfo)
						{
							Sioux.Info("SQL Server Connection Pool cleared for " + SecuredConnectionString);
						}
					}
					// A bare throw keeps the original stack trace.
					throw;
				}
			}
		}

		/// <summary>Determines if the version of the database instance is deprecated</summary>
		/// <remarks>Call <see cref="PerformDBChecks"/> for this attribute to be computed</remarks>
		public bool IsVersionDeprecated => m_isVersionDeprecated;

		#endregion

		#region Query creation helpers...

		/// <summary>Crée un nouveau SELECT</summary>
		public SqlSelectQuery CreateSelectQuery(string fields, string tableName)
		{
			return new SqlSelectQuery(this.Type, fields, tableName, this);
		}

		/// <summary>Crée un nouveau SELECT</summary>
		public SqlSelectQuery CreateSelectQuery(string[] fields, string tableName)
		{
			Contract.NotNullOrEmpty(fields, nameof(fields));
			// Field names are joined with ", " exactly as given and are not quoted here.
			return new SqlSelectQuery(this.Type, String.Join(", ", fields), tableName, this);
		}

		/// <summary>Crée un nouveau INSERT</summary>
		public SqlInsertQuery CreateInsertQuery(string into)
		{
			return new SqlInsertQuery(this.Type, into, this);
		}

		/// <summary>Crée un nouveau INSERT multiple</summary>
		/// <param name="into">Nom de la table</param>
		public SqlMultipleInsertQuery CreateMultipleInsertQuery(string into)
		{
			return new SqlMultipleInsertQuery(this.Type, into, this);
		}

		/// <summary>Crée un nouveau UPDATE</summary>
		public SqlUpdateQuery CreateUpdateQuery(string tableName)
		{
			return new SqlUpdateQuery(this.Type, tableName, this);
		}

		/// <summary>Crée un nouveau DELETE</summary>
		public SqlDeleteQuery CreateDeleteQuery(string tableName)
		{
			return new SqlDeleteQuery(this.Type, tableName, this);
		}

		/// <summary>Crée un SQL personnalisé (sans échappage des données)</summary>
		public SqlRawQuery CreateRawQuery(string text)
		{
			// The text is passed through unchanged, with no escaping.
			return new SqlRawQuery(this.Type, text, this);
		}

		/// <summary>Crée un SQL personnalisé (sans échappage des données)</summary>
		public SqlRawQuery CreateRawQuery(StringBuilder text)
		{
			return new SqlRawQuery(this.Type, text, this);
		}

		#endregion

		#region Query with specialized EntityTable...

		/// <summary>Crée un INSERT vers une table modélisée</summary>
		/// <param name="table">Description de la table</param>
		public SqlInsertQuery CreateInsertQuery(IEntitySqlStore table)
		{
			Contract.NotNull(table, nameof(table), "Cannot create INSERT query because the specified EntityTable is null!");
			return new SqlInsertQuery(this.Type, table.TableName, this);
		}

		/// <summary>Crée un INSERT multiple vers une table modélisée</summary>
		/// <param name="table">Description de la table</param>
		public SqlMultipleInsertQuery CreateMultipleInsertQuery(IEntitySqlStore table)
		{
			Contract.NotNull(table, nameof(table), "Cannot create INSERT multiple query because the specified EntityTable is null!");
			return new SqlMultipleInsertQuery(this.Type, table.TableName, this);
		}

		/// <summary>Crée un SELECT depuis une table modélisée</summary>
		/// <param name="fields">Liste des champs</param>
		/// <param name="table">Description de la table</param>
		public SqlSelectQuery CreateSelectQuery(string fields, IEntitySqlStore table)
		{
			Contract.NotNull(table, nameof(table), "Cannot create SELECT query because the specified EntityTable is null!");
			return new SqlSelectQuery(this.Type, fields, table.TableName, this);
		}

		/// <summary>Crée un SELECT depuis une table modélisée</summary>
		/// <param name="fields">Liste des champs</param>
		/// <param name="table">Description de la table</param>
		public SqlSelectQuery CreateSelectQuery(string[] fields, IEntitySqlStore table)
		{
			Contract.NotNull(table, nameof(table), "Cannot create SELECT query because the specified EntityTable is null!");
			// Field names are joined as given, and the table name comes from the store.
			return new SqlSelectQuery(this.Type, String.Join(", ", fields), table.TableName, this);
		}

		/// <summary>Crée un UPDATE sur une table modélisée</summary>
		/// <param name="table">Description de la table</param>
		public SqlUpdateQuery CreateUpdateQuery(IEntitySqlStore table)
		{
			Contract.NotNull(table, nameof(table), "Cannot create UPDATE query because the specified EntityTable is null!");
			return new SqlUpdateQuery(this.Type, table.TableName, this);
		}

		/// <summary>Crée un DELETE sur une table modélisée</summary>
		/// <param name="table">Description de la table</param>
		public SqlDeleteQuery CreateDeleteQuery(IEntitySqlStore table)
		{
			Contract.NotNull(table, nameof(table), "Cannot create DELETE query because the specified EntityTable is null!");
			return new SqlDeleteQuery(this.Type, table.TableName, this);
		}

		/// <summary>Crée un DELETE sur plusieurs table modélisée</summary>
		/// <param name="tables">Tables concernées par ce delete</param>
		/// <returns>SQL DELETE</returns>
		public SqlDeleteQuery CreateDeleteQuery(params IEntitySqlStore[] tables)
		{
			Contract.NotNull(tables, nameof(tables));
			// All table names are joined into one comma-separated list. A null element throws when
			// its TableName is read.
			return new SqlDeleteQuery(this.Type, string.Join(", ", tables.Select((table) => table.TableName)), this);
		}

		#endregion

		#region Utility queries

		public SqlRawQuery GetLastIdentityQuery(string tableName, string primaryKey)
		{
			return CreateRawQuery(SqlHelper.KeywordLastIdentity(Type, tableName, primaryKey));
		}

		#endregion

		#region By ISqlQuery instance...

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		[Obsolete("Use ExecuteReader(query, CommandBehavior) to specify explicitly the behavior options!")]
		public DbDataReader ExecuteReader(ISqlQuery query)
		{
			return ExecuteReader(query, null, null, CommandBehavior.CloseConnection);
		}

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public DbDataReader ExecuteReader(ISqlQuery query, DbTransaction transaction)
		{
			return ExecuteReader(query, null, transaction, CommandBehavior.Default);
		}

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="behavior">Spécifie le comportement de la commande</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public DbDataReader ExecuteReader(ISqlQuery query, CommandBehavior behavior)
		{
			return ExecuteReader(query, null, null, behavior);
		}

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <param name="behavior">Spécifie le comport</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public DbDataReader ExecuteReader(ISqlQuery query, DbTransaction transaction, CommandBehavior behavior)
		{
			Contract.NotNull(query, nameof(query));
			return ExecuteReader(query, null, transaction, behavior);
		}

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="cnx">Si non nulle, la connexion sur laquelle se placer</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <param name="behavior">Spécifie le comport</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public DbDataReader ExecuteReader(ISqlQuery query, DbConnection cnx, DbTransaction transaction, CommandBehavior behavior)
		{
			Contract.NotNull(query, nameof(query));
			// Only SELECT and EXEC are accepted, because the result is handed back as a reader.
			if (query.QueryType != QueryType.Select && query.QueryType != QueryType.Exec)
			{
				throw new InvalidOperationException("Only SELECT or EXECUTE requests are allowed!");
			}
			var sql = query.ToString();

			// A connection is chosen in this order: the explicit one, then the transaction's, then
			// a newly opened one.
			bool owner = false;
			if (cnx == null) cnx = transaction?.Connection;
			if (cnx == null)
			{
				cnx = Connect(true);
				owner = true;
				// The new connection belongs to the reader. CloseConnection closes it when the
				// reader is disposed, so the caller must dispose the reader.
				behavior |= CommandBehavior.CloseConnection;
			}
			// Timing starts after connecting, so reader durations exclude connect time.
			// ExecuteNonQuery and ExecuteScalar include it.
			var ticks = HiPerfTimer.Ticks;
			DbDataReader reader = null;
			try
			{
				reader = SqlHelper.ExecuteReader(cnx, sql, this.CommandTimeout, transaction, behavior);
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, false);
				return reader;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, true);
				if (Sioux.IsProfile) Sioux.Profile($"SQL ERROR [{query.QueryType}] {e.Message}: {sql}");
				// reader is set only after SqlHelper returns. It is non-null here only if the
				// failure came after that point.
				reader?.Dispose();
				if (owner) cnx.Dispose();
				throw;
			}
		}

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="behavior">Spécifie le comportement de la commande</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public Task<DbDataReader> ExecuteReaderAsync(ISqlQuery query, CommandBehavior behavior, CancellationToken ct)
		{
			return ExecuteReaderAsync(query, null, null, behavior, ct);
		}

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <param name="behavior">Spécifie le comport</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public Task<DbDataReader> ExecuteReaderAsync(ISqlQuery query, DbTransaction transaction, CommandBehavior behavior, CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));
			return ExecuteReaderAsync(query, null, transaction, behavior, ct);
		}

		/// <summary>Execute un SELECT</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="cnx">Si non nulle, la connexion sur laquelle se placer</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <param name="behavior">Spécifie le comport</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public async Task<DbDataReader> ExecuteReaderAsync(ISqlQuery query, DbConnection cnx, DbTransaction transaction, CommandBehavior behavior, CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));
			if (query.QueryType != QueryType.Select && query.QueryType != QueryType.Exec)
			{
				throw new InvalidOperationException("Only SELECT or EXECUTE requests are allowed!");
			}
			var sql = query.ToString();

			// Cancellation is checked before any connection is opened.
			ct.ThrowIfCancellationRequested();

			bool owner = false;
			if (cnx == null) cnx = transaction?.Connection;
			if (cnx == null)
			{
				cnx = await ConnectAsync(true, ct);
				owner = true;
				behavior |= CommandBehavior.CloseConnection;
			}

			var ticks = HiPerfTimer.Ticks;
			DbDataReader reader = null;
			try
			{
				reader = await SqlHelper.ExecuteReaderAsync(cnx, sql, this.CommandTimeout, transaction, null, behavior, ct);
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, false);
				return reader;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, true);
				if (Sioux.IsProfile) Sioux.Profile($"SQL ERROR [{query.QueryType}] {e.Message}: {sql}");
				reader?.Dispose();
				if (owner) cnx.Dispose();
				throw;
			}
		}

		/// <summary>Execute un SELECT avec des paramètres</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="parameters">Liste des paramètres</param>
		/// <returns>Curseur sur les données retournées par le SELECT</returns>
		/// <returns>
		/// <para>Il ne faut pas de proposer de connexion explicitement car le curseur peut l'utiliser longtemps, et donc si cela est fait dans une transaction, la connection est foutue pour le reste! Donc ici, on ouvre une nouvelle connexion dédiée, et celle-ci est fermée par le curseur lorsque le <see cref="System.Data.Common.DbDataReader" /> sera liberée.</para>
		/// <para>IMPORTANT: Ne PAS OUBLIER D'UTILISER using ou de g'appeler DISPOSE</para>
		/// </returns>
		public DbDataReader ExecuteCustomReader(string query, Dictionary<string, object> parameters)
		{
			DbDataReader reader = null;
			DbConnection cnx = null;
			try
			{
				// This path is not profiled. The connection is opened here and closed together
				// with the reader.
				cnx = Connect(true);
				reader = SqlHelper.ExecuteReader(cnx, query, this.CommandTimeout, null, parameters, CommandBehavior.CloseConnection);
				return reader;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsProfile) Sioux.Profile("SQL ERROR [Custom Query] " + e.Message + ": " + query);
				reader?.Dispose();
				cnx?.Dispose();
				throw;
			}
		}

		/// <summary>Exécute un SQL</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Nombre de lignes affectées</returns>
		public int ExecuteNonQuery(ISqlQuery query, DbTransaction transaction = null)
		{
			return ExecuteNonQuery(query, null, transaction);
		}

		/// <summary>Exécute un SQL</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="cnx">Si non nulle, la connexion sur laquelle se placer</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Nombre de lignes affectées</returns>
		public int ExecuteNonQuery(ISqlQuery query, DbConnection cnx, DbTransaction transaction)
		{
			Contract.NotNull(query, nameof(query));
			var sql = query.ToString();
			// Ticks start before connecting, so connect time counts in the recorded duration.
			var ticks = HiPerfTimer.Ticks;
			// The proxy owns the connection only when neither cnx nor transaction is given, and
			// only then disposes it. A transaction's connection is left open for the caller.
			var owner = cnx == null && transaction == null;

			try
			{
				if (cnx == null) cnx = transaction == null ? Connect(true) : transaction.Connection;
				var result = SqlHelper.ExecuteNonQuery(cnx, sql, this.CommandTimeout, transaction);
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, false);
				return result;
			}
			catch
			{
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, true);
				if (Sioux.IsProfile) Sioux.Profile($"SQL ERROR [{query.QueryType}]: {sql}");
				throw;
			}
			finally
			{
				if (cnx != null && owner)
				{
					cnx.Dispose();
				}
			}
		}

		/// <summary>Exécute un SQL</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Nombre de lignes affectées</returns>
		public Task<int> ExecuteNonQueryAsync(ISqlQuery query, CancellationToken ct)
		{
			return ExecuteNonQueryAsync(query, null, null, ct);
		}

		/// <summary>Exécute un SQL</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Nombre de lignes affectées</returns>
		public Task<int> ExecuteNonQueryAsync(ISqlQuery query, DbTransaction transaction, CancellationToken ct)
		{
			return ExecuteNonQueryAsync(query, null, transaction, ct);
		}

		/// <summary>Exécute un SQL</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="cnx">Si non nulle, la connexion sur laquelle se placer</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Nombre de lignes affectées</returns>
		public async Task<int> ExecuteNonQueryAsync(ISqlQuery query, DbConnection cnx, DbTransaction transaction, CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));
			var sql = query.ToString();

			ct.ThrowIfCancellationRequested();

			var ticks = HiPerfTimer.Ticks;
			var owner = cnx == null && transaction == null;

			try
			{
				if (cnx == null) cnx = transaction == null ? await ConnectAsync(true, ct).ConfigureAwait(false) : transaction.Connection;
				var result = await SqlHelper.ExecuteNonQueryAsync(cnx, sql, this.CommandTimeout, transaction, ct);
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, false);
				return result;
			}
			catch
			{
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, true);
				if (Sioux.IsProfile) Sioux.Profile($"SQL ERROR [{query.QueryType}]: {sql}");
				throw;
			}
			finally
			{
				if (cnx != null && owner)
				{
					cnx.Dispose();
				}
			}
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <returns>Premier champ de la première ligne retourné</returns>
		public object ExecuteScalar(ISqlQuery query)
		{
			return ExecuteScalar(query, null, null);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Premier champ de la première ligne retourné</returns>
		public Task<object> ExecuteScalarAsync(ISqlQuery query, CancellationToken ct)
		{
			return ExecuteScalarAsync(query, null, null, ct);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="defaultValue">Valeur retournée en cas d'erreur ou si le résultat est null</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Premier champ de la première ligne retourné, ou valeur par défaut (0) sinon</returns>
		public int ExecuteScalarInt32(ISqlQuery query, int defaultValue = 0, DbTransaction transaction = null)
		{
			// Query errors still throw. defaultValue only replaces a result the conversion cannot
			// use.
			return SqlHelper.ObjectToInt(ExecuteScalar(query, transaction), defaultValue);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="defaultValue">Valeur retournée en cas d'erreur ou si le résultat est null</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Premier champ de la première ligne retourné, ou valeur par défaut (0) sinon</returns>
		public long ExecuteScalarInt64(ISqlQuery query, long defaultValue = 0, DbTransaction transaction = null)
		{
			return SqlHelper.ObjectToLong(ExecuteScalar(query, transaction), defaultValue);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="defaultValue">Valeur retournée en cas d'erreur ou si le résultat est null</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Premier champ de la première ligne retourné, ou valeur par défaut (0) sinon</returns>
		public float ExecuteScalarFloat(ISqlQuery query, float defaultValue = 0f, DbTransaction transaction = null)
		{
			return SqlHelper.ObjectToFloat(ExecuteScalar(query, transaction), defaultValue);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="defaultValue">Valeur retournée en cas d'erreur ou si le résultat est null</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Premier champ de la première ligne retourné, ou valeur par défaut (0) sinon</returns>
		public double ExecuteScalarDouble(ISqlQuery query, double defaultValue = 0, DbTransaction transaction = null)
		{
			return SqlHelper.ObjectToDouble(ExecuteScalar(query, transaction), defaultValue);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Premier champ de la première ligne retourné</returns>
		public object ExecuteScalar(ISqlQuery query, DbTransaction transaction)
		{
			return ExecuteScalar(query, null, transaction);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="cnx">Si non nulle, la connexion sur laquelle se placer</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Premier champ de la première ligne retourné</returns>
		public object ExecuteScalar(ISqlQuery query, DbConnection cnx, DbTransaction transaction)
		{
			Contract.NotNull(query, nameof(query));
			var sql = query.ToString();
			var ticks = HiPerfTimer.Ticks;
			var owner = cnx == null && transaction == null;
			try
			{
				if (cnx == null) cnx = transaction == null ? Connect(true) : transaction.Connection;
				var result = SqlHelper.ExecuteScalar(cnx, sql, this.CommandTimeout, transaction);
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, false);
				return result;
			}
			catch
			{
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, true);
				if (Sioux.IsProfile) Sioux.Profile($"SQL ERROR [{query.QueryType}]: {sql}");
				throw;
			}
			finally
			{
				if (cnx != null && owner)
				{
					cnx.Dispose();
				}
			}
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="cnx">Si non nulle, la connexion sur laquelle se placer</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <param name="ct">Token d'annulation qui peut être utilisé pour annuler le request</param>
		/// <returns>Premier champ de la première ligne retourné</returns>
		public async Task<object> ExecuteScalarAsync(ISqlQuery query, DbConnection cnx, DbTransaction transaction, CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));

			ct.ThrowIfCancellationRequested();

			var sql = query.ToString();
			var ticks = HiPerfTimer.Ticks;
			var owner = cnx == null && transaction == null;
			try
			{
				if (cnx == null) cnx = transaction == null ? await ConnectAsync(true, ct).ConfigureAwait(false) : transaction.Connection;
				var result = await SqlHelper.ExecuteScalarAsync(cnx, sql, this.CommandTimeout, transaction, ct).ConfigureAwait(false);
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, false);
				return result;
			}
			catch
			{
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, true);
				if (Sioux.IsProfile) Sioux.Profile($"SQL ERROR [{query.QueryType}]: {sql}");
				throw;
			}
			finally
			{
				if (cnx != null && owner)
				{
					cnx.Dispose();
				}
			}
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne, puis execute une seconde requête</summary>
		/// <param name="query1">Première requête</param>
		/// <param name="query2">Seconde requête</param>
		/// <returns>Premier champ de la première ligne retourné par la première requête, ou null</returns>
		public object ExecuteNonQueryThenScalar(ISqlQuery query1, ISqlQuery query2)
		{
			return ExecuteNonQueryThenScalar(query1, query2, null);
		}

		/// <summary>Execute une requête et retourne le résultat du premier champ de la première ligne, puis execute une seconde requête</summary>
		/// <param name="query1">Première requête</param>
		/// <param name="query2">Seconde requête</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Premier champ de la première ligne retourné par la première requête, ou null</returns>
		public object ExecuteNonQueryThenScalar(ISqlQuery query1, ISqlQuery query2, DbTransaction transaction)
		{
			Contract.NotNull(query1, nameof(query1));
			Contract.NotNull(query2, nameof(query2));

			var sql1 = query1.ToString();
			var sql2 = query2.ToString();
			var ticks = HiPerfTimer.Ticks;
			DbConnection cnx = null;

			try
			{
				cnx = transaction == null ? Connect(true) : transaction.Connection;
				object result = SqlHelper.ExecuteNonQueryThenScalar(cnx, this.Type, sql1, sql2, this.CommandTimeout, transaction);
				// A null result is counted as a failure in the statistics but is still returned
				// normally. Only query1's type is used to profile both queries.
				ProfilingUpdate(query1.QueryType, HiPerfTimer.Ticks - ticks, result == null);
				return result;
			}
			catch
			{
				ProfilingUpdate(query1.QueryType, HiPerfTimer.Ticks - ticks, true);
				throw;
			}
			finally
			{
				// The connection is disposed whenever no transaction was given, because it was
				// opened here.
				if (cnx != null && transaction == null)
				{
					cnx.Dispose();
				}
			}
		}

		/// <summary>Execute une requête et retourne le ou les tables résultats</summary>
		/// <param name="query">Commande SQL</param>
		/// <returns>Table unique ou collection des tables résultantes</returns>
		public DataSet ExecuteDataSet(ISqlQuery query)
		{
			return ExecuteDataSet(query, null, null);
		}

		/// <summary>Execute une requête et retourne le ou les tables résultats</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Table unique ou collection des tables résultantes</returns>
		public DataSet ExecuteDataSet(ISqlQuery query, DbTransaction transaction)
		{
			return ExecuteDataSet(query, null, transaction);
		}

		/// <summary>Execute une requête et retourne le ou les tables résultats</summary>
		/// <param name="query">Commande SQL</param>
		/// <param name="cnx">Si non nulle, la connexion sur laquelle se placer</param>
		/// <param name="transaction">Si non nulle, la transaction sur laquelle se placer</param>
		/// <returns>Table unique ou collection des tables résultantes</returns>
		public DataSet ExecuteDataSet(ISqlQuery query, DbConnection cnx, DbTransaction transaction)
		{
			Contract.NotNull(query, nameof(query));
			var sql = query.ToString();
			var ticks = HiPerfTimer.Ticks;
			var owner = cnx == null && transaction == null;

			try
			{
				// Connect(false) passes an unopened connection to SqlHelper.ExecuteDataSet. The
				// finally block disposes it when owned.
				if (cnx == null) cnx = transaction == null ? Connect(false) : transaction.Connection;
				var result = SqlHelper.ExecuteDataSet(cnx, sql, this.CommandTimeout, transaction);
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, false);
				return result;
			}
			catch
			{
				ProfilingUpdate(query.QueryType, HiPerfTimer.Ticks - ticks, true);
				if (Sioux.IsProfile) Sioux.Profile($"SQL ERROR [{query.QueryType}]: {sql}");
				throw;
			}
			finally
			{
				if (cnx != null && owner)
				{
					cnx.Dispose();
				}
			}
		}

		#endregion

		#region Checks...

		/// <summary>Indique si une table est conforme aux champs fournies</summary>
		public enum CheckTableResult
		{
			Unknown,
			/// <summary>Table conforme</summary>
			Success,
			/// <summary>Erreur</summary>
			Error,
			/// <summary>Table non trouvée</summary>
			NotFound,
			/// <summary>La table n'est pas vide et ne possède pas certaines des champs</summary>
			PartialMissingFields,
			/// <summary>La table n'est pas vide et possède d'autres champs que ceux spécifiés</summary>
			PartialExtraFields,
			/// <summary>Le premier champs n'est pas un identity, bien qu'il soit indiqué comme tel</summary>
			MissingIdentityField,
			/// <summary>Un ou plusieurs champs sont invalides</summary>
			InvalidFields,
			/// <summary>La table n'est pas conforme, et aucun des champs de recouvrent</summary>
			TotallyDifferent,

			// the statistics' check of their tables names each result as it reports it
			TableMissing = NotFound,
			TableObsoleteSchema = PartialMissingFields,
			TableHasExtraColumns = PartialExtraFields,
			TablePrimaryKeyIncorrect = MissingIdentityField,
			TableAnyColumnsIncorrect = InvalidFields,
			TableCompletelyIncorrect = TotallyDifferent
		}

		/// <summary>Indique le résultat d'un test de vérification d'une table</summary>
		/// <param name="cnx">Connexion SQL déjà ouverte</param>
		/// <param name="table">Nom de la table</param>
		/// <param name="fields">Liste des champs qui doivent être présent dans l'ordre</param>
		/// <param name="firstIsIdentity">Si true, le premier champ doit être un autoincrement</param>
		/// <param name="missingFields">Liste des champs manquants</param>
		/// <param name="extraFields">Liste des champs supplémentaires</param>
		/// <param name="invalidFields">Liste des champs invalides</param>
		/// <param name="detectedVersion">Server version (if detected)</param>
		/// <returns>Indique si la table est conforme aux champs fournis. Dans ce cas, missing et extra fields sont null.</returns>
		public CheckTableResult CheckTable(DbConnection cnx, string table, string[] fields, bool firstIsIdentity, out List<string> missingFields, out List<string> extraFields, out List<string> invalidFields, Version detectedVersion)
		{
			Contract.NotNullOrEmpty(table, nameof(table));
			Contract.NotNullOrEmpty(fields, nameof(fields));

			missingFields = null;
			extraFields = null;
			invalidFields = null;
			var dbmtype = this.Type;

			// SQLite is looked up through sqlite_master instead of INFORMATION_SCHEMA. A
			// SchemaOnly read of SELECT * then yields its columns without fetching rows. Only
			// names are compared on this path, because every offset except the name is -1.
			if (dbmtype.IsSQLite)
			{
				var query = CreateSelectQuery("sql", "sqlite_master");
				query.AddWhereEQ("type", "table", ignoreCase: true);
				query.AddWhereEQ("tbl_name", table, ignoreCase: true);
				// A null sql text means no table of that name exists.
				var sql = AsString(ExecuteScalar(query, cnx, null));
				if (sql == null) return CheckTableResult.NotFound;

				query = CreateSelectQuery("*", table);

				using (var reader = ExecuteReader(query, cnx, null, CommandBehavior.SchemaOnly))
				using (var schema = reader.GetSchemaTable())
				{
					if (schema == null) return CheckTableResult.NotFound;
					return CheckTableCompareFields(schema, 0, -1, -1, -1, fields, firstIsIdentity, out missingFields, out extraFields, out invalidFields);
				}
			}
			else
			{
				// The first three selected columns are name, type and nullability at positions 0,
				// 1 and 2. The identity flag, when added, is position 3, matching the offsets
				// passed to the comparison below.
				var columns = "COLUMN_NAME, DATA_TYPE, IS_NULLABLE";
				bool hasIdentity = true;
				dbmtype = this.Type;
				if (dbmtype.IsMSSQL)
				{
					// For MSSQL, the IsIdentity column property is computed from the
					// schema-qualified table name.
					columns += ", COLUMNPROPERTY(OBJECT_ID(QUOTENAME(TABLE_SCHEMA)+'.'+QUOTENAME(TABLE_NAME)), COLUMN_NAME, 'IsIdentity') as 'IS_IDENTITY'";
				}
				else if (dbmtype.IsPostgreSQL)
				{
					// For PostgreSQL, a column whose default starts with nextval( counts as
					// identity, which covers serial columns.
					columns += ", (CASE WHEN COLUMN_DEFAULT LIKE 'nextval(%)' THEN 'YES' ELSE 'NO' END) AS IS_IDENTITY";
				}
				else
				{
					// Other servers provide no identity flag, so firstIsIdentity has no effect for
					// them.
					hasIdentity = false;
				}

				var q = CreateSelectQuery(columns, "INFORMATION_SCHEMA.COLUMNS");
				q.AddWhereEQ("TABLE_NAME", table, ignoreCase: true);
				// Ordering by ORDINAL_POSITION is required because the comparison is positional.
				q.OrderBy = "ORDINAL_POSITION";
				ISqlQuery query = q;

				DataSet result = null;
				try
				{
					result = ExecuteDataSet(query, cnx, null);
					// A missing result table is reported as NotFound. A table with no columns
					// reaches the comparison and also returns NotFound there.
					if (result.Tables.Count == 0)
					{
						return CheckTableResult.NotFound;
					}

					return CheckTableCompareFields(result.Tables[0], 0, 1, 2, hasIdentity ? 3 : -1, fields, firstIsIdentity, out missingFields, out extraFields, out invalidFields);
				}
				finally
				{
					result?.Dispose();
				}
			}
		}

		/// <summary>
		/// Compares the actual columns, in position order, against the expected names. The offsets
		/// select the name, type, nullable and identity columns of the schema table, and -1 means
		/// that column is absent. Only offsetName and offsetIdentity are read here.
		/// </summary>
		private static CheckTableResult CheckTableCompareFields(DataTable tableSchema, int offsetName, int offsetType, int offsetNullable, int offsetIdentity, string[] listFields, bool firstIsIdentity, out List<string> missingFields, out List<string> extraFields, out List<string> invalidFields)
		{
			var rows = tableSchema.Rows;
			missingFields = null;
			extraFields = null;
			invalidFields = null;

			// Compare le nombre de champs. S'il ne sont pas identiques, alors la requête retournée est différente
			int nbRows = rows.Count;
			// An empty schema means no columns were found. This is reported as NotFound, with
			// every expected name listed as missing.
			if (nbRows == 0)
			{
				missingFields = new List<string>(listFields);
				return CheckTableResult.NotFound;
			}

			// premier champ correspond ?
			if (AsString(rows[0][offsetName]).IndexOf(listFields[0], StringComparison.OrdinalIgnoreCase) < 0)
			{
				missingFields = [ ..listFields ];
				extraFields = new List<string>(rows.Count);
				foreach (DataRow row in rows)
				{
					extraFields.Add(AsString(row[offsetName]));
				}
				invalidFields = new List<string>(0);
				return CheckTableResult.TotallyDifferent;
			}

			// When there are fewer columns than expected, a name counts as present only at its own
			// position. With expected Id, Name, Date and actual Id, Name, the missing list is
			// Date. A name found at a shifted position still counts as missing.
			if (nbRows < listFields.Length)
			{
				// liste des champs manquants
				missingFields = new List<string>(listFields);
				for (int i = 0; i < nbRows; i++)
				{
					var value = AsString(rows[i][offsetName]);
					if (String.Equals(listFields[i], value, StringComparison.OrdinalIgnoreCase))
					{
						missingFields.Remove(listFields[i]);
					}
				}
				return CheckTableResult.PartialMissingFields;
			}
			// When there are more columns than expected, the extras are the columns past the
			// expected count. missingFields still lists any expected name not found at its own
			// position. With expected Id, Name and actual Id, Name, Date, the extras are Date and
			// the missing list is empty.
			if (nbRows > listFields.Length)
			{
				// liste des champs en trop
				missingFields = new List<string>(listFields);
				for (int i = 0; i < listFields.Length; i++)
				{
					var value = AsString(rows[i][offsetName]);
					if (String.Equals(listFields[i], value, StringComparison.OrdinalIgnoreCase))
					{
						missingFields.Remove(listFields[i]);
					}
				}
				extraFields = new List<string>();
				for (int i = listFields.Length; i < nbRows; i++)
				{
					extraFields.Add(AsString(rows[i][offsetName]));
				}
				return CheckTableResult.PartialExtraFields;
			}

			// compare les champs un par un
			bool different = false;
			// When the counts match, each mismatch goes into both lists. Expected Id, Name against
			// actual Id, Label gives extra Label and missing Name, which is reported as
			// PartialExtraFields below.
			for (int i = 0; i < nbRows; i++)
			{
				var value = AsString(rows[i][offsetName]);
				if (!String.Equals(listFields[i], value, StringComparison.OrdinalIgnoreCase))
				{
					different = true;
					if (extraFields == null) extraFields = new List<string>();
					extraFields.Add(value);
					if (missingFields == null) missingFields = new List<string>();
					missingFields.Add(listFields[i]);
				}
			}

			// Identity is checked on the first column only, and only when the schema query
			// supplied an identity column. The text is read as a boolean with false as the
			// fallback, so a null value counts as not identity.
			if (firstIsIdentity && offsetIdentity >= 0)
			{
				if (!AsString(rows[0][offsetIdentity]).ToBoolean(false))
				{
					if (invalidFields == null) invalidFields = new List<string>();
					invalidFields.Add(listFields[0]);
					// MissingIdentityField is returned only when all names match. Otherwise the
					// name mismatch wins, and the identity problem shows only in invalidFields.
					if (!different)
					{
						return CheckTableResult.MissingIdentityField;
					}
				}
			}

			// Results take precedence in this order: extra columns, then missing columns, then
			// invalid fields, then success.
			if (extraFields != null && extraFields.Count > 0) return CheckTableResult.PartialExtraFields;
			if (missingFields != null && missingFields.Count > 0) return CheckTableResult.PartialMissingFields;
			if (invalidFields != null && invalidFields.Count > 0) return CheckTableResult.InvalidFields;
			return CheckTableResult.Success;
		}

		public enum MatchingTableTestResult
		{
			Unsupported,
			Error,
			AccessDenied,
			NotFound,
			Found
		}

		private static string AsString(object value)
		{
			return SqlHelper.ObjectToString(value, null);
		}

		/// <summary>Vérifie si une table existe</summary>
		/// <param name="database">Nom de la base (ou null si utilise la base courante)</param>
		/// <param name="tableName">Nom de la table</param>
		/// <param name="firstField">Premier champ de la table</param>
		/// <param name="throws">Si true, relance les exceptions éventuelles</param>
		/// <returns>Le résultat du test</returns>
		public (MatchingTableTestResult Test, string Error) CheckHasMatchingTable(string database, string tableName, string firstField, bool throws)
		{
			Contract.NotNullOrEmpty(tableName, nameof(tableName));
			Contract.NotNullOrEmpty(firstField, nameof(firstField));

			try
			{
				// For MSSQL, the database name is bracket-quoted with ']' doubled, so a]b becomes
				// [a]]b]. PostgreSQL takes no database prefix; the connection is switched to that
				// database below instead.
				string tableRef = (String.IsNullOrEmpty(database) || this.IsPostgreSQL) ? "INFORMATION_SCHEMA.COLUMNS" : "[" + database.Replace("]", "]]") + "].INFORMATION_SCHEMA.COLUMNS";

				var q = CreateSelectQuery("ORDINAL_POSITION", tableRef);

				q.AddWhereEQ("TABLE_NAME", tableName, ignoreCase: true);
				// PostgreSQL folds unquoted identifiers to lower case, so the field name is
				// lowered to match the catalog.
				q.AddWhereEQ("COLUMN_NAME", this.IsPostgreSQL ? firstField.ToLowerInvariant() : firstField, ignoreCase: true);

				using (var cnx = Connect(true))
				{
					// switch connection to the right database
					if (this.IsPostgreSQL && !string.IsNullOrEmpty(database))
					{
						if (cnx.Database != database)
						{
							cnx.ChangeDatabase(database);
						}
					}

					// Found requires the field to be the first column, at ORDINAL_POSITION 1. A
					// table where the field sits elsewhere, or a query returning no row, reads as
					// NotFound.
					return SqlHelper.ObjectToInt(ExecuteScalar(q, cnx, null), 0) == 1
						? (MatchingTableTestResult.Found, null)
						: (MatchingTableTestResult.NotFound, null);
				}
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				// With throws false, every non-fatal error becomes a result tuple. Access-denied
				// MSSQL errors give AccessDenied. Other database errors give Error with a friendly
				// message when one can be built. Anything else gives Error with the raw message.
				if (throws) throw;
				if (Sioux.IsVerbose) Sioux.Verbose("CheckHasMatchingTable(" + database + ", " + tableName + ", " + firstField + ") failed: [" + x.GetType().Name + "] " + x.Message);

				if (x is DbException dbx)
				{
					var inner = dbx as SqlException;
					var test = inner != null && MsSqlUtility.IsAccessDeniedLike(inner) ? MatchingTableTestResult.AccessDenied : MatchingTableTestResult.Error;
					return (test, SqlHelper.GetFriendlyConnectErrorMessage(x, database, this.Login, this.SecuredConnectionString) ?? x.Message);
				}

				return (MatchingTableTestResult.Error, x.Message);
			}
		}

		#endregion

		#region Server subtype detection

		public static SqlServerSubType GetServerSubType(SqlServerFamily family, Version serverVersion)
		{
			// The generic subtype for a family is the family value shifted into the high byte, so
			// family value 2 gives 0x0200 (512). This value is returned for every non-MSSQL family
			// and for a null version.
			var subtype = (SqlServerSubType)(short)((short)family << 8);

			if (serverVersion is null) return subtype;

			if (family == SqlServerFamily.MSSQL)
			{
				if (serverVersion.Major == 8)
				{
					subtype = SqlServerSubType.MSSQL2000;
				}
				else if (serverVersion.Major == 9)
				{
					subtype = SqlServerSubType.MSSQL2005;
				}
				else if (serverVersion.Major == 10)
				{
					subtype = SqlServerSubType.MSSQL2008;
				}
				else if (serverVersion.Major == 11)
				{
					subtype = SqlServerSubType.MSSQL2012;
				}
				else if (serverVersion.Major == 12)
				{
					subtype = SqlServerSubType.MSSQL2014;
				}
				else if (serverVersion.Major >= 13)
				{
					// Every major version from 13 upward maps to MSSQL2016. Majors below 8 keep
					// the generic family value.
					subtype = SqlServerSubType.MSSQL2016;
				} //NOTE: update this if Microsoft launches a new version
			}

			return subtype;
		}

		/// <summary>Detect the specific server subtype of the distant SQL server</summary>
		/// <param name="cnx">Open connection to the server</param>
		public void DetectServerSubType(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));

			if (m_dbmtype.IsInvalid) throw new InvalidOperationException("Invalid SQL Server Type");
			// State is cleared first, so a failed or null version read leaves
			// HasDetectedServerType false.
			m_serverVersion = null;
			m_hasDetectedSubType = false;
			m_serverVersion = SqlHelper.GetServerVersion(cnx);
			if (m_serverVersion != null)
			{
				DetectServerSubType(m_serverVersion);
			}
		}

		private void DetectServerSubType(Version serverVersion)
		{
			var subtype = GetServerSubType(m_dbmtype.Family, serverVersion);
			// An Invalid subtype leaves the current type unchanged.
			if (subtype != SqlServerSubType.Invalid)
			{
				// Once the type is replaced, Type returns the detected subtype without rereading
				// config until Refresh clears it.
				m_dbmtype = SqlServerType.FromSubType(subtype);
				m_hasDetectedSubType = true;
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Detected server type {m_dbmtype.SubType} ({serverVersion})");
				}
			}
		}

		#endregion

		#region Checks...

		/// <summary>Vérifie qu'une connexion sql est correctement initialisée</summary>
		/// <param name="cnx">Connexion SQL sur laquelle effectuée les tests</param>
		/// <returns>Informations sur la base de donnée</returns>
		/// <remarks>Use <see cref="CheckConnection"/> to simply test if the server can be used, without additional checks</remarks>
		public SqlDatabaseInfo PerformDBChecks(DbConnection cnx)
		{
			Contract.NotNull(cnx, nameof(cnx));

			// The flag is reset on every call, so it reflects only the latest check.
			m_isVersionDeprecated = false;

			// get the infos s
			var infos = new SqlDatabaseInfo
			{
				Name = this.Database
			};

			// get the version from the distant server
			var version = SqlHelper.GetServerVersion(cnx);
			// This reports the subtype without changing the instance's own type. With detection
			// turned off, it reports the current subtype.
			infos.Type = version != null && m_autoDetectSubType ? GetServerSubType(m_dbmtype.Family, version) : m_dbmtype.SubType;
			infos.Version = version;

			switch (m_dbmtype.Family)
			{
				case SqlServerFamily.MSSQL:
					{
						// warns about the version being used
						if (MsSqlUtility.IsDeprecatedVersion(version))
						{
							m_isVersionDeprecated = true;
							Sioux.Warning($"{Oem.Watchdoc.Name} has detected that the version of your Microsoft SQL Server '{this.Server}' is not up to date ({version}), and that a new Service Pack is available. We encourage you to update to the latest version available from Microsoft!");
						}

						// check that the database is online and records/transaction log are in a compatible model
						try
						{
							var dbinfos = MsSqlUtility.GetDatabaseInfo(cnx, cnx.Database);
							infos = dbinfos.ToSqlDatabaseInfo();

							if (dbinfos.State != null && dbinfos.State != "ONLINE")
							{
								Sioux.Fatal("The '" + dbinfos.Name + "' database (" + this.SecuredConnectionString + ") is in state " + dbinfos.State + "! " + Oem.Watchdoc.Name + " may not be able to use the database until it goes back online.");
							}

							if (dbinfos.RecoveryModel != MsSqlUtility.MsSqlRecoveryModel.Simple && dbinfos.RecoveryModel != MsSqlUtility.MsSqlRecoveryModel.None)
							{
								Sioux.Warning($"The '{dbinfos.Name}' database ({this.SecuredConnectionString}) is configured to use the {dbinfos.RecoveryModel} recovery model! Please change the configuration to use the SIMPLE recovery model for performance reasons.");
							}

							infos.Edition = MsSqlUtility.GetServerEdition(cnx);
						}
						catch (Exception e)
						{
							// Failures while gathering information are logged, and the result
							// built so far is returned. Fatal errors are rethrown.
							if (e.IsFatalError()) throw;
							Sioux.Error("Failed to get database infos : " + e.Message);
						}
						return infos;
					}
				case SqlServerFamily.SQLite:
				case SqlServerFamily.PostgreSQL:
				// Other families get only the name, type and version set above.
				default:
					{
						return infos;
					}
			}
		}

		#endregion

		#region Outils...

		/// <summary>Encode une donnée pour être inclure dans une requête via ADO.NET</summary>
		/// <param name="value">Valeur à encoder</param>
		/// <param name="unicode">True if the value should be encoded in UTF-8, false otherwise (ANSI 7bit)</param>
		/// <returns>Valeur encodée entre quotes</returns>
		public string SQLEncode(string value, bool unicode)
		{
			return SqlHelper.SQLEncode(value, Type, unicode);
		}

		/// <summary>Renvoie le mot-clé qui permet de récupérer la date du serveur</summary>
		/// <returns>Now</returns>
		public string KeywordNow()
		{
			return SqlHelper.KeywordNow(Type);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "YEAR"/Année d'une valeur</summary>
		public string KeywordYear(string value)
		{
			return SqlHelper.KeywordYear(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "MONTH"/Mois d'une valeur</summary>
		public string KeywordMonth(string value)
		{
			return SqlHelper.KeywordMonth(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "WEEK"/Semaine d'une valeur</summary>
		public string KeywordWeek(string value)
		{
			return SqlHelper.KeywordWeek(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "DAY YEAR"/Jour de l'année d'une valeur</summary>
		public string KeywordDayOfYear(string value)
		{
			return SqlHelper.KeywordDayOfYear(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "DAY MONTH"/Jour du mois d'une valeur</summary>
		public string KeywordDayOfMonth(string value)
		{
			return SqlHelper.KeywordDayOfMonth(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "DAY WEEK"/Jour de la semaine d'une valeur</summary>
		public string KeywordDayOfWeek(string value)
		{
			return SqlHelper.KeywordDayOfWeek(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "HOUR"/Heure d'une valeur</summary>
		public string KeywordHour(string value)
		{
			return SqlHelper.KeywordHour(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permettre d'extraire la composante "MINUTE"/Minutes d'une valeur</summary>
		public string KeywordMinute(string value)
		{
			return SqlHelper.KeywordMinute(Type, value);
		}

		/// <summary>Renvoie le mot-clé qui permet de récuperer la différence entre deux dates</summary>
		/// <returns>Différence</returns>
		public string KeywordDiffSeconds(string from, string to)
		{
			return SqlHelper.KeywordDiffSeconds(Type, from, to);
		}

		/// <summary>Renvoie le mot-clé qui permet de récuperer la différence entre deux dates</summary>
		/// <returns>Différence</returns>
		public string KeywordDiffMinutes(string from, string to)
		{
			return SqlHelper.KeywordDiffMinutes(Type, from, to);
		}

		/// <summary>Renvoie le mot-clé qui permet de récuperer la différence entre deux dates</summary>
		/// <returns>Différence</returns>
		public string KeywordDiffDays(string from, string to)
		{
			return SqlHelper.KeywordDiffDays(Type, from, to);
		}

		/// <summary>Renvoie le mot-clé qui permet arrondir une expression</summary>
		/// <returns>Formule SQL de l'expression arrondie</returns>
		public string KeywordFloor(string expr)
		{
			return SqlHelper.KeywordFloor(Type, expr);
		}

		/// <summary>Renvoie l'expression qui sera utilisée pour calculer un epoch en secondes</summary>
		public string KeywordEpochSeconds(string expr, DateTime epoch)
		{
			return SqlHelper.KeywordEpochSeconds(Type, expr, epoch);
		}

		/// <summary>Renvoie l'expression qui sera utilisée pour calculer un epoch en minutes</summary>
		public string KeywordEpochMinutes(string expr, DateTime epoch)
		{
			return SqlHelper.KeywordEpochMinutes(Type, expr, epoch);
		}

		/// <summary>Indique si un type de serveur SQL est supporté par cet objet</summary>
		/// <param name="type">Type du serveur SQL</param>
		public static bool IsSupportedType(SqlServerType type)
		{
			switch (type.Family)
			{
				case SqlServerFamily.MSSQL:
					return true;

				// Oracle exists as a family but is reported as unsupported by this check.
				case SqlServerFamily.Oracle:
					return false;

				case SqlServerFamily.PostgreSQL:
					return true;

				case SqlServerFamily.SQLite:
					return true;

				default:
					return false;
			}
		}

		#endregion

		public override string ToString()
		{
			// The password-free string is used so the proxy can safely appear in logs.
			return this.SecuredConnectionString;
		}

	}

}
