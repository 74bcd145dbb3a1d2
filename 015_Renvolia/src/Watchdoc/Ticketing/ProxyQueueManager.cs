/*
 * Keeps an in-memory cache of queue entries keyed by queue id, filled from and synchronized with a
 * configuration store, plus an index from box id to queue id. Reads of the dictionary run under
 * the read lock, while loads, inserts and removals take the write lock. Lookups return a fresh
 * cached entry directly, revalidate a stale one against the store by etag, and for an unknown id
 * fetch the config through a slow path that builds and inserts a new entry. Each entry carries a
 * cache deadline (CacheLifetime) and a lease expiry (LeaseTime), both taken from the injected
 * clock. The synchronization methods push queue XML with an embedded device descriptor and a hash
 * etag to the store, and the delete methods remove entries locally and in the store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using NodaTime;

// ReSharper disable once CheckNamespace
namespace Renvolia.Watchdoc.Ticketing
{
	/// <summary>Manages the list of proxy queues</summary>
	public class ProxyQueueManager
	{
		/// <summary>
		/// Static sink shared by every manager and by the nested QueueEntry, which logs through it
		/// as well.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "ProxyQueueManager");

		/// <summary>List of queues</summary>
		private Dictionary<string, QueueEntry> Queues { get; } = new Dictionary<string, QueueEntry>();

		/// <summary>Index indiquant quel Queue est associé à quel Box</summary>
		private Dictionary<string, string> BoxIdIndexes { get; } = new Dictionary<string, string>();

		/// <summary>Lock to protect concurrency during manipulation of the dictionary</summary>
		private ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim();

		public WatchdocContext Context { get; }
		public IQueueConfigStore Store { get; }
		/// <summary>
		/// Null until a LoadQueues call gets at least one queue back; it is then set to the date
		/// the store returned and passed on the next GetAllQueuesConfig call.
		/// </summary>
		public DateTime? LastAllQueuesUpdate { get; private set; }

		/// <summary>
		/// Internal so each QueueEntry can read it when computing its CacheValidUntil and ExpiresAt
		/// deadlines.
		/// </summary>
		internal IClock Clock { get; }

		/// <summary>
		/// Count taken under the read lock so it does not race with LoadQueues or the removal
		/// methods.
		/// </summary>
		internal int QueueCount
		{
			get
			{
				using (ThreadMaster.GetReadLock(this.Lock))
				{
					return this.Queues.Count;
				}
			}
		}

		/// <summary>Should cached proxy queues be reloaded from the database on startup?</summary>
		/// <remarks>This allows faster boot because the queues are immediately available</remarks>
		public bool KeepCachedQueuesOnRestart
		{
			// Constant true; no setter exists.
			get { return true; }
		}

		/// <summary>
		/// How long an entry counts as Valid after creation, update or revalidation. Example: an
		/// entry created at 10:00:00 reports Valid until just before 10:01:00 and
		/// RequiresValidation from then on.
		/// </summary>
		public Duration CacheLifetime { get; set; } = Duration.FromMinutes(1);
		/// <summary>
		/// Added to the current instant to set ExpiresAt whenever an entry is created, updated or
		/// used.
		/// </summary>
		public Duration LeaseTime { get; set; } = Duration.FromHours(24);

		/// <summary>
		/// The clock is optional; without one the system clock is used for all deadlines.
		/// </summary>
		public ProxyQueueManager(WatchdocContext context, IQueueConfigStore store, IClock? clock = null)
		{
			this.Context = context;
			this.Store = store;
			this.Clock = clock ?? SystemClock.Instance;
			this.LastAllQueuesUpdate = null;
		}

		/// <summary>
		/// Only LoadQueues fills this index, so queues added by RegisterQueue or the slow lookup
		/// path are not found here until a load includes them; unknown box ids give null.
		/// </summary>
		public string? MapBoxIdToQueueId(string boxId)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (this.BoxIdIndexes.TryGetValue(boxId, out var id))
				{
					return id;
				}
				return null;
			}
		}

		/// <summary>Fetch a fresh copy of all the queues in the dabase</summary>
		public async Task LoadQueues(CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile($"Loading most recent queue values from database since {this.LastAllQueuesUpdate?.ToString("G") ?? "startup"}");

			// Stays null when the store call throws, so a failure is handled the same way as "no
			// changes" below.
			List<(string Id, string ServerId, string ETag, string? Config)>? queues = null;
			var date = DateTime.MinValue;

			// Store errors are logged and swallowed rather than propagated to the caller.
			try
			{
				(date, queues) = await this.Store.GetAllQueuesConfig(ct, this.Context.ServerId, this.LastAllQueuesUpdate).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("Error while loading queues from database, " + e.Message);
			}

			// An empty or failed load returns without touching the cache or LastAllQueuesUpdate,
			// so the next call asks from the same point again.
			if (queues == null || queues.Count == 0)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Found no changes in database since {this.LastAllQueuesUpdate?.ToString("G") ?? "startup"}");
				return;
			}

			int updates = 0;
			int additions = 0;

			// We have to compare the new configs with the old (cached) ones
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				// Each returned row either refreshes an existing entry or creates a new one. An
				// exception from Update or the QueueEntry constructor leaves the loop, the write
				// lock is released by the using block, and LastAllQueuesUpdate keeps its old
				// value.
				foreach (var q in queues)
				{
					if (this.Queues.TryGetValue(q.Id, out var entry))
					{
						// Per-queue logging happens only for batches under 50 rows, to keep large
						// loads from flooding the log.
						if (Sioux.IsProfile && queues.Count < 50) Sioux.Profile($"Updating cached config for proxy queue {q.Id} with etag '{q.ETag}'...");
						entry.Update(q);

						// Empty box ids and the literal "$AUTOSERIAL$" are not indexed. A later
						// queue with the same box id overwrites the mapping, and old mappings are
						// never removed here.
						string? boxId = entry.QueueConfig.GetTag("netpod/box-id");
						if (!string.IsNullOrEmpty(boxId) && boxId != "$AUTOSERIAL$")
						{
							this.BoxIdIndexes[boxId] = q.Id;
						}

						++updates;
					}
					else
					{
						if (Sioux.IsProfile && queues.Count < 50) Sioux.Profile($"Adding cached config for proxy queue {q.Id} with etag '{q.ETag}'...");
						entry = new QueueEntry(this, q);
						this.Queues.Add(q.Id, entry);

						string? boxId = entry.QueueConfig.GetTag("netpod/box-id");
						if (!string.IsNullOrEmpty(boxId) && boxId != "$AUTOSERIAL$")
						{
							this.BoxIdIndexes[boxId] = q.Id;
						}

						++additions;
					}
				}

				// Success!
				this.LastAllQueuesUpdate = date;
			}

			// The counts cover only the rows applied in this call, not the total cache size.
			if (Sioux.IsInfo) Sioux.Info($"Applied {updates:N0} update(s) and {additions:N0} additions to local proxy queue cache");
		}

		/// <summary>Removes all queue entries from the manager that do not exist in the database</summary>
		public async Task RemoveDeletedQueues(CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile("Listing existing queues from server");

			List<string>? list = null;
			// If listing fails, nothing is removed, so a store outage cannot empty the cache.
			try
			{
				list = await this.Store.ListQueues(ct).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("Error while listing queues from server, " + e.Message);
				return;
			}

			// Set lookup keeps the scan below linear in the store size per cached id.
			var setIds = list.ToHashSet();

			// Get the IDs of all the queues that are no longer in the database
			List<string>? toRemove;
			// Ids are collected under the read lock and removed afterwards, so the read lock is
			// released before UnRegisterQueue takes the write lock for each id.
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				toRemove = this.Queues.Keys.Where((id) => !setIds.Contains(id)).ToList();
			}

			if (toRemove != null && toRemove.Count > 0)
			{
				if (Sioux.IsInfo) Sioux.Info($"Removing {toRemove.Count} deleted queues from manager...");
				foreach (var id in toRemove)
				{
					// Each removal takes its own write lock; BoxIdIndexes entries pointing at
					// removed ids are left in place.
					UnRegisterQueue(id);
				}
			}
		}

		/// <summary>
		/// The entry is built outside the lock; an id already present is logged and then replaced,
		/// not rejected.
		/// </summary>
		public void RegisterQueue(ProxyQueue queue)
		{
			Contract.NotNull(queue);
			var entry = new QueueEntry(this, queue);
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (this.Queues.ContainsKey(queue.Id)) Sioux.Warning("We already have en entry defined for Proxy Queue " + queue.Id + "!");
				this.Queues[queue.Id] = entry;
			}
		}

		/// <summary>
		/// The whole batch is registered under a single write lock, so readers see either none or
		/// all of it; duplicates are replaced as in RegisterQueue.
		/// </summary>
		public void RegisterQueues(IEnumerable<ProxyQueue> queues)
		{
			Contract.NotNull(queues);
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				foreach (var queue in queues)
				{
					if (this.Queues.ContainsKey(queue.Id)) Sioux.Warning("We already have en entry defined for Proxy Queue " + queue.Id + "!");
					this.Queues[queue.Id] = new QueueEntry(this, queue);
				}
			}
		}

		/// <summary>
		/// A missing id is a no-op. A live queue is deleted through its own Delete call before the
		/// entry is dropped; unlike DeleteQueue, this does not call Context.RemovePrinterQueue or
		/// the store.
		/// </summary>
		public void UnRegisterQueue(string queueId)
		{
			Contract.NotNullOrEmpty(queueId);
			using(ThreadMaster.GetWriteLock(this.Lock))
			{
				if (this.Queues.TryGetValue(queueId, out var entry))
				{
					if (entry.Queue != null)
					{
						entry.Queue.Delete(false, false);
					}
					this.Queues.Remove(entry.Id);
				}
			}
		}

		/// <summary>
		/// Returns a completed ValueTask on a fresh cache hit, so that path needs no async state
		/// machine. Otherwise it chooses Revalidate for a stale entry or GetQueueSlow for an
		/// unknown id. Found is false only when the store call failed.
		/// </summary>
		public ValueTask<(bool Found, ProxyQueue? Queue)> TryGetQueue(string queueId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			// Stays NotFound when the id is absent, which sends control to the slow path.
			QueueEntryState state = QueueEntryState.NotFound;

			// Look if we already have a local instance for this queue
			QueueEntry? entry;
			using (ThreadMaster.GetReadLock(Lock))
			{
				// Cancellation is checked only before the cache lookup; the async paths receive
				// the token instead.
				ct.ThrowIfCancellationRequested();
				if (this.Queues.TryGetValue(queueId, out entry))
				{
					// TryUse may create the ProxyQueue on first use, under a lock on the entry,
					// while the manager's read lock is still held.
					if ((state = entry.TryUse(out var queue)) == QueueEntryState.Valid)
					{
						return new ValueTask<(bool Found, ProxyQueue? Queue)>((true, queue));
					}
				}
			}

			// Queue entry was cached, but needs revalidation
			if (state == QueueEntryState.RequiresValidation)
			{
				// The entry is non-null here because state only becomes RequiresValidation after
				// TryGetValue succeeded.
				return Revalidate(entry!, ct);
			}

			// Then we have to check the database !
			return GetQueueSlow(queueId, ct);
		}

		public async ValueTask<List<(DeviceDescriptor? Descriptor, string? Etag, XmlNode Config)>> GetDeviceDescriptors(CancellationToken ct)
		{
			// Tuple element names differ from the return type, but the tuple types are the same,
			// so the list converts as it is.
			var result = new List<(DeviceDescriptor? what, string? etag, XmlNode config)>();

			var miss = new List<QueueEntry>();
			QueueEntryState state = QueueEntryState.NotFound;
			using (ThreadMaster.GetReadLock(Lock))
			{
				foreach (var entry in this.Queues.Values)
				{
					// GetQueueState also refreshes LastUsage and ExpiresAt for every entry it
					// visits.
					if ((state = entry.GetQueueState()) == QueueEntryState.Valid)
					{
						// Valid entries lacking a descriptor or a descriptor etag are skipped
						// rather than returned half-filled.
						if (entry.DeviceDescriptor == null || string.IsNullOrEmpty(entry.DeviceDescEtag))
						{
							if (Sioux.IsWarning) Sioux.Warning("Cannot retrieve DeviceDescriptor from Queue[" + entry.Id + "], skipping it");
							continue;
						}

						result.Add((entry.DeviceDescriptor, entry.DeviceDescEtag, entry.QueueConfig));
					}
					else
					{
						// Stale entries are only recorded here, so store calls do not run while
						// the read lock is held.
						miss.Add(entry);
					}
				}
			}

			foreach (var entry in miss)
			{
				// Stale entries are revalidated one by one; those whose revalidation fails, or
				// that turn out deleted, are left out of the result.
				var (found, entry2) = await RevalidateEntry(entry, ct);
				if (found && entry2 != null && entry2.DeviceDescriptor != null && !string.IsNullOrEmpty(entry2.DeviceDescEtag))
				{
					// RevalidateEntry returns the same object it was given, so entry.QueueConfig
					// here already reflects any update.
					result.Add((entry2.DeviceDescriptor, entry2.DeviceDescEtag, entry.QueueConfig));
				}
			}

			return result;
		}

		public async ValueTask<(DeviceDescriptor? Descriptor, string? Etag)> GetDeviceDescriptor(string queueId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);
			QueueEntryState state = QueueEntryState.NotFound;

			// Look if we already have a local instance for this queue
			QueueEntry entry = null;
			using (ThreadMaster.GetReadLock(Lock))
			{
				ct.ThrowIfCancellationRequested();
				if (this.Queues.TryGetValue(queueId, out entry))
				{
					if ((state = entry.GetQueueState()) == QueueEntryState.Valid)
					{
						return (entry.DeviceDescriptor, entry.DeviceDescEtag);
					}
				}
			}

			// Queue entry was cached, but needs revalidation
			if (state == QueueEntryState.RequiresValidation)
			{
				// Found with a null entry means the store no longer has the queue. Found with an
				// entry means the cached fields are current. Not found (a store error) falls
				// through to the slow path.
				var res = await RevalidateEntry(entry, ct);
				if (res.Found && res.Entry == null)
				{
					return (null, null);
				}
				if (res.Found)
				{
					return (entry.DeviceDescriptor, entry.DeviceDescEtag);
				}
			}

			// Then we have to check the database !
			var (found, entry2) = await GetQueueEntrySlow(queueId, ct);
			// The slow path may insert a new entry into the cache as a side effect.
			if (!found || entry2 == null)
			{
				return (null, null);
			}

			return (entry2.DeviceDescriptor, entry2.DeviceDescEtag);
		}

		/// <summary>
		/// The third value is the device-descriptor etag, not the entry's config etag; the
		/// resolution order matches GetDeviceDescriptor.
		/// </summary>
		public async ValueTask<(SpoolingQueueConfig? Config, string? Name, string? Etag)> GetSpoolingQueueConfig(string queueId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);
			QueueEntryState state = QueueEntryState.NotFound;

			var entry = default(QueueEntry);
			// Look if we already have a local instance for this queue
			using (ThreadMaster.GetReadLock(Lock))
			{
				ct.ThrowIfCancellationRequested();
				if (this.Queues.TryGetValue(queueId, out entry))
				{
					if ((state = entry.GetQueueState()) == QueueEntryState.Valid)
					{
						return (entry.SpoolingQueueConfig, entry.Name, entry.DeviceDescEtag);
					}
				}
			}

			// Queue entry was cached, but needs revalidation
			if (state == QueueEntryState.RequiresValidation)
			{
				// Same three outcomes as in GetDeviceDescriptor; a store error falls through to
				// the database lookup below.
				var (exists, revalidatedEntry) = await RevalidateEntry(entry!, ct);
				if (exists && revalidatedEntry == null)
				{
					return (null, null, null);
				}
				if (exists)
				{
					return (revalidatedEntry!.SpoolingQueueConfig, revalidatedEntry!.Name, revalidatedEntry!.DeviceDescEtag);
				}
			}

			// Then we have to check the database !
			var (found, entryFromDB) = await GetQueueEntrySlow(queueId, ct);
			if (!found || entryFromDB == null)
			{
				return (null, null, null);
			}

			return (entryFromDB!.SpoolingQueueConfig, entryFromDB!.Name, entryFromDB!.DeviceDescEtag);
		}

		#region Revalidation / GetQueueSlow ...

		/// <summary>
		/// Sends the cached etag to the store. A null ServerId means the queue is gone, an empty
		/// Config means unchanged, and anything else is a new config. It returns (false, null) on a
		/// store error, (true, null) when deleted, and (true, entry) otherwise.
		/// </summary>
		private async ValueTask<(bool Found, QueueEntry? Entry)> RevalidateEntry(QueueEntry entry, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile("Checking if configuration of Queue " + entry.Id + " is still valid (" + entry.ETag + ")...");
			(string? ServerId, string? ETag, string? Config) q;
			try
			{
				q = await this.Store.GetQueueConfig(entry.Id, entry.ETag, ct).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Failed to revalidate ProxyQueue[{entry.Id}] due to {e.Message}");
				return (false, null);
			}

			// The deleted entry is removed from the dictionary under the write lock, and from the
			// context afterwards, outside the lock.
			if (q.ServerId == null)
			{

				// Queue does not exist!
				Sioux.Info("The Proxy Queue '" + entry.Id + "' does not seem to exist anymore, and will be removed from the local cache.");
				using (ThreadMaster.GetWriteLock(this.Lock))
				{
					// Remove from the index
					this.Queues.Remove(entry.Id);
				}

				if (entry.Queue != null)
				{
					// Remove from the Context
					this.Context.RemovePrinterQueue(entry.Queue);
				}

				return (true, null);
			}

			var instant = this.Clock.GetCurrentInstant();
			// An unchanged config only pushes CacheValidUntil forward; ExpiresAt is left as it
			// was.
			if (String.IsNullOrEmpty(q.Config))
			{
				if (Sioux.IsProfile) Sioux.Profile($"The configuration of Proxy Queue '{entry.Id}' has not changed ({q.ETag})");

				// we don't have to do more than make sure it stays valid a bit longer
				entry.RenewLifetime(instant.Plus(this.CacheLifetime));

				// All good!
				return (true, entry);
			}

			// update outdated local entry
			Sioux.Info("The configuration of Proxy Queue '" + entry.Id + "' has changed (" + entry.ETag + " -> " + q.ETag + ") and will be updated locally!");
			// Update is outside the try, so malformed XML from the store throws to the caller. It
			// also pushes the new config into a live queue and resets both deadlines.
			entry.Update((entry.Id, q.ServerId, q.ETag, q.Config));

			return (true, entry);

		}

		/// <summary>
		/// UseUnsafe does not create a queue; it returns whatever TryUse stored earlier, after
		/// refreshing LastUsage and ExpiresAt.
		/// </summary>
		private async ValueTask<(bool Found, ProxyQueue? Queue)> Revalidate(QueueEntry entry, CancellationToken ct)
		{
			var (found, ee) = await RevalidateEntry(entry, ct);
			if (!found) return (false, null);
			if (ee == null) return (true, null);

			var now = this.Clock.GetCurrentInstant();
			// Get the queue instance (this will create a new instance)
			return (true, entry.UseUnsafe(now, this.LeaseTime));

		}

		/// <summary>
		/// Passes a null etag so the store returns the full config. A store error gives (false,
		/// null); a missing queue, a local-server queue or an unusable config gives (true, null).
		/// </summary>
		private async ValueTask<(bool Found, QueueEntry? Entry)> GetQueueEntrySlow(string queueId, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile($"Looking for foreign queue '{queueId}' in the configuration store...");

			// Load it from the database
			(string? ServerId, string? ETag, string? Config) q;
			try
			{
				q = await this.Store.GetQueueConfig(queueId, null, ct).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Failed to retrieve ProxyQueue[{queueId}] due to [{e.GetType().Name}] {e.Message}");
				return (false, null);
			}

			// A null ServerId is how the store reports an unknown queue id.
			if (q.ServerId == null)
			{
				if (Sioux.IsProfile) Sioux.Profile($"Did not find any entry for queue '{queueId}' in the configuration store...");
				return (true, null);
			}

			// Queues owned by this server are never wrapped as proxies of themselves.
			if (q.ServerId == this.Context.ServerId)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Trying to create ProxyQueue for queue '{queueId}' but server field is local server, dropping the creation of the queue.");
				return (true, null);
			}

			// The upgradeable read lock lets one thread re-check the dictionary and then upgrade
			// to write only when it must insert. ReaderWriterLockSlim allows one upgradeable
			// holder at a time, so concurrent slow lookups queue here.
			using (ThreadMaster.GetUpgradableReadLock(Lock))
			{
				// Maybe the queue was inserted while we fetched it?
				if (!Queues.TryGetValue(queueId, out var entry) || entry.TryUse(out var queue) == QueueEntryState.NotFound)
				{
					// Create the queue
					entry = new QueueEntry(this, (queueId, q.ServerId, q.ETag, q.Config));
					// TryUse on the new entry builds the ProxyQueue through CreateQueue, which
					// yields null when the local config already holds a non-PROXY queue with this
					// id.
					if (entry.TryUse(out queue) == QueueEntryState.NotFound)
					{
						// The config is invalid for the queue (not defined, or wrong type)
						return (true, null);
					}

					// A null queue is not cached, so a later lookup tries the store again.
					if (queue == null)
					{
						return (true, null);
					}

					using (ThreadMaster.GetWriteLock(Lock))
					{
						Queues[queueId] = entry;
					}
				}

				// The queue is non-null here: either the existing entry's TryUse returned it, or
				// the new-entry branch returned early on null.
				if (Sioux.IsProfile) Sioux.Profile($"Found and configured foreign queue '{queue!.Id}' ({queue.ItemGUID}, v{queue.ItemVersion}) in the configuration store.");
				return (true, entry);
			}
		}

		/// <summary>
		/// Wraps GetQueueEntrySlow and registers the found queue with the context so other parts of
		/// the instance can see it.
		/// </summary>
		private async ValueTask<(bool Success, ProxyQueue? Queue)> GetQueueSlow(string queueId, CancellationToken ct)
		{
			var (found, entry) = await GetQueueEntrySlow(queueId, ct);
			if (!found) return (false, null);
			if (entry == null || entry.Queue == null) return (true, null);

			// Make sure the queue is visible to the rest of this instance...
			this.Context.AddPrinterQueue(entry.Queue);

			return (true, entry.Queue);
		}
		#endregion

		#region Synchronisation

		/// <summary>
		/// Only CLIENT and Virtual queues are pushed. Any other type is logged and breaks into an
		/// attached debugger.
		/// </summary>
		public async Task SynchronizeConfiguration(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			if (queue.Type != QueueType.CLIENT && queue.Type != QueueType.Virtual)
			{
				Sioux.Warning($"Cannot synchronize settings of '{queue.Id}' because it is of type {queue.Type} !");
				if (Debugger.IsAttached)
					Debugger.Break();
				return;
			}

			if (Sioux.IsDebug) Sioux.Debug($"Synchronizing configuration of local queue {queue.Id} ('{queue.Name}') with central repository...");

			// get values for stuff we want to update in the repo
			var (descriptor, descEtag) = await queue.GetDeviceDescriptor("en-US", ct);
			// Re-parsing the outer XML gives a detached copy, so adding and removing nodes below
			// does not touch the live queue config.
			var xml = new XmlDocument();
			xml.LoadXml(queue.ConfigNode.OuterXml); // deep copy!
			var root = xml.DocumentElement;
			if (root == null || root.Name != "queue")
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{queue.Id}] empty config, will not synchronize...");
				return;
			}

			// Old descriptor nodes are removed before adding new ones, so the stored XML holds
			// exactly one of each.
			root.RemoveNodeIfFound("device-descriptor");
			root.RemoveNodeIfFound("device-descriptor-etag");

			root.AddNode("device-descriptor", CrystalJson.Serialize(descriptor));
			root.AddNode("device-descriptor-etag", descEtag);

			string xmlString = xml.OuterXml;
			// The etag is the hex text of a 64-bit hash of the final XML, so identical XML always
			// yields the same etag; QueueEntry's constructor from a ProxyQueue computes it the
			// same way.
			string etag = XxHash64.FromText(xmlString).ToString("x08");

			// A false result is treated as already up to date, and logged as such.
			var sxs = await this.Store.UpdateQueueConfig(queue.Id, queue.ServerId, queue.ItemVersion, etag, xmlString, false, ct).ConfigureAwait(false);
			if (sxs)
			{
				if (Sioux.IsInfo) Sioux.Debug($"Configuration of local queue {queue.Id} ('{queue.Name}') has been synchronized with central repository with etag '{etag}'");
			}
			else
			{
				if (Sioux.IsProfile) Sioux.Profile($"Configuration of local queue {queue.Id} with etag '{etag}' is already up to date with central repository");
			}
		}

		/// <summary>
		/// A missing id returns a completed task without calling the store. Otherwise the queue is
		/// removed from the context and the cache under the write lock, and the store removal is
		/// returned for the caller to await.
		/// </summary>
		public Task DeleteQueue(string queueId, CancellationToken ct)
		{
			Contract.NotNull(queueId);
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.Queues.TryGetValue(queueId, out var entry))
				{
					if (Sioux.IsInfo) Sioux.Info($"Could not find queue[{queueId}] cannot delete it..");
					return Task.CompletedTask;
				}
				// TryUse is used to obtain the entry's queue and creates one first if the entry
				// had none yet.
				entry.TryUse(out var queue);
				this.Context.RemovePrinterQueue(queue);
				this.Queues.Remove(queueId);
			}

			return this.Store.RemoveQueues(this.Context.ServerId, new[] { queueId }, ct);
		}

		/// <summary>
		/// The ids are materialized once, so the same set is removed locally and sent to the store.
		/// The store call includes ids that were not found in the cache.
		/// </summary>
		public Task DeleteQueues(IEnumerable<string> queueIds, CancellationToken ct)
		{

			var arr = queueIds.ToArray();
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				var queues = this.Queues;
				foreach (var id in arr)
				{
					if (!queues.TryGetValue(id, out var entry))
					{
						if (Sioux.IsWarning) Sioux.Warning($"Could not find ref to queue[{id}] that needs to be deleted, potential ghost queue...");
						continue;
					}

					entry.TryUse(out var queue);
					this.Context.RemovePrinterQueue(queue);
					queues.Remove(id);
				}
			}

			return this.Store.RemoveQueues(this.Context.ServerId, arr, ct);
		}


		/// <summary>
		/// Removes from the store, and from the cache, every queue the store lists for this server
		/// that is missing from existingQueues. The log line shows at most the first ten ids.
		/// </summary>
		public async Task CleanupNonExistingQueues(ISet<string> existingQueues, CancellationToken ct)
		{
			// get all queues in the DB for our server
			var queuesInRepo = await this.Store.ListServerQueues(this.Context.ServerId, ct).ConfigureAwait(false);
			if (Sioux.IsDebug) Sioux.Debug($"Found {queuesInRepo.Count} queue entries in the central repository corresponding to the local server.");

			var missing = new List<string>();
			foreach (var id in queuesInRepo)
			{
				if (!existingQueues.Contains(id))
				{ // this queue no longer exist locally, so remove the entry from the db
					missing.Add(id);
				}
			}
			if (missing.Count <= 0)
			{
				if (Sioux.IsInfo) Sioux.Info("The central repository is up to date with the list of local queues");
				return;
			}
			if (Sioux.IsInfo) Sioux.Info($"Cleaning up {missing.Count} old queue entries from the central repository because they do not exist locally anymore: {string.Join(", ", missing.Take(10))}{(missing.Count > 10 ? ", ..." : "")}");

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				var queues = this.Queues;
				foreach (var id in missing)
				{
					if (!queues.TryGetValue(id, out var entry))
					{
						if (Sioux.IsWarning) Sioux.Warning($"Could not find ref to queue[{id}] that needs to be deleted, potential ghost queue...");
						continue;
					}

					entry.TryUse(out var queue);
					this.Context.RemovePrinterQueue(queue);
					queues.Remove(id);
				}
			}

			await this.Store.RemoveQueues(this.Context.ServerId, missing, ct).ConfigureAwait(false);
		}

		/// <summary>Update the configuration of a local queue in the central repository</summary>
		/// <param name="queueId">Identifier of the queue</param>
		/// <param name="serverId">Identifier of the server if the queue</param>
		/// <param name="itemVersion">Version of the queue</param>
		/// <param name="lastModified">Last modification date of the queue</param>
		/// <param name="xml">XML configuration of the queue</param>
		/// <param name="descriptor">DeviceDescriptor of the queue</param>
		/// <param name="descEtag">Etag value of the device descriptor</param>
		/// <param name="ct">Cancellation token</param>
		public async Task SynchronizeConfiguration(string queueId, string serverId, long itemVersion, DateTime lastModified, string xml, DeviceDescriptor descriptor, string descEtag, CancellationToken ct)
		{
			// The XML must be non-empty; the descriptor and etag are written into it in the same
			// way as in the PrinterQueue overload.
			Contract.NotNull(queueId);
			Contract.NotNull(serverId);
			Contract.NotNullOrEmpty(xml);

			if (Sioux.IsDebug) Sioux.Debug($"Synchronizing configuration of local queue {queueId} with central repository...");

			// Unlike the other overload, a root that is not <queue> throws instead of returning
			// quietly.
			var xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(xml);
			var root = xmlDoc.DocumentElement;
			if (root == null || root.Name != "queue")
			{
				throw new ArgumentException("XML configuration must have a valid root element");
			}

			root.RemoveNodeIfFound("device-descriptor");
			root.RemoveNodeIfFound("device-descriptor-etag");

			root.AddNode("device-descriptor", CrystalJson.Serialize(descriptor));
			root.AddNode("device-descriptor-etag", descEtag);

			xml = xmlDoc.OuterXml;

			// Hashes the rewritten XML, so the etag changes whenever the descriptor or its etag
			// changes.
			string etag = XxHash64.FromText(xml).ToString("x08");


			bool result = await this.Store.UpdateQueueConfig(queueId, serverId, itemVersion, etag, xml, false, ct).ConfigureAwait(false);

			if (result)
			{
				if (Sioux.IsInfo) Sioux.Debug($"Configuration of local queue {queueId} has been synchronized with central repository with etag '{etag}'");
			}
			else
			{
				if (Sioux.IsProfile) Sioux.Profile($"Configuration of local queue {queueId} with etag '{etag}' is already up to date with central repository");
			}
		}

		#endregion

		#region Local Cache

		/// <summary>
		/// Cached state for one queue: its parsed config, the lazily created ProxyQueue, the parsed
		/// device descriptor and spooling config, and the two deadlines that decide revalidation
		/// and lease.
		/// </summary>
		[DebuggerDisplay("Id={" + nameof(QueueEntry.Id) + "}, Server={" + nameof(QueueEntry.ServerId) + "}, ETag={" + nameof(QueueEntry.ETag) + "}")]
		public sealed class QueueEntry
		{
			public string Id { get; set; }
			public string Name { get; set; }
			public ProxyQueueManager Manager { get; set; }
			public string ServerId { get; set; }
			public string ETag { get; set; }
			public XmlNode QueueConfig { get; set; }

			/// <summary>
			/// Stays null until TryUse or CreateQueue builds it, or until it is set by the
			/// constructor that takes a ProxyQueue.
			/// </summary>
			public ProxyQueue? Queue { get; set; }
			
			/// <summary>
			/// Compared with the clock by GetQueueState; when it has passed, lookups revalidate
			/// against the store.
			/// </summary>
			public Instant CacheValidUntil { get; private set; }
			/// <summary>
			/// Moved forward by LeaseTime on creation, update and each use.
			/// </summary>
			public Instant ExpiresAt { get; private set; }
			public Instant? LastUsage { get; private set; }
			public DeviceDescriptor? DeviceDescriptor { get; private set; }
			public SpoolingQueueConfig SpoolingQueueConfig { get; private set; }
			
			public string? DeviceDescEtag { get; private set; }

			/// <summary>
			/// Builds an entry from store data. The config must be non-empty; a parse error is
			/// logged with the queue and server ids and then rethrown.
			/// </summary>
			public QueueEntry(ProxyQueueManager manager, (string queueId, string serverId, string eTag, string? config) data)
			{
				Contract.NotNullOrEmpty(data.config);

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(data.config);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not load config for Queue[{data.queueId}] from server {data.serverId}, {e.Message}");
					throw;
				}

				this.Manager = manager;
				this.Id = data.queueId;
				this.ServerId = data.serverId;
				this.ETag = data.eTag;
				this.QueueConfig = doc.FirstChild!;

				var now = manager.Clock.GetCurrentInstant();
				this.CacheValidUntil = now.Plus(manager.CacheLifetime);
				this.ExpiresAt = now.Plus(manager.LeaseTime);

				this.Name = doc.GetTag("queue-name");
				var descriptor = doc.GetTag("device-descriptor");
				if (!string.IsNullOrEmpty(descriptor))
				{
					// A descriptor containing "android" after its first character is parsed as a
					// generic object, and its android platform properties are copied into
					// Platform.ServerSpooling. In this branch DeviceDescEtag stays null.
					if (descriptor.IndexOf("android", StringComparison.Ordinal) > 0)
					{
						var parsed = CrystalJson.ParseObject(descriptor);
						this.DeviceDescriptor = parsed.As<DeviceDescriptor>();
						var platform = parsed?.GetObject("platform");
						if (platform?.TryGet<ServerSpoolingPlatformProperties>("android", out ServerSpoolingPlatformProperties sssp) == true)
						{
							this.DeviceDescriptor.Platform.ServerSpooling = sssp;
						}
					}
					else
					{
						this.DeviceDescriptor = CrystalJson.Deserialize<DeviceDescriptor>(descriptor);
						this.DeviceDescEtag = doc.GetTag("device-descriptor-etag");
					}
				}

				// The printer address is preferred, with the device IP as fallback and an empty
				// string as the last default.
				string? ipAddress = doc.GetTag("queue-config/spool-sending/printer-address") ?? doc.GetTag("device-infos/device-ip", String.Empty);
				// A missing queue-group tag resolves to the "default" group; a null group passes a
				// null node to the spooling config.
				var group = manager.Context.GetGroup(doc.GetTag("queue-group", "default"));

				this.SpoolingQueueConfig = SpoolingQueueConfig.GetFromConfig(data.queueId, ipAddress, doc.GetTag("queue-name"), doc, group?.ConfigNode.Node);
			}

			/// <summary>
			/// Builds an entry from a queue that already exists. The etag is a hash of its config
			/// XML, in the same format that SynchronizeConfiguration uses.
			/// </summary>
			public QueueEntry(ProxyQueueManager manager, ProxyQueue queue)
			{
				this.Manager = manager;
				this.Id = queue.Id;
				this.ServerId = queue.ServerId;
				this.ETag = XxHash64.FromText(queue.ConfigNode.OuterXml).ToString("x08");
				this.QueueConfig = queue.ConfigNode.Node;
				this.Queue = queue;
				this.Name = queue.Name;

				var now = manager.Clock.GetCurrentInstant();
				this.CacheValidUntil = now.Plus(manager.CacheLifetime);
				this.ExpiresAt = now.Plus(manager.LeaseTime);

				string descriptor = queue.ConfigNode.GetString("device-descriptor");
				if (!string.IsNullOrEmpty(descriptor))
				{
					this.DeviceDescriptor = CrystalJson.Deserialize<DeviceDescriptor>(descriptor);
					this.DeviceDescEtag = queue.ConfigNode.GetString("device-descriptor-etag");
				}

				SpoolingQueueConfig = queue.ExtractSpoolingQueueConfig();
			}

			/// <summary>
			/// Applies a new config from the store. Malformed XML is rethrown, and a root other
			/// than &lt;queue&gt; throws before any field changes.
			/// </summary>
			public void Update((string queueId, string serverId, string eTag, string? config) data)
			{
				Contract.NotNullOrEmpty(data.config);

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(data.config);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not load config for Queue[{data.queueId}] from server {data.serverId}, {e.Message}");
					throw;
				}

				var root = doc.DocumentElement;
				if (root == null || root.Name != "queue")
				{
					throw new InvalidOperationException("XML configuration must start with a <queue/> element");
				}

				// Cache values in attributes (Legacy)
				((XmlNode) root).SetAttribute("id", data.queueId);
				((XmlNode) root).SetAttribute("etag", data.eTag);
				((XmlNode) root).SetAttribute("remote-server", data.serverId);

				// make sure the stuff like PROXY and original type special tags are present
				var originalType = root.GetTagEnum("queue-type", QueueType.UNDEFINED);
				// originalType was read before this, so a config without queue-type records
				// UNDEFINED as its original type.
				root.CreateNodeIfMissing("queue-type", "PROXY");
				root.CreateNodeIfMissing("original-queue-type", originalType.ToString().ToUpperInvariant());

				this.Id = data.queueId;
				this.ServerId = data.serverId;
				this.QueueConfig = root;
				// A live queue is updated in place; without one, TryUse creates it later from the
				// new QueueConfig.
				if (this.Queue != null)
				{
					this.Queue.UpdateInfo(root, true);
				}
				// else we will create it when someone asks for it
				this.ETag = data.eTag;

				string? descriptor = doc.GetTag("device-descriptor");
				if (!String.IsNullOrEmpty(descriptor))
				{
					this.DeviceDescriptor = CrystalJson.Deserialize<DeviceDescriptor>(descriptor);
					this.DeviceDescEtag = doc.GetTag("device-descriptor-etag");
				}

				// Both the cache deadline and the lease are reset from the same instant.
				var expires = this.Manager.Clock.GetCurrentInstant();
				this.RenewLifetime(expires.Plus(this.Manager.CacheLifetime));
				this.ExpiresAt = expires.Plus(this.Manager.LeaseTime);
			}

			/// <summary>
			/// The lock on the entry keeps two callers from both creating a queue. If CreateQueue
			/// returns null, Queue stays null and the next call tries again. The state is computed
			/// outside the lock.
			/// </summary>
			public QueueEntryState TryUse(out ProxyQueue? queue)
			{
				lock (this)
				{
				if (this.Queue == null)
				{
					this.Queue = this.CreateQueue(this.Id, this.ServerId, this.ETag, this.QueueConfig);
				}
				}

				queue = this.Queue;
				return GetQueueState();
			}

			/// <summary>
			/// Has the side effect of recording the use and extending ExpiresAt. Example: with
			/// CacheValidUntil at 10:01:00, a call at 10:00:59 gives Valid and a call at 10:01:00
			/// gives RequiresValidation. It never returns NotFound.
			/// </summary>
			public QueueEntryState GetQueueState()
			{
				var now = this.Manager.Clock.GetCurrentInstant();
				this.LastUsage = now;
				this.ExpiresAt = now.Plus(this.Manager.LeaseTime);

				return now < this.CacheValidUntil ? QueueEntryState.Valid : QueueEntryState.RequiresValidation;
			}

			public ProxyQueue? CreateQueue(string id, string serverId, string etag, XmlNode config)
			{
				// A null config or a root not named queue throws before any global config is
				// touched.
				if (config?.Name != "queue")
				{
					throw new InvalidOperationException("Invalid remote queue configuration: root node was '" + config?.Name + "' instead of expected 'queue'.");
				}

				// Cache values in attributes (Legacy)
				config.SetAttribute("id", id);
				config.SetAttribute("etag", etag);
				config.SetAttribute("remote-server", serverId);

				// make sure the stuff like PROXY and original type special tags are present
				var originalType = config.GetTagEnum("queue-type", QueueType.UNDEFINED);
				config.CreateNodeIfMissing("queue-type", "PROXY");
				config.CreateNodeIfMissing("original-queue-type", originalType.ToString().ToUpperInvariant());

				// Only the first device-descriptor node is kept; later duplicates are removed from
				// their parent.
				var descriptors = config.SelectNodes("device-descriptor");
				if (descriptors != null && descriptors.Count > 1)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[" + id +
						"] found multiple tags <device-descriptor> cleaning it up, it probably means that a server has overriden the queue type, please check all slaves versions");
					for (var i = 1; i < descriptors.Count; i++)
					{
						descriptors[i].ParentNode?.RemoveChild(descriptors[i]);
					}
				}

				// Duplicate descriptor etag nodes are pruned the same way, without a warning.
				descriptors = config.SelectNodes("device-descriptor-etag");
				if (descriptors != null && descriptors.Count > 1)
				{
					for (var i = 1; i < descriptors.Count; i++)
					{
						descriptors[i].ParentNode?.RemoveChild(descriptors[i]);
					}
				}


				// Add the remote queue to the local configuration

				var queues = Renvolia.Configuration.Config.SelectSingleNode("queues");
				// Locking the shared queues node serializes edits to the global configuration
				// across all entries.
				lock (queues)
				{
					// Have to remove the old entry if exists...
					string xpath = $"queues/queue[@id=\"{this.Id}\"]";
					// Every existing node with this id must be a PROXY queue. The first non-PROXY
					// match returns null before the new config is appended, and nodes already
					// removed in earlier iterations stay removed.
					var deleted = Renvolia.Configuration.Config.SelectNodes(xpath);
					foreach (XmlNode node in deleted)
					{
						var foundType = KTL.SelectSingleNode(node, "queue-type");
						if (foundType?.Value != "PROXY")
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("ProxyQueueManager is trying to create " + this.Id + " while it exists with type " + foundType?.Value + ", dropping the creation...");
							}
							return null;
						}
						queues!.RemoveChild(node);
					}
					// QueueConfig now refers to the node appended under queues in the global
					// configuration.
					this.QueueConfig = Renvolia.Configuration.Config.AppendChild("queues", config);
				}

				var queue = new ProxyQueue(this.Manager.Context, config, serverId);
				this.ServerId = serverId;
				this.ETag = etag;
				this.Queue = queue;

				var now = this.Manager.Clock.GetCurrentInstant();
				this.RenewLifetime(now.Plus(this.Manager.CacheLifetime));
				this.ExpiresAt = now.Plus(this.Manager.LeaseTime);

				// Init runs only after ServerId, ETag, Queue and both deadlines are set on the
				// entry.
				queue.Init();

				// Saving is deferred rather than written on each creation.
				Renvolia.Configuration.Config.SaveLater();

				return queue;
			}

			/// <summary>
			/// Only moves the cache deadline; ExpiresAt is untouched.
			/// </summary>
			public void RenewLifetime(Instant validUntil)
			{
				this.CacheValidUntil = validUntil;
			}

			/// <summary>
			/// Takes no lock and creates nothing; it returns the current Queue, which may be null.
			/// </summary>
			public ProxyQueue? UseUnsafe(Instant now, Duration lease)
			{
				this.LastUsage = now;
				this.ExpiresAt = now.Plus(lease);
				return this.Queue;
			}
		}

		#endregion

		/// <summary>
		/// Lookups start from NotFound and keep it when the id is absent from the cache;
		/// GetQueueState itself yields only Valid or RequiresValidation.
		/// </summary>
		public enum QueueEntryState
		{
			/// <summary>Queue entry does not exist in cached values (current memory) or persisted ones
			/// (database or files)</summary>
			NotFound = 0,

			/// <summary>Queue entry exists in cached values (current memory) but needs to be
			/// revalidated in persistence because the values in there can be obsolete</summary>
			/// <remarks>
			/// When a value is retrieved from the persistence layer it's never obsolete
			/// When a queue entry is flagged for revalidation it returns null until it is revalidated
			/// so it's still safe.
			/// Queue entry are revalidated based on last time the entry was revalidated
			/// </remarks>
			RequiresValidation = 1,

			/// <summary>Queue entry exits in persisted cache (database or files) and/or in cache (memory)
			/// and can be used as it.</summary>
			Valid = 2
		}

	}

}
