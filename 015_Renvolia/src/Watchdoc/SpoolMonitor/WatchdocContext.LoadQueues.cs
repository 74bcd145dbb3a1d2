namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using CliWrap;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Collections;
	using Renvolia.Configuration;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Ldap.Server;
	using Renvolia.Licensing;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Configuration;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor.Distributed;
	using Renvolia.Watchdoc.Ticketing;

	public partial class WatchdocContext : IWatchdocContext
	{

		public void LoadPrinterQueues()
		{

			// Nothing is cleared or created when the queues section is missing; the load stops
			// here.
			var rootNode = this.ConfigQueues.Node;
			if (rootNode == null)
			{ // no '/config/queues' !?
				var x = new SiouxConfigurationException("The loaded config.xml file does not appears to be a valid " + Oem.Watchdoc.Name + " configuration file (expected '/config/queues' not found)");
				Sioux.Fatal("This file does appears to be a valid " + Oem.Watchdoc.Name + " configuration (/config/queues missing)", x);
				throw x;
			}

			// if a fix has been made in the xml, this will be set to true so that we can save back on disk when we are done...
			bool needsSaving = false;

			//
			// STEP 1: Job Pools
			//

			// load the Pools database
			lock (this.JobPools)
			{
				// The pools are rebuilt from the XML on every load, so pools removed from
				// config.xml disappear.
				this.JobPools.Clear();

				if (!this.ConfigJobPools.NodeExists("job-pool[@id='local']"))
				{ // create local pool by default
					this.ConfigJobPools.AppendChild(ConfigBuilders.Pools.Local().BuildXmlNode());
					Config.SaveLater();
				}
				if (!this.ConfigJobPools.NodeExists("job-pool[@id='global']"))
				{ // create global pool by default
					this.ConfigJobPools.AppendChild(ConfigBuilders.Pools.Global().BuildXmlNode());
					Config.SaveLater();
				}

				// add the available pools...
				foreach (XmlNode onePoolNode in this.ConfigJobPools.SelectNodes("job-pool"))
				{
					string id = KTL.GetAttribute(onePoolNode, "id");
					if (id == null)
					{
						Sioux.Warning("Discarding malformed job-pool configuration (missing @id)");
						continue;
					}
					// The id is validated before it is embedded in the quoted XPath text built on
					// the next step.
					KTL.CheckIsValidXmlId(id);

					// we need a ConfigNode but we cannot use "node[@id=blah]" in the xpath (it could contain characters that would need escaping) and we cannot call ConfigurationSection(XmlNode) because it's private :(
					var tempConfigNode = this.ConfigJobPools.WrapConfigNodeUnsafe("job-pool[@id='" + id + "']", onePoolNode);
					var pool = new JobPool(this, tempConfigNode);
					this.JobPools.Add(pool.Id, pool);
				}
			}

			//
			// STEP 2: Groups
			//

			// we will need up-to-date groups when parsing the queues

			// In version 4.0, "default" becaome "remote", and "remote" became "external"
			// Values set in the server config (ad) must be overwritten by the values set by the CMD

			// As a consequence, any xml node which may still be defined in "./queues/group/cost/use-cmd" must be reset
			// - "./queues/group/cost/use-cmd" must be removed from the xml file, or user edit will have no effect! We know that applies to external queues ONLY

			foreach (XmlNode xmlNode in this.ConfigQueueGroups.SelectNodes("group"))
			{
				// Ids are lowered so the migration below matches regardless of case; a group with
				// no id becomes "" and is left alone.
				string id = KTL.GetAttribute(xmlNode, "id", "").ToLowerInvariant();
				switch (id)
				{
					// those are the known/valid groups that we make sure always exist
					case "default":
					case "external":
					case "remote":
					case "virtual":
					case "universal":
					{
						// Needed of for 4.0 version
						if (KTL.GetTagBool(xmlNode, "cost/use-server", false) && KTL.NodeExists(xmlNode, "cost/real-pricing"))
						{
							if (Sioux.IsWarning) Sioux.Warning("Deleted the node 'cost/use-server' for the group '" + id + "' because it is assumed to be a wrong configuration value...");
							KTL.RemoveNodeIfFound(xmlNode, "cost/use-server");
						}
						// Needed of for 4.0 version
						if (KTL.GetTagBool(xmlNode, "checkout/use-server", false) && KTL.GetTagBool(xmlNode, "checkout/pay-for-printing", false))
						{
							if (Sioux.IsWarning) Sioux.Warning("Deleted the node 'checkout/use-server' for the group '" + id + "' because it is assumed to be a wrong configuration value...");
							KTL.RemoveNodeIfFound(xmlNode, "checkout/use-server");
						}
						// Needed of for 4.1 version
						if (KTL.GetTagBool(xmlNode, "checkout/payments/use-server", false) && !KTL.GetTagBool(xmlNode, "checkout/payments/no-pmv", true))
						{
							if (Sioux.IsWarning) Sioux.Warning("Deleted the node 'checkout/payments/use-server' for the group '" + id + "' because it is assumed to be a wrong configuration value...");
							KTL.RemoveNodeIfFound(xmlNode, "checkout/payments/use-server");
						}
						break;
					}
				}
			}


			// load the Queue Groups database
			using (var l = ThreadMaster.GetWriteLock(this.PrinterGroupsLock))
			{
				this.PrinterGroups.Clear();

				// The core groups are added to the XML before the groups are read, so the checks
				// after the loop only fail if building or parsing them did.
				if (!this.ConfigQueueGroups.NodeExists("group[@id=\"default\"]"))
				{ // We are in the case where a n-1 <group id="remote" ....> was not migrated to <group id="external">
					// We must generate it with a default config
					this.ConfigQueueGroups.AppendChild(ConfigBuilders.Groups.Default().BuildXmlNode());
					Config.SaveLater();
				}
				if (!this.ConfigQueueGroups.NodeExists("group[@id=\"remote\"]"))
				{ // We are in the case where a n-1 <group id="external" ....> was not migrated to <group id="remote">
					// We must generate it with a default config
					this.ConfigQueueGroups.AppendChild(ConfigBuilders.Groups.Remote().BuildXmlNode());
					Config.SaveLater();
				}
				if (!this.ConfigQueueGroups.NodeExists("group[@id=\"external\"]"))
				{ // There is no group "external"
					// We must generate it with a default config
					this.ConfigQueueGroups.AppendChild(ConfigBuilders.Groups.External().BuildXmlNode());
					Config.SaveLater();
				}
				if (!this.ConfigQueueGroups.NodeExists("group[@id=\"universal\"]"))
				{ // We are in the case where the group universal was not created
					// We must generate it with a default config
					this.ConfigQueueGroups.AppendChild(ConfigBuilders.Groups.Universal().BuildXmlNode());
					Config.SaveLater();
				}

				// add the available groups...
				foreach (XmlNode node in this.ConfigQueueGroups.SelectNodes("group"))
				{
					var group = new PrinterQueueGroup(this, node);
					// A duplicate group id is logged but does not stop startup; the first entry in
					// document order is kept.
					if (this.PrinterGroups.ContainsKey(group.Id))
					{
						Sioux.Fatal($"Found duplicate queue group with id '{@group.Id}' ({@group.ItemGUID}) which already exists in the configuration! Only the first entry will be used. Please fix the config.xml file manually!");
					}
					else
					{
						AddPrinterGroup_NeedsLocking(group);
					}
				}

				// check that the "core" groups are defined, even 'empty', otherwise we will have a null-ref somewhere during startup/init
				// note: all QueueGroups implementations should handle the case where those groups are empty (no option, no roles)
				if (this.PrinterGroups.Count == 0)
				{
					throw new InvalidOperationException("Invalid configuration: No groups found! We require at least the groups 'default', 'remote' and 'external'. Please fix the config.xml file and restart the service. Note: it this is a migration from 3.x version, please first update to 4.0 version");
				}
				if (!this.PrinterGroups.ContainsKey("remote"))
				{ // This should never happen...
					throw new InvalidOperationException("Invalid configuration: The required 'remote' queue group was not found! Please fix the config.xml file and restart the service. Note: it this is a migration from 3.x version, please first update to 4.0 version");
				}
				if (!this.PrinterGroups.ContainsKey("external"))
				{ // This should never happen...
					throw new InvalidOperationException("Invalid configuration: The required 'external' queue group was not found! Please fix the config.xml file and restart the service. Note: it this is a migration from 3.x version, please first update to 4.0 version");
				}
				if (!this.PrinterGroups.ContainsKey("universal"))
				{ // We are in the case where the group universal was not created
					throw new InvalidOperationException("Invalid configuration: The required 'universal' queue group was not found! Please fix the config.xml file and restart the service.");
				}
			}

			// The licence counters are read once here, so all limits in this load use the same
			// values.
			var count = this.License.QueueCount;
			var rCount =  this.License.RemoteCount;
			var ncount =  this.License.NetMonCount;

			var sw = Stopwatch.StartNew();

			var ids = new HashSet<string>(StringComparer.Ordinal);
			var duplicates = new HashSet<string>(StringComparer.Ordinal);
			using (ThreadMaster.GetWriteLock(this.PrinterQueuesLock))
			{

				this.PrinterQueues.Clear();
				// The counters are zeroed under the same write lock as the dictionary, so a reload
				// starts the licence checks from nothing instead of adding to the previous totals.
				Volatile.Write(ref m_jobQueueCount, 0);
				Volatile.Write(ref m_proxyQueueCount, 0);
				Volatile.Write(ref m_externalQueueCount, 0);
				Volatile.Write(ref m_remoteQueueCount, 0);
				Volatile.Write(ref m_netMonQueueCount, 0);
				Volatile.Write(ref m_universalQueueCount, 0);


				// The universal template queue is only ensured for the two merged server types.
				if (this.Server.Type == WatchdocServerType.ProxyMerged || this.Server.Type == WatchdocServerType.Merged)
				{ // here we try to find any "Universal Queue" template, or create one
					if (!this.ConfigQueues.NodeExists("queue[@id=\"UNIVERSAL.GLOBAL\"]"))
					{
						var uql = ConfigBuilders.Queues.UniversalGlobal();
						this.ConfigQueues.AppendChild(uql.BuildXmlNode());
						Config.SaveLater();
					}
				}

				var queues = this.ConfigQueues.Node.SelectNodes("queue");
				int nbQueues = queues.Count;

				if (Sioux.IsInfo) Sioux.Info(nbQueues == 0 ? "There are no queues defined in the configuration" : string.Format("Found a total of {0} queue(s) in the configuration", nbQueues));

				foreach (XmlNode queueNode in queues)
				{
					// 1st read basique properties before to try to instanciate a queue

					string id = KTL.GetAttribute(queueNode, "id", "");
					// A missing queue-type reads as an empty string, which Enum.TryParse rejects,
					// so the queue is skipped. The match ignores case.
					string queueType = KTL.GetTag(queueNode, "queue-type", string.Empty);
					QueueType type;

					// Patching types
					if (!Enum.TryParse(queueType, true, out type))
					{
						Sioux.Error("The queue " + id + " won't be activated, because it's type '" + queueType + "' is not recognized!");
						continue;
					}

					// device-infos ! No added queue type ==> enforce this
					var ReadCommunity =  KTL.GetTag(queueNode, "device-infos/device-snmp-read-community", null);
					var WriteCommunity =  KTL.GetTag(queueNode, "device-infos/device-snmp-write-community", null);
					// Flat community tags are moved under snmp-config and the old tag deleted.
					// Once migrated, the flat tag is empty or absent, so the file is not rewritten
					// again on the next start.
					if (!string.IsNullOrEmpty(ReadCommunity))
					{
						var SNMPConfig = KTL.CreateNodeIfMissing(queueNode, "device-infos/snmp-config");
						KTL.AddNode(SNMPConfig, "device-snmp-read-community", ReadCommunity);
						KTL.RemoveNodeIfFound(queueNode, "device-infos/device-snmp-read-community");
						Config.SaveLater();
					}
					if (!string.IsNullOrEmpty(WriteCommunity))
					{
						var SNMPConfig = KTL.CreateNodeIfMissing(queueNode, "device-infos/snmp-config");
						KTL.AddNode(SNMPConfig, "device-snmp-write-community", WriteCommunity);
						KTL.RemoveNodeIfFound(queueNode, "device-infos/device-snmp-write-community");
						Config.SaveLater();
					}

					bool mustLock;

					// old proxy queue after migration (<device-descriptor>) here we remove it !
					if ((type != QueueType.NetworkedMfp) && (queueNode.SelectSingleNode("device-descriptor") != null) && !id.StartsWith(this.ServerId + ".", StringComparison.Ordinal))
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + id + "] seems to be a ProxyQueue that type was overriden, removing it.");
						queueNode.ParentNode?.RemoveChild(queueNode);
						continue;
					}

					switch (type)
					{
						case QueueType.Template:
						case QueueType.NetworkedMfp:
							mustLock = false;
							break;

						case QueueType.Remote:
							// The queue counters were zeroed above and are read here as the loop
							// goes, so each licence limit is applied in the order the queues
							// appear in config.xml: queues read earlier are checked against a
							// lower count than later ones.
							mustLock = !rCount.CanSatisfy(this.m_remoteQueueCount + 1);
							break;

						case QueueType.NetMon:
							mustLock = !ncount.CanSatisfy(this.m_netMonQueueCount + 1);
							break;

						case QueueType.Fir:
						case QueueType.Fil:
						case QueueType.Janus:
							// These three types all draw on the same QueueCount licence and the
							// same job-queue counter; Fil is not checked against RemoteCount here.
							mustLock = !count.CanSatisfy(this.m_jobQueueCount + 1);
							break;

						case QueueType.ExternalCloud: // NEW for protocol 4.1
							mustLock = false;
							break;

						default:
							mustLock = false;
							break;
					}

					if (type == QueueType.NetworkedMfp)
					{ // Check if the proxy queues are needed
						// Comparing with true also covers a null ProxyQueueManager: without a
						// manager, every cached proxy queue node is removed.
						if (this.ClusterManager.ProxyQueueManager?.KeepCachedQueuesOnRestart != true)
						{ // we do not keep cache of proxy queues on this server. Destroy old proxy queue configuration for this server
							if (Sioux.IsDebug) Sioux.Debug("Removing cached configuration of Proxy Queue '" + id + "' because it won't be needed anymore.");
							var parent = queueNode.ParentNode;
							parent?.RemoveChild(queueNode);
							continue;
						}
						string remoteServer = KTL.GetAttribute(queueNode, "remote-server", null);
						// A proxy queue whose remote-server is this server itself is dropped from
						// the XML rather than loaded.
						if (remoteServer == this.ServerId)
						{ // We can't have a ProxyQueue that is defined on a distant server
							if (Sioux.IsWarning) Sioux.Warning("Removing invalid Proxy Queue '" + id + "' which is defined for the local server!");
							var parent = queueNode.ParentNode;
							parent?.RemoveChild(queueNode);
							continue;
						}
					}

					// 2nd create the queue

					PrinterQueue q = null;

					// A queue that throws while being built is skipped so the rest can still load;
					// errors that IsFatalError reports are not caught and end the load.
					try
					{
						q = PrinterQueue.CreateInstance(this, queueNode, mustLock);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("The queue " + id + " will not be activated, because it failed with the following error: [" + e.GetType().Name + "] " + e.Message);
					}

					if (q != null)
					{ // ok try to register the queue itself

						#region Check for errors while activating queue

						// A locked queue is still registered below; it is only logged here. The
						// licence message is chosen only when mustLock asked for the lock, because
						// an administrator or a startup error can also leave a queue locked.
						if (q.IsLocked)
						{
							if (mustLock)
							{
								Sioux.Warning("The queue " + q.Id + " won't be activated, because it is exceeding the maximum number of queues allowed by the user licence.");
							}
							else if (q.DisabledReason == QueueDisabledReason.ByAdmin)
							{
								Sioux.Info("The queue " + q.Id + " won't be activated, because it has been disabled by an administrator");
							}
							else
							{
								Sioux.Error($"The queue {q.Id} won't be activated, because it did not start as expected ({q.DisabledReason})");
							}
						}
						#endregion

						// The first queue with a given id is kept; every later copy is disabled
						// and dropped. The duplicates set makes the error appear once per id,
						// however many copies exist, and its size feeds the summary logged after
						// the lock is released.
						if (!ids.Add(q.Id))
						{ // the given id already exists in the cache: this is an invalid configuration
						  // this may also not be visible with the GUI, but still exists in the cache, so GUI users may try to add the same queue again which won't work
							if (duplicates.Add(q.Id))
							{
								Sioux.Error($"WARNING! There is already a queue '{q.Id}' defined in the configuration! This queue will be ignored. Please edit the config.xml file and remove or rename the duplicate queue");
							}
							q.Disable(QueueDisabledReason.InternalError);
							q = null;
							needsSaving = true;
						}
					}

					if (q != null)
					{
						if (q.Type == QueueType.NetworkedMfp)
						{
							this.ClusterManager.ProxyQueueManager?.RegisterQueue((ProxyQueue)q);
						}
						AddPrinterQueueInternal_NeedsLocking(q);

						// Feedback
						if (this.PrinterQueues.Count % 100 == 0)
						{
							Sioux.Info($"Processed {this.PrinterQueues.Count:N0} / {nbQueues:N0} queues...");
						}
					}
				}
			}

			sw.Stop();
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Loaded {m_jobQueueCount:N0} FIR(s), {this.RemoteQueueCount:N0} FIL(s), {this.NetMonQueueCount:N0} FIM(s) and {this.ExternalQueueCount:N0} external queue(s) in {sw.Elapsed.TotalSeconds:N1} sec");
			}

			// log detected ids that are dupes
			if (duplicates.Count > 0)
			{
				Sioux.Fatal($"There was {duplicates.Count:N0} duplicated queues found in the config.xml! The file many need to be manually cleaned up!");
			}

			// reindex queue domains
			Reindex(null);

			// This compares the final counts with the licence once all queues are loaded and
			// writes a warning to the event log as well as the log.
			if (!count.CanSatisfy(m_jobQueueCount))
			{
				Sioux.Warning($"Exceeding the allowed number of networked printers ({count} FIR(s) max.) allowed by the user licence!");
				Sioux.EventLog(WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/licence/toomanyqueues", count.ToString()), EventLogEntryType.Warning);
			}

			if (!ncount.CanSatisfy(m_netMonQueueCount))
			{
				Sioux.Warning($"Exceeding the allowed number of monitored devices ({ncount} FIM(s) max.) allowed by the user licence!");
				Sioux.EventLog(WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/licence/toomanyqueues", ncount.ToString()), EventLogEntryType.Warning);
			}

			if (!rCount.CanSatisfy(m_remoteQueueCount))
			{
				Sioux.Warning($"Exceeding the allowed number of local printers ({rCount} FIL(s) max.) allowed by the user licence!");
				Sioux.EventLog(WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/licence/toomanyqueues", rCount.ToString()), EventLogEntryType.Warning);
			}
			// Only leave the currently defined queues as proxy queues
			if (this.ClusterManager.ProxyQueueManager != null)
			{
				// this has to run on a background thread
				Task.Run(async () =>
				{

					try
					{
						// ids holds only the queues that were created and kept above. Nodes
						// removed from the XML, types that failed to parse and queues whose
						// creation threw are absent, so the proxy queue manager treats them as
						// gone.
						await this.ClusterManager.ProxyQueueManager.CleanupNonExistingQueues(ids, CancellationToken.None);
					}
					catch (Exception e)
					{
						if (Sioux.IsError) Sioux.Error("Could not cleanup deleted queues from ProxyQueue manager due to " + e.Message);
					}
				});
			}

			// -- SPOOL --

			// for migration
			var spoolFilters = this.ConfigSpool.GetOrCreateNode("filters");

			// create basic lists if Listmanager works
			if (ListManager.IsEnabled)
			{
				// Custom job type filter
				var regChain = spoolFilters.SelectSingleNode("jobtype-custom");
				if (regChain == null)
				{
					// A missing filter node is created so the chain always has a node to read, and
					// the change is marked for saving.
					regChain = this.ConfigSpool.CreateNode("filters", "jobtype-custom");
					needsSaving = true;
				}
				var predefinedFilter = new RegexChain("jobtype-custom", regChain, ListManager.DefaultOptions);
				// An existing entry with the same id is removed first, so reloading replaces the
				// filter instead of failing or adding a second one.
				if (ListManager.Contains(predefinedFilter.Id)) ListManager.Remove(predefinedFilter.Id);
				ListManager.Add(predefinedFilter);

				// Application job type filter
				regChain = spoolFilters.SelectSingleNode("jobtype-application");
				if (regChain == null)
				{
					regChain = this.ConfigSpool.CreateNode("filters", "jobtype-application");
					needsSaving = true;
				}
				predefinedFilter = new RegexChain("jobtype-application", regChain, ListManager.DefaultOptions);
				if (ListManager.Contains(predefinedFilter.Id)) ListManager.Remove(predefinedFilter.Id);
				ListManager.Add(predefinedFilter);

			}
			else
			{
				Sioux.Fatal("The ListManager is not ready! Please check that ./data/lists.xml is present and valid! You may need to restart the service.");
			}

			// -- INSTANCES --

			// create basic instances if manager works

			var instances = this.ConfigInstances.SelectNodes("instance[not(@type)]");
			// Instances with no type attribute are given type "web"; once saved, the selector no
			// longer finds them.
			if (instances.Count > 0)
			{
				foreach (XmlNode i in instances)
				{
					if (Sioux.IsInfo) Sioux.Info("Migrating instance '" + KTL.GetAttribute(i, "id", "?") + "' to type 'web'");
					KTL.SetAttribute(i, "type", "web");
				}
				needsSaving = true;
			}

			// JOB QUOTA

			// version 4.0 removed "./queues/queue/use-group" node in favor of "./queues/queue/timeout-action"
			var xqueues = this.ConfigQueues.SelectNodes("queue[use-group]");
			if (xqueues.Count > 0)
			{
				foreach (XmlNode queueNode in xqueues)
				{
					if (Sioux.IsInfo) Sioux.Info("Migrating job quotas configuration for queue '" + KTL.GetAttribute(queueNode, "id", "?") + "'");

					XmlNode nodeUseGroup = queueNode.SelectSingleNode("use-group");
					if (nodeUseGroup != null)
					{
						bool useGroup =  StringConverters.ToBoolean(nodeUseGroup.InnerText);
						// With use-group set, the queue's own timeout settings are removed.
						// Without it, a DELETE timeout-action is added when the check finds none.
						if (useGroup)
						{
							KTL.RemoveNodeIfFound(queueNode, "timeout-delay");
							KTL.RemoveNodeIfFound(queueNode, "timeout-action");
						}
						else if (nodeUseGroup.SelectSingleNode("timeout-action") == null)
						{
							KTL.CreateNodeIfMissing(queueNode, "timeout-action", "DELETE");
						}
						// The old per-queue quota tags are removed in both cases so the migration
						// does not run again.
						KTL.RemoveNodeIfFound(queueNode, "use-group");
						KTL.RemoveNodeIfFound(queueNode, "quota-size");
						KTL.RemoveNodeIfFound(queueNode, "quota-page");
						KTL.RemoveNodeIfFound(queueNode, "quota-numcopies");
					}
				}
				needsSaving = true;
			}

			// version 4.0 moved "./queues/group/quota-size" to "./queues/group/timeout-quota/max-size"
			// version 4.0 moved "./queues/group/quota-page" to "./queues/group/timeout-quota/max-page"
			// version 4.0 moved "./queues/group/quota-numcopies" to "./queues/group/timeout-quota/max-numcopies"
			xqueues = this.ConfigQueueGroups.SelectNodes("group[quota-size|quota-page|quota-numcopies]");
			if (xqueues.Count > 0)
			{
				foreach (XmlNode queueNode in xqueues)
				{
					if (Sioux.IsInfo) Sioux.Info("Migration job quotas configuration for group '" + KTL.GetAttribute(queueNode, "id", "?") + "'");

					KTL.RemoveNodeIfFound(queueNode, "quota-size");
					KTL.RemoveNodeIfFound(queueNode, "quota-page");
					KTL.RemoveNodeIfFound(queueNode, "quota-numcopies");
				}
				needsSaving = true;
			}

			// All the migrations above are saved together by one deferred save.
			if (needsSaving)
			{
				Config.SaveLater();
			}

		}

		/// <summary>Check if the current licence allows to enable one more printer queue instance</summary>
		/// <returns>True if the license has enough "spare" queues; otherwise, false.</returns>
		[Obsolete("Use LicenseUsageManager instead")]
		public bool CanEnableAnotherJobQueue
		{
			get
			{
				if (this.License == null) return false;
				if (!this.License.IsValid) return false;

				LicenseCounter count = this.License.QueueCount;
				// An empty counter refuses and an infinite one accepts before any queue is
				// counted.
				if (count.IsEmpty) return false;
				if (count.IsInfinite) return true;

				// Only enabled Fir and Janus queues are counted, and the +1 asks whether the
				// licence still holds with one more enabled.
				int enabledCount = ForEachQueues<PrinterQueue, int>(0, (q, s) => ((q.Type == QueueType.Fir || q.Type == QueueType.Janus) && q.IsEnabled) ? s + 1 : s);

				return count.CanSatisfy(enabledCount + 1);
			}
		}

		/// <summary>Check if the current licence allows to enable one more NetMon instance</summary>
		/// <returns>True if the license has enough "spare" queues; otherwise, false.</returns>
		[Obsolete("Use LicenseUsageManager instead")]
		public bool CanEnableAnotherNetMonQueue
		{
			get
			{
				if (this.License == null) return false;
				if (!this.License.IsValid) return false;

				LicenseCounter count = this.License.NetMonCount;
				if (count.IsEmpty) return false;
				if (count.IsInfinite) return true;

				int enabledCount = ForEachQueues<PrinterQueue, int>(0, (q, s) => (q.Type == QueueType.NetMon && q.IsEnabled) ? s + 1 : s);

				return count.CanSatisfy(enabledCount + 1);
			}
		}

		/// <summary>Check if the current licence allows to enable one more REMOTE queue instance</summary>
		/// <returns>True if the license has enough "spare" queues; otherwise, false.</returns>
		[Obsolete("Use LicenseUsageManager instead")]
		public bool CanEnableAnotherRemoteQueue
		{
			get
			{
				if (this.License == null) return false;
				if (!this.License.IsValid) return false;

				LicenseCounter count = this.License.RemoteCount;
				if (count.IsEmpty) return false;
				if (count.IsInfinite) return true;

				int enabledCount = ForEachQueues<PrinterQueue, int>(0, (q, s) => (q.Type == QueueType.Remote && q.IsEnabled) ? s + 1 : s);

				return count.CanSatisfy(enabledCount + 1);
			}
		}

		public int ListJobs(Token token, List<Jobs.Job> list, Func<Jobs.Job, bool> filter = null)
		{
			var count = 0;
			foreach (var queue in this.EnumPrinterQueues<JobQueue>(true))
			{
				// Only queues that are enabled, match the token and are visible to it contribute;
				// the result is the sum of what each queue reports.
				if (queue.IsEnabled && queue.IsMatch(token) && queue.IsVisible(token))
					count += queue.ListJobs(token, list, false, filter, null);
			}

			return count;
		}

		/// <summary>Registers a job hosted on this server</summary>
		/// <param name="job">Job to register</param>
		internal void RegisterJob(Watchdoc.HAL.IJob job)
		{
			Contract.NotNull(job, nameof(job));

			lock (this.Jobs)
			{
				// The indexer replaces a job already registered under the same id instead of
				// throwing.
				this.Jobs[job.JobId] = job;
			}
		}

		/// <summary>Unregisters a job from this server</summary>
		/// <param name="jobId">Id of the job to remove</param>
		internal void UnregisterJob(string jobId)
		{
			lock (this.Jobs)
			{
				// note: it mat not be present, ignore in that case
				// If it is, remove it right away
				this.Jobs.Remove(jobId);
			}
		}

		/// <summary>Returns the number of jobs that are still un-disposed</summary>
		internal int JobCount
		{
			get
			{ // no lock: easier on the eyes and less stress for the CPU
				return this.Jobs.Count;
			}
		}

		#region Explicit implementation of IWatchdocContext

		/// <summary>Implémentation explicite pour l'interface <see cref="IWatchdocContext.GetJob"/></summary>
		Watchdoc.HAL.IJob IWatchdocContext.GetJob(string id)
		{
			return GetJob(id);
		}

		/// <summary>Locates a job hosted by this server, using its ID</summary>
		/// <param name="id">Id of the job to find</param>
		/// <returns>Instance of the job with the given id, or null if it does not exist</returns>
		public Watchdoc.HAL.IJob GetJob(string id)
		{
			lock (this.Jobs)
			{
				return this.Jobs.TryGetValue(id, out Watchdoc.HAL.IJob job) ? job : null;
			}
		}


		/// <summary>Implémentation explicite pour l'interface <see cref="IWatchdocContext.GetQueue"/></summary>
		Watchdoc.HAL.IPrinterQueue IWatchdocContext.GetQueue(string queueId, bool required)
		{
			return GetQueue(queueId, required);
		}

		/// <summary>Locates a Queue hosted by this server, using its ID</summary>
		/// <param name="queueId">Id of the Queue to find</param>
		/// <param name="required">If <see langword="true"/>, throw an exception if the queue does not exist; if <see langword="false"/>, returns null if the queue does not exist</param>
		/// <returns>Instance of the Queue with the given id, or null if it does not exist</returns>
		public PrinterQueue GetQueue(string queueId, bool required = false)
		{

			using (ThreadMaster.GetReadLock(this.PrinterQueuesLock))
			{ // lock the read
			  // look for any object
				IPrinterQueue result;
				// A null or empty id is treated as not found, so it throws only when required is
				// true.
				if (!string.IsNullOrEmpty(queueId) && this.PrinterQueues.TryGetValue(queueId, out result))
				{ // found it
					// An entry that is not a PrinterQueue throws even when required is false.
					if (!(result is PrinterQueue real))
					{
						throw new InvalidOperationException($"The Queue '{queueId}' is of unexpected type '{result.GetType().Name}'.");
					}
					return real;
				}
			}

			// The required check runs after the read lock is released.
			if (required)
			{
				throw new ArgumentException("The Queue '" + queueId + "' was not found on this server.", nameof(queueId));
			}
			return null;
		}

		/// <summary>Return the collection of IPrinterQueue corresponding to a collection of ids</summary>
		/// <typeparam name="T">Type of IPrinterQueue to enumerate</typeparam>
		/// <param name="queueIds">Ids of the requested queues</param>
		/// <param name="failIfMissing">If <see langword="true"/>, a queue that does not exist is an error</param>
		/// <param name="filter">Optional filter applied to the queues</param>
		public List<T> GetQueuesById<T>(IEnumerable<string> queueIds, bool failIfMissing, Func<T, string, bool> filter = null)
			where T : class, IPrinterQueue
		{
			// A null list of ids returns null, not an empty list.
			if (queueIds == null) return null;

			// Lock the whole queue !
			using (ThreadMaster.GetReadLock(this.PrinterQueuesLock))
			{
				// Select is lazy, so ToList must run inside the using block: it forces every
				// lookup while the read lock is held, and entries that resolve to null are then
				// dropped.
				return queueIds.Select((id) => GetQueueCommon<T>(id, failIfMissing, filter)).WhereNotNull().ToList();
			}
		}

		/// <summary>The queue of this id, if it is a <typeparamref name="T"/> that the filter accepts; called under the queues' read lock</summary>
		/// <remarks>A missing queue throws if <paramref name="failIfMissing"/> is set, else gives null, as does a queue of another type or one that the filter refuses.</remarks>
		private T GetQueueCommon<T>(string queueId, bool failIfMissing, Func<T, string, bool> filter)
			where T : class, IPrinterQueue
		{
			if (!string.IsNullOrEmpty(queueId) && this.PrinterQueues.TryGetValue(queueId, out var queue))
			{
				return queue is T result && (filter == null || filter(result, queueId)) ? result : null;
			}
			if (failIfMissing)
			{
				throw new ArgumentException("The Queue '" + queueId + "' was not found on this server.", nameof(queueId));
			}
			return null;
		}
		#endregion

		#region Queue Groups

		Watchdoc.HAL.IPrinterGroup IWatchdocContext.GetGroup(string id, bool required)
		{
			return GetGroup(id, required);
		}

		/// <summary>Locates a Queue Group hosted by this server, using its ID</summary>
		/// <param name="groupId">Id of the Queue Group to find</param>
		/// <param name="required">If <see langword="true"/>, throw an exception if the queue does not exist; if <see langword="false"/>, returns null if the queue does not exist. In both case, if the queue group is return, it is garanteed to not be null</param>
		/// <returns>Instance of the Queue Group with the given id, or null if it does not exist</returns>
		/// <exception cref="ArgumentException">If <paramref name="required"/> is true, and the queue group does not exist on this server</exception>
		public PrinterQueueGroup GetGroup(string groupId, bool required = false)
		{
			// An empty or null id returns null even when required is true; only a non-empty
			// unknown id throws.
			if (string.IsNullOrEmpty(groupId)) return null;

			using (ThreadMaster.GetReadLock(this.PrinterGroupsLock))
			{ // lock the read
			  // look for any object
				PrinterQueueGroup group;
				if (!string.IsNullOrEmpty(groupId) && this.PrinterGroups.TryGetValue(groupId, out group))
				{ // found it
					return group;
				}
			}
			if (required)
			{
				throw new ArgumentException("The Queue Group '" + groupId + "' was not found on this server.", nameof(groupId));
			}
			return null;
		}

		#endregion

		#region Job Pools

		/// <summary>Locates a Job Pool hosted by this server</summary>
		/// <param name="poolId">ID of the Job Pool to find</param>
		/// <param name="required">If <see langword="true"/>, throw an exception if the pool does not exist; if <see langword="false"/>, returns null</param>
		/// <returns>Instance of the Job Pool with the given id, or <see langword="null"/> if it does not exist</returns>
		/// <exception cref="ArgumentException">If <paramref name="required"/> is <see langword="true"/>, and the Job Pool does not exist on this server</exception>
		public JobPool GetJobPool(string poolId, bool required = false)
		{
			lock (this.JobPools)
			{
				// A null pool id is treated as not found and throws only when required is true.
				if (poolId != null)
				{
					if (this.JobPools.TryGetValue(poolId, out JobPool pool))
						return pool;
				}
			}
			if (required)
			{
				throw new ArgumentException("The Job Pool '" + poolId + "' was not found on this server.", nameof(poolId));
			}
			return null;
		}

		/// <summary>Returns a copy of the list of Job Pools hosted on this server</summary>
		/// <returns>List of Job Pools</returns>
		public List<JobPool> EnumJobPools()
		{
			lock (this.JobPools)
			{
				// The copy is taken under the lock so callers can enumerate it without holding the
				// lock.
				return new List<JobPool>(this.JobPools.Values);
			}
		}
		#endregion

	}
}
