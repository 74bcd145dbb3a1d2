/*
 * Builds the sections of a server configuration as XML. Each builder has a section name (TypeName)
 * and a key, and its AppendXml writes its own element through a CrystalXmlBuilder. The fluent
 * With/Configure/Using methods change properties and return the same instance, so calls can be
 * chained before AppendXml. Where Validate exists, it yields short error codes, and TryValidate
 * joins them with ';' and returns true when any code was produced. AppendXml then throws
 * InvalidOperationException before writing anything. ServerBuilder and StatisticsBuilder hand
 * their child sections to the child builders in a fixed order, and that order is the element order
 * in the output.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	#region Server....

	/// <summary>Configuration du mode et de la sécurité du serveur</summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Name={" + nameof(Name) + "}, Mode={" + nameof(Type) + "}")]
	public class ServerBuilder : IConfigurationBuilder
	{
		/// <summary>
		/// Name of the root element and the value returned as ItemType. GetItemKey returns Id
		/// instead, so separate server builders are told apart by their Id.
		/// </summary>
		public const string TypeName = "server";

		/// <summary>
		/// Used until WithRemoting is given a non-null port.
		/// </summary>
		public const int DefaultRemotingPort = 5744;
		public const int DefaultWebHttpPort = 80;

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// May be null until WithIdentity or the setter fills Id; Validate reports that case as
		/// Id:missing.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => this.Id;

		public override string ToString() => $"Server<{this.Type}>(Id={this.Id}, Name='{this.Name}')";

		/// <summary>Unique and stable ID of this queuing system, gathering all the nodes and consoles</summary>
		/// <remarks>Can contain only alphanumeric characters [A-Z][0-9], all CAPS</remarks>
		public string? Id { get; set; }

		/// <summary>Unique and stable Guid of this queu system, gathering all the nodes and consoles</summary>
		public Guid ItemGuid { get; set; }

		/// <summary>
		/// Starts at 1. Validate only rejects negative values, so 0 passes.
		/// </summary>
		public long ItemVersion { get; set; } = 1L;

		public string? Name { get; set; }

		public string? Description { get; set; }

		public string? Location { get; set; }

		public string? GeoSite { get; set; }

		/// <summary>Domain URI in case of external transactions (default: null)</summary>
		public string? DomainUri { get; set; }

		/// <summary>
		/// AppendXml writes this as site-mode, upper-cased.
		/// </summary>
		public Watchdoc.HAL.WatchdocServerType Type { get; set; } = Watchdoc.HAL.WatchdocServerType.Single;

		/// <summary>
		/// Binds on all IPv4 interfaces by default. WithRemoting always overwrites it, including
		/// with whatever string it is given.
		/// </summary>
		public string? RemotingIpAddress { get; set; } = "0.0.0.0";

		public int RemotingPort { get; set; } = DefaultRemotingPort;

		public int WebHttpPort { get; set; } = DefaultWebHttpPort;

		public bool WebHttps { get; set; }

		/// <summary>
		/// Starts with an instance so AppendXml can call Checkout.AppendXml directly. The Action
		/// overload of ConfigureCheckout also recreates it when it was set to null.
		/// </summary>
		public ServerCheckoutSectionBuilder Checkout { get; set; } = new ServerCheckoutSectionBuilder();

		public ServerCostSectionBuilder Cost { get; set; } = new ServerCostSectionBuilder();

		public string AdminName { get; set; } = "Admin";

		public string? AdminMail { get; set; }

		public string? AdminPhone { get; set; }

		public bool LogReplicationRequestsToDisk { get; set; }

		public string WebPrefix { get; set; } = "/" + Oem.Watchdoc.Name;

		/// <summary>
		/// If either spooling event is set, AppendXml writes an events element. WithSpoolEvent
		/// picks the slot from the event's IsBefore flag.
		/// </summary>
		public SpoolingEventSectionBuilder? OnSpooledBefore { get; set; }

		public SpoolingEventSectionBuilder? OnSpooled { get; set; }

		/// <summary>Queueing strategy for jobs in this queuing system</summary>
		public Watchdoc.HAL.QueueType QueueType { get; set; } = Watchdoc.HAL.QueueType.Block;

		/// <summary>Analysis to apply, once jobs are queued on this queuing system (default: no special analysis mode)</summary>
		public AnalysisSectionBuilder Analysis { get; set; } = new AnalysisSectionBuilder();

		public bool UseLocalClusterConfig { get; set; }

		/// <summary>Certificate of the Root Certificate Authority</summary>
		public System.Security.Cryptography.X509Certificates.X509Certificate2? RootCertificate { get; set; }

		/// <summary>
		/// Yields one code for each failed rule, in the order checked. Example: Id "srv1", Name
		/// null, ItemVersion -1 gives Id:invalid, then Name:missing, then ItemVersion:negative.
		/// "srv1" upper-cases to "SRV1", which differs from the original, so the id is rejected.
		/// </summary>
		public virtual IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Id)) yield return "Id:missing";
			if (!string.IsNullOrEmpty(this.Id) && this.Id.ToUpperInvariant() != this.Id) yield return "Id:invalid";
			if (string.IsNullOrEmpty(this.Name)) yield return "Name:missing";
			if (this.ItemVersion < 0) yield return "ItemVersion:negative";
		}

		/// <summary>
		/// True means the builder is invalid. With the three codes above, error becomes
		/// "Id:invalid;Name:missing;ItemVersion:negative" and the result is true. With no codes,
		/// error is "" and the result is false.
		/// </summary>
		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			// Validation runs before anything is written, so an invalid server adds nothing to the
			// builder's output.
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {GetType().Name} '{this.Id}' is not valid: {error}");
			}

			builder.WriteComment("Server Configuration");
			builder.BeginElement(TypeName);

			// id, item-guid and item-version become attributes of local because they are written
			// between OpenElement and EndAttributes. Every field after this point becomes a child
			// of local.
			builder.OpenElement("local");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("item-guid", this.ItemGuid);
			builder.WriteAttribute("item-version", this.ItemVersion);
			builder.EndAttributes();

			builder.WriteField("site-name", this.Name);
			// Written upper-cased, e.g. Single becomes 'SINGLE'.
			builder.WriteField("site-mode", this.Type.ToString().ToUpperInvariant());
			builder.WriteField("use-local-cluster-config", this.UseLocalClusterConfig);
			builder.WriteField("site-description", this.Description);
			builder.WriteField("site-location", this.Location);
			builder.WriteField("geosite-id", this.GeoSite);
			builder.WriteField("domain-uri", this.DomainUri);
			builder.WriteField("remoting-ip", this.RemotingIpAddress);
			builder.WriteField("remoting-port", this.RemotingPort);
			builder.WriteField("web-https", this.WebHttps);
			builder.WriteField("web-http-port", this.WebHttpPort);
			builder.WriteFieldMaybe("log-replication-requests-to-disk", this.LogReplicationRequestsToDisk);
			// Writes a fixed ACL block as raw XML. It is the same for every server and does not
			// depend on any property.
			builder.Write("<acls><queue-usage><acl enabled=\"true\" custom=\"false\" profile=\"PR_SRV_QUEUE_USAGE\" /></queue-usage><web-admin><acl enabled=\"true\" custom=\"false\" profile=\"PR_SRV_WEB_ADMIN\" /></web-admin></acls>");
			builder.WriteField("admin-name", this.AdminName);
			builder.WriteField("admin-mail", this.AdminMail);
			builder.WriteField("admin-phone", this.AdminPhone);
			builder.WriteField("web-prefix", this.WebPrefix);

			// Checkout and then Cost are written inside local, after the admin and web fields.
			this.Checkout.AppendXml(builder);
			this.Cost.AppendXml(builder);

			// Events

			if (this.OnSpooledBefore != null || this.OnSpooled != null)
			{
				// Inside events, the before-spooling handler comes first and the after-spooling
				// handler second; a handler that is not set is skipped.
				builder.BeginElement("events");
				this.OnSpooledBefore?.AppendXml(builder);
				this.OnSpooled?.AppendXml(builder);
				builder.EndElement("events");
			}

			// Queuing strategy

			builder.BeginElement("queue");
			// Written as the plain enum name from ToString, without the upper-casing applied to
			// site-mode.
			builder.WriteField("type", this.QueueType.ToString());
			this.Analysis?.AppendXml(builder);
			builder.EndElement("queue");

			// The certificate and its private key are packed into a P12 protected by a newly
			// generated password. That password is written as the key attribute so the reader can
			// open the data. A new password is made on every call, so two AppendXml calls on the
			// same builder give different key and content values.
			if (this.RootCertificate != null)
			{
				var pwd = Renvolia.Tools.Security.SecurityExtensions.GeneratePassword();
				var rootData = Renvolia.Security.Certificates.CertificateHelper.BuildP12(pwd, this.RootCertificate, this.RootCertificate.PrivateKey);

				builder.OpenElement("root-certificate");
				builder.WriteAttribute("id", "root");
				builder.WriteAttribute("key", pwd);
				builder.WriteAttribute("issued", this.RootCertificate.NotBefore.ToUniversalTime());
				builder.WriteAttribute("self-signed", "true");
				// Closes the start tag with '>' and writes the base64 of the P12 bytes plus the
				// closing tag directly, instead of calling EndAttributes, so the certificate
				// becomes the element's text.
				builder.Writer.Write(builder.Response, ">" + Convert.ToBase64String(rootData) + "</root-certificate>");
			}

			// local is closed only after queue and root-certificate, so every server setting sits
			// in local, and local sits in the server element.
			builder.EndElement("local");

			builder.EndElement(TypeName);
		}

		/// <summary>
		/// Guid.Parse throws FormatException for a malformed guid string. Name falls back to id.
		/// Optional arguments that are left out set Description, Location and GeoSite to null, so
		/// earlier values are not kept.
		/// </summary>
		public ServerBuilder WithIdentity(string id, string guid, string? name = null, string? description = null, string? location = null, string? geoSite = null)
		{
			this.Id = id;
			this.ItemGuid = Guid.Parse(guid);
			this.Name = name ?? id;
			this.Description = description;
			this.Location = location;
			this.GeoSite = geoSite;
			return this;
		}

		/// <summary>
		/// Calling it with no argument clears GeoSite.
		/// </summary>
		public ServerBuilder WithLocation(string? geoSite = null)
		{
			this.GeoSite = geoSite;
			return this;
		}

		public ServerBuilder WithType(Watchdoc.HAL.WatchdocServerType type)
		{
			this.Type = type;
			return this;
		}

		/// <summary>
		/// A null argument leaves that setting as it was. For example, WithHttp(8080) changes only
		/// WebHttpPort and keeps WebHttps.
		/// </summary>
		public ServerBuilder WithHttp(int? port = null, bool? SSL = null)
		{
			if (port != null) this.WebHttpPort = port.Value;
			if (SSL != null) this.WebHttps = SSL.Value;
			return this;
		}

		public ServerBuilder WithContactInfos(string adminName, string? adminMail = null, string? adminPhone = null)
		{
			this.AdminName = adminName;
			this.AdminMail = adminMail;
			this.AdminPhone = adminPhone;
			return this;
		}

		/// <summary>
		/// The IP is always replaced. The port changes only when bindingPort is not null, so the
		/// default 5744 otherwise stays.
		/// </summary>
		public ServerBuilder WithRemoting(string bindingIp, int? bindingPort)
		{
			this.RemotingIpAddress = bindingIp;
			if (bindingPort != null)
			{
				this.RemotingPort = bindingPort.Value;
			}
			return this;
		}

		/// <summary>
		/// A second call with the same IsBefore value replaces the event stored earlier.
		/// </summary>
		public ServerBuilder WithSpoolEvent(SpoolingEventSectionBuilder spoolEvent)
		{
			if (spoolEvent.IsBefore)
				this.OnSpooledBefore = spoolEvent;
			else
				this.OnSpooled = spoolEvent;

			return this;
		}

		public ServerBuilder WithQueueType(Watchdoc.HAL.QueueType queueType)
		{
			this.QueueType = queueType;
			return this;
		}

		public ServerBuilder WithRootCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
		{
			this.RootCertificate = cert;
			return this;
		}

		public ServerBuilder ConfigureCheckout(ServerCheckoutSectionBuilder checkout)
		{
			this.Checkout = checkout;
			return this;
		}

		/// <summary>
		/// The callback edits the current section in place. A new default section is created first
		/// only if Checkout was null.
		/// </summary>
		public ServerBuilder ConfigureCheckout(Action<ServerCheckoutSectionBuilder> configure)
		{
			var checkout = this.Checkout ?? new();
			configure(checkout);
			this.Checkout = checkout;
			return this;
		}

		public ServerBuilder ConfigureCost(ServerCostSectionBuilder cost)
		{
			this.Cost = cost;
			return this;
		}

		public ServerBuilder ConfigureCost(Action<ServerCostSectionBuilder> configure)
		{
			var cost = this.Cost ?? new();
			configure(cost);
			this.Cost = cost;
			return this;
		}

		/// <summary>
		/// Passes the guid and Guid.Empty to the contract helper before storing it.
		/// </summary>
		public ServerBuilder WithGuid(Guid itemGuid)
		{ 
			Renvolia.Diagnostics.Contracts.Contract.NotEqualTo(itemGuid, Guid.Empty);
			this.ItemGuid = itemGuid;
			return this;
		}

	}
	#endregion

	#region PMV....

	/// <summary>
	/// Describes the PMV (quota accounts) section. Its key is fixed, so it has a single entry per
	/// configuration.
	/// </summary>
	public class PmvDatabaseBuilder : IConfigurationBuilder
	{
		public const string TypeName = "pmv";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => "pmv";

		/// <summary>Is PMV support enabled?</summary>
		public bool Enabled { get; set; }

		public DatabaseConnectionSectionBuilder Sql { get; set; } = new();

		/// <summary>Debug any SQL Query made by the PMV modue</summary>
		public bool DebugQueries { get; set; }

		/// <summary>Debug any accounting operation made by the PMV modue</summary>
		public bool DebugAccounting { get; set; }

		public bool BenchQueries { get; set; }

		/// <summary>All PMV ops are read-only (no account property changes, no counter increments, no account creation, etc...)</summary>
		public bool ReadOnly { get; set; }

		public override string ToString() => "Pmv(" + this.Sql!.DbmType + ")";

		/// <summary>
		/// The only rule is Enabled with a null Sql. Because Sql starts as a new builder, this
		/// fires only after Sql has been set to null.
		/// </summary>
		public virtual IEnumerable<string> Validate()
		{
			if (this.Enabled && (this.Sql == null))
			{
				yield return "Sql:missing";
			}
		}

		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {GetType().Name} is not valid: {error}");
			}

			builder.WriteComment("PMV accounts (quota)");
			builder.BeginElement(TypeName);

			// pmv-enabled is always written. The pmv-config block, with its database settings and
			// flags, follows even when PMV is disabled.
			builder.WriteField("pmv-enabled", this.Enabled);

			builder.BeginElement("pmv-config");
			// "pmvsql" is passed to the database section's AppendXml together with the builder.
			this.Sql.AppendXml(builder, "pmvsql");
			builder.WriteField("pmv-debug-sql", this.DebugQueries);
			builder.WriteField("pmv-debug-accounting", this.DebugAccounting);
			builder.WriteField("pmv-bench-sql", this.BenchQueries);
			builder.WriteField("pmv-readonly", this.ReadOnly);
			builder.EndElement("pmv-config");

			builder.EndElement(TypeName);
		}

		public PmvDatabaseBuilder UsingDatabase(DatabaseConnectionSectionBuilder sql)
		{
			this.Sql = sql;
			return this;
		}

		/// <summary>
		/// Sql becomes a new default builder rather than null, so Validate and AppendXml still find
		/// a database section.
		/// </summary>
		public PmvDatabaseBuilder Disable()
		{
			this.Enabled = false;
			this.Sql = new();
			return this;
		}

		/// <summary>
		/// Null arguments leave the matching flag unchanged. For example, Debug(accounting: true)
		/// turns on only DebugAccounting.
		/// </summary>
		public PmvDatabaseBuilder Debug(bool? sql = null, bool? accounting = null, bool? bench = null)
		{
			if (sql != null) this.DebugQueries = sql.Value;
			if (accounting != null) this.DebugAccounting = accounting.Value;
			if (bench != null) this.BenchQueries = bench.Value;
			return this;
		}

		public PmvDatabaseBuilder IsReadOnly(bool readOnly = true)
		{
			this.ReadOnly = readOnly;
			return this;
		}

	}
	#endregion

	#region Statistics....

	public class StatisticsBuilder : IConfigurationBuilder
	{
		public const string TypeName = "stats";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>
		/// Enabled from the start, so Validate requires Configuration.Sql at once. The default
		/// Configuration already holds a new Sql builder, which satisfies the check.
		/// </summary>
		public bool Enabled { get; set; } = true;

		/// <summary>
		/// The five sections are public fields, each set up with an instance, so AppendXml calls
		/// them without null checks.
		/// </summary>
		public StatisticsConfigBuilder Configuration = new();

		public StatisticsDataLoggerBuilder DataLogger = new();

		public StatisticsGraphsBuilder Graphs = new();

		public StatisticsExportBuilder Export = new();

		public StatisticsCleanupBuilder Cleanup = new();

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {GetType().Name} is not valid: {error}");
			}

			builder.WriteComment("Statistics");
			builder.BeginElement(TypeName);

			builder.WriteField("stats-enabled", this.Enabled);

			// Sections are written in a fixed order. Export checks its own validation and can
			// throw after Configuration and DataLogger have already written to the builder.
			this.Configuration.AppendXml(builder);
			this.DataLogger.AppendXml(builder);
			this.Graphs.AppendXml(builder);
			this.Export.AppendXml(builder);
			this.Cleanup.AppendXml(builder);

			builder.EndElement(TypeName);
		}

		public override string ToString() => this.Enabled ? "Stats(" + (this.Configuration?.Sql?.DbmType ?? "null") + ")" : "Statistics are disabled";

		/// <summary>
		/// Only Configuration.Sql is checked, and only while enabled. A disabled statistics section
		/// passes even with a null Sql.
		/// </summary>
		public virtual IEnumerable<string> Validate()
		{
			if (this.Enabled)
			{
				if (this.Configuration?.Sql == null)
				{
					yield return "Sql:missing";
				}
			}
		}

		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}

		/// <summary>
		/// Stores the database on Configuration, so Sql is kept in one place for ToString, Validate
		/// and AppendXml.
		/// </summary>
		public StatisticsBuilder WithDatabase(DatabaseConnectionSectionBuilder sql)
		{
			this.Configuration.UsingDatabase(sql);
			return this;
		}

	}

	public class StatisticsConfigBuilder : IConfigurationBuilder
	{
		public const string TypeName = "stats-config";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Debug any SQL Query made by the StatsDb module</summary>
		public bool DebugStatsQueries { get; set; }

		public DatabaseConnectionSectionBuilder Sql { get; set; } = new();

		public bool BenchStatsQueries { get; set; }

		///<summary>Log all issued query to disk</summary>
		public bool LogQueriesToDisk { get; set; }

		/// <summary>Disk logging complete path</summary>
		public string? LogQueriesDiskPath { get; set; }

		/// <summary>Debug any SQL Query made by data logger</summary>
		public bool DebugDataLoggerQueries { get; set; }

		/// <summary>All statistic Ops are read-only (no account property changes, no counter increments, no account creation, etc...)</summary>
		public bool ReadOnly { get; set; }

		public bool IsAggregate { get; set; }

		/// <summary>
		/// Read as a five-field cron entry: minute 0, hour 21, day-of-week 6.
		/// </summary>
		public string AggregateCrontab { get; set; } = "0 21 * * 6";

		public override string ToString() => "Stats(" + this.Sql!.DbmType + ")";

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);

			// The database section is written first under "statssql", then the debug, log and
			// aggregate fields.
			this.Sql.AppendXml(builder, "statssql");

			builder.WriteField("stats-debug-sql", this.DebugStatsQueries);
			builder.WriteField("stats-bench-sql", this.BenchStatsQueries);
			builder.WriteField("stats-log-sql-to-disk", this.LogQueriesToDisk);
			builder.WriteField("stats-log-sql-path", this.LogQueriesDiskPath);
			builder.WriteField("logger-debug-sql", this.DebugDataLoggerQueries);
			builder.WriteField("stats-readonly", this.ReadOnly);
			builder.WriteField("stats-is-aggregate", this.IsAggregate);
			builder.WriteField("aggregate-crontab", this.AggregateCrontab);

			builder.EndElement(TypeName);
		}

		public StatisticsConfigBuilder UsingDatabase(DatabaseConnectionSectionBuilder sql)
		{
			this.Sql = sql;
			return this;
		}
	}

	public class StatisticsDataLoggerBuilder : IConfigurationBuilder
	{
		public const string TypeName = "stats-datalogger";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool Debug { get; set; } = false;

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement("datalogger");
			builder.WriteField("datalogger-debug", this.Debug);
			builder.EndElement("datalogger");
		}
	}

	public class StatisticsGraphsBuilder : IConfigurationBuilder
	{
		public const string TypeName = "stats-graphs";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>
		/// Chart defaults: 0.9 tension, 1.0 width, 2.0 pie threshold. They are written after the
		/// four colour overrides.
		/// </summary>
		public float LineTension { get; set; } = 0.9f;

		public float LineWidth { get; set; } = 1.0f;

		public float PieThreshold { get; set; } = 2.0f;

		public string? Color1Fill { get; set; }

		public string? Color1Draw { get; set; }

		public string? Color2Fill { get; set; }

		public string? Color2Draw { get; set; }

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement("graphs");

			// + overrides (must still be supported)
			builder.WriteField("graph-color1-fill", this.Color1Fill);
			builder.WriteField("graph-color1-draw", this.Color1Draw);
			builder.WriteField("graph-color2-fill", this.Color2Fill);
			builder.WriteField("graph-color2-draw", this.Color2Draw);

			// + charting (newer)
			builder.WriteField("graph-line-tension", this.LineTension);
			builder.WriteField("graph-line-width", this.LineWidth);
			builder.WriteField("graph-pie-threshold", this.PieThreshold);

			builder.EndElement("graphs");
		}
	}

	public class StatisticsExportBuilder : IConfigurationBuilder
	{
		public const string TypeName = "stats-export";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool Enabled { get; set; }

		public string? LastStartDate { get; set; }

		public string? NextScheduledDate { get; set; }

		public string? LastCompletionDate { get; set; }

		public string? LastError { get; set; }

		public StatisticsExportReplicationDirection Direction { get; set; }

		public StatisticsExportReplicationRemoteType RemoteType { get; set; }

		/// <summary>
		/// "AUTO" is the default remote format, written as given.
		/// </summary>
		public string RemoteFormat { get; set; } = "AUTO";

		public bool RandomDelay { get; set; }

		public bool ProcessAllServers { get; set; }

		public StatisticsExportReplicationScheduleType ScheduleType { get; set; }

		public DatabaseConnectionSectionBuilder? RemoteSql { get; set; }

		/// <summary>
		/// Enabled without RemoteSql gives Sql:missing. A disabled export passes without RemoteSql,
		/// and then no remotesql element is written.
		/// </summary>
		public virtual IEnumerable<string> Validate()
		{
			if (this.Enabled && this.RemoteSql == null)
			{
				yield return "Sql:missing";
			}
		}

		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {GetType().Name} is not valid: {error}");
			}

			// The export element carries version="2".
			builder.BeginElementWithAttribute("export", "version", 2);
			builder.WriteField("replication-enabled", this.Enabled);

			builder.OpenElement("replication");

			// The replication dates and last error are written as the stored strings. No date
			// formatting happens here.
			builder.WriteAttribute("last-start-date", this.LastStartDate);
			builder.WriteAttribute("next-scheduled-date", this.NextScheduledDate);
			builder.WriteAttribute("last-completion-date", this.LastCompletionDate);
			builder.WriteAttribute("last-error", this.LastError);
			builder.EndAttributes();

			builder.WriteField("direction", this.Direction.ToString());
			builder.WriteField("remote-type", this.RemoteType.ToString());
			builder.WriteField("remote-format", this.RemoteFormat);
			builder.WriteField("schedule-type", this.ScheduleType.ToString());

			builder.WriteField("random-delay", this.RandomDelay);
			builder.WriteField("process-all-servers", this.ProcessAllServers);
			// Written only when a remote database is set.
			this.RemoteSql?.AppendXml(builder, "remotesql");

			builder.EndElement("replication");
			builder.EndElement("export");
		}
	}

	public class StatisticsCleanupBuilder : IConfigurationBuilder
	{
		public const string TypeName = "stats-cleanup";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool DeleteMoved { get; set; } = false;

		public int Retention { get; set; } = 0;

		public StatisticsCleanupUnit RetentionUnit { get; set; }

		public bool DeleteAll { get; set; } = false;

		public int MaxAge { get; set; } = 0;

		public StatisticsCleanupUnit MaxAgeUnit { get; set; }

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement("cleanup");
			builder.WriteField("delete-moved", this.DeleteMoved);
			// The unit goes in an attribute and the number in the text. For example, Retention 30
			// gives a rentention element whose unit attribute holds the RetentionUnit enum name
			// and whose text is "30".
			builder.WriteFieldWithAttribute("rentention", "unit", this.RetentionUnit.ToString(), this.Retention.ToString());
			builder.WriteField("delete-all", this.DeleteAll);
			builder.WriteFieldWithAttribute("max-age", "unit", this.MaxAgeUnit.ToString(), this.MaxAge.ToString());
			builder.EndElement("cleanup");
		}

	}
	#endregion

	#region Spooler....

	public class RenvoliaSpoolerBuilder : IConfigurationBuilder
	{
		public const string TypeName = "renvolia-spooler";

		/// <summary>
		/// These defaults keep the %data% token as literal text; nothing here expands it.
		/// </summary>
		public const string DefaultDbPath = "%data%";
		public const string DefaultStoragePath = @"%data%/Spools";

		public const string SerializationTypeJsonDb = "JSONDB";
		public const string SerializationTypeMemory = "MEMORY";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string SpoolDbPath { get; set; } = DefaultDbPath;
		public string SpoolStoragePath { get; set; } = DefaultStoragePath;
		/// <summary>
		/// Any string is accepted. JSONDB and MEMORY are the two values defined as constants.
		/// </summary>
		public string SerializationType { get; set; } = SerializationTypeJsonDb;

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);

			builder.BeginElement("local");
			builder.WriteField("spool-db-path", this.SpoolDbPath);
			builder.WriteField("spool-storage", this.SpoolStoragePath);
			builder.WriteField("serialisation-type", this.SerializationType);
			builder.EndElement("local");

			builder.EndElement(TypeName);
		}

	}
	#endregion

	#region Telemetry....

	/// <summary>
	/// Telemetry is a replicable section. On top of its own settings it writes the replication
	/// attributes taken from the Item* properties.
	/// </summary>
	public sealed class TelemetryBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "telemetry";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string? Id { get; set; }

		public string? ItemGuid { get; set; }

		public long ItemVersion { get; set; } = 1L;

		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string? ItemEtag { get; set; }

		public string? ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		public bool Enabled { get; set; }

		public string? Host { get; set; }

		/// <summary>
		/// Nullable, so a port is written only when one is set.
		/// </summary>
		public int? Port { get; set; }

		/// <summary>
		/// Defaults to true, so ssl is on unless it is turned off explicitly.
		/// </summary>
		public bool Secure { get; set; } = true;

		public string? Occurrence { get; set; }

		public int RandomDelay { get; set; }

		public bool SendVirtualQueues { get; set; }

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", this.Id);
			// Called after id and before EndAttributes, so the replication attributes end up on
			// the telemetry element itself.
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("enabled", this.Enabled);
			builder.WriteFieldMaybe("host", this.Host);
			builder.WriteFieldMaybe("port", this.Port);
			builder.WriteFieldMaybe("ssl", this.Secure);
			builder.WriteFieldMaybe("occurrence", this.Occurrence);
			builder.WriteFieldMaybe("random-delay", this.RandomDelay);
			builder.WriteFieldMaybe("include-virtual-queues", this.SendVirtualQueues);
			builder.WriteFieldMaybe("is-global", this.ItemGlobal);

			builder.EndElement(TypeName);
		}

	}

	#endregion

	#region Wml....

	public class WmlBuilder : IConfigurationBuilder
	{

		public const string TypeName = "wml";
		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Code (sous la forme 'LL-CC') de la langue utilisée pour l'export des fichiers WML</summary>
		public string WmlLangCode { get; set; } = "fr-FR";

		/// <summary>
		/// Replaces the default "fr-FR" code.
		/// </summary>
		public WmlBuilder WithLangCode(string langCode)
		{
			this.WmlLangCode = langCode;
			return this;
		}

		/// <summary>
		/// No validation runs here: the language code is written as stored, under a "Languages"
		/// comment.
		/// </summary>
		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.WriteComment("Languages");
			builder.BeginElement(TypeName);
			builder.WriteField("wml-lang-code", this.WmlLangCode);
			builder.EndElement(TypeName);
		}

	}
	#endregion

}
