/*
 * Polls a Xerox device's job-based accounting log with plain commands and turns it into
 * HALLogEntry records. PollNewLogs sends "get_acct", splits the reply into lines and reads a
 * three-number header. It then groups the indented attribute lines under each quote-started record
 * line and hands each group to XeroxJbaHelper.ProcessNewLog. If any jobs were found it sends
 * "purge" so the same entries are not read again. Dispose only raises a kill flag, which the poll
 * checks between stages before returning what it has gathered so far.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security;
using System.Security.Authentication;
using Renvolia.IO;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.HAL;
using Renvolia.Diagnostics;

namespace Renvolia.WES.Xerox.EIP
{
	[DebuggerDisplay("DeviceIP={m_deviceIP}")]
	public sealed class XeroxJbaMonitor
	{
		private static readonly SiouxSink Sioux = new SiouxSink("XRX", nameof(XeroxJbaMonitor));
		/// <summary>
		/// Splitting on '\n' alone leaves any '\r' at the end of each line; the header line is
		/// trimmed, the other lines are not.
		/// </summary>
		private static readonly char[] s_splitChar = new[] { '\n' };

		/// <summary>
		/// Set by Dispose; PollNewLogs and XdGetAcct check it between stages and return early, so a
		/// request already in flight still completes first.
		/// </summary>
		private bool m_killNow;

		private readonly string m_deviceIP;
		private readonly bool m_useSsl;
		private readonly int m_port;
		private readonly string m_queueId;
		private readonly WesLogger? m_logger; 
		public XeroxJbaMonitor(string queueId, string deviceIp, int port, bool useSsl, WesLogger? logger = null)
		{
			this.m_deviceIP = deviceIp;
			this.m_useSsl = useSsl;
			this.m_port = port;
			this.m_queueId = queueId;
			this.m_logger = logger;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			this.m_killNow = true;
		}

		public async Task<List<HALLogEntry>> PollNewLogs(SslProtocols secureProtocols, CancellationToken ct)
		{
			var jobs = new List<HALLogEntry>();

			// get the logs since the last aggregate record

			string[]? lines = await this.XdGetAcct(secureProtocols, ct).ConfigureAwait(false);
			// Null covers no response, an empty response, a web error (which XdSendCommand maps to
			// an empty string) and a kill request; each yields an empty list and no purge.
			if (lines == null)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"No results from JBA polling on {this.m_queueId} ({this.m_deviceIP})");
				}
				return jobs;
			}


			//extract new jobs
			int pos = 0;

			string? s = lines[pos++].Trim();
			string[] jobRecordParts = s.Split(' ');
			// The header must be exactly three space-separated fields: first job, file number,
			// last job; for example, "12 3 40" reads entries 12 to 40 of file 3. A non-numeric
			// field makes Convert.ToInt32 throw out of this method.
			if (jobRecordParts.Length != 3)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Invalid JobRecordRange found on {this.m_queueId} ({this.m_deviceIP}) : {s}");
				return jobs;
			}

			long startJob = Convert.ToInt32(jobRecordParts[0]);
			long fileNumber = Convert.ToInt32(jobRecordParts[1]);
			long lastJob = Convert.ToInt32(jobRecordParts[2]);

			if (Sioux.IsDebug) Sioux.Debug($"Processing JBA log entries #{startJob} to #{lastJob} from file #{fileNumber} for queue {this.m_queueId} ({this.m_deviceIP})");

			// The line after the header is skipped unread, and so are any empty lines before the
			// first record.
			s = lines[pos++];

			// find next non-empty line
			while (pos < lines.Length && lines[pos].Length == 0) pos++;

			int linesAmount = lines.Length; //just to avoid loss of time during a for loop
			var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
			while (pos < linesAmount)
			{

				s = lines[pos];

				if (s.Length == 0)
				{ // note: this is normal, probably because "\r\n"
					pos++;
					continue;
				}

				// A quote-started line opens a new record, so the pairs gathered so far belong to
				// the previous record and are processed, then cleared; the fields of the
				// quote-started line itself are not stored.
				if (s[0] == '\"')
				{ // new record starts by "<email>",<pin>,"<user id>"...
					if (pairs.Count > 0)
					{ // process current record
						if (XeroxJbaHelper.ProcessNewLog(pairs) is HALLogEntry entry)
						{
							jobs.Add(entry);
						}
						pairs.Clear();
					}

					pos++;
					continue;
				}

				// Attribute lines are indented by four spaces and are decoded into the current
				// record's pairs.
				if (s[0] == ' ' && s.StartsWith("    ", StringComparison.Ordinal))
				{ // log entry attribute

					XeroxJbaHelper.DecodeJbaAttribute(s, pairs);
					pos++;
					continue;
				}

				// unexpected log entry format ?
				if (Sioux.IsDebug) Sioux.Warning($"Unexpected JBA data at line #{pos} : {s}");
				pos++;
			}

			if (this.m_killNow) return jobs;

			// process current record
			if (pairs.Count > 0)
			{
				// The last record has no following quote-started line, so it is processed after
				// the loop; failures here are logged instead of thrown, unlike records processed
				// inside the loop.
				try
				{//unhandled exception in pause thread
					if (XeroxJbaHelper.ProcessNewLog(pairs) is HALLogEntry entry)
					{
						jobs.Add(entry);
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to report new log entry on " + m_queueId + " : " + e.Message);
				}
			}

			if (this.m_killNow) return jobs;

			// If we found new jobs, we shall purge the JBA counters
			if (jobs.Count > 0)
			{
				// send purge command to Xerox Device ...
				try
				{
					// Purge runs only when at least one job was parsed; if it throws, the jobs are
					// still returned and may be read again on the next poll.
					await this.XdPurge(secureProtocols, ct).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.m_queueId}] could not purge jba from device due to {e.Message}. inserting {jobs.Count} entries anyway, this could cause duplicate");
				}
			}
			return jobs;
		}

		private async Task<bool> XdPurge(SslProtocols secureProtocols, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Debug("Purging JBA logs on device " + this.m_queueId + " (" + this.m_deviceIP + ")");

			string? response = await this.XdSendCommand(secureProtocols, "purge", ct).ConfigureAwait(false);
			if (response == null)
			{
				if (Sioux.IsVerbose) Sioux.Warning("Could not purge JBA logs: no response from " + this.m_queueId + " (" + this.m_deviceIP + ") !");
				return false;
			}

			// A response beginning with "1" counts as success; an empty one counts as failure.
			var success = response.StartsWith("1", StringComparison.Ordinal);
			if (Sioux.IsDebug) Sioux.Debug("JBA logs purged on Xerox Device " + this.m_queueId + " (" + this.m_deviceIP + ")");
			return success;
		}

		/// <summary>Get all the JBA logs</summary>
		/// <returns>Lines of the JBA logs, or NULL if an error has occurred</returns>
		private async Task<string[]?> XdGetAcct(SslProtocols secureProtocols, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile("Getting JBA logs on " + this.m_deviceIP + "...");

			string? responseString = await this.XdSendCommand(secureProtocols, "get_acct", ct).ConfigureAwait(false);
			if (responseString == null) return null;

			if (responseString.Length == 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Received empty response from Xerox Device " + this.m_deviceIP);
				return null;
			}

			if (this.m_killNow) return null;

			if (SiouxLog.IsDebug) Sioux.Debug($"Reveiced {responseString.Length:N0} bytes from Xerox Device {this.m_deviceIP}");

			// Reached only with a non-empty reply and no kill request.
			return responseString.Split(s_splitChar);
		}

		private async Task<string?> XdSendCommand(SslProtocols secureProtocols, string command, CancellationToken ct)
		{
			try
			{
				return await XeroxJbaHelper.XdSendGetCommand(
					this.m_deviceIP,
					this.m_port,
					this.m_useSsl,
					secureProtocols,
					command,
					ct,
					this.m_logger
				)
				.ConfigureAwait(false);
			}
			catch (WebException e)
			{
				if (Sioux.IsWarning) Sioux.Warning("Web exception while executing command '" + command  + "' to " + this.m_deviceIP + " : " + e.Message);
				// Web errors become an empty string, which XdGetAcct treats as no data and XdPurge
				// as a failed purge; other non-fatal errors are logged and rethrown to the caller.
				return String.Empty;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("Failed to execute command '" + command + "' to " + this.m_deviceIP + " : " + e.Message, e);
				throw;
			}
		}

	}
}
