/*
 * Rebuilds the context's lookup indexes from queue attributes and registers or removes printer
 * groups and job pools. Reindex takes its scope from GetReindexationScope and rebuilds the group,
 * tag, geo-site, job-pool and redirection indexes. The server geo-site indexes depend on whether
 * Server is a master, a slave or neither. Printer groups are guarded by the PrinterGroupsLock
 * write lock, while job pools lock on the JobPools dictionary itself. RescanPrinterQueues signals
 * every queue to stop, waits for each one, reloads them and then starts PostInit on another
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Monitoring.Reporting;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Monitoring;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;
using NodaTime;
using NodaTime.Extensions;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	public partial class WatchdocContext : IWatchdocContext
	{

		internal void Reindex(string id = null)
		{
			if (Sioux.IsProfile) Sioux.Profile(id != null ? 
				$"Reindexing configuration of {id} ..." :
				"Reindexing configuration of all queues"
			);
			var sw = Stopwatch.StartNew();
			try
			{
				var (queues, proxies) = GetReindexationScope();
				// When proxies exist, queues and proxies are merged into a new list sized for
				// both; otherwise the queues list is used as is, with no copy. The tag and
				// job-pool indexes read queues alone, so proxies never appear in them.
				var q = proxies?.Count > 0
					? new List<QueueIndexedAttributes>(queues.Count + proxies.Count)
					: queues;
				if (proxies?.Count > 0)
				{
					q.AddRange(queues);
					q.AddRange(proxies);
				}

				// by-group
				IndexQueuesByGroup.ReIndex<QueueIndexedAttributes>(q, x => x.Id, x => x.GroupId);

				// by-tag
				IndexQueuesByTag.ReIndex<QueueIndexedAttributes>(queues, x => x.Id, x => x.Tags);

				// by-geosite-exact
				IndexQueuesByGeoSiteExact.ReIndex<QueueIndexedAttributes>(q, x => x.Id, x => x.GeoSite);

				// by-geosite-with-children
				IndexQueuesByGeoSiteRecursive.ReIndex<QueueIndexedAttributes>(q, x => x.Id, GetQueueGeoSitePath);

				// members by geo-site
				switch (Server)
				{
					// Master and slave servers index every member of their domain controller. A
					// member with a null GeoSite is looked up as "$unknown". If the lookup returns
					// nothing, "$unknown" is used as the site id, so every member gets an exact
					// entry.
					case MasterServer spooler:
					{
						var members = spooler.MasterDomainController.Members;

						// by-geosite-exact
						IndexServersByGeoSiteExact.ReIndex(members,
							m => m.Id,
							m => GeoSitesManager.GetGeoSite(m.GeoSite ?? "$unknown")?.Id ?? "$unknown"
						);

						// by-geosite-recursive
						IndexServersByGeoSiteRecursive.ReIndex(members,
							m => m.Id,
							GetMemberGeoSitePath
						);
						break;
					}
					case SlaveServer servant:
					{
						var members = servant.SlaveDomainController.Members;

						// by-geosite-exact
						IndexServersByGeoSiteExact.ReIndex(members,
							m => m.Id,
							m => GeoSitesManager.GetGeoSite(m.GeoSite ?? "$unknown")?.Id ?? "$unknown"
						);

						// by-geosite-recursive
						IndexServersByGeoSiteRecursive.ReIndex(members,
							m => m.Id,
							GetMemberGeoSitePath
						);
						break;
					}
					default:
					{
						// A server that is neither master nor slave indexes only itself. Both
						// indexes are cleared first, so entries from an earlier run disappear even
						// when geoSite is null; in that case the server is left out of both.
						var geoSite = GeoSitesManager.GetGeoSite(Server.GeoSite ?? "$unknown");

						// by-geosite-exact
						IndexServersByGeoSiteExact.Clear();
						IndexServersByGeoSiteRecursive.Clear();
						if (geoSite != null)
						{
							IndexServersByGeoSiteExact.Add(this.ServerId, geoSite.Id);

							// by-geosite-recursive
							if (geoSite.PathToRoot != null)
							{
								// One entry per site on PathToRoot lets a query on any ancestor
								// site find this server. For example, a path of three sites
								// produces three recursive entries.
								foreach (var gs in geoSite.PathToRoot)
								{
									IndexServersByGeoSiteRecursive.Add(this.ServerId, gs.Id);

								}
							}
						}

						break;
					}
				}

				// by-pool

				// attach to any job pools
				IndexByJobTicketPool.ReIndex(queues.Where(x => x.JobPool != null), x => x.Id, x => x.JobPool);

				// If a queue is specified, index all redirection SOURCES for this queue
				IndexRedirectionSources.BulkAdd(q.SelectMany(
					x => x.Sources.Select(src => (src, x.Id))
				), clearExisting: true);
				// If a queue pool is specified, index all redirection SOURCES for this queue pool
				IndexRedirectionSources.BulkAdd(q
					.Where(x => x.JobPool != null)
					.Select(x => (x.Id, "#" + x.JobPool)), clearExisting: false);
				// If a queue has fallbacks defined, index each redirection SOURCE for each fallback
				IndexRedirectionSources.BulkAdd(q
					.SelectMany(x => x.Fallbacks?.Select(y => (x.Id, y)) ?? Enumerable.Empty<(string,string)>()),
					clearExisting: false);

				// If a queue is specified, index all redirection TARGETS for this queue
				IndexRedirectionTargets.ReIndex(q,
					jq => jq.Id,
					jq => jq.Sources
				);
				// The redirection indexes depend on call order. In the sources index, only the
				// first BulkAdd clears, and the later calls append pool entries as (queue, "#" +
				// pool) and fallbacks as (queue, fallback). In the targets index, ReIndex replaces
				// the content and this call then appends fallbacks reversed, as (fallback, queue).
				// Moving a clearing call after an appending one would drop entries.
				IndexRedirectionTargets.BulkAdd(
					q.SelectMany(x =>
						x.Fallbacks?.Select(y => (y, x.Id)) ?? Enumerable.Empty<(string, string)>()),
					clearExisting: false
				);
				sw.Stop();

				// A rebuild longer than two seconds is logged at Info with a FREEZE prefix;
				// anything faster goes to Debug. The count includes proxies, because it is taken
				// from q.
				if (sw.Elapsed.TotalSeconds > 2d)
				{
					if (Sioux.IsInfo) Sioux.Info($"FREEZE: Re-indexed metadata for {q.Count:N0} queues in {sw.Elapsed.TotalSeconds:N3} sec.");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug($"Re-indexed metadata for {q.Count:N0} queues in {sw.Elapsed.TotalSeconds:N3} sec.");
				}
			}
			catch (Exception e)
			{
				// Indexes rebuilt before the failure keep their new content. The exception is
				// logged and then rethrown to the caller.
				Sioux.Error($"Failed to re-index metadata for queues after {sw.Elapsed.TotalSeconds:N3} sec", e);
				throw;
			}
		}

		/// <summary>
		/// The context check is inlined, while the throw lives in a separate non-inlined helper, so
		/// the inlined path stays a single comparison.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsureValidContext(PrinterQueueGroup group)
		{
			// A group whose Context is a different WatchdocContext instance is rejected before any
			// lock is taken.
			if (group.Context != this) throw FailInvalidGroupContext();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailInvalidGroupContext() => new InvalidOperationException("This Queue Group is from a different context!");

		public void AddPrinterGroup(PrinterQueueGroup group)
		{
			Contract.NotNull(group, nameof(group));
			EnsureValidContext(group);

			if (Sioux.IsProfile) Sioux.Profile($"Loading Queue Group {group.Id} ('{group.Name}')");

			using (var locker = ThreadMaster.GetWriteLock(this.PrinterGroupsLock))
			{
				AddPrinterGroup_NeedsLocking(group);
			}
		}

		/// <summary>
		/// The caller must already hold the PrinterGroupsLock write lock. On a duplicate id this
		/// throws, and the existing group stays registered.
		/// </summary>
		internal void AddPrinterGroup_NeedsLocking(PrinterQueueGroup group)
		{
			if (this.PrinterGroups.TryGetValue(group.Id, out var prev))
				throw new InvalidOperationException("Warning! The Queue Group "
				                                    + "with id " + group.Id + " ('" + group.Name + "') already exists! "
				                                    + "It conflicts with '" + prev.Name + "'. "
				                                    + "You'll need to edit the config.xml file manually and rename one of the duplicate groups."
				);

			// publish the queue in the configuration
			this.PrinterGroups[group.Id] = group;
		}

		/// <summary>
		/// Removal is by id with no context check, so any group sharing the id is removed. Returns
		/// false when no group has that id.
		/// </summary>
		public bool RemovePrinterGroup(PrinterQueueGroup group)
		{
			Contract.NotNull(group, nameof(group));

			if (Sioux.IsProfile) Sioux.Profile($"Unloading Queue Group {group.Id} ('{group.Name}')");

			using (var locker = ThreadMaster.GetWriteLock(this.PrinterGroupsLock))
			{
				return this.PrinterGroups.Remove(group.Id);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsureValidContext(JobPool pool)
		{
			if (pool.Context != this) throw FailInvalidPoolContext();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailInvalidPoolContext() => new InvalidOperationException("This Job Pool is from a different context!");

		public void AddJobPool(JobPool pool)
		{
			Contract.NotNull(pool, nameof(pool));
			EnsureValidContext(pool);

			if (Sioux.IsProfile) Sioux.Profile($"Loading Job Pool {pool.Id} ('{pool.Name}')");

			// Job pools use the dictionary's own monitor rather than a reader-writer lock;
			// RemoveJobPool locks on the same object.
			lock (this.JobPools)
			{
				// A duplicate pool id throws, and the pool already registered is kept.
				if (this.JobPools.TryGetValue(pool.Id, out var prev))
					throw new InvalidOperationException("Warning! The Job Pool "
					                                    + "with id " + pool.Id + " ('" + pool.Name + "') already exists! "
					                                    + "It conflicts with '" + prev.Name + "'. "
					                                    + "You'll need to edit the config.xml file manually and rename one of the duplicate pools."
					);

				this.JobPools[pool.Id] = pool;
			}
		}

		public bool RemoveJobPool(JobPool pool)
		{
			Contract.NotNull(pool, nameof(pool));

			if (Sioux.IsProfile) Sioux.Profile($"Unloading Job Pool {pool.Id} ('{pool.Name}')");

			lock (this.JobPools)
			{
				return this.JobPools.Remove(pool.Id);
			}
		}

		/// <summary>Request a reset of all printer queues. This will cause the Watchdoc Spooler to not accept more jobs, stop all queue producer threads and reset all that's inside them.</summary>
		public void RescanPrinterQueues()
		{
			if (Sioux.IsProfile) Sioux.Profile(Oem.Watchdoc.Name + " will rescan all printer queues...");

			// The upgradable read lock is held for the whole rescan, including the reload and the
			// scheduling of PostInit.
			using (var locker = ThreadMaster.GetUpgradableReadLock(this.PrinterQueuesLock))
			{
				// we will wait nicely until the queue is processed for all printer queues!
				var enumeratedQueues = this.EnumPrinterQueues<PrinterQueue>(false);

				if (SiouxLog.IsProfile) Sioux.Profile("Sending shutdown signal to all queues...");

				// notify all queues that we need to stop
				foreach (var queue in enumeratedQueues)
				{
					queue.InitiateShutdown(true);
				}

				if (SiouxLog.IsProfile) Sioux.Profile("Awaiting shutdown of all queues...");

				// wait for all queues to have confirmed that they have stopped all the background processing
				foreach (var queue in enumeratedQueues)
				{
					queue.Shutdown(true);
				}

				// reload!
				if (SiouxLog.IsProfile) Sioux.Profile("Reloading all queues...");
				// The queues are reloaded only after every queue in the enumeration has returned
				// from Shutdown.
				LoadPrinterQueues();

				Sioux.Info(Oem.Watchdoc.Name + " is recycling all printer queues...");

				// PostInit runs through ThreadMaster at AboveNormal priority. It is started while
				// the lock is still held, but the method returns without waiting for it to finish.
				ThreadMaster.RunAsync(PostInit, false, Oem.Watchdoc.Name + "RescanInit", ThreadPriority.AboveNormal);
			}
		}

	}

}
