/*
 * Receives posted job accounting data as JSON, has the session parse each job into log entries,
 * stores them all in one call, then replies with quota and nonce or a plain success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.Java
{
	[MvcController(ControllerName = "WesJavaAccounting10", VirtualPath = "~/1.0/Accounting")]
	public class WesJavaAccountingController : WesJavaControllerBase
	{
		public WesJavaAccountingController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		protected static readonly SiouxSink Sioux = new SiouxSink("WES", "WesJavaAccountingController");

		[HttpPost("~/1.0/Accounting/Logs")]
		public async virtual Task<DspResult> Accounting()
		{
			// A request without a body is rejected before the JSON is read; the error is only
			// logged when the sink's error level is enabled.
			if (!this.Request.HasBody)
			{
				if (Sioux.IsError)
					Sioux.Error("Queue[" + this.QueueId + "] Failed to do accounting, the body is not a JSON document.");

				return this.Error(WesError.MissingBody());
			}

			dynamic rootJson = this.RequestData;

			// A missing Jobs member ends the request with a missing-argument error naming
			// Request.Jobs.
			if (rootJson.Jobs == null)
			{
				if (Sioux.IsError)
					Sioux.Error("Queue[" + this.QueueId + "] Failed to do accounting : jobs information not found.");

				return this.Error(WesError.MissingArgument("Request.Jobs"));
			}

			IList<object> accountingLogs = rootJson.Jobs;

			var logEntries = new List<HALLogEntry>();
			// Jobs are parsed one after another; a null result is skipped, and one job may yield
			// several entries.
			foreach (dynamic accountingLog in accountingLogs)
			{
				var log = await this.WesSession.ParseAccountingLog(accountingLog, this.Cancellation);
				if (log != null)
					logEntries.AddRange(log);
			}

			// Runs even when no entries were collected.
			await this.WesSession.AddExternalLogAsync(logEntries, this.Cancellation);

			// Quota and nonce are returned only when a user is connected and quotas are enabled.
			if (this.WesSession.IsUserConnected && this.WesSession.QuotaEnabled)
			{
				var rs = new
				{
					Quota = this.WesSession.Quota,
					Nonce = this.WesSession.CurrentNonce,
				};
				return this.Result(rs);
			}

			return this.Success();
		}
	}
}
