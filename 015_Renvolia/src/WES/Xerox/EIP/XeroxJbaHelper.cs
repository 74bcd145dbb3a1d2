/*
 * Talks to a device's accounting HTTP service under the "/acct/" path and turns the job data it
 * reports into HALLogEntry records. XdSendGetCommand and XdSendPostCommand build one client per
 * request and return an empty string on failure. CheckAcct and GetDeviceConfiguration both use
 * them to fetch "get_config": the first as a probe, the second to parse the key=value lines. Job
 * log lines go through DecodeJbaAttribute into one dictionary, whose derived "-user" and "-code"
 * keys ProcessNewLog then reads, so every line must be decoded first. EntryFromApprovalPayload
 * maps an XML approval request using the shared namespace manager, and CleanupJbaJobsList prunes a
 * stored job list.
 */
using Renvolia.Diagnostics;
using Renvolia.IO.Hashing;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Authentication;
using System.Threading.Tasks;
using Renvolia.Data.JsonDb;
using System.Xml;

namespace Renvolia.WES.Xerox.EIP
{
	/// <summary>
	/// Helper class for Xerox EIP JBA service manager
	/// </summary>
	public static class XeroxJbaHelper
	{
		/// <summary>
		/// Logging sink for this class. Most log calls first check the level property, so the
		/// message string is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("XRX", "XeroxJbaHelper");
		
		/// <summary>
		/// Built once when the type is initialised and only read afterwards. It maps the two
		/// prefixes used in every XPath expression of EntryFromApprovalPayload and
		/// FormatFromApprovalPayload.
		/// </summary>
		static readonly XmlNamespaceManager NS = CreateJbaNamespaces();

		/// <summary>Global application version</summary>
		public const string Version = "1.0.2.1";
		
		/// <summary>
		/// The prefixes registered here must match the ones written in the XPath strings. A renamed
		/// prefix makes SelectSingleNode and the GetTag lookups fail for every payload.
		/// </summary>
		private static XmlNamespaceManager CreateJbaNamespaces()
		{
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("eipjoblimits", "http://www.xerox.com/webservices/JobLimitsDeviceClient/1");
			ns.AddNamespace("eipjobmodel", "http://schemas.xerox.com/enterprise/eipjobmodel/1");
			return ns;
		}

		/// <summary>Send a POST request to a Xerox JBA monitor</summary>
		/// <param name="host">Target monitor</param>
		/// <param name="port">Port used by the service</param>
		/// <param name="useSsl">True if the service is using HTTPS</param>
		/// <param name="secureProtocols">List of acceptable SSL protocols</param>
		/// <param name="command">JBA command to call</param>
		/// <param name="data">Input message to send</param>
		/// <param name="ct"></param>
		/// <param name="logger"> </param>
		/// <returns>Result of the command</returns>
		public static async Task<string> XdSendPostCommand(string host, int port, bool useSsl, SslProtocols secureProtocols, string command, string data, CancellationToken ct, WesLogger logger = null)
		{
			// A new client is created for each request and disposed when the method returns.
			// Connecting is limited to 10 seconds and the whole request to 30. Exceptions thrown
			// by the client are not caught here, so they reach the caller.
			using (var client = new DspWebClient(host, port, useSsl) { UserAgent = UserAgent, ConnectionTimeout = TimeSpan.FromSeconds(10), RequestTimeout = TimeSpan.FromSeconds(30), SecureProtocols = secureProtocols })
			{
				var p = new DspSettings.Post { ContentType = "application/xrx-acct-data" };
				// The command becomes the last path segment, for example "get_config" gives
				// "/acct/get_config".
				var query = await client.PostAsync("/acct/" + command, data, p, ct).ConfigureAwait(false);
				logger?.DumpDspQuery(WesTraceLevel.API, query);
				// Both failure branches return String.Empty rather than throwing. Callers detect
				// failure with String.IsNullOrEmpty, so a successful but empty body looks the same
				// as a failure.
				if (query == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to execute Post {command} on {host}:{port} : null response");
					return String.Empty;
				}
				if (query.Response.HasFailed)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to execute Post {command} on {host}:{port}, status={query.Response.StatusCode}/{query.Response.ReasonPhrase}.");
					return String.Empty;
				}
				// Only a non-null query whose response has not failed reaches this point.
				return query.Response.GetBodyAsText();
			}
		}

