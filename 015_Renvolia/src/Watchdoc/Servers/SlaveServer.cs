using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization;
using Renvolia.Globalization.Wml;
using Renvolia.IO;
using Renvolia.Security;
using Renvolia.Security.Certificates;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Web.Client;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Factories;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Servers.Domains;
using Renvolia.Watchdoc.Servers.Proxies;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Certificates;

namespace Renvolia.Watchdoc.Servers
{
	public sealed class SlaveServer : MemberServer, IDomainSlaveView
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SRV", "SlaveServer");

		private readonly SlaveDomainControllerView m_domain;
		private DomainMembershipState m_state;
		private DomainMembershipOperation m_operation;
		private readonly WrapperProxy m_selfProxy;
		private bool m_connectedToServer;
		private ServerDescriptor m_masterInfo;
		private DomainMemberDescriptor m_memberInfo;
		private bool m_shouldSyncConfigWithMaster;
		private bool m_shouldSyncSlavesWithMaster;
		private bool m_shouldSendServerHello;
		private DateTime m_slavesLastSynched;
		private bool m_shouldPerformMaintenanceOperation;
		private TimeSpan m_syncConfigTTL;
		private TimeSpan m_pingMinDelay;
		private string m_syncConfigSerial;
		private DateTime m_lastAction;
		private string m_lastErrorMessage;
		private DateTime m_syncConfigNextCheck;
		private DateTime m_pingNextCheck;
		private DateTime m_lastSynchCheck;
		private DateTime m_lastSynchWithChanges;
		private bool m_localQueuesChanged;
		private bool m_mustSynchDrivers;
		private DateTime m_localQueuesLastSynched;
		private bool m_wakeUpFlag;

		public SlaveServer(WatchdocContext context, SlaveDomainControllerView domain = null) 
			: base(context)
		{
			// With no view supplied, one is built from the context. Either way it is bound to this
			// server before the self proxy exists.
			domain = domain ?? new SlaveDomainControllerView(context);
			m_domain = domain;

			m_domain.SetLocalSlave(this);
			m_selfProxy = new WrapperProxy(this);
		}

		#region Implementation of abstract methods

		protected override void OnInitializing()
		{
			// Ce slave n'a pas de certificat
			// Tous les slave sont générés avec de vieux certificats (imoprt depuis l'ancien Watchdoc)
			if (!HasValidServerCertificate())
			{
				// The flag makes the first connected cycle request whichever certificate is
				// missing or invalid from the master.
				m_shouldPerformMaintenanceOperation = true;
			}
			if (!HasValidToolsCertificate())
			{
				m_shouldPerformMaintenanceOperation = true;
			}
		}

		public override WatchdocServerType Type
		{
			get { return WatchdocServerType.Slave; }
		}

		/// <summary>
		///     Is this server the Master of its domain ?
		/// </summary>
		public override bool IsDomainMaster
		{
			get { return false; }
		}

		/// <summary>
		///     Is this server a member of a domain ?
		/// </summary>
		public override bool IsMemberOfDomain
		{
			get { return true; }
		}

		public override string DomainId
		{
			get { return m_domain.Id; }
		}

		public override string DomainPrimaryServer
		{
			get { return m_domain.PrimaryMasterId; }
		}

		public IDomainSlaveProxy Proxy
		{
			get { return m_selfProxy; }
		}

		/// <summary>
		/// This server is local, so it is always "seen now".
		/// </summary>
		DateTime IDomainSlaveView.LastSeenUtc => DateTime.UtcNow;

		string IDomainSlaveView.LastAddress => this.PublicAddress;


		/// <summary>
		///     Is this server a master of a domain and player in it's replication ?
		/// </summary>
		public ServerSynchMode SynchMode
		{
			get { return ServerSynchMode.None; }
		}

		public override IDomainControllerView DomainController
		{
			get { return m_domain; }
		}

		/// <summary>
		///     Return a strongly-typed controller dáomain controller for Slave servers
		/// </summary>
		public SlaveDomainControllerView SlaveDomainController
		{
			get { return m_domain; }
		}

		public override DomainMembershipState MembershipState
		{
			get { return m_state; }
		}

		public override DomainMembershipOperation MembershipOperation
		{
			get { return m_operation; }
		}

		string IServerView.Guid
		{
			get { return this.Guid; }
		}

		bool IServerView.IsLocal
		{
			get { return true; }
		}

		#endregion

		#region Public Properties

		/// <summary>
		///     Get the DateTime when the last config synchronization has been done with Master server
		/// </summary>
		public DateTime? LastConfigSync
		{
			// Never null. Before the first sync this is DateTime.MinValue, which
			// OutputServerStatus treats as "not yet".
			get { return m_lastSynchCheck; }
		}

		/// <summary>
		///     Get the DateTime when the last config synchronization DID CHANGE something
		/// </summary>
		public DateTime? LastConfigUpdate
		{
			get { return m_lastSynchWithChanges; }
		}

		/// <summary>
		///     Get the DateTime when the last synchronization of the domain topology with Master Server has been done
		/// </summary>
		public DateTime? LastDomainMapSync
		{
			get { return m_slavesLastSynched; }
		}

