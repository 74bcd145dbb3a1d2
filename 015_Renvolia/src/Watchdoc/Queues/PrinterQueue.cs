using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Channels;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.Networking;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.SpoolEditing;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Tags;
using Renvolia.Watchdoc.Ticketing;
using Renvolia.Authentication;


namespace Renvolia.Watchdoc.Queues
{
	/// <summary>Base class of all printer queues; provides the common properties and methods that all queues should have, irrespective of type.</summary>
	[DebuggerDisplay("Id={m_id}, Type={m_type}, Guid={m_guid}")]
	public abstract partial class PrinterQueue : IPrinterQueue, IReplicableItem
	{
		/// <summary>Global cache</summary>
		protected CacheContainer m_cache = new CacheContainer();

		/// <summary>Indicates that the queue should be restarted the next time we can do so safely</summary>
		protected bool m_shouldBeRestarted;

		protected string m_id;
		protected string m_xpath;
		protected QueueType m_type;

		/// <summary>Indique si la queue est activée</summary>
		protected bool m_isEnabled;

		/// <summary>Indique si la queue est en pause</summary>
		protected bool m_isPaused;

		/// <summary>
		/// Raison pour laquelle la queue a été désactivée, ou None si elle est activée
		/// </summary>
		protected QueueDisabledReason m_disabledReason;

		/// <summary>Date à laquelle la queue a été désactivée</summary>
		protected DateTime m_disabledDate;

		/// <summary>
		/// Etat précédent de la queue. Permet de savoir depuis combien de temps elle est dans l'état actuel :
		/// - queue devient offline
		/// - queue revient online
		/// - resend ignoré d'une queue offline >5min)
		/// </summary>
		protected HALDeviceStatus m_previousStatus;

		private string m_guid;
		protected ConfigNode m_config;
		protected ConfigNode m_configAnalysis;
		protected ConfigNode m_configProfile;

		private TagEvaluator m_platformTags;
		protected QueueType m_cfgUpdOldType;
		protected ISnmpConfig m_snmpConfig;

		public abstract System.Collections.Generic.IReadOnlyCollection<IPrinter> Printers { get; }

		public abstract IPrinter Input { get; }

		public abstract IPrinter Output { get; }
		protected abstract void OnPausing();
		protected abstract void OnResuming();
		protected abstract void OnEnabling();
		protected abstract void OnDisabling(QueueDisabledReason reason);
		protected abstract void OnInitializing();
		protected abstract void LoadInfosCore(XmlNode nodeQueue);
		protected abstract void WarmBootCore(bool init, bool forceInline = false);
		protected abstract void StartMonitorCore();

		protected abstract void InitiateShutdownCore(bool batched = false);

		/// <summary>
		/// Classe de la logique métier de base appelée pour terminer la queue
		/// </summary>
		/// <param name="batched">
		/// Si true, cette opération fait partie d'une liste d'opérations qui vont être enchaînées avec la plupart des autres queues.
		/// Par exemple, si plusieurs queues pointent vers la même imprimante, le shutdown peut en profiter pour accélérer un peu les choses.
		/// </param>
		protected abstract void ShutdownCore(bool batched = false);
		protected abstract void DeleteCore();
		protected abstract void AddExternalLogBefore(HALLogEntry log, Token token);
		protected abstract IPaymentTransaction AddExternalLogAfter(HALLogEntry log, Token token);
		protected abstract IHALDevice StatusDevice { get; }

		public WatchdocContext Context { get; }

		protected PrinterQueue(WatchdocContext context)
		{
			Contract.NotNull(context);
			this.Context = context;
			this.FinishingTemplates = new ConcurrentDictionary<FinishingType, FinishingTemplateBase>();
		}

