/*
 * Publishes spool job progress to subscribers keyed by spool id, and defines the status records
 * exchanged with callers. NotifyStatus pushes intermediate states through the base Rx manager.
 * Terminal states (Sent, Error, ErrorStored) and NotifyEnd instead end the stream, and cache the
 * final status in m_lastStatuses when the base NotifyEnd returns true. GetObservable replays that
 * cached value, so a subscriber arriving just after completion still sees the outcome. Each end
 * notification prunes cached statuses older than KeepLastStatusDuration, measured with the
 * injected clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Watchdoc.Telemetry.Models;
using NodaTime;

namespace Renvolia.Spooling
{
	#region Notification + status

	[DebuggerDisplay("Id={SpoolId}, Queue={QueueId}")]
	public sealed class SpoolingResult
	{
		public string SpoolId { get; set; }

        public string QueueId { get; set; }

        public string QueueName { get; set; }

        public SpoolTicket Ticket { get; set; }

		public Task<SpoolDetailedStatus> LastStatus;
		
		/// <summary>
		/// Takes onNext, an optional onError, an optional onCompleted and a filter, and returns the
		/// subscription handle; GetSubscibeFunc returns a delegate of exactly this shape.
		/// </summary>
		public Func<
            Func<SpoolDetailedStatus, Task>,
            Action<Exception>,
            Action,
            Func<SpoolDetailedStatus, bool>,
            IDisposable> Subscribe { get; set; }
	}

	[DebuggerDisplay("Queue={QueueId}, Status={Status}")]
	public class QueueDetailedStatus
	{
		public SpoolerQueueStatus Status { get; set; }

		public string StatusMessage { get; set; }
		
		public string QueueId { get; set; }

		public string PrinterHostName { get; set; }

		public List<SpoolTicket> QueueJobs { get; set; }

		public Dictionary<string, string> Actions { get; set; }
	}

	[DebuggerDisplay("Queue={QueueId}, Status={Status} {StatusMessage}")]
    public sealed class QueueStatus
    {
        public SpoolerQueueStatus Status { get; set; }

        public string StatusMessage { get; set; }

        public string QueueId { get; set; }

        public string PrinterHostName { get; set; }
    }

	[DebuggerDisplay("Queue={QueueId}, Status={Status} {Details}")]
	public sealed class SpoolDetailedStatus
    {
		public string QueueId { get; set; }

		public string Id { get; set; }

		public SpoolStatus Status { get; set; }

		public string Details { get; set; }

		public Instant Date { get; set; }

		public long TotalSizeByte { get; set; }

		public long SentBytes { get; set; }

		public Dictionary<string, string> Actions { get; set; }
	}

	public class SpoolerFullStatus
	{
		public List<QueueDetailedStatus> Queues { get; set; }

		public List<SpoolDetailedStatus> Jobs { get; set; }

		public Dictionary<string, string> Actions { get; set; }
	}

#endregion

	public class NotificationManager : RxNotificationManager<string, SpoolDetailedStatus>
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SPLR", "NotificationManager");

		/// <summary>
		/// One minute, as 60 × 1000 ms.
		/// </summary>
		public const int DEFAULT_KEEP_LAST_DURATION_MS = 60 * 1000;

		public NotificationManager(IClock clock = null, Duration? keepLastStatusDuration = null)
			: base(null)
		{
			// Every Date stamp and the cleanup limit come from this clock, so an injected clock
			// controls both when statuses are stamped and when they expire.
			Clock = clock ?? SystemClock.Instance;
			KeepLastStatusDuration = keepLastStatusDuration ?? Duration.FromMilliseconds(DEFAULT_KEEP_LAST_DURATION_MS);
		}

		public IClock Clock { get; }

		/// <summary>Duration to keep last statues</summary>
		public Duration KeepLastStatusDuration { get; set; }

		/// <summary>
		/// Final statuses by spool id, kept so GetObservable can replay them to late subscribers;
		/// entries leave only through CleanupLastStatuses.
		/// </summary>
		private readonly ConcurrentDictionary<string, SpoolDetailedStatus> m_lastStatuses = new ConcurrentDictionary<string, SpoolDetailedStatus>();

		public virtual void NotifyStatus(string queueId, string spoolId, SpoolStatus status, long totalSizeByte, long sentBytes, string details = null)
		{
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"Notify status {status} for {queueId}:{spoolId} ({sentBytes}/{totalSizeByte} bytes): {details}");
			}

			var currentStatus = new SpoolDetailedStatus()
			{
				QueueId = queueId,
				Id = spoolId,
				Status = status,
				TotalSizeByte = totalSizeByte,
				SentBytes = sentBytes,
				Details = details,
				Date = Clock.GetCurrentInstant(),
			};
            
			// Terminal states close the stream instead of pushing another value. Pruning runs on
			// every terminal notification, never on progress ones.
			if (status == SpoolStatus.Sent || status == SpoolStatus.Error || status == SpoolStatus.ErrorStored)
			{
                if (NotifyEnd(spoolId, currentStatus))
                {
					// A repeated final status for the same spool id replaces the earlier cached
					// one.
					m_lastStatuses.AddOrUpdate(spoolId, currentStatus, (id, old) => currentStatus);
                }

				CleanupLastStatuses();
			}
			else
			{
				Notify(spoolId, currentStatus);
			}
		}

		public virtual void NotifyEnd(string queueId, string spoolId, SpoolStatus status, string details = null)
		{
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"Notify end for {queueId}:{spoolId} in status {status}: {details}");
			}

			// No byte counts are given here, so TotalSizeByte and SentBytes stay 0 in the cached
			// status.
			var currentStatus = new SpoolDetailedStatus()
			{
				QueueId = queueId,
				Id = spoolId,
				Status = status,
				Details = details,
				Date = Clock.GetCurrentInstant(),
			};

			if (NotifyEnd(spoolId, currentStatus))
			{
				m_lastStatuses.AddOrUpdate(spoolId, currentStatus, (id, old) => currentStatus);
			}

			CleanupLastStatuses();
		}

		public SpoolDetailedStatus GetCurrentSpoolStatus(string id) => GetCurrentStatus(id);

        public List<SpoolDetailedStatus> DumpFullStatus() => GetFullCurrentStatus();

		/// <summary>
		/// Chooses the base Subscribe overload from which optional callbacks are non-null: both
		/// onError and onCompleted use the full form, one of them its own overload, neither the
		/// onNext-only form. The spool id and token are captured when the delegate is made, so
		/// every subscription through it targets that spool.
		/// </summary>
		public Func<Func<SpoolDetailedStatus, Task>, Action<Exception>, Action, Func<SpoolDetailedStatus, bool>, IDisposable> GetSubscibeFunc(string spoolId, CancellationToken ct)
        {
            return (onNext, onError, onCompleted, filter) =>
            {
                Contract.NotNull(onNext, nameof(onNext));

                if (onError != null)
                {
                    if (onCompleted != null)
                    {
                        return Subscribe(spoolId, onNext, onError, onCompleted, ct, filter);
                    }

                    return Subscribe(spoolId, onNext, onError, ct, filter);
                }

                if (onCompleted != null)
                {
                    return Subscribe(spoolId, onNext, onCompleted, ct, filter);
                }

                return Subscribe(spoolId, onNext, ct, filter);
            };
        }

		public void CleanupLastStatuses()
		{
			// Example: with the default 60 s window and the clock at t=100 s, the limit is t=40 s;
			// a status dated t=39 s is removed and one at exactly t=40 s stays, since the test is
			// strictly less than.
			var limit = Clock.GetCurrentInstant() - KeepLastStatusDuration;
			// Expired keys are gathered first and removed after the scan; the list is allocated
			// only when something has expired.
			List<string> removeKeys = null;

			foreach(var kvp in m_lastStatuses)
			{
				if (kvp.Value.Date < limit)
				{
					(removeKeys ?? (removeKeys = new List<string>())).Add(kvp.Key);

					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Removing old status for {kvp.Value.QueueId}:{kvp.Value.Id} ({kvp.Value.Date})");
					}
				}
			}

			if (removeKeys != null)
			{
				foreach (var k in removeKeys)
				{
					m_lastStatuses.TryRemove(k, out _); 
				}
			}

		}

		#region Overrides of RxNotificationManager<string,SpoolDetailedStatus>

		protected override IObservable<SpoolDetailedStatus> GetObservable(string id)
		{
			// A cached final status wins: the subscriber gets that single value followed by
			// completion and never attaches to the live stream.
			if (m_lastStatuses.TryGetValue(id, out var oldStatus))
            {
				return Observable.Return(oldStatus);
            }

			return base.GetObservable(id);
		}

		#endregion
	}
}