		public DateTime? LastQueuesSync
		{
			get { return m_localQueuesLastSynched; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		///     Wake-up the server if it is doing nothing
		/// </summary>
		private void WakeUpNow()
		{
			// The flag keeps a wake-up that arrives while the loop is busy working. A Pulse with
			// no thread in Monitor.Wait would otherwise be lost, and the request would sit until
			// the next timeout.
			lock (m_event)
			{
				m_wakeUpFlag = true;
				Monitor.Pulse(m_event);
			}
		}

		public override void Init()
		{

			// m_domain must be initialised first, because DomainId reads m_domain.Id for the paths
			// below.
			m_domain.Init();

			// Moves the printApi salt out of the per-domain node into public-certs, then deletes
			// the old node. Once moved, the lookup comes back empty and the copy is skipped.
			var atks = m_configDomain.GetString("domain-info[@id=\"" + DomainId + "\"]/printApi-salt");
			if (!string.IsNullOrEmpty(atks))
			{
				m_configDomain.SetString("public-certs/printApi-salt", atks);
				m_configDomain.RemoveNode("domain-info[@id=\"" + DomainId + "\"]/printApi-salt");
			}

			atks = m_configDomain.GetString("domain-info[@id=\"" + DomainId + "\"]/domain-certificate");
			if (!string.IsNullOrEmpty(atks))
			{
				m_configDomain.SetString("public-certs/domain-certificate", atks);
				m_configDomain.RemoveNode("domain-info[@id=\"" + DomainId + "\"]/domain-certificate");
			}

			// force sauvegarde: transfère les données de l'ancienne config dans le nouveau noeud.
			Config.SaveLater();

			base.Init();

			// after the .Init() has been successful, we will already be a member of our domain
			m_state = DomainMembershipState.Member;
			m_operation = DomainMembershipOperation.None;

			// Defaults until the master supplies a TTL: the serial is rechecked hourly, and the
			// master is pinged at least once a minute.
			m_syncConfigTTL = TimeSpan.FromHours(1);
			m_pingMinDelay = TimeSpan.FromMinutes(1);

			// on vérifie tout de suite au démarrage
			m_syncConfigNextCheck = DateTime.Now;
			m_pingNextCheck = DateTime.Now;

			// Requests a driver store sync once, after the first successful connection.
			m_mustSynchDrivers = true;
		}

		public override DomainGroupMetadata GetDomainInfos()
		{
			return m_domain.GetDomainInfos();
		}

		public override void UpdateDomainInfos()
		{
			m_domain.UpdateDomainInfo();
			if (Sioux.IsInfo) Sioux.Info("Domain info updated. Now ReInitializing OperationStarterService.");

			// Blocks the caller until the mailbox service has stopped and the operation starter
			// has re-initialised. The mailbox service is stopped before the starter is
			// re-initialised.
			this.Context.MailBoxService.Stop().Wait();
			this.Context.OperationStarterService.ReInit().Wait();
		}

		public override void ConfigHasChanged(string section, bool delayNotify = false)
		{
			// "queues" schedules a push of local queues to the master. A null section means the
			// scope is unknown, so a full pull is scheduled. Any other section schedules nothing
			// here.
			if (section == "queues")
			{
				m_localQueuesChanged = true;
			}
			else if (section == null) // global changed, but we don't know where from, recheck everything just to be safe...
			{
				m_shouldSyncConfigWithMaster = true;
			}

			base.ConfigHasChanged(section, delayNotify);

			// With delayNotify the flags stay set and are picked up on the loop's next timed
			// wake-up.
			if (!delayNotify) WakeUpNow();
		}

		/// <summary>
		///     Randomize a delay a little bit, to prevent all slaves doing the same things at the same time
		/// </summary>
		/// <param name="delay"></param>
		/// <returns></returns>
		private static TimeSpan RandomizeDelay(TimeSpan delay)
		{
			// Random is not thread-safe, so the shared instance is only used under its own lock.
			// Returns x + x·r with r in [0, 1), e.g. 60 s gives 60 to 120 s.
			lock (Randomizer)
			{
				double x = delay.TotalMilliseconds;
				return TimeSpan.FromMilliseconds(x + (x * Randomizer.NextDouble()));
			}
		}

		/// <summary>
		///     Returns true if the internal thread is active
		/// </summary>
		public override bool IsRunning => m_thread?.IsAlive ?? false;

		/// <summary>
		///		Returns true if the server is ready (connected with the master)
		/// </summary>
		public bool IsReady { get; private set; } = false;

		#endregion

		#region Private Methods

		/// <summary>
		///     Server "life-cycle" thread
		/// </summary>
		protected override void Run()
		{
			Sioux.Info("Slave Server thread started");

			// This is only the starting value. It becomes 1 min once connected, 30 s on the first
			// network failure, doubles on each further failure up to maxMasterCheckDelay, and
			// drops to 2 s when the master reports a stale serial.
			TimeSpan delayBetweenMasterChecks = TimeSpan.FromSeconds(15); // check master at least every 15sec to detect 'config change' notifications
			TimeSpan normalSyncConfigCheckDelay = TimeSpan.FromMinutes(1); // when trying to sync on 'config changed' notification, wait 1min to regular delay
			TimeSpan catchupSyncConfigCheckDelay = TimeSpan.FromSeconds(30); // when disconnected, wait only 30sec on reconnect to sync back
			TimeSpan maxMasterCheckDelay = TimeSpan.FromMinutes(30);

			var sw = new Stopwatch();
			try
			{
				IsReady = true;

				var ct = CancellationToken;
				while (!ct.IsCancellationRequested)
				{
					try
					{
						//
						// WAIT
						//

						bool didSomething;
						// The delay lands between one and two times the base value. With 15 s the
						// wait is 15 to 30 s; after a 30 min backoff it is 30 to 60 min.
						var delay = RandomizeDelay(delayBetweenMasterChecks);

						// The flag is checked under the same lock that WakeUpNow takes. A wake-up
						// either finds the thread waiting and pulses it, or leaves the flag set
						// for this check.
						lock (m_event)
						{
							if (!m_wakeUpFlag)
							{
								if (Sioux.IsProfile) Sioux.Profile($"Slave server will wait {delay} before next action...");

								// Returns true when pulsed by WakeUpNow and false when the delay
								// expires. A wake-up counts as activity, so that cycle skips the
								// idle ping and the idle checks.
								didSomething = Monitor.Wait(m_event, delay);

								if (Sioux.IsProfile) Sioux.Profile("Slave server thread woken up" + (didSomething ? " (something happened!)" : " (nothing happened)"));
							}
							else
							{
								m_wakeUpFlag = false;
								didSomething = true;
							}
						}

						sw.Restart();

						//
						// WORK
						//

						if (!m_connectedToServer || m_shouldSendServerHello)
						{
							try
							{
								// A false return (empty reply, wrong master id or wrong domain)
								// throws nothing. m_connectedToServer stays false, and the hello
								// is retried on the next cycle at the current delay.
								if (ConnectToMaster())
								{
									// on a réussi à se connecter au master, voir si il y a un cfg à synchro
									if (m_syncConfigSerial == null)
									{
										// Without a serial from an earlier sync, this server
										// cannot ask whether its config is current, so everything
										// is pulled.
										m_shouldSyncConfigWithMaster = true; // tout à synch
										m_shouldSyncSlavesWithMaster = true; // synch toute la map
									}
									else if (!m_shouldSyncConfigWithMaster)
									{
										// on force le check dans 2 min pour être sur que un message d'update (raté) du master ne nous
										m_syncConfigNextCheck = DateTime.Now.AddMinutes(2);
									}

									// map nodes ?
									if (m_domain.DomainMapEtag == null)
									{
										// A null etag means no map has been received yet, so the
										// whole map is requested.
										m_shouldSyncSlavesWithMaster = true; // synch toute la map
									}

									// on synch les queues locales systématiquement
									m_localQueuesChanged = true;
								}

								sw.Stop();
								// Only logged. A slow reconnect is not treated as a failure.
								if (sw.Elapsed.TotalSeconds > 10)
								{
									// trop long!
									Sioux.Info(String.Format("Master Connect FREEZE: It took {0:N1} seconds to reconnect to Master Server at {1}", sw.Elapsed.TotalSeconds, m_domain.PrimaryMaster.Uri));
								}
								sw.Restart();

								// The hello flag is cleared and the waiters are completed in one
								// lock. A ForceServerHelloAsync call arriving after this block
								// sets the flag again and is served on the next cycle.
								lock (this.ServerConnectWaiters)
								{
									m_shouldSendServerHello = false;
									TriggerWaitersRequiresLocking(this.ServerConnectWaiters, null, null, "ServerHello");
								}
							}
							catch (Exception ex)
							{
								lock (this.ServerConnectWaiters)
								{
									// On failure the waiters receive the exception, but
									// m_shouldSendServerHello is left set, so the hello is
									// retried. The rethrow sends the exception to the network
									// classification below.
									TriggerWaitersRequiresLocking(this.ServerConnectWaiters, null, ex, "ServerHello");
								}
								throw;
							}
						}

						if (m_connectedToServer)
						{
							// On ne verifie pas en permanence, on check toute les min
							delayBetweenMasterChecks = normalSyncConfigCheckDelay;
							//
							// SYNCHRONIZATION & ONLINE PROCESSING
							//

							// on a besoin d'update la config
							if (m_shouldSyncConfigWithMaster)
							{
								// oui, on a besoin de reverifier la config des le prochain cycle de verif
								didSomething = true;
								try
								{
									// Runs before the map, driver and queue steps. An exception
									// here skips all of them for this cycle, because it is
									// rethrown.
									SyncOperationList syncData = SyncConfigWithMaster(ServerConsts.AllConfigSections);

									if (syncData?.Serial != null)
									{
										// sauvegarder le serial pour pouvoir checker + tard pour savoir si on a besoin de refaire un update
										m_syncConfigSerial = syncData.Serial;
										// The TTL from the master decides when the serial is next
										// checked. For example, a 1 h TTL schedules the next
										// ConfigSyncCheck an hour from now.
										m_syncConfigTTL = syncData.TTL;
									}
									else
									{
										// pas de serial venant du master (legacy?)
										m_syncConfigSerial = null;
										// le TTL sera re initialisé par les prochain Ping du Master (cf. ConfigSyncCheck())
										// on met une valeur par défaut au cas ou... ping dans 8h
										m_syncConfigTTL = TimeSpan.FromHours(8);
									}

									// sera mis à jour par les prochains process cycle ping@master + Config.SyncCheck@Master
									m_syncConfigNextCheck = DateTime.Now.Add(m_syncConfigTTL);

									lock (this.ConfigSynchroWaiters)
									{
										// The flag is cleared only on success. After a failure it
										// stays set, and the pull is retried once the connection
										// is back.
										m_shouldSyncConfigWithMaster = false;
										TriggerWaitersRequiresLocking(this.ConfigSynchroWaiters, null, null, "SyncConfigWithMaster");
									}
								}
								catch (Exception ex)
								{
									lock (this.ConfigSynchroWaiters)
									{
										TriggerWaitersRequiresLocking(this.ConfigSynchroWaiters, null, ex, "SyncConfigWithMaster");
									}
									throw;
								}
							}

							// on doit populer la liste des serveurs du domaine
							if (m_shouldSyncSlavesWithMaster)
							{
								didSomething = true;
								try
								{
									SyncDomainMapWithMaster();

									// Used by the once-a-day check below. The map is requested
									// again when the local date differs from this one.
									m_slavesLastSynched = DateTime.Now;

									lock (DomainMapUpdateWaiters)
									{
										m_shouldSyncSlavesWithMaster = false;
										TriggerWaitersRequiresLocking(DomainMapUpdateWaiters, null, null, "SyncDomainMap");
									}

								}
								catch (Exception ex)
								{
									lock (DomainMapUpdateWaiters)
									{
										TriggerWaitersRequiresLocking(DomainMapUpdateWaiters, null, ex, "SyncDomainMap");
									}
									throw;
								}
							}

							if (m_mustSynchDrivers)
							{
								// Cleared before the attempt, so a failure is only logged and
								// never retried in this run. In this file the flag is set only by
								// Init, so the request goes out once per start. The exception is
								// not rethrown and does not affect the connection state.
								m_mustSynchDrivers = false;
								try
								{
									SynchDriversWithMaster(Id);
								}
								catch (Exception ex)
								{
									if (Sioux.IsError)
									{
										Sioux.Error("An unexpected exception occured while trying to synch drivers with master. Drivers may be desynch. Manual intervention requiered using WSC synch drivers operations.", ex);
									}
								}
							}

							// on synchro les queues locales
							if (m_localQueuesChanged)
							{
								didSomething = true;
								try
								{
									// The returned tuple becomes the result of every pending
									// ForceSyncLocalQueuesAsync task.
									var syncData = SyncLocalQueuesWithMaster();

									m_localQueuesLastSynched = DateTime.Now;

									lock (this.LocalQueueSyncWaiters)
									{
										m_localQueuesChanged = false;
										TriggerWaitersRequiresLocking(this.LocalQueueSyncWaiters, syncData, null, "SyncLocalQueues");
									}
								}
								catch (Exception ex)
								{
									lock (this.LocalQueueSyncWaiters)
									{
										TriggerWaitersRequiresLocking(this.LocalQueueSyncWaiters, default, ex, "SyncLocalQueues");
									}
									throw;
								}
							}

							if (m_shouldPerformMaintenanceOperation)
							{
								didSomething = true;
								// Each certificate is requested from the master only if the local
								// one is missing or invalid, so repeated cycles do not reissue
								// valid certificates.
								if (!HasValidServerCertificate())
								{
									UpdateServerCertificate();
								}

								if (!HasValidToolsCertificate())
								{
									UpdateToolsCertificate();
								}

								m_shouldPerformMaintenanceOperation = false;
							}

							// Ping Master if something was done (indicating there are probably still more work to be done elsewhere) or if we expired TTL
							if (!this.Context.OperationStarterService.IsModeMailbox && (!didSomething || DateTime.Now >= m_pingNextCheck))
							{
								// on vérifie si le master est toujours là
								m_pingNextCheck = DateTime.Now.Add(m_pingMinDelay);
								if (Sioux.IsProfile) Sioux.Profile("Pinging master server...");

								// Runs when this cycle did no work, or once m_pingMinDelay has
								// elapsed since the last ping. It is skipped entirely in mailbox
								// mode. The next due time is set before the call, so a failing
								// ping is not repeated at once.
								var result = m_domain.PrimaryMaster.Proxy.Ping(Id, DateTimeOffset.Now, Version, this.Context.ServiceUptime);
								if (SiouxLog.IsDebug) Sioux.Debug("Pinging master successful (Id: " + result.Id + ", Version: " + result.Version + ")");
							}

							// look-up other things that may have caused a change
							if (!didSomething)
							{
								// slaves serials expired?
								if (DateTime.Now >= m_syncConfigNextCheck)
								{
									// The next check is scheduled before the remote call, so a
									// throwing ConfigSyncCheck waits a full TTL instead of
									// retrying every cycle.
									m_syncConfigNextCheck = DateTime.Now.Add(m_syncConfigTTL); // on recheck après le prochain ttl normal
									if (Sioux.IsProfile) Sioux.Profile("Checking with master server if version serial '" + m_syncConfigSerial + "' is still valid ...");
									// Passes the serial saved from the last pull. When it is null,
									// the master decides whether this server is still current.
									if (!m_domain.PrimaryMaster.Proxy.ConfigSyncCheck(Id, m_syncConfigSerial))
									{
										if (Sioux.IsInfo) Sioux.Info("The configuration on master server seems to have changed since the last time we checked! Will perform a full synchro shortly.");
										m_shouldSyncConfigWithMaster = true;

										// Le serial ne correspond pas au master, on synch le plus vite possible (2 sec)
										delayBetweenMasterChecks = TimeSpan.FromSeconds(2);
									}

									if (SiouxLog.IsInfo) Sioux.Info($"The configuration on master server seems to have changed! Will perform a full synchro in {delayBetweenMasterChecks.TotalSeconds:N0} seconds.");
								}

								// change of day? recheck local queues serials & local slaves
								if (DateTime.Now.Date != m_localQueuesLastSynched.Date)
								{
									// Compares local calendar dates, so queues are pushed at least
									// once per day. At start-up the timestamps hold
									// DateTime.MinValue, so the first idle cycle also triggers
									// this.
									m_localQueuesChanged = true;
								}

								if (DateTime.Now.Date != m_slavesLastSynched.Date)
								{
									// The daily map refresh also repeats the hello, which
									// republishes this server's descriptor to the master.
									m_shouldSendServerHello = true;
									m_shouldSyncSlavesWithMaster = true;
								}
							}

						}

						sw.Stop();
						m_lastAction = DateTime.Now;
						m_lastErrorMessage = null;

					}
					catch (ThreadAbortException)
					{
						Sioux.Info("Slave thread aborted");
						// On .NET Framework, ResetAbort cancels the pending re-throw so the loop
						// can exit normally through break and the finally block.
						Thread.ResetAbort();
						break;
					}
					catch (Exception ex)
					{
						sw.Stop();
						m_lastAction = DateTime.Now;
						m_lastErrorMessage = "[" + ex.GetType().Name + "] " + ex.Message;
						// Only network-level failures mark the master as disconnected and drive
						// the backoff. Any other exception is logged and the loop continues with
						// the delay unchanged.
						if (ex is SocketException || ex is DspWebException || (ex is InvalidOperationException && ex.InnerException is DspWebException))
						{
							// The first failure after being connected switches to the short
							// catch-up delay. Only repeated failures while disconnected double it.
							if (m_connectedToServer)
							{
								m_connectedToServer = false;
								delayBetweenMasterChecks = catchupSyncConfigCheckDelay;
							}
							else
							{
								// Backoff while disconnected: 30 s, 60 s, 120 s, and so on,
								// doubling each time. 1920 s would exceed the cap, so the wait
								// settles at 1800 s (30 min).
								delayBetweenMasterChecks = delayBetweenMasterChecks.Add(delayBetweenMasterChecks); // double!
								if (delayBetweenMasterChecks > maxMasterCheckDelay) delayBetweenMasterChecks = maxMasterCheckDelay;
							}
							
							Sioux.Error(string.Format("Network communication with MASTER server {0} at {1} failed after {2:N1}s: [{3}] {4}. Will retry in {5:N0} seconds!", 
								m_domain.PrimaryMasterId, 
								m_domain.PrimaryMaster.Proxy.Uri,
								sw.Elapsed.TotalSeconds,
								ex.GetType().Name, 
								ex.Message, 
								delayBetweenMasterChecks.TotalSeconds
								));
						}
						else
						{
							Sioux.Error("Slave thread internal error", ex);
						}
					}
				}

			}
			catch (ThreadAbortException)
			{
				Sioux.Warning("Slave thread has been forcefully aborted!");
				Thread.ResetAbort();
			}
			finally
			{
				IsReady = false;
				// Runs on every exit path. IsReady drops, the master proxy is stopped, and
				// clearing m_thread makes IsRunning report false.
				m_domain.PrimaryMaster.Proxy.Stop();
				m_thread = null;
				m_lastErrorMessage = null;
				if (Sioux.IsInfo) Sioux.Info("Slave Server thread stopped");
			}
		}

		protected override IDspWebApplication CreateWebApplicationHandler()
		{
			if (Sioux.IsProfile) Sioux.Profile("Creating " + Oem.Watchdoc.Name + "MasterHttpController for server...");
			var factory = new LambdaMvcControllerFactory<WatchdocSlaveHttpController>(context => new WatchdocSlaveHttpController(this));
			return new MvcApplication(Oem.Watchdoc.Name + "Server", "/" + Oem.Watchdoc.Name.ToLowerInvariant() + "/server", null, factory);
		}

		/// <summary>
		///     Connect to the Master server of our domain
		/// </summary>
		private bool ConnectToMaster()
		{
			// The hello is accepted only if the reply carries a descriptor whose id matches the
			// expected primary master and which lists this domain. Otherwise the server stays
			// disconnected.
			var master = m_domain.PrimaryMaster.Proxy;
			if (master == null) throw new InvalidOperationException("No valid MasterProxy available");

			SlaveHelloRequest request = new SlaveHelloRequest
			{
				From = this.Id,
				Domain = this.DomainId,
				Descriptor = GetServerDescriptor(false),
				Time = DateTimeOffset.UtcNow,
				Uptime = this.Context.ServiceUptime,
				PublicAddress = this.Context.ServerPublicIp
			};

			SlaveHelloResponse response = master.SlaveHello(request);
			if (response.From == null || response.Descriptor == null)
			{
				Sioux.Error("Failed to get master info: The SlaveHello() returned an empty object");
				return false;
			}

			if (response.Descriptor.Id != m_domain.PrimaryMaster.Id)
			{
				Sioux.Error($"Master server id mismatch: The server at {master.Uri} is named '{response.Descriptor.Id}' but we were expecting '{m_domain.PrimaryMaster.Id}'. Check that the URI is correct (DNS name and IP address)");
				return false;
			}

			var domainInfo = response.Descriptor.GetDomainById(m_domain.Id);
			if (domainInfo == null)
			{
				Sioux.Error($"Server Domain ID mismatch: The server '{response.Descriptor.Id}' at {master.Uri} is not in the domain '{m_domain.Id}'. Check that the URI is correct (DNS name and IP address)");
				return false;
			}

			// Set only after all three checks pass. The Run loop relies on this flag to choose
			// between reconnecting and syncing.
			m_connectedToServer = true;
			m_masterInfo = response.Descriptor;
			m_memberInfo = domainInfo;

			if (Sioux.IsInfo) Sioux.Info("Connected to the Master server " + response.Descriptor.Id + " (v" + response.Descriptor.Version + ", " + response.Descriptor.Guid + ") of the domain '" + domainInfo.Id + "' (" + domainInfo.Guid + ") with state " + response.State);
			return true;
		}

		public bool IsConnectedToMaster
		{
			get { return m_connectedToServer; }
		}

		#endregion

		#region Wait Functions...

		private static Random Randomizer { get; } = new Random();

		private List<TaskCompletionSource<object>> ServerConnectWaiters { get; } = new List<TaskCompletionSource<object>>();
		private List<TaskCompletionSource<object>> DomainMapUpdateWaiters { get; } = new List<TaskCompletionSource<object>>();

		private List<TaskCompletionSource<(SyncOperationList QueuesFromMaster, SyncOperationList QueuesFromLocal, SyncOperationList FinalResult)>> LocalQueueSyncWaiters { get; } = new List<TaskCompletionSource<(SyncOperationList QueuesFromMaster, SyncOperationList QueuesFromLocal, SyncOperationList FinalResult)>>();
		private List<TaskCompletionSource<object>> ConfigSynchroWaiters { get; } = new List<TaskCompletionSource<object>>();

		/// <summary>
		/// Registers a waiter, raises the work flag through start, and wakes the loop. The task
		/// completes when the loop next finishes or fails that step. An already cancelled token
		/// returns a cancelled task without touching the flag.
		/// </summary>
		private Task<T> ExecuteAsync<T>(List<TaskCompletionSource<T>> waiters, Action start, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<T>(ct);

			// Continuations run asynchronously, so awaiting code never runs inline on the slave
			// thread while it holds the waiter-list lock.
			var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			if (ct.CanBeCanceled)
			{
				// Cancellation only completes this task. The work flag stays set, so the sync
				// still runs.
				ct.Register(() => tcs.TrySetCanceled(ct));
			}

			try
			{
				lock (waiters)
				{
					waiters.Add(tcs);
				}
				start();
				WakeUpNow();
			}
			catch (Exception ex)
			{
				// A failing start only faults this task. The entry stays in the list, and the
				// later TrySet calls on it are ignored.
				tcs.TrySetException(ex);
			}

			return tcs.Task;
		}

		/// <summary>
		/// The caller must hold the lock on waiters. The list is read and cleared here with no
		/// locking of its own. TrySet is used because cancelled tasks are already complete.
		/// </summary>
		private static void TriggerWaitersRequiresLocking<T>(List<TaskCompletionSource<T>> waiters, T result, Exception error, string label)
		{
			if (waiters.Count > 0)
			{
				if (error == null)
				{
					if (Sioux.IsInfo) Sioux.Info($"Trigger {waiters.Count:N0} waiters after '{label}' success!");
					foreach (var v in waiters)
					{
						v.TrySetResult(result);
					}
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"Trigger {waiters.Count:N0} waiters after '{label}' failure: [{error.GetType().Name}] {error.Message}");
					foreach (var v in waiters)
					{
						v.TrySetException(error);
					}
				}
				waiters.Clear();
			}
		}

		public Task ForceServerHelloAsync(CancellationToken ct)
		{
			// Unlike the other Force methods, this one makes the loop reconnect even while already
			// connected.
			return ExecuteAsync(this.ServerConnectWaiters, () => m_shouldSendServerHello = true, ct);
		}

		public Task ForceUpdateDomainMapAsync(CancellationToken ct)
		{
			return ExecuteAsync(this.DomainMapUpdateWaiters, () => m_shouldSyncSlavesWithMaster = true, ct);
		}

		public Task<(SyncOperationList QueuesFromMaster, SyncOperationList QueuesFromLocal, SyncOperationList FinalResult)> ForceSyncLocalQueuesAsync(CancellationToken ct)
		{
			return ExecuteAsync(this.LocalQueueSyncWaiters, () => m_localQueuesChanged = true, ct);
		}

		public Task ForceConfigSynchroAsync(CancellationToken ct)
		{
			return ExecuteAsync(this.ConfigSynchroWaiters, () => m_shouldSyncConfigWithMaster = true, ct);
		}

		#endregion

		#region Methods interfacing with the Master Server

		//
		// Methods that are called remotely by the Master Server to ask something of us...
		// We need to remain quick and note commit to our on slow work directly, + BE THREAD SAFE!
		// 

		/// <summary>
		///     Returns some info about us to the Master server. This is called when the Master server
		///     wants to verify that we are still reachable on the network
		/// </summary>
		/// <param name="from"></param>
		/// <param name="time"></param>
		internal (string Id, string Version, string Guid, DateTimeOffset Time) OnPing(string from, DateTimeOffset time, string version, TimeSpan? uptime)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Received Ping from '{from}' (v{version ?? "???"}, remote time {time:O}, uptime {uptime})");
			return (Id, Version, Guid, DateTimeOffset.UtcNow);
		}

