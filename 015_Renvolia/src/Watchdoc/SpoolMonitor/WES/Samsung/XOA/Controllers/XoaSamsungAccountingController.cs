/*
 * Receives job accounting posted by Samsung XOA devices to ~/1.0/Accounting/Logs. The Samsung
 * session handler parses each object in the body's "Jobs" array into a HAL log entry, and the
 * batch is added to the WES session. The reply carries the user's quota when one applies.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.WES.Samsung.XOA;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Logging;
using System.Net.Sockets;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Samsung.XOA.Controllers
{
	[MvcController(ControllerName = "XoaAccounting10", VirtualPath = "~/1.0/Accounting")]
	public class XoaSamsungAccountingController : WesJavaAccountingController
	{
		public XoaSamsungAccountingController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		[HttpPost("~/1.0/Accounting/Logs")]
		public override async Task<DspResult> Accounting()
		{
			// A request with no body and one whose body lacks a "Jobs" array get the same
			// MissingBody error.
			if (!this.Request.HasBody)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Queue[" + this.QueueId + "] Failed to do accounting, the body is not a JSON document.");
				}

				return this.Error(WesError.MissingBody());
			}

			var userLogDocument = this.Request.GetBodyAsJson().AsObject();
			var accountingLogArray = userLogDocument.GetArray("Jobs");
			if (accountingLogArray == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Queue[" + this.QueueId + "] Failed to do accounting, the body is not a JSON document.");
				}

				return this.Error(WesError.MissingBody());
			}

			var entries = new List<HALLogEntry>(accountingLogArray.Count);

			// The cast throws if the session handler behind this queue is not a
			// SamsungSessionHandler.
			var session = (SamsungSessionHandler) this.WesSession;

			foreach (var accounting in accountingLogArray)
			{
				var logDoc = accounting.AsObject(false);

				// A non-object entry is skipped with a warning instead of failing the whole batch.
				if (logDoc == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Queue[" + this.QueueId + "] Malformed accounting packet, job is not an object....");
					}

					continue;
				}

				var logEntry = await session.ParseAccountingLog(logDoc, this.Cancellation);
				// Entries for which the handler returns null are dropped.
				if (logEntry != null)
				{
					entries.Add(logEntry);
				}
			}

			// All parsed entries are added in one call, even when the list is empty.
			await this.WesSession.AddExternalLogAsync(entries, this.Cancellation);

			// Quota and the session id are returned only while a user is connected and quotas are
			// enabled; otherwise the reply is a plain success.
			if (this.WesSession.IsUserConnected && this.WesSession.QuotaEnabled)
			{
				var quota = new
				{
					Quota = this.WesSession.Quota,
					WesSessionId = this.WesSession.CurrentSessionId.ToString()
				};
				return this.Result(quota);
			}
			else
			{
				return this.Success();
			}
		}

	}
}
