/*
 * Drives a Ricoh SOP device for one print queue. It sends configuration through the inherited
 * Java-device channel, manages WebBrowserNX shortcuts and settings, and imports accounting job
 * logs. The constructor takes the queue id, a web API config (device host plus access token) and a
 * clock from the session handler. The shortcut, browser-settings and job-log calls all send Basic
 * credentials and an X-SS-AccessToken header on HTTPS port 443. Accounting follows the device's
 * joblog pages through nextLink, parses the collected entries, hands them to the queue's session
 * handler and then stores the last imported id and date so the next run resumes there. Failures
 * are written under the queue's accounting config node, and the next successful page clears them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web;
using NodaTime;
using NodaTime.TimeZones;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Networking.Snmp;
using Renvolia.Web.Client;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Models;
using Renvolia.WES.Java;
using Renvolia.Configuration;
using Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V20.Model;
using Sioux = Renvolia.Diagnostics.SiouxSink;
using Renvolia;
using Renvolia.Collections;
using Renvolia.Authentication;

namespace Renvolia.WES.Ricoh.Sop
{
	public class RicohSopDevice : WesJavaDevice
	{
		#region [ Class propertess ]

		/// <summary>
		/// One logger shared by every instance; each message is prefixed with the queue id so
		/// output from several devices can be told apart.
		/// </summary>
		private static readonly Sioux Sioux = new Sioux("WES", "RicohSopDevice");

		/// <summary>
		/// Format string for the JsonDbQueues key, filled with the queue id, that holds the id of
		/// the last imported job-log entry.
		/// </summary>
		public const string LAST_JOB_IMPORTED_ID_KEY = "{0}:AccountingId";

		public const string LAST_API_ERROR_KEY = "{0}:LastWebApiError";

		public string QueueId { get; }

		public WebApiConfig WebApiConfig { get; }

		public IClock Clock { get; }

		private RicohSopSessionHandler SessionHandler { get; }

		#endregion

		#region [ Constructors ]

		/// <summary>
		/// QueueId is assigned before GetWebApiConfig runs because that method's exception message
		/// uses it. Construction throws when no remote access token is available. UseHttps is
		/// forced on, so GetEntryPointPort always returns 443. The injectable clock drives the
		/// last-accounting-date and last-error timestamps.
		/// </summary>
		public RicohSopDevice(RicohSopSessionHandler sessionHandler, IClock clock = null) : base(sessionHandler.Queue, sessionHandler.WesInstance)
		{
			this.QueueId = sessionHandler.QueueId;
			this.WebApiConfig = GetWebApiConfig(sessionHandler.WesInstance, sessionHandler.Queue);
			this.Clock = clock ?? SystemClock.Instance;
			this.UseHttps = true;
			this.SessionHandler = sessionHandler;
		}

		/// <summary>
		/// The token is read from RicohSopHelper.RemoteToken, and a null or empty token throws. The
		/// host is the device IP.
		/// </summary>
		private WebApiConfig GetWebApiConfig(RicohSopWesInstance instance, Watchdoc.Queues.PrinterQueue queue)
		{
			var at = RicohSopHelper.RemoteToken;
			if(string.IsNullOrEmpty(at)) {
				throw new InvalidOperationException($"Queue[{this.QueueId}] cannot find accessToken...");
			}

			return new WebApiConfig
			{
				Host = this.DeviceIp,
				AccessToken = at
			};
		}

		#endregion

		#region [ Logic methods ]

		/// <summary>
		/// Returns an empty string when no id has been stored yet, which GetJobLog treats as "start
		/// from today".
		/// </summary>
		private string GetJobLogLastImportId()
		{
			return Context.JsonDbQueues.Get(string.Format(LAST_JOB_IMPORTED_ID_KEY, this.QueueId), string.Empty);
		}

		public DateTime? GetLastAccountingDate()
		{
			if(this.Queue != null) {
				return this.Queue.ConfigNode.GetDate("netpod/wes/last-accounting-date");
			}

			return null;
		}

		/// <summary>
		/// Stores the current instant in the system's default time zone, then asks Config to save
		/// later instead of writing straight away.
		/// </summary>
		public void SetLastAccountingDate()
		{
			if(this.Queue != null) {
				this.Queue.ConfigNode.SetDate("netpod/wes/last-accounting-date", Clock.GetCurrentInstant().InZone(DateTimeZoneProviders.Tzdb.GetSystemDefault()));
				Config.SaveLater();
			}
		}

		/// <summary>
		/// Tries two SNMP reads on one connection. First it walks the first OID and returns the
		/// first non-empty string from a valid, non-empty answer. If that yields nothing, it does a
		/// single GET on the second OID. Returns null when both fail; the second read may also give
		/// back null or an empty value.
		/// </summary>
		public async Task<string> RetrieveSerialNumberAsync(CancellationToken ct)
		{
			using(SnmpConnection cnx = SnmpConnection.Create(DeviceIp)) {
				// retrieve the serial on an already initiated sop device...
				var serialReponse = await cnx.WalkAsync(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17"), ct);
				foreach(var answer in serialReponse) {
					if(answer == null || !answer.IsValid || answer.IsEmpty) {
						continue;
					}

					var serialValue = answer.First?.GetValueAsString();
					if(!String.IsNullOrEmpty(serialValue)) {
						return serialValue;
					}
				}

				// try retrieving it on an unconfigured one...
				var unconfigSerialReponse = await cnx.GetAsync(Oid.FromOid("1.3.6.1.4.1.367.3.2.1.2.1.4"), ct);
				if(!unconfigSerialReponse.IsEmpty && unconfigSerialReponse.IsValid) {
					return unconfigSerialReponse.First?.GetValueAsString();
				}
			}

			return null;
		}

		/// <summary>
		/// A box id that is empty or still set to the "$AUTOSERIAL$" placeholder is replaced with
		/// the SNMP serial before the base config is sent, so the pushed config carries it. If no
		/// serial is found, the id is left unchanged.
		/// </summary>
		public override async Task<bool> UpdateConfigAsync(CancellationToken ct)
		{
			if(this.Queue != null) {
				if(String.IsNullOrEmpty(this.Queue.NetPodBoxId) || this.Queue.NetPodBoxId == "$AUTOSERIAL$") {
					var serial = await this.RetrieveSerialNumberAsync(ct);
					if(!String.IsNullOrEmpty(serial)) {
						this.Queue.NetPodBoxId = serial;
					}
				}
			}

			// send config
			var success = await base.UpdateConfigAsync(ct);

			return success;
		}

		/// <summary>
		/// Both arguments must be non-empty. The JSON body comes from GenerateShortcut, and
		/// failures are logged with the response body, not thrown. The result is whether the device
		/// answered with a success status code.
		/// </summary>
		public async Task<bool> CreateShortcut(string shortcutName, string shortcutUrl, WesImagesManager imgManager, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(shortcutName, nameof(shortcutName));
			Contract.NotNullOrEmpty(shortcutUrl, nameof(shortcutUrl));

			var requestParams = await this.GenerateShortcut(shortcutName, shortcutUrl, imgManager, ct).ConfigureAwait(false);

			var settings = this.GetWebApiDspSettings(this.WebApiConfig);
			// The third boolean and the port select HTTPS on 443, matching the UseHttps argument
			// position in DeleteResourceAsync.
			var query = await this.PostJsonAsync("/rws/sop/webbrowsernx/shortcuts/", requestParams, ct, false, false, true, 443, settings,
					onSuccess: (query) =>
					{
						if(Sioux.IsDebug) {
							Sioux.Debug($"Queue[{this.QueueId}] Shortcut creation success on {this.DeviceIp}");
						}
					},
					onError: (query, error, handled) =>
					{
						if(Sioux.IsError) {
							Sioux.Error($"Queue[{this.QueueId}] Shortcut creation failure on {this.DeviceIp}: " + query.Response.GetBodyAsText(), error);
						}
						return null;
					}
				).ConfigureAwait(false);

			return query.Response.IsSuccessStatusCode;
		}

		/// <summary>
		/// No DELETE verb is sent. The request is a POST carrying X-HTTP-Method-Override: DELETE,
		/// with a body holding only shortcutName. The settings object is built fresh on each call,
		/// so the extra header does not leak into other requests.
		/// </summary>
		public async Task<bool> DestroyShortcut(string shortcutName, CancellationToken ct)
		{
			var settings = this.GetWebApiDspSettings(this.WebApiConfig);
			settings.Headers.Add("X-HTTP-Method-Override", "DELETE");
			var query = await this.PostJsonAsync("/rws/sop/webbrowsernx/shortcuts/", new { shortcutName }, ct, false, false, true, 443, settings,
					onSuccess: (query) =>
					{
						if(Sioux.IsDebug) {
							Sioux.Debug($"Queue[{this.QueueId}] Shortcut destruction success on {this.DeviceIp}");
						}
					},
					onError: (query, error, handled) =>
					{
						if(Sioux.IsError) {
							Sioux.Error($"Queue[{this.QueueId}] Shortcut destruction failure on {this.DeviceIp}: " + query.Response.GetBodyAsText(), error);
						}
						return null;
					}
				).ConfigureAwait(false);

			return query.Response.IsSuccessStatusCode;
		}

		private async Task<JsonObject> GenerateShortcut(string name, string shortcutUrl, WesImagesManager imageManager, CancellationToken ct)
		{
			// When no image manager is given, a completed task of (null, null) stands in so the
			// await still works and the plain body is used.
			var img = await (imageManager?.GetImage("icon", ct) ?? Task.FromResult<(byte[], string)>((null, null))).ConfigureAwait(false);
			if(img.Item1 == null) {
				return new JsonObject
				{
					{"url", shortcutUrl},
					{"name", name}
				};
			}

			// The icon bytes are sent Base64-encoded under iconResource.
			return new JsonObject
			{
				{"url", shortcutUrl},
				{"name", name},
				{"iconResource", System.Convert.ToBase64String(img.Item1)},
			};
		}

		/// <summary>
		/// Returns false when GetJobLog yields a null list: a failed first page, or a user session
		/// that interrupted before any page was collected. Returns true for an empty list or after
		/// a successful import.
		/// </summary>
		public async Task<bool> ProcessAccounting(CancellationToken ct)
		{
			if(Queue == null) {
				throw new InvalidOperationException("Need queue to retrieve accounting...");
			}

			var kvp = await this.GetJobLog(ct).ConfigureAwait(false);
			if(Sioux.IsInfo) {
				Sioux.Info($"Queue[{QueueId}] retrieved {kvp.Value?.Count ?? 0} jobLog, inserting it...");
			}

			if(kvp.Value == null) {
				return false;
			}

			if(kvp.Value.Count == 0) {
				return true;
			}

			if(this.Queue != null) {
				// Entries are added before the last id is saved. If adding throws, the stored id
				// does not advance and the same logs are fetched again next run.
				await this.Queue.DeviceSessionHandler.AddExternalLogAsync(kvp.Value, ct).ConfigureAwait(false);
				await this.UpdateJobLogLastImportedId(kvp.Key, ct).ConfigureAwait(false);
			}

			return true;
		}

		/// <summary>
		/// The key is the id of the last entry to import and the value is the parsed entries. A
		/// null value means nothing usable was retrieved.
		/// </summary>
		public async Task<KeyValuePair<string, List<HALLogEntry>>> GetJobLog(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var lastId = this.GetJobLogLastImportId();
			string uri;

			// With no stored id, the query starts from today at 00:00 in local time, formatted as
			// yyyyMMddHHmm.
			if(String.IsNullOrEmpty(lastId)) {
				//get logs from today...
				uri = $"/rws/log/printerlog/devicelog/joblog.json?date={DateTime.Today.ToString("yyyyMMddHHmm")}";
				if(Sioux.IsInfo)
					Sioux.Info($"Queue[{QueueId}] Retrieving logs from today");
			} else {
				uri = "/rws/log/printerlog/devicelog/joblog.json?id=" + lastId;
				if(Sioux.IsInfo)
					Sioux.Info($"Queue[{QueueId}] Retrieving logs from id {lastId}");
			}

			var credentials = WebApiConfig.GetHttpAuthCredentials((RicohSopWesInstance) Instance, Queue);

			var settings = new DspSettings.Get
			{
				Host = WebApiConfig.Host,
				Authorization = "Basic " + this.Base64Encode(credentials.Item1 + ":" + credentials.Item2),
				Accept = "application/json",
				Headers = new HttpHeaderCollection
				{
					{ "X-SS-AccessToken", WebApiConfig.AccessToken }
				}
			};

			// hasError is cleared only when a page parses. A failure on the first page therefore
			// gives (null, null). A failure after an earlier good page leaves it false, so the
			// pages already collected are still parsed and returned.
			var jsonJobs = JsonArray.Empty;
			var hasError = true;
			if(Sioux.IsInfo) {
				Sioux.Info($"Queue[{QueueId}] Last account date {this.GetLastAccountingDate()}");
				Sioux.Info($"Queue[{QueueId}] Will start logs retrieving {DateTime.Now}");
			}

			// Each page's nextLink becomes the next uri. A missing link, or any failure path
			// setting uri to null, ends the loop.
			while(!String.IsNullOrEmpty(uri)) {

				// Checked before every page. If a user session is active (non-empty session id),
				// retrieval stops early. Pages already collected are parsed and returned;
				// otherwise (null, null) is returned, and ProcessAccounting then returns false
				// without moving the stored id.
				if(this.SessionHandler != null && this.SessionHandler.CurrentSessionId != Guid.Empty) {
					if(Sioux.IsInfo)
						Sioux.Info($"Queue[{QueueId}] Somebody is connected on the device {this.SessionHandler.CurrentSessionId}, just stop");
					
					if(jsonJobs.Count > 0) {
						var (partialEntries, partialLastId) = await RicohSopSessionHandler.ParseAccountingLogs(jsonJobs, this.LoginUser, Instance.WesAccounting, ct);
						return KeyValuePair.Create<string, List<HALLogEntry>>(partialLastId, partialEntries);
					}

					return KeyValuePair.Create<string, List<HALLogEntry>>(null, null);
				}

				if(Sioux.IsDebug) {
					Sioux.Debug($"Queue[{QueueId}] retrieving logs on {uri}");
				}

				await this.GetAsync(uri, ct, false, false, true, 443, settings,
				onSuccess: (query) =>
				{
					if(!query.Response.IsJsonBody) {
						if(Sioux.IsWarning) {
							Sioux.Warning($"Queue[{QueueId}] retrieve accounting logs failed, unexpected body type [{query.Response.ContentType}]");
						}

						// stop all
						uri = null;

						this.ReportAccountingError("InvalidResponse", null);

						return;
					}

					var jsonResponse = query.ResultAsJsonObject(false);
					if(jsonResponse == null) {
						if(Sioux.IsWarning) {
							Sioux.Warning($"Queue[{QueueId}] retrieve accounting logs failed, device returned an empty json response...");
						}
						// stop all
						uri = null;

						this.ReportAccountingError("InvalidResponse", null);

						return;
					}

					hasError = false;
					// A page without machineLog adds nothing but still counts as a success and
					// clears any recorded accounting error.
					jsonJobs.AddRange(jsonResponse.GetArray("machineLog") ?? JsonArray.Empty);
					uri = jsonResponse.Get<string>("nextLink");
					this.ReportAccountingSuccess();
				},
				onError: (query, error, handled) =>
				{
					// Any HTTP error ends paging. The callback returns null after reporting, and
					// the error itself is only logged and recorded.
					uri = null;
					if(!query.Response.IsJsonBody) {
						if(Sioux.IsWarning) {
							Sioux.Warning($"Queue[{QueueId}] get accounting unexpected error, response is {query.Response.ContentType}:{query.Response.StatusCode}/{query.Response.ReasonPhrase}");
						}

						this.ReportAccountingError("InvalidResponse", $"{query.Response.StatusCode}/{query.Response.ReasonPhrase}");

						return null;
					}

					var jsonResponse = query.ResultAsJsonObject(false);
					var jsonError = jsonResponse?.GetArray("errors");
					// Only the first entry of the errors array is examined.
					var jsonFirstError = jsonError?.Count > 0 ? jsonError?[0].AsObject() : null;

					var errorId = jsonFirstError?.Get<string>("message_id");
					var errorFromServer = jsonFirstError?.Get<string>("message");
					HttpStatusCode errorCode = query.Response.StatusCode;
					string errorMessage = null;
					// Each message needs both the status and the message_id to match. For example,
					// a 400 response with message_id error.invalid_header_value and message
					// X-SS-AccessToken maps to the wrong-token text. A 400 with any other id falls
					// through to the generic text.
					if(errorCode == HttpStatusCode.BadRequest
						&& errorId != null
						&& errorId == "error.invalid_header_value"
						&& errorFromServer == "X-SS-AccessToken")
						errorMessage = "Invalid header value (wrong access token for current device)";
					else if(errorCode == HttpStatusCode.Unauthorized
						&& errorId != null
						&& errorId == "error.login_failed") {
						errorMessage = "Unauthorized (invalid credentials, please verify machine administrator login and password for current device)";
					}
					else if(errorCode == HttpStatusCode.ServiceUnavailable
						&& errorId != null
						&& errorId == "error.system_busy")
						errorMessage = "System is busy";
					else if(errorCode == HttpStatusCode.InternalServerError
						&& errorId != null
						&& errorId == "error.other_internal_error") {
						errorMessage = "Internal error (something went wrong)";
					}
					else {
						errorMessage = "Unknwon error";
					}

					if(Sioux.IsDebug) {
						Sioux.Debug($"Queue[{QueueId}] error {errorCode.ToString()}: {errorMessage}.");
					}

					// errorId is stored as the error code and may be null when the body had no
					// errors array.
					ReportAccountingError(errorId, errorMessage);

					return null;
				}
				).ConfigureAwait(false);
			}

			if(Sioux.IsInfo) {
				Sioux.Info($"Queue[{QueueId}] Did finish logs retrieving {DateTime.Now}");
			}

			if(hasError) {
				return KeyValuePair.Create<string, List<HALLogEntry>>(null, null);
			}

			if(jsonJobs.Count > 0) {
				// LoginUser is passed as a callback so the parser can get a token for each job's
				// user.
				var (entries, lastImportedId) = await RicohSopSessionHandler.ParseAccountingLogs(jsonJobs, this.LoginUser, Instance.WesAccounting, ct);
				return KeyValuePair.Create<string, List<HALLogEntry>>(lastImportedId, entries);
			}

			// no accounting to retrieve...
			return KeyValuePair.Create<string, List<HALLogEntry>>(null, new List<HALLogEntry>());
		}

		/// <summary>
		/// Attempts a login-mode session for the user name alone, with no password or badge.
		/// Returns null when the queue has no session handler.
		/// </summary>
		public async Task<Token> LoginUser(string userName, CancellationToken ct)
		{
			if(this.Queue?.DeviceSessionHandler != null) {
				var result = await this.Queue.DeviceSessionHandler.TryLoginUser(LoginMode.login, userName, null, null, this.Queue.IpAddress, ct);
				return result.Token;
			}
			return null;
		}

		/// <summary>
		/// The id is written to the database first, then the last accounting date is stamped from
		/// the clock.
		/// </summary>
		public async Task UpdateJobLogLastImportedId(string id, CancellationToken ct)
		{
			// save the last id in db.
			await this.Context.JsonDbQueues.SetAsync(string.Format(RicohSopDevice.LAST_JOB_IMPORTED_ID_KEY, this.QueueId), id, ct).ConfigureAwait(false);
			this.SetLastAccountingDate();
		}

		/// <summary>
		/// Removes the three error entries written by ReportAccountingError, only when the
		/// accounting node exists.
		/// </summary>
		public void ReportAccountingSuccess()
		{
			if(this.Queue == null) {
				return;
			}

			var accountingNode = this.Queue.ConfigNode.GetConfigNode("accounting");
			if(accountingNode.Exists) {
				accountingNode.RemoveNode("error-code");
				accountingNode.RemoveNode("error-message");
				accountingNode.RemoveNode("last-error");
			}
		}

		/// <summary>
		/// Always logs, even without a queue. When a queue exists, it stores code, message and the
		/// raw current instant, unlike the last accounting date, which is converted to a zone.
		/// </summary>
		public void ReportAccountingError(string errorCode, string errorMessage)
		{
			if(Sioux.IsWarning) {
				Sioux.Warning("Accounting error on queue[" + this.QueueId + "]: " + errorCode + " | " + errorMessage);
			}

			if(this.Queue == null) {
				return;
			}

			this.Queue.ConfigNode.SetString("accounting/error-code", errorCode);
			this.Queue.ConfigNode.SetString("accounting/error-message", errorMessage);
			this.Queue.ConfigNode.SetDate("accounting/last-error", this.Clock.GetCurrentInstant());
		}

		#endregion

		#region [ Helpers methods ]

		/// <summary>
		/// Built fresh for each request. The config argument supplies host and token, and
		/// credentials are fetched for this instance and queue. Compact camel-cased JSON means
		/// anonymous-object members are serialized with camel-case names.
		/// </summary>
		private DspSettings.PostJson GetWebApiDspSettings(WebApiConfig config)
		{
			var configCredentials = WebApiConfig.GetHttpAuthCredentials((RicohSopWesInstance) Instance, Queue);
			return new DspSettings.PostJson
			{
				Host = config.Host,
				Authorization = "Basic " + this.Base64Encode(configCredentials.Item1 + ":" + configCredentials.Item2),
				Headers = new HttpHeaderCollection
				{
					{ "X-SS-AccessToken", config.AccessToken }
				},
				JsonSettings = CrystalJsonSettings.JsonCompact.CamelCased()
			};
		}

		/// <summary>
		/// UTF-8 bytes to Base64; for example "a:b" becomes "YTpi".
		/// </summary>
		private string Base64Encode(string plainText)
		{
			var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
			return System.Convert.ToBase64String(plainTextBytes);
		}

		#endregion

		/// <summary>
		/// WebBrowserNX settings are pushed only after the base config succeeds, and the push
		/// result becomes the overall result.
		/// </summary>
		public override async Task<bool> UpdateConfigAsync(JavaBaseConfig config, CancellationToken ct)
		{
			var success = await base.UpdateConfigAsync(config, ct);
			if(success) {
				success = await this.PushBrowserNXSettings(ct);
			}
			return success;
		}

		/// <summary>
		/// The resource name goes into the query via UrlUtility.FormatQuery on the fixed entry
		/// point. success becomes true only in onSuccess. OnDeleteResourceEnd receives null on
		/// success, or the error when it was not already handled. Config is saved later whenever a
		/// queue exists, whatever the outcome.
		/// </summary>
		public override async Task<bool> DeleteResourceAsync(string resource, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(resource, nameof(resource));
			this.OnBeforeDeleteResource(resource);

			var success = false;
			var entryPoint = await this.GetEntryPointUrl(ct).ConfigureAwait(false);
			var url = UrlUtility.FormatQuery(entryPoint + "?action=delete&ressource={0}", resource);
			var query = await this.PostAsync(url, null, ct, true, true, this.UseHttps, null, null, onSuccess: q =>
				{
					success = true;
					this.OnDeleteResourceEnd(null);
				},
				onError: (q, error, errorHandled) =>
				{
					if(!errorHandled) {
						this.OnDeleteResourceEnd(error);
					}

					return error;
				}).ConfigureAwait(false);

			if(this.Queue != null) {
				Config.SaveLater();
			}

			return success;
		}

		/// <summary>
		/// The constructor sets UseHttps to true, so this returns 443 unless UseHttps is changed
		/// afterwards.
		/// </summary>
		protected override int GetEntryPointPort()
		{
			return this.UseHttps ? 443 : 80;
		}

		/// <summary>
		/// A fixed path, returned synchronously without any request.
		/// </summary>
		protected override ValueTask<string> GetEntryPointUrl(CancellationToken ct)
		{
			return new ValueTask<string>("/rws/sop/watchdoc/watchdoc-entry-point");
		}
		
		#region [ web browser shortcut requests ]

		/// <summary>
		/// Every flag is sent, including the defaults, and initialPage is sent as null when not
		/// given. The result is whether the device returned a success status.
		/// </summary>
		public async Task<bool> PushBrowserNXSettings(CancellationToken ct, string initialPage = null, bool savePassword = false, bool saveFormData = false, bool saveCookie = false, bool storeApplicationCache = false, bool restrictUsageforUsers = false, bool checkSSLError = true)
		{
			var settings = this.GetWebApiDspSettings(this.WebApiConfig);
			var query = await this.PostJsonAsync("/rws/sop/webbrowsernx/settings", new {
					initialPage,
					savePassword,
					saveFormData,
					saveCookie,
					storeApplicationCache,
					restrictUsageforUsers,
					checkSSLError
				}, ct, false, false, true, 443, settings,
				onSuccess: (query) =>
				{
					if(Sioux.IsDebug) {
						Sioux.Debug($"Queue[{this.QueueId}] Successful configuration of WebBrowserNX on {this.DeviceIp}");
					}
				},
				onError: (query, error, handled) =>
				{
					if(Sioux.IsError) {
						Sioux.Error($"Queue[{this.QueueId}] Error while configuring WebBrowserNX on {this.DeviceIp}: " + query.Response.GetBodyAsText(), error);
					}
					return null;
				}
			);

			return query.Response.IsSuccessStatusCode;
		}

		#endregion
	}
}
