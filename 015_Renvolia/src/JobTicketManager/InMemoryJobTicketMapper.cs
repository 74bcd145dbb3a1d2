/*
 * Keeps, in memory, which jobs each user has on each server and which queue each job belongs to.
 * The data is a two-level map: user id to a per-user map, which in turn maps server id to job id
 * to queue id. Each per-user map has its own reader-writer lock, and a second lock guards the
 * table of users. Whenever both locks are held, the outer one is taken first. AddUserJob and
 * SetUserJobs go through WithUserMap, so a concurrent ClearServerJobs, which drops users left with
 * no servers, cannot discard a map in the middle of an update. Every Task method does its work
 * synchronously and returns a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;

namespace Renvolia.JobTicketManager
{

	public sealed class InMemoryJobTicketMapper : IJobTicketMapper
	{

		public Task InitAsync(CancellationToken ct)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Drops every user map under the write lock; nothing marks the instance as closed.
		/// </summary>
		public void Dispose()
		{
			// Tous les utilisateurs on quittés!
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				this.ByUsers.Clear();
			}
		}

		/// <summary>
		/// Jobs of one user, keyed by server id then job id, with the queue id as the value; every
		/// member takes this map's own lock, so members can be called without holding the outer
		/// lock.
		/// </summary>
		private sealed class UserMap
		{ // serverId => { job => queue }

			public Dictionary<string, Dictionary<string, string>> Dump()
			{
				using (ThreadMaster.GetReadLock(this.Lock))
				{
					// Copies each inner dictionary so the returned snapshot does not change with
					// later updates.
					return this.Servers.ToDictionary(
						x => x.Key,
						x => new Dictionary<string, string>(x.Value, StringComparer.Ordinal),
						StringComparer.Ordinal
					);
				}
			}

			public void AddJob(string serverId, string queueId, string jobId)
			{
				using (ThreadMaster.GetWriteLock(this.Lock))
				{
					if (!this.Servers.TryGetValue(serverId, out var jobs))
					{
						jobs = new Dictionary<string, string>(StringComparer.Ordinal);
						this.Servers[serverId] = jobs;
					}
					// A job id that is already present keeps one entry and takes the new queue:
					// adding job J with queue A and then with queue B leaves J → B.
					jobs[jobId] = queueId;
				}
			}

			public void RemoveJob(string serverId, string jobId)
			{
				using (ThreadMaster.GetWriteLock(this.Lock))
				{
					if (!this.Servers.TryGetValue(serverId, out var jobs))
					{
						// An unknown server is ignored; removing the last job leaves an empty
						// dictionary for that server, which GetActiveServers skips.
						return;
					}
					jobs.Remove(jobId);
				}
			}

			public void ReplaceJobs(string serverId, IEnumerable<(string QueueId, string JobId)> jobs)
			{
				// Built before the lock is taken; a job id that appears twice makes ToDictionary
				// throw, leaving the stored jobs unchanged.
				var map = jobs.ToDictionary(x => x.JobId, x => x.QueueId, StringComparer.Ordinal);

				// An empty list removes the server's existing jobs.
				if (map.Count == 0)
				{
					using (ThreadMaster.GetWriteLock(this.Lock))
					{
						this.Servers.Remove(serverId);
					}
					return;
				}

				using (ThreadMaster.GetWriteLock(this.Lock))
				{
					// The new dictionary replaces the old one as a whole, so jobs missing from the
					// list are gone.
					this.Servers[serverId] = map;
				}
			}

			public string[] GetActiveServers()
			{
				using (ThreadMaster.GetReadLock(this.Lock))
				{
					if (this.Servers.Count == 0)
					{
						return Array.Empty<string>();
					}
					var list = new List<string>(this.Servers.Count);
					foreach (var entry in this.Servers)
					{
						// Servers whose jobs were all removed one by one still have an empty
						// dictionary and are left out here.
						if (entry.Value.Count > 0)
						{
							list.Add(entry.Key);
						}
					}

					return list.Count > 0 ? list.ToArray() : Array.Empty<string>();
				}
			}

			/// <summary>
			/// Returns true only when this call leaves the user with no servers at all, which tells
			/// ClearServerJobs to drop the user; for a user with servers A and B, clearing A
			/// returns false and then clearing B returns true.
			/// </summary>
			public bool ClearServer(string serverId, string queueIdOrNull)
			{
				using (ThreadMaster.GetWriteLock(this.Lock))
				{
					if (queueIdOrNull == null)
					{
						// True only if the server was present and was the last one.
						return this.Servers.Remove(serverId) && this.Servers.Count == 0;
					}
					else
					{
						if (this.Servers.TryGetValue(serverId, out var jobs))
						{
							// Keeps the jobs on other queues in a new dictionary; jobs {j1→q1,
							// j2→q2} cleared for q1 leave {j2→q2}, and a later clear for q2 leaves
							// none, so the server entry is removed.
							jobs = jobs
								.Where(kv => kv.Value != queueIdOrNull)
								.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);

							if (jobs.Count == 0)
							{
								this.Servers.Remove(serverId);
								return this.Servers.Count == 0;
							}
							this.Servers[serverId] = jobs;
						}
						// An unknown server, or one that still has jobs on other queues, never
						// empties the user.
						return false;
					}
				}
			}

			private ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim();
			private Dictionary<string, Dictionary<string, string>> Servers { get; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
		}

		/// <summary>
		/// One completed task holding an empty array, returned for every empty lookup.
		/// </summary>
		private static Task<string[]> NoResults { get; } = Task.FromResult(Array.Empty<string>());

		private ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim();
		/// <summary>
		/// User id to that user's map, guarded by Lock; only ClearServerJobs and Dispose remove
		/// entries.
		/// </summary>
		private Dictionary<string, UserMap> ByUsers { get; } = new Dictionary<string, UserMap>(StringComparer.Ordinal);

		private UserMap GetOrCreateUserMap(string userId)
		{
			// The upgradable read lets an existing user be found without exclusive access; the key
			// is looked up again once the write lock is held, before a new map is stored.
			using (ThreadMaster.GetUpgradableReadLock(this.Lock))
			{
				if (!this.ByUsers.TryGetValue(userId, out var map))
				{
					using (ThreadMaster.GetWriteLock(this.Lock))
					{
						if (!this.ByUsers.TryGetValue(userId, out map))
						{
							map = new UserMap();
							this.ByUsers[userId] = map;
						}
					}
				}
				return map;
			}
		}

		/// <summary>
		/// Runs the action on the user's map while it is still the one in ByUsers, so that
		/// ClearServerJobs cannot drop the map in between and lose the change.
		/// </summary>
		private void WithUserMap(string userId, Action<UserMap> action)
		{
			// Retries when the returned map was replaced or removed from ByUsers before the read
			// lock was taken; the next pass creates a fresh map.
			while (true)
			{
				var map = GetOrCreateUserMap(userId);
				// Holding the outer read lock while the action runs keeps ClearServerJobs, which
				// needs the write lock, from removing this map until the change is made.
				using (ThreadMaster.GetReadLock(this.Lock))
				{
					if (this.ByUsers.TryGetValue(userId, out var current) && ReferenceEquals(current, map))
					{
						action(map);
						return;
					}
				}
			}
		}

		public Dictionary<string, Dictionary<string, Dictionary<string, string>>> Dump()
		{
			// Each user map's own read lock is taken inside this one, in the usual
			// outer-then-inner order.
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				return this.ByUsers.ToDictionary(
					x => x.Key,
					x => x.Value.Dump(),
					StringComparer.Ordinal
				);
			}
		}

		/// <summary>Insert a new user job</summary>
		public Task AddUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			WithUserMap(userId, map => map.AddJob(serverId, queueId, jobId));

			ct.ThrowIfCancellationRequested();

			return Task.CompletedTask;
		}

		/// <summary>Remove a existing user job</summary>
		public Task RemoveUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// An unknown user gets a new empty map, and the removal then does nothing.
			var map = GetOrCreateUserMap(userId);
			map.RemoveJob(serverId, jobId);

			ct.ThrowIfCancellationRequested();

			return Task.CompletedTask;
		}

		/// <summary>Update the list of jobs for a user</summary>
		public Task SetUserJobs(string serverId, string userId, IEnumerable<(string QueueId, string JobId)> jobs, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			WithUserMap(userId, map => map.ReplaceJobs(serverId, jobs));
			ct.ThrowIfCancellationRequested();

			return Task.CompletedTask;
		}

		/// <summary>Remove all jobs for a server (+ optionaly by queue)</summary>
		public Task ClearServerJobs(string serverId, string queueId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				ct.ThrowIfCancellationRequested();

				List<string> emptyUsers = new List<string>();
				foreach (var kv in this.ByUsers)
				{
					// ClearServer takes each map's write lock while the outer write lock is held,
					// so no WithUserMap action can run on any map during the sweep.
					if (kv.Value.ClearServer(serverId, queueId))
					{
						emptyUsers.Add(kv.Key);
					}
				}
				if (emptyUsers.Count > 0)
				{
					// A cancellation here leaves the servers cleared but keeps the emptied users
					// in ByUsers; GetServersForUser then returns no servers for them.
					ct.ThrowIfCancellationRequested();
					foreach (var user in emptyUsers)
					{
						this.ByUsers.Remove(user);
					}
				}
			}

			ct.ThrowIfCancellationRequested();

			return Task.CompletedTask;
		}

		/// <summary>Load the list of servers that a user need to listen</summary>
		public Task<string[]> GetServersForUser(string userId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			UserMap map;
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				// An unknown user gets the shared empty result, and no map is created for it.
				if (!this.ByUsers.TryGetValue(userId, out map))
				{
					ct.ThrowIfCancellationRequested();
					return NoResults;
				}
			}
			// Read after the outer lock is released; the map's own lock guards this read.
			var res = map.GetActiveServers();

			ct.ThrowIfCancellationRequested();
			return res.Length == 0 ? NoResults : Task.FromResult(res);
		}
	}

}