		/// <summary>
		/// Build a new instance of a PrinterQueue, based on the XML description that has been loaded from the config file
		/// </summary>
		/// <param name="context">Watchdoc context to which this queue belongs</param>
		/// <param name="nodeQueue">Réactive le XmlNode <![CDATA[<queue>]]> dans les fichiers de configs</param>
		/// <param name="lockedNoLicense">True si La queue est bloquée sans la licence nécessaire</param>
		/// <returns></returns>
		public static PrinterQueue CreateInstance(WatchdocContext context, XmlNode nodeQueue, bool lockedNoLicense)
		{
			Contract.NotNull(context);
			Contract.NotNull(nodeQueue);

			string id = KTL.GetAttribute(nodeQueue, "id", null);
			if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("No valid identifier found for queue config node! queue-name="+ KTL.GetTag(nodeQueue, "queue-name", "?") + ", @item-guid=" + KTL.GetAttribute(nodeQueue, "item-guid", "?") + ")");
			KTL.CheckIsValidXmlId(id);

			//type
			string sType = KTL.GetTag(nodeQueue, "queue-type", null);
			if (string.IsNullOrEmpty(sType)) throw new InvalidOperationException("No valid queue type found for Queue '" + id + "'");

			// Parsing is case-insensitive. An unknown name throws ArgumentException.
			var type = (QueueType) Enum.Parse(typeof(QueueType), sType, true);

			if (type == QueueType.UseGroup)
			{ //on doit chercher dans le group !
				// Spooling takes its real type from its group, with "default" as the group name
				// when none is given. A missing group is an error rather than a fallback.
				string sGroup = KTL.GetTag(nodeQueue, "queue-group", "default");
				KTL.CheckIsValidXmlId(sGroup);
				var group = context.GetGroup(sGroup);
				if (group != null)
				{
					type = group.Type;
				}
				else
				{
					throw new InvalidOperationException("Group '" + sGroup + "' not found for Queue '" + id + "' !");
				}
			}

			// Checked after group resolution, so a group whose type is UseServer also ends up with
			// the server's queue type.
			if (type == QueueType.UseServer)
			{
				type = context.Server.Settings.QueueType;
			}

			//DEPRECATED: ancienne méthode de création des virtual queues depuis 3.0 rc1
			if (type == QueueType.Block && KTL.GetAttributeBool(nodeQueue, "queue-virtual", false))
			{
				Sioux.Warning("The queue '" + id + "' ('" + KTL.GetTag(nodeQueue, "queue-name", "?") + "') has been migrated into a Virtual Queue. Please review the configuration and ensure that the new settings are correct!");
				KTL.CreateNodeIfMissing(nodeQueue, "queue-type", QueueType.Virtual.ToString().ToUpperInvariant());
				type = QueueType.Virtual;
				Config.SaveLater();
			}

			// The tag form keeps the type Blocked. The switch below still builds a VirtualQueue
			// for it.
			if (type == QueueType.Block && KTL.GetTagBool(nodeQueue, "queue-virtual", false))
			{
				KTL.CreateNodeIfMissing(nodeQueue, "queue-type", QueueType.Virtual.ToString().ToUpperInvariant());
			}

			return type switch
			{
				QueueType.Virtual    => new VirtualQueue(context, nodeQueue, lockedNoLicense),
				QueueType.Block    => KTL.GetTagBool(nodeQueue, "queue-virtual", false) ? new VirtualQueue(context, nodeQueue, lockedNoLicense) : new BlockedQueue(context, nodeQueue, lockedNoLicense),
				QueueType.Accounting => new AccountingQueue(context, nodeQueue, lockedNoLicense),
				QueueType.NetMon     => new NetMonQueue(context, nodeQueue, lockedNoLicense),
				QueueType.Remote     => new RemoteQueue(context, nodeQueue, lockedNoLicense),
				QueueType.External   => new ExternalQueue(context, nodeQueue, lockedNoLicense),
				QueueType.WatchdocGateway => new ProxyQueue(context, nodeQueue, KTL.GetAttribute(nodeQueue, "remote-server", null) is { Length: > 0 } remoteServer
					? remoteServer
					: throw new ArgumentException("Missing @remote-server attribute on Proxy queue '" + KTL.GetAttribute(nodeQueue, "id", " ? ") + "'!")
				),
				QueueType.Universal  => new UniversalQueue(context, nodeQueue, lockedNoLicense),
				_                    => throw new ArgumentException($"Unknown type '{type}' for queue '{KTL.GetAttribute(nodeQueue, "id", "?")}'"),
			};
		}

		/// <summary>Returns an object wrapping the periodic monitoring of this queue's printer</summary>
		/// <remarks>Returns null if the queue does not have a printer on which this monitoring obviously cannot be performed.</remarks>
		public virtual IHALMonitor StatusMonitor => null!;

