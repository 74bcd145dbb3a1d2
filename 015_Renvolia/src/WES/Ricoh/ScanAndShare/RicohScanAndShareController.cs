/*
 * Serves the HTTP endpoints a multifunction device calls for scan-and-share: login and logout,
 * listing, releasing and deleting held print jobs, card self-registration, posting copy, scan and
 * fax accounting, quotas, billing codes and capability discovery. Before each action,
 * OnBeforeActionAsync resolves the X-DSP-Device-Auth header into Queue and SessionHandler, and
 * every action other than preview and server_capabilities answers 401 when SessionHandler is null.
 * Actions bound to a user decode X-DSP-User-Auth through CheckUserCredentialAsync or LogUser and
 * then hand the real work to the session handler. The X-DSP-Protocol-Version header selects the
 * XML writer for the "dsp" reply and which optional elements are written, with 3.0 and later
 * adding display options, account, price and code sections.
 */
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Ricoh.ScanAndShare
{
	using System;
	using System.Globalization;
	using System.Text;
	using System.Xml;
	using System.IO;
	using System.Collections.Generic;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Linq;

	using Renvolia;
	using Renvolia.Charting;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Injection;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;
	using Renvolia.Payment.Pmv;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.SpoolMonitor.DataSources;
	using Renvolia.Watchdoc.Pricings;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.PDL;
	using Renvolia.Watchdoc.Statistics;
	using Renvolia.FinishingEdition;
	using Renvolia.WES.Models;

	/// <summary>
	/// Queue and SessionHandler are instance state filled by OnBeforeActionAsync before the action
	/// method runs; the XML writers, version constants and Append helpers are static and shared.
	/// </summary>
	public sealed class RicohScanAndShareController : MvcController
	{
		/// <summary>
		/// Static log sink shared by all instances; the calls below check the matching
		/// Is&lt;Level&gt; flag first, so messages are only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", typeof(RicohScanAndShareController).Name);

		/// <summary>
		/// Public constant; CreateHandler takes the mount path as an argument instead of reading
		/// this value.
		/// </summary>
		public const string DefaultApplicationPath = "/dsp/ricoh_ss/";
		/// <summary>
		/// Level passed to every request dump in the actions; OnAfterAction passes
		/// WesTraceLevel.API directly for response dumps.
		/// </summary>
		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		/// <summary>
		/// One writer per protocol version, each emitting a "dsp" root with that version attribute;
		/// OpenRicohBuilder picks among them, so supporting a new version means adding a writer and
		/// a case there.
		/// </summary>
		static readonly CrystalXmlWriter s_writerRicoh10 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"1.0\"", null, true);
		static readonly CrystalXmlWriter s_writerRicoh11 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"1.1\"", null, true);
		static readonly CrystalXmlWriter s_writerRicoh12 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"1.2\"", null, true);
		static readonly CrystalXmlWriter s_writerRicoh20 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"2.0\"", null, true);
		static readonly CrystalXmlWriter s_writerRicoh30 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"3.0\"", null, true);
		static readonly CrystalXmlWriter s_writerRicoh31 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"3.1\"", null, true);
		static readonly CrystalXmlWriter s_writerRicoh32 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"3.2\"", null, true);
		static readonly CrystalXmlWriter s_writerRicoh33 = new CrystalXmlWriter("dsp", null, null, attributes: "version=\"3.3\"", null, true);

		/// <summary>
		/// Built with two components, so their Build is -1: a header of "1.0.0" parses with Build
		/// 0, compares greater than Version10 and is not equal to it, which matters for the ==
		/// Version10 checks in login and the jobs list.
		/// </summary>
		private static readonly Version Version10 = new Version(1, 0);
		private static readonly Version Version11 = new Version(1, 1);
		private static readonly Version Version12 = new Version(1, 2);
		private static readonly Version Version20 = new Version(2, 0);
		private static readonly Version Version30 = new Version(3, 0);
		private static readonly Version Version31 = new Version(3, 1);
		private static readonly Version Version32 = new Version(3, 2);
		private static readonly Version Version33 = new Version(3, 3);

		/// <summary>
		/// Header carrying the device credential; its ID is looked up as a NetPod id to find the
		/// queue.
		/// </summary>
		internal static readonly string DeviceAuthorizationHeaderName = "X-DSP-Device-Auth";
		/// <summary>
		/// Header carrying the user credential, decoded by the same routine as the device header.
		/// </summary>
		internal static readonly string UserAuthorizationHeaderName = "X-DSP-User-Auth";
		/// <summary>
		/// Written back in the matching header on 401 replies, naming the two schemes
		/// TryDecodeAuthenticationHeader accepts.
		/// </summary>
		internal static readonly string SupportedAuthorizationSchemes = "Basic, Plain";

		/// <summary>
		/// The context is required; Contract.NotNull rejects a null one before it is stored.
		/// </summary>
		public RicohScanAndShareController(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc);

			this.Watchdoc = watchdoc;
		}

		/// <summary>
		/// Set by OnBeforeActionAsync from the resolved queue; stays null when the device header is
		/// missing or resolves no queue, which makes most actions answer 401.
		/// </summary>
		public RicohScanAndShareSessionHandler SessionHandler { get; private set; }

		private WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Queue resolved from the device credential in OnBeforeActionAsync, set together with
		/// SessionHandler.
		/// </summary>
		private JobQueue Queue { get; set; }

		/// <summary>
		/// Returns false when the header is absent or empty. The scheme prefix is matched
		/// case-insensitively and must be followed by a space. PLAIN reads the ID and PWD token
		/// attributes: a missing ID throws, an empty ID returns false. BASIC base64-decodes the
		/// remainder as UTF-8 and splits at the first colon, so "user1:p:w" gives id "user1" and
		/// password "p:w"; no colon throws, and invalid base64 makes Convert.FromBase64String throw
		/// FormatException. Any other scheme throws InvalidOperationException.
		/// </summary>
		internal static bool TryDecodeAuthenticationHeader(DspWebRequest request, string headerName, out string id, out string password)
		{
			Contract.NotNull(request);
			Contract.NotNull(headerName);
			// Both outputs start null, so the early false return for a missing header leaves them
			// unset.
			id = password = null;
			var s = request.Headers.GetAsString(headerName);
			if (string.IsNullOrEmpty(s))
			{
				return false;
			}

			if (s.StartsWith("PLAIN ", StringComparison.OrdinalIgnoreCase))
			{
				// PLAIN schema
				id = HttpHeader.GetTokenAttribute(s, "ID");
				password = HttpHeader.GetTokenAttribute(s, "PWD");

				if (id == null)
				{
					throw new ArgumentException("Invalid syntax in Plain mode: ID is missing", "token");
				}
				return !string.IsNullOrEmpty(id);
			}

			if (s.StartsWith("BASIC ", StringComparison.OrdinalIgnoreCase))
			{
				// BASIC schema
				var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(s.Substring("Basic ".Length)));
				int separator = credentials.IndexOf(':');
				if (separator < 0)
				{
					throw new ArgumentException("Invalid syntax in Basic mode: Separator is missing", "token");
				}
				id = credentials.Substring(0, separator);
				password = credentials.Substring(separator + 1);
				return !string.IsNullOrEmpty(id);
			}

			throw new InvalidOperationException("Unrecognized device authentication token");
		}

		/// <summary>
		/// Evaluates the queue's PT_QUEUE_USAGE security profile chain for this token to obtain the
		/// user's effective rights on that queue.
		/// </summary>
		private Persona InternalGetRights(Token token, PrinterQueue queue)
		{
			var chain = queue.GetSecurityProfileChain("PT_QUEUE_USAGE");
			return chain.ComputeUserRights(this.Watchdoc, token, queue, null);
		}

		/// <summary>
		/// Without a user header, required callers get 401 carrying the accepted schemes and
		/// optional callers get null. Only the decoded id is used, to compare with the connected
		/// user; the token returned is the session's UserToken as it stands after any session end.
		/// </summary>
		private async Task<Token> CheckUserCredentialAsync(JobQueue queue, bool required, RicohScanAndShareSessionHandler session)
		{
			string id;
			string passwd;
			if (!TryDecodeAuthenticationHeader(this.Request, UserAuthorizationHeaderName, out id, out passwd))
			{
				if (required)
				{
					this.Response.Headers.Set(UserAuthorizationHeaderName, SupportedAuthorizationSchemes);
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "User identity is missing");
				}
				else
				{
					return null;
				}
			}

			// Ids are compared case-insensitively; a different id than the connected user ends
			// that user's session before the token is read.
			if (session.IsUserConnected && !string.Equals(session.UserId, id, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("User " + session.UserId + " will be disconnected by user " + id);
				}
				await session.EndCurrentSessionAsync(this.Cancellation);
			}

			return session.UserToken;
		}

		/// <summary>
		/// Authenticates a user for the session and returns their token, throwing
		/// DspRequestAbortException with 401 on every refusal. Card login is chosen when
		/// X-DSP-Connection-Mode is "card", or when the instance allows cards and the protocol is
		/// below 3.0; otherwise keyboard login uses the instance's KeyboardMode. Secret mode
		/// resolves an anonymous queue token from the secret alone. fromAccounting turns loginpwd
		/// into login, since the accounting action passes no secret.
		/// </summary>
		private async Task<Token> LogUser(RicohScanAndShareSessionHandler session, string login, string secret, CancellationToken ct, bool fromAccounting=false)
		{
			if (session == null)
			{
				throw new InvalidOperationException("Session can't be null");
			}

			// Only both empty is refused; a login alone, as accounting sends, or a secret alone,
			// as secret mode needs, passes.
			if (string.IsNullOrEmpty(login) && string.IsNullOrEmpty(secret))
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Login and secret can't be null at the same time");
			}

			ct.ThrowIfCancellationRequested();

			// Defaults to empty, so a missing header compares unequal to both "card" and
			// "username".
			string connectionMode = this.Request.Headers.GetAsString("X-DSP-Connection-Mode", string.Empty);

			bool fromUsername = string.Equals(connectionMode, "username", StringComparison.OrdinalIgnoreCase);

			Token userToken;
			System.Version supportedVersion = GetSupportedVersion(this.Request);

			LoginMode logMode;

			// Example: a 2.0 device sending no connection mode to an instance with card login
			// enabled takes the card path, while the same device at 3.0 needs an explicit "card"
			// mode to do so.
			if (string.Equals(connectionMode, "card", StringComparison.OrdinalIgnoreCase) || (session.WesInstance.AuthCardEnabled && supportedVersion < Version30))
			{
				if (!session.WesInstance.AuthCardEnabled)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("trying to login with card while card login is disabled on queue " + session.QueueId);
					}
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, $"Wrong Authentication type : card login is disabled");
				}

				logMode = LoginMode.card;

				// With a card format configured, the raw card number is converted and only the
				// first tuple item, the card id, becomes the login.
				string CardFormat = session.WesInstance.CardFormat;
				if (!string.IsNullOrEmpty(CardFormat))
				{
					string login_before = login;

					login = AuthManager.ConvertCardNumberToCardId(login, CardFormat).Item1;

					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Aplying card format : before={login_before}, after={login}.");
					}
				}
			}
			else
			{
				if (!session.WesInstance.AuthKeybEnabled)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("trying to login with keyboard while keyboard login is disabled on queue " + session.QueueId);
					}
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, $"Wrong Authentication type : keyboard login is disabled");
				}

				// KeyboardMode is parsed case-insensitively into LoginMode; an unparsable value
				// refuses the login instead of falling back to a default mode.
				if (!Enum.TryParse(session.WesInstance.KeyboardMode, true, out logMode))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Unable to parse login mode from instance " + session.WesInstance.Id);
					}
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Unknown authentication type");
				}
			}

			// Secret mode needs a non-empty secret and bypasses TryLoginUser entirely.
			if (logMode == LoginMode.secret)
			{
				if (string.IsNullOrEmpty(secret))
				{
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Secret can't be null in the SECRET mode");
				}

				return await session.GetAnonymousTokenForThisQueue(secret, ct);
			}

			if (logMode == LoginMode.loginpwd && fromAccounting)
			{
				logMode = LoginMode.login;
			}

			UserLoginResult result = await session.TryLoginUser(logMode, login, secret, null, this.Request.RemoteAddress, ct);

			// On failure a second attempt is made only when the connection mode is "username" and
			// X-DSP-Username is present: that name is tried in plain login mode without a secret,
			// and its token is returned if it succeeds. Otherwise 401 is thrown with the accepted
			// schemes.
			if (!result.IsSuccess(out userToken, out string error))
			{
				string originalUserName = this.Request.Headers.GetAsString("X-DSP-Username");

				bool failed = !fromUsername || string.IsNullOrEmpty(originalUserName);
				if (!failed)
				{
					var retry = await session.TryLoginUser(LoginMode.login, originalUserName, null, null, this.Request.RemoteAddress, ct);
					failed = !retry.IsSuccess(out userToken, out error);
				}

				if (failed)
				{
					this.Response.Headers.Set(UserAuthorizationHeaderName, SupportedAuthorizationSchemes);
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "User identity is invalid");
				}
			}

			return userToken;
		}

		/// <summary>
		/// A missing or empty header means 1.0. Otherwise System.Version.TryParse must succeed,
		/// which needs two to four numeric parts, so "3" alone aborts with 400. No range check
		/// happens here: "9.0" parses and is only rejected by OpenRicohBuilder when a reply is
		/// built.
		/// </summary>
		private Version GetSupportedVersion(DspWebRequest request)
		{
			var str = request.Headers["X-DSP-Protocol-Version"];
			if (string.IsNullOrEmpty(str))
			{
				return Version10;
			}

			Version version;
			if (!System.Version.TryParse(str, out version))
			{
				throw new DspRequestAbortException(HttpStatusCode.BadRequest, "Malformed DSP version");
			}

			return version;
		}

		/// <summary>
		/// Same parsing as GetSupportedVersion plus a floor: a 1.1 device calling with
		/// minimumRequired 3.0 gets 400 naming 3.0.
		/// </summary>
		private Version CheckSupportedVersion(DspWebRequest request, Version minimumRequired)
		{
			var version = GetSupportedVersion(request);
			if (version < minimumRequired)
			{
				throw new DspRequestAbortException(HttpStatusCode.BadRequest, "This method is only available for version " + minimumRequired + " or later");
			}

			return version;
		}

		/// <summary>
		/// Resolves the device header into its queue. The id is first looked up as a NetPod id;
		/// when that finds nothing or a proxy queue and cluster proxy support is present, the id is
		/// mapped to a local queue id and fetched through the proxy manager. A missing header or
		/// unresolved queue gives 401 when required and null otherwise; a disabled queue gives 403
		/// only when required.
		/// </summary>
		private async Task<JobQueue> CheckDeviceCredential(bool required)
		{
			string queueId;
			string password;
			if (!TryDecodeAuthenticationHeader(this.Request, DeviceAuthorizationHeaderName, out queueId, out password))
			{
				if (required)
				{
					this.Response.Headers.Set(DeviceAuthorizationHeaderName, SupportedAuthorizationSchemes);
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Device identity is missing");
				}
				else
				{
					return null;
				}
			}

			var queue = this.Watchdoc.GetQueueByNetPodId(queueId, false);
			if (queue == null || queue.Type == QueueType.Proxy)
			{
				if (this.Watchdoc.ClusterManager.ProxyQueueManager != null && this.Watchdoc.JsonDbQueues != null)
				{
					// A null mapping leaves queue as found above, possibly the proxy queue;
					// otherwise Item2 of the result replaces queue, even when it is null.
					var localQueueId = this.Watchdoc.ClusterManager.ProxyQueueManager.MapBoxIdToQueueId(queueId);
					if (localQueueId != null)
					{
						var tmp = await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(localQueueId, this.Cancellation).ConfigureAwait(false);
						queue = tmp.Item2;
					}
				}
			}

			if (queue == null)
			{
				if (required)
				{
					this.Response.Headers.Set(DeviceAuthorizationHeaderName, SupportedAuthorizationSchemes);
					throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Device identity is invalid");
				}
				else
				{
					return null;
				}
			}

			// Disabled queues are refused only for required callers; OnBeforeActionAsync passes
			// false, so it still attaches a disabled queue.
			if (!queue.IsEnabled && required)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Queue " + queue.Id + " is disabled. Please review the configuration.");
				}
				throw new DspRequestAbortException(HttpStatusCode.Forbidden, "Device is disabled");
			}

			if (queue == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Queue " + queue.Id + " is not a JobQueue. Please review the configuration.");
				}
				throw new DspRequestAbortException(HttpStatusCode.Forbidden, "Device type is invalid");
			}

			return queue;
		}

		/// <summary>
		/// Computes the persona and, when required, demands the "access" right; a refusal is
		/// audited with the right's value and answered 403. With required false the persona is
		/// returned whatever it holds.
		/// </summary>
		private Persona CheckUserRights(Token token, JobQueue queue, bool required)
		{
			var persona = InternalGetRights(token, queue);

			if (required && !persona.HasRight("access"))
			{
				if (Sioux.IsAudit)
				{
					Sioux.Audit(String.Format("Access to device {0} was denied to {1} : {2}", queue.Id, token, persona.GetRight("access")), true);
				}
				throw new DspRequestAbortException(HttpStatusCode.Forbidden, "User does not have access to this device");
			}

			return persona;
		}

		/// <summary>
		/// Per-paper-size accumulator for the pre-3.0 accounting path: F1 and F2 sum the counts of
		/// items whose face attribute is 1 or anything else, C1 and C2 the same counts for colour
		/// items, plus total byte size and the paper size last applied.
		/// </summary>
		public class AccountingJob
		{
			public int F1;
			public int F2;
			public int C1;
			public int C2;
			public long ByteSize;
			public PaperSize Media;
		}

		/// <summary>
		/// Numeric codes read from papersize attributes after a seven-bit mask and written back in
		/// price elements. Explicit assignments leave gaps, so an unlisted number still casts, and
		/// its ToString gives the digits, e.g. 30 is logged as "30" in Media.
		/// </summary>
		public enum PaperSize
		{
			Not_Specified = 0,
			A0,
			A1,
			A2,
			A3,
			A4,
			A5,
			A6,
			A7,
			B0,
			B1,
			B2,
			B3,
			B4,
			B5,
			B6,
			B7,
			Double_postal_card,
			Postal_card,
			Line_slider_1,
			Line_slider_2,
			Library_card_1,
			Library_card_2,
			Transfer_form_BA,
			Invoice,
			F_267x388,
			SRA3,
			SRA4,
			Free_Size = 31,
			F_11x17_DLT,
			F_11x14,
			F_10x15,
			F_10x14,
			F_8_5x14_LG,
			F_8_5x13_Foolscape,
			F_8_5x11_LT,
			F_8_25x14_LT,
			F_8_25x13_Folio,
			F_8x13,
			F_8x10_5,
			F_8x10_UK,
			F_5_5x8_5_HLT,
			F_7_25x10_5_Exective,
			F_17x22,
			F_12x18,
			F_12x14_5,
			F_11x15,
			F_9_5x11,
			F_8_5x12,
			F_13x19,
			F_13x19_2,
			F_13x18,
			F_8_KAI = 66,
			F_16_KAI,
			F_12_6x18_5 = 70,
			F_12_6x19_2,
			No10_Com10 = 80,
			No7_Monarch = 81,
			C5 = 83,
			C6 = 84,
			DL = 85,
			Rollpaper_841mm = 97,
			Rollpaper_594mm,
			Rollpaper_420mm,
			Rollpaper_297mm,
			Rollpaper_210mm,
			Rollpaper_660mm,
			Rollpaper_440mm,
			Rollpaper_880mm,
			Rollpaper_800mm,
			Rollpaper_728mm,
			Rollpaper_515mm,
			Rollpaper_364mm,
			Rollpaper_257mm,
			Rollpaper_182mm,
			Rollpaper_625mm,
			Envelope_Western_120x235,
			Envelope_Western_105x235 = 114,
			Envelope_Long_120x235,
			Envelope_Long_90x205,
			Envelope_Square_240x332 = 119,
			F_226x310 = 121,
			F_310x432
		}

		/// <summary>
		/// Cast directly from the paperkind attribute and stored by name in the entry's Paper
		/// field; an unlisted number is stored as its digits.
		/// </summary>
		public enum PaperKind
		{
			No_Type = 0,
			Regular = 1,
			Recycled,
			Special,
			Tracing,
			OHP,
			Preprinted,
			Bond,
			Card,
			Thick,
			Printed,
			Letterhead,
			Punched,
			Tab,
			Color,
			Regular_backside,
			Thick_backside,
			Thin,
			Slick,
			Backing,
			Color2,
			Coated,
			Slickfilm,
			Postal,
			Inkjet_PostalCard,
			Envelope,
			Yellow,
			Green,
			Blue,
			Purple,
			Ivory,
			Orange,
			Pink,
			Red,
			Gray,
			Film,
			Thick2,
			High_grade_regular,
			Photo,
			Thick3,
			Special2,
			Special3,
			Thick2_backside,
			Thick3_backside,
			Middle_thick,
			Middle_thick_backside,
			Customized1,
			Customized2,
			Customized3,
			Customized4,
			Customized5,
			Customized6,
			Customized7,
			Customized8,
		}

		/// <summary>
		/// Builds one completed, non-duplex log entry for a bucket. Pages is F1 + F2, LogicalPages
		/// is F1 and colour pages are C1 + C2. IsPrinted is true only for Completed status, so sent
		/// scans and faxes are logged as not printed; Media stays null for Not_Specified.
		/// </summary>
		private static HALLogEntry CreateScanOrFaxJob(JobQueue queue, String login, AccountingJob job, String type, String code, DateTime date, DocumentStatusCode status, PaperKind paperKind, ref int jobIdCounter)
		{
			// Post-increment: the entry takes the current value and the caller's counter moves on,
			// keeping ids distinct within one accounting request.
			var jobId = jobIdCounter++;
			return new HALLogEntry()
			{
				SpoolFormat = "WES/RICOH_SAS",
				JobId = jobId.ToString(),
				SpoolerSource = null,
				SpoolerId = jobId,
				RemoteJobId = null,
				Type = type,
				Code = !String.IsNullOrEmpty(code) ? code : null,
				ColorPages = job.C1 + job.C2,
				IsColor = (job.C1 + job.C2) > 0,
				Copies = 1,
				Date = date,
				DateUnblocked = date,
				IsDuplex = false,
				IsPrinted = (status == DocumentStatusCode.Completed),
				IsCompleted = true,
				LogicalPages = job.F1,
				LoginTrusted = true,
				Media = (0 != job.Media ? job.Media.ToString() : null),
				Operation = date,
				Pages = job.F1 + job.F2,
				Paper = paperKind.ToString(),
				Queue = queue.Id,
				Printer = queue.Name,
				Status = status,
				User = login,
				Size = job.ByteSize,
				Station = queue.Name,
				StationIP = queue.IpAddress,
			};
		}

		/// <summary>
		/// Turns the buckets of one group, sharing a type and billing code, into log entries
		/// appended to entries. Copy types split each bucket into a simplex entry of F1 − F2 pages
		/// and a duplex entry of F2 sheets; scan and fax types give one entry per bucket with their
		/// send status. The type is compared upper-cased; an unlisted type or an empty dictionary
		/// adds nothing.
		/// </summary>
		private static void CreateHALJob(JobQueue queue, String login, IDictionary<PaperSize, AccountingJob> hashjobs, String jobType, String code, DateTime date, PaperKind pk, bool stappled, ref int jobIdCounter, IList<HALLogEntry> entries)
		{
			switch (jobType.ToUpperInvariant())
			{
				case "STDCOPY":
				case "COPY":
					foreach (var hashjob in hashjobs.Values)
					{
						// Example: F1=10, F2=4, C1=3, C2=1 gives a simplex entry of 6 pages with
						// min(6, 3) = 3 colour pages, and a duplex entry of 4 sheets and 8 logical
						// pages with 1 + (3 − 3) = 1 colour page. A zero difference skips the
						// simplex entry.
						var simplexPages = hashjob.F1 - hashjob.F2;
						if (simplexPages != 0)
						{
							var jobId = jobIdCounter++;
							entries.Add(new HALLogEntry()
							{
								SpoolFormat = "WES/RICOH_SAS",
								JobId = jobId.ToString(),
								SpoolerSource = null,
								SpoolerId = jobId,
								RemoteJobId = null,
								Type = "copy",
								Code = !String.IsNullOrEmpty(code) ? code : null,
								ColorPages = simplexPages <= hashjob.C1 ? simplexPages : hashjob.C1,
								IsColor = (simplexPages <= hashjob.C1) ? (simplexPages > 0) : (hashjob.C1 > 0),
								Copies = 1,
								Date = date,
								DateUnblocked = date,
								IsDuplex = false,
								IsPrinted = true,
								IsCompleted = true,
								IsStapled = stappled,
								LogicalPages = simplexPages,
								LoginTrusted = true,
								Media = (0 != hashjob.Media ? hashjob.Media.ToString() : null),
								Operation = date,
								Pages = simplexPages,
								Paper = pk.ToString(),
								Queue = queue.Id,
								Printer = queue.Name,
								Status = DocumentStatusCode.Completed,
								User = login,
								Station = queue.Name,
								StationIP = queue.IpAddress
							});
						}

						// Colour face-1 pages not spent on the simplex entry move to the duplex
						// entry: F1=5, F2=3, C1=4, C2=0 gives 2 simplex pages, both colour, and
						// duplex colour 0 + (4 − 2) = 2.
						if (hashjob.F2 != 0)
						{
							var jobId = jobIdCounter++;
							entries.Add(new HALLogEntry()
							{
								SpoolFormat = "WES/RICOH_SAS",
								JobId = jobId.ToString(),
								SpoolerSource = null,
								SpoolerId = jobId,
								RemoteJobId = null,
								Type = "copy",
								Code = !String.IsNullOrEmpty(code) ? code : null,
								ColorPages = hashjob.C2 + (hashjob.C1 - ((simplexPages <= hashjob.C1) ? simplexPages : hashjob.C1)),
								Copies = 1,
								Date = date,
								DateUnblocked = date,
								IsColor = ((hashjob.C2 + (hashjob.C1 - ((simplexPages <= hashjob.C1) ? simplexPages : hashjob.C1))) > 0),
								IsDuplex = true,
								IsPrinted = true,
								IsCompleted = true,
								IsStapled = stappled,
								LogicalPages = hashjob.F2 * 2,
								LoginTrusted = true,
								Media = (0 != hashjob.Media ? hashjob.Media.ToString() : null),
								Operation = date,
								Pages = hashjob.F2,
								Paper = pk.ToString(),
								Queue = queue.Id,
								Printer = queue.Name,
								Status = DocumentStatusCode.Completed,
								User = login,
								Station = queue.Name,
								StationIP = queue.IpAddress
							});
						}
					}
					break;
				// Standard scans and scans to a folder are logged with SentAsScan status.
				case "STDSCAN":
				case "SCAN2FOLDER":
					foreach (var hashjob in hashjobs.Values)
					{
						entries.Add(CreateScanOrFaxJob(queue, login, hashjob, "scan", code, date, DocumentStatusCode.SentAsScan, pk, ref jobIdCounter));
					}
					break;
				// Both spellings of scan-to-mail are logged with SentAsEmail status.
				case "SCAN2EMAIL":
				case "SCAN2MAIL":
					foreach (var hashjob in hashjobs.Values)
					{
						entries.Add(CreateScanOrFaxJob(queue, login, hashjob, "scan", code, date, DocumentStatusCode.SentAsEmail, pk, ref jobIdCounter));
					}
					break;
				// Fax sending, including to a fax server, is logged as type fax with SentAsEmail
				// status.
				case "STDFAXSENDING":
				case "SCANTOFAXSERVER":
				case "SCAN2FAXSERVER":
					foreach (var hashjob in hashjobs.Values)
					{
						entries.Add(CreateScanOrFaxJob(queue, login, hashjob, "fax", code, date, DocumentStatusCode.SentAsEmail, pk, ref jobIdCounter));
					}
					break;
				// Received faxes are logged Completed, which makes CreateScanOrFaxJob mark them
				// printed.
				case "STDFAXRECEIVING":
					foreach (var hashjob in hashjobs.Values)
					{
						entries.Add(CreateScanOrFaxJob(queue, login, hashjob, "fax", code, date, DocumentStatusCode.Completed, pk, ref jobIdCounter));
					}
					break;
			}
		}

		/// <summary>
		/// Checks that the queue's device session handler exists, is the scan-and-share kind and
		/// has a WES instance, answering 500 with a distinct message for each failure.
		/// OnBeforeActionAsync calls it, so a misconfigured queue fails every request carrying a
		/// resolvable device header.
		/// </summary>
		private static RicohScanAndShareSessionHandler GetSession(JobQueue queue)
		{
			var session = queue.DeviceSessionHandler;
			if (session == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.InternalServerError, "Invalid configuration. DSP not enabled.");
			}

			var ssHandler = session as RicohScanAndShareSessionHandler;
			if (ssHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.InternalServerError, "Invalid configuration. Wrong type of DSP.");
			}

			if (ssHandler.WesInstance == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.InternalServerError, "Invalid configuration. Missing NetPodProfile.");
			}

			return ssHandler;
		}

		/// <summary>
		/// Picks the writer whose version attribute matches the request, falling back to the
		/// highest writer of the same major for unknown minors: 1.5 uses 1.2, any 2.x uses 2.0, 3.7
		/// uses 3.3. Other majors, such as 0.9 or 4.0, throw NotSupportedException.
		/// </summary>
		private static CrystalXmlBuilder OpenRicohBuilder(Version version)
		{
			if (version.Major == 1)
			{
				switch (version.Minor)
				{
					case 0:
						return s_writerRicoh10.OpenBuilder();
					case 1:
						return s_writerRicoh11.OpenBuilder();
					case 2:
						return s_writerRicoh12.OpenBuilder();
					default:
						return s_writerRicoh12.OpenBuilder();
				}
			}
			else if (version.Major == 2)
			{
				switch (version.Minor)
				{
					default:
						return s_writerRicoh20.OpenBuilder();
				}
			}
			else if (version.Major == 3)
			{
				switch (version.Minor)
				{
					case 0:
						return s_writerRicoh30.OpenBuilder();
					case 1:
						return s_writerRicoh31.OpenBuilder();
					case 2:
						return s_writerRicoh32.OpenBuilder();
					case 3:
						return s_writerRicoh33.OpenBuilder();
					default:
						return s_writerRicoh33.OpenBuilder();
				}
			}
			else
			{
				throw new NotSupportedException($"Version {version} not supported");
			}
		}

		/// <summary>
		/// Bounds advertised by server_capabilities; GetSupportedVersion does not check requests
		/// against them.
		/// </summary>
		private static Version MinSupportedVersion => Version10;

		private static Version MaxSupportedVersion => Version30;

		/// <summary>
		/// Paper sizes priced by AppendPriceInfo, written in this order.
		/// </summary>
		private static readonly PaperSize[] m_paperSizes = new[] { PaperSize.A3, PaperSize.A4, PaperSize.A5 };

		/// <summary>
		/// Combines the price with PriceFactor through Multiply, rounds to PricePrecision decimals
		/// away from zero and formats with the invariant culture, so the decimal separator is a dot
		/// whatever the server locale.
		/// </summary>
		internal static string FormatPrice(PricingManager pricings, double price)
		{
			return Math.Round(price.Multiply(pricings.PriceFactor), pricings.PricePrecision, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Writes nothing below 3.0. Otherwise writes the session's display format and, when
		/// billing codes are on and a data source exists, both entering modes with the same value:
		/// 1 (EnterOnly) for a FreeText source, 5 (EnterOnly | SerachOnly) for any other kind.
		/// </summary>
		internal static void AppendDisplayOptions(RicohScanAndShareSessionHandler session, CrystalXmlBuilder builder, Version version)
		{
			if (version >= Version30)
			{
				builder.Write("<displayoptions", 1);
				builder.WriteAttribute("format", session.DisplayOptions);
				if (session.BillingCodesEnabled)
				{
					if (session.DataSourceWrapper?.DataSource != null)
					{
						builder.WriteAttribute("authenteringmode", session.DataSourceWrapper?.DataSource.Kind == DataSourceKind.FreeText ? (int)CodesEnterMethod.EnterOnly : (int)(CodesEnterMethod.EnterOnly | CodesEnterMethod.SerachOnly));
						builder.WriteAttribute("printenteringmode", session.DataSourceWrapper?.DataSource.Kind == DataSourceKind.FreeText ? (int)CodesEnterMethod.EnterOnly : (int)(CodesEnterMethod.EnterOnly | CodesEnterMethod.SerachOnly));
					}
				}
				builder.WriteLine("/>");
			}
		}

		/// <summary>
		/// Writes nothing below 3.0. With quotas on, the account is found through a one-page A4
		/// mono copy job for the token, refreshed, and written with its balance, limit, mode and
		/// check flag; when no account is found or quotas are off, a fixed placeholder account is
		/// written.
		/// </summary>
		internal static void AppendQuotaInfo(RicohScanAndShareSessionHandler session, CrystalXmlBuilder builder, Version version, Token token)
		{
			if (version >= Version30)
			{
				if (session.QuotaEnabled)
				{
					var job = new ExternalJob(session.Queue, HALLogEntry.CopyJob(false, false, "A4"), token);
					var account = session.GetUserPMV(job, token, 0);
					if (account != null)
					{
						account.Refresh();

						var pricings = session.Context.Pricings;
						// Rounded away from zero after scaling: value 2.5 with PriceFactor 1 and
						// PricePrecision 0 gives 3, and −2.5 gives −3.
						double accountValue = Math.Round(account.Value * pricings.PriceFactor, pricings.PricePrecision, MidpointRounding.AwayFromZero);

						// A zero or negative balance is replaced by the instance's
						// SmallAmountToSend when SendSmallInsteadNegativeAmount is set.
						if (accountValue <= 0)
						{
							RicohWesInstance instance = session.WesInstance as RicohWesInstance;
							if (instance.SendSmallInsteadNegativeAmount)
							{
								accountValue = instance.SmallAmountToSend;
							}
						}

						builder.Write("<account", 1);
						builder.WriteAttribute("amount", accountValue.ToString(CultureInfo.InvariantCulture));
						// Accounting accounts report quota plus margin, scaled and rounded like
						// the amount, or 999999 without a quota, and use mode ADD; other accounts
						// report the negated margin as limit and use SUB.
						if (account.IsAccounting)
						{
							builder.WriteAttribute("limit", account.HasQuota ? Math.Round((account.Quota + account.Margin) * pricings.PriceFactor, pricings.PricePrecision, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) : "999999");
						}
						else
						{
							builder.WriteAttribute("limit", -account.Margin);
						}
						builder.WriteAttribute("mode", account.IsAccounting ? "ADD" : "SUB");
						// check is true for non-accounting accounts, and for accounting ones only
						// when Remaining is not double.MaxValue, while quotas are enabled.
						builder.WriteAttribute("check", (!account.IsAccounting || account.Remaining != double.MaxValue) && session.QuotaEnabled);
						builder.WriteLine("/>");
					}
					else
					{
						// No account found: a placeholder with amount 9999, limit 0, mode ADD and
						// check off is written, the same as when quotas are disabled.
						builder.Write("<account", 1);
						builder.WriteAttribute("amount", "9999");
						builder.WriteAttribute("limit", "0");
						builder.WriteAttribute("mode", "ADD");
						builder.WriteAttribute("check", false);
						builder.WriteLine("/>");
					}
				}
				else
				{
					builder.Write("<account", 1);
					builder.WriteAttribute("amount", "9999");
					builder.WriteAttribute("limit", "0");
					builder.WriteAttribute("mode", "ADD");
					builder.WriteAttribute("check", false);
					builder.WriteLine("/>");
				}
			}
		}

		/// <summary>
		/// Writes one std&lt;type&gt; section (stdcopy, stdscan or stdfax) with prices for A3, A4
		/// and A5 from the scheme for that job type; any type other than Scan and Fax uses the copy
		/// scheme. It has no version check of its own; AppendPricesInfo applies one.
		/// </summary>
		internal static void AppendPriceInfo(RicohScanAndShareSessionHandler session, CrystalXmlBuilder builder, Version version, JobType jobType)
		{
			PricingScheme pricing;

			switch (jobType)
			{
				case JobType.Scan:
					pricing = session.ScanScheme;
					break;
				case JobType.Fax:
					pricing = session.FaxScheme;
					break;
				default:
					pricing = session.CopyScheme;
					break;
			}

			string t = jobType.ToString().ToLowerInvariant();

			builder.WriteLine("<std" + t + ">", 2);

			var pric = session.Context.Pricings;

			// Example for A4, enum value 5: a price element with papersize 5, one with 133 (5 +
			// 128) and one with papersize unknown; A3 gives 4 and 132, A5 gives 6 and 134.
			foreach (var p in m_paperSizes)
			{
				var format = PageFormat.FromName(p.ToString());

				string simplexBWPrice;
				string simplexColPrice;
				string duplexBWPrice;
				string duplexColPrice;

				// Real prices need both a scheme for this job type and quotas on; otherwise all
				// four prices are "0".
				if (pricing != null && session.QuotaEnabled)
				{
					// The two flags after the format are colour then duplex, so (false, true)
					// yields the mono duplex price.
					simplexBWPrice = FormatPrice(pric, pricing.EvaluateOnePage(format, false, false));
					duplexBWPrice = FormatPrice(pric, pricing.EvaluateOnePage(format, false, true));
					simplexColPrice = FormatPrice(pric, pricing.EvaluateOnePage(format, true, false));
					duplexColPrice = FormatPrice(pric, pricing.EvaluateOnePage(format, true, true));
				}
				else
				{
					string price = "0";
					duplexColPrice = price;
					duplexBWPrice = price;
					simplexColPrice = price;
					simplexBWPrice = price;
				}

				builder.Write("<price", 3);
				builder.WriteAttribute("papersize", (int)p);
				builder.WriteAttribute("duplexbwprice", duplexBWPrice);
				builder.WriteAttribute("simplexbwprice", simplexBWPrice);
				builder.WriteAttribute("duplexcolprice", duplexColPrice);
				builder.WriteAttribute("simplexcolprice", simplexColPrice);
				builder.WriteLine("/>");

				builder.Write("<price", 3);
				builder.WriteAttribute("papersize", (int)p + 128);
				builder.WriteAttribute("duplexbwprice", duplexBWPrice);
				builder.WriteAttribute("simplexbwprice", simplexBWPrice);
				builder.WriteAttribute("duplexcolprice", duplexColPrice);
				builder.WriteAttribute("simplexcolprice", simplexColPrice);
				builder.WriteLine("/>");

				if (format.Name == "A4")
				{
					//Adding unknown papersize, because sometimes it happens that the price isn't shown...
					builder.Write("<price", 3);
					builder.WriteAttribute("papersize", "unknown");
					builder.WriteAttribute("duplexbwprice", duplexBWPrice);
					builder.WriteAttribute("simplexbwprice", simplexBWPrice);
					builder.WriteAttribute("duplexcolprice", duplexColPrice);
					builder.WriteAttribute("simplexcolprice", simplexColPrice);
					builder.WriteLine("/>");
				}
			}

			builder.WriteLine("</std" + t + ">", 2);
		}

		/// <summary>
		/// Writes the prices block only for 3.0+ with quotas on, with sections for copy, scan and
		/// fax in that order.
		/// </summary>
		internal static void AppendPricesInfo(RicohScanAndShareSessionHandler session, CrystalXmlBuilder builder, Version version)
		{
			if (version >= Version30 && session.QuotaEnabled)
			{
				builder.WriteLine("<prices>", 1);
				AppendPriceInfo(session, builder, version, JobType.Copy);
				AppendPriceInfo(session, builder, version, JobType.Scan);
				AppendPriceInfo(session, builder, version, JobType.Fax);
				builder.WriteLine("</prices>", 1);
			}
		}

		/// <summary>
		/// For 3.0+ writes the code definition and code options. With billing codes off, only
		/// options turning checking, prompting and print mode off are written. Otherwise the data
		/// source's id, name, code count and a default code are written, and prompting and checking
		/// depend on how many codes a per-user list holds for the session's user. Cancellation is
		/// checked once at entry.
		/// </summary>
		private static async Task AppendCodesInfo(RicohScanAndShareSessionHandler session, CrystalXmlBuilder builder, Version version, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			if (version >= Version30)
			{
				//Append codes info
				if (!session.BillingCodesEnabled)
				{
					builder.Write("<codeoptions", 1);
					builder.WriteAttribute("checkcode", false);
					builder.WriteAttribute("codeauthenabled", false);
					builder.WriteAttribute("codeprintmode", "none");
					builder.WriteLine("/>");
				}
				else
				{
					// Defaults kept for non-list sources and for lists with several codes: prompt,
					// check, session print mode and no default code.
					int count = 0;
					string defaultCode = "";
					bool checkCode = true;
					bool shouldPrompt = true;
					string mode = "session";

					var dataSource = session.DataSourceWrapper?.DataSource;
					if (dataSource.Kind == DataSourceKind.List)
					{
						if (dataSource.CanFilterCodesPerUser)
						{
							// A per-user list with exactly one code makes it the default and turns
							// prompting off; with none, checking and prompting are off and the
							// print mode becomes none; with several, the user's directory code
							// becomes the default only if the source accepts it for the user view.
							var codesList = await session.GetUserCodesList(session.UserToken, 0, 95, ct);
							count = codesList.totalCount;
							if (count == 1)
							{
								var code = codesList.codeList.FirstOrDefault();

								if (code != null)
								{
									defaultCode = code.Value;
									shouldPrompt = false;
								}
							}
							else if (count == 0)
							{
								shouldPrompt = false;
								checkCode = false;
								mode = "none";
							}
							else if (session.UserToken.Code != null && session.UserToken.Code != string.Empty)
							{
								if (dataSource.IsValid(session.UserToken.Code, session.DataSourceWrapper?.UserView))
								{
									if (Sioux.IsDebug)
									{
										Sioux.Debug("The user's directory code " + session.UserToken.Code + " is valid.");
									}
									defaultCode = session.UserToken.Code;
								}
								else
								{
									if (Sioux.IsDebug)
									{
										Sioux.Debug("The user's directory code " + session.UserToken.Code + " is not valid.");
									}
								}
							}
						}
						else
						{
							// Lists not filtered per user report their total count for the
							// session's code options.
							IListableDataSource listableSource = dataSource as IListableDataSource;
							count = listableSource.CountCodes(session.CodesOptions, null);
						}
					}

					builder.WriteLine("<codedefinitions>", 1);
					builder.Write("<codedefinition", 2);
					builder.WriteAttribute("id", dataSource.Id);
					builder.WriteAttribute("type", "simple");
					builder.WriteAttribute("label", dataSource.Name);
					builder.WriteAttribute("count", count);
					builder.WriteAttribute("defaultcodeid", defaultCode);
					builder.WriteLine("/>");
					builder.WriteLine("</codedefinitions>", 1);

					// <session checkcode="1" codeauthenabled="1" codeprintmode="session" />
					//Previously, "session-or-card" value were used, but it did not simply exist, so now, even if we cannot prompt the user for this value, because this value can be ignored depending on
					//the BillingCodeMode of the queue, we just revert to "session" value.

					builder.Write("<codeoptions", 1);
					builder.WriteAttribute("checkcode", checkCode);
					builder.WriteAttribute("codeauthenabled", shouldPrompt);
					builder.WriteAttribute("codeprintmode", mode);
					builder.WriteLine("/>");
				}
			}
		}

		/// <summary>
		/// Bit flags written by AppendDisplayOptions as integers; EnterAndSearch is 1 | 4 = 5.
		/// </summary>
		public enum CodesEnterMethod
		{
			EnterOnly = 1,
			SerachOnly = 4,
			EnterAndSearch = EnterOnly | SerachOnly
		}

		/// <summary>
		/// Maps each groupcode node's integer id to the value attribute of its first child. Nodes
		/// without an id (default −1) are skipped, a null list gives an empty map, and a repeated
		/// id makes Dictionary.Add throw ArgumentException.
		/// </summary>
		internal static Dictionary<int, string> parseCodesDef(XmlNodeList groupCodeNodes)
		{
			if (groupCodeNodes == null)
			{
				return new Dictionary<int, string>();
			}

			var groupCodeDefs = new Dictionary<int, string>(groupCodeNodes.Count);
			foreach (XmlNode node in groupCodeNodes)
			{
				var id = node.GetAttributeInt("id", -1);
				var label = node.FirstChild.GetAttribute("value", "");
				if (id != -1)
				{
					groupCodeDefs.Add(id, label);
				}
			}
			return groupCodeDefs;
		}

		/// <summary>
		/// Runs before each action with the device credential optional, so requests without a
		/// device header still reach the action with Queue and SessionHandler null. A resolved
		/// queue whose session handler is not configured aborts with 500 through GetSession. It
		/// returns null and produces no result of its own.
		/// </summary>
		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			var queue = await CheckDeviceCredential(false);
			if (queue != null)
			{
				this.Queue = queue;
				this.SessionHandler = GetSession(queue);
			}
			return null;
		}

		/// <summary>
		/// After an action that has a session and a result, the response is dumped to the session
		/// logger at API level: XML results through DumpXmlResponse with the remote address, any
		/// other result through DumpDspResponse.
		/// </summary>
		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			if (this.SessionHandler != null && result != null)
			{
				var xmlResponse = result as DspXmlResult;
				if (xmlResponse == null)
				{
					this.SessionHandler.Logger.DumpDspResponse(WesTraceLevel.API, result, this.Response);
				}
				else
				{
					this.SessionHandler.Logger.DumpXmlResponse(WesTraceLevel.API, xmlResponse, this.Response.RemoteAddress);
				}
			}

			return base.OnAfterAction(result, wasAborted);
		}

		//ricoh&fujixerox
		// POST /login
		[HttpPost("~/login")]
		public async Task<DspResult> RicohSasLogin()
		{
			// Version parsing runs before the session check, so a malformed version header is
			// answered 400 even without a device.
			var version = GetSupportedVersion(this.Request);

			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}

			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			//Check license only on login operation
			if (!this.SessionHandler.CheckLicenseValidity())
			{
				throw new DspRequestAbortException(HttpStatusCode.InternalServerError, "NO_WES_LICENSE");
			}

			// Login reports the parsed protocol version with the activity, where most actions pass
			// null.
			this.SessionHandler.NotifyDeviceActivity("login", this.Request.RemoteAddress, this.Request.UserAgent, null, version.ToString());

			string id, passwd;
			if (!TryDecodeAuthenticationHeader(this.Request, UserAuthorizationHeaderName, out id, out passwd))
			{
				// A missing user header is a 400 here, while the other user-bound actions answer
				// 401 through CheckUserCredentialAsync.
				return Failed(HttpStatusCode.BadRequest, "Login not specified");
			}

			// LogUser throws on refusal and CheckUserRights with required true throws 403 without
			// the access right, so the code below only runs for an admitted user.
			var userToken = await LogUser(this.SessionHandler, id, passwd, this.Cancellation);
			var persona = CheckUserRights(userToken, this.Queue, true);

			{
				var rw = this.SessionHandler.WesInstance as RicohWesInstance;
				// Colour can be withdrawn when the instance blocks colour copies by quota: the
				// price of a one-page A4 colour copy is compared with remaining plus margin.
				// Example: remaining 0.10, margin 0.05, cost 0.20 gives 0.15 < 0.20, so the colour
				// right is cleared on the persona that is then passed to BeginNewSessionAsync and
				// written in rights.
				if ((rw != null) && rw.QuotaEnabled && rw.BlockColorCopyWithAcl && persona.HasRight(Rights.Color))
				{
					// Need to test if user can really accéder à la couleur
					var job = new ExternalJob(this.SessionHandler.Queue, HALLogEntry.CopyJob(true, false, "A4"), userToken);
					var account = this.SessionHandler.GetUserPMV(job, userToken, 0);
					var cost = job.Cost(userToken, this.SessionHandler.Queue);
					if (account != null)
					{
						if ((account.Remaining + account.Margin) < cost)
						{
							if (Sioux.IsDebug)
							{
								Sioux.Debug($"Blocking color right for user {userToken.Name} on queue {this.SessionHandler.QueueId} : remaining {account.Value + account.Margin} ({account.Value}/{account.Margin}), price={cost}.");
							}
							persona.SetRight(Rights.Color, null, false, null, null);
						}
						else
						{
							if (Sioux.IsProfile)
							{
								Sioux.Profile($"Allowing color right for user {userToken.Name} on queue {this.SessionHandler.QueueId} : remaining {account.Value + account.Margin} ({account.Value}/{account.Margin}), price={cost}.");
							}
						}
					}
				}
			}

			// The session starts before the reply is built; the 3.0 sections below read the
			// session's UserToken rather than the local userToken.
			await this.SessionHandler.BeginNewSessionAsync(id, userToken, persona, false, this.Cancellation);

			var builder = OpenRicohBuilder(version);
			builder.Write("<user", 1);
			builder.WriteAttribute("name", userToken.Name);
			builder.WriteAttribute("fullname", userToken.FullName);
			if (userToken.EMail != null)
				builder.WriteAttribute("mail", userToken.EMail);
			// billingcode is written only when the version equals 1.0 exactly; 3.0+ replies carry
			// code information through AppendCodesInfo.
			if (userToken.Code != null && version == Version10)
				builder.WriteAttribute("billingcode", userToken.Code);

			var homeFolder = this.SessionHandler.GetUserHomeFolder(userToken);
			if (!String.IsNullOrEmpty(homeFolder))
				builder.WriteAttribute("homedirectory", homeFolder);

			builder.WriteLine("/>");

			// One attribute per right name in the persona, true or false after any colour change
			// above.
			builder.Write("<rights", 1);
			foreach (var right in persona.Rights)
			{
				builder.WriteAttribute(right, persona.HasRight(right));
			}
			builder.WriteLine("/>");

			// The job count is not computed at login; it is written as 0.
			builder.Write("<jobs", 1);
			builder.WriteAttribute("total", 0);
			builder.WriteLine("/>");

			if (version >= Version30)
			{
				AppendDisplayOptions(this.SessionHandler, builder, version);
				AppendQuotaInfo(this.SessionHandler, builder, version, this.SessionHandler.UserToken);
				AppendPricesInfo(this.SessionHandler, builder, version);
				await AppendCodesInfo(this.SessionHandler, builder, version, this.Cancellation);
			}

			// Releasing all held jobs at login is skipped when codes are enabled;
			// RicohSasCheckCode also calls PayAndUnblockAll after a valid code when
			// UnblockAllAtLogin is set. The returned task is not awaited, so the reply does not
			// wait for payment and release, and only its ToString is logged.
			if (this.SessionHandler.WesInstance.UnblockAllAtLogin && !this.SessionHandler.WesInstance.CodeEnabled)
			{
				var task = this.SessionHandler.PayAndUnblockAll(this.Cancellation, this.Queue.IsSpoolTransformationEnabled && this.SessionHandler.WesInstance.ConfigNode.GetBoolean("pod/apply-suggestions", true));
				if (Sioux.IsInfo)
				{
					Sioux.Info(task.ToString());
				}
			}

			return Xml(builder);
		}

		//ricoh&fujixerox
		// POST /logout or GET /logout
		[HttpGetOrPost("~/logout")]
		public async Task<DspResult> RicohSasLogout()
		{
			// Logging out with nobody connected still succeeds; device success is only notified
			// when a session was ended.
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}

			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("logout", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			if (this.SessionHandler.IsUserConnected)
			{
				await this.SessionHandler.EndCurrentSessionAsync(this.Cancellation);
				this.SessionHandler.NotifyDeviceSuccess();
			}

			return DspResult.Success;
		}

		//ricoh&fujixerox
		// GET /jobs
		//<?xml version="1.0" encoding="utf-8" ?>
		//<dsp>
		//	<jobs total="0" />
		//</dsp>
		[HttpGet("~/jobs")]
		public async Task<DspResult> RicohSasJobsList()
		{
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}

			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("jobs", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			// CheckUserCredentialAsync throws when the header is missing, and a null session
			// token, meaning nobody is connected, is answered Forbidden.
			var userToken = await CheckUserCredentialAsync(this.Queue, true, this.SessionHandler);
			if (userToken == null)
			{
				return DspResult.Forbidden;
			}

			// A negative from is clamped to 0; count defaults to 0 and is passed unchanged to
			// GetUserJobsSorted.
			string defaultSort = this.Request.Params.AsString("sort", string.Empty);
			int from = this.Request.Params.AsInt("from", 0);
			if (from < 0) from = 0;
			int count = this.Request.Params.AsInt("count", 0);

			var version = GetSupportedVersion(this.Request);

			var rw = this.SessionHandler.WesInstance as RicohWesInstance;
			// Colour is allowed in the listing unless the Ricoh instance both enables quotas and
			// blocks colour copies by ACL.
			bool allowColor = rw == null || !rw.QuotaEnabled || !rw.BlockColorCopyWithAcl;

			var jobs = await this.SessionHandler.GetUserJobsSorted(defaultSort, from, count, this.Cancellation, allowColor);
			var (list, totalJobs) = jobs;

			// count reports the fetched length, taken before the loop skips deleted or unprintable
			// jobs, so it can exceed the number of job elements written.
			int fetched = list.Length;

			var builder = OpenRicohBuilder(version);

			if (version >= Version30 && !string.IsNullOrEmpty(this.SessionHandler.DisplayOptions))
			{
				AppendDisplayOptions(this.SessionHandler, builder, version);
			}

			builder.Write("<jobs", 1);
			builder.WriteAttribute("total", totalJobs);
			builder.WriteAttribute("sort", defaultSort);
			builder.WriteAttribute("from", from);
			builder.WriteAttribute("count", fetched);

			if (fetched == 0)
			{
				builder.WriteLine("/>");
			}
			else
			{
				builder.WriteLine(">");

				foreach (var elem in list)
				{
					// Deleted jobs and jobs the session reports as not printable are left out; the
					// reason output is discarded.
					if ((elem.Status == HALJobStatus.Deleted) || !this.SessionHandler.CanPrintJob(elem, out _, true))
					{
						continue;
					}

					builder.Write("<job", 2);

					var ticket = elem.SpoolTransformationTicket;
					// && binds before ||, so duplex is true when the ticket converts or forces
					// duplex and false with no ticket; color is true when the ticket forces or
					// converts to mono and suppresses the colour flag below. nbCopies is set only
					// when the ticket forces a copy count.
					bool duplex = ticket != null && ticket.DuplexMode == DuplexMode.ConvertToDuplex || ticket?.DuplexMode == DuplexMode.ForceDuplex;
					bool color = ticket != null && ticket.ColorMode == TargetColorMode.ForceMono || ticket?.ColorMode == TargetColorMode.ConvertToMono;
					int? nbCopies = ticket?.CopiesMode.Mode == NbCopiesMode.ForceNbCopies ? ticket.CopiesMode.NbCopies : null;

					// Version 1.0 output: pages multiplies logical pages by the forced or original
					// copies, and colour and duplex are written only when true and the ticket does
					// not force mono or duplex respectively.
					if (version == Version10)
					{
						builder.WriteAttribute("id", elem.GlobalId);
						builder.WriteAttribute("title", elem.OriginalTitle);
						builder.WriteAttribute("type", elem.Type);
						builder.WriteAttribute("pages", (elem.LogicalPages * (nbCopies ?? elem.Copies)));
						builder.WriteAttribute("date", elem.Date.ToString("s"));
						builder.WriteAttribute("media", elem.MediaName);
						if (!color && elem.GetIsColor(this.SessionHandler.Queue))
						{
							builder.WriteAttribute("color", true);
						}
						if (!duplex && elem.GetIsDuplex(this.SessionHandler.Queue))
						{
							builder.WriteAttribute("duplex", true);
						}
						builder.WriteAttribute("queue", elem.QueueId);
					}
					else
					{// version >= 1.1
						builder.WriteAttribute("id", elem.GlobalId);
						builder.WriteAttribute("queue", elem.QueueId);
						builder.WriteAttribute("key", elem.Key);
						builder.WriteAttribute("gid", elem.JobId);
						builder.WriteAttribute("title", elem.OriginalTitle);
						builder.WriteAttribute("type", elem.Type);
						// Forced duplex prints two logical pages per sheet, so 5 logical pages
						// give (5 + 1) / 2 = 3 sheets; otherwise the job's own sheet count is
						// used. pages uses the job's copies, while copies reports a forced count
						// when present.
						builder.WriteAttribute("sheets", duplex ? ((elem.LogicalPages + 1) / 2) : elem.Sheets);
						builder.WriteAttribute("pages", (elem.LogicalPages * elem.Copies));
						builder.WriteAttribute("lpages", elem.LogicalPages);
						builder.WriteAttribute("cpages", elem.GetColorPages(this.SessionHandler.Queue));
						builder.WriteAttribute("copies", (nbCopies ?? elem.Copies));
						builder.WriteAttribute("date", elem.Date.ToString("s"));
						builder.WriteAttribute("media", elem.MediaName);
						builder.WriteAttribute("color", (!color && elem.GetIsColor(this.SessionHandler.Queue)));
						builder.WriteAttribute("landscape", elem.IsLandscape);
						builder.WriteAttribute("duplex", (!duplex && elem.GetIsDuplex(this.SessionHandler.Queue)));
						if (elem.NupMode > 1)
						{
							builder.WriteAttribute("nup", elem.NupMode);
						}

						if (version >= Version12)
						{
							if (elem.IsPreviewable)
							{
								builder.WriteAttribute("preview", true);
							}
							// age is whole seconds since the job date; blocked jobs with a finite
							// expiration also get the expiration and the seconds remaining, which
							// turn negative once it has passed.
							builder.WriteAttribute("age", (int)(DateTime.Now.Subtract(elem.Date).TotalSeconds));

							if (!elem.IsUnblocked)
							{
								var exp = elem.Expiration;
								if (exp != DateTime.MaxValue)
								{
									builder.WriteAttribute("expiration", exp.ToString("s"));
									builder.WriteAttribute("remaining", (int)exp.Subtract(DateTime.Now).TotalSeconds);
								}
							}
						}

						// cost is the queue's real cost rounded to PricePrecision; price is the
						// user's cost passed through FormatPrice with the price factor.
						builder.WriteAttribute("cost", Math.Round(
							this.SessionHandler.Queue.ComputeRealCost(
								elem
								), this.Watchdoc.Pricings.PricePrecision, MidpointRounding.AwayFromZero));
						builder.WriteAttribute("price", FormatPrice(this.Watchdoc.Pricings, elem.Cost(this.SessionHandler.UserToken, this.SessionHandler.Queue)));
					}
					builder.WriteLine("/>");
				}

				builder.WriteLine("</jobs>", 1);
			}

			// Display options are appended for every 3.0+ reply here, in addition to the copy
			// written before the jobs when DisplayOptions is set.
			if (version >= Version30)
			{
				AppendDisplayOptions(this.SessionHandler, builder, version);
				AppendQuotaInfo(this.SessionHandler, builder, version, this.SessionHandler.UserToken);
			}

			this.SessionHandler.NotifyDeviceSuccess();

			return Xml(builder);
		}

		//ricoh&fujixerox
		// POST /jobs/unblock
		[HttpPost("~/jobs/unblock")]
		public async Task<DspResult> RicohSasJobsUnblock()
		{
			// Releases held jobs for the connected user through EditPayAndUnblock, taking ids from
			// an id or list parameter of |-separated ids or from an XML body of job nodes that can
			// also set a billing code per job.
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}

			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("unblock", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			var userToken = await CheckUserCredentialAsync(this.Queue, true, this.SessionHandler);
			if (userToken == null)
			{
				return DspResult.Forbidden;
			}

			var version = GetSupportedVersion(this.Request);

			var rw = this.SessionHandler.WesInstance as RicohWesInstance;
			bool allowColor = rw == null || !rw.QuotaEnabled || !rw.BlockColorCopyWithAcl;

			// Each command pairs a job id as received with the finishing options to apply,
			// starting from the job's transformation ticket.
			var command = new List<(string jobId, JobFinishingOptions options)>();
			// Ids come from the id parameter, then list, then an XML body; without any of these,
			// or with a body holding no job nodes, the reply is 400.
			string jobIds = this.Request.Params["id"];
			if (string.IsNullOrEmpty(jobIds))
			{
				jobIds = this.Request.Params["list"];
			}
			if (string.IsNullOrEmpty(jobIds))
			{
				if (!this.Request.IsXmlBody)
				{
					return Failed(HttpStatusCode.BadRequest, "Missing id or list");
				}
				var xml = this.Request.GetBodyAsXml();
				var jobnodes = xml.SelectNodes("/dsp/jobs/job");
				int size = jobnodes != null ? jobnodes.Count : 0;
				if (size == 0)
				{
					return Failed(HttpStatusCode.BadRequest, "Missing id or list");
				}

				// Group code labels are read only when billing codes are on, and the groupcodeid
				// attributes below are ignored otherwise.
				var groupCodeDefs = this.SessionHandler.BillingCodesEnabled ? parseCodesDef(xml.SelectNodes("/dsp/groupcodes/groupcode")) : new Dictionary<int, string>();

				if (jobnodes != null)
				{
					foreach (XmlNode xnode in jobnodes)
					{
						string spoolJobId = xnode.GetAttribute("id", null);
						if (!string.IsNullOrEmpty(spoolJobId))
						{
							// Ids for jobs held on another server are skipped with a warning; only
							// local ids are looked up.
							var (fromServerId, spooledId, localJob) = PullPrintManager.ParseJobId(spoolJobId, Watchdoc);

							if (!localJob)
							{
								if (Sioux.IsWarning)
								{
									Sioux.Warning($"Queue[{this.Queue.Id}] trying to unblock {spooledId} from distant server {fromServerId}. InterServer is not supported on SLNX! skipping");
								}
								continue;
							}

							// Unlike the list path, an unknown local job is still added to the
							// command, with null options.
							var jobTarget = this.Watchdoc.GetJob(spooledId) as Job;
							var originalTicket = jobTarget?.SpoolTransformationTicket ?? null;

							if (this.SessionHandler.BillingCodesEnabled)
							{
								int groupCodeId = xnode.GetAttributeInt("groupcodeid", -1);
								if (groupCodeId != -1)
								{
									// A known groupcodeid sets its label as the billing code on
									// the ticket, creating empty finishing options when the job
									// has none; an unknown id is only logged.
									if (groupCodeDefs.TryGetValue(groupCodeId, out var label))
									{
										if (originalTicket == null)
										{
											originalTicket = new JobFinishingOptions();
										}

										originalTicket.BillingCode = label;
									}
									else
									{
										if (Sioux.IsDebug)
										{
											Sioux.Debug($"Cannot find code for groupcodeid '{groupCodeId}' on Queue {this.SessionHandler.QueueId}");
										}
									}
								}
							}

							command.Add((
							     jobId: spoolJobId,
							     options: originalTicket
							));
						}
					}
				}
			}
			else
			{
				// Empty segments are dropped, so "a|b||c" yields three ids.
				var list = jobIds.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string id in list)
				{
					if (string.IsNullOrEmpty(id))
						continue;

					var (fromServerId, spooledId, localJob) = PullPrintManager.ParseJobId(id, Watchdoc);

					if (!localJob)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Queue[{this.Queue.Id}] trying to unblock {spooledId} from distant server {fromServerId}. InterServer is not supported on SLNX! skipping");
						}
						continue;
					}

					var job = this.Watchdoc.GetJob(spooledId) as Job;
					if (job == null)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Queue[{this.Queue.Id}] received unblock for unknown job[{id}], skipping...");
						}
						continue;
					}

					command.Add((
					     jobId:id,
					     options: job.SpoolTransformationTicket
					));
				}

				// When every listed id was remote or unknown, the request is answered 400.
				if (command.Count == 0)
				{
					return Failed(HttpStatusCode.BadRequest, "Missing id or list");
				}
			}

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"Queue[{this.Queue.Id}] unblock command: {CrystalJson.Serialize(command, CrystalJsonSettings.JsonCompact)}");
			}

			// ignoreColorRights receives allowColor, so colour rights are ignored unless
			// quota-based colour blocking is on. Spool suggestions apply when the queue has spool
			// transformation and pod/apply-suggestions is true or absent.
			var report = await this.SessionHandler.EditPayAndUnblock(command, this.Queue.IsSpoolTransformationEnabled && this.SessionHandler.WesInstance.ConfigNode.GetBoolean("pod/apply-suggestions", true), this.Cancellation, ignoreColorRights: allowColor);//CMI-4473

			// A payment failure becomes 402 carrying the transaction code; any other error becomes
			// 500.
			if (report.HasErrors)
			{
				if (report.PaymentResult != TransactionErrorCode.Success)
				{
					return Failed(HttpStatusCode.PaymentRequired, "Payment error: {0}", new object[] { report.PaymentResult.ToString() });
				}
				return Failed(HttpStatusCode.InternalServerError);
			}

			this.SessionHandler.NotifyDeviceSuccess();

			// Pre-3.0 devices get plain text "released:requested", e.g. "2:3" when two of three
			// commanded jobs were unblocked; 3.0+ get display options and the refreshed account.
			if (version < Version30)
			{
				return Content($"{report.UnblockedJobIds.Count}:{command.Count}", "text/plain");
			}

			{
				var builder = OpenRicohBuilder(version);
				AppendDisplayOptions(this.SessionHandler, builder, version);
				AppendQuotaInfo(this.SessionHandler, builder, version, this.SessionHandler.UserToken);
				return Xml(builder);
			}
		}

		//ricoh&fujixerox
		// POST /jobs/delete
		[HttpPost("~/jobs/delete")]
		public async Task<DspResult> RicohSasJobsDelete()
		{
			// Deletes the listed jobs through the session handler and answers in plain text for
			// every protocol version.
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}

			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("delete", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			var userToken = await CheckUserCredentialAsync(this.Queue, true, this.SessionHandler);
			if (userToken == null)
			{
				return DspResult.Forbidden;
			}

			// Starts empty so an XML body without id attributes ends in the 400 below.
			string[] list = new string[0];
			string jobIds = this.Request.Params["id"];
			if (string.IsNullOrEmpty(jobIds))
			{
				jobIds = this.Request.Params["list"];
			}

			if (string.IsNullOrEmpty(jobIds))
			{
				if (!this.Request.IsXmlBody)
				{
					return Failed(HttpStatusCode.BadRequest, "Missing id or list");
				}

				var xml = this.Request.GetBodyAsXml();
				var nodes = xml.SelectNodes("/dsp/jobs/job/@id");
				if (nodes != null)
				{
					list = KTL.XmlNodeListToArray(nodes);
				}
			}
			else
			{
				// string.Split returns at least one element and keeps empty segments here, so
				// "a||b" yields three entries including an empty one; the length check below
				// therefore only catches the XML path.
				list = jobIds.Split('|');
			}

			if (list.Length == 0)
			{
				return Failed(HttpStatusCode.BadRequest, "Missing id or list");
			}

			// The reply is "removed:requested", e.g. "1:3"; a null removal list counts as 0.
			var removed = await (this.SessionHandler?.JobsDelete(list, this.Cancellation) ?? Task.FromResult<List<string>>(null));
			this.SessionHandler?.NotifyDeviceSuccess();
			return Content($"{removed?.Count ?? 0}:{list.Length}", "text/plain");
		}

		//ricoh&fujixerox
		// POST /selfreg
		[HttpPost("~/selfreg")]
		public DspResult RicohSasCardSelfReg()
		{
			// Links a presented card to an existing account in the directory behind the instance's
			// card domain, found either by PUK code or by login and password, and answers with
			// that account name.
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}
			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("selfreg", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			var now = DateTime.Now;

			// puk is the default for form posts and for XML without a mode attribute; the XML
			// value is lower-cased before the switch.
			string mode = "puk";
			string cardId;
			string pukCode;

			if (!this.Request.IsXmlBody)
			{
				// Form posts take the card id from Params and the PUK code from Form.
				cardId = this.Request.Params["id"];
				pukCode = this.Request.Form["puk"];
			}
			else
			{
				var xml = this.Request.GetBodyAsXml();

				var node = xml.SelectSingleNode("/dsp/regbadge");
				if (node == null)
				{
					return Failed(HttpStatusCode.BadRequest, "Bad XML format, missing /dsp/regbadge path.");
				}

				mode = node.GetAttribute("mode", "puk").ToLowerInvariant();
				cardId = node.GetAttribute("cardid", string.Empty);
				pukCode = node.GetAttribute("pukcode", string.Empty);
			}

			// A missing card id throws ArgumentException instead of answering through Failed.
			if (string.IsNullOrEmpty(cardId))
			{
				throw new ArgumentException("Card Id not specified", "card");
			}

			// The configured card format turns the presented number into the stored card id before
			// the duplicate check, as LogUser does for card logins.
			string cardIdFormat = this.SessionHandler.WesInstance.CardFormat;
			if (!string.IsNullOrEmpty(cardIdFormat))
			{
				(string cardId, string secondaryId, string error) result = AuthManager.ConvertCardNumberToCardId(cardId /* = cardNumber */, cardIdFormat);
				cardId = result.cardId;
			}

			// The card directory is the instance's CardDomain; self-registration must be allowed
			// on it.
			var cardSource = this.Watchdoc.Directories[this.SessionHandler.WesInstance.CardDomain];
			if (cardSource == null)
			{
				return Failed(HttpStatusCode.InternalServerError, "Invalid configuration, source directory is missing");
			}

			if (!cardSource.CanSelfRegUsers)
			{
				return Failed(HttpStatusCode.Forbidden, "Self registration is not allowed");
			}

			// A card already present is refused with 409 and recorded in the audit log, the device
			// error and the authentication statistics.
			if (cardSource.UserExists(cardId, LoginOptions.Default))
			{
				if (Sioux.IsAudit)
				{
					Sioux.Audit($"Attempted to register already existing card '{cardId}' in directory {cardSource.Id}", true);
				}
				this.SessionHandler.NotifyDeviceError("Card already registered");
				this.Watchdoc.Statistics.FailureSafeAddAuthenticationIssue(this.SessionHandler.Queue, FailureCode.SystemError, FailureType.SelfRegistrationError, "Self registration error", $"Duplicate card registration attempt. The card '{cardId}' is already registered in the directory '{cardSource.Id}'");
				return Failed(HttpStatusCode.Conflict, "Badge ID '{0}' already exists", new[] { cardId });
			}

			// Accounts that cards are linked to live in the directory aliased by the card
			// directory.
			var userSource = this.Watchdoc.Directories[cardSource.AliasedDirectory];

			if (userSource == null)
			{
				return Failed(HttpStatusCode.InternalServerError, "Invalid configuration, target directory is missing");
			}

			// Holds the account name the card is linked to: the account found by PUK code, or the
			// login in loginpwd mode.
			string searchPukCode;

			switch (mode)
			{
				case "puk":
					if (!userSource.CanSearchPukCodes)
					{
						return Failed(HttpStatusCode.Forbidden, "Self registration is not allowed");
					}

					// A null result means no account matched; the PUK code is not checked for
					// emptiness first.
					searchPukCode = userSource.SearchByPukCodes(pukCode);
					if (searchPukCode == null)
					{
						if (Sioux.IsAudit)
						{
							Sioux.Audit($"Failed to find an account matching the given PUK Code for card '{cardId}' in target directory {userSource.Id}", true);
						}
						this.SessionHandler.NotifyDeviceError("PUK code is invalid");
						this.Watchdoc.Statistics.FailureSafeAddAuthenticationIssue(this.SessionHandler.Queue, FailureCode.SystemError, FailureType.SelfRegistrationError, "Self registration error", $"Failed to link card '{cardId}'. No match for the given PUK code in the directory '{userSource.Id}'");
						return Failed(HttpStatusCode.Unauthorized, "PUK code is invalid");
					}
					break;

				case "loginpwd":
					{
						string login, passwd;
						// loginpwd needs the user header with non-empty id and password; a missing
						// header returns false from TryDecodeAuthenticationHeader, while a
						// malformed one throws.
						if (!TryDecodeAuthenticationHeader(this.Request, UserAuthorizationHeaderName, out login, out passwd) || string.IsNullOrEmpty(login) || string.IsNullOrEmpty(passwd))
						{
							return Failed(HttpStatusCode.BadRequest, "X-DSP-User-Auth header, ID or PWD values are missing.");
						}

						searchPukCode = login;

						var userToken = Token.Create(SessionHandler.Culture);
						try
						{
							// Verifies the password against the target directory in silent mode; a
							// SecurityException maps to 401 and any other exception to 500 with
							// its message.
							if (!this.Watchdoc.Authentication.Login(userToken, LoginOptions.SilentMode, searchPukCode, domain: userSource.Id, passwd))
							{
								return Failed(HttpStatusCode.Unauthorized, "Login or password is invalid.");
							}
						}
						catch (Exception ex)
						{
							if (ex is System.Security.SecurityException)
							{
								return Failed(HttpStatusCode.Unauthorized, "User Not found. Reason: " + ex.Message);
							}
							return Failed(HttpStatusCode.InternalServerError, "A system error occurred, please try later. Reason: {0}", new[] { ex.Message });
						}
						break;
					}
				default:
					return Failed(HttpStatusCode.InternalServerError, "SelfReg: method '{0}' not implemented.", new[] { mode });
			}

			// The card directory's authority records the link. An ArgumentException for the
			// aliasUser parameter means the account already has an active card and is answered
			// 409; any other ArgumentException or non-fatal exception gives 500, each recorded in
			// statistics.
			var authority = cardSource.Authority as ISelfRegistrableAuthority;
			try
			{
				authority.AddSelfRegistrationEntry(cardSource, cardId, searchPukCode, queueId: this.Queue.Id);

				// The notification carries the session's UserToken, not the linked account.
				if (this.SessionHandler.NotifyUserOnSelfRegistration)
				{
					this.Watchdoc.Notifications.SendUserSelfRegisteredEvent(this.SessionHandler.UserToken, cardId, this.Queue, now);
				}
			}
			catch (ArgumentException ex)
			{
				this.SessionHandler.NotifyDeviceError(ex.Message);

				if (ex.ParamName == "aliasUser")
				{
					this.Watchdoc.Statistics.FailureSafeAddAuthenticationIssue(this.SessionHandler.Queue, FailureCode.SystemError, FailureType.SelfRegistrationError, "Self registration error", $"Failed to link card '{cardId}'. The user '{searchPukCode}' already has an active card in the directory '{cardSource.Id}'", $"{userSource.Id}\\{searchPukCode}");

					if (Sioux.IsWarning)
					{
						Sioux.Warning("Self-reg failed for user " + userSource.Id + "\\" + searchPukCode + " with card " + cardId + " : a card is already registered for this user.");
					}

					// 2293: for this error code, windows client expects "Conflict" code (409), other clients expect a 500.
					return Failed(HttpStatusCode.Conflict, "Active card already registered for user '{0}'.", new[] { searchPukCode });
				}

				this.Watchdoc.Statistics.FailureSafeAddAuthenticationIssue(this.SessionHandler.Queue, FailureCode.SystemError, FailureType.SelfRegistrationFailure, "Self registration error", $"Failed to link card '{cardId}' to the user '{searchPukCode}' in the directory '{cardSource.Id}' because '{ex.Message}'", $"{userSource.Id}\\{searchPukCode}");

				if (Sioux.IsError)
				{
					Sioux.Error("Self-reg failed for user " + userSource.Id + "\\" + searchPukCode + " with card " + cardId + ".", ex);
				}
				return Failed(HttpStatusCode.InternalServerError, ex.Message);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				this.SessionHandler.NotifyDeviceError(ex.Message);
				this.Watchdoc.Statistics.FailureSafeAddAuthenticationIssue(this.SessionHandler.Queue, FailureCode.SystemError, FailureType.SelfRegistrationFailure, "Self registration error", $"Failed to link card '{cardId}' to the user '{searchPukCode}' in the directory '{cardSource.Id}'. Internal error: '{ex.Message}'", $"{userSource.Id}\\{searchPukCode}");
				if (Sioux.IsError)
				{
					Sioux.Error("Self-reg failed for user " + userSource.Id + "\\" + searchPukCode + " with card " + cardId + ".", ex);
				}
				return Failed(HttpStatusCode.InternalServerError, ex.Message);
			}

			if (Sioux.IsAudit)
			{
				Sioux.Audit($"Successfully registered card '{cardId}' with user {userSource.Id}\\{searchPukCode}", false);
			}

			this.SessionHandler.NotifyDeviceSuccess();

			// The reply body is the linked account name as plain text.
			return Content(searchPukCode, "text/plain");
		}

		//ricoh&fujixerox
		// GET /jobs/preview
		[HttpGet("~/jobs/preview", Extensions = new[] { ".png", ".jpg", ".bmp", ".bin" })]
		public DspResult RicohSasJobPreview()
		{
			// No preview is produced: the reply is always 204 No Content, with the request dumped
			// only when a session exists.
			if (this.SessionHandler != null)
			{
				//dump request
				this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);
			}
			// example: GET /jobs/preview||1/zoom:fit/auto:1/compress:1/size:256x256/format=png
			return DspResult.AsHttp(HttpStatusCode.NoContent, null);
		}

		//fujixerox
		// POST /accounting
		[HttpPost("~/accounting")]
		public async Task<DspResult> RicohSasAccounting()
		{
			// Records copy, scan and fax usage reported by the device as external log entries for
			// one user, then ends the current session for every protocol version.
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}
			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("accounting", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			var version = GetSupportedVersion(this.Request);

			// The body must be XML with a /dsp/session node; otherwise the reply is 400.
			var xml = this.Request.GetBodyAsXml();
			var session = xml.SelectSingleNode("/dsp/session");
			if (session == null)
			{
				return Failed(HttpStatusCode.BadRequest, "Bad XML format, missing /dsp/accounting path.");
			}

			string userId = session.GetAttribute("userid", null);
			Token user;

			// Without userid the connected user is charged, or the queue's anonymous token when
			// nobody is connected; with userid, LogUser runs in accounting mode without a
			// password.
			if (string.IsNullOrEmpty(userId))
			{
				//no userId attibute -> get default user
				if (this.SessionHandler.IsUserConnected && this.SessionHandler.UserToken != null)
					user = this.SessionHandler.UserToken;
				else
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("User is not specified, adding accounting for anonymous user.");
					}
					user = await this.SessionHandler.GetAnonymousTokenForThisQueue(null, this.Cancellation);
				}
			}
			else
			{
				//at least one user in accouting xml dsp file
				user = await LogUser(this.SessionHandler, userId, null, this.Cancellation, true);
			}

			// The end time, or else the start time, dates every entry, with DateTime.Now passed to
			// ParseDateTime as the fallback.
			var str = session.GetAttribute("end");
			if (string.IsNullOrEmpty(str))
				str = session.GetAttribute("start", null);
			var date = StringConverters.ParseDateTime(str, DateTime.Now);

			// The guid attribute, or the end/start text joined with userid, keys replay detection:
			// a key already in PendingAccountingRequests is acknowledged as success without
			// logging anything again.
			var jobGuid = session.GetAttribute("guid", str + userId);
			if (this.SessionHandler.PendingAccountingRequests.Get(jobGuid))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("the accounting request for user " + userId + " has already be added (" + str + ")");
				}

				this.SessionHandler.NotifyDeviceSuccess();
				return DspResult.Success;
			}
			// Entry ids start at the whole seconds of the day times 100: an end time of 10:00:00
			// gives 36000 × 100 = 3600000, and each entry then takes the next value. The int cast
			// truncates fractions before the multiply.
			int jobIdCounter = (int)date.TimeOfDay.TotalSeconds * 100;
			List<HALLogEntry> entries = new List<HALLogEntry>();
			string previousCode = "";
			string previousType = "";
			PaperKind paperKind = PaperKind.No_Type;
			bool stappled = false;

			// Pre-3.0 bodies list one element per item; consecutive items with the same type and
			// billing code form a group that is flushed through CreateHALJob when either changes.
			if (version < Version30)
			{// Pre 3.0

				var hashjobs = new Dictionary<PaperSize, AccountingJob>();

				// The element name is the job type; inside a group, items are summed into one
				// bucket per paper size.
				var list = xml.SelectNodes("/dsp/session/*");
				foreach (XmlNode item in list)
				{
					int count = item.GetAttributeInt("count", 1);
					int face = item.GetAttributeInt("face", 1);
					bool color = item.GetAttributeInt("colormode", 0) > 0;
					string code = item.GetAttribute("billingcode", "");
					string type = item.Name;
					// Only the low seven bits of papersize are kept: 133 & 0x7f = 5, which is A4.
					// scansize 0, 1 or 10 then overrides it with A3, A4 or Not_Specified.
					PaperSize paperSize = (PaperSize)item.GetAttributeInt("papersize", 0) & (PaperSize)0x7f;
					var scansize = item.GetAttributeInt("scansize", -1);
					switch (scansize)
					{
						case 0:
							paperSize = PaperSize.A3;
							break;
						case 1:
							paperSize = PaperSize.A4;
							break;
						case 10:
							paperSize = PaperSize.Not_Specified;
							break;
					}

					// paperKind is overwritten by each item, and its current value goes into every
					// flush.
					paperKind = (PaperKind)item.GetAttributeInt("paperkind", 0);

					// A staple item only marks the current group stapled; it adds no pages, and
					// the flag resets after each flush.
					if (type.Equals("stdstaple", StringComparison.OrdinalIgnoreCase))
					{
						stappled = true;
					}
					else
					{
						// Adopting the first type avoids a type change on the first item; a code
						// change can still trigger a flush then, but with an empty dictionary it
						// adds nothing.
						if (previousType.Length == 0)
						{
							previousType = type;
						}
						long size = item.GetAttributeLong("bytesize", 0);
						// Example: copy A4 face 1 count 3, copy A4 face 2 count 2, then
						// scan2folder A4 count 1. The first two fill one A4 bucket with F1=3,
						// F2=2; the scan changes the type and flushes the copies as a 1-page
						// simplex and a 2-sheet duplex entry; the final flush after the loop logs
						// the scan.
						if (!previousCode.Equals(code, StringComparison.OrdinalIgnoreCase) || !previousType.Equals(type, StringComparison.OrdinalIgnoreCase))
						{
							CreateHALJob(this.Queue, user.Name, hashjobs, previousType, previousCode, date, paperKind, stappled, ref jobIdCounter, entries);
							hashjobs.Clear();
							stappled = false;
						}
						AccountingJob job;
						if (!hashjobs.TryGetValue(paperSize, out job))
						{
							job = new AccountingJob();
							hashjobs[paperSize] = job;
						}
						// Face 1 counts go to F1 and C1, any other face to F2 and C2; colour
						// counts follow colormode > 0.
						if (face == 1)
						{
							job.F1 += count;
							if (color)
							{
								job.C1 += count;
							}
						}
						else
						{
							job.F2 += count;
							if (color)
							{
								job.C2 += count;
							}
						}
						job.ByteSize += size;
						// Media follows the bucket's paper size, keeping the bucket key and the
						// logged media in step.
						job.Media = paperSize;
						previousType = type;
						previousCode = code;
					}
				}
				CreateHALJob(this.Queue, user.Name, hashjobs, previousType, previousCode, date, paperKind, stappled, ref jobIdCounter, entries);
			}
			else // everything >= 3.0
			{
				// From 3.0 each accounting child is one log entry; group code labels are read only
				// when billing codes are on.
				var groupCodeDefs = this.SessionHandler.BillingCodesEnabled ? parseCodesDef(xml.SelectNodes("/dsp/session/groupcodes/groupcode")) : new Dictionary<int, string>();

				var list = xml.SelectNodes("/dsp/session/accounting/*");
				foreach (XmlNode node in list)
				{
					// The id is taken before the type switch, so an unknown node still consumes
					// one.
					var entryId = jobIdCounter++;

					var entry = new HALLogEntry();

					entry.SpoolFormat = "WES/RICOH_SAS";
					entry.JobId = entryId.ToString();
					entry.SpoolerSource = null;
					entry.SpoolerId = entryId;
					entry.RemoteJobId = null;
					entry.Copies = 1;
					entry.Date = date;
					entry.DateUnblocked = date;
					entry.LoginTrusted = true;
					entry.Operation = date;
					entry.Queue = this.Queue.Id;
					entry.Printer = this.Queue.Name;
					entry.User = user.Name;

					entry.Station = this.Queue.Name;
					entry.StationIP = this.Queue.IpAddress;

					// count defaults to 1 logical page; colorcount sets colour pages and IsColor.
					entry.LogicalPages = node.GetAttributeInt("count", 1);
					entry.ColorPages = node.GetAttributeInt("colorcount", 0);
					entry.IsColor = entry.ColorPages > 0;

					string nodeName = node.Name.ToLowerInvariant();
					switch (nodeName)
					{
						case "stdcopy":
						case "copy":
						{
							entry.Type = "copy";
							entry.IsPrinted = true;
							entry.IsCompleted = true;
							entry.Status = DocumentStatusCode.Completed;
							entry.IsDuplex = node.GetAttributeBool("duplexmode");
							// Duplex copies count sheets: 7 logical pages give (7 + 1) / 2 = 4.
							// papersize is masked to seven bits, and Not_Specified leaves Media
							// null.
							entry.Pages = entry.IsDuplex ? (entry.LogicalPages + 1) / 2 : entry.LogicalPages;
							PaperSize media = (PaperSize)node.GetAttributeInt("papersize", 0) & (PaperSize)0x7f;
							entry.Media = (media != PaperSize.Not_Specified ? media.ToString() : null);
							break;
						}
						case "stdscan":
						case "scan2folder":
						case "scan2email":
						{
							entry.Type = "scan";
							entry.IsPrinted = false;
							entry.IsCompleted = true;
							entry.IsDuplex = false;
							entry.Pages = entry.LogicalPages;
							// scan2email is logged SentAsEmail and the other scans SentAsScan; a
							// scansize other than 0, 1 or 10 leaves Media unset.
							entry.Status = String.Equals(node.Name.ToLowerInvariant(), "scan2email") ? DocumentStatusCode.SentAsEmail : DocumentStatusCode.SentAsScan;
							switch (node.GetAttributeInt("scansize", -1))
							{
								case 0:
									entry.Media = PaperSize.A3.ToString();
									break;
								case 1:
									entry.Media = PaperSize.A4.ToString();
									break;
								case 10:
									entry.Media = null;
									break;
							}
							break;
						}
						case "stdfax":
						case "stdfaxsending":
						{
							entry.Type = "fax";
							entry.IsPrinted = false;
							entry.IsCompleted = true;
							entry.IsDuplex = false;
							entry.Pages = entry.LogicalPages;
							entry.Status = DocumentStatusCode.SentAsEmail;
							break;
						}
						default:
							// Unknown node types are reported as accounting errors and skipped, so
							// they are not logged.
							this.SessionHandler.AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.JobType, entry.JobId, entry.User, node.Name);
							continue;
					}

					// A group code label takes precedence; otherwise the user's own code is used
					// when present.
					if (this.SessionHandler.BillingCodesEnabled && groupCodeDefs.TryGetValue(node.GetAttributeInt("groupcodeid", -1), out var code))
					{
						entry.Code = code;
					}

					if (string.IsNullOrEmpty(entry.Code) && !String.IsNullOrEmpty(user.Code))
					{
						entry.Code = user.Code;
					}

					entries.Add(entry);
				}
			}


			// Entries are written only after the whole body has been parsed, so a throw during
			// parsing logs nothing for this request.
			foreach (HALLogEntry entry in entries)
			{
				this.SessionHandler.Queue.AddExternalLog(entry, user);
			}

			// The key is marked only after all entries are added, so a request that failed earlier
			// is not taken as a duplicate when sent again.
			this.SessionHandler.PendingAccountingRequests[jobGuid] = true;

			this.SessionHandler.NotifyDeviceSuccess();

			// Both branches end the current session; the 3.0+ branch first builds the account
			// reply for the charged user's token.
			if (version < Version30)
			{
				//[CMI-1665] When an user makes a (few) seconds job, he can reuse the MFP without get security timeout.
				//So sometimes, the account request is done AFTER the user has logout. thats why, in this specific ocntext we must wait for the end of the job before to close the session...

				await this.SessionHandler.EndCurrentSessionAsync(this.Cancellation);
				return DspResult.Success;
			}
			else
			{
				var builder = OpenRicohBuilder(version);
				AppendDisplayOptions(this.SessionHandler, builder, version);
				AppendQuotaInfo(this.SessionHandler, builder, version, user);
				await this.SessionHandler.EndCurrentSessionAsync(this.Cancellation);
				return Xml(builder);
			}
		}

		//ricoh&fujixerox
		// POST /reboot
		[HttpPost("~/reboot")]
		public async Task<DspResult> RicohSasReboot()
		{
			// Ends any connected session and reports the activity twice, first with the protocol
			// version and then without.
			var version = GetSupportedVersion(this.Request);

			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}

			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("reboot", this.Request.RemoteAddress, this.Request.UserAgent, null, version.ToString());

			if (this.SessionHandler.IsUserConnected)
			{
				await this.SessionHandler.EndCurrentSessionAsync(this.Cancellation);
			}

			this.SessionHandler.NotifyDeviceActivity("reboot", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			return DspResult.Success;
		}

		//ricoh&fujixerox
		// GET /server_capabilities
		[HttpGet("~/server_capabilities")]
		public async Task<DspResult> RicohSasServerCapabilities()
		{
			// Needs no session: the capability document is built from server data and the version
			// bounds, and the device credential is only checked afterwards to record activity when
			// it resolves a queue.
			if (this.SessionHandler != null)
			{
				//dump request
				this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);
			}
			//  <?xml version="1.0" encoding="utf-8" ?>
			//- <dsp version="1.0">
			// <server id="12345678A1B2D3E4" />
			//  <app id="{00000000-0000-0000-0000-000000000000}" version="2.1.0.0" />
			//  <authentication type="Basic">
			//   <mfp><authentication type="Basic" /><authentication type="Plain" /></mfp>
			//   <user><authentication type="Basic" /><authentication type="Plain" /></user>
			//   </authentication>
			//  <features>
			//  <auth user="1" mfp="1"/>
			//  <selfreg allow="1" advanced="0" header="Le texte là !"/>
			//  </features>
			// </dsp>

			var version = GetSupportedVersion(this.Request);

			// Version 1.1 and later advertise codes and quotas, and 1.2 and later advertise
			// preview for print.
			var builder = OpenRicohBuilder(version);
			builder.Write("<server", 1);
			builder.WriteAttribute("id", this.Watchdoc.ServerId);
			builder.WriteAttribute("name", this.Watchdoc.ServerName);
			builder.WriteAttribute("version", AWDSpoolMonitor.ServerVersion);
			builder.WriteAttribute("dns", this.Watchdoc.ServerDns);
			builder.WriteAttribute("ip", this.Watchdoc.ServerPublicIp);
			builder.WriteLine("/>");
			builder.Write("<dsp-version", 1);
			builder.WriteAttribute("min-version", MinSupportedVersion.ToString());
			builder.WriteAttribute("max-version", MaxSupportedVersion.ToString());
			builder.WriteLine("/>", 1);
			builder.WriteLine("<features>", 1);
			builder.Write("<authentication", 2);
			builder.WriteAttribute("min-version", MinSupportedVersion.ToString());
			builder.WriteAttribute("max-version", MaxSupportedVersion.ToString());
			builder.WriteAttribute("selfreg", true);
			if (version >= Version11)
			{
				builder.WriteAttribute("codes", true);
				builder.WriteAttribute("quotas", true);
			}
			builder.WriteLine(">");
			builder.WriteLine("<mfp>", 1);
			builder.Write("<authentication", 2);
			builder.WriteAttribute("type", "Basic");
			builder.WriteLine("/>");
			builder.Write("<authentication", 2);
			builder.WriteAttribute("type", "Plain");
			builder.WriteLine("/>");
			builder.WriteLine("</mfp>", 1);
			builder.WriteLine("<user>", 1);
			builder.Write("<authentication", 2);
			builder.WriteAttribute("type", "Basic");
			builder.WriteLine("/>");
			builder.Write("<authentication", 2);
			builder.WriteAttribute("type", "Plain");
			builder.WriteLine("/>");
			builder.WriteLine("</user>", 1);
			builder.WriteLine("</authentication>");
			builder.Write("<print", 2);
			builder.WriteAttribute("min-version", MinSupportedVersion.ToString());
			builder.WriteAttribute("max-version", MaxSupportedVersion.ToString());
			if (version >= Version12)
			{
				builder.WriteAttribute("preview", true);
			}

			builder.WriteLine("/>");
			builder.Write("<accounting", 2);
			builder.WriteAttribute("min-version", MinSupportedVersion.ToString());
			builder.WriteAttribute("max-version", MaxSupportedVersion.ToString());
			if (version >= Version11)
			{
				builder.WriteAttribute("codes", true);
			}

			builder.WriteLine("/>");
			builder.WriteLine("</features>", 1);

			// Optional credential: a missing or unknown device still receives the document, while
			// GetSession can still abort with 500 for a misconfigured queue.
			var queue = await CheckDeviceCredential(false);
			if (queue != null)
			{
				var session = GetSession(queue);

				session.NotifyDeviceActivity("server-capabilities", this.Request.RemoteAddress, this.Request.UserAgent, null, null);
			}

			return Xml(builder);
		}

		//fujixerox
		// GET /quotas
		// POST /quotas
		// example: <?xml version="1.0" encoding="utf-8" ?>
		// <dsp version="3.0">
		//   <displayoptions format="{ 0, 1, ...Count&ListDataSource }" />
		//   <account amount="-123.35" limit="" check="1" />
		// </dsp>
		[HttpGetOrPost("~/quotas")]
		public async Task<DspResult> RicohSasQuotas()
		{
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}
			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("quotas", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			// Requires a connected user; the reply is display options and the account for the
			// returned token, both written only for 3.0+, so older versions get just the root
			// element.
			var userToken = await CheckUserCredentialAsync(this.Queue, true, this.SessionHandler);
			if (userToken == null)
			{
				return DspResult.Forbidden;
			}

			var version = GetSupportedVersion(this.Request);

			var builder = OpenRicohBuilder(version);
			AppendDisplayOptions(this.SessionHandler, builder, version);
			AppendQuotaInfo(this.SessionHandler, builder, version, userToken);
			return Xml(builder);
		}

		//fujixerox
		// GET /codes/list
		// POST /codes/list
		// example: GET /codes/list?en=utf8&startIndex=0&nbMaxResult=50
		[HttpGetOrPost("~/codes/list")]
		public async Task<DspResult> RicohSasListCodes()
		{
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}
			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("ListCodes", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			var userToken = await CheckUserCredentialAsync(this.Queue, true, this.SessionHandler);
			if (userToken == null)
			{
				return DspResult.Forbidden;
			}

			var version = GetSupportedVersion(this.Request);

			// Codes must be on with a data source that is not free text and is listable; the first
			// two failures are 500 replies, the last throws.
			if (!this.SessionHandler.BillingCodesEnabled ||
				this.SessionHandler.DataSourceWrapper?.DataSource == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Codes are not activated in this instance.");
				}
				return Failed(HttpStatusCode.InternalServerError, "Codes are not activated in this instance.");
			}

			if (this.SessionHandler.DataSourceWrapper?.DataSource.Kind == DataSourceKind.FreeText)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("The session codes source doesn't support this method, please check your configuration.");
				}
				return Failed(HttpStatusCode.InternalServerError, "The session codes source doesn't support this method, please check your configuration.");
			}

			IListableDataSource dataSource = this.SessionHandler.DataSourceWrapper?.DataSource as IListableDataSource;
			if (dataSource == null)
			{
				throw new InvalidOperationException("Queue[" + this.Queue.Id + "] cannot lost codes, only ILIstatbleDataSource is supported...");
			}

			var builder = OpenRicohBuilder(version);
			// Paging comes from the query string, with startIndex defaulting to 0 and nbMaxResult
			// to 50; the filter matches by case-insensitive contains over both scopes.
			int startIndex = this.Request.QueryString.AsInt("startIndex", 0);
			int maxItemCount = this.Request.QueryString.AsInt("nbMaxResult", 50);

			var filter = this.Request.QueryString.AsString("filter", null);

			var options = new DataSourceSearchOptions()
			{
				StringComparison = StringComparison.InvariantCultureIgnoreCase,
				FilterScope = DataSourceSearchOptions.SearchScope.Both,
				FilterMethod = DataSourceSearchOptions.SearchMethod.Contains,
				Matching = filter
			};

			int totalCount;
			// The session token is passed only when the source filters codes per user; other
			// sources list the same codes for every user.
			var list = dataSource.ListCodes(options, (this.SessionHandler.DataSourceWrapper?.DataSource.CanFilterCodesPerUser ?? false) ? this.SessionHandler.UserToken : null, startIndex, maxItemCount, out totalCount);

			builder.Write("<codelist", 1);
			builder.WriteAttribute("id", this.SessionHandler.DataSourceWrapper?.DataSource.Id);
			builder.WriteAttribute("name", this.SessionHandler.DataSourceWrapper?.DataSource.Name);
			builder.WriteAttribute("count", totalCount);
			builder.WriteLine(">", 1);

			foreach (var code in list)
			{
				builder.Write("<codeitem", 2);
				builder.WriteAttribute("codeid", code.Value);
				builder.WriteAttribute("codelabel", code.Label);
				builder.WriteLine("/>", 2);
			}

			builder.Write("</codelist>", 1);
			return Xml(builder);
		}

		//fujixerox
		// GET /codes/check
		// example: GET /codes?filter=codeId|label-text&startIndex=0&nbMaxResult=50
		[HttpGetOrPost("~/codes/check")]
		public async Task<DspResult> RicohSasCheckCode()
		{
			if (this.SessionHandler == null)
			{
				throw new DspRequestAbortException(HttpStatusCode.Unauthorized, "Could not retrieve session handler...");
			}
			//dump request
			this.SessionHandler.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request);

			this.SessionHandler.NotifyDeviceActivity("CheckCode", this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			var userToken = await CheckUserCredentialAsync(this.Queue, true, this.SessionHandler);
			if (userToken == null)
			{
				return DspResult.Forbidden;
			}

			var version = GetSupportedVersion(this.Request);

			if (!this.SessionHandler.BillingCodesEnabled)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Codes are not activated in this instance.");
				}
				return Failed(HttpStatusCode.InternalServerError, "Codes are not activated in this instance.");
			}

			// The code comes from the value query parameter and is validated against the session's
			// user view.
			var code = this.Request.QueryString.AsString("value", null);
			var isValid = this.SessionHandler.DataSourceWrapper.DataSource.IsValid(code, this.SessionHandler.DataSourceWrapper.UserView);

			var builder = OpenRicohBuilder(version);
			builder.Write("<result", 1);
			builder.WriteAttribute("check", isValid);
			builder.WriteLine("/>", 1);

			// A valid code with UnblockAllAtLogin set becomes the session token's code, is
			// remembered as the account's last selected code and triggers PayAndUnblockAll with
			// suggestions always applied; the task is not awaited and only logged.
			if (isValid && this.SessionHandler.WesInstance.UnblockAllAtLogin)
			{
				this.SessionHandler.UserToken.Code = code;
				this.Watchdoc.LastSelectedBillingCodes.AddItem(this.SessionHandler.UserToken.Account, code);
				var task = this.SessionHandler.PayAndUnblockAll(this.Cancellation, true);
				if (Sioux.IsInfo && task != null)
				{
					Sioux.Info(task.ToString());
				}
			}

			return Xml(builder);
		}

		/// <summary>
		/// Builds a service provider from the context's services and mounts this controller at
		/// appPath under the name RicohScanAndShare; appPath must be non-null.
		/// </summary>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(appPath);
			var serviceProvider = context.GetServices().BuildServiceProvider();
			return new SimpleMvcApplication<RicohScanAndShareController>($"RicohScanAndShare", appPath, services: serviceProvider);
		}
	}
}
