namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	using System;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Follows the shards that the workers of a scan have finished, and saves the shard from which the scan would resume</summary>
	/// <remarks>
	/// Workers walk the shards in order, each at its own pace. A shard is done when every worker has finished it (or a later one),
	/// and the scan resumes from the first shard that is not done: it is saved each time it moves on.
	/// </remarks>
	public sealed class ScanStatus
	{
		private readonly object m_lock = new object();
		private readonly Func<int, Task> m_persist;
		private readonly int[] m_lastFinished;
		private int m_resumeShard;

		public ScanStatus(int nbWorkers, Func<int, Task> persist, int currentShardId)
		{
			Contract.Positive(nbWorkers, nameof(nbWorkers));
			Contract.NotNull(persist, nameof(persist));
			m_persist = persist;
			m_resumeShard = currentShardId;
			m_lastFinished = Enumerable.Repeat(currentShardId - 1, nbWorkers).ToArray();
		}

		/// <summary>Called when a worker has walked all its part of a shard</summary>
		public Task WorkerHasFinishedAsync(int workerId, int shardId)
		{
			int resume;
			lock (m_lock)
			{
				if (shardId > m_lastFinished[workerId]) m_lastFinished[workerId] = shardId;
				resume = m_lastFinished.Min() + 1;
				if (resume <= m_resumeShard) return Task.CompletedTask;
				m_resumeShard = resume;
			}
			return m_persist(resume);
		}
	}
}
