/*
 * Publishes per-ticket status updates to subscribers and keeps final states for a short time.
 * Non-final statuses go through the base Notify. QueueFailed, Sent and ColdStorage go through the
 * base NotifyEnd and, when that returns true, are cached in m_lastStatuses. GetObservable then
 * replays a cached status to late subscribers until KeepLastStatusDuration has passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Spooling.CoreTypes;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
	public class PrivilegedWorkerNotificationManager : RxNotificationManager<Guid, PrivilegedWorkerDetailedStatus>
	{
		public IClock Clock { get; }

		/// <summary>
		/// Default of 60 seconds for keeping a final status after the ticket ends.
		/// </summary>
		public const int DEFAULT_KEEP_LAST_DURATION_MS = 60 * 1000;

		public Duration KeepLastStatusDuration { get; set; }
		private readonly ConcurrentDictionary<Guid, PrivilegedWorkerDetailedStatus> m_lastStatuses =
			new ConcurrentDictionary<Guid, PrivilegedWorkerDetailedStatus>();

		public PrivilegedWorkerNotificationManager(IClock? clock = null , Duration? keepLastStatusDuration = null): base(null)
		{
			this.Clock = clock ?? SystemClock.Instance;
			KeepLastStatusDuration = keepLastStatusDuration ?? Duration.FromMilliseconds(DEFAULT_KEEP_LAST_DURATION_MS);
		}

		/// <summary>
		/// Each call stamps the status with the clock's current instant.
		/// </summary>
		public virtual void NotifyStatus(Guid ticketId, PrivilegedWorkerTicketStatus status, long totalSizeByte, long sentBytes, string details = null)
		{
			var currentStatus = new PrivilegedWorkerDetailedStatus
			{
				Id = ticketId,
				Status = status,
				TotalSizeByte = totalSizeByte,
				SentBytes = sentBytes,
				Details = details,
				Date = this.Clock.GetCurrentInstant()
			};

			switch (status)
			{
				case PrivilegedWorkerTicketStatus.QueueFailed:
				case PrivilegedWorkerTicketStatus.Sent:
				case PrivilegedWorkerTicketStatus.ColdStorage:
					bool erased = NotifyEnd(ticketId, currentStatus);
					// The most recent final status replaces any earlier cached entry for the same
					// ticket.
					if (erased)
					{
						//Keep status for a shorter duration
						m_lastStatuses.AddOrUpdate(ticketId, currentStatus, (id, old) => currentStatus);
					}
					// Expired entries are pruned only here and in NotifyEnd, so the cache shrinks
					// only when some ticket ends.
					CleanupLastStatuses();
					break;
				default:
					Notify(ticketId, currentStatus);
					break;
			}
		}

		public virtual void NotifyEnd(Guid ticketId, PrivilegedWorkerTicketStatus status, string details = null)
		{
			// Unlike NotifyStatus, the byte counts are left at their defaults.
			var currentStatus = new PrivilegedWorkerDetailedStatus
			{
				Id = ticketId,
				Status = status,
				Details = details,
				Date = this.Clock.GetCurrentInstant()
			};
			bool erased = NotifyEnd(ticketId, currentStatus);
			if (erased)
			{
				//Keep status for a shorter duration
				m_lastStatuses.AddOrUpdate(ticketId, currentStatus, (id, old) => currentStatus);
			}
			CleanupLastStatuses();
		}

		public PrivilegedWorkerDetailedStatus GetCurrentTicketStatus(Guid id)
		{
			return GetCurrentStatus(id);
		}

		public List<PrivilegedWorkerDetailedStatus> DumpFullStatus()
		{
			return GetFullCurrentStatus();
		}

		/// <summary>
		/// Returns a closure matching PrivilegedWorkItem.Subscribe; onNext is required, and a null
		/// onError or onCompleted selects the base Subscribe overload without that callback.
		/// </summary>
		public Func<Func<PrivilegedWorkerDetailedStatus, Task>, Action<Exception>, Action, Func<PrivilegedWorkerDetailedStatus, bool>, IDisposable> GetSubscibeFunc(Guid ticketId, CancellationToken ct)
		{
			return (onNext, onError, onCompleted, filter) =>
			{
				Contract.NotNull(onNext, nameof(onNext));
				return (onError == null)
					? (onCompleted == null
						? this.Subscribe(ticketId, onNext, ct, filter)
						: this.Subscribe(ticketId, onNext, onCompleted, ct, filter))
					: (onCompleted == null
						? this.Subscribe(ticketId, onNext, onError, ct, filter)
						: this.Subscribe(ticketId, onNext, onError, onCompleted, ct, filter));
			};
		}

		public void CleanupLastStatuses()
		{
			// Example: with the 60-second default and a clock at 12:01:00, entries dated before
			// 12:00:00 are removed.
			var removeBefore = this.Clock.GetCurrentInstant() - KeepLastStatusDuration;
			var toRemove = new List<Guid>();
			// Keys are collected first and removed in a second pass.
			foreach (var last in m_lastStatuses)
			{
				if (last.Value.Date < removeBefore)
				{
					toRemove.Add(last.Key);
				}
			}
			foreach (var id in toRemove)
			{
				m_lastStatuses.TryRemove(id, out _);
			}
		}

		protected override IObservable<PrivilegedWorkerDetailedStatus> GetObservable(Guid id)
		{
			// A cached final status is replayed as a one-value sequence that then completes;
			// otherwise the base observable is used.
			if (m_lastStatuses.TryGetValue(id, out var last))
			{
				return Observable.Return(last);
			}
			return base.GetObservable(id);
		}
	}
}