		public virtual string GetCurrentIPAddress()
		{
			var monitor = this.StatusMonitor;
			string? ip = monitor?.CurrentIpAddress;
			if (IPAddressHelpers.IsValidIP(ip)) return ip;

			// sinon, on prend celle de la queue
			ip = this.IpAddress;
			if (string.IsNullOrEmpty(ip)) return null;
			if (IPAddressHelpers.IsValidIP(ip)) return ip;
			if (ip.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{ // cas d'une queue sauvage dont le print-path est un UNC; on pourrait le résoudre en IP si vraiment nécessaire
				return null;
			}
			// semble être une adresse hostname encore
			return null;
		}

		///<summary>Date depuis laquelle la queue est désactivée. DateTime.MinValue si jamais désactivée</summary>
		public DateTime DisabledDate
		{
			get { return m_disabledDate; }
		}
		
		///<summary>Raison pour laquelle la queue est désactivée. QueueDisableReasons.None si elle est activée</summary>
		public QueueDisabledReason DisabledReason
		{
			get { return m_disabledReason; }
		}

		/// <summary>True si la queue est locked par le système (bad licence, or it has been disabled manually and needs to be reactivated via the Mgr)</summary>
		public bool IsLocked
		{
			// True for any reason, including the temporary Updated state used by Reboot.
			get { return m_disabledReason != QueueDisabledReason.None; }
		}

		///<summary>True si la queue est activée</summary>
		public bool IsEnabled
		{
			get { return m_isEnabled; }
		}

		///<summary>True si la queue est en pause</summary>
		public bool IsPaused
		{
			get { return m_isPaused; }
		}

		/// <summary>Retourne true si l'imprimante peut imprimer des documents grands formats. Cette information est utilisée si la queue est associée à un NetPod</summary>
		public bool? CanPrintLargeDocuments
		{
			get
			{
				// Null means "no override", and the caller falls back to its own detection. When
				// overridden, the large-format default is false and the colour default is true.
				if (!m_config.GetBoolean("netpod/wes/overrides/@can-print-large", false)) return null;
				return m_config.GetBoolean("netpod/wes/can-print-large", false);
			}
		}

		/// <summary>Retourne true si l'imprimante peut imprimer des documents en quadrichromie. Cette information est utilisée si la queue est associée à un NetPod</summary>
		public bool? CanPrintColorDocuments
		{
			get
			{
				if (!m_config.GetBoolean("netpod/wes/overrides/@can-print-color", false)) return null;
				return m_config.GetBoolean("netpod/wes/can-print-color", true);
			}
		}

		private readonly Dictionary<string, (DeviceDescriptor Descriptor, string Wes)> m_cacheDeviceDescriptors = new Dictionary<string, (DeviceDescriptor Descriptor, string Wes)>(StringComparer.Ordinal);

		private readonly ProfileAclCache m_cacheAcls = new ProfileAclCache();
		/// <summary>Indique si cette queue peut utiliser les sources dans les groupes de redirection en plus des sources dans la queue.</summary>
		public bool UseGroupRedirectionSources
		{
			get { return !m_config.GetBoolean("redirect/sources/@do-not-use-group", false); }
		}

        /// <summary>Met cette queue en pause</summary>
		public void Pause()
		{
			// A locked queue, whatever its reason, and an External queue are left untouched.
			if (this.DisabledReason != QueueDisabledReason.None) return;
			if (this.Type == QueueType.External) return; //pas de printers : pas de pause

			//ON DOIT EMPÊCHER LES RAJOUTS DE SPOOLER !
			OnPausing();

			//puis on met à jour la configuration
			m_isPaused = true;
			// Config.Save writes immediately here, while Enable and Disable only schedule a save.
			m_config.SetBoolean("@paused", true);
			Config.Save();

			//le cache du profils à été updaté
			this.ResetInternalCache();

			if (Sioux.IsInfo) Sioux.Info("Queue '" + this.Name + "' (" + this.Id + ") has been paused");
		}

		/// <summary>Enlève la pause dans une queue</summary>
		public void Resume()
		{
			if (this.DisabledReason != QueueDisabledReason.None) return;

			OnResuming();

			m_isPaused = false;
			m_config.SetBoolean("@paused", false);
			Config.Save();

			this.ResetInternalCache();

			if (Sioux.IsInfo) Sioux.Info("Queue '" + this.Name + "' (" + this.Id + ") has been resumed");
		}

		/// <summary>Active la queue</summary>
		public void Enable()
		{
			// No-op when already enabled. Reboot relies on Disable having cleared the flag so that
			// this call restarts the queue.
			if (this.IsEnabled) return;

			this.OnEnabling();

			// on met à jour la configuration avant
			m_isEnabled = true;
			m_disabledReason = QueueDisabledReason.None;
			m_disabledDate = DateTime.MinValue;

			m_config.SetBoolean("@enabled", true);
			m_config.SetString("@disabled-reason", null);
			m_config.SetDate("@disabled-date", DateTime.MinValue);

			Config.SaveLater();

			this.ResetInternalCache();

			//et on démarre...
			WarmBoot(true, false);
		}

		/// <summary>Désactive la queue</summary>
		/// <param name="reason"></param>
		public void Disable(QueueDisabledReason reason)
		{
			if (this.Type == QueueType.External) return; //pas d'imprimante externe

			// Calling again with the same reason is a no-op. A different reason reruns OnDisabling
			// and overwrites the reason and date.
			if (!this.IsEnabled && reason == this.DisabledReason) return;
			// None is rejected because IsLocked and LoadInfos treat None as "enabled".
			if (reason == QueueDisabledReason.None)
			{
				throw new ArgumentException("You must provide a valid reason", nameof(reason));
			}

			OnDisabling(reason);

			//on arrête de traiter les spools dans la queue
			//on libère la ressource réseau si elle existait
			//on ferme le fileWatcher sur les wes si il existait
			var date = DateTime.Now;
			m_isEnabled = false;
			m_disabledReason = reason;
			m_disabledDate = date;

			m_config.SetBoolean("@enabled", false);
			m_config.SetString("@disabled-reason", reason.ToString());
			m_config.SetDate("@disabled-date", date);
			Config.SaveLater();

			this.ResetInternalCache();

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Queue '{this.Name}' ({this.Id}) has been disabled ({reason})");
			}
		}