		internal ServerDescriptor GetServerDescriptor(bool includeCertificate)
		{
			ServerDescriptor info = new ServerDescriptor();
			info.Id = Id;
			info.Guid = Guid;
			info.Name = Name;

			info.Version = Version;
			info.Uri = Proxy.Uri.ToString();

			info.Dns = Dns;
			info.DnsAlias = DnsAlias;
			info.PublicAddress = PublicAddress;
			info.Tags = this.Tags.ToArray();

			info.GeoSite = this.GeoSite;

			info.Domains = new DomainMemberDescriptor[]
			{
				new DomainMemberDescriptor
				{
					Role = WatchdocServerType.Slave,
					Id = m_domain.Id,
					Guid = m_domain.Guid,
					Certificate = includeCertificate ? this.ServerCertificate?.RawData : null
				}
			};

			return info;
		}

		/// <summary>
		///     Signal the slave server that the config file has been modified on (or via) the Master
		///     sectionsInfo may contain one or more sections affected, or null to indicate a full reload
		/// </summary>
		/// <remarks>CAN BE CALLED REMOTELY VIA SOAP</remarks>
		internal void OnConfigSyncNotification(string sections)
		{
			// May run on a remote-call thread. It only raises a flag and wakes the loop, so the
			// slow work happens on the slave thread.
			if (Sioux.IsInfo) Sioux.Info("Received notification from master that configuration has changed (" + (sections ?? "*") + ")");
			m_shouldSyncConfigWithMaster = true;
			WakeUpNow();
		}

