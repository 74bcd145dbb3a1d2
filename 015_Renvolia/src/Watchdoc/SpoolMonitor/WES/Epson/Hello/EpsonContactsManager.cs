/*
 * Creates or updates "scan to me" contacts on a printer's embedded admin website for the user
 * described by a Token. CreateScanToMeContacts chooses the host settings, preferring queue-level
 * values when their override flag is set and otherwise using instance values. It then logs in once
 * to collect two session cookies and probes which website generation the device serves. Next-gen
 * sites receive multipart forms that carry a setup token scraped from the contacts edit page,
 * while old sites receive URL-encoded bodies. Each path can write an email contact and an SMB
 * folder contact, and every request after login carries the same cookies on one DspWebClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.WES;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Logging;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Epson.Hello
{
	/// <summary>
	/// Holds the context, queue and instance for one device; the configuration that drives each
	/// call is read from the queue and instance nodes at call time rather than cached.
	/// </summary>
	public class EpsonContactsManager
	{
		public WatchdocContext Watchdoc { get; private set; }
		public PrinterQueue Queue { get; private set; }
		public WesInstance Instance { get; private set; }
		/// <summary>
		/// Used only to tag log lines; it is the queue identifier, not an identifier reported by
		/// the device.
		/// </summary>
		public string DeviceId => this.Queue.Id;

		/// <summary>
		/// One static log sink shared by every manager; each message is guarded by its level flag
		/// so the interpolated string is built only when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "EpsonContactsManager");

		/// <summary>
		/// Requires the name attribute to come before the value attribute inside the same input
		/// tag, because the pattern matches them in that order; the captured group is named
		/// "value".
		/// </summary>
		public static readonly Regex SetupTokenRegex = new Regex("<input[^>]*name=\"INPUTT_SETUPTOKEN\"[^>]*value=\"(?<value>[^\"]*)\"");
		/// <summary>
		/// IsWebSiteNextGen treats a match as the old site; the match is case-sensitive.
		/// </summary>
		public static readonly Regex WebsiteV1DetectionRegex = new Regex("<NOFRAMES>"); // absent of website v2
		/// <summary>
		/// Level passed to DumpDspQuery for every request and response this class traces.
		/// </summary>
		public static readonly WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;
		public static readonly string LoginUrl = "/PRESENTATION/ADVANCED/PASSWORD/SET";
		public static readonly string GetSetupTokenUrl = "/PRESENTATION/ADVANCED/CONTACTS/EDIT";
		public static readonly string CreateContactUrl = "/PRESENTATION/ADVANCED/CONTACTS/TOP";
		public static readonly string CreateContactOldUrl = "/PRESENTATION/ADVANCED/CONTACTS/SET";
		/// <summary>
		/// {0} is the login and {1} the password, both URL-encoded by GetSessionCookies before
		/// formatting.
		/// </summary>
		public static readonly string LoginBody = "SEL_SESSIONTYPE=ADMIN&INPUTT_USERNAME={0}&access=https&INPUTT_PASSWORD={1}&INPUTT_ACCSESSMETHOD=0&INPUTT_DUMMY=";
		/// <summary>
		/// {1} and {2} both receive the same encoded contact name, {0} the contact number and {3}
		/// the encoded email.
		/// </summary>
		public static readonly string OldSchoolSetAccountEmailPayload = "num={0}&SEL_TYPE=EMAIL&INPUTT_ENAME={1}&INPUTT_EKANA={2}&mail={3}&tab=0";
		/// <summary>
		/// Same layout as the email payload, plus path {3}, account {4} and password {5}, each
		/// URL-encoded by CreateSmbAccountOld.
		/// </summary>
		public static readonly string OldSchoolSetAccountSmbPayload = "num={0}&SEL_TYPE=SMB&INPUTT_FNAME={1}&INPUTT_FKANA={2}&INPUTT_FPATH={3}&INPUTT_FUNAME={4}&INPUTT_FPSWD={5}&tab=0";

		public EpsonContactsManager(WatchdocContext ctx, PrinterQueue queue, WesInstance instance)
		{
			this.Watchdoc = ctx;
			this.Queue = queue;
			this.Instance = instance;
		}

		/// <summary>
		/// Entry point that runs the whole sequence; login failure throws out of here before any
		/// contact is written, and the instance flag scan2me/enabled, when false, stops it before
		/// any network call.
		/// </summary>
		public async Task CreateScanToMeContacts(Token token, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info($"Queue[{this.Queue.Id}] creating scanToMe contact for user={token}");

			ConfigNode node;
			if (!this.Instance.ConfigNode.GetBoolean("scan2me/enabled", true)) return;

			// Each setting follows the same pattern: the queue override flag picks the queue key,
			// else the instance key is used. For example, with no override and no
			// device/website-secure, tls is true and port then defaults to 443.
			bool tls = (node = this.Queue.ConfigNode).GetBoolean("netpod/epson/overrides/website-secure", false) ?
				(node = this.Queue.ConfigNode).GetBoolean("netpod/epson/website-secure", true) :
				(node = this.Instance.ConfigNode).GetBoolean("device/website-secure", true);
			int port = (node = this.Queue.ConfigNode).GetBoolean("netpod/epson/overrides/website-port", false) ?
				(node = this.Queue.ConfigNode).GetInt("netpod/epson/website-port", tls ? 443 : 80) :
				(node = this.Instance.ConfigNode).GetInt("device/website-port", tls ? 443 : 80);

			// The client is disposed when both contact posts finish or one throws, so all requests
			// share its connection settings.
			using (var cli = new DspWebClient(this.Queue.IpAddress, port, tls))
			{
				string userName = (node = this.Queue.ConfigNode).GetBoolean("netpod/epson/overrides/login", false) ?
					(node = this.Queue.ConfigNode).GetString("netpod/epson/login", "admin") :
					(node = this.Instance.ConfigNode).GetString("device/login", "admin");

				// The password is decrypted with the context's SecureConfig; when the key is
				// absent the default "admin" is used.
				string password = (node = this.Queue.ConfigNode).GetBoolean("netpod/epson/overrides/password", false) ?
					(node = this.Queue.ConfigNode).GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/epson/password", "admin") :
					(node = this.Instance.ConfigNode).GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin");

				// Login must come first, because the returned cookies are the only session state
				// passed to the later posts.
				var cookies = await GetSessionCookies(cli, userName, password, ct).ConfigureAwait(false);
				// The generation probe is sent without cookies, so it does not depend on the login
				// result beyond ordering.
				bool isNextGen = await IsWebSiteNextGen(cli, ct).ConfigureAwait(false);

				if (isNextGen)
				{
					await SetupAccountsNextGen(cli, cookies, token, ct).ConfigureAwait(false);
				}
				else
				{
					await SetupAccountsOldSite(cli, cookies, token, ct).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Fetches the setup token once and reuses it for both forms; if it comes back null, each
		/// form sends an empty INPUTT_SETUPTOKEN part. Each contact is written only when its config
		/// flag is true and the token field is non-empty.
		/// </summary>
		public async Task SetupAccountsNextGen(DspWebClient cli, Dictionary<string, string> cookies, Token token, CancellationToken ct)
		{
			var setupToken = await GetSetupToken(cli, cookies, ct).ConfigureAwait(false);
			if (this.Instance.ConfigNode.GetBoolean("scan2me/email/enabled", true) && !String.IsNullOrEmpty(token.EMail))
			{ // set email account
				// Contact-id defaults to 1 for both email and folder, so without configuration
				// both posts address contact number 1, email first.
				var emailNumber = this.Instance.ConfigNode.GetInt("scan2me/email/contact-id", 1);
				var contactName = this.Instance.ConfigNode.GetString("scan2me/email/contact-name", null);
				if (Sioux.IsInfo) Sioux.Info($"Device[{this.DeviceId}]: Creating/Updating contact n°{emailNumber} with {contactName} to contain the email of the current user.");
				await CreateEmailAccount(cli, cookies, setupToken, emailNumber, contactName, token.EMail, ct).ConfigureAwait(false);
			}

			if (this.Instance.ConfigNode.GetBoolean("scan2me/folder/enabled", true) && !String.IsNullOrEmpty(token.HomeFolder))
			{ // set home folder
				var smbNumber = this.Instance.ConfigNode.GetInt("scan2me/folder/contact-id", 1);
				var contactName = this.Instance.ConfigNode.GetString("scan2me/folder/contact-name", null);
				var user = this.Instance.ConfigNode.GetString("scan2me/folder/login", null);
				// Decrypted with SecureConfig; null default means no folder password is
				// configured.
				var password = this.Instance.ConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "scan2me/folder/password", null);
				var suffix = this.Instance.ConfigNode.GetString("scan2me/folder/suffix", null);
				var homeFolder = token.HomeFolder;
				if (!String.IsNullOrEmpty(suffix))
				{
					// Path.Combine appends with the platform separator, and if the suffix is
					// rooted it returns the suffix alone. Example: "\\srv\home\al" plus "scans"
					// gives "\\srv\home\al\scans".
					homeFolder = System.IO.Path.Combine(homeFolder, suffix);
				}

				if (homeFolder.StartsWith(@"\\", StringComparison.Ordinal))
				{
					// Drops the leading UNC backslashes, so "\\srv\home\al\scans" becomes
					// "srv\home\al\scans" before it is placed in the form.
					homeFolder = homeFolder.Substring(2);
				}

				if (Sioux.IsInfo) Sioux.Info($"Device[{this.DeviceId}]: Creating/Updating contact n°{smbNumber} with {contactName} to contain the home folder of the current user.");
				await CreateSmbAccount(cli, cookies, setupToken, smbNumber, contactName, homeFolder, user, password, ct).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Old-site twin of SetupAccountsNextGen: same config keys, flags and home-folder handling,
		/// but no setup token is fetched and bodies are URL-encoded.
		/// </summary>
		public async Task SetupAccountsOldSite(DspWebClient cli, Dictionary<string, string> cookies, Token token, CancellationToken ct)
		{
			if (this.Instance.ConfigNode.GetBoolean("scan2me/email/enabled", true) && !String.IsNullOrEmpty(token.EMail))
			{ // set email account
				var emailNumber = this.Instance.ConfigNode.GetInt("scan2me/email/contact-id", 1);
				var contactName = this.Instance.ConfigNode.GetString("scan2me/email/contact-name", null);
				if (Sioux.IsInfo) Sioux.Info($"Device[{this.DeviceId}]: Creating/Updating contact n°{emailNumber} with {contactName} to contain the email of the current user.");
				await CreateEmailAccountOld(cli, cookies, emailNumber, contactName, token.EMail, ct).ConfigureAwait(false);
			}

			if (this.Instance.ConfigNode.GetBoolean("scan2me/folder/enabled", true) && !String.IsNullOrEmpty(token.HomeFolder))
			{ // set home folder
				var smbNumber = this.Instance.ConfigNode.GetInt("scan2me/folder/contact-id", 1);
				var contactName = this.Instance.ConfigNode.GetString("scan2me/folder/contact-name", null);
				var user = this.Instance.ConfigNode.GetString("scan2me/folder/login", null);
				var password = this.Instance.ConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "scan2me/folder/password", null);
				var suffix = this.Instance.ConfigNode.GetString("scan2me/folder/suffix", null);
				var homeFolder = token.HomeFolder;
				if (!String.IsNullOrEmpty(suffix))
				{
					homeFolder = System.IO.Path.Combine(homeFolder, suffix);
				}

				// Same UNC prefix removal as the next-gen path, so both site generations receive
				// the path in the same form.
				if (homeFolder.StartsWith(@"\\", StringComparison.Ordinal))
				{
					homeFolder = homeFolder.Substring(2);
				}


				if (Sioux.IsInfo) Sioux.Info($"Device[{this.DeviceId}]: Creating/Updating contact n°{smbNumber} with {contactName} to contain the home folder of the current user.");
				await CreateSmbAccountOld(cli, cookies, smbNumber, contactName, homeFolder, user, password, ct).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Posts the admin login form and returns only the EPSON_COOKIE_SESSIONTYPE and
		/// EPSON_COOKIE_SESSION cookies, which later requests resend through
		/// HttpCookies.BuildCookie. A non-success status logs a warning and throws
		/// InvalidOperationException.
		/// </summary>
		public async Task<Dictionary<string, string>> GetSessionCookies(DspWebClient cli, string login, string password, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] trying to retreive session cookie");

			System.Diagnostics.Stopwatch sw = null;
			// The stopwatch exists only when profiling is on; the null-conditional calls below
			// cover the case where it was never started.
			if (Sioux.IsProfile) sw = System.Diagnostics.Stopwatch.StartNew();

			var body = String.Format(LoginBody, UrlEncoding.EncodeData(login), UrlEncoding.EncodeData(password));
			DspQuery query = await cli.PostAsync(LoginUrl, Slice.FromString(body), ct).ConfigureAwait(false);

			if (Sioux.IsProfile) Sioux.Profile($"Queue[{this.Queue.Id}] request to retrieve cookie took {sw?.Elapsed}");
			sw?.Stop();
			this.Queue.DeviceSessionHandler?.Logger.DumpDspQuery(TRACE_LEVEL, query);

			if (!query.Response.IsSuccessStatusCode)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot configure contacts in device[{this.DeviceId}], failed to login to website, got {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
				throw new InvalidOperationException(@"Failed to login to website...");
			}

			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] successfully retrieved cookie");

			var dictCookies = new Dictionary<string, string>();
			// Every Set-Cookie header is parsed, and cookies with other names are discarded.
			// Dictionary.Add throws if one of the two kept names appears twice in the response.
			foreach (var cookie in query.Response.Headers.GetValues("Set-Cookie").SelectMany(HttpCookies.Parse))
			{
				if (cookie.Name == "EPSON_COOKIE_SESSIONTYPE")
					dictCookies.Add(cookie.Name, cookie.Value);
				if (cookie.Name == "EPSON_COOKIE_SESSION")
					dictCookies.Add(cookie.Name, cookie.Value);
			}
			return dictCookies;
		}

		/// <summary>
		/// Requests the contacts edit page with the session cookie and a multipart form (page 1,
		/// listnum 50, NUMBER 2), then scrapes the first non-empty INPUTT_SETUPTOKEN value. A
		/// non-success status throws, while a page without a usable token logs a warning and
		/// returns null.
		/// </summary>
		public async Task<string> GetSetupToken(DspWebClient cli, Dictionary<string, string> cookies, CancellationToken ct)
		{
			HttpHeaderCollection hdrs = new HttpHeaderCollection();
			hdrs.Set("Cookie", HttpCookies.BuildCookie(cookies));

			var form = HttpMimeMultipartMessage.CreateNewMultipartForm();
			// The MIME-Version header is copied from the form so that it matches the multipart
			// body sent below.
			hdrs.Set("MIME-Version", form.MimeVersion.Value);
			form.AddFormData(null, Slice.FromString("1"), false, null, "page");
			form.AddFormData(null, Slice.FromString("50"), false, null, "listnum");
			form.AddFormData(null, Slice.FromString("2"), false, null, "NUMBER");

			var settings = new DspSettings.Post
			{
				Headers = hdrs
			};

			DspQuery query = await cli.PostAsync(GetSetupTokenUrl, form.ToBytes().AsSlice(), settings, ct).ConfigureAwait(false);
			this.Queue.DeviceSessionHandler?.Logger.DumpDspQuery(TRACE_LEVEL, query);

			if (!query.Response.IsSuccessStatusCode)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Cannot configure contacts in device[{this.DeviceId}], failed to retrieve setupToken, got {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
				throw new InvalidOperationException(@"Failed to retreive setupToken...");
			}


			// The body is decoded as UTF-8 and every regex match is scanned in document order, so
			// the first non-empty captured value wins.
			var matches = SetupTokenRegex.Matches(query.Response.GetBodyAsText(System.Text.Encoding.UTF8));
			foreach (Match match in matches)
			{
				if (match.Groups.Count > 0)
				{
					var token = match.Groups["value"].Value;
					if (!String.IsNullOrEmpty(token))
					{
						return token;
					}
				}
			}

			if (Sioux.IsWarning)
				Sioux.Warning($"Cannot configure contacts in device[{this.DeviceId}], failed to retrieve setupToken, no match was found...");
			return null;
		}

		/// <summary>
		/// Decides the site generation from /PRESENTATION/ADVANCED/COMMON/TOP. A non-success status
		/// is treated as next-gen (returns true) instead of throwing, so the caller then takes the
		/// setup-token path.
		/// </summary>
		public async Task<bool> IsWebSiteNextGen(DspWebClient cli, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] trying to find out generation of the device...");
			System.Diagnostics.Stopwatch sw = null;
			if (Sioux.IsProfile) sw = System.Diagnostics.Stopwatch.StartNew();
			DspQuery query = await cli.GetAsync("/PRESENTATION/ADVANCED/COMMON/TOP", new DspSettings.Get(), ct).ConfigureAwait(false);
			if (Sioux.IsProfile) Sioux.Profile($"Queue[{this.Queue.Id}] request gueess device type took {sw?.Elapsed}");
			sw?.Stop();
			this.Queue.DeviceSessionHandler?.Logger.DumpDspQuery(TRACE_LEVEL, query);

			if (!query.Response.IsSuccessStatusCode)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Device[{this.DeviceId}] Could not determin website generation, assuming most recent...");
				return true;
			}

			// A page containing the old-site marker yields false; any other successful page yields
			// true.
			var isNextGen = !WebsiteV1DetectionRegex.IsMatch(query.Response.GetBodyAsText(System.Text.Encoding.UTF8));
			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] device web site is nextGen={isNextGen}");
			return isNextGen;
		}

		/// <summary>
		/// Writes an email contact through the old site's URL-encoded endpoint using the session
		/// cookies. The reply is only traced through the queue's session logger.
		/// </summary>
		public async Task CreateEmailAccountOld(DspWebClient cli, Dictionary<string, string> cookies, int contactNb, string contactName, string email, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] Creating email account using old website...");

			HttpHeaderCollection hdrs = new HttpHeaderCollection();
			hdrs.Set("Cookie", HttpCookies.BuildCookie(cookies));

			var settings = new DspSettings.Post
			{
				Headers = hdrs
			};

			// Turns a null name into an empty string so the encoded ENAME and EKANA fields are
			// present but empty.
			if (String.IsNullOrEmpty(contactName)) contactName = string.Empty;

			var body = String.Format(OldSchoolSetAccountEmailPayload,
				contactNb,
				UrlEncoding.EncodeData(contactName),
				UrlEncoding.EncodeData(contactName),
				UrlEncoding.EncodeData(email));

			System.Diagnostics.Stopwatch sw = null;
			if (Sioux.IsProfile) sw = System.Diagnostics.Stopwatch.StartNew();
			DspQuery query = await cli.PostAsync(CreateContactOldUrl, Slice.FromString(body), settings, ct).ConfigureAwait(false);
			if (Sioux.IsProfile) Sioux.Profile($"Queue[{this.Queue.Id}] request to create email account took {sw?.Elapsed}");
			sw?.Stop();
			this.Queue.DeviceSessionHandler?.Logger.DumpDspQuery(TRACE_LEVEL, query);
		}

		/// <summary>
		/// Not async: the form is built synchronously and the CreateAccount task is returned
		/// directly, so an exception from building the form surfaces at the call rather than in the
		/// task.
		/// </summary>
		public Task CreateEmailAccount(DspWebClient cli, Dictionary<string, string> cookies, string setupToken, int contactNb, string contactName, string email, CancellationToken ct)
		{
			var form = BuildCreateContactEmailForm(contactNb, contactName, email, setupToken);
			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] Creating email account using nextGen webSite");
			return this.CreateAccount(cli, cookies, form, ct);
		}
		
		/// <summary>
		/// Writes an SMB folder contact through the same old-site endpoint, sending the path,
		/// folder login and password URL-encoded in one body.
		/// </summary>
		public async Task CreateSmbAccountOld(DspWebClient cli, Dictionary<string, string> cookies, int contactNb, string contactName, string path, string account, string password, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] Creating email account using old website...");

			HttpHeaderCollection hdrs = new HttpHeaderCollection();
			hdrs.Set("Cookie", HttpCookies.BuildCookie(cookies));

			var settings = new DspSettings.Post
			{
				Headers = hdrs
			};

			// Same null-name handling as the old email path, so both name fields are sent empty.
			if (String.IsNullOrEmpty(contactName)) contactName = string.Empty;

			var body = String.Format(OldSchoolSetAccountSmbPayload,
				contactNb,
				UrlEncoding.EncodeData(contactName),
				UrlEncoding.EncodeData(contactName),
				UrlEncoding.EncodeData(path),
				UrlEncoding.EncodeData(account),
				UrlEncoding.EncodeData(password));

			System.Diagnostics.Stopwatch sw = null;
			if (Sioux.IsProfile) sw = System.Diagnostics.Stopwatch.StartNew();
			DspQuery query = await cli.PostAsync(CreateContactOldUrl, Slice.FromString(body), settings, ct).ConfigureAwait(false);
			if (Sioux.IsProfile) Sioux.Profile($"Queue[{this.Queue.Id}] request to create smb account took {sw?.Elapsed}");
			sw?.Stop();
			this.Queue.DeviceSessionHandler?.Logger.DumpDspQuery(TRACE_LEVEL, query);
		}

		/// <summary>
		/// Builds the SMB multipart form with the setup token and hands it to CreateAccount,
		/// returning that task unawaited, like CreateEmailAccount.
		/// </summary>
		public Task CreateSmbAccount(DspWebClient cli, Dictionary<string, string> cookies, string setupToken, int contactNb, string contactName, string path, string account, string password, CancellationToken ct)
		{
			var form = BuildCreateContactSMBForm(contactNb, contactName, path, account, password, setupToken);
			if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.Queue.Id}] Creating smb account using nextGen webSite");
			return this.CreateAccount(cli, cookies, form, ct);
		}

		/// <summary>
		/// Shared sender for both next-gen contact forms: it posts the serialized multipart body to
		/// CONTACTS/TOP with the session cookies. A non-success status logs a warning and throws
		/// InvalidOperationException.
		/// </summary>
		private async Task CreateAccount(DspWebClient cli, Dictionary<string, string> cookies, HttpMimeMultipartMessage form, CancellationToken ct)
		{
			HttpHeaderCollection hdrs = new HttpHeaderCollection();
			hdrs.Set("Cookie", HttpCookies.BuildCookie(cookies));
			var settings = new DspSettings.Post
			{
				Headers = hdrs
			};

			System.Diagnostics.Stopwatch sw = null;
			if (Sioux.IsProfile) sw = System.Diagnostics.Stopwatch.StartNew();
			DspQuery query = await cli.PostAsync(CreateContactUrl, form.ToBytes().AsSlice(), settings, ct).ConfigureAwait(false);
			if (Sioux.IsProfile) Sioux.Profile($"Queue[{this.Queue.Id}] request to create account took {sw?.Elapsed}");
			sw?.Stop();
			this.Queue.DeviceSessionHandler?.Logger.DumpDspQuery(TRACE_LEVEL, query);

			if (!query.Response.IsSuccessStatusCode)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Cannot configure contacts in device[{this.DeviceId}], failed to retrieve setupToken, got {query.Response.StatusCode}:{query.Response.ReasonPhrase}");
				throw new InvalidOperationException(@"Failed to retreive createAccount...");
			}
		}

		/// <summary>
		/// Builds the full next-gen contact form for an email entry: every field of the device's
		/// contact editor is sent, with fixed values for the fax, folder and transfer fields that
		/// an email contact leaves unused. The contact name fills both INPUTT_NAME and
		/// INPUTT_INDEX.
		/// </summary>
		HttpMimeMultipartMessage BuildCreateContactEmailForm(int contactNumber, string contactName, string email, string setupToken)
		{
			var form = HttpMimeMultipartMessage.CreateNewMultipartForm();

			// The contact number is sent as its decimal text, for example 1 becomes "1".
			form.AddFormData(null, Slice.FromString(String.Format("{0}", contactNumber)), false, null, "NUMBER");
			form.AddFormData(null, String.IsNullOrEmpty(contactName) ? Slice.Empty : Slice.FromString(contactName), false, null, "INPUTT_NAME");
			form.AddFormData(null, String.IsNullOrEmpty(contactName) ? Slice.Empty : Slice.FromString(contactName), false, null, "INPUTT_INDEX");
			form.AddFormData(null, Slice.FromString("NOTSELECT"), false, null, "INPUTD_CATEGORY");
			form.AddFormData(null, Slice.FromString("EMAIL"), false, null, "INPUTD_TYPE");
			form.AddFormData(null, Slice.FromString("ON"), false, null, "INPUTC_USEREGULARY");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FAXNUMBER");
			form.AddFormData(null, Slice.FromString("ON"), false, null, "INPUTD_FAXSPEED");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_SUBADDRESS");
			form.AddFormData(null, Slice.FromString("**********"), false, null, "INPUTT_FAXPASSWORD");
			// A null or empty email becomes an empty part rather than being omitted, so the field
			// list stays the same.
			form.AddFormData(null, String.IsNullOrEmpty(email) ? Slice.Empty : Slice.FromString(email), false, null, "INPUTT_EMAILADDRESS");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_BACKUPEMAILADDRESS");
			form.AddFormData(@"application/octet-stream", Slice.Empty, false, null, "INPFILE");
			form.AddFormData(null, Slice.FromString("FTPS"), false, null, "INPUTD_SECURECONNECTION");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERPATHFTP");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERPATHSMB");
			form.AddFormData(null, Slice.FromString("HTTP"), false, null, "INPUTD_WEBDAVSECURECONNECTION");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERPATHWEBDAV");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERUSERNAME");
			form.AddFormData(null, Slice.FromString("**********"), false, null, "INPUTT_FOLDERPASSWORD");
			form.AddFormData(null, Slice.FromString("ACTIVE"), false, null, "INPUTD_CONNECTMODE");
			form.AddFormData(null, Slice.FromString("ON"), false, null, "INPUTC_USEREGULARY");
			form.AddFormData(null, Slice.FromString("0"), false, null, "INPUTT_PORTNUM");
			form.AddFormData(null, Slice.FromString("ENABLE"), false, null, "INPUTR_CERTVALIDATION");
			form.AddFormData(null, Slice.FromString("NOTUSE"), false, null, "INPUTR_PROXYSERVER");
			form.AddFormData(null, Slice.FromString("**********"), false, null, "INPUTT_FAXPASSWORD");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERPATHCLOUDSTORAGE");
			form.AddFormData(null, Slice.FromString("1"), false, null, "page");
			form.AddFormData(@"application/octet-stream", Slice.FromString("50"), false, null, "listnum");
			form.AddFormData(null, Slice.FromString("0"), false, null, "pageGroup");
			form.AddFormData(null, Slice.FromString("0"), false, null, "listnumGroup");
			form.AddFormData(null, Slice.FromString("SET"), false, null, "EXEID");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_EMAILGROUP");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FAXGROUP");
			// The setup token is the last part; a null token from GetSetupToken becomes an empty
			// value.
			form.AddFormData(null, String.IsNullOrEmpty(setupToken) ? Slice.Empty : Slice.FromString(setupToken), false, null, "INPUTT_SETUPTOKEN");
			return form;
		}

		/// <summary>
		/// SMB counterpart of BuildCreateContactEmailForm: INPUTD_TYPE is SMB, the stripped path
		/// goes in INPUTT_FOLDERPATHSMB, and the folder login and password fill
		/// INPUTT_FOLDERUSERNAME and INPUTT_FOLDERPASSWORD. Fax and email fields are sent empty or
		/// with fixed values.
		/// </summary>
		HttpMimeMultipartMessage BuildCreateContactSMBForm(int contactNumber, string contactName, string path, string account, string password, string setupToken)
		{
			var form = HttpMimeMultipartMessage.CreateNewMultipartForm();

			form.AddFormData(null, Slice.FromString(String.Format("{0}", contactNumber)), false, null, "NUMBER");
			// The contact name fills both name fields, or both are empty when it is null or empty.
			form.AddFormData(null, !String.IsNullOrEmpty(contactName) ? Slice.FromString(contactName) : Slice.Empty, false, null, "INPUTT_NAME");
			form.AddFormData(null, !String.IsNullOrEmpty(contactName) ? Slice.FromString(contactName) : Slice.Empty, false, null, "INPUTT_INDEX");
			form.AddFormData(null, Slice.FromString("NOTSELECT"), false, null, "INPUTD_CATEGORY");
			form.AddFormData(null, Slice.FromString("SMB"), false, null, "INPUTD_TYPE");
			form.AddFormData(null, Slice.FromString("ON"), false, null, "INPUTC_USEREGULARY");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FAXNUMBER");
			form.AddFormData(null, Slice.FromString("FOLLOW"), false, null, "INPUTD_FAXSPEED");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_SUBADDRESS");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FAXPASSWORD");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_EMAILADDRESS");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_BACKUPEMAILADDRESS");
			form.AddFormData(@"application/octet-stream", Slice.Empty, false, null, "INPFILE");
			form.AddFormData(null, Slice.FromString("FTP"), false, null, "INPUTD_SECURECONNECTION");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERPATHFTP");
			form.AddFormData(null, Slice.FromString(path), false, null, "INPUTT_FOLDERPATHSMB");
			form.AddFormData(null, Slice.FromString("HTTP"), false, null, "INPUTD_WEBDAVSECURECONNECTION");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERPATHWEBDAV");
			form.AddFormData(null, Slice.FromString(account), false, null, "INPUTT_FOLDERUSERNAME");
			form.AddFormData(null, Slice.FromString(password), false, null, "INPUTT_FOLDERPASSWORD");
			form.AddFormData(null, Slice.FromString("ACTIVE"), false, null, "INPUTD_CONNECTMODE");
			form.AddFormData(null, Slice.FromString("21"), false, null, "INPUTT_PORTNUM");
			form.AddFormData(null, Slice.FromString("NOTUSE"), false, null, "INPUTR_PROXYSERVER");
			form.AddFormData(null, Slice.Empty, false, null, "INPUTT_FOLDERPATHCLOUDSTORAGE");
			form.AddFormData(null, Slice.FromString("1"), false, null, "page");
			form.AddFormData(null, Slice.FromString("50"), false, null, "listnum");
			form.AddFormData(null, Slice.FromString("0"), false, null, "pageGroup");
			form.AddFormData(null, Slice.FromString("0"), false, null, "listnumGroup");
			form.AddFormData(null, Slice.FromString("SET"), false, null, "EXEID");
			form.AddFormData(null, Slice.FromString("00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000"), false, null, "INPUTT_FAXGROUP");
			form.AddFormData(null, Slice.FromString("00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000"), false, null, "INPUTT_EMAILGROUP");
			// Same token handling as the email form: a null or empty setup token is sent as an
			// empty part.
			form.AddFormData(null, String.IsNullOrEmpty(setupToken) ? Slice.Empty : Slice.FromString(setupToken), false, null, "INPUTT_SETUPTOKEN");
			return form;
		}
	}
}
