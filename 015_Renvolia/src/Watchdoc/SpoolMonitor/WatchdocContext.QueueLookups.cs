/*
 * Lookups over the context's shared registries: printer and job queues, printer groups, stations,
 * and license data kept in the general configuration. Every queue scan takes the read lock on
 * PrinterQueuesLock and, unless told to include them, skips ghost queues. The specific lookups (by
 * NetPod id, IP address, device name, ticket pool, geosite, error state) are built on the generic
 * Select, Find and ForEachQueues helpers or on prebuilt id indexes. Stations are cached in a
 * dictionary keyed by lower-cased computer name. License resolution goes from configured keys to a
 * provider, or to a demo or null license.
 */
#nullable enable

namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Renvolia.Authentication;
	using Renvolia.Collections;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.FinishingEdition;
	using Renvolia.Licensing;
	using Renvolia.Licensing.CBSLL;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.NetPod;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor.Crystal;
	using Renvolia.WES;
	using HAL;

	/// <summary>Root context for all the application's data</summary>
	public partial class WatchdocContext : IWatchdocContext
	{

		#region JobQueues / PrinterQueues

		/// <summary>
		/// Returns the queue bound to a NetPod box id, ghosts included. With one match,
		/// mustBeEnabled decides whether a disabled queue is returned. With several matches it
		/// prefers enabled ones. For example, queues A (disabled), B and C (enabled) sharing an id
		/// give enabled = [B, C], and B is returned in dictionary enumeration order. If every match
		/// is disabled, the first match is returned.
		/// </summary>
		public JobQueue? GetQueueByNetPodId(string? boxId, bool mustBeEnabled)
		{
			Tools.KTL.CheckIsValidXmlId(boxId);

			var queues = SelectPrinterQueues<JobQueue, string?>(boxId, (q, x) => q.NetPodBoxId == x, true);
			if (queues.Count == 0)
			{ // no queue match
				return null;
			}

			if (queues.Count == 1)
			{ // single match, no ambiguity
				var q = queues[0];
				if (mustBeEnabled && !q.IsEnabled) return null;
				return q;
			}

			// Conflict!

			var enabled = queues.Where(q => q.IsEnabled).ToList();
			// Several matches, none enabled: the first match in enumeration order is used, and the
			// ambiguity is only logged at debug level.
			if (enabled.Count == 0)
			{ // no enabled queue, so no risk of ambiguity =>should throw?
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Ambiguous NetPodId '{boxId}' is used by multiple queues at the same time: {string.Join(", ",queues.Select(q=> q.Id))}. Will use the first one");
				}
				return queues[0];
			}

			if (enabled.Count > 1)
			{ // multiple queues enabled with same id => ouch..
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Ambiguous NetPodId '{boxId}' is used by multiple queues at the same time: {string.Join(", ",queues.Select(q=> q.Id))}. Will use the first one");
				}
			}

			// With one or more enabled matches, the first enabled one wins, and a tie is only
			// logged.
			return enabled[0];
		}

		/// <summary>Retrieve a Queue using its name/ip address</summary>
		/// <param name="ipAddress">IP address of the Queue</param>
		/// <returns>Retrieved Queue</returns>
		/// <remarks>
		/// Device names are case-insensitive
		/// </remarks>
		public PrinterQueue? GetQueueByIpAddress(string ipAddress)
		{
			Tools.KTL.CheckIsValidXmlId(ipAddress);
			// Scans non-ghost and ghost queues alike and returns the first enabled, non-virtual,
			// non-universal queue whose address equals ipAddress.
			return FindPrinterQueue<PrinterQueue, string?>(ipAddress, (queue, ip) =>
			{
				if (!queue.IsEnabled) return false;
				if (queue.IsVirtualQueue || queue.IsUniversalQueue) return false;

				// The static address is compared ignoring case. The dynamic address below is
				// compared ordinally and is fetched only when the static one does not match.
				if (string.Equals(queue.IpAddress, ip, StringComparison.OrdinalIgnoreCase)) return true;	// quick match by static IP

				var ipToMatch = queue.GetCurrentIPAddress();
				if (ipToMatch != null && string.Equals(ipToMatch, ip)) return true;
				return false;
			}, true);
		}

		/// <summary>
		/// Matches a queue whose shared or shadow name equals deviceName, ignoring case. A null or
		/// empty name returns null without scanning.
		/// </summary>
		public JobQueue? GetQueueByDeviceName(string? deviceName)
		{
			if (string.IsNullOrEmpty(deviceName)) return null;
			return FindPrinterQueue<JobQueue>((queue) =>
			{
				if (string.Equals(queue.Shared?.Name, deviceName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}

				if (string.Equals(queue.Shadow?.Name, deviceName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
				return false;
			}, true);
		}

		/// <summary>Retrieve all the queues using a specific Job Ticket Pool</summary>
		/// <param name="poolId">Name of the job ticket pool</param>
		/// <returns>List of queues using this job ticket pool</returns>
		public List<JobQueue> GetQueuesByTicketPool(string poolId)
		{
			Contract.NotNull(poolId);

			if (poolId.Length == 0)
			{ // empty pool => return empty list (??)
				return new List<JobQueue>(0);
			}

			// The index gives candidate ids as an array. Each candidate is then resolved and its
			// current pool re-checked below, ignoring case. Ids with no queue, a non-JobQueue, or
			// a different pool are dropped.
			var queueIds = IndexByJobTicketPool.Lookup(poolId);

			var list = new List<JobQueue>(queueIds.Length);

			foreach (var queueId in queueIds)
			{
				var queue = GetQueue(queueId, false);
				if (queue is JobQueue jq && string.Equals(jq.JobTicketPool, poolId, StringComparison.OrdinalIgnoreCase))
				{
					list.Add(jq);
				}
			}

			return list;
		}

		public List<PrinterQueue> GetQueuesByGeoSite(string geositeId, GeoSiteFilterMode mode)
		{
			Contract.NotNull(geositeId);
			// An unknown geosite id yields an empty list rather than an exception.
			var site = GeoSitesManager.GetGeoSite(geositeId);
			if (site == null) return new List<PrinterQueue>();

			return GetQueuesByGeoSite(site, mode);
		}

		public List<PrinterQueue> GetQueuesByGeoSite(GeoSite site, GeoSiteFilterMode mode)
		{
			Contract.NotNull(site);

			IEnumerable<string> ids;

			switch (mode)
			{
				case GeoSiteFilterMode.SelfOnly:
				{
					ids = IndexQueuesByGeoSiteExact.Lookup(site.Id);
					break;
				}
				case GeoSiteFilterMode.AncestorsOnly:
				{
					// PathToRoot ends with the site itself, so dropping its last element leaves
					// only the ancestors. For a path [root, region, site], ids come from root and
					// region.
					ids = IndexQueuesByGeoSiteExact.LookupUnion(site.PathToRoot.Take(site.PathToRoot.Length - 1).Select(x => x.Id));
					break;
				}
				case GeoSiteFilterMode.SelfAndAncestorsOnly:
				{
					ids = IndexQueuesByGeoSiteExact.LookupUnion(site.PathToRoot.Select(x => x.Id));
					break;
				}
				case GeoSiteFilterMode.DescendantsOnly:
				{
					// ChildrenSubTree covers all descendants at any depth, while Children below
					// covers only the direct ones. Both exclude the site, and both use the exact
					// (non-recursive) index.
					ids = IndexQueuesByGeoSiteExact.LookupUnion(site.ChildrenSubTree.Keys);
					break;
				}
				case GeoSiteFilterMode.DirectDescendantsOnly:
				{
					ids = IndexQueuesByGeoSiteExact.LookupUnion(site.Children.Keys);
					break;
				}
				case GeoSiteFilterMode.SelfAndDescendantsOnly:
				{
					// Self plus descendants comes from a single lookup in the recursive index, not
					// a union over the exact one.
					ids = IndexQueuesByGeoSiteRecursive.Lookup(site.Id);
					break;
				}
				case GeoSiteFilterMode.SelfAndAncestorsAndDescendants:
				{
					ids = IndexQueuesByGeoSiteExact.LookupUnion(site.Branch.Keys);
					break;
				}
				default: throw new ArgumentException("Invalid geosite filtering mode", nameof(mode));
			}

			// Ids with no matching PrinterQueue arrive as null and are skipped, so the result can
			// be shorter than ids. When the count cannot be guessed, the list starts with zero
			// capacity.
			return ForEachQueues<PrinterQueue, List<PrinterQueue>>(ids, new List<PrinterQueue>(ids.TryGuessCount() ?? 0), (_, q, r) =>
			{
				if (q != null)
				{
					r.Add(q);
				}
				return r;
			});
		}

		/// <summary>
		/// Returns a new list of queues of type TQueue, taken under the read lock. The queue
		/// objects themselves are shared, not copied.
		/// </summary>
		public List<TQueue> EnumPrinterQueues<TQueue>(bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				// For UniversalQueue no capacity is reserved from the total queue count.
				var res = typeof(TQueue) == typeof(UniversalQueue) ? new List<TQueue>() : new List<TQueue>(PrinterQueues.Count);
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					if (queue is TQueue typedQueue) res.Add(typedQueue);
				}
				return res;
			}
		}

		public List<IPrinterQueue> EnumPrinterQueues(bool includeGhosts = false)
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				var res = new List<IPrinterQueue>(PrinterQueues.Count);
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					res.Add(queue);
				}
				return res;
			}
		}

		/// <summary>
		/// A null predicate keeps every queue of type TQueue. The predicate runs while the read
		/// lock is held.
		/// </summary>
		public List<TQueue> SelectPrinterQueues<TQueue>(Func<TQueue, bool>? matches = null, bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			List<TQueue> res = new List<TQueue>();
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					if (queue is not TQueue queueOfType) continue;
					if (matches == null || matches(queueOfType)) res.Add(queueOfType);
				}
			}
			return res;
		}

		/// <summary>
		/// Passes state to the predicate with each queue, so callers such as GetQueueByNetPodId can
		/// compare against a value without capturing it.
		/// </summary>
		public List<TQueue> SelectPrinterQueues<TQueue, TState>(TState state, Func<TQueue, TState, bool> matches, bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			List<TQueue> res = new List<TQueue>();
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					if (queue is TQueue queueOfType && matches(queueOfType, state)) res.Add(queueOfType);
				}
			}
			return res;
		}

		/// <summary>
		/// Returns the first match in dictionary enumeration order, or null. Callers that need a
		/// unique match must use SelectPrinterQueues and check the count.
		/// </summary>
		public TQueue? FindPrinterQueue<TQueue>(Func<TQueue, bool> matches, bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					if (queue is TQueue queueOfType && matches(queueOfType)) return queueOfType;
				}
			}
			return null;
		}

		public TQueue? FindPrinterQueue<TQueue, TState>(TState state, Func<TQueue, TState, bool> matches, bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					if (queue is TQueue queueOfType && matches(queueOfType, state)) return queueOfType;
				}
			}
			return null;
		}

		public void ForEachQueues<TQueue>(Action<TQueue> action, bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					if (queue is TQueue queueOfType)
					{
						action(queueOfType);
					}
				}
			}
		}


		/// <summary>
		/// Threads state through each queue of type TQueue in turn. Each call's return value
		/// becomes the next call's input, and the last one is returned.
		/// </summary>
		public TState ForEachQueues<TQueue, TState>(TState state, Func<TQueue, TState, TState> action, bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var queue in PrinterQueues.Values)
				{
					if (!includeGhosts && queue.IsGhost) continue;
					if (queue is TQueue queueOfType)
					{
						state = action(queueOfType, state);
					}
				}
			}
			return state;
		}

		/// <summary>
		/// Visits ids in the caller's order and calls action once per id. The queue argument is
		/// null when the id is unknown or the queue is not a TQueue. Ghost queues are not filtered
		/// here.
		/// </summary>
		public void ForEachQueues<TQueue>(IEnumerable<string> ids, Action<string, TQueue?> action) where TQueue : class, IPrinterQueue
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var id in ids)
				{
					if (!PrinterQueues.TryGetValue(id, out var queue) || queue is not TQueue queueOfType)
					{
						action(id, null);
					}
					else
					{
						action(id, queueOfType);
					}
				}
			}
		}

		/// <summary>
		/// Same as the variant above, but folds a state value through the calls and returns it.
		/// GetQueuesByGeoSite uses it to build its result list.
		/// </summary>
		public TState ForEachQueues<TQueue, TState>(IEnumerable<string> ids, TState state, Func<string, TQueue?, TState, TState> action) where TQueue : class, IPrinterQueue
		{
			using (ThreadMaster.GetReadLock(PrinterQueuesLock))
			{
				foreach (var id in ids)
				{
					if (!PrinterQueues.TryGetValue(id, out var queue) || queue is not TQueue queueOfType)
					{
						state = action(id, null, state);
					}
					else
					{
						state = action(id, queueOfType, state);
					}
				}
			}
			return state;
		}

		/// <summary>
		/// Read without taking PrinterQueuesLock.
		/// </summary>
		public int PrinterQueuesCount => PrinterQueues.Count;

		#endregion

		#region PrinterGroup

		/// <summary>
		/// Returns a new list of the current groups, taken under PrinterGroupsLock.
		/// </summary>
		public List<PrinterQueueGroup> EnumPrinterGroups()
		{
			using (ThreadMaster.GetReadLock(PrinterGroupsLock))
			{
				return new List<PrinterQueueGroup>(PrinterGroups.Values);
			}
		}

		/// <summary>
		/// predicate runs under the groups read lock. Matching groups keep their enumeration order.
		/// </summary>
		public List<PrinterQueueGroup> FindPrinterGroups(Func<PrinterQueueGroup, bool> predicate)
		{
			using (ThreadMaster.GetReadLock(PrinterGroupsLock))
			{
				var list = new List<PrinterQueueGroup>(PrinterGroups.Count);
				foreach (var g in PrinterGroups.Values)
				{
					if (predicate(g))
					{
						list.Add(g);
					}
				}
				return list;
			}
		}

		#endregion

		#region Print Error / Warning...

		/// <summary>
		/// A null queue counts as error-free. A NetPod-enabled job queue counts as in error when
		/// its device session handler is in any of the five listed error states. Otherwise the
		/// queue type decides.
		/// </summary>
		private bool QueueHasErrors(PrinterQueue? q)
		{
			// this method must be fast, to be called in conditional spool loops!

			if (q == null) return false;

			// check if there is an irregularity with the NetPOD terminal..
			if (q.IsNetPodEnabled)
			{
				if (q is JobQueue jq)
				{
					// The handler is looked up with false as its second argument. Having no
					// handler is not treated as an error and falls through to the type checks.
					if (jq.TryGetDeviceSessionHandler(out var dsh, false) && dsh != null)
					{
						switch (dsh.State)
						{
							case WesDeviceSessionState.WzdWebError:
							case WesDeviceSessionState.CardReaderError:
							case WesDeviceSessionState.DeviceCoreError:
							case WesDeviceSessionState.DeviceBadAuthentication:
							case WesDeviceSessionState.NetworkError:
							{
								return true;
							}
						}
					}
				}
			}

			switch(q.Type)
			{
				case QueueType.Printer:
				case QueueType.NetPodTerminal:
				{
					// For printers, NetPod terminals and copiers, a disabled queue is reported as
					// having errors, as is any error or warning flag.
					if (!q.IsEnabled) return true;

					return q.IsError || q.IsWarning;
				}

				case QueueType.Copier:
				{
					if (!q.IsEnabled) return true;

					return (q.IsError || q.IsWarning);
				}

				case QueueType.Distributor:
				{
					// distributors cannot report errors
					HALDeviceStatus status = q.Status;
					// Only the HAL status is used for distributors: Error or Offline count as
					// errors. Queue types not listed here return false.
					if (status == HALDeviceStatus.Error || status == HALDeviceStatus.Offline)
					{
						return true;
					}
					break;
				}
			}
			return false;
		}

		public List<PrinterQueue> GetPrinterQueuesWithErrors()
		{
			// Ghost queues are excluded.
			return SelectPrinterQueues<PrinterQueue>(q => q != null && QueueHasErrors(q), false);
		}

		#endregion

		#region Stations...

		/// <summary>
		/// Returns 0 when Stations is null.
		/// </summary>
		public int StationCount => this.Stations?.Count ?? 0;

		/// <summary>Acquire an station for a given physical computer</summary>
		/// <param name="name">Name of the station</param>
		/// <param name="job">Job being processed</param>
		/// <returns>Station information</returns>
		public Station? AcquireStation(string name, Job job)
		{
			// The station key is built in three steps. Leading backslashes are stripped and the
			// name is lower-cased. A forward lookup may then apply, and the result is lower-cased
			// again. For example, "\\PC01" becomes "pc01".
			Contract.NotNull(name);

			if (name.StartsWith("\\\\", StringComparison.Ordinal))
			{ // remove the leading slashes if present
				name = name.Substring(2);
			}
			name = name.ToLowerInvariant();

			Station? stationInfo;

			// This part is used to get the name and IP of the computer if the content is coming from a workstation.
			// If this action if done on a server machine it is quite useless.
			// We should not do this action until it is requested in the configuration of the monitor.
			bool forwardLookup = !this.ConfigGeneral.GetBoolean("lookup/forward-lookup", false);
			string? ipOrigin = null;
			string? fqnOrigin = null;
			string? computer = null;

			var jobCfg = job?.JobConfiguration;
			if (jobCfg != null)
			{
				if (jobCfg.OriginAddress != null)
				{
					ipOrigin = jobCfg.OriginAddress;
				}

				if (jobCfg.OriginFqdn != null)
				{
					fqnOrigin = jobCfg.OriginFqdn;
					computer = fqnOrigin;
					// A job-supplied FQDN becomes the key and sets forwardLookup, so the DNS query
					// below is skipped.
					forwardLookup = true;
				}
			}

			// DNS is queried only when the job gave no FQDN and the "lookup/forward-lookup" setting
			// is true. Otherwise the FQDN, or failing that the cleaned station name,
			// becomes the key.
			if (computer == null && !forwardLookup)
			{
				computer = Dns.GetHostName(name);
			}
			// Falls back to the cleaned name when there is no FQDN and no lookup result, and
			// lower-cases again so keys stay lower-case.
			computer = (computer ?? name).ToLowerInvariant();

			// Get an indirect reference to the Station.
			// The station can be shared by multiple jobs but there can be a race condition there....
			lock (this.Stations)
			{
				this.Stations.TryGetValue(computer, out stationInfo);
			}
			// Station.Resolve runs outside the lock, so two threads can resolve the same key at
			// once. The second check under the lock keeps the first stored station, and the later
			// resolution is discarded.
			if (stationInfo == null)
			{
				stationInfo = Station.Resolve(this, computer, ipOrigin, fqnOrigin);

				lock (this.Stations)
				{
					if (!this.Stations.TryGetValue(computer, out var existingStation))
					{
						this.Stations[computer] = stationInfo;
					}
					else
					{
						stationInfo = existingStation;
					}
				}
			}

			if (job != null)
			{ // attach this Station to the input job and register it to the internal list
				// When job is null, the station is still created and cached but not attached to
				// any job.
				stationInfo.Acquire(job);
			}
			return stationInfo;
		}

		/// <summary>
		/// Exact lookup in the station cache. AcquireStation stores keys lower-cased, so callers
		/// should pass that form.
		/// </summary>
		public Station? GetStation(string dns)
		{
			lock (this.Stations)
			{
				return this.Stations.TryGetValue(dns, out var station) ? station : null;
			}
		}

		#endregion

		#region Licensing...

		public WatchdocLicense License { get; set; }

		public ILicenseContext? LicenseContext { get; set; }

		#region XE..

		public string? ClientName
		{
			// Reads and writes the single "license/name" configuration value. A missing value
			// reads as null.
			get => ConfigGeneral.GetString("license/name", null);
			set => ConfigGeneral.SetString("license/name", value);
		}

		public string? LicenseKey
		{
			get => ConfigGeneral.GetString("license/key", null);
			set => ConfigGeneral.SetString("license/key", value);
		}

		public string? LicenseSerial
		{
			get => ConfigGeneral.GetString("license/serial", null);
			set => ConfigGeneral.SetString("license/serial", value);
		}

		#endregion

		#region Watchdoc 8...

		/// <summary>
		/// The getter returns every "license/key" node's text in document order, or an empty array
		/// when there are none.
		/// </summary>
		public string[] LicenseKeys
		{
			get
			{
				var nodes = ConfigGeneral.SelectNodes("license/key");
				if (nodes.Count == 0) return Array.Empty<string>();

				var keys = new string[nodes.Count];
				for(int i = 0; i < keys.Length; i++)
				{
					keys[i] = nodes[i].InnerText;
				}
				return keys;
			}
			set
			{
				Contract.NotNull(value);

				// A single key is written through LicenseKey's setter. Two or more keys replace
				// all existing key nodes, one new node per key. An empty array just removes the
				// key nodes.
				if (value.Length == 1)
				{
					// single key
					this.LicenseKey = value[0];
					return;
				}

				ConfigGeneral.RemoveNodes("license/key");
				foreach (var key in value)
				{
					var node = ConfigGeneral.CreateNode("license", "key");
					node.InnerText = key;
				}
			}
		}

		//HACK: IF (Date-InstallingServer)>40 days THEN DemoLicense IS EXPIRED
		private WatchdocLicense? TryGetDemoLicense(string? clientName = null)
		{
			var oem = Oem.NullableCode;
			var dateInstall = this.ConfigGeneral.GetDate("server-install-date", DateTime.MinValue);

			if ((DateTime.Now.Subtract(dateInstall)).TotalDays > 40)
			{
				return new(this, new NullLicense());
			}

			var key = new DemoLicense(dateInstall, oem);

			if (clientName != null) key.Data["Customer"] = clientName;

			return new WatchdocLicense(this, key);
		}

		/// <summary>
		/// The first configured key is loaded as type "wlk", and any further keys are ignored. With
		/// no keys, the demo license path is used.
		/// </summary>
		public WatchdocLicense GetCurrentLicense()
		{
			var lcs = this.LicenseKeys;
			return lcs.Length > 0
				? GetLicense("wlk", lcs[0])
				: TryGetDemoLicense();
		}

		/// <summary>
		/// Turns a type/value pair into a WatchdocLicense. A null, empty or "null" type, or a blank
		/// value, gives a NullLicense. "demo" (compared ordinally) goes to the demo path. Otherwise
		/// the provider loads the license with the context built first. Its failures become
		/// NullLicense, and only a Success status is validated.
		/// </summary>
		public WatchdocLicense GetLicense(string type, string value)
		{
			var ctx = LicenseContext ?? new WatchdocLicenseContext(this);

			if (string.IsNullOrEmpty(type) || type == "null" || string.IsNullOrWhiteSpace(value))
			{
				return new WatchdocLicense(this, new NullLicense());
			}

			if (string.Equals("demo", type))
			{
				return TryGetDemoLicense();
			}

			// Values starting with this fixed prefix never reach the provider. They write a trace
			// banner when tracing is on, return a demo license under unit testing, and a
			// NullLicense otherwise.
			if (value.StartsWith(":thisisatestoftheemergencybroadcastsystem:", StringComparison.OrdinalIgnoreCase))
			{
				if (SiouxLog.TraceLevel != SiouxLevel.Off)
				{
					Trace.WriteLine("#######################################################################################################");
					Trace.WriteLine("#### WARNING! CONFIGURATION ERROR 0x29A! PLEASE REPORT TO support@vendor.example IF YOU SEE THIS LINE ####");
					Trace.WriteLine("#######################################################################################################");
				}

				if (Contract.IsUnitTesting)
				{
					return TryGetDemoLicense("Renvolia Labs");
				}

				// This never auth !
				return new WatchdocLicense(this, new NullLicense());
			}

			ILicense license;
			try
			{
				// A LicenseException keeps its own status code. Any other non-fatal exception maps
				// to LicenseStatusCode.Error. Fatal errors propagate.
				license = ServerLicenseProvider.GetLicense(type, value, ctx);
			}
			catch (LicenseException ex)
			{
				// the license is invalid or expired
				license = new NullLicense(ex.ErrorCode, ex.Message);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				// something failed loading this license
				license = new NullLicense(LicenseStatusCode.Error, ex.Message);
			}

			// we must validate the license now
			if (license.StatusCode == LicenseStatusCode.Success)
				license.Validate(ctx, false);

			return new WatchdocLicense(this, license);
		}

		#endregion

		/// <summary>
		/// Compares the required product rights with the current license family: SE and XE both
		/// need the SE flag. Unknown passes only when rights equals All. With no license it returns
		/// false, and an unlisted family code throws.
		/// </summary>
		internal bool CheckProductFamily(CrystalProducts rights)
		{
			if (this.License == null) return false;

			switch(this.License.FamilyCode)
			{
				case WatchdocFamilyCode.SE:
				case WatchdocFamilyCode.XE:
				{
					if (!rights.HasFlag(CrystalProducts.SE)) return false;
					break;
				}
				case WatchdocFamilyCode.SENTINEL:
				{
					if (!rights.HasFlag(CrystalProducts.SENTINEL)) return false;
					break;
				}
				case WatchdocFamilyCode.TAKEAWAY:
				{
					if (!rights.HasFlag(CrystalProducts.TAKEAWAY)) return false;
					break;
				}
				case WatchdocFamilyCode.Unknown:
				{ // allow everything, if no license is registered
					return rights == CrystalProducts.All;
				}
				default:
				{
					throw new InvalidOperationException("Unexpected family code " + License.FamilyCode.ToString());
				}
			}
			return true;
		}

		#endregion

		#region Monitoring/Auditing...

		internal void AuditConfigChanged(string message, Token? token = null)
		{
			string msg = message;
			if (token != null)
			{
				msg += $" by {token.Account} ('{token.FullName}') from {token.DNS} ({token.IP})";
			}

			if (Sioux.IsAudit)
			{
				Sioux.Audit(msg);
			}
			Sioux.EventLog(msg, EventLogEntryType.SuccessAudit);
		}

		#endregion

	}

}
