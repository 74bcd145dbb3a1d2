/*
 * Holds one queue's ticket ids in an in-memory list. Every read and write takes a lock on that
 * list, so calls from several threads do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.Serialization
{
	public class MemorySpoolingQueueSerializer : ISpoolingQueueSerializer
	{
		public string Id { get; }
		public SpoolingQueueConfig Config { get; }

		private List<string> m_list { get; }

		public MemorySpoolingQueueSerializer(string id, SpoolingQueueConfig config)
		{
			this.Id = id;
			m_list = new List<string>();
			this.Config = config;
			// Writes the queue id into an empty Config.Id on the shared config object.
			if (string.IsNullOrEmpty(this.Config.Id)) this.Config.Id = id;
		}

		public Task AddItem(string ticketId, CancellationToken ct)
		{
			lock (m_list)
			{
				m_list.Add(ticketId);
			}
			return Task.CompletedTask;
		}

		public Task<IList<string>> GetAllTickets(CancellationToken ct)
		{
			lock (m_list)
			{
				// Returns a copy, so callers can walk it after the lock is released.
				return Task.FromResult((IList<string>)new List<string>(m_list));
			}
		}

		public Task RemoveItem(string ticketId, CancellationToken ct)
		{
			lock (m_list)
			{
				int i = 0;
				// Scans for the first matching id. For the list [a, b, a] and ticketId a, i stops
				// at 0 and only that entry is removed. When nothing matches, i ends equal to Count
				// and nothing is removed.
				for (i = 0; i < m_list.Count; ++i)
				{
					if (m_list[i] == ticketId) break;
				}
				if (i < m_list.Count) m_list.RemoveAt(i);
			}
			return Task.CompletedTask;
		}

		public Task RemoveEverythingAsync(CancellationToken ct)
		{
			lock (m_list)
			{
				m_list.Clear();
			}
			return Task.CompletedTask;
		}
	}

}