		/// <summary>Send a GET request to a Xerox JBA monitor</summary>
		/// <param name="host">Target monitor</param>
		/// <param name="port">Port used by the service</param>
		/// <param name="useSsl">True if the service is using HTTPS</param>
		/// <param name="secureProtocols">List of acceptable SSL protocols</param>
		/// <param name="command">JBA command to call</param>
		/// <param name="ct"></param>
		/// <returns>Result of the command</returns>
		public static async Task<string> XdSendGetCommand(string host, int port, bool useSsl, SslProtocols secureProtocols, string command, CancellationToken ct, WesLogger logger = null)
		{
			// Same flow as XdSendPostCommand, but a GET with no body. The content type is still
			// set on the request settings.
			using (var client = new DspWebClient(host, port, useSsl) { UserAgent = UserAgent, ConnectionTimeout = TimeSpan.FromSeconds(10), RequestTimeout = TimeSpan.FromSeconds(30), SecureProtocols = secureProtocols })
			{
				var p = new DspSettings.Get { ContentType = "application/xrx-acct-data" };
				var query = await client.GetAsync("/acct/" + command, p, ct).ConfigureAwait(false);
				logger?.DumpDspQuery(WesTraceLevel.API, query);
				if (query == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to execute Get {command} on {host}:{port} : null response");
					return String.Empty;
				}
				if (query.Response.HasFailed)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to execute Get {command} on {host}:{port}, status={query.Response.StatusCode}/{query.Response.ReasonPhrase}.");
					return String.Empty;
				}
				return query.Response.GetBodyAsText();
			}
		}

		/// <summary>Check if a devie is running JBA</summary>
		/// <param name="ip">IP address of the device</param>
		/// <param name="secured">If true, use HTTPS</param>
		/// <param name="port">Port used by the service</param>
		/// <param name="secureProtocols">List of assertable SSL protocols</param>
		/// <returns>True if the device is detected as ruinning JBA, false otherwise</returns>
		public static async Task<bool> CheckAcct(string ip, bool secured, SslProtocols secureProtocols, int port = 0)
		{
			try
			{
				// Uses the same "get_config" command as GetDeviceConfiguration, with no
				// cancellation. The port defaults to 0 and is passed to the client unchanged.
				string response = await XdSendGetCommand(ip, port, secured, secureProtocols, "get_config", CancellationToken.None).ConfigureAwait(false);
				// Any non-empty body counts as detection; its content is not inspected.
				if (String.IsNullOrEmpty(response)) return false;

				if (Sioux.IsProfile) Sioux.Profile($"XeroxJbaHelper.CheckAcct({ip}) returned {response.Length} bytes! JBA Detected!");
				return true;
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				// Connection errors, timeouts and other non-fatal exceptions end here and turn
				// into false. Errors that IsFatalError flags are not caught.
				if (Sioux.IsDebug) Sioux.Debug($"XeroxJbaHelper.CheckAcct({ip}) JBA not found on port {port} / SSL {secured}");
			}
			return false;
		}


		/// <summary>Get a device configuration</summary>
		/// <param name="ip">IP address of the device</param>
		/// <param name="secured">If true, use HTTPS</param>
		/// <param name="port">Port used by the service</param>
		/// <param name="secureProtocols">List of assertable SSL protocols</param>
		/// <param name="ct"></param>
		/// <returns>String that represents the device configuration (to be decoded with XrxConfig)</returns>
		public static async Task<Dictionary<string, string>> GetDeviceConfiguration(string ip, bool secured, int port, SslProtocols secureProtocols, CancellationToken ct)
		{
			try
			{
				string response = await XdSendGetCommand(ip, port, secured, secureProtocols, "get_config", ct).ConfigureAwait(false);
				
				// Turning an empty reply into an exception sends it through the catch below, so
				// the caller always gets the same wrapped InvalidOperationException.
				if (String.IsNullOrEmpty(response))
					throw new InvalidOperationException("No response to get_config request!");
				if (Sioux.IsProfile)
					Sioux.Profile($"XeroxJbaHelper.CheckAcct({ip}) returned {response.Length} bytes! JBA Detected!");

				// Create config object
				var configValues = new Dictionary<string, string>(StringComparer.Ordinal);
				// The split is on '\n' only. A trailing '\r' from CRLF line endings is removed by
				// the Trim calls below.
				var configFields = response.Split(s_splitChar);

				foreach (var field in configFields)
				{
					// Only the first '=' separates key from value, so "a=b=c" gives key "a" and
					// value "b=c".
					int n = field.IndexOf('=');
					// n > 0 skips lines with no '=' and lines that start with one, so blank lines
					// are ignored.
					if (n > 0)
					{
						string key = field.Substring(0, n).Trim();
						string value = field.Substring(n + 1).Trim();
						// The ordinal comparer makes keys case-sensitive. A repeated key keeps the
						// value from its last line.
						configValues[key] = value;
					}
				}

				// Done
				return configValues;
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsError)
					Sioux.Error("XeroxJbaHelper.GetDeviceConfiguration(" + ip + ") error : " + x.Message);

				// Every non-fatal exception is rethrown as InvalidOperationException, with the
				// original kept as the inner exception. This includes the one raised above for an
				// empty response.
				throw new InvalidOperationException("The Xerox device at " + ip + " returned an HTTP error to the device configuration request. Check that the Network Accounting Kit is installed and running!", x);
			}
		}

		/// <summary>
		/// Separator array used by GetDeviceConfiguration. It is created once instead of on every
		/// call.
		/// </summary>
		private static readonly char[] s_splitChar = { '\n' };
		

		/// <summary>Returns the HTTP user agent used for JBA requests</summary>
		public static string UserAgent
		{
			get
			{
				// The agent string is rebuilt from Version on each access.
				return AWDSpoolMonitor.MakeHttpUserAgent("xerox-jba-mon " + Version);
			}
		}

		/// <summary>
		/// Parses one "name=value" line into attrs, splitting at the first '=' and trimming both
		/// sides. For example, `job-name = "Report"` stores attrs["job-name"] = "Report". A later
		/// line with the same name overwrites the earlier value. Lines without '=' are skipped.
		/// </summary>
		public static void DecodeJbaAttribute(string lp, Dictionary<string, string> attrs)
		{
			string line = lp.Trim();
			int colon = line.IndexOf('=');
			if (colon < 0)
			{
				if (Sioux.IsDebug) Sioux.Warning("Invalid job attribute: " + line);
				return;
			}

			string attr = line.Substring(0, colon).Trim();
			string value = line.Substring(colon + 1).Trim();
			// The length check keeps a lone '"' as it is. Only one pair of enclosing quotes is
			// removed.
			if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
			{
				value = value.Substring(1, value.Length - 2);
			}

			// This one attribute is split into derived keys by its content. ProcessNewLog reads
			// "accounting-information-avp-user" and "accounting-information-avp-code" rather than
			// the raw name.
			if (string.Equals(attr, "accounting-information-avp", StringComparison.OrdinalIgnoreCase))
			{
				// Substring(11) drops the first 11 characters, the length of "XRX_USERID," or
				// "XRX_ACCTID,". When both markers appear, only the user branch runs.
				if (!String.IsNullOrEmpty(value) && value.Contains("XRX_USERID"))
					attrs[attr + "-user"] = value.Substring(11);
				else if (!String.IsNullOrEmpty(value) && value.Contains("XRX_ACCTID"))
					attrs[attr + "-code"] = value.Substring(11);
				else
					attrs[attr] = value;
			}
			else
			{
				attrs[attr] = value;
			}
		}

		/// <summary>
		/// Returns dflt when the key is missing or mapped to null. An empty string is returned as
		/// it is and does not fall back to dflt.
		/// </summary>
		private static string GetSafe(Dictionary<string, string> h, string key, string dflt)
		{
			if (!h.TryGetValue(key, out var v)) return dflt;
			return v ?? dflt;
		}

		internal static HALLogEntry ProcessNewLog(Dictionary<string, string> attrs)
		{
			// Lower-cased so the type switch further down matches regardless of the device's
			// casing.
			string type = GetSafe(attrs, "job-type", "print").ToLowerInvariant();
			// "system-job-identifier" wins. "job-identifier" is used only when the first key is
			// missing or null.
			string jobId = GetSafe(attrs, "system-job-identifier", GetSafe(attrs, "job-identifier", string.Empty));
			string title = GetSafe(attrs, "job-name", string.Empty);
			string imageBlock = GetSafe(attrs, "jba-image-block-1", string.Empty);
			string mediaBlock = GetSafe(attrs, "jba-media-block-1", string.Empty);
			if (string.IsNullOrEmpty(mediaBlock) && !string.IsNullOrEmpty(imageBlock))
				mediaBlock = imageBlock;//when print job is streamed the format is only in the imageBlock
			string completionTime = GetSafe(attrs, "completion-time", string.Empty);
			// Kept as text: it is compared with "0" to set IsDuplex and parsed to estimate logical
			// pages.
			string dpx = GetSafe(attrs, "jba-total-duplex-sheets", "0");
			string owner = GetSafe(attrs, "job-owner", string.Empty);
			// With no reason reported, the job takes the "completed-normal" path of the status
			// switch.
			string status = GetSafe(attrs, "jba-completed-reasons", "completed-normal"); //not present.
			string finished = GetSafe(attrs, "finishing", "none");
			string code = GetSafe(attrs, "accounting-information-avp-code", string.Empty);
			string user = GetSafe(attrs, "accounting-information-avp-user", string.Empty);
			string ownerDomain = GetSafe(attrs, "job-owner-domain", string.Empty);
			string printerName = GetSafe(attrs, "jba-device-name", string.Empty);
			string senderHost = GetSafe(attrs, "sender-hostname", string.Empty);

			// requestor name
			string pjUser = GetSafe(attrs, "accounting-information-avp-user", string.Empty);
			// Example: "XRX_USERID,#~42~#" becomes "#~42~#". Generic placeholder users are dropped
			// to null.
			if (pjUser != null && pjUser.StartsWith("XRX_USERID,", StringComparison.Ordinal))
				pjUser = pjUser.Substring(11);
			if (pjUser != null && pjUser.StartsWith("__Generic", StringComparison.OrdinalIgnoreCase))
				pjUser = null;

			// jobid from requestor name
			if (!string.IsNullOrEmpty(pjUser) && (!pjUser.StartsWith(JOB_TOKEN_PREFIX, StringComparison.OrdinalIgnoreCase) ||
			                                       !pjUser.EndsWith(JOB_TOKEN_SUFFFIX, StringComparison.OrdinalIgnoreCase)))
				pjUser = null;
			else if (!string.IsNullOrEmpty(pjUser))
				pjUser = pjUser.Substring(JOB_TOKEN_PREFIX.Length, pjUser.Length - JOB_TOKEN_PREFIX.Length - JOB_TOKEN_SUFFFIX.Length);

			// Example: "a, b, 210 x 297, 3, c, 2, 1" splits into 7 fields. That gives pageSize
			// "210 x 297", pages 3, bw 2, col 1 and lp 3. The number of fields decides which
			// layout is assumed.
			var fields = mediaBlock.Replace(", ", ",").Split(',');//remove space after comma
			int pages = 1;
			int lp = 1;
			int bw = 0;
			int col = 0;
			bool portrait = true;
			var pageSize = "A4";
			if (fields.Length == 7)
			{
				pages = StringConverters.ToInt32(fields[3], 0);
				bw = StringConverters.ToInt32(fields[5], 0);
				col = StringConverters.ToInt32(fields[6], 0);
				lp = bw + col;
				pageSize = fields[2];
			}
			else if (fields.Length == 4)
			{ //3 coulums = old format "descid, media, pages" 
				// Convert.ToInt32 throws on non-numeric text. Unlike the 7-field branch's
				// StringConverters calls, a malformed count here makes the whole method throw.
				lp = pages = Convert.ToInt32(fields[3]);
				pageSize = fields[2];
			}
			else if (fields.Length == 2)
			{ //1 coulum = no descid "media, pages"
				lp = pages = Convert.ToInt32(fields[1]);
				pageSize = fields[0];
			}
			else if (fields.Length == 6)
			{ //6 coulums = new format "media, pages, media type, media type, mono, col"
				pageSize = fields[0];
				pages = Convert.ToInt32(fields[1]);
				bw = Convert.ToInt32(fields[4]);
				col = Convert.ToInt32(fields[5]);
				lp = col + bw;
			}
			else
			{
				// Reached when the block has no known shape, including an empty block, which
				// splits into one field. Page counts then come from the job counters instead.
				pages = StringConverters.ToInt32(GetSafe(attrs, "media-sheets-completed", "0"), 0);
				lp = StringConverters.ToInt32(GetSafe(attrs, "lakes-number-of-images", "0"), 0);
				if (pages == 0)
					status = "terminated"; // fix for "Alerts do not get cleared"
			}

			// Estimate when only the sheet count is known. With 5 sheets and 2 duplex sheets, lp =
			// 2*2 + (5-2) = 7. An unparsable dpx counts as 0, giving lp = pages.
			if (lp == 0 && pages > 0) //if lp counter is not available, try to guess from duplex counter
			{
				int.TryParse(dpx, out var dpxCount);
				lp = dpxCount * 2 + (pages - dpxCount);
			}

			// getting jobid
			string jobTag = null;
			int spoolerId = -1;
			// Only the text after the first colon is the tag, so "abc:42" gives "42". A colon at
			// index 0 leaves the whole identifier.
			int colon = jobId.IndexOf(':');
			if (colon > 0)
				jobTag = jobId.Substring(colon + 1).Trim();
			else
				jobTag = jobId;
			jobTag = jobTag.Trim();
			if (String.IsNullOrEmpty(jobTag))
				jobTag = Fnv1Hash32.FromString(title, false).ToString();
			// Non-numeric tags give SpoolerId -1. JobId keeps the text either way.
			spoolerId = StringConverters.ToInt32(jobTag, -1);

			var entry = new HALLogEntry
			{
				SpoolFormat = "WES/XEROXJBA",
				JobId = jobTag,
				SpoolerSource = null,
				SpoolerId = spoolerId,
				RemoteJobId = null,
				Title = title,
				Type = type,
				Pages = pages,
				LogicalPages = lp,
				ColorPages = col,
				IsColor = col > 0,
				Date = completionTime.ParseDateTime(DateTime.Now),
				Copies = 1,
				UID = pjUser
			};
			// Operation and DateUnblocked share the completion date. When the completion time
			// cannot be parsed, ParseDateTime is given DateTime.Now as its fallback.
			entry.Operation = entry.DateUnblocked = entry.Date;

			// The code is kept unless it contains "genericaccountid" in any case.
			if (!string.IsNullOrEmpty(code) && !code.ToLowerInvariant().Contains("genericaccountid"))
				entry.Code = code.Trim();

			if (!string.IsNullOrEmpty(owner))
			{
				if (owner.IndexOf("\\") > 0)
				{
					// Owner Remove Domain
					var doms = owner.Split('\\');
					if (doms.Length == 2)
					{
						entry.User = doms[1];
						entry.Domain = doms[0];
					}
				}

				if (string.IsNullOrEmpty(entry.User))
					entry.User = owner;
			}
			else
			{
				// Uses the raw "accounting-information-avp-user" value, not the token-stripped
				// pjUser.
				if (!string.IsNullOrEmpty(user) && !user.ToLowerInvariant().Contains("genericuserid"))
					entry.User = user;
				else
					entry.User = "anonymous";
			}

			// job-owner-domain is used only when the owner string carried no domain.
			if (string.IsNullOrEmpty(entry.Domain))
				entry.Domain = ownerDomain;
			
			// Upper-casing lets "210 x 297" match the "210 X 297" case labels.
			pageSize = pageSize.ToUpper();
			long surface = 0L;
			// Surface is width times height divided by 100. For example, 210 * 297 / 100 = 623
			// (integer division), which is the value used for A4.
			switch (pageSize)
			{
				case "210 X 297":
					pageSize = "A4";
					surface = 623L;
					portrait = true;
					break;
				case "297 X 210":
					pageSize = "A4";
					surface = 623L;
					portrait = false;
					break;
				case "420 X 297":
					pageSize = "A3";
					surface = 1247L;
					portrait = false;
					break;
				case "297 X 420":
					pageSize = "A3";
					surface = 1247L;
					portrait = true;
					break;
				case "216 X 279":
					pageSize = "LETTER";
					surface = 602L;
					portrait = true;
					break;
				case "279 X 216":
					pageSize = "LETTER";
					surface = 602L;
					portrait = false;
					break;
				case "210 X 148":
					pageSize = "A5";
					surface = 311L;
					portrait = false;
					break;
				case "148 X 210":
					pageSize = "A5";
					surface = 311L;
					portrait = true;
					break;
				case "148 X 105":
					pageSize = "A6";
					surface = 156L;
					portrait = false;
					break;
				case "105 X 148":
					pageSize = "A6";
					surface = 156L;
					portrait = true;
					break;
				default:
					// Sizes not listed above still need the "W X H" form. Anything else leaves
					// pageSize unchanged and surface 0.
					int xpos = pageSize.IndexOf(" X ", StringComparison.Ordinal);
					if (xpos > 0)
					{
						var strWidth = pageSize.Substring(0, xpos);
						var strHeight = pageSize.Substring(xpos + 3);

						try
						{
							// Each number is divided by 10 before lookup. If PageFormat.FromSize
							// throws, the uppercased text stays as the media name.
							var size = PageFormat.FromSize(strWidth.ToDouble()/10.0, strHeight.ToDouble()/10.0);
							pageSize = size.Name;
						}
						catch (Exception)
						{
							if (Sioux.IsDebug) Sioux.Debug("Cannot determine paper format (" + strWidth + "/" + strHeight + " for job " + jobId);
						}

						try
						{
							// Non-numeric parts become 0, giving a surface of 0. For example, "200
							// X 300" gives 60000 / 100 = 600.
							surface = StringConverters.ToInt64(strWidth, 0L) * StringConverters.ToInt64(strHeight, 0L) / 100L;
						}
						catch (Exception)
						{
							if (Sioux.IsDebug) Sioux.Debug("Cannot determine job surface for job " + jobId);
						}
					}

					break;
			}

			entry.Media = pageSize;
			// The long is narrowed to int.
			entry.Surface = (int)surface;

			// Only ever set to true here. Portrait jobs leave IsLandscape at its initial value.
			if (!portrait)
				entry.IsLandscape = true;

			if (!string.IsNullOrEmpty(senderHost))
			{
				// Keeps the text after the last colon. With no colon, or one at index 0, StationIP
				// stays unset.
				var kp = senderHost.LastIndexOf(":", StringComparison.OrdinalIgnoreCase);
				if (kp > 0)
				{
					entry.StationIP = senderHost.Substring(kp + 1);
				}
			}

			switch (type)
			{
				case "print":
					entry.IsPrinted = true;
					entry.IsCompleted = true;
					entry.Status = DocumentStatusCode.Completed;
					// RemotePrint is false only when "system-job-type" is "printfiles" in any
					// case. A missing value gives null, which differs from "printfiles", so it
					// stays true.
					entry.RemotePrint = GetSafe(attrs, "system-job-type", null)?.ToLowerInvariant() != "printfiles";
					break;
				case "report":
					entry.IsPrinted = true;
					entry.IsCompleted = true;
					entry.Status = DocumentStatusCode.Completed;
					break;
				case "copy":
					entry.IsPrinted = true;
					entry.IsCompleted = true;
					entry.Status = DocumentStatusCode.Completed;
					break;
				case "scan-to-email":
					entry.Destination = GetSafe(attrs, "smtp-recipient-to", null);
					entry.IsPrinted = false;
					entry.IsCompleted = true;
					entry.Status = DocumentStatusCode.Finished;
					entry.Type = "scan";
					break;
				case "scan":
					entry.Destination = GetSafe(attrs, "jba-net-dest-1", null);
					entry.IsPrinted = false;
					entry.IsCompleted = true;
					entry.Status = DocumentStatusCode.Scanned;
					entry.Type = "scan";
					break;
				case "fax-send":
				case "embedded-fax-send":
					entry.Destination = GetSafe(attrs, "fax-destination-phone", null);
					entry.Status = DocumentStatusCode.Finished;
					entry.IsPrinted = false;
					entry.IsCompleted = true;
					entry.Type = "fax";
					break;
				default:
					// Unknown types keep their raw Type string. Their page count is zeroed, so
					// only the status switch below can still change them.
					if (Sioux.IsWarning) Sioux.Warning("JBA extract error. Unknow type " + type);
					entry.Pages = 0; //unknow job
					entry.Status = DocumentStatusCode.Unknown;
					entry.IsPrinted = false;
					entry.IsCompleted = true;
					break;
			}


			// copies only when printed
			if (entry.IsPrinted)
				entry.Copies = StringConverters.ToInt32(GetSafe(attrs, "job-copies-completed", "1"), 1);


			// getting status
			switch (status)
			{
				// Type-based flags stay as they are; only the status becomes Error.
				case "completed-errors":
					entry.Status = DocumentStatusCode.Error;
					break;

				case "deleted":
					// Copies were already read from "job-copies-completed" while IsPrinted was
					// true, so clearing it here leaves that count in place.
					entry.IsPrinted = false;
					entry.IsCompleted = false;
					entry.Status = DocumentStatusCode.Unknown;
					break;

				case "not-completed":
					if (Sioux.IsDebug) Sioux.Debug("Skipping external not completed job " + entry.JobId + " (" + entry.Type + " " + entry.Pages + "p)");
					// Returns null and the entry is discarded, so callers must handle a null
					// result.
					return null;

				// Also reached when the counter fallback found zero sheets and forced this status.
				case "terminated":
					entry.IsPrinted = false;
					entry.IsCompleted = false;
					entry.Status = DocumentStatusCode.Error;
					break;

				case "completed-normal":
					break;

				default:
					// The entry is still returned, with the status set by the type switch.
					if (Sioux.IsWarning) Sioux.Warning("Unknown job-completed-reason " + status + " for JBA job " + entry.JobId + " (" + entry.Type + ")");
					break;
			}

			// duplex
			if (dpx != "0")
				entry.IsDuplex = true;

			// finishing
			if (finished != "none")
			{
				// The raw finishing value is kept. Stapling is inferred from a case-insensitive
				// "stitch" substring.
				entry.Features = finished;
				entry.IsStapled = finished.ToLower().Contains("stitch");
			}

			return entry;
		}

		/// <summary>
		/// Markers that ProcessNewLog looks for around the accounting user value to extract a job
		/// token.
		/// </summary>
		public const string JOB_TOKEN_PREFIX = "#~", JOB_TOKEN_SUFFFIX = "~#";

		public static async Task<int> CleanupJbaJobsList(WatchdocContext context, string queueId, CancellationToken ct)
		{
			int deleted = 0;
			int error = 0;

			// Jobs for a queue are stored in one list under the key queueId + ":jbaJobs".
			IEnumerable<JbaJob> jbaJobs = await context.JsonDbQueues.ListEnumAsync<JbaJob>(queueId + ":jbaJobs", ct).ConfigureAwait(false);
			foreach (var job in jbaJobs)
			{
				// timeout 24h
				if (DateTime.Now.Subtract(job.Date) > TimeSpan.FromHours(24))
				{
					// Age is measured against local DateTime.Now. Jobs older than 24 hours are
					// removed one at a time, matched by Id without regard to case.
					if (Sioux.IsProfile) Sioux.Profile($"Removing job {job.Id} for queue {queueId} : user {job.User}, insertion date {job.Date}");

					// remove job
					var success = await context.JsonDbQueues.ListRemoveAsync<JbaJob>(queueId + ":jbaJobs", job, (j1, j2) => String.Equals(j1.Id, j2.Id, StringComparison.OrdinalIgnoreCase), ct).ConfigureAwait(false);

					// A failed removal is logged and counted in error, but the loop continues with
					// the next job.
					if (!success)
					{
						if (Sioux.IsWarning) Sioux.Warning("Cannot remove JBA job " + job.Id + " for queue " + queueId + ". Some manual cleanup is needed.");
						error++;
					}

					// Incremented for every expired job, whether or not its removal succeeded, so
					// the returned count is expired jobs found.
					deleted++;
				}
			}

			if (Sioux.IsDebug)
			{
				if (deleted > 0 || error > 0)
				{
					Sioux.Debug($"Removed {deleted} JBA job(s) for queue {queueId}. ({error} error(s) occured)");
				}
			}

			return deleted;
		}

		public static HALLogEntry EntryFromApprovalPayload(string payload)
		{
			// Payload
			var payloadDoc = new XmlDocument { XmlResolver = null };
			try
			{
				// The document has no XmlResolver, so loading does not fetch external resources
				// referenced by the payload.
				payloadDoc.LoadXml(payload);
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				// Unparsable XML gives null rather than an exception, so callers must check the
				// result.
				return null;
			}

			// UID, User and Code default to String.Empty here, so the IndexOf calls on User and
			// UID below start from these values.
			HALLogEntry entry = new HALLogEntry {
				SpoolFormat = "XEROX/JBAAPPROVAL",
				UID = payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjobmodel:JobIdentifier/eipjobmodel:JobIdentifierString", String.Empty),
				User = payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjobmodel:JobOriginatingUserName", string.Empty),
				Code = payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:AcctInfo/eipjoblimits:AcctAttrValue", string.Empty),
			};

			if (entry.User.IndexOf('\\') > 0)
			{
				var toks = entry.User.Split(new[] {'\\' }, StringSplitOptions.RemoveEmptyEntries);
				if (toks.Length == 2)
				{
					entry.User = toks[1];
					entry.Domain = toks[0];
				}
			}

			// As in ProcessNewLog, only the text after the first colon becomes JobId. SpoolerId is
			// -1 when that text is not numeric.
			int pos = entry.UID.IndexOf(':');
			entry.JobId = pos > 0 ? entry.UID.Substring(pos + 1) : entry.UID;
			entry.SpoolerSource = null;
			entry.SpoolerId = entry.JobId.ToInt32(-1);
			entry.RemoteJobId = null;

			// Lower-cased so the case labels match any casing. Types not listed fall through with
			// no Type assigned.
			string jobType = payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjobmodel:JobType", string.Empty).ToLowerInvariant();
			switch (jobType)
			{
				case "copy":
					entry.Type = "copy";

					entry.IsDuplex = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:CopyJobEstimation/eipjoblimits:NumberOfDuplexSheets", 0) > 0;
					entry.Pages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:CopyJobEstimation/eipjoblimits:NumberOfOutputSheets", 0);
					entry.LogicalPages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:CopyJobEstimation/eipjoblimits:NumberOfOutputImages", 0);
					var nBw = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:CopyJobEstimation/eipjoblimits:PageSet/eipjoblimits:numOfBWImpressionsThisMedia", 0);
					// Colour count is total images minus black-and-white impressions, for example
					// 10 images with 6 black-and-white gives 4 colour pages.
					entry.ColorPages = entry.LogicalPages - nBw;

					var np = payloadDoc.SelectSingleNode("/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:CopyJobEstimation/eipjoblimits:PageSet/eipjobmodel:MediaCol/eipjobmodel:MediaSize", NS);
					if (np != null)
						entry.Media = FormatFromApprovalPayload(np).Name;

					// In this branch a missing fold or staple tag yields "", which is not "None",
					// so the flag becomes true. The print branch defaults to "None", so a missing
					// tag there gives false.
					entry.IsFolded = !String.Equals(payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:CopyJobEstimation/eipjobmodel:Finishings/eipjobmodel:FoldFinishing", String.Empty), "None", StringComparison.OrdinalIgnoreCase);
					entry.IsStapled = !String.Equals(payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:CopyJobEstimation/eipjobmodel:Finishings/eipjobmodel:StapleFinishing", String.Empty), "None", StringComparison.OrdinalIgnoreCase);

					break;

				case "email":
				case "workflowscanning":
					entry.Type = "scan";

					var sp = payloadDoc.SelectSingleNode("/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:ScanJobEstimation/eipjoblimits:ScanPageSet/eipjobmodel:ImageCol/eipjobmodel:ImageSize", NS);
					if (sp != null)
						entry.Media = FormatFromApprovalPayload(sp).Name;
					// Scans report one count, which is used for both physical and logical pages.
					entry.LogicalPages = entry.Pages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:ScanJobEstimation/eipjoblimits:ScanPageSet/eipjoblimits:ImageCount", 0);
					entry.ColorPages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:ScanJobEstimation/eipjoblimits:ScanPageSet/eipjoblimits:numOfColorImages", 0);
					break;

				case "delayedprint":
				case "print":
				case "reportjob":
				case "printfiles":
					// Only "printfiles" counts as non-remote. The comparison is ordinal, which
					// works because jobType is already lower-case.
					entry.RemotePrint = !String.Equals(jobType, "printfiles", StringComparison.Ordinal);
					entry.Title = payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjobmodel:JobName", String.Empty);
					if (!String.IsNullOrEmpty(entry.Title))
					{
						Renvolia.Watchdoc.HAL.JobType ljt;
						// JobTitleFilter reports a job type from the title through ljt. Unknown
						// falls back to "print"; otherwise the type's keyword is used.
						var jobName = JobTitleFilter.Filter(entry.Title, null, out ljt);
						entry.Type = (ljt == JobType.Unknown) ? "print" : JobTitleFilter.JobTypeToKeyword(ljt);
					}
					else
					{
						// With no job name, the type text itself becomes the title.
						entry.Title = jobType;
						entry.Type = "print";
					}

					// Copies default to 1 when the tag is absent. Other counts default to 0.
					entry.Copies = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjobmodel:Copies", 1);
					entry.Pages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjoblimits:NumberOfOutputSheets", 0);
					entry.LogicalPages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjoblimits:NumberOfOutputImages", 0);
					entry.IsDuplex = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjoblimits:NumberOfDuplexSheets", 0) > 0;
					entry.IsFolded = !String.Equals(payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjobmodel:Finishings/eipjobmodel:FoldFinishing", "None"), "None", StringComparison.OrdinalIgnoreCase);
					entry.IsStapled = !String.Equals(payloadDoc.GetTag(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjobmodel:Finishings/eipjobmodel:StapleFinishing", "None"), "None", StringComparison.OrdinalIgnoreCase);
					var nm = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjoblimits:PageSet/eipjoblimits:numOfBWImpressionsThisMedia", 0);
					entry.ColorPages = entry.LogicalPages - nm;
					var pp = payloadDoc.SelectSingleNode("/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:PrintJobEstimation/eipjoblimits:PageSet/eipjobmodel:MediaCol/eipjobmodel:MediaSize", NS);
					if (pp != null)
						entry.Media = FormatFromApprovalPayload(pp).Name;
					break;

				// Incoming faxes are recorded as print jobs, but no counts or media are read for
				// them.
				case "incomingfax":
				case "internetfaxreceive":
				case "embeddedfaxreceive":
					entry.Type = "print";
					break;

				case "faxsend":
				case "internetfaxsend":
				case "faxsendfrompc":
				case "embeddedfaxsend":
				case "scantofax":
				case "scantoifax":
					entry.Type = "fax";

					var fp = payloadDoc.SelectSingleNode("/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:FaxJobEstimation/eipjoblimits:ScanPageSet/eipjobmodel:ImageCol/eipjobmodel:ImageSize", NS);
					if (fp != null)
						entry.Media = FormatFromApprovalPayload(fp).Name;
					entry.LogicalPages = entry.Pages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:FaxJobEstimation/eipjoblimits:ScanPageSet/eipjoblimits:ImageCount", 0);
					entry.ColorPages = payloadDoc.GetTagInt(NS, "/eipjoblimits:JobApprovalRequestPayload/eipjoblimits:JobEstimationDetails/eipjoblimits:FaxJobEstimation/eipjoblimits:ScanPageSet/eipjoblimits:numOfColorImages", 0);
					break;
			}
			// Runs after the switch, so it applies to every branch, including the ones that never
			// set ColorPages.
			entry.IsColor = entry.ColorPages > 0;

			return entry;
		}


		private static PageFormat FormatFromApprovalPayload(XmlNode node)
		{
			// Dimensions are read from child elements of the node passed in, defaulting to 0.
			var size_x = node.GetTagLong(NS, "eipjobmodel:XDimension", 0L);
			var size_y = node.GetTagLong(NS, "eipjobmodel:YDimension", 0L);

			try
			{
				// Both dimensions are divided by 1000 before lookup, so 210000 by 297000 is passed
				// as 210.0 by 297.0.
				return PageFormat.FromSize(size_x/1000.0, size_y/1000.0);
			}
			catch (Exception)
			{
				if (Sioux.IsDebug) Sioux.Debug(string.Format("Cannot determine paper format ({0}/{1}", size_x, size_y));
			}
			// Reached only when FromSize throws. Callers read .Name directly, so they rely on
			// Empty being non-null.
			return PageFormat.Empty;
		}
	} // public class XeroxJbaHelper
}