		/// <summary>Redémarre complètement la queue</summary>
		public void Reboot()
		{
			try
			{
				if (Sioux.IsDebug) Sioux.Debug("Rebooting queue '" + Id + "' ...");

				//on désactive temporairement la queue
				Disable(QueueDisabledReason.Updated);

				//on relit à chaud le node de config
				// Ne pas utiliser la propriété 'this.ConfigNode', elle éventera le cache
				XmlNode nodeQueue = Config.SelectSingleNode(m_xpath);

				if (nodeQueue == null)
					throw new InvalidOperationException("Could not reboot queue " + Id + " because it has disappeared from the configuration file!");

				//remet à jour les propriétés de la queue avec celle du noeud
				LoadInfos(nodeQueue, (DisabledReason == QueueDisabledReason.NoLicense), true);

				// on passe voir s'il y a des spools en attente
				// ok, ya un truc qui mettait pas à jour le nb de spool en attente ... au final, on lance le warmboot meme si la queue n'a pas été enable
				Enable();

				Config.SaveIfPending();

				if (Sioux.IsInfo) Sioux.Info("Queue '" + this.Name + "' (" + this.Id + ") has been restarted");
			}
			catch (Exception ex)
			{
				Sioux.Error("Failed to reboot Queue '" + Name + "' (" + Id + ")", ex);
			}
		}

		/// <summary>Désactive une queue avec la raison "Removed"</summary>
		/// <param name="convertToExternal">si <see langword="true"/> la queue sera transformées en queue externe</param>
		/// <param name="clearStats">if <see langword="true"/>, clears the Spool History that is retained in the database (and visible in the console)</param>
		public void Delete(bool convertToExternal, bool clearStats)
		{
			// notify the notification service that the queue has been deleted
			Context.Notifications.SendQueueRemovedEvent(this);

			//on bannit la queue en la retirant de la config !

			//on recuperer le XmlNode associé
			var nodeQueue = (XmlElement) Context.ConfigQueues.SelectSingleNode("queue[@id=\"" + Id + "\"]");
			if (nodeQueue == null)
				throw new InvalidOperationException("The configuration node for queue '" + Id + "' cannot be found. The queue has been disabled");

			XmlNode? nodeExternal = null;
			if (convertToExternal)
			{
				if (Sioux.IsInfo) Sioux.Info("Converting queue '" + Id + "' into external queue...");

				//on créé son remplacant
				// on le met directement en external plutôt que deleted, sinon on a des échecs en relisant le node: 'external queue with printers !'
				nodeExternal = Queues.ExternalQueue.ConvertToExternal(nodeQueue);
			}

			//on retire le noeud de son parent
			if (nodeQueue.ParentNode != null)
			{
				lock (nodeQueue.ParentNode)
				{
					nodeQueue.ParentNode.RemoveChild(nodeQueue);
				}
			}

			// on supprime aussi le queue de toutes les redirections
			var redirectsToClean = Context.ConfigQueues.SelectNodes("queue/redirect/sources/source[.=\"" + this.Id + "\"]");
			foreach (XmlNode source in redirectsToClean)
			{
				if (source.ParentNode != null)
				{
					lock (source.ParentNode)
					{
						source.ParentNode.RemoveChild(source);
					}
				}
			}

			redirectsToClean = Context.ConfigQueues.SelectNodes("queue/redirect/fallbacks/fallback[.=\"" + this.Id + "\"]");
			foreach (XmlNode fallback in redirectsToClean)
			{
				if (fallback.ParentNode != null)
				{
					lock (fallback.ParentNode)
					{
						fallback.ParentNode.RemoveChild(fallback);
					}
				}
			}

			// History is only cleared for a real deletion, never for a conversion. A failure is
			// logged and does not stop the deletion.
			if (!convertToExternal & clearStats)
			{
				if (Context.Statistics.IsReady)
				{ // on supprime les stats seulement si queue supprimée
					if (Sioux.IsInfo) Sioux.Info("Deleting statistics data for queue '" + this.Id + "'...");

					try
					{
						Context.Statistics.FailureClearQueue(Id);
						Context.Statistics.DocumentClearQueue(Id);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						Sioux.Error("Failed to clear the history of queue '" + Id + "'. You will need to clean it manually.", ex);
					}
				}
				else
				{
					Sioux.Warning("Could not clear the history of queue '" + Id + "' because the database was not ready!");
				}
			}

			//classe de base spécifique
			DeleteCore();

			
			RenvoliaSpooler? engine = Context.Spooler;
			// Waits synchronously for the spooler to drop the queue before any replacement is
			// created under the same id.
			engine?.DeleteQueue(Id, CancellationToken.None).AwaitCompletion();

			if (convertToExternal)
			{
				Context.ConfigQueues.Node.AppendChild(nodeExternal);

				// The replacement is built with no license lock and forced enabled and running.
				var queue = CreateInstance(Context, nodeExternal, false);
				Context.AddPrinterQueue(queue, false);

				if (!queue.IsEnabled) queue.Enable();
				if (!queue.IsPaused) queue.Resume();

				if (Sioux.IsInfo) Sioux.Info(string.Format("Queue {0} successfully converted to external queue", queue));
			}

			Config.SaveLater();
		}

