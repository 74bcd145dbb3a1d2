/*
 * Tracks the tickets of scans started during the current device session in a set guarded by a
 * lock: AddSessionScanStarted adds an id and ScanSent removes it. At session end, EndPendingScans
 * drains the set and marks each remaining ticket as having all scans started. It then triggers a
 * send when every job status is Stored or Cancelled, or deletes the ticket when it has no
 * statuses. ScanFileGetter is created in the constructor and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Xerox;
using Renvolia.WES.Xerox.EIP;
using NodaTime;

namespace Renvolia.WES.Scan.Xerox
{
	public class XeroxEipScanHandler: WesScanHandler
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCN", nameof(XeroxEipScanHandler));
		
		/// <summary>
		/// A set, so adding the same ticket twice keeps a single entry.
		/// </summary>
		private HashSet<string> m_sessionScans;

		public XeroxEipScanFileGetter ScanFileGetter {
			get; private set;
		}

		public object m_sessionScansLock = new object();

		public XeroxEipScanHandler(WatchdocContext ctx, JobQueue queue, WesInstance instance, IClock clock = null) : base(ctx, queue, instance, clock)
		{
			ScanFileGetter = new XeroxEipScanFileGetter(this);
			m_sessionScans = new HashSet<string>();
		}

		public void AddSessionScanStarted(string ticketId)
		{
			lock (m_sessionScansLock)
			{
				m_sessionScans.Add(ticketId);
			}
		}

		public void ScanSent(string ticketId)
		{
			lock (m_sessionScansLock)
			{
				m_sessionScans.Remove(ticketId);
			}
		}

		/// <summary> Create send for all scans on this session, even if all files have not been recieved.</summary>
		public async Task EndPendingScans(Token user, CancellationToken ct)
		{
			// The ids are copied and the set is cleared under the lock, so scans added during the
			// awaits below wait for the next call.
			List<string> sessionScans = new List<string>();
			lock (m_sessionScansLock)
			{
				//Copy to list
				sessionScans.AddRange(m_sessionScans);
				m_sessionScans.Clear();
			}

			if (sessionScans.Count == 0)
			{
				return;
			}

			if (Sioux.IsInfo) Sioux.Info(String.Format("Queue[{0}] found {1} scans started but not ended, marking those for send", Queue.Id, sessionScans.Count));
			
			foreach (string ticketId in sessionScans)
			{
				bool shouldTriggerSend = false;
				bool shouldDelete = false;
				// The flags are set inside the update callback and read only after the await
				// completes.
				await ScanTicketManager.UpdateScanTicketAsync(ticketId, (ticket) =>
				{
					ticket.AllScansStarted = true; //Scan must decide when it's finished because of message (nul)
					// All is true on an empty list, so empty statuses trigger a send while null
					// statuses cause deletion: [] sends, null deletes, and [Stored, Scanning] does
					// neither.
					shouldTriggerSend = ticket.ScanJobStatuses != null && ticket.ScanJobStatuses.All(t => t.Item2 == ScanJobStatus.Stored || t.Item2 == ScanJobStatus.Cancelled);
					shouldDelete = ticket.ScanJobStatuses == null;
				}, ct);

				if (shouldTriggerSend)
				{
					if (Sioux.IsInfo) Sioux.Info("Ticket[" + ticketId + "] retrieved all files, will process send...");
					// Requires the queue's session handler to be an XeroxEipSessionHandler, or the
					// cast throws.
					ScanFileGetter.CreateSendFileTask((XeroxEipSessionHandler)Queue.DeviceSessionHandler, ticketId, null, user, Queue.DeviceSessionHandler.GuessCulture());
				}

				if (shouldDelete)
				{
					if (Sioux.IsInfo) Sioux.Info("Ticket[" + ticketId + "] seems to be a ghost job, deleting it...");
					await ScanTicketManager.DeleteScanTicketAsync(ticketId, ct);
				}
			}
		}

		public override void Dispose()
		{
			XeroxEipScanFileGetter getter = ScanFileGetter;
			// The property is cleared before disposing, so code reading it afterwards gets null
			// rather than a disposed getter.
			ScanFileGetter = null;
			getter?.Dispose();
		}
	}
}
