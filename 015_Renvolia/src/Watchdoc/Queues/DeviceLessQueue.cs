/*
 * Base for queues that have no physical device. Device properties return null or empty, and all
 * lifecycle hooks do nothing. Only external log entries carry behaviour: missing printer and
 * driver names are filled in first, then a printed entry with a token is priced and charged.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.Watchdoc.Queues
{

	public abstract class DeviceLessQueue : PrinterQueue
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "DeviceLessQueue");

		protected DeviceLessQueue(WatchdocContext context)
			: base(context)
		{
		}

		protected override IHALDevice StatusDevice => null;

		public override IReadOnlyCollection<IPrinter> Printers => Array.Empty<IPrinter>();

		public override IPrinter Input => null;

		public override IPrinter Output => null;

		protected override void OnPausing()
		{
		}

		protected override void OnResuming()
		{
		}

		protected override void OnEnabling()
		{
		}

		protected override void OnDisabling(QueueDisabledReason reason)
		{
		}

		protected override void DeleteCore()
		{
		}

		protected override void LoadInfosCore(XmlNode nodeQueue)
		{
		}

		protected override void OnInitializing()
		{
		}

		protected override void WarmBootCore(bool init, bool forceInline = false)
		{
		}

		protected override void StartMonitorCore()
		{
		}

		protected override void InitiateShutdownCore(bool batched = false)
		{
		}

		protected override void ShutdownCore(bool batched = false)
		{
		}

		/// <summary>
		/// Fills only blank fields, so a printer or driver name supplied with the log entry is
		/// kept.
		/// </summary>
		protected override void AddExternalLogBefore(HALLogEntry log, Token token)
		{
			if (String.IsNullOrEmpty(log.Printer))
			{
				log.Printer = this.Name;
			}

			if (String.IsNullOrEmpty(log.Driver))
			{
				log.Driver = "Device Less Queue";
			}
		}

		/// <summary>
		/// Returns null when the entry was not printed, has no token, costs zero or less, or
		/// payment fails. A non-fatal payment failure is logged and recorded as a failed document
		/// instead of being thrown. The ExternalJob is disposed when the block ends, on every path.
		/// </summary>
		protected override IPaymentTransaction AddExternalLogAfter(HALLogEntry log, Token token)
		{
			IPaymentTransaction transaction = null;

			if (log.IsPrinted == false) return null;
			if (token == null) return null;

			// The job gets a new Token built from the caller's token, and that token is the one
			// charged.
			using (var job = new ExternalJob(this, log, new Token(token)))
			{
				var cost = job.Cost(token, null);
				if (cost <= 0) return null;

				// The cost is stored on the log before payment, so the failure messages below
				// report the computed units.
				job.UnblockCost = log.Cost = cost;

				try
				{
					transaction = this.DoExternalAccounting(job.Token, job, cost);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Error(String.Format("Failed to pay for remote job {0} ({1}, {2} pages, {3} units) for queue {4}", log.JobId, log.Station, log.Pages, log.Cost, this.m_id), e);
					this.Context.Statistics.FailureAddDocument(job, FailureCode.Unknown, FailureType.Error, "Failed to pay for a job", "Failed to pay log entry " + log.JobId + " (" + log.Pages + " pages, " + log.Cost + " units) for queue " + this.m_id + " : " + e.Message);
				}
			}
			return transaction;
		}
	}

}