		internal void OnUpdateMasterConfig(string groupId)
		{
			if (Sioux.IsInfo) Sioux.Info("Received notification from master that domain group " + groupId + " configuration has changed");
			m_shouldSyncConfigWithMaster = true;
			WakeUpNow();
		}

		/// <summary>
		///     Signal the slave server that the map of the domain has changed
		/// </summary>
		internal void OnDomainMapNotification(string etag)
		{
			// A non-null etag equal to the current one means the map is already current, so
			// nothing is scheduled.
			var cur = m_domain.DomainMapEtag;
			if (etag != null && string.Equals(etag, cur))
			{
				if (Sioux.IsInfo) Sioux.Info("Received notification from master of domain map change, but we are already up to date!");
				return;
			}

			// A null etag while a map is held is handled as a wiped domain. The hello is repeated
			// before the map is pulled again.
			if (etag == null && cur != null)
			{
				// le domain a surement été wipé pour recevoir un leave
				m_shouldSendServerHello = true;
			}

			if (Sioux.IsInfo) Sioux.Info("Received notification from master of domain map change (from " + cur + " to " + (etag ?? "<null>") + ")");
			m_shouldSyncSlavesWithMaster = true;
			WakeUpNow();
		}

		/// <summary>
		///     Signal the slave server that it left the domain
		/// </summary>
		/// <remarks>CAN BE CALLED REMOTELY VIA SOAP</remarks>
		internal ServerDescriptor OnLeaveDomain(string domainId, string domainGuid)
		{
			// This URI is used only in log and event-log messages. The endpoint itself comes from
			// the new SingleServer.
			var dspName = "/" + Oem.Watchdoc.Name.ToLowerInvariant() + "/server";
			string baseUri = string.Format("{0}://{1}:{2}{3}",
				"https",
				this.Context.ServerDns,
				5753,
				dspName
				);

			var m = this.DomainController.PrimaryMaster.Proxy;
			DomainGroupMetadata o = m.GetDomainMetadata();

			if (Sioux.IsInfo) Sioux.Info($"Leaving domain {o.Id} (v{o.ItemVersion}, {o.ItemGUID}) managed by Master {o.PrimaryServer}, using local endpoint {baseUri} ...");

			SingleServer newServer;
			try
			{
				// The master is told first. Local state is switched only after LeaveDomain
				// returns, so a failure here leaves this server a slave.
				newServer = LeaveDomain(m);
			}
			catch (Exception ex)
			{
				if (Sioux.IsFatal) Sioux.Fatal($"Attempt to leave domain {o.Id} (v{o.ItemVersion}, {o.ItemGUID}) managed by Master {o.PrimaryServer}, using local endpoint {baseUri} as failed!", ex);
				throw new InvalidOperationException(string.Format("Server failed to leave domain {0} located at {1}: {2}",
					domainId,
					DomainController.PrimaryMaster.Uri,
					ex.Message), ex);
			}

			if (Sioux.IsInfo) Sioux.Info("We are now acting as a Single server " + newServer.Id + " (" + newServer.Guid + ") !");

			Sioux.Info("Restarting server role from SLAVE to SINGLE...");
			try
			{
				if (Sioux.IsInfo) Sioux.Info("Shutting down current Slave instance...");

				// detruire ce slave, il est mort!
				Stop();
				// The slave is stopped and shut down before the new server is installed and
				// started. If any later step throws, the context is left without a running server;
				// the error is logged and rethrown.
				Shutdown();

				// switch to the new beast!

				this.Context.Server = newServer;

				if (Sioux.IsInfo) Sioux.Info("Initializing new Single Server instance...");
				newServer.Init();

				if (Sioux.IsInfo) Sioux.Info("Starting new Single Server instance...");
				newServer.Start();

				// si on a un foutou webservices dans le context, on lui dit d'exporter le singleserver
				if (this.Context.WebServices != null)
				{
					if (Sioux.IsDebug) Sioux.Debug("Publishing Single Server REST API...");

					// Publishing happens only after Start succeeds, and only when the context
					// hosts web services.
					newServer.PublishWebServices(this.Context.WebServices);
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Fatal("Server switching has failed and the service is probably CRASHED! You *MUST* restart the service and inspect the logs", ex);
				throw;
			}


			if (Sioux.IsInfo) Sioux.Info("Server is now running in Single mode and listening on " + baseUri);

			// on ecrit dans l'eventlog system
			Sioux.EventLog(
				"The local " + Oem.Watchdoc.Name + " Server is now a Single Server. It will listen on endpoint " + baseUri,
				EventLogEntryType.Information
				);

			// on retourne l'info au master comme quoi tout c'est bien passé.
			return newServer.Proxy.GetServerDescriptor();
		}

		#endregion

		#region Config Synch...

		public SyncOperationList SyncConfigWithMaster(string[] sections)
		{
			// Sections are joined with '|', e.g. {"filters","queues"} becomes "filters|queues",
			// both for the log and for the master request.
			Contract.NotNull(sections);

			var sectionInfo = string.Join("|", sections);
			
			// Etape 1: On recupere les infos sur les element a synchroniser:
			if (Sioux.IsInfo) Sioux.Info("Starting config sync of local Slave " + Id + " with Master for sections '" + sectionInfo + "'");

			var items = GetReplicableItems(sections);

			if (items.Count > 0)
			{
				// La liste generee localement ne devraient contenir que des items locaux!
				items = items.Where(item =>
				{
					// Keeps only items that have an owner other than this server. Items with no
					// owner or owned by this server are left out of the version list sent to the
					// master.
					var owner = item.ItemOwner;
					return !string.IsNullOrEmpty(owner) && owner != this.Id;
				}).ToList();
			}

			// on compare les deux listes
			var result = SyncOperationList.CreateList(Id, Guid, items, SyncOperationKind.IHaveVersion);

			// etape 2: on envoie notre liste au master, qui retourne une liste d'action a executer
			var diffList = m_domain.PrimaryMaster.Proxy.ConfigSyncRequest(sectionInfo, result);

			// An empty diff updates only the check time. LastConfigUpdate is left unchanged.
			if (diffList.Count == 0)
			{
				if (Sioux.IsDebug) Sioux.Debug("Configuration is up to date for sections '" + sectionInfo + "' on local Slave " + Id);
				m_lastSynchCheck = DateTime.Now;
				return diffList;
			}

			// il y a des choses a changer
			if (Sioux.IsInfo)
			{
				int added = diffList.Items.Count(it => it.Operation == SyncOperationKind.Insert);
				int updated = diffList.Items.Count(it => it.Operation == SyncOperationKind.Update);
				int removed = diffList.Items.Count(it => it.Operation == SyncOperationKind.Remove);
				if (Sioux.IsInfo)
					Sioux.Info($"Configuration is out of date for sections '{sectionInfo}': {diffList.Count:N0} operation(s) pending (+{added},@{updated},-{removed})");
			}

			try
			{
				// The error count is not used. An item that fails to apply is only logged, and the
				// rest of the patch still goes through.
				var (errors, tags, geoSite, directoryData, notifications) = ApplyConfigPatch(diffList);
				if (geoSite)
				{ // il faut re-upadater le tag (voir: ServerConfig.ApplyXmlPatchNode())
					// Geosite data is reloaded and each queue's geosite cache is reset before the
					// reindex below, so the reindex sees the new geosites.
					Context.GeoSitesManager.LoadInfos();
					foreach (PrinterQueue pending in this.Context.EnumPrinterQueues<PrinterQueue>(false))
					{
						pending.ResetGeositeCache();
					}
				}
				if (tags || geoSite)
				{ // il faut re-indexer les queues !
					Context.Reindex(null);
				}
				// The fallback runs only if directory data changed and the default directory is
				// now empty. The master's default wins; otherwise the first directory with
				// authority "METAAUTH" is used, if there is one.
				if (directoryData && string.IsNullOrEmpty(this.Context.Directories.DefaultDirectory))
				{ // la directory par defaut n'est plus la bonne!
					// on demande au master la directory par defaut
					string masterDefaultDir = this.m_domain.PrimaryMaster.Proxy.GetDefaultDirectory();
					if (!string.IsNullOrEmpty(masterDefaultDir))
					{ // on force les infos venant du master
						this.Context.Directories.SetDefaultDirectory(null, masterDefaultDir);
					}
					else
					{ // on prend le premier
						Renvolia.Authentication.UserDirectory first = this.Context.Directories.EnumDirectories().FirstOrDefault(d => d.AuthorityId == "METAAUTH");
						if (!string.IsNullOrEmpty(first?.Id))
						{
							this.Context.Directories.SetDefaultDirectory(null, first.Id);
						}
					}
				}
				if (notifications)
				{
					this.Context.ConfigRoot.Update();
				}

				return diffList;
			}
			finally
			{
				// Runs even if applying the patch throws, so both timestamps advance once a
				// non-empty diff has been received.
				DateTime now = DateTime.Now;
				m_lastSynchCheck = now;
				m_lastSynchWithChanges = now;

				// Persists only if something is pending, so a patch whose items all failed does
				// not force a save.
				Config.SaveIfPending();
			}
		}

		/// <summary>
		/// Applies each item on its own. A non-fatal exception is counted and logged, and the loop
		/// moves on; fatal errors propagate. The flags tell the caller which follow-up work
		/// (reindex, geosite reload, default directory, notification refresh) is needed.
		/// </summary>
		internal (int Errors, bool Tags, bool GeoSites, bool Directories, bool Notifications) ApplyConfigPatch(SyncOperationList diffList)
		{
			int errorCount = 0;
			bool tags = false;
			bool geoSite = false;
			bool directoryData = false;
			bool notifications = false;

			foreach (var item in diffList.Items)
			{
				try
				{
					// ModifiedUtc is the fallback when Modified is absent. It is converted to
					// local time so the stored local and UTC stamps describe the same instant.
					if (Sioux.IsInfo) Sioux.Info($"Master {diffList.Server} told us to {item.Operation} {item.Type}/@id={item.Id} ({item.UniqueName}, v{item.Version}, etag {item.ModifiedUtc:O}, {item.Etag})");

					switch (item.Type)
					{
						case "filter":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.Filters.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									// => ConvertToLocal !
									// le format de serialisation est:
									// <filter id="$ANNU" guid="{someguid}" etag="[slave:slave202]" version="1" modified="2017-03-15T18:00:29.4812839+02:00" modified-utc="2017-03-15T17:00:29.4812840Z" />

									if (item.Id.StartsWith("$", StringComparison.OrdinalIgnoreCase))
									{
										// marque ce filter comme étant un filter locale non-officiel (sera deleete lors de la sync a venir)
										Context.Filters.ConvertToLocal(item.Id, item.Guid, item.Version, item.Modified ?? item.ModifiedUtc.ToLocalTime(), item.ModifiedUtc, item.Etag);
									}
									else
									{
										// Only "$"-prefixed filter ids are kept as local filters
										// on removal. Every other id is deleted outright.
										Context.Filters.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
									}
								}
								break;
							}
						case "pricing":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.Pricings.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									Context.Pricings.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
								}
								break;
							}
						case "pmv-code":
							{
								// PMV
								Sioux.Warning("pmv-code slave update not yet implemented!");
								break;
							}
						case "pmv-rule":
							{
								// PMV
								Sioux.Warning("pmv-rule slave update not yet implemented!");
								break;
							}
						case "directory-data":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.Directories.InsertOrUpdateDirectoryData(diffList.Server, item);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									Context.Directories.RemoveDirectoryData(diffList.Server, item);
								}
								directoryData = true;
								break;
							}
						case "directory":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.Directories.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									Context.Directories.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
								}
								directoryData = true;
								break;
							}
						case "datasource":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.DataSources.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									// Data sources are removed by id and etag, not by guid as the
									// other types are.
									Context.DataSources.RemoveReplicableItem(diffList.Server, item.Id, item.Etag);
								}
								break;
							}
						case "group":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									PrinterQueueGroup.InsertOrUpdateReplicableItem(
										Context,
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									PrinterQueueGroup.RemoveReplicableItem(Context, diffList.Server, item.Id, item.Guid);
								}
								tags = true;
								break;
							}
						case "profile":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.Profiles.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									Context.Profiles.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
								}
								break;
							}
						case "scan-destination":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.ScanDestinations.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									Context.ScanDestinations.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
								}
								break;
							}
						case "scanPostProcessor":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.ScanPostProcessorManager.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else if (item.Operation == SyncOperationKind.Remove)
								{
									Context.ScanPostProcessorManager.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
								}
								break;
							}
						case "instance":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.Instances.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else
								{
									// Here and for job-pool, universal-queue, geosite and
									// windows-client, any operation other than Insert or Update is
									// treated as a removal.
									Context.Instances.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
								}
								break;
							}
						case "job-pool":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									JobPool.InsertOrUpdateReplicableItem(
										Context,
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else
								{
									JobPool.RemoveReplicableItem(Context, diffList.Server, item.Id, item.Guid);
								}

								tags = true;
								break;
							}
						case "universal-queue":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									UniversalQueue.InsertOrUpdateReplicableItem(
										Context,
										diffList.Server,
										item.Id,
										item.Guid,
										item.GetXmlData()
										);
								}
								else
								{
									UniversalQueue.RemoveReplicableItem(Context, diffList.Server, item.Id, item.Guid);
								}

								tags = true;
								break;
							}
						case "geosite":
							{
								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.GeoSitesManager.InsertOrUpdateReplicableItem(
										Context,
										diffList.Server,
										item.Id,
										item.Guid,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
									);
								}
								else
								{
									Context.GeoSitesManager.RemoveReplicableItem(Context, diffList.Server, item.Id, item.Guid);
								}
								geoSite = true;
								tags = true;
								break;
							}
						case "domain-metadata":
							{
								// Remove and other operations on domain metadata are skipped. This
								// continue moves to the next item in the foreach.
								if (item.Operation != SyncOperationKind.Insert && item.Operation != SyncOperationKind.Update) continue;

								if (Sioux.IsInfo) Sioux.Info("Synching domain config...");
								this.UpdateDomainConfig(item.GetXmlData(), true);
								break;
							}
						case "windows-client":
							{ // Configuration Windows Client

								if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
								{
									Context.ClientsConfigurationManager.InsertOrUpdateReplicableItem(
										diffList.Server,
										item.Id,
										item.Version,
										item.Modified ?? item.ModifiedUtc.ToLocalTime(),
										item.ModifiedUtc,
										item.Etag,
										item.GetXmlData()
										);
								}
								else
								{
									Context.ClientsConfigurationManager.RemoveReplicableItem(diffList.Server, item.Id, item.Guid);
								}

								tags = true;
								break;
							}

						case "telemetry":
							{
								switch (item.Operation)
								{
									case SyncOperationKind.Insert:
									case SyncOperationKind.Update:
										if (Sioux.IsInfo) Sioux.Info("Synching telemetry config...");
										this.Context.SetTelemetryConfig(null, item.GetXmlData());
										break;
									case SyncOperationKind.Remove:
										this.Context.ConfigTelemetry.SetBoolean("is-global", false);
										Config.SaveLater();
										break;
									default:
										// Unknown operations throw, and the per-item catch counts
										// that as one error without stopping the patch.
										throw new NotImplementedException($"The operation kind: '{item.Operation}' is not supported for the: 'telemetry' type.");
								}
								break;
							}


						case "izly":
							{
								switch (item.Operation)
								{
									case SyncOperationKind.Insert:
									case SyncOperationKind.Update:
										if (Sioux.IsInfo) Sioux.Info("Synching izly config...");
										this.Context.SetIzlyConfig(null, item.GetXmlData());
										break;
									case SyncOperationKind.Remove:
										this.Context.ConfigIzly.SetBoolean("is-global", false);
										Config.SaveLater();
										break;
									default:
										throw new NotImplementedException($"The operation kind: '{item.Operation}' is not supported for the: 'izly' type.");
								}
								break;
							}
						case "currency":
							{
								switch (item.Operation)
								{
									case SyncOperationKind.Insert:
									case SyncOperationKind.Update:
										if (Sioux.IsInfo) Sioux.Info("Synching currency (base checkout) config...");
										this.Context.SetCurrencyConfig(null, item.GetXmlData());
										break;
									case SyncOperationKind.Remove:
										this.Context.ConfigCheckout.SetBoolean("is-global", false);
										Config.SaveLater();
										break;
									default:
										throw new NotImplementedException($"The operation kind: '{item.Operation}' is not supported for the: 'currency' type.");
								}
								break;
							}
						case "notification":
							{
								switch (item.Operation)
								{
									case SyncOperationKind.Insert:
									case SyncOperationKind.Update:
										if (Sioux.IsInfo) Sioux.Info("Synching notification (smtp,etc...) config...");
										this.Context.SetNotificationConfig(null, item.GetXmlData());
										notifications = true;
										break;
									case SyncOperationKind.Remove:
										// Unlike the other global sections, the flag here lives
										// under "config/".
										this.Context.ConfigNotifications.SetBoolean("config/is-global", false);
										Config.SaveLater();
										notifications = true;
										break;
									default:
										throw new NotImplementedException($"The operation kind: '{item.Operation}' is not supported for the: 'notification' type.");
								}
								break;
							}
						case "cluster":
							{
								switch (item.Operation)
								{
									case SyncOperationKind.Insert:
									case SyncOperationKind.Update:
										if (Sioux.IsInfo) Sioux.Info("Synching cluster config...");
										this.Context.SetClusterConfig(null, item.GetXmlData());
										break;
									case SyncOperationKind.Remove:
										this.Context.ConfigCluster.SetBoolean("is-global", false);
										Config.SaveLater();
										break;
									default:
										throw new NotImplementedException($"The operation kind: '{item.Operation}' is not supported for the: 'cluster' type.");
								}
								break;
							}
						case "aes":
							{
								switch (item.Operation)
								{
									case SyncOperationKind.Insert:
									case SyncOperationKind.Update:
										if (Sioux.IsInfo) Sioux.Info("Synching password-encryption config...");
										this.Context.SetPasswordEncryption(null, item.GetXmlData());
										break;
									case SyncOperationKind.Remove:
										this.Context.ConfigGeneral.SetBoolean("password-encryption/is-global", false);
										this.Context.ConfigGeneral.RemoveNode("password-encryption/@item-owner");
										Config.SaveLater();
										// Removing password encryption also reports a notification
										// change, so the caller refreshes ConfigRoot.
										notifications = true;
										break;
									default:
										throw new NotImplementedException($"The operation kind: '{item.Operation}' is not supported for the: 'aes' type.");
								}
								break;
							}
						default:
							{
								// Unknown types are skipped, not counted as errors, so a newer
								// master does not break the sync.
								if (Sioux.IsWarning) Sioux.Warning("Unexpected config item type '" + item.Type + "' for " + item.UniqueName + " will be ignored. If you have recently upgraded the Master server, you will need to also upgrade this Slave server!");
								break;
							}

					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					++errorCount;
					if (Sioux.IsError) Sioux.Error($"Failed to {item.Operation} item {item.UniqueName} (v{item.Version}, {item.ModifiedUtc:O}, etag {item.Etag}) from master {diffList.Server} (#{errorCount})", e);
					if (Sioux.IsDebug) Sioux.Debug("Received xml was: " + item.GetXmlData());
				}
			}

			return (errorCount, tags, geoSite, directoryData, notifications);
		}

		#endregion

		#region Local queues sync...

		// Une Slave peut avoir des queues locales (filles) non visibles par le master.
		// SyncLocalQueuesWithMaster() s'occupe de ca:
		// 1- On asks au master la liste des queues qu'il a en externe pour cette slave
		// 2- On compare ca a la liste des queues locales => generation d'un patch
		// 3- On envoi le patch au master, qui calcul les diff necessaires pour ajouter dans ses queues les
		//    filles qui viennent de se créer, remove celle qui ont dispa, update celle qui ont été modifiées.

		/// <summary>
		///     Synchronize the list of local queues
		/// </summary>
		/// <returns></returns>
		public (SyncOperationList QueuesFromMaster, SyncOperationList QueuesFromLocal, SyncOperationList FinalResult) SyncLocalQueuesWithMaster()
		{
			// Queues of type External are not sent. Only queues defined on this server are compared
			// with the master's external list.
			if (Sioux.IsInfo) Sioux.Info("Starting local queues sync with master");

			var queues = this.Context.EnumPrinterQueues<PrinterQueue>(false);
			queues = queues.Where(q => q.Type != QueueType.External).ToList();
			// on recupere la serial du master

			var externalQueues = m_domain.PrimaryMaster.Proxy.QueuesSyncExternal(Id);

			var myQueues = SyncOperationList.CreateList(Id, Guid, queues, SyncOperationKind.Data);

			// on compare les deux
			var patch = SyncOperationList.CompareQueues(externalQueues, myQueues);
			// Nothing is sent when the patch is empty. The tuple is still returned so that waiters
			// see both lists.
			if (patch.Count == 0)
			{
				if (Sioux.IsInfo) Sioux.Info("The master is up to date for the queues configuration");
			}
			else
			{
				// on envoi sinon
				if (Sioux.IsInfo) Sioux.Info($"Master is out of date for queues configuration and is requesting {patch.Count:N0} item(s)");
				m_domain.PrimaryMaster.Proxy.QueuesUpdateExternal(patch);
			}

			return (externalQueues, myQueues, patch);
		}

		#endregion

		#region Driver Store Sync...

		private void SynchDriversWithMaster(string slaveId)
		{
			if (Sioux.IsInfo) Sioux.Info("Asking master if DriverStoreSync is needed.");
			// on requete de synchroniser avec le master
			m_domain.PrimaryMaster.Proxy.DriverStoreSyncRequest(slaveId);
		}
		#endregion

		#region Domain Map Sync...

		// Notre map de domaine est stockée dans m_config, sous domain-info/servers/xxx
		// Une ou plusieurs DomainMapSyncOptions contiennent les etags pour signaler au master quel premier node de cette map est déja fait avec lui
		// Chaque serveur dans la map a son node <slave-server> ou <master-server> avec des infos comme: id, guid, uri etc...
		// 
		// Grace à ca, à chaque fois qu'on recoit a map depuis le master (ex:quand un nouveau slave arrive ou qu'un slave vire), on a juste les diff à faire sur
		// les node changés et pas à tout reloader.

		/// <summary>
		///     Issue a request to the Master server to pull a copy of the domain configuration
		/// </summary>
		private void SyncDomainMapWithMaster()
		{
			// With a null etag the master returns the whole map. A null or empty reply means the
			// local map is already current and is left untouched.
			if (Sioux.IsDebug) Sioux.Debug("Starting domain map sync with Master " + DomainController.PrimaryMasterId + "...");

			// get our etags tha allows us to submit our nodes with compression
			string etag = m_domain.DomainMapEtag;

			var node = m_domain.PrimaryMaster.Proxy.SyncDomainMap(Id, etag, "xml");
			if (string.IsNullOrEmpty(node))
			{
				if (Sioux.IsProfile) Sioux.Verbose("The map of domain '" + DomainId + " is up to date with Master " + DomainController.PrimaryMasterId + ".");
				return;
			}

			// Only the returned xml is applied. The stored etag is expected to come from it, since
			// the next request reads m_domain.DomainMapEtag again.
			m_domain.UpdateDomainMap(node);
			if (Sioux.IsInfo) Sioux.Info("Map of domain " + DomainId + " has been synchronized with Master server " + DomainController.PrimaryMasterId + " on local Slave " + Id + ".");
		}

		#endregion

		#region Main

		public override void OutputServerStatus(CrystalXmlWriter builder, StringBuilder sb)
		{
			// etat du server en cours...

			builder.WriteLine(sb, "<status>", 2);

			builder.WriteTextNode(sb, "master-uri", m_domain.PrimaryMaster.Uri.ToString(), 3);
			builder.WriteTextNode(sb, "connected", m_connectedToServer, 3);

			// DateTime.MinValue marks a value that was never set, and such values are left out of
			// the status.
			if (m_lastAction != DateTime.MinValue)
				builder.WriteTextNode(sb, "last-action", m_lastAction, 3);

			if (m_lastErrorMessage != null)
				builder.WriteTextNode(sb, "last-error", m_lastErrorMessage, 3);

			if (m_lastSynchCheck != DateTime.MinValue)
				builder.WriteTextNode(sb, "last-config-synch", m_lastSynchCheck, 3);

			if (m_lastSynchWithChanges != DateTime.MinValue)
				builder.WriteTextNode(sb, "last-config-update", m_lastSynchWithChanges, 3);

			if (m_syncConfigNextCheck != DateTime.MinValue)
				builder.WriteTextNode(sb, "next-config-check", m_syncConfigNextCheck, 3);
			builder.WriteLine(sb, "</status>", 2);

		}
		#endregion

		#region Leave domain

		/// <summary>
		///     We left the domain (always the case with N servers)
		/// </summary>
		public SingleServer LeaveDomain(IDomainMasterProxy masterServerProxy)
		{
			// Order matters. The master must accept the leave before the local config is switched
			// to SINGLE, the domain nodes are cleared and the secure-config algorithm is rekeyed
			// with this server's Guid.
			if (Sioux.IsInfo) Sioux.Info("Requesting to leave the domain with master...");

			byte[] pass = new byte[] { 1, 2, 3, 4 };

			m_domain.PrimaryMaster.Proxy.LeaveDomainAsSlave(this.Id, this.Guid, pass);

			if (Sioux.IsInfo) Sioux.Info("Master has validated & propagated our unsubscription successfully from the domain");

			// on modifie le server pour rajouter le role SINGLE
			if (Sioux.IsDebug) Sioux.Debug("Adding SINGLE role to this server...");
			m_config.SetString("site-mode", "SINGLE");
			if (Sioux.IsInfo) Sioux.Info("New role SINGLE added to this server");

			// on detruit les nodes de crypto
			if (Sioux.IsDebug) Sioux.Debug("Removing the domains node content...");
			Context.ConfigRoot.ClearContent("domains", false);

			// soon we will not be a domain member anymore, we need to detach ourself

			// update the secret config to the new serverId
			this.Context.SecureConfig.ChangeAlgorithm(Context.SecureConfig.CreateAlgorithm(this.Context.SecureConfig.Algorithm.Type, this.Guid));

			// on recharge les stats a partir des bonnes infos
			try
			{
				// A statistics failure does not block the leave. Statistics are marked offline and
				// the switch continues.
				this.Context.Statistics.Reboot();
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				// erreur non fatale
				if (Sioux.IsWarning) Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/alert/statscrashed", ex.Message));
				this.Context.StatusFlags.StatsIsOnline = false;
			}

			// on tente de reconnecter le AccountLookup depuis la config (this.m_config)

			try
			{
				// This catch takes every exception, fatal or not, and only logs it.
				this.Context.Bank.Reboot();
			}
			catch (Exception ex)
			{
				// non fatal
				if (Sioux.IsWarning) Sioux.Warning("Failed to reconnect to the Quota Database: [" + ex.GetType().Name + "] " + ex.Message);
			}

			// supprimer le cache d'eventuels tickets SPSEC
			Secrets.DeleteSecret("tools");

			// sauvegarder la modification faite a la config
			Config.Save();

			// on cree un nouveau server (SingleServer) sur la base des infos de ma config actuelle
			return new SingleServer(this.Context);
		}

		#endregion

		#region Certificate

		/// <summary>
		///     Generate a client certificate from this domain certificate
		/// </summary>
		/// <param name="name"></param>
		/// <param name="privateKey"></param>
		/// <param name="attributes"></param>
		/// <param name="expiration"></param>
		/// <returns></returns>
		public override (X509Certificate2 publicCert, AsymmetricAlgorithm privateKey, X509Certificate2[] certChain) CreateChildCertificate(string name, AsymmetricAlgorithm privateKey, JsonObject attributes, TimeSpan expiration)
		{
			// Slaves cannot issue certificates. UpdateServerCertificate and UpdateToolsCertificate
			// ask the master instead.
			throw new NotSupportedException("Only the MASTER server can generate certificates!");
		}

		public override void RegenerateClientCertificate(string name)
		{
			// purger ce cerificat
			Secrets.DeleteSecret(name);

			// on doit le regenerer
			m_shouldPerformMaintenanceOperation = true;
			// The certificate is rebuilt by the loop's maintenance step, which runs only while
			// connected to the master.
			WakeUpNow();
		}

		#endregion

		/// <summary>
		///     Retourne la clé privée qui corespond à l'identifiant passé en paramètre. (très util dans le cas de l'échange de clé privées dans un cadre serveur/client distant)
		/// </summary>
		/// <param name="keyId">identifiant de la clé dont on veut connaître la clé privée associée</param>
		/// <returns>la clé privée associée à l'identifiant passé en paramètre</returns>
		protected override AsymmetricAlgorithm GetPrivateKey(string keyId)
		{
			// "printApi" maps to the domain key. "server-<id>" is accepted only for this server's
			// own id, e.g. "server-SRV1" when Id is "SRV1". Everything else throws.
			Contract.NotNullOrEmpty(keyId);
			if (keyId == "printApi")
			{
				//dans le cas du printApi, la clé privée est celle du domaine
				return GetPrintApiPrivateKey();
			}
			
			if (keyId.StartsWith("server-", StringComparison.Ordinal))
			{
				keyId = keyId.Substring("server-".Length);
				if (keyId != this.Id || this.DomainController == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"cannot get privateKey with id {keyId}, cannot get key for this server or domainController is null");
					}
					throw new InvalidOperationException($"unknown key with id {keyId}");
				}

				return this.DomainController.LoadServerPrivateKey();
			}
			// en cas d'échec
			if (Sioux.IsWarning)
			{
				Sioux.Warning($"cannot get privateKey with id {keyId}, key not found...");
			}

			throw new InvalidOperationException($"unknown key with id {keyId}");
		}
		public override X509Certificate2 GetPrintApiPublicCertificate()
		{
			// The public certificate and the private key above are decoded from the same salt and
			// secret paths, with the domain public key as the last argument.
			return DecodePublicCert(m_configDomain, "public-certs/printApi-salt", "slave/secrets/printApi-certificate", DomainController.PublicKey.ToXmlString(false));
		}

		private AsymmetricAlgorithm GetPrintApiPrivateKey()
		{
			if (PublicKey == null) throw new InvalidOperationException("Cannot retrieve printApi key, domain public key is missing...");

			// Decoded once and then reused from m_printApiPrivateKey for the life of this
			// instance.
			if (m_printApiPrivateKey == null)
			{
				m_printApiPrivateKey = DecodePrivateKey(m_configDomain, "public-certs/printApi-salt", "slave/secrets/printApi-certificate", DomainController.PublicKey.ToXmlString(false));
			}
			return m_printApiPrivateKey;
		}

		/// <summary>
		///     Return the certificate of the domain root authority
		/// </summary>
		/// <returns></returns>
		public override X509Certificate2 GetRootCertificate()
		{
			return SlaveDomainController.GetDomainCertificate();
		}

		/// <summary>
		///     Read, sign and store client certificate (ET!!!) client private key (but it will be imported and deleted by C++ later)
		/// </summary>
		/// <remarks>You must make sure to be in the Config.Current.Access context</remarks>
		public void UpdateServerCertificate()
		{
			// Update slave certificate (required to open SSL connections to the master server)
			var (p12, passphrase) = m_domain.PrimaryMaster.Proxy.CreateSlaveCertificate(
				this.Name,
				null,
				null,
				TimeSpan.FromDays(3650), // 10 years
				null
			);

			// do NOT save the passphrase, since we need to regenerate the certificate from its .p12 each time the server needs to restart!!

			var nodeSlave = m_domain.ConfigDomain.SelectSingleNode("slave");

			// The freshly issued certificate is installed in memory from the original p12. Only
			// the re-signed copy is written to the config.
			const string newMagic = "/*twayf*/";

			var cert = CertificateHelper.ExtractFromP12(p12, passphrase, out var privateKey, out var chain);
			SetServerCertificate(cert);

			var pkcs12 = CertificateHelper.LoadP12(p12, passphrase);
			p12 = CertificateHelper.ResignP12(pkcs12, newMagic);

			Renvolia.Tools.KTL.CreateNodeIfMissing(nodeSlave, "secrets/server-certificate", System.Convert.ToBase64String(p12));
		}

		public void UpdateToolsCertificate()
		{
			// generate a certificate with GSA-like attributes
			var attributes = ServerCertificateAttributes.GetDefaultAclAttributes();

			// The ".Tools" suffix keeps this certificate apart from the server certificate. It
			// carries the default ACL attributes and, like the server certificate, is valid for
			// 3650 days.
			var (p12, passphrase) = m_domain.PrimaryMaster.Proxy.CreateSlaveCertificate(
				this.Name + ".Tools",
				null,
				attributes,
				TimeSpan.FromDays(3650), // 10 years
				null
			);

			// save generated certificate into the local config
			Secrets.SaveSecret("tools", p12, passphrase);

		}

		/// <summary>
		///     Server disposing
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				// The self proxy is disposed even if base disposal throws. After that, calls
				// through it raise ObjectDisposedException.
				base.Dispose(disposing);
			}
			finally
			{
				if (disposing)
				{
					var proxy = m_selfProxy;
					if (proxy != null)
					{
						proxy.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Lets code that expects a proxy reach this local slave directly. Each call is forwarded
		/// in-process to the matching On* method.
		/// </summary>
		[DebuggerNonUserCode]
		private class WrapperProxy : IDomainSlaveProxy
		{
			private SlaveServer m_slave;

			public WrapperProxy(SlaveServer slave)
			{
				m_slave = slave;
			}

			#region Implementation of IDomainSlaveProxy

			IServerView IServerProxy.ServerView => m_slave;

			IDomainMemberView IDomainMemberProxy.MemberView => m_slave;

			public IDomainSlaveView View => m_slave;

			public bool IsLocal => true;

			public string Id => m_slave?.Id;

			public Uri Uri => (m_slave as IServerView)?.Uri;

			public bool IsAvailable => true;

			public bool IsSecure => true;

			DateTime? IServerProxy.LastAttempt => null;

			DateTime? IServerProxy.LastSeen => null;

			DateTime? IServerProxy.LastError => null;

			string IServerProxy.LastErrorMessage => null;

			public void Start()
			{
				// NOOP
			}

			public void Stop()
			{
				// NOOP
			}

			public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
			{
				CheckDisposed();

				return m_slave.OnPing(id, time, version, uptime);
			}

			public ServerDescriptor GetServerDescriptor()
			{
				CheckDisposed();

				return m_slave.GetServerDescriptor(true);
			}

			public void ConfigSyncNotification(string sections)
			{
				CheckDisposed();

				m_slave.OnConfigSyncNotification(sections);
			}

			public void UpdateMasterConfig(string groupId)
			{
				CheckDisposed();

				m_slave.OnUpdateMasterConfig(groupId);
			}

			public void DomainMapChangedNotification(string etag)
			{
				CheckDisposed();

				m_slave.OnDomainMapNotification(etag);
			}

			public ServerDescriptor LeaveDomain(string domainId, string domainGuid)
			{
				CheckDisposed();

				return m_slave.OnLeaveDomain(domainId, domainGuid);
			}

			#endregion

			private void CheckDisposed()
			{
				if (m_slave == null) throw new ObjectDisposedException(this.GetType().Name);
			}

			public void Dispose()
			{
				// After Dispose, Id and Uri return null, and every forwarding call fails in
				// CheckDisposed.
				m_slave = null;
				GC.SuppressFinalize(this);
			}

		}

	}

}
