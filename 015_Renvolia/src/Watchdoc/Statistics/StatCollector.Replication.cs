/*
 * Runs statistics data replication and in-place schema migration, and schedules periodic database
 * aggregation. DataReplicationStart picks a local SQL endpoint from the local schema version and a
 * remote endpoint, which is either another SQL database or the primary master server over HTTP. It
 * then assigns the source and target roles from the configured direction, chooses an entity
 * converter for the version pair, and gives a DataReplicationManager to a monitor that later calls
 * DataReplicationCallbackHandler. Migration follows the same pattern, with one local endpoint
 * acting as both source and target. Each run's monitor stays in a field, so the abort methods and
 * status getters can reach it until the callback disposes it and clears the field.
 */
using System;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Scheduling;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Client;

namespace Renvolia.Watchdoc.Statistics
{
	public partial class StatCollector
	{

		/// <summary>
		/// The next scheduled date is computed and stored before any endpoint is built, so an
		/// exception thrown during setup still leaves the schedule advanced. When manually is true
		/// the reference time is now; otherwise it is the slot that was due, so
		/// GetNextDataReplicationDate steps on from that slot.
		/// </summary>
		public void DataReplicationStart(bool manually)
		{
			var now = DateTime.Now;
			// si démarrage manuel, on ne vérifie pas la date d'exécution
			var expectedCurrentTime = manually ? now : NextDataReplicationScheduledDate;
			var nextDataReplicationScheduledDate = this.GetNextDataReplicationDate(expectedCurrentTime, now);
			this.NextDataReplicationScheduledDate = nextDataReplicationScheduledDate;
			// The actual date adds a random delay only when that option is on. The scheduled date
			// stays without the delay, and later slots are computed from it rather than from the
			// delayed time.
			var nextDataReplicationActualDate = !this.IsDataReplicationDelayedRandomly ? nextDataReplicationScheduledDate : nextDataReplicationScheduledDate + this.GetDataReplicationRandomDelay();
			this.NextDataReplicationActualDate = nextDataReplicationActualDate;
			// This is the default converter. It is replaced below when the local and remote
			// schemas differ, and kept for equal versions and for pairs that are not listed.
			Data.Entities.IEntityConverter converter = Data.Entities.DefaultEntityConverter.Default;
			// Any value other than PUSH, compared case-insensitively, means pull: the remote side
			// becomes the source and the local database becomes the target.
			var direction = ConfigStats.GetString("export/replication/direction", "PUSH").ToUpperInvariant();
			bool push = (direction == "PUSH");
			var format = this.ConfigStats.GetString("export/replication/remote-type", "DIRECTSQL");
			// Set to true whenever either endpoint is a 4.1 database, and handed to the monitor.
			bool stripLowerCaseFlags = false;
			// When the keys are absent, the defaults are 500 rows per batch and no throttling
			// between batches.
			int batchSize = this.ConfigStats.GetInt("export/replication/batch-size") ?? 500;
			var throttling = this.ConfigStats.GetDuration("export/replication/throttling") ?? TimeSpan.Zero;
			// Wraps the service's SQL proxy with an application name that identifies the local
			// side of the replication and this server's version.
			var localSqlProxy = new Data.SqlProxy(this.SQLProxy, Oem.Watchdoc.Name + " Data Replication [Local] (" + Context.ServerName + " v" + AWDSpoolMonitor.ServerVersion + ")");
			Data.Replication.IDataReplicationEndPoint localEndPoint;
			// The local schema version picks the endpoint class, and the push flag tells the
			// endpoint which role it plays. Version 4.5 and any unknown version reach the default
			// branch and throw.
			switch (this.DatabaseVersion)
			{
				case StatDbVersion.Version41:
				{
					// A local 4.1 database is only accepted as the source, which locally means
					// push mode.
					if (!push)
					{
						throw new InvalidOperationException("Local database is in version 4.1 and cannot be used as the target of the replication");
					}
					localEndPoint = new Replication.Legacy41SqlEndPoint(localSqlProxy, push);
					stripLowerCaseFlags = true; // migrations de la 4.1 vers la 4.2
					break;
				}
				case StatDbVersion.Version42:
				{
					localEndPoint = new Replication.Stats42SqlEndPoint(localSqlProxy, push);
					break;
				}
				case StatDbVersion.Version51:
				case StatDbVersion.Version52:
				{
					localEndPoint = new Replication.Stats51SqlEndPoint(localSqlProxy, push);
					break;
				}
				case StatDbVersion.Version54:
				{
					localEndPoint = new Replication.Stats54SqlEndPoint(localSqlProxy, push);
					break;
				}
				case StatDbVersion.Version60:
				{
					localEndPoint = new Replication.Stats60SqlEndPoint(localSqlProxy, push);
					break;
				}
				default: throw new InvalidOperationException("Invalid local database version " + this.DatabaseVersion);
			}

			Data.Replication.IDataReplicationEndPoint remoteEndPoint;
			// The remote-type key is matched case-sensitively. DIRECTSQL, the default, targets
			// another SQL database; MASTERSERVER targets the domain's primary master over HTTP.
			switch (format)
			{
				case "DIRECTSQL":
					{
						// la destination est une autre db
						var node = this.ConfigStats.GetConfigNode("export/replication/remotesql");
						var sqlRemote = new Data.SqlProxy(node, this.Context.SecureConfig);
						sqlRemote.ApplicationName = Oem.Watchdoc.Name + " Data Replication [Remote] (" + Context.ServerName + " v" + Context.ServerVersion + ")";
						// The remote-format key pins the remote schema version; AUTO, the default,
						// asks the remote database itself.
						var remoteFormat = this.ConfigStats.GetString("export/replication/remote-format", "AUTO");
						StatDbVersion remoteDatabaseVersion;
						switch (remoteFormat)
						{
							case "41": remoteDatabaseVersion = StatDbVersion.Version41; break;
							case "42": remoteDatabaseVersion = StatDbVersion.Version42; break;
							// 4.5 is accepted here, but the version switch below has no 4.5 case,
							// so it ends in the invalid remote version exception.
							case "45": remoteDatabaseVersion = StatDbVersion.Version45; break;
							case "51": remoteDatabaseVersion = StatDbVersion.Version51; break;
							case "52": remoteDatabaseVersion = StatDbVersion.Version52; break;
							case "54": remoteDatabaseVersion = StatDbVersion.Version54; break;
							case "60": remoteDatabaseVersion = StatDbVersion.Version60; break;
							case "AUTO":
								Sioux.Info("Must auto detect the schema version of remote " + Oem.Watchdoc.Name + " database....");
								// Use the ConnManager to resolve the connection ! do not open a connection bypassing all connection management stuff
								using (var cn = sqlRemote.Connect(open: true))
								{
									StatsCheckDbStatus status;
									// CheckDB reports the detected schema version through status;
									// the using block closes the connection once detection is
									// done.
									CheckDB(sqlRemote, cn, keepOpened: false, status: out status);
									remoteDatabaseVersion = status.Version;
									Sioux.Info($"Remote {Oem.Watchdoc.Name} database has been detected to be of version: {remoteDatabaseVersion}");
								}
								break;
							default:
								throw new InvalidOperationException("Remote " + Oem.Watchdoc.Name + " database format '" + remoteFormat + "' is not supported for data replication.");
						}
						// Each remote endpoint is created with !push, the role opposite to the
						// local one. The converter is then chosen from the local version and the
						// direction. For example, local 5.1 pushing to remote 4.2 uses 51To42,
						// while pulling from remote 4.2 uses 42To51.
						switch (remoteDatabaseVersion)
						{
							case StatDbVersion.Version41:
							{
								// A remote 4.1 database may only be the source, so only pull is
								// allowed.
								if (push) throw new InvalidOperationException("Remote database is in version 4.1 and cannot be used as the target of the replication");
								remoteEndPoint = new Replication.Legacy41SqlEndPoint(sqlRemote, !push);
								// Only local 4.2, 5.1 and 5.2 can receive 4.1 data; any other
								// local version throws.
								switch (this.DatabaseVersion)
								{
									case StatDbVersion.Version42:
									{
										converter = Entities.Watchdoc41To42EntityConverter.Default;
										break;
									}
									case StatDbVersion.Version51:
									case StatDbVersion.Version52:
									{
										converter = Entities.Watchdoc41To51EntityConverter.Default;
										break;
									}
									default: throw new InvalidOperationException(String.Format("Local database '{0}' to Remote database '{1}' is not supported for data replication.", this.DatabaseVersion, remoteDatabaseVersion));
								}
								stripLowerCaseFlags = true; // migrations de la 4.1 vers la 4.2
								break;
							}
							case StatDbVersion.Version42:
							{
								remoteEndPoint = new Replication.Stats42SqlEndPoint(sqlRemote, !push);
								switch (this.DatabaseVersion)
								{
									// Local 5.1 and 5.2 share the 5.1 converters in every branch.
									case StatDbVersion.Version51: converter = push ? Entities.Watchdoc51To42EntityConverter.Default : Entities.Watchdoc42To51EntityConverter.Default; break;
									case StatDbVersion.Version52: converter = push ? Entities.Watchdoc51To42EntityConverter.Default : Entities.Watchdoc42To51EntityConverter.Default; break;
									case StatDbVersion.Version41: converter = Entities.Watchdoc41To42EntityConverter.Default; break;
									// Any other local version, including 4.2 itself, keeps the
									// default converter.
									default: converter = converter; break;
								}
								break;
							}
							case StatDbVersion.Version51:
							case StatDbVersion.Version52:
							{
								remoteEndPoint = new Replication.Stats51SqlEndPoint(sqlRemote, !push);
								switch (this.DatabaseVersion)
								{
									case StatDbVersion.Version42: converter = push ? Entities.Watchdoc42To51EntityConverter.Default : Entities.Watchdoc51To42EntityConverter.Default; break;
									case StatDbVersion.Version54: converter = push ? Entities.Watchdoc54To51EntityConverter.Default : Entities.Watchdoc51To54EntityConverter.Default; break;
									// A local 4.1 database can reach this point in push mode,
									// because it passed the local check as a source, so the pair
									// is refused here.
									case StatDbVersion.Version41: throw new InvalidOperationException(String.Format("Local database '{0}' to Remote database '{1}' is not supported for data replication.", this.DatabaseVersion, remoteDatabaseVersion));
									// Local 5.1, 5.2 and 6.0 keep the default converter against a
									// 5.x remote.
									default: converter = converter; break;
								}
								break;
							}
							case StatDbVersion.Version54:
							{
								remoteEndPoint = new Replication.Stats54SqlEndPoint(sqlRemote, !push);
								switch (this.DatabaseVersion)
								{
									case StatDbVersion.Version42: converter = push ? Entities.Watchdoc42To54EntityConverter.Default : Entities.Watchdoc54To42EntityConverter.Default; break;
									case StatDbVersion.Version51: converter = push ? Entities.Watchdoc51To54EntityConverter.Default : Entities.Watchdoc54To51EntityConverter.Default; break;
									case StatDbVersion.Version52: converter = push ? Entities.Watchdoc51To54EntityConverter.Default : Entities.Watchdoc54To51EntityConverter.Default; break;
									case StatDbVersion.Version60: converter = push ? Entities.Watchdoc60To54EntityConverter.Default : Entities.Watchdoc54To60EntityConverter.Default; break;
									case StatDbVersion.Version41: throw new InvalidOperationException(String.Format("Local database '{0}' to Remote database '{1}' is not supported for data replication.", this.DatabaseVersion, remoteDatabaseVersion));
									// Local 5.4 against remote 5.4 keeps the default converter.
									default: converter = converter; break;
								}
								break;
							}
							case StatDbVersion.Version60:
							{
								remoteEndPoint = new Replication.Stats60SqlEndPoint(sqlRemote, !push);
								switch (this.DatabaseVersion)
								{
									case StatDbVersion.Version42: converter = push ? Entities.Watchdoc42To60EntityConverter.Default : Entities.Watchdoc60To42EntityConverter.Default; break;
									case StatDbVersion.Version51: converter = push ? Entities.Watchdoc51To60EntityConverter.Default : Entities.Watchdoc60To51EntityConverter.Default; break;
									case StatDbVersion.Version52: converter = push ? Entities.Watchdoc51To60EntityConverter.Default : Entities.Watchdoc60To51EntityConverter.Default; break;
									case StatDbVersion.Version54: converter = push ? Entities.Watchdoc54To60EntityConverter.Default : Entities.Watchdoc60To54EntityConverter.Default; break;
									case StatDbVersion.Version41: throw new InvalidOperationException(String.Format("Local database '{0}' to Remote database '{1}' is not supported for data replication.", this.DatabaseVersion, remoteDatabaseVersion));
									default: converter = converter; break;
								}
								break;
							}
							default: throw new InvalidOperationException("Invalid remote database version " + remoteDatabaseVersion);
						}
						break;
					}
				case "MASTERSERVER":
					{
						// la destination est un autre serveur watchdoc
						if (!(this.Context.Server is Servers.MemberServer member))
						{
							throw new InvalidOperationException("Invalid target-type MASTERSERVER, server is not member of a domain...");
						}

						// Only the scheme, host and port are kept; each endpoint is given its own
						// base path below.
						var primaryMasterServerUri = member.DomainController.PrimaryMaster.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
						// Requests are authenticated through Context.MakeRemoteQuery, and the user
						// agent carries this server's version.
						var client = new DspWebClient(primaryMasterServerUri)
						{
							UserAgent = AWDSpoolMonitor.MakeHttpUserAgent("DataReplication/" + Context.Server.Version),
							AuthenticationHandler = (q, c) => Context.MakeRemoteQuery(q)
						};

						DspQuery versionCheckQuery;
						// The 2.0 protocol is used only when the probe returns OK with a JSON body
						// whose protocolVersion is 2. A non-OK status, an empty body or an exception keeps
						// the 1.0 client.
						bool useSingleBulk = false; // by default
						const string versionCheckUrl = "/stats/20/replication/versionCheck";
						// try to check server version with 2.0
						try
						{
							versionCheckQuery = client.Get(versionCheckUrl);
							if (versionCheckQuery.Response.StatusCode == System.Net.HttpStatusCode.OK)
							{ // The request was successful, server is version 2.0
								var v20 = versionCheckQuery.Response.GetBodyAsJson().AsObject();
								// A JSON body that does not parse to an object gives null here,
								// which keeps useSingleBulk false.
								useSingleBulk = (v20 != null) && (v20.Get<int>("protocolVersion") == 2);
							}
						}
						catch (Exception ex)
						{
							if (Sioux.IsWarning) Sioux.Warning("Exception caught while checking server controller version, will use 1.0 client: " + ex.Message);
						}

						if (!useSingleBulk)
						{
							// Both HTTP endpoints receive the local schema version; only the class
							// and the base path differ between the two protocols.
							remoteEndPoint = new Replication.RemoteHttp10TargetEndPoint(client, "/stats/replication", DatabaseVersion);
						}
						else
						{
							remoteEndPoint = new Replication.RemoteHttp20TargetEndPoint(client, "/stats/20/replication", DatabaseVersion);
						}

						break;
					}
				default: throw new InvalidOperationException("Invalid target-type '" + format + "'. Please check the configuration!");
			}

			Data.Replication.IDataReplicationSource source;
			Data.Replication.IDataReplicationTarget target;
			// The as-casts check that each endpoint supports the role the direction gives it. A
			// mismatch throws before the start date is recorded.
			if (push)
			{
				source = localEndPoint as Data.Replication.IDataReplicationSource;
				target = remoteEndPoint as Data.Replication.IDataReplicationTarget;
				if (source == null) throw new InvalidOperationException("Invalid type for source local endpoint: " + localEndPoint.GetType().Name);
				if (target == null) throw new InvalidOperationException("Invalid type for target remote endpoint: " + remoteEndPoint.GetType().Name);
			}
			else
			{
				source = remoteEndPoint as Data.Replication.IDataReplicationSource;
				target = localEndPoint as Data.Replication.IDataReplicationTarget;
				if (source == null) throw new InvalidOperationException("Invalid type for source remote endpoint: " + remoteEndPoint.GetType().Name);
				if (target == null) throw new InvalidOperationException("Invalid type for target local endpoint: " + localEndPoint.GetType().Name);
			}

			// mettre à jour la date de démarrage du réplication (et sauvegarder le fichier de config, c'est plus sûr...)
			this.LastDataReplicationStartDate = now;
			Renvolia.Configuration.Config.SaveLater();

			// Roles and document events are copied incrementally; every other setting keeps the
			// value the settings object starts with.
			var replicationManager = new Data.Replication.DataReplicationManager(source, target)
			{
				Converter = converter,
				Settings =
				{
					BatchSize = batchSize,
					Throttling = throttling,
					ProcessRoles = Data.Replication.DataReplicationCopyMode.Incremental,
					ProcessDocumentsEvents = Data.Replication.DataReplicationCopyMode.Incremental,
				}
			};

			if (push)
			{ // on export en version 5.1> uniquement, ne pas exporter TOUS les serveurs (winspool, email, web...)
				// By default a push sends only this server's rows, and process-all-servers lifts
				// that restriction. Pull runs are never restricted here.
				if (!ConfigStats.GetBoolean("export/replication/process-all-servers", false))
				{
					replicationManager.Settings.RestrictToServer = Context.ServerId;
				}
			}

			#region cleanup

			// A null age means this cleanup step is off: either the option is disabled or its
			// duration is zero.
			TimeSpan? keepMovedRecordsAge = default;

			if (ConfigStats.GetBoolean("cleanup/delete-moved", false))
			{ // delete after successfull replication (to delete moved-only records)
				keepMovedRecordsAge = this.ConfigStats.GetDuration("cleanup/retention", TimeSpan.Zero);
				if (keepMovedRecordsAge == TimeSpan.Zero) keepMovedRecordsAge = null;
			}

			TimeSpan? cleanupAllRecordsAge = default;

			if (ConfigStats.GetBoolean("cleanup/delete-all", false))
			{ // delete after successfull replication (delete moved and orphans jobdb records, document with no pages, etc...)
				cleanupAllRecordsAge = this.ConfigStats.GetDuration("cleanup/max-age", TimeSpan.Zero);
				if (cleanupAllRecordsAge == TimeSpan.Zero) cleanupAllRecordsAge = null;
			}
			// When both cleanups use the same age, only the delete-all pass is kept. For example,
			// retention of 30 days and a max-age of 30 days leaves keepMovedRecordsAge null.
			// Different ages keep both passes.
			if (cleanupAllRecordsAge != null && cleanupAllRecordsAge == keepMovedRecordsAge)
			{ // No need to cleanup twice !
				keepMovedRecordsAge = null;
			}

			#endregion

			// The monitor receives the collector itself, the direction, the flag for stripping
			// lower-case flags, and both cleanup ages.
			var monitor = new Replication.StatReplicationMonitor(this, replicationManager, push, stripLowerCaseFlags, keepMovedRecordsAge, cleanupAllRecordsAge);

			// The monitor is assigned before Start, so the callback, which disposes it and clears
			// this field, always finds it set.
			this.s_dataReplicationMonitor = monitor;
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"DataReplicationStart from {source} to {target}, started at {now.ToDateTimeString()} (expected {expectedCurrentTime.ToDateTimeString()})");
			}
			// Completion or failure is reported through DataReplicationCallbackHandler.
			monitor.Start(DataReplicationCallbackHandler);
		}

		/// <summary>
		/// Does nothing when no monitor exists or the monitor is no longer running. With force it
		/// calls Stop; otherwise it calls Abort.
		/// </summary>
		public void DataReplicationAbort(bool force)
		{
			var monitor = s_dataReplicationMonitor;
			if (monitor == null || !monitor.IsRunning)
			{
				return;
			}
			if (force)
			{
				monitor.Stop();
			}
			else
			{
				monitor.Abort();
			}
		}

		/// <summary>
		/// The monitor passes this method an exception on failure and null on success.
		/// </summary>
		private void DataReplicationCallbackHandler(Exception error)
		{
			var now = DateTime.Now;
			// enregistrer la fin de la réplication
			this.LastDataReplicationCompletionDate = now;
			// Vérifier si on sort du planning !
			var nextDataReplicationScheduledDate = this.NextDataReplicationScheduledDate;
			var nextDataReplicationActualDate = this.NextDataReplicationActualDate;
			// If the run ends after the next slot, a new slot is requested relative to now and the
			// random delay is applied again. For example, with a slot at 02:00 and a run ending at
			// 02:40, GetNextDataReplicationDate is called with the 02:00 slot and the time 02:40.
			if (now >= nextDataReplicationScheduledDate)
			{
				// Le replication a pris trop de temps comparé à l'heure du prochain job.
				// On reprogramme la replication dans le futur le plus proche...
				nextDataReplicationScheduledDate = this.GetNextDataReplicationDate(nextDataReplicationScheduledDate, now);
				this.NextDataReplicationScheduledDate = nextDataReplicationScheduledDate;
				nextDataReplicationActualDate = !this.IsDataReplicationDelayedRandomly ? nextDataReplicationScheduledDate : nextDataReplicationScheduledDate + this.GetDataReplicationRandomDelay();
				this.NextDataReplicationActualDate = nextDataReplicationActualDate;
				if (Sioux.IsWarning) Sioux.Warning("Last data replication took longer than expected, and the next replication has been rescheduled to " + nextDataReplicationActualDate.ToString());
			}

			if (error != null)
			{ // Erreur !
				if (Sioux.IsWarning) Sioux.Debug("DataReplicationCallbackHandler() received error: " + error.Message);
				this.LastDataReplicationError = error.Message;
				// Failure is logged at fatal level together with the next attempt time, and the
				// message stays in LastDataReplicationError until a later success clears it.
				Sioux.Fatal($"Last data replication failed. Started at {this.LastDataReplicationStartDate}, ended at {now}. Next attempt will be at {nextDataReplicationActualDate}", error);
			}
			else
			{ // Succès !
				if (Sioux.IsDebug) Sioux.Debug("DataReplicationCallbackHandler() success");
				this.LastDataReplicationError = null;
			}

			// The monitor is disposed and the field cleared on both success and failure, so the
			// abort methods then find no monitor.
			var tmp = s_dataReplicationMonitor;
			if (tmp != null)
			{
				tmp.Dispose();
				s_dataReplicationMonitor = null;
			}

			// Schedules a save of the completion date, the error and any new schedule.
			Renvolia.Configuration.Config.SaveLater();
		}

		public bool IsDataMigrationEnabled
		{
			get
			{
				// Enabled when the key is absent.
				return this.ConfigStats.GetBoolean("export/migration-enabled", true);
			}
		}

		public bool IsDataMigrationAutoStartEnabled
		{
			get
			{
				// Disabled when the key is absent.
				return this.ConfigStats.GetBoolean("export/migration-auto-start", false);
			}
		}

		public bool IsDataMigrationRunning
		{
			get { return s_dataMigrationMonitor?.IsRunning ?? false; }
		}

		public bool IsDataMigrationRequired
		{
			get
			{
				// This is true only for schema 5.4 or later, when the metadata has been loaded and
				// its STATUS entry is MIGRATION_REQUIRED. If any of these conditions fails, the
				// result is false.
				return
					(this.DatabaseVersion >= StatDbVersion.Version54)
					&& this.s_dbMetadataKnown
					&& this.s_dbMetadata.TryGetValue("STATUS", out var status)
					&& (status == "MIGRATION_REQUIRED");
			}
		}

		public string GetDataMigrationStatus(string culture)
		{
			// Returns null when no migration monitor exists.
			return s_dataMigrationMonitor?.GetCurrentStatus(culture);
		}

		public void AppendMigrationStatus(CrystalXmlWriter builder, System.Text.StringBuilder sb, int depth)
		{
			// Writes nothing when no migration monitor exists.
			s_dataMigrationMonitor?.AppendCurrentStatus(builder, sb, depth);
		}

		public DateTime? LastDataMigrationStartDate
		{
			get { return this.ConfigStats.GetDate("export/migration/@last-start-date"); }
			set { this.ConfigStats.SetDate("export/migration/@last-start-date", value); }
		}

		public DateTime? LastDataMigrationCompletionDate
		{
			get { return this.ConfigStats.GetDate("export/migration/@last-completion-date"); }
			// Setting the completion date to null stores DateTime.MinValue in the configuration.
			set { this.ConfigStats.SetDate("export/migration/@last-completion-date", value ?? DateTime.MinValue); }
		}

		public string LastDataMigrationError
		{
			get { return this.ConfigStats.GetString("export/migration/@last-error", null); }
			set { this.ConfigStats.SetString("export/migration/@last-error", value); }
		}

		/// <summary>
		/// Migrates in place through a single local endpoint. Schema 5.4 uses the 51To54 converter
		/// and schema 6.0 uses the 54To60 converter; any other local version throws.
		/// </summary>
		public void DataMigrationStart(bool manually)
		{
			var now = DateTime.Now;
			Data.Entities.IEntityConverter converter = null;

			// The defaults are larger than for replication: 5000 rows per batch and a 100 ms
			// throttling between batches.
			int batchSize = this.ConfigStats.GetInt("export/migration/batch-size") ?? 5000;
			var throttling = this.ConfigStats.GetDuration("export/migration/throttling") ?? TimeSpan.FromMilliseconds(100);

			var localSqlProxy = new Data.SqlProxy(this.SQLProxy, Oem.Watchdoc.Name + " Data Migration (" + Context.ServerName + " v" + AWDSpoolMonitor.ServerVersion + ")");
			Data.Replication.IDataReplicationEndPoint localEndPoint;
			switch (this.DatabaseVersion)
			{
				case StatDbVersion.Version54:
				{
						converter = Entities.Watchdoc51To54EntityConverter.Default;
						localEndPoint = new Replication.Stats54SqlEndPoint(localSqlProxy, isSource: false);
					break;
				}
				case StatDbVersion.Version60:
					{
						converter = Entities.Watchdoc54To60EntityConverter.Default;
						localEndPoint = new Replication.Stats60SqlEndPoint(localSqlProxy, isSource: false);
						break;
					}
				default: throw new InvalidOperationException("Invalid local database version " + this.DatabaseVersion);
			}

			// The same endpoint object must implement both the source and the target interfaces;
			// otherwise the run is refused before any date is written.
			var source = localEndPoint as Data.Replication.IDataReplicationSource;
			if (source == null) throw new InvalidOperationException("Invalid type for source local endpoint: " + localEndPoint.GetType().Name);

			var target = localEndPoint as Data.Replication.IDataReplicationTarget;
			if (target == null) throw new InvalidOperationException("Invalid type for target local endpoint: " + localEndPoint.GetType().Name);

			// mettre à jour la date de démarrage du réplication (et sauvegarder le fichier de config, c'est plus sûr...)
			this.LastDataMigrationStartDate = now;
			// Completion and error are reset, so while the run is in progress only the start date
			// is set.
			this.LastDataMigrationCompletionDate = null;
			this.LastDataMigrationError = null;
			Renvolia.Configuration.Config.SaveLater();

			var migrationManager = new Data.Replication.DataReplicationManager(source, target)
			{
				Converter = converter,
				Settings =
				{
					BatchSize = batchSize,
					Throttling = throttling,
				}
			};

			var monitor = new Replication.StatMigrationMonitor(this, migrationManager);
			this.s_dataMigrationMonitor = monitor;
			// Unlike replication, nothing is scheduled here; the monitor runs once and reports
			// through DataMigrationCallbackHandler.
			monitor.Start(DataMigrationCallbackHandler);
		}

		public void DataMigrationAbort(bool force)
		{
			var monitor = s_dataMigrationMonitor;
			if (monitor == null || !monitor.IsRunning)
			{
				return;
			}
			if (force)
			{
				monitor.Stop();
			}
			else
			{
				monitor.Abort();
			}
		}

		/// <summary>
		/// Records completion and error the same way as the replication callback, but without
		/// rescheduling. Cache clearing and the storage statistics refresh run after both success
		/// and failure.
		/// </summary>
		private void DataMigrationCallbackHandler(Exception error)
		{
			var now = DateTime.Now;
			// enregistrer la fin de la réplication
			this.LastDataMigrationCompletionDate = now;

			if (error != null)
			{ // Erreur !
				if (Sioux.IsWarning) Sioux.Debug("DataMigrationCallbackHandler() received error: " + error.Message);
				this.LastDataMigrationError = error.Message;
				Sioux.Fatal($"Last data migration failed. Started at {this.LastDataMigrationStartDate}, ended at {now}.", error);
			}
			else
			{ // Succès !
				if (Sioux.IsDebug) Sioux.Debug("DataMigrationCallbackHandler() success");
				this.LastDataMigrationError = null;
			}

			var tmp = s_dataMigrationMonitor;
			if (tmp != null)
			{
				tmp.Dispose();
				s_dataMigrationMonitor = null;
			}

			Renvolia.Configuration.Config.SaveLater();

			if (Sioux.IsInfo) Sioux.Info("Clearing cache after successfull migration...");
			this.ClearCache();

			if (Sioux.IsInfo) Sioux.Info("Updating storage statistics after successfull migration...");
			this.UpdateStorageStats();

		}

		/// <summary>
		/// Handle of the pending aggregation alarm; it is null when none is held.
		/// </summary>
		public Alarm AggregateDatabase { get; set; }

		#region Methods

		/// <summary>
		/// Cancels the pending alarm first, then reschedules only when aggregation is enabled, so
		/// turning aggregation off leaves no alarm.
		/// </summary>
		public void ManageAggregationSchedule()
		{
			if ( AggregateDatabase != null )
			{
				Context.Scheduler.ClearAlarm( AggregateDatabase );
				AggregateDatabase = null;
			}

			if ( IsAggregateStats )
			{
				AddDatabaseAggregationAlarm();
			}
		}

		public void DoDatabaseAggregation( object sender, AlarmEventArgs e )
		{
			if ( Sioux.IsProfile ) Sioux.Profile( "Periodic Database aggregation event" );
			// The stored procedure runs only on schema 6.0 or later; older schemas skip it but
			// still get the alarm rearmed.
			if (this.DatabaseVersion >= StatDbVersion.Version60)
			{
				// Database Aggregate 
				try
				{
					SqlRawQuery query = SQLProxy.CreateRawQuery( "exec sp_watchdoc_aggregate" );

					// Any failure is logged and swallowed, so the next alarm below is still
					// scheduled.
					int nr = SQLProxy.ExecuteNonQuery( query );
					if( Sioux.IsDebug ) Sioux.Debug( string.Format( "The aggregation has affected {0} records", nr ) );

				}
				catch ( Exception ex )
				{
					if( Sioux.IsError ) Sioux.Error( "Failed to aggregate the database", ex );
				}
			}
			// Each run schedules the next one, which makes the alarm recur.
			AddDatabaseAggregationAlarm();
		}

		public void AddDatabaseAggregationAlarm()
		{
			// A missing or empty crontab schedules nothing, which ends the recurrence.
			var crontab = ConfigStatsConfig.GetString( "aggregate-crontab" );
			if ( !string.IsNullOrEmpty( crontab ) )
			{
				try
				{
					// An invalid crontab expression or a scheduler error is caught and logged,
					// leaving AggregateDatabase as it was.
					var cts = Renvolia.Threading.Scheduling.CronTabSchedule.FromCronTabSyntax( crontab );
					// The next run is the first date the crontab allows after the current time.
					var nextRunDate = cts.GetNextValidDate( DateTime.Now );
					AggregateDatabase = Context.Scheduler.AddAlarm( nextRunDate, DoDatabaseAggregation, null, null, null, nextRunDate );

				}
				catch ( Exception ex )
				{
					if( Sioux.IsError ) Sioux.Error( "Unable to set Alarm for database aggregation", ex );
				}
			}
		}
		
		#endregion

	}

}
