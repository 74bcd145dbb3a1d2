/*
 * Keeps queue configurations in memory, keyed by queue id. Each entry holds the owning server id,
 * an ETag and the XML text, and the IQueueConfigStore queries are answered from these entries.
 * Every read and write takes the lock on Data, which also guards the per-queue watch completions
 * in Signals. Watch hands out a task that UpdateQueueConfig completes. AddLocal, AddRemote,
 * Remove, a later Watch on the same queue, and Dispose cancel that task instead. GetQueueConfig
 * leaves out the XML when the caller's ETag already matches the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Threading.Tasks;

namespace Renvolia.Watchdoc.Ticketing
{

	/// <summary>
	/// In memory store for spool configurations.
	/// Normally only used when making a stand-alone monitoring tool without any dependency on Watchdoc, or for unit tests.
	/// </summary>
	[PublicAPI]
	public class InMemoryQueueConfigStore : IQueueConfigStore, IDisposable
	{
		/// <summary>Unique ID of the local Watchdoc Spool Monitor instance</summary>
		public string LocalId { get; }

		/// <summary>Current configuration for known queues</summary>
		public Dictionary<string, (string ServerId, string ETag, string XmlConfig)> Data { get; } = new Dictionary<string, (string ServerId, string ETag, string XmlConfig)>(StringComparer.Ordinal);

		/// <summary>
		/// Holds one completion source per watched queue and is guarded by the lock on Data, not by
		/// itself. ClearWatch is the only place that removes entries. UpdateQueueConfig completes a
		/// source but leaves it in the map.
		/// </summary>
		private Dictionary<string, TaskCompletionSource<object>> Signals { get; } = new Dictionary<string, TaskCompletionSource<object>>(StringComparer.Ordinal);

		public InMemoryQueueConfigStore(string localId)
		{
			this.LocalId = localId;
		}

		public void Dispose()
		{
			// Every pending watch is cancelled and Data is emptied, but the Signals entries
			// themselves stay in the map.
			lock (this.Data)
			{
				foreach (var source in this.Signals.Values)
				{
					source.TrySetCanceled();
				}

				this.Data.Clear();
			}
		}

		public string AddLocal(string queueId, string xmlConfig)
		{
			// The ETag is the XxHash64 of the XML text written in hex, padded to at least eight
			// digits, so identical text always yields the same ETag.
			string etag = XxHash64.FromText(xmlConfig).ToString("X08");
			lock (this.Data)
			{
				// Any pending watch is cancelled before the entry is replaced. ClearWatch takes
				// the same lock again, which Monitor allows on the owning thread.
				ClearWatch(queueId);
				this.Data[queueId] = (this.LocalId, etag, xmlConfig);
			}
			return etag;
		}

		public string AddRemote(string serverId, string queueId, string xmlConfig)
		{
			string etag = XxHash64.FromText(xmlConfig).ToString("X08");
			lock (this.Data)
			{
				ClearWatch(queueId);
				this.Data[queueId] = (serverId, etag, xmlConfig);
			}
			return etag;
		}

		public (string XmlConfig, string ETag) ReadConfig(string queueId)
		{
			lock (this.Data)
			{
				// An unknown queue yields (null, null).
				if (!this.Data.TryGetValue(queueId, out var config)) return default;
				return (config.XmlConfig, config.ETag);
			}
		}

		public bool Remove(string queueId)
		{
			lock (this.Data)
			{
				ClearWatch(queueId);
				return this.Data.Remove(queueId);
			}
		}

		public Task Watch(string queueId)
		{
			lock (this.Data)
			{
				// Only one watcher is kept per queue, so a new Watch call cancels the task handed
				// out earlier.
				if (this.Signals.TryGetValue(queueId, out var source))
				{
					source.TrySetCanceled();
				}
				// RunContinuationsAsynchronously stops awaiting code from running inline inside
				// TrySetResult or TrySetCanceled while the lock is still held.
				source = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
				this.Signals[queueId] = source;
				return source.Task;
			}
		}

		public void ClearWatch(string queueId)
		{
			lock (this.Data)
			{
				if (this.Signals.TryGetValue(queueId, out var source))
				{
					source.TrySetCanceled();
					this.Signals.Remove(queueId);
				}
			}
		}

		/// <inheritdoc />
		public ValueTask<(string ServerId, string ETag, string? Config)> GetQueueConfig(string queueId, string etag, CancellationToken ct)
		{
			Contract.NotNull(queueId);

			lock (this.Data)
			{
				if (!this.Data.TryGetValue(queueId, out var config))
				{
					// An unknown queue returns null for all three fields.
					return new ValueTask<(string ServerId, string ETag, string? XmlConfig)>((null, null, null));
				}
				// Works as a conditional get: if the caller passes the stored ETag, only ServerId
				// and ETag come back with a null config. A null etag always returns the full XML.
				return new ValueTask<(string ServerId, string ETag, string? XmlConfig)>(
					etag != null && config.ETag == etag
						? (config.ServerId, config.ETag, null)
						: (config.ServerId, config.ETag, config.XmlConfig)
				);
			}
		}

		/// <inheritdoc />
		public Task<bool> UpdateQueueConfig(string queueId, string serverId, long version, string etag, string xmlConfig, bool forceUpdate, CancellationToken ct)
		{
			Contract.NotNull(queueId);
			Contract.NotNull(serverId);
			Contract.Positive(version);

			lock (this.Data)
			{
				bool updated = false;
				// A write happens only when the queue is new or its ETag differs. With an equal
				// ETag, the stored ServerId and XML are kept even if serverId differs.
				if (!this.Data.TryGetValue(queueId, out var config) || config.ETag != etag)
				{
					this.Data[queueId] = (serverId, etag, xmlConfig);
					updated = true;
				}
				// The watcher is completed even when nothing was written, so waiting code wakes up
				// on every update call.
				if (this.Signals.TryGetValue(queueId, out var source))
				{
					source.TrySetResult(null);
				}
				return TaskHelpers.FromResult(updated);
			}
		}

		/// <inheritdoc />
		public ValueTask<(DateTime Time, List<(string Id, string ServerId, string ETag, string Config)> Queues)> GetAllQueuesConfig(CancellationToken ct, string? serverExcluded, DateTime? since = null)
		{
			lock (this.Data)
			{
				// Entries whose ServerId equals serverExcluded are skipped, and the list is built
				// inside the lock, giving the caller a snapshot.
				return new ValueTask<(DateTime LookupUtc, List<(string QueueId, string ServerId, string ETag, string SerializedConfig)> Queues)>((
					DateTime.Now,
					this.Data.Where((kvp) => kvp.Value.ServerId != serverExcluded)
						.Select(kvp => (kvp.Key, kvp.Value.ServerId, kvp.Value.ETag, kvp.Value.XmlConfig))
						.ToList()
				));
			}
		}

		/// <inheritdoc />
		public Task<List<string>> ListServerQueues(string serverId, CancellationToken ct)
		{
			Contract.NotNull(serverId);

			lock (this.Data)
			{
				return Task.FromResult(this.Data.Where((x) => x.Value.ServerId == serverId).Select(x => x.Key).ToList());
			}
		}

		/// <inheritdoc />
		public Task<List<string>> ListQueues(CancellationToken ct)
		{
			lock (this.Data)
			{
				return Task.FromResult(this.Data.Select(x => x.Key).ToList());
			}
		}

		/// <inheritdoc />
		public Task RemoveQueues(string serverId, IEnumerable<string> queueIds, CancellationToken ct)
		{
			Contract.NotNull(serverId);

			var cols = this.Data;
			lock (cols)
			{
				// With explicit ids, only those owned by serverId are removed, and unknown ids or
				// ids owned by other servers are ignored. With null, every queue of that server is
				// removed.
				if (queueIds != null)
				{
					foreach (var queueId in queueIds)
					{
						if (cols.TryGetValue(queueId, out var res) && res.ServerId == serverId)
						{
							cols.Remove(queueId);
						}
					}
				}
				else
				{
					// The keys are copied with ToList first, because removing from a Dictionary
					// while enumerating it would throw.
					var queues = cols.Where((x) => x.Value.ServerId == serverId).Select(x => x.Key).ToList();
					foreach (var queueId in queues)
					{
						cols.Remove(queueId);
					}
				}
			}
			return Task.CompletedTask;
		}
	}

}