		/// <summary>Charge les informations d'un XmlNode de queueConfig
		/// <para>Lance une NullReferenceException si un élément manque dans la config !</para>
		/// <para>Utiliser nodeQueue.SelectSingleNode("") plutot que GetTag() pour voir lorsqu'il y a une erreur de config dans un XmlNode.</para>
		/// </summary>
		/// <param name="nodeQueue">Xml node of the queue to load</param>
		/// <param name="lockedNoLicense"></param>
		/// <param name="reload"></param>
		protected void LoadInfos(XmlNode nodeQueue, bool lockedNoLicense, bool reload = false)
		{
			string id = KTL.GetAttribute(nodeQueue, "id", null);
			if (string.IsNullOrEmpty(id)) throw new ArgumentException("Expected attribute 'id' was not found", nameof(nodeQueue));

			KTL.CheckIsValidXmlId(id);

			m_id = id;
			// Built from the element name and id, for example "queues/queue[@id=\"q1\"]"; Reboot
			// uses this path to find the node again, so changing the id or element name breaks
			// reboots.
			m_xpath = "queues/" + nodeQueue.Name + "[@id=\"" + id + "\"]";
			m_config = Context.ConfigRoot.WrapConfigNodeUnsafe(m_xpath, nodeQueue);
			m_configAnalysis = m_config.WrapSubConfigNodeUnsafe("analysis", true);
			m_configProfile = m_config.WrapSubConfigNodeUnsafe("profile", true);

			m_isEnabled = KTL.GetAttributeBool(nodeQueue, "enabled", true);
			m_isPaused = KTL.GetAttributeBool(nodeQueue, "paused", false);

			string reason = KTL.GetAttribute(nodeQueue, "disabled-reason", "");
			m_disabledDate = KTL.GetAttributeDate(nodeQueue, "disabled-date", DateTime.MinValue);
			// An empty reason on a disabled queue becomes Updated, so a disabled queue always has
			// a reason. An unknown reason name makes Enum.Parse throw and aborts the load.
			m_disabledReason = !string.IsNullOrEmpty(reason)
				? (QueueDisabledReason) Enum.Parse(typeof(QueueDisabledReason), reason, true)
				: m_isEnabled
					? QueueDisabledReason.None
					: QueueDisabledReason.Updated;

			// Check for a lock due to missing license. This is mostly for UniversalQueue that depend on some license
			if (lockedNoLicense && m_disabledReason == QueueDisabledReason.None)
			{// fallback sur no-license
				m_disabledReason = QueueDisabledReason.NoLicense;
			}
			// Once the license is available again, a NoLicence lock is lifted and the queue comes
			// back enabled. Other reasons stay.
			if (!lockedNoLicense && m_disabledReason == QueueDisabledReason.NoLicense)
			{
				m_disabledDate = DateTime.MinValue;
				m_disabledReason = QueueDisabledReason.None;
				m_isEnabled = true;
			}
			// Any remaining reason forces the queue to disabled, whatever the "enabled" attribute
			// said.
			if (m_disabledReason != QueueDisabledReason.None)
			{
				m_isEnabled = false;
			}

			((XmlElement) nodeQueue).SetAttribute("enabled", m_isEnabled ? "true" : "false");
			((XmlElement) nodeQueue).SetAttribute("paused", m_isPaused ? "true" : "false");
			((XmlElement) nodeQueue).SetAttribute("disabled-reason", m_disabledReason == QueueDisabledReason.None ? string.Empty : m_disabledReason.ToString());
			// An enabled queue always stores DateTime.MinValue as its disabled date.
			KTL.SetAttribute(nodeQueue, "disabled-date", m_isEnabled ? DateTime.MinValue : m_disabledDate);

			bool needSave = false;

			string sQueueName = KTL.GetTag(nodeQueue, "queue-name", string.Empty);
			if (string.IsNullOrWhiteSpace(sQueueName))
			{
				sQueueName = "?" + id;

				if (Sioux.IsWarning) Sioux.Warning("Queue '" + id + "' is missing a valid 'queue-name' and will use a placeholder name. Please fix the configuration!");

				KTL.CreateNodeIfMissing(nodeQueue, "queue-name", sQueueName);
				needSave = true;
			}

			if (sQueueName.Length > 16)
			{
				// To avoid issues when you have a queue with a name longer than 15 chars and you want to use an APF with this name
				// => Beginning of a fix :
				//						=> If your queue name is too long, it will cause a crash while loading your queue
				//						=> Warn the user and shorten the name
				if (sQueueName.StartsWith(@"\\", StringComparison.Ordinal))
				{ // removing an auto-added "\\" at the beginning of the queue name
					int idxBackSlash = sQueueName.IndexOf('\\', 2);
					// Strips a leading "\\server\" prefix only when at least six characters would
					// remain. For example, "\\SRV\LongQueueName1" (20 chars, backslash at index 5)
					// becomes "LongQueueName1". Names of 16 characters or fewer, or names without
					// the "\\" prefix, are left alone.
					if (idxBackSlash > 0 && sQueueName.Length - idxBackSlash > 6)
					{
						sQueueName = sQueueName.Substring(idxBackSlash + 1);

						if (Sioux.IsWarning) Sioux.Warning("Queue '" + id + "' has a name that is too long and will be shorten to '" + sQueueName + "'!");

						KTL.CreateNodeIfMissing(nodeQueue, "queue-name", sQueueName);
						needSave = true;
					}
				}
			}

			// type
			string sType = KTL.GetTag(nodeQueue, "queue-type", string.Empty);
			if (!string.IsNullOrEmpty(sType))
			{
				// The queue type is stored in upper case, and wrong casing is rewritten so the
				// config stays consistent.
				if (sType != sType.ToUpperInvariant())
				{ 
					//need to migrate value ! parser crash if bad case ...
					Sioux.Warning("Fixed invalid case for 'queue-type' node of '" + Id + "': '" + sType + "' has been changed into '" + sType.ToUpperInvariant() + "'. Please review the tool or script that created this queue, and fix the casing there!");

					sType = sType.ToUpperInvariant();
					KTL.CreateNodeIfMissing(nodeQueue, "queue-type", sType);
					needSave = true;
				}
			}

			// A missing or empty queue-type makes Enum.Parse throw here.
			QueueType type = (QueueType) Enum.Parse(typeof(QueueType), sType, true);
			if (type == QueueType.UseGroup)
			{ //on doit chercher dans le group !
				// Resolves UseGroup first, then UseServer. A group whose type is UseServer therefore
				// falls back to the server setting.
				type = Group.Type;
				if (type == QueueType.UseServer)
				{
					type = Server.Settings.QueueType;
				}
			}

			//DEPRECATED: ancienne méthode de création des virtual queues depuis 3.0 rc1
			if (type == QueueType.Block && KTL.GetAttributeBool(nodeQueue, "queue-virtual", false))
			{
				// CreateInstance should already have migrated this attribute form, so reaching
				// this point means the instance may have been built as a different class. The type
				// is patched but the object is not rebuilt.
				Sioux.Fatal("The queue '" + Id + "' ('" + Name + "') should have been converted into a Virtual Queue before reaching this point. The configuration has been patched, but the virtual queue may not work properly until it is restarted! Please either restart the queue '" + Name + "' or the service.");

				KTL.CreateNodeIfMissing(nodeQueue, "queue-type", QueueType.Virtual.ToString().ToUpperInvariant());
				type = QueueType.Virtual;
				needSave = true;
			}

			m_type = type;

			m_guid = KTL.GetAttribute(nodeQueue, "item-guid", null);
			if (string.IsNullOrEmpty(m_guid))
			{
				// External queues are left without a GUID. Every other type gets one generated and
				// saved.
				if (m_type != QueueType.External)
				{
					// les queues externes n'ont pas de guid, pourtant
					m_guid = Guid.NewGuid().ToString();
					KTL.SetAttribute(nodeQueue, "item-guid", m_guid);
					if (Sioux.IsVerbose) Sioux.Verbose("Generated new GUID {" + m_guid + "} for queue " + Id);
					needSave = true;
				}
			}

			// Converts the old attribute form before the target migration below, so both steps
			// work on the element form.
			if (nodeQueue.SelectSingleNode("redirect/sources/source/@queue") != null)
			{ // must migrate to new format ('queue' attribute -> xml element)
				MigrateRedirectSourcesToNewFormat(nodeQueue);
			}

			//REDIRECT
			switch (type)
			{
				case QueueType.Block:
				case QueueType.Accounting:
				case QueueType.Virtual:
				case QueueType.Universal:
					if (nodeQueue.SelectSingleNode("redirect/targets") != null)
					{
						MigrateRedirectTargetsToSources(nodeQueue);
						needSave = true;
					}
					break;
			}

			//MIGRATION from old SpoolSending spec 'mode' and optional 'port'
			var sendingNode = nodeQueue.SelectSingleNode("queue-config/spool-sending");
			if (sendingNode != null)
			{
				// because @printer-address was not required in v5 RC1 (by mistake), we need to migrate to this format as well
				// If it is missing, we pull it from the @queue-path or XXX.@local-path attribute
				string printerAddr = KTL.GetTag(sendingNode, "printer-address", null);
				// The printer address is required now. When it is missing, the queue's own address
				// fills it in.
				if (string.IsNullOrEmpty(printerAddr))
				{ // missing
					XmlNode nodeResult = KTL.CreateNodeIfMissing(sendingNode, "printer-address", null);
					nodeResult.InnerText = IpAddress;
				}

				// migration of MODE+PORT

				// first, kill the old nodes for MODE
				string printerMode = KTL.GetTag(sendingNode, "mode", null);
				// The old mode node is removed even when its value does not parse, and in that
				// case no default-protocol is written.
				KTL.RemoveNodeIfFound(sendingNode, "mode");

				if (!string.IsNullOrEmpty(printerMode) && Enum.TryParse<SendSpoolProtocol>(printerMode, ignoreCase: true, out var protocol))
				{
					//migrate the 'spool-sending/mode' to the new 'spool-sending' structure!
					XmlNode defaultProtocolNode = KTL.CreateNodeIfMissing(sendingNode, "default-protocol", null);
					defaultProtocolNode.InnerText = printerMode;

					// Only these four protocols get a sub-structure. Any other parsed protocol
					// only gets default-protocol.
					switch (protocol)
					{
						case SendSpoolProtocol.LPRAuto:
						{//auto
							XmlNode rawNode = KTL.CreateNodeIfMissing(sendingNode, "raw", null);
							
							XmlNode enabledRawNode = KTL.CreateNodeIfMissing(rawNode, "enabled", null)!;
							enabledRawNode.InnerText = "true";
							
							//on ne migre le port que pour le mode RAW !
							int port = KTL.GetTagInt(sendingNode, "port", -1);
							// A port value of -1 means no port was configured. The port is only
							// carried over for the RAW and LPR protocols.
							if (port != -1)
							{
								enabledRawNode = KTL.CreateNodeIfMissing(rawNode, "port", null);
								enabledRawNode.InnerText = port.ToString(CultureInfo.InvariantCulture);
							}
							break;
						}
						case SendSpoolProtocol.IPP_SSL:
						{	//SSL
							XmlNode ippNode = KTL.CreateNodeIfMissing(sendingNode, "ipp", null);
							XmlNode enabledIppNode = KTL.CreateNodeIfMissing(ippNode, "enabled", null)!;
							enabledIppNode.InnerText = "true";
							
							//LPR options pas migrées
							string uri = KTL.GetTag(sendingNode, "printer-uri", null);
							// An empty URI leaves the enabled flag set without a printer-uri.
							if (string.IsNullOrEmpty(uri)) break;
							
							//migrate printer-uri
							enabledIppNode = KTL.CreateNodeIfMissing(ippNode, "printer-uri", null);
							enabledIppNode.InnerText = uri;
							break;
						}
						case SendSpoolProtocol.IPPS_SSL:
						{	//IPPS
							XmlNode ippsNode = KTL.CreateNodeIfMissing(sendingNode, "ipps", null);
							XmlNode enabledIppsNode = KTL.CreateNodeIfMissing(ippsNode, "enabled", null)!;
							enabledIppsNode.InnerText = "true";
							
							//LPR options pas migrées
							string uri = KTL.GetTag(sendingNode, "printer-uri", null);
							if (string.IsNullOrEmpty(uri)) break;
							
							//migrate printer-uri
							enabledIppsNode = KTL.CreateNodeIfMissing(ippsNode, "printer-uri", null);
							enabledIppsNode.InnerText = uri;
							break;
						}
						case SendSpoolProtocol.LPR_RAW:
						{	//LPR
							XmlNode lprNode = KTL.CreateNodeIfMissing(sendingNode, "lpr", null);
							XmlNode enabledLprNode = KTL.CreateNodeIfMissing(lprNode, "enabled", null)!;
							enabledLprNode.InnerText = "true";
							
							//migrate l'option PORT
							int port = KTL.GetTagInt(sendingNode, "port", -1);
							if (port != -1)
							{
								enabledLprNode = KTL.CreateNodeIfMissing(lprNode, "port", null);
								enabledLprNode.InnerText = port.ToString(CultureInfo.InvariantCulture);
							}
							
							string queueName = KTL.GetTag(sendingNode, "queue-name", null);
							if (queueName != null)
							{
								enabledLprNode = KTL.CreateNodeIfMissing(lprNode, "queue-name", null);
								enabledLprNode.InnerText = queueName;
							}
							break;
						}
					}
				}
				
			}

			// Created only on the first load and kept across reloads, so its id stays the one from
			// the first load.
			if (FinishingEditor == null)
			{ // on préfère les deux stocker dans un objet que garder les deux étrangement en membres de la classe comme avant
				FinishingEditor = new FinishingEditor(m_id, Context.IppClientFactory);
			}

			// Runs after the common fields, type and migrations are set, so derived classes see
			// normalised values.
			LoadInfosCore(nodeQueue);

			//MIGRATION for pre-4.1 stuff: convert old config for profile/force-spool-domain into new equivalent
			if (m_configAnalysis.NodeExists("force-spool-domain-enabled"))
			{
				MigrateForceSpoolDomain();
				needSave = true;
			}

			// Check NetPod from another queue
			string netPodId = m_config.GetString("netpod/box-id", null);
			// The "$AUTOSERIAL$" placeholder is shared by design and skipped. The lookup also
			// matches this queue, so only a count above one is a clash. A clash is logged and
			// loading continues.
			if (!string.IsNullOrEmpty(netPodId) && netPodId != "$AUTOSERIAL$")
			{
				KTL.CheckIsValidXmlId(netPodId);
				var nodesWithSameNetPodId = Context.ConfigQueues.SelectNodes("queue[netpod/box-id=\"" + netPodId + "\"]/queue-name");
				if (nodesWithSameNetPodId.Count > 1)
				{
					Sioux.Fatal("The NetPod id '" + netPodId + "' is being used by two or more queues! Please update the properties of '" + string.Join("', '", KTL.XmlNodeListToArray(nodesWithSameNetPodId)) + "'");
				}
			}

			if (IsNetPodEnabled && NetPodProfileId == "$CUSTOM")
			{
				MigrateCustomNetpodConfig();
				needSave = true;
			}

			if (needSave)
			{ // mise à jour !
				// For example, version 7 becomes 8 with a new etag and dates. The cache is
				// replaced so values read before the write are not served afterwards.
				m_config.SetLong("@item-version", ItemVersion + 1);
				m_config.SetDate("@item-modified", DateTime.Now);
				m_config.SetDate("@item-modified-utc", DateTime.UtcNow);
				m_config.SetString("@item-etag", Guid.NewGuid().ToString());

				// Queue config updated! Mark it so that it is committed to the config file into the main thread that is waiting
				Config.SaveLater();
				
				// Force reload the cache at next access to make sure it has been cleared once the new data has been committed to the config file
				m_cache = new CacheContainer();
			}

			if (reload)
			{ //mise a jour des champs dependant du profil
				this.ResetInternalCache(true);
			}

			// test force le chargement des proprietes de la queue
			try
			{
				// Reads the main properties now so that config errors surface during load. A
				// failure is only logged as a warning and the queue still loads.
				ToString();
				var _ = Name;
				var __ = GroupId;
				var ___ = Description;
				var ____ = Location;
				var _____ = TagsRaw;
				var ______ = ContactInfos;
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("LoadInfos on queue " + Id + " failed: [" + ex.GetType().Name + "] " + ex.Message);
			}
		}

	}
}
