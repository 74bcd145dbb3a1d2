/*
 * Reads print, scan and fax-sent accounting logs from a WES OpenPlatform device over SOAP, clears
 * the device log, and passes the parsed entries to the session. The session-level Parse fetches
 * and clears the log, while the message-level Parse turns each job entry into a HALLogEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Renvolia.Watchdoc.HAL;
using Renvolia.Serialization;
using Renvolia.Threading;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Soap;
using NodaTime;

namespace Renvolia.WES.OpenPlatform
{
	public static partial class OpenPlatformAccountingLogParser
	{
		private const string COLOR_MODE_MONOCHROME = "Monochrome";
		private const string DUPLEX_MODE_SIMPLEX = "Simplex";

		public static async Task Parse(OpenPlatformSessionHandler session, string remoteAddress, CancellationToken ct)
		{
			var filter = new GetLogFilter();

			filter.LogTypes = new List<LogTypes>(new[] {            
				LogTypes.Print,
				LogTypes.Scan,
				LogTypes.FaxSent
			});

			var getLogRequest = await session.OpenPlatformDevice.SendSoapCommand(session.Logger, (osmb, t) => osmb.GetLog(t, filter), ct);

			// The device log is cleared right after the read, before the result is checked, so it
			// is cleared even when no message comes back.
			await session.OpenPlatformDevice.SendSoapCommand(session.Logger, (osmb, t) => osmb.ClearAllLog(t), ct);

			if (getLogRequest.ResultMessage == null) return;

			var logEntries = await Parse(getLogRequest.ResultMessage, session, ct);

			await session.AddExternalLogAsync(logEntries, ct);
		}

		public static async Task<List<HALLogEntry>> Parse(SoapMessage soapMessage, WesDeviceSessionHandler session, CancellationToken ct)
		{
			var logEntries = BuildJobLogWithConnectorLogEntries(soapMessage);

			var results = new List<HALLogEntry>();

			foreach (var entry in logEntries)
			{
				// Entries without a job log entry are skipped.
				if (entry.HaveJobLogEntry)
				{
					try
					{
						var parsedEntry = await Parse(entry, session, ct);
						// A null parse result adds nothing to the list.
						if (parsedEntry != null)
						{
							results.Add(parsedEntry);
						}
					}
					catch (Exception e)
					{
						// If one entry fails, the whole SOAP body is logged and a parsing error is
						// recorded for that job id. The loop then goes on to the next entry.
						if (Sioux.IsError)
						{
							Sioux.Error("Error while parsing log entry from WES OpenPlatform device " + session.QueueId + ": " + soapMessage.BodyNode.OuterXml, e);
						}
						session.AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, null);
					}
				}
			}
			return results;
		}
	}
}
