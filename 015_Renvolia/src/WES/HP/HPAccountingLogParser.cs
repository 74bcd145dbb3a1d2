/*
 * Converts a SOAP job-complete notification into log entries, one for each job accounting record
 * whose parsing yields a non-null entry.
 */
using System.Collections.Generic;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.HAL;
using Renvolia.Web.Soap;

namespace Renvolia.WES.HP
{
	public static partial class HPAccountingLogParser
	{
		public static IEnumerable<HALLogEntry> ParseJobCompleteNotification(WatchdocContext context, SoapMessage soapMessage, HPSessionHandler session = null)
		{
			var entries = new List<HALLogEntry>();
						
			foreach (dynamic jobCompleteEvent in soapMessage.Body.JobCompleteEvent.Payload.Any.JobAccountingData)			
			{
				dynamic logEntry = ParseJobAccountingData(context, jobCompleteEvent, session);

				// Records that parse to null are dropped, so the result can hold fewer entries
				// than the notification has records.
				if (logEntry != null)
				{
					// Without a session, empty Station and StationIP values stay empty.
					if (session != null)
					{
						// If a session is defined, fill in Station and StationIP when they do not appear in job accounting data
						if (string.IsNullOrEmpty(logEntry.Station))
							logEntry.Station = session.Queue.Name;
						if (string.IsNullOrEmpty(logEntry.StationIP))
							logEntry.StationIP = session.Queue.IpAddress;
					}
					entries.Add(logEntry);
				}
			}

			// Returns an empty list when no record produces an entry.
			return entries;
		}
	}
}
