using System;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Injection;
using Renvolia.JobTicketManager;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Ticketing;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.Distributed
{
	/// <summary>Initialise and contrôle les opérations relatives au mode inter-serveurs</summary>
	[DebuggerDisplay("Enabled={IsEnabled}, Ready={IsReady}, Local={IsLocalConfiguration}, Storage={Storage}, Id={Context.ServerId}")]
	public class ClusterManager
	{

		private static readonly SiouxSink Sioux = new SiouxSink("CLUSTER", nameof(ClusterManager));

		/// <summary>Table contenant les settings des Devices</summary>
		public const string TABLE_DEVICESETTINGS = "device_settings";
		/// <summary>Table contenant la cache des settings</summary>
		public const string TABLE_JSONDB = "jsondb";
		/// <summary>Table contenant les états des jobs</summary>
		public const string TABLE_USERJOBS = "userjobs";

		public static class RequiredFields
		{
			/// <summary>Liste des champs requis pour la table device_settings</summary>
			internal static readonly string[] DeviceSettings = { "devID", "devETAG", "devSERVER", "devVERSION", "devMODIFIED", "devFORMAT", "devCONFIG" };
			/// <summary>Liste des champs requis pour la table jsondb</summary>
			internal static readonly string[] JsonDb = { "jsKEY", "jsBLOB" };
			/// <summary>Liste des champs requis pour la table userjobs</summary>
			internal static readonly string[] UserJobs = { "ujUSER", "ujSERVER", "ujQUEUE", "ujJOB" };
		}

		/// <summary>Ctor</summary>
		/// <param name="context">Context courant</param>
		public ClusterManager(WatchdocContext context)
		{
			this.Context = context;
		}

		/// <summary>Contexte courant</summary>
		public WatchdocContext Context { get; }

		/// <summary>Indique si ce serveur fait partie du cluster</summary>
		public bool IsEnabled { get; private set; }
		/// <summary>Indique si ce serveur utilise une configuration de cluster locale</summary>
		public bool IsLocalConfiguration { get; private set; }
		/// <summary>Indique si le mode cache est actif ou non</summary>
		public bool CacheEnabled { get; private set; }
		/// <summary>Indique le temps d'activation du mode cache</summary>
		public Duration FuseDuration { get; private set; }
		/// <summary>Interval d'envoi du mail</summary>
		public Duration ErrorNotificationInterval { get; private set; }
		/// <summary>Interval de réception du cache</summary>
		public Duration CacheNotificationInterval { get; private set; }
		/// <summary>Délai minimal avant le retour au mode normal</summary>
		public Duration DelayBeforeBackOnline { get; private set; }
		/// <summary>Nombre de requêtes correctes avant le retour au mode normal</summary>
		public int NbSuccessBeforeSwitch { get; private set; }
		/// <summary>Mode de stockage utilisé</summary>
		public ClusterStorage Storage { get; private set; }

		/// <summary>Thread responsable de la mise à jour périodique de la configuration</summary>
		public ConfigUpdaterThread ConfigUpdater { get; set; }

		/// <summary>Indique si le gestionnaire est prêt à l'emploi</summary>
		public bool IsReady { get; private set; }

		/// <summary>Initialise les objets</summary>
		public void Init()
		{
			// Init runs only once. Later calls return at once, so changed config options are
			// re-read only after ShutdownAsync has cleared IsReady.
			if (this.IsReady) return;

			if (Sioux.IsDebug) Sioux.Debug("Starting Cluster Manager...");

			//lecture des options dans la config XML
			this.IsLocalConfiguration = this.Context.Server.ConfigNode.GetBoolean("use-local-cluster-config", false);

			this.IsEnabled = this.Context.ConfigCluster.GetBoolean("enabled", false);
			// When the "storage" option is missing, DISK is used. The string is matched
			// case-sensitively in the switch below, so any other spelling reaches the
			// NotSupportedException branch.
			string storage = this.Context.ConfigCluster.GetString("storage", null) ?? "DISK";

			// The cache options are read even when the cluster is disabled. Values are whole
			// minutes: the defaults give a fuse of 3 * 60 = 180 minutes, notifications every 15
			// minutes, and a return to normal after at least 20 minutes and 3 successful requests.
			this.CacheEnabled = this.Context.ConfigCluster.GetBoolean("cache/enabled", true);
			this.FuseDuration = Duration.FromMinutes(this.Context.ConfigCluster.GetInt("cache/fuse-duration-min", 3 * 60));
			this.CacheNotificationInterval = Duration.FromMinutes(this.Context.ConfigCluster.GetInt("cache/cache-notification-delay-min", 15));
			this.ErrorNotificationInterval = Duration.FromMinutes(this.Context.ConfigCluster.GetInt("cache/error-notification-delay-min", 15));
			this.DelayBeforeBackOnline = Duration.FromMinutes(this.Context.ConfigCluster.GetInt("cache/delay-before-back-online-min", 20));
			this.NbSuccessBeforeSwitch = this.Context.ConfigCluster.GetInt("cache/nb-success-before-back-online", 3);

			// Only an enabled cluster selects a shared store. The two Configure calls at the end
			// of this branch read Storage and Store, so they must stay after the switch.
			if (this.IsEnabled)
			{
				//on a un mode de stockage défini
				switch (storage)
				{
					case "SQL":
					{
						this.Storage = ClusterStorage.SQL;
						// Connection settings come from the "sql" sub-node. GetSqlProxy later
						// hands this store's SqlProxy to the job ticket and queue config stores.
						var store = new SqlClusterStore(this.Context.ConfigCluster.GetConfigNode("sql"), this.Context.SecureConfig);
						this.Store = store;
						Sioux.Info("Interserver operations will use SQL database " + store.SqlProxy.SecuredConnectionString);
						break;
					}

					case "DISK":
					{
						// The property pattern is false when Server is null. This only logs:
						// Storage is still set to DISK, and the Configure calls below then skip
						// their DISK cases with a warning.
						if (this.Context.Server is { IsMemberOfDomain: true })
						{
							Sioux.Fatal("The DISK storage mode cannot be used when interserver communication is enabled! Please update the cluster storage mode to one of the supported online modes (SQL, ...).");
						}
						this.Storage = ClusterStorage.DISK;
						break;
					}

					case "TEST":
					{
						this.Storage= ClusterStorage.TEST;
						
						// The store must already be registered in the provider. A null resolve
						// aborts Init before IsReady is set.
						var store = this.Context.Provider.Resolve<IClusterStore>();
						if (store == null)
						{
							throw new InvalidOperationException("In TEST storage mode, the IClusterStore service must be injected before starting the ClusterManager !");
						}
						Sioux.Info("Will use injected cluster store of type " + TypeHelper.GetFriendlyName(store.GetType()));
						this.Store = store;
						break;
					}

					case "MEMORY":
					{
						this.Storage = ClusterStorage.MEMORY;
						
						var store = new InMemoryClusterStore();
						Sioux.Info("Will use MEMORY storage mode (TEST ONLY!)");
						this.Store = store;
						break;
					}
					default:
						// Throwing here leaves IsReady false, so Init can be called again after
						// the config is corrected.
						throw new NotSupportedException($"Storage mode '{storage}' is not supported. Please update the cluster storage mode to one of the supported modes (SQL, ...).");
				}

				ConfigureJobTicketManager();

				ConfigureProxyQueueManager();

			}
			else
			{
				//inter-serveurs pas actif, on force le mode stockage en local quoiqu'il en soit pour eviter toute confusion
				if (storage != "DISK")
				{
					Sioux.Warning("The cluster storage mode '" + storage + "' will be ignored and reverted back to DISK because the interserver cluster is not enabled.");
				}
				// Store is not assigned in this branch, and neither manager is built.
				this.Storage = ClusterStorage.DISK;
			}

			//ready
			this.IsReady = true;
			if (Sioux.IsVerbose) Sioux.Verbose("Cluster Manager is ready.");
		}

		/// <summary>Arrête proprement les objets pendant un arrêt de service</summary>
		/// <param name="ct">Token d'annulation</param>
		public async Task ShutdownAsync(CancellationToken ct)
		{
			// Only the Store reset depends on IsReady. The steps below always run and check for
			// null first, so they also run after an Init that failed part-way.
			if (this.IsReady)
			{
				this.IsReady = false;

				if (Sioux.IsDebug) Sioux.Debug("Stopping Cluster Manager...");

				//RAZ pour eviter any fail ultérieur
				this.Store = null;

				if (Sioux.IsVerbose) Sioux.Verbose("Cluster Manager stopped.");
			}
			
			this.JobTicketManager?.Stop();
			
			// The field is cleared before stopping, so a repeated shutdown finds null. The using
			// block disposes the updater even if Stop throws. Non-fatal errors are only logged so
			// that the queue store below is still disposed.
			var configUpdater = this.ConfigUpdater;
			if (configUpdater != null)
			{
				this.ConfigUpdater = null;
				Sioux.Debug("Stopping ConfigUpdater...");

				try
				{
					using (configUpdater)
					{
						configUpdater.Stop();
					}
					Sioux.Verbose("ConfigUpdater has been stopped.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("Failed to stop ConfigUpdater: [" + e.GetType().Name + "] " + e.Message);
				}
			}

			var pqmStore = this.ProxyQueueManager;
			if (pqmStore != null)
			{
				this.ProxyQueueManager = null;
				Sioux.Debug("Stopping ProxyQueueManager...");

				try
				{
					(pqmStore.Store as IDisposable)?.Dispose();
					Sioux.Verbose("ProxyQueueManager has been stopped.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("Failed to stop ProxyQueueManager: [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		/// <summary>Interface d'accès aux infos stockées dans le cluster</summary>
		public IClusterStore Store { get; private set; }

		/// <summary>Renvoie True s'il s'agit d'un store de type SQL</summary>
		public bool IsSql()
		{
			// Returns false once ShutdownAsync has cleared Store.
			return this.Store is SqlClusterStore;
		}

		/// <summary>Renvoie le proxy SQL du store, ou null s'il ne s'agit pas d'un store de type SQL</summary>
		public SqlProxy GetSqlProxy()
		{
			// Returns null while the cluster is disabled, even if Store holds a SQL store.
			if (this.IsEnabled)
			{
				if (this.Store is SqlClusterStore store)
				{
					return store.SqlProxy;
				}
			}
			return null;
		}

		/// <summary>Distributed JobTicket Mapper</summary>
		public Renvolia.JobTicketManager.JobTicketManager JobTicketManager { get; set; }

		/// <summary>
		/// Relies on Storage already being chosen by Init. A non-fatal failure is logged and
		/// rethrown, so Init stops with IsReady still false.
		/// </summary>
		public void ConfigureJobTicketManager()
		{
			Sioux.Verbose("Initializing Distributed JobTicket Mapper...");

			try
			{
				if (this.IsEnabled)
				{
					//on a un mode de stockage défini
					switch (this.Storage)
					{
						case ClusterStorage.SQL:
						{
							var sql = GetSqlProxy();
							if (sql == null) throw new InvalidOperationException("Cannot enable Distributed JobTicket Mapper in SQL mode because the SQL configuration is missing!");
							this.JobTicketManager = new Renvolia.JobTicketManager.JobTicketManager(this.Context.ServerId, sql);
							break;
						}

						case ClusterStorage.MEMORY:
						{
							// The cast is needed so that the null argument selects the
							// IJobTicketMapper constructor rather than the SqlProxy one.
							this.JobTicketManager = new Renvolia.JobTicketManager.JobTicketManager(this.Context.ServerId, (IJobTicketMapper) null);
							break;
						}

						case ClusterStorage.TEST:
						{
							var mapper = this.Context.Provider.Resolve<IJobTicketMapper>();
							if (mapper == null) 
								{
									throw new InvalidOperationException("In TEST storage mode, the IJobTicketMapper service must be injected before starting the JobTicketManager !");
								}
							if (Sioux.IsInfo) Sioux.Info("Distributed JobTicket Mapper is using injected config store of type " + TypeHelper.GetFriendlyName(mapper.GetType()));
							this.JobTicketManager = new Renvolia.JobTicketManager.JobTicketManager(this.Context.ServerId, mapper);
							break;

						}

						case ClusterStorage.DISK:
						{
							Sioux.Warning("Cannot initialize JobTicket Mapper in DISK mode when cluster mode is enabled!");
							// In DISK mode JobTicketManager stays null, so callers must check for
							// null, as ShutdownAsync does.
							this.JobTicketManager = null;
							break;
						}

						// Reached only by ClusterStorage values not listed above. These also
						// require an IJobTicketMapper to be injected.
						default:
						{
							var mapper = this.Context.Provider.Resolve<IJobTicketMapper>();
							if (mapper == null) throw new InvalidOperationException("Injected mapper cannot be null");
							this.JobTicketManager = new Renvolia.JobTicketManager.JobTicketManager(this.Context.ServerId, mapper);
							Sioux.Verbose("Distributed JobTicket Mapper is enabled, using injected mapper of type " + TypeHelper.GetFriendlyName(mapper.GetType()) + ".");
							break;
						}
					}
				}
				else
				{
					Sioux.Info("Distributed JobTicket Mapper is disabled.");
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Fatal("Failed to initialize the Distributed JobTicket Mapper! Interserver operations will be degraded.", e);
				throw;
			}
		}

		/// <summary>Gestionnaire des Ticket-Proxy Queues</summary>
		public ProxyQueueManager ProxyQueueManager { get; set; }

		/// <summary>
		/// Any running updater is stopped first, even when the cluster is disabled, so repeated
		/// calls never leave two updater threads running.
		/// </summary>
		public void ConfigureProxyQueueManager()
		{
			//si on a déjà un config updater, on l'arrête d'abord
			var configUpdater = this.ConfigUpdater;
			if (configUpdater != null)
			{
				this.ConfigUpdater = null;
				using (configUpdater)
				{
					configUpdater.Stop();
				}
			}

			if (!this.IsEnabled)
			{
				if (Sioux.IsDebug) Sioux.Debug($"{nameof(ProxyQueueManager)} is disabled and will not be started.");
				return;
			}

			//config updater, facultatif
			if (this.Context.Modules.ConfigUpdaterEnabled)
			{
				try
				{
					this.ConfigUpdater = new ConfigUpdaterThread(this.Context);
					if (Sioux.IsVerbose) Sioux.Verbose("Starting ConfigUpdater thread...");
					// A failure here is not rethrown. The queue manager is still built below, but
					// settings are not replicated.
					this.ConfigUpdater.Start();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("ConfigUpdater thread failed to start! Queue settings will NOT be replicated to the central repository!", e);
					// Note: pas grave, on ignore, mais les settings ne seront pas répliqués sur le serveur central!
					this.ConfigUpdater = null; 
				}
			}

			//on démarre le QueuePackage+mgr
			IQueueConfigStore store;
			// Every case either assigns store or returns, so the constructor call below always
			// gets a non-null store.
			switch (this.Storage)
			{
				case ClusterStorage.SQL:
				{
					var sql = GetSqlProxy();
					if (sql == null) throw new InvalidOperationException("SQL configuration is missing!");
					store = new SqlQueueConfigStore(sql);
					break;
				}

				case ClusterStorage.MEMORY:
				{
					store = new InMemoryQueueConfigStore(Context.ServerId);
					break;
				}

				case ClusterStorage.DISK:
				{
					// The method returns without building a manager, so SynchronizeAllQueues does
					// nothing in this mode.
					Sioux.Warning("Cannot initialize ProxyQueueManager in DISK mode when cluster mode is enabled!");
					this.ProxyQueueManager = null;
					return;
				}

				case ClusterStorage.TEST:
				{

					//on force l'utilisation du mode TEST si il est setté directement et pas à travers la config du cluster
					this.Storage = ClusterStorage.TEST;
					
					store = this.Context.Provider.Resolve<IQueueConfigStore>();
					if (store == null)
					{
						throw new InvalidOperationException("In TEST storage mode, the IQueueConfigStore service must be injected before starting the ProxyQueueManager !");
					}
					Sioux.Info("ProxyQueueManager is using injected config store of type " + TypeHelper.GetFriendlyName(store.GetType()));
					break;
				}

				default:
				{
					store = this.Context.Provider.Resolve<IQueueConfigStore>();
					if (store == null)
					{
						throw new InvalidOperationException($"Unknown Queue Config Repository mode '{this.Storage}'! Queue settings will NOT be replicated to the central repository!");
					}

					Sioux.Info("ProxyQueueManager is using injected config store of type " + TypeHelper.GetFriendlyName(store.GetType()));
					break;
				}
			}
			
			this.ProxyQueueManager = new ProxyQueueManager(this.Context, store, null);
			// Note: on ne démarre ou recrée aucune queue ici!
		}

		/// <summary>
		/// Queues are synchronized one after another. The first exception ends the loop and
		/// propagates. Nothing happens while ProxyQueueManager is null, which is the case when the
		/// cluster is disabled, in DISK mode, or after shutdown.
		/// </summary>
		internal async Task SynchronizeAllQueues(CancellationToken ct)
		{
			var mgr = this.ProxyQueueManager;
			if (mgr != null)
			{
				foreach (var queue in this.Context.EnumPrinterQueues<PhysicalQueue>(false))
				{
					await mgr.SynchronizeConfiguration(queue, ct);
				}
			}
		}

	}
}
