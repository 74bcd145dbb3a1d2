/*
 * Configures Sharp OSA devices for server-side login, pull print and scan, and removes that setup,
 * by driving the device's own HTML administration pages: it posts form bodies and reads the
 * returned markup with regular expressions. Install and uninstall follow one order: record the
 * action in the queue configuration, probe whether the device redirects to HTTPS, read the OSA
 * version to pick page URLs, log in for a session cookie, then post the account page, push or
 * delete list applications, set the card reader and reboot. Properties such as ForcedHttps,
 * OsaVersion, the page URLs and DeviceSessionId are set by earlier steps and read by later ones,
 * so the helpers depend on that sequence having run. Each step reports its outcome through
 * SetModuleStatus, which writes it both to the queue's configuration node and to the report list
 * returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Web.Views;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using System.IO;

namespace Renvolia.WES.Sharp.OSA
{
	public class SharpWesInstaller : WesJavaDevice
	{
		#region Private Constants

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "SharpWesInstaller");

		/// <summary>
		/// Captures the text of the first paragraph whose class is "err". The device's pages use it
		/// to show a form rejection, so both the account-page install and the list-app push test
		/// for it before treating a response as success.
		/// </summary>
		private static readonly Regex s_amx2ErrorRegex = new Regex("<p[^>]*class\\s*=\\s*\"err\"[^>]*>(?<message>[^<]*)");
		/// <summary>
		/// Only checks that the response contains the application-list form.
		/// GetAppNumberFromAmx2Response treats its absence as a failed push, even when no error
		/// paragraph was found.
		/// </summary>
		private static readonly Regex s_amx2FormRegex =  new Regex("<\\s*form[^>]*name*\\s*=\\s*\"APP_Osa_App_List\"[^>]*>");
		/// <summary>
		/// Matches one row of the application list on devices older than OSA 5.0. It captures the
		/// form id (two digit groups separated by a comma), the numeric app id from the entry link,
		/// and the displayed name; callers walk all rows with NextMatch.
		/// </summary>
		private static readonly Regex s_amx2AppSlotRegex = new Regex("<\\s*td\\s*>\\s*<\\s*input[^>]*value\\s*=\\s*\"(?<formId>\\d+,\\d+)\"[^>]*>\\s*<\\s*a\\s*href\\s*=\".*app_osa_app_entry\\.html\\?appid=(?<appId>\\d+)\"\\s*>\\s*(?<appName>[^<]*)\\s*</\\s*a\\s*>");
		/// <summary>
		/// Same row shape as the pre-5.0 pattern, but for 5.0 and later: the link sits inside a
		/// label element and points to the standard-entry page. RetrieveAppFormId and
		/// GetAppNumberFromAmx2Response choose between the two patterns with the same OsaVersion
		/// &lt; 5.0 test.
		/// </summary>
		private static readonly Regex s_amx2AppSlotRegexOsa5 = new Regex("<\\s*td\\s*>\\s*<\\s*input[^>]*value\\s*=\\s*\"(?<formId>\\d+,\\d+)\"[^>]*>\\s*<label .*>\\s*<\\s*a\\s*href\\s*=\".*osa_app_std_entry\\.html\\?appid=(?<appId>\\d+)\"\\s*>\\s*(?<appName>[^<]*)\\s*</\\s*a\\s*>");
		/// <summary>
		/// Scrapes name/value pairs from input tags so that a form can be posted back with its
		/// current values. It only captures inputs whose name attribute comes before their value
		/// attribute, and it stops the name at the first double quote.
		/// </summary>
		private static readonly Regex s_findInputsRegex = new Regex("<\\s*input[^>]*name=\"(?<name>[^\"]*)[^>]*value=\"(?<value>[^\"]*)\"");

		/// <summary>
		/// Version thresholds that drive behaviour. Below 4.5 the list-app icon is a GIF; at 5.0
		/// the page URLs and the list-row pattern change; at 5.5 authentication is switched on
		/// through the account page, and the separate card-reader post is skipped.
		/// </summary>
		private static readonly Version OSA_VERSION_45 = new Version(4, 5);
		private static readonly Version OSA_VERSION_50 = new Version(5, 0);
		private static readonly Version OSA_VERSION_55 = new Version(5, 5);
		#endregion

		#region Private Members

		/// <summary>
		/// Login form body for devices with authentication disabled: only the password fills a
		/// placeholder. GetDeviceSessionIdAsync tries this body first and falls back to
		/// AuthEnabledConnectBody, which fills login then password, when no session results.
		/// </summary>
		public string AuthDisabledConnectBody { get { return UrlUtility.FormatQuery(AUTH_DISABLED_CONNECT_BODY, DevicePassword); } }
		public string AuthEnabledConnectBody { get { return UrlUtility.FormatQuery(AUTH_ENABLED_CONNECT_BODY, DeviceLogin, DevicePassword); } }

		private const string AUTH_DISABLED_CONNECT_BODY = "ggt_select%2810009%29=3&ggt_textbox%2810003%29={0}&action=loginbtn&ggt_hidden%2810008%29=5";
		private const string AUTH_ENABLED_CONNECT_BODY = "ggt_textbox%2810002%29={0}&ggt_textbox%2810003%29={1}&ggt_select%2810004%29=0&action=loginbtn&ggt_hidden%2810008%29=0";
		/// <summary>
		/// URL-encoded form posted to the account page. Its three placeholders are filled by
		/// InstallAppliBody with the product name, the login URL and the service URL, in that
		/// order.
		/// </summary>
		private const string INSTALL_APPLI_BODY = "ggt_select%281%29=1&ggt_checkbox%282%29=1&ggt_select%284%29=1&ggt_textbox%285%29={0}&ggt_textbox%286%29={1}&ggt_textbox%287%29={2}&ggt_textbox%288%29=60&ggt_select%2814%29=2&ggt_textbox%2815%29=&ggt_textbox%2816%29=&ggt_textbox%2817%29=20&ggt_select%2822%29=2&ggt_textbox%2823%29=&ggt_textbox%2824%29=&ggt_textbox%2825%29=20&ggt_select%2830%29=2&ggt_textbox%2831%29=&ggt_textbox%2832%29=&ggt_textbox%2833%29=20&ggt_select%2861%29=1&ggt_select%2862%29=1&action=submitbtn";
		/// <summary>
		/// Delete request for the application list. Its single placeholder takes the URL-encoded
		/// form id found by RetrieveAppFormId.
		/// </summary>
		private const string UNINSTALL_AMX2_BODY = "AppListWebchange=&ggt_table%281%2C0%29={0}&action=deletebtn&ggt_hidden%282%29=";
		private const string ENABLE_AUTH_BODY = "AccountWebChange=&ggt_select%281%29=1&ggt_radio%287%29=0&ggt_textbox%2881%29=&action=ggt_select%281%29&token1=TOKEN1_PLACEHOLDER&token2=TOKEN2_PLACEHOLDER&ordinate=0&ggt_hidden%2813%29=0&ggt_hidden%2820%29=0&ggt_hidden%2821%29=0&ggt_hidden%2822%29=1&encFixedUserPasswd=ENCRYPTED_PASSWORD_PLACEHOLDER";
		/// <summary>
		/// Multipart field names sent by PushAmx2App when it creates a list application. The
		/// textboxes carry the name, target URL and timeout, and the icon file field carries the
		/// image bytes.
		/// </summary>
		private const string AMX2_WEB_CHANGE = "AppEntryWebchange";
		private const string AMX2_TB1 = "ggt_textbox(1)";
		private const string AMX2_TB2 = "ggt_textbox(2)";
		private const string AMX2_TB3 = "ggt_textbox(3)";
		private const string AMX2_S14 = "ggt_select(14)";
		private const string AMX2_S15 = "ggt_select(15)";
		private const string CARD_READER_CB = "ggt_checkbox(92)";
		private const string AMX2_SUBMIT_BTN = "submitbtn";
		private const string AMX2_ACTION = "action";
		private const string AMX2_HIDDEN4 = "ggt_hidden(4)";
		private const string AMX2_ICON = "AppOsaAppEntryIcon";
		private const string AMX2_CB5 = "ggt_checkbox(5)";
		private const string AMX2_ICON_FILE = "AppOsaAppEntryIconFile";
		/// <summary>
		/// Icon files looked up under the configured redist folder. The default GIF is used below
		/// OSA 4.5 and the PNGs from 4.5 on; an OEM licence replaces both with "Icon-" plus the OEM
		/// code plus ".gif".
		/// </summary>
		private const string DEFAULT_AMX2_ICON_FILE_NAME = "WatchdocIcon.gif";
		private const string OSA50_AMX2_ICON_FILE_NAME = "TakeAwayIconW-Sharp50.png";
		private const string OSA50_AMX2_SCAN_ICON_FILE_NAME = "WeScanIconW-Sharp50.png";
		/// <summary>
		/// Base path inside the queue configuration where the pushed application slot numbers are
		/// stored and later read back for removal.
		/// </summary>
		private const string OSA_XPATH = "netpod/sharp/osa";
		#endregion

		#region Properties

		/// <summary>
		/// Builds the account-page install body from the server address and ports. For example,
		/// with UiVersion null the default "V2" gives a login path ending "/2.0/Web/Login", and any
		/// other value gives "/3.0/Web/Login". The login URL uses the secure port only when
		/// SecureUserInterface is set, and the service URL only when SecureWebService is set.
		/// </summary>
		public string InstallAppliBody
		{
			get
			{
				string loginUrl;
				string serviceUrl;
				string uiVersion = Instance?.UiVersion ?? "V2";
				string uiPath = SharpOsaHelper.DefaultApplicationPath + "/" + (uiVersion == "V2" ? "2.0" : "3.0") + "/Web/Login";
				string servicePath = SharpOsaHelper.DefaultApplicationPath + "/1.0/Service";

				if (SecureUserInterface)
					loginUrl = KTL.FormatHttpUrl(WDHostName, true, WDSecurePort, uiPath);
				else
					loginUrl = KTL.FormatHttpUrl(WDHostName, false, WDUnsecurePort, uiPath);

				if (SecureWebService)
					serviceUrl = KTL.FormatHttpUrl(WDHostName, true, WDSecurePort, servicePath);
				else
					serviceUrl = KTL.FormatHttpUrl(WDHostName, false, WDUnsecurePort, servicePath);

				string productName = Renvolia.Oem.Watchdoc.Name;
				return UrlUtility.FormatQuery(INSTALL_APPLI_BODY, productName, loginUrl, serviceUrl);
			}
		}

		/// <summary>
		/// The page URLs are reassigned when the device reports OSA 5.0 or later, so any value read
		/// before the version probe reflects the older page names.
		/// </summary>
		public string InstallAmx2Url { get; private set; }

		public string Amx2ListUrl { get; private set; }

		public string EnableAuthUrl { get; set; }

		public string JobsPath { get; private set; }

		public string ScanPath { get; private set; }

		/// <summary>
		/// Port of the device's web entry point: 443 once IsForcedHttps has detected an HTTPS
		/// redirect, otherwise 80.
		/// </summary>
		protected override int GetEntryPointPort()
		{
			if (!ForcedHttps)
				return 80;
			return 443;
		}

		public bool ForcedHttps { get; private set; }

		public string DeviceLogin { get; }

		public string DevicePassword { get; }

		public string MainUrl { get; }

		public string ConnectUrl { get; private set; }

		public string InstallAppUrl { get; private set; }

		public string CardReaderUrl { get; private set; }

		/// <summary>
		/// Session cookie value obtained by ConnectToSharpDeviceAsync. Every later post sends it as
		/// MFPSESSIONID, and those helpers throw if it is empty.
		/// </summary>
		public string DeviceSessionId { get; private set; }

		/// <summary>
		/// Address and public ports of this server as the device should reach it. A port of -1
		/// means no matching HTTP endpoint exists, and the install and list-app steps reject it.
		/// </summary>
		public string WDHostName { get; set; }

		public int WDSecurePort { get; set; }

		public int WDUnsecurePort { get; set; }

		public bool SecureWebService { get; set; }

		public bool SecureUserInterface { get; set; }

		public bool CardEnabled { get; set; }

		public bool RoamingPullPrint { get; }

		public bool HidModeEnabled { get; }

		public bool NoAuthenticationMode { get; }

		public bool ScanEnabled { get; }

		/// <summary>
		/// Set during install or uninstall from the device's reply. An empty reply is read as 3.5,
		/// which selects the oldest page URLs, regex and icon format.
		/// </summary>
		public Version OsaVersion { get; private set; }

		#endregion

		#region Private Members

		/// <summary>
		/// Card-reader bodies filled with string.Replace rather than Format. In the pre-5.0 body
		/// {0} is the card type and {1} the enable flag; in the 5.0 body {0} is the enable flag and
		/// {1} the clamped timeout.
		/// </summary>
		public readonly string m_enableCardReaderBody = "accountcardtypereaderWebchange=&action=submitbtn&ordinate=0&ggt_textbox%287%29={0}&ggt_checkbox%285%29={1}";
		public readonly string m_enableCardReaderBody50 = "ggt_checkbox%2892%29={0}&ggt_selhidden%2876%29=80%2C&ggt_select%2882%29=1&ggt_checkbox%2877%29=1&ggt_select%2878%29={1}&ggt_checkbox%2886%29=1&ggt_checkbox%2887%29=1&ggt_textbox%2881%29=&ggt_select%2812%29=0&action=submitbtn&ordinate=51&ggt_hidden%2813%29=0&ggt_hidden%2818%29=0&ggt_hidden%2819%29=0&ggt_hidden%2820%29=0&ggt_hidden%2821%29=0&ggt_hidden%2822%29=1";
		/// <summary>
		/// Posted to the account page on uninstall, to undo what InstallAppliBody set.
		/// </summary>
		public readonly string UninstallAppliBody = "ggt_select%281%29=2&ggt_selhidden%284%29=20%2C&ggt_textbox%285%29=&ggt_textbox%286%29=&ggt_textbox%287%29=&ggt_textbox%288%29=&ggt_selhidden%2814%29=20%2C&ggt_textbox%2815%29=&ggt_textbox%2816%29=&ggt_textbox%2817%29=20&ggt_selhidden%2822%29=20%2C&ggt_textbox%2823%29=&ggt_textbox%2824%29=&ggt_textbox%2825%29=20&ggt_selhidden%2830%29=20%2C&ggt_textbox%2831%29=&ggt_textbox%2832%29=&ggt_textbox%2833%29=20&action=submitbtn";
		/// <summary>
		/// Posted to the account page (InstallAppUrl) by RebootDevice.
		/// </summary>
		public readonly string RebootDeviceBody = "AppOsaAccountRebootWebchange=&action=rebootBtn";
		/// <summary>
		/// Overrides applied to the scraped account form. A null or empty value means the field is
		/// removed from the post instead of set.
		/// </summary>
		public readonly Dictionary<string, string> EnableAuthFields = new Dictionary<string, string>{{"ggt_select(1)", "1"},{"ggt_select(90)", "3"}};
		public readonly Dictionary<string, string> DisableAuthFields = new Dictionary<string, string>{{"ggt_select(1)", "2"},{"ggt_select(90)", null}};

		#endregion

		/// <summary>
		/// Module ids used both as keys of the module elements in the queue configuration and as
		/// task names in the reports. The install path also writes "OSA_version" and
		/// "CheckAuthConfig" ids that are not listed here.
		/// </summary>
		public static class ModulesNames
		{
			public const string SslState			= "ssl_state";
			public const string Login				= "login_device";
			public const string EnableAuth		= "enable_authentication";
			public const string InstallAuth		= "install_authentication";
			public const string EnableCardReader	= "enable_card_reader";
			public const string DisableCardReader	= "disable_card_reader";
			public const string InstallJobsAmx2	= "install_pullprint_amx2";
			public const string InstallScanAmx2	= "install_scan_amx2";
			public const string RebootDevice		= "reboot_device";
			public const string DeviceAssociation = "device_association";
			public const string UninstallAmx2PullPrint = "uninstall_amx2_pullprint";
			public const string UninstallAmx2Scan = "uninstall_amx2_scan";
			public const string UninstallAuthentication = "uninstall_authentication";
		}

		public SharpWesInstaller(PrinterQueue queue, WesInstance instance)
			: base(queue, instance)
		{
			// Each credential and SSL flag below comes from the queue's own netpod settings when
			// the matching overrides attribute is true, and from the instance configuration
			// otherwise. Both sources default login and password to "admin", and the password is
			// decrypted through the context's SecureConfig.
			Contract.NotNull(queue, "queue");
			Contract.NotNull(instance, "instance");

			var context = queue.Context;
			ConfigNode netpodNode = queue.ConfigNode;
			ConfigNode instanceNode = instance.ConfigNode;

			DeviceLogin = netpodNode.GetBoolean("netpod/wes/overrides/@device-login", false) ? netpodNode.GetString("netpod/wes/device-login", "admin") : instanceNode.GetString("device/login", "admin");
			DevicePassword = netpodNode.GetBoolean("netpod/wes/overrides/@device-password", false) ? netpodNode.GetEncryptedString(context.SecureConfig, "netpod/wes/device-password", "admin") : instanceNode.GetEncryptedString(context.SecureConfig, "device/password", "admin");

			SecureWebService = netpodNode.GetBoolean("netpod/wes/overrides/@use-ssl", false) ? netpodNode.GetBoolean("netpod/wes/use-ssl", false) : instanceNode.GetBoolean("device/ssl/device-wd-soap", false);

			SecureUserInterface = netpodNode.GetBoolean("netpod/wes/overrides/@use-ssl", false) ? netpodNode.GetBoolean("netpod/wes/use-ssl", false) : instanceNode.GetBoolean("device/ssl/web-ui", false);

			// Pull-print-only (roaming) mode skips the account-page configuration, card reader and
			// reboot steps, and installs only the pull-print list application, under a
			// configurable name.
			RoamingPullPrint = queue.ConfigNode.GetBoolean("netpod/sharp/osa/pullprint-only", false);
			NoAuthenticationMode = instanceNode.GetString("instance-type", "AUTH") == "NOAUTH";
			ScanEnabled = instance.IsWesScanEnabled;

			WDHostName = instance.ServerAddress;

			// The first secure and the first non-secure HTTP endpoint of this server supply the
			// public ports written into the device's URLs. When either is missing the port is -1,
			// which makes the install preconditions throw.
			var secureServer = context.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure);
			WDSecurePort = secureServer != null ? secureServer.PublicPort : -1;

			var server = context.HttpServer.EndPoints.FirstOrDefault(ep => !ep.Secure);
			WDUnsecurePort = server != null ? server.PublicPort : -1;

			CardEnabled = instance.AuthCardEnabled;
			HidModeEnabled = instance.ConfigNode.GetBoolean("auth/card/hidmode", true);

			// Pre-OSA-5 page names. InstallApplicationWithReportAsync and
			// UninstallApplicationWithReportAsync replace them after reading the version.
			InstallAppUrl = "/app_osa_account.html";
			ConnectUrl = "/login.html?/app_osa_account.html";
			CardReaderUrl = "/account_card_type_reader_setting.html";
			MainUrl = "/main.html";
			InstallAmx2Url = "/app_osa_app_entry.html";
			Amx2ListUrl = "/app_osa_app_list.html";
			EnableAuthUrl = "/account.html";
			// The pull-print URL path: "no authentication" instances go to the Login page for
			// their UI version, pull-print-only queues to the 2.0 AutoLogin page, and all others
			// to the Jobs page. The NOAUTH test comes first, so it wins when both flags are set.
			JobsPath = NoAuthenticationMode ? "/dsp/Sharp/Osa/" + (instance.IsUiV3 ? "3.0" : "2.0") + "/Web/Login" : RoamingPullPrint ? "/dsp/Sharp/Osa/2.0/Web/AutoLogin" :"/dsp/Sharp/Osa/" + (instance.IsUiV3 ? "3.0" : "2.0") + "/Web/Jobs";
			ScanPath = "/dsp/Sharp/Osa/3.0/Web/Scan";
		}

		/// <summary>
		/// Requests the main page over plain HTTP. A 302 whose Location starts with "https"
		/// (case-insensitive) means the device forces HTTPS, and the later requests and the
		/// temporary version-probe device then use the secure scheme. Any other status is recorded
		/// as "Enabled : false".
		/// </summary>
		protected async Task<bool> IsForcedHttps(List<WesTaskReport> reports, CancellationToken ct)
		{
			var query = await this.GetAsync(
				MainUrl,
				ct: ct,
				secure: false,
				onError: (q, e, _) =>
				{
					SetModuleStatus("ssl_state", false, e?.Message ?? "device responded "+q.Response.StatusCode, reports);
					return e; // error not handled
				}).ConfigureAwait(false);

			if (query.Response.StatusCode == HttpStatusCode.Found)
			{
				string location = query.Response.Location;
				bool isHttps = location.StartsWith("https", StringComparison.OrdinalIgnoreCase);

				SetModuleStatus("ssl_state", true, "Enabled : " + isHttps, reports);
				return isHttps;
			}

			SetModuleStatus("ssl_state", true, "Enabled : false", reports);
			return false;
		}

		/// <summary>
		/// Returns a new header collection for each request, so callers can add Keep-Alive without
		/// affecting others. The cookie is added only for a non-empty session id.
		/// </summary>
		protected HttpHeaderCollection GetHeadersWithSessionCookie(string sessionId)
		{
			HttpHeaderCollection headers = new HttpHeaderCollection();

			if (!string.IsNullOrEmpty(sessionId))
			{
				headers.Add("Cookie", HttpCookies.BuildCookie("MFPSESSIONID", sessionId));
			}
			return headers;
		}

		/// <summary>
		/// Login happens in two requests. First a GET of the login page yields an initial
		/// MFPSESSIONID cookie; ConnectToSharpDeviceAsync then posts the credentials with that
		/// cookie and stores the session id the device returns. The password-only body is tried
		/// first; only if it leaves DeviceSessionId empty is the login-plus-password body posted.
		/// </summary>
		protected async Task<bool> GetDeviceSessionIdAsync(List<WesTaskReport> reports, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(ConnectUrl))
				throw new ArgumentNullException("ConnectUrl");
			if (string.IsNullOrEmpty(DevicePassword))
				throw new ArgumentNullException("DevicePassword");
			if (Sioux.IsInfo)
				Sioux.Info("Getting device session ID");

			HttpHeaderCollection headers = new HttpHeaderCollection();
			headers.Add("Connection", "Keep-Alive");
			DspSettings.Get settings = new DspSettings.Get { Headers = headers };

			bool success = true;
			var connectResult = await this.GetAsync(
				ConnectUrl,
				ct: ct,
				secure: ForcedHttps,
				settings: settings,
				onError: (q, error, errorHandled) =>
				{
					if (Sioux.IsError) Sioux.Error("Could not retrieve device session id, error while executing request", error);
					SetModuleStatus(ModulesNames.Login, false, error?.Message ?? "device responded " + q.Response.StatusCode, reports);
					success = false;
					return null;
				}
			).ConfigureAwait(false);

			// success is cleared inside the error callback, so it is checked before the response
			// is used.
			if (!success)
				return false;

			var cookies = HttpCookies.Parse(connectResult.Response.Headers["Set-Cookie"]);
			var mfpSessionId = cookies.FirstOrDefault(cookie =>
				string.Equals(cookie.Name, "MFPSESSIONID", StringComparison.OrdinalIgnoreCase));

			if (mfpSessionId == null)
			{
				if (Sioux.IsInfo) Sioux.Info("No session Id");
				SetModuleStatus(ModulesNames.Login, false, "Device returned no session Id", reports);
				return false;
			}

			// A failure here is recorded as a failed login module but not returned, so the
			// login-plus-password attempt can still run. If that attempt succeeds, the report list
			// then holds both the failed and the successful login entries.
			try
			{
				await ConnectToSharpDeviceAsync(AuthDisabledConnectBody, mfpSessionId.Value, ct, reports).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("exception caught while trying the auhentication disabled login mode", ex);
				SetModuleStatus(ModulesNames.Login, false, ex.Message, reports);
			}

			if (!string.IsNullOrEmpty(this.DeviceSessionId))
			{
				return true;
			}

			// The second attempt needs a login name; without one the method stops here, having
			// tried only the password.
			if (string.IsNullOrEmpty(DeviceLogin))
			{
				SetModuleStatus(ModulesNames.Login, false, "No login provided", reports);
				return false;
			}

			return await ConnectToSharpDeviceAsync(AuthEnabledConnectBody, mfpSessionId.Value, ct, reports).ConfigureAwait(false);
		}

		/// <summary>
		/// Posts a login body to ConnectUrl with the initial session cookie. The device shows a
		/// successful login as a 302 redirect, so any other status is reported as a credentials
		/// failure. On success the MFPSESSIONID from the response's Set-Cookie replaces
		/// DeviceSessionId, which the later steps use.
		/// </summary>
		protected async Task<bool> ConnectToSharpDeviceAsync(string body, string sessionId, CancellationToken ct, List<WesTaskReport> reports = null)
		{
			if (string.IsNullOrEmpty(ConnectUrl))
				throw new ArgumentNullException("connect url");
			if (string.IsNullOrEmpty(body))
				throw new ArgumentNullException("body");
			if (string.IsNullOrEmpty(sessionId))
				throw new ArgumentNullException("sessionId");

			HttpHeaderCollection headers = GetHeadersWithSessionCookie(sessionId);
			headers.Add("Connection", "Keep-Alive");
			DspSettings.Post settings = new DspSettings.Post { Headers = headers, ContentType = "application/x-www-form-urlencoded" };

			bool success = true;
			var query = await base.PostAsync(
				ConnectUrl,
				Encoding.Default.GetBytes(body),
				ct: ct,
				secure: ForcedHttps,
				settings: settings,
				onError: (q, error, _) =>
				{
					if (Sioux.IsError) Sioux.Error("Could not retrieve device session id, error while executing request", error);
					SetModuleStatus(ModulesNames.Login, false, error?.Message ?? "device responded " + q.Response.StatusCode, reports);
					success = false;
					return null;
				}
			).ConfigureAwait(false);

			if (!success)
				return false;

			if (query.Response.StatusCode != HttpStatusCode.Found)
			{
				SetModuleStatus(ModulesNames.Login, false, "Login failed (check credentials)", reports);
				return false;
			}

			var cookies = HttpCookies.Parse(query.Response.Headers["Set-Cookie"]);
			var mfpSessionId = cookies.FirstOrDefault(cookie =>
				string.Equals(cookie.Name, "MFPSESSIONID", StringComparison.OrdinalIgnoreCase));

			if (mfpSessionId == null)
			{
				if (Sioux.IsInfo) Sioux.Info("No session Id");
				SetModuleStatus(ModulesNames.Login, false, "Device returned no session Id", reports);
				return false;
			}

			DeviceSessionId = mfpSessionId.Value;
			SetModuleStatus(ModulesNames.Login, true, reports: reports);
			return true;
		}

		public async override Task<bool> InstallApplicationAsync(CancellationToken ct)
		{
			var report = await InstallApplicationWithReportAsync(ct).ConfigureAwait(false);
			return report.IsSuccess;
		}

		public async Task<WesActionReport> InstallApplicationWithReportAsync(CancellationToken ct)
		{
			// The server address and both ports must be known before anything is sent, because
			// they go into the URLs written to the device. A missing endpoint (-1) throws here
			// instead of producing a broken URL.
			Contract.NotNullOrEmpty(InstallAppUrl, nameof(InstallAppUrl));
			Contract.NotNullOrEmpty(InstallAppliBody, nameof(InstallAppliBody));
			Contract.NotNullOrEmpty(WDHostName, nameof(WDHostName));
			if (WDSecurePort == -1) throw new ArgumentNullException("WDSecurePort");
			if (WDUnsecurePort == -1) throw new ArgumentNullException("WDUnsecurePort");

			var report = new WesActionReport
			{
				QueueId = Queue?.Id ?? DeviceIp,
				Action = WesActionType.Install,
				Reports = new List<WesTaskReport>()
			};

			// Clears the previous module results in the queue configuration, so the statuses
			// written below describe only this run.
			OnBeforeInstallApp();

			if (Sioux.IsInfo) Sioux.Info("Checking if HTTPS is forced...");
			ForcedHttps = await IsForcedHttps(report.Reports, ct).ConfigureAwait(false);

			if (Sioux.IsInfo) Sioux.Info("Installing wes app on sharp device " + DeviceIp);
			// The temporary device uses 443 or 80 depending on the HTTPS probe, and exists only to
			// read the OSA version string.
			var tempDevice = new SharpOsaDevice(Context, DeviceIp, ForcedHttps ? 443 : 80, ForcedHttps, null, null);

			var versionString = await tempDevice.GetOsaVersionFromDeviceAsync(ct).ConfigureAwait(false);
			// An empty version string is read as 3.5. A value such as "5.5" passes the 5.0 test
			// below, switching to the osa_app_* page names, and later also the 5.5 test.
			OsaVersion = string.IsNullOrEmpty(versionString) ? new Version(3, 5) : new Version(versionString);

			if (OsaVersion >= OSA_VERSION_50)
			{
				InstallAppUrl = "/osa_app_account.html";
				ConnectUrl = "/login.html?/osa_app_account.html";
				CardReaderUrl = "/account.html";
				InstallAmx2Url = "/osa_app_std_entry.html ";
				Amx2ListUrl = "/osa_app_std.html";
			}
			SetModuleStatus("OSA_version", true, OsaVersion.ToString(), report.Reports);

			var sessionResult = await GetDeviceSessionIdAsync(report.Reports, ct).ConfigureAwait(false);
			if (!sessionResult)
			{
				report.IsSuccess = false;
				report.Error = "NoSessionId";
				return report;
			}

			if (string.IsNullOrEmpty(DeviceSessionId))
				throw new InvalidOperationException("Device Session ID is null");

			// Pull-print-only and no-authentication queues skip the account-page configuration
			// entirely and go straight to device association and the list applications.
			if (!RoamingPullPrint && !NoAuthenticationMode)
			{
				// Refuses plain-HTTP login pages when login/password is the only enabled sign-in
				// method, either for normal login or for self-registration. For example, with PUK
				// and PIN disabled and password enabled, an unsecured UI stops the install here. A
				// null Instance counts every flag as false, which never triggers this check.
				if (((!(Instance?.AuthPUKEnabled ?? false) &&
						!(Instance?.AuthLoginPINEnabled ?? false) &&
						 (Instance?.AuthLoginPwdEnabled ?? false)) ||
					 (!(Instance?.SelfRegLoginPINEnabled ?? false) &&
						!(Instance?.SelfRegPUKEnabled ?? false) &&
						 (Instance?.SelfRegLoginPwdEnabled ?? false))) &&
					!SecureUserInterface)
				{
					SetModuleStatus("CheckAuthConfig", false, "Non secure connection and login/password authentication not allowed", report.Reports);
					report.IsSuccess = false;
					report.Error = "Non secure connection and login/password authentication not allowed";
					return report;
				}

				var headers = GetHeadersWithSessionCookie(DeviceSessionId);
				headers.Add("Connection", "Keep-Alive");
				var postSettings = new DspSettings.Post { Headers = headers, ContentType = "application/x-www-form-urlencoded" };

				// From OSA 5.5 authentication and the card reader are set on the account page
				// before the install post. Older versions instead get a separate card-reader post
				// after the list applications.
				if (OsaVersion >= OSA_VERSION_55)
				{
					await EnableAuthenticationAsync(report, headers, HidModeEnabled, ct).ConfigureAwait(false);
				}

				byte[] body = Encoding.Default.GetBytes(InstallAppliBody);
				// IsSuccess is reset so that only the success callback, which finds no error
				// paragraph in the response, can mark the install post as done.
				report.IsSuccess = false;
				var query = await this.PostAsync(
					InstallAppUrl,
					body,
					ct: ct,
					secure: ForcedHttps,
					settings: postSettings,
					onSuccess: q =>
					{
						Match m = s_amx2ErrorRegex.Match(q.Response.GetBodyAsText());
						if (m.Success)
						{
							string error = m.Groups["message"].Value;
							SetModuleStatus(ModulesNames.InstallAuth, false, error, report.Reports);
							report.IsSuccess = false;
							report.Error = error;
						}
						else
						{
							report.IsSuccess = true;
							if (Sioux.IsInfo)
								Sioux.Info("Wes app successfully installed on Sharp device " + DeviceIp);
							SetModuleStatus(ModulesNames.InstallAuth, true, "device will authenticate against server at :" + WDHostName, report.Reports);
						}
					},
					onError: (q, e, _) =>
					{
						if (Sioux.IsError) Sioux.Error("Error while installing wes app on Sharp device " + DeviceIp, e);
						SetModuleStatus(ModulesNames.InstallAuth, false, e?.Message ?? "device responded " + q.Response.StatusCode, report.Reports);
						report.IsSuccess = false;
						report.Error = e?.GetType().Name;
						report.ErrorMessage = e?.Message;
						return null;
					}
				).ConfigureAwait(false);

				if (!report.IsSuccess)
					return report;
			}

			// Association stores the device UUID as the queue's box id. A failure aborts the
			// install before any list application is pushed.
			var associationResult = await AssociateDeviceAsync(ct, report.Reports).ConfigureAwait(false);
			if (!associationResult)
			{
				report.IsSuccess = false;
				report.Error = "NoAssociation";
				return report;
			}

			if (!RoamingPullPrint && !NoAuthenticationMode)
			{

				// Instance is cast to OsaWesInstance here, and only an instance with OsaApp set
				// gets the pull-print list application in authenticated mode.
				bool instanceHasOsaApp = Instance != null && ((OsaWesInstance)Instance).OsaApp;
				if (instanceHasOsaApp)
				{
					report.IsSuccess |= await PushAmx2JobsApp(ct, report.Reports).ConfigureAwait(false);
				}
			}
			else if (RoamingPullPrint)
			{
			  // Pull-print-only queues use a configured application name, "Roaming" by default,
			  // instead of the localized default name.
			  var appName = Queue.ConfigNode.GetString("netpod/sharp/osa/pullprint-appname", "Roaming");
				report.IsSuccess |= await PushAmx2JobsApp(ct, report.Reports, appName).ConfigureAwait(false);
			}
			else
			{
				report.IsSuccess |= await PushAmx2JobsApp(ct, report.Reports).ConfigureAwait(false);
			}

			if(ScanEnabled)
				report.IsSuccess |= await PushAmx2ScanApp(ct, report.Reports).ConfigureAwait(false);

			// The card reader and reboot steps run only on an overall success so far, and never in
			// pull-print-only mode. Below OSA 5.5 the card reader is set here with card type 200.
			if (report.IsSuccess)
			{
				if (!this.RoamingPullPrint)
				{
					if (CardEnabled && OsaVersion < OSA_VERSION_55)
					{
						report.IsSuccess |= await AccountPageSettingsAsync(HidModeEnabled, ct, 200).ConfigureAwait(false);
					}
					report.IsSuccess |= await RebootDevice(report.Reports, ct).ConfigureAwait(false);
				}
			}

			// On failure the error code and message are copied from the last recorded task, which
			// is the most recent step to report.
			if (!report.IsSuccess)
			{
				var lastReport = report.Reports.LastOrDefault();
				report.Error = lastReport?.Error;
				report.ErrorMessage = lastReport?.Message;
			}

			return report;
		}

		/// <summary>
		/// Works in three requests over plain HTTP. A GET of the account page is scraped for its
		/// input values; they are posted back with the EnableAuthFields overrides and the action
		/// set to the select field, and the returned page is scraped again. The second form is then
		/// posted with the same overrides, the card-reader checkbox set or removed, and the submit
		/// action. Only a final 302 counts as success.
		/// </summary>
		private async Task<bool> EnableAuthenticationAsync(WesActionReport report, HttpHeaderCollection headers, bool enableCardReader, CancellationToken ct)
		{
			var postSettings = new DspSettings.Post { Headers= headers, ContentType = "application/x-www-form-urlencoded" };

			var query = await this.GetAsync(
				url: this.EnableAuthUrl,
				ct: ct,
				secure: false,
				settings: new DspSettings.Get
				{
					Headers = headers
				},
				onSuccess: q =>
				{
				},
				onError: (q, e, errorHandled) =>
				{
					if (Sioux.IsError) Sioux.Error("Error while enabling auth on sharp device " + DeviceIp, e);

					SetModuleStatus(ModulesNames.EnableAuth, false, e?.Message ?? "device responded " + q.Response.StatusCode.ToString(), report.Reports);
					return null;
				}
			).ConfigureAwait(false);

			if (!query.Response.IsSuccessStatusCode)
				return false;

			var responseContent = query.Response.GetBodyAsText(Encoding.UTF8);

			// parse the inputs, and replace some values

			var findInputMatches = s_findInputsRegex.Matches(responseContent);
			// When a name appears more than once, the last scraped value wins.
			var inputValues = new Dictionary<string, string>();
			foreach (Match match in findInputMatches)
			{
				inputValues[match.Groups["name"].Value] = match.Groups["value"].Value;
			}

			foreach (var item in this.EnableAuthFields)
			{
				if (string.IsNullOrEmpty(item.Value))
					inputValues.Remove(item.Key);
				else
					inputValues[item.Key] = item.Value;
			}

			// Posting with the action set to the select field makes the device return the
			// follow-up form, which the second scrape reads.
			inputValues[AMX2_ACTION] = "ggt_select(1)";

			var newBodyRequest = UrlUtility.FormatQueryString(inputValues);

			query = await this.PostAsync(
				url: this.EnableAuthUrl,
				body: Slice.FromStringUtf8(newBodyRequest),
				ct: ct,
				secure: false,
				settings: postSettings,
				onSuccess: q =>
				{
				},
				onError: (q, e, errorHandled) =>
				{
					if (Sioux.IsError) Sioux.Error("Error while enabling auth on sharp device " + DeviceIp, e);

					SetModuleStatus(ModulesNames.EnableAuth, false, e?.Message ?? "device responded " + q.Response.StatusCode.ToString(), report.Reports);
					return null;
				}
			).ConfigureAwait(false);

			if (!query.Response.IsSuccessStatusCode)
				return false;

			responseContent = query.Response.GetBodyAsText(Encoding.UTF8);

			// parse the inputs, and replace some values

			findInputMatches = s_findInputsRegex.Matches(responseContent);
			inputValues = new Dictionary<string, string>();
			foreach (Match match in findInputMatches)
			{
				inputValues[match.Groups["name"].Value] = match.Groups["value"].Value;
			}

			foreach (var item in this.EnableAuthFields)
			{
				if (string.IsNullOrEmpty(item.Value))
					inputValues.Remove(item.Key);
				else
					inputValues[item.Key] = item.Value;
			}

			// An unchecked checkbox is expressed by leaving its field out of the post, not by
			// sending 0.
			if (enableCardReader)
			{
				inputValues[CARD_READER_CB] = "1";
			}
			else
			{
				inputValues.Remove(CARD_READER_CB);
			}

			inputValues[AMX2_ACTION] = AMX2_SUBMIT_BTN;

			newBodyRequest = UrlUtility.FormatQueryString(inputValues);

			query = await this.PostAsync(
				url: this.EnableAuthUrl,
				body: Slice.FromStringUtf8(newBodyRequest),
				ct: ct,
				secure: false,
				settings: postSettings,
				onSuccess: q =>
				{
				},
				onError: (q, e, errorHandled) =>
				{
					if (Sioux.IsError) Sioux.Error("Error while enabling auth on sharp device " + DeviceIp, e);

					SetModuleStatus(ModulesNames.EnableAuth, false, e?.Message ?? "device responded " + q.Response.StatusCode.ToString(), report.Reports);
					return null;
				}
			).ConfigureAwait(false);

			return query.Response.StatusCode == HttpStatusCode.Found;
		}

		/// <summary>
		/// Sets the card reader through CardReaderUrl with a body chosen by version. On 5.0 and
		/// later the timeout field comes from OsaTimeout divided by ten, minus one, clamped to
		/// 0..23: 60 gives 5, 300 gives 29 and is clamped to 23, and 5 gives -1 and is clamped to
		/// 0. Without an OsaWesInstance it stays at 5.
		/// </summary>
		private async Task<bool> AccountPageSettingsAsync(bool enableCardReader, CancellationToken ct, int cardType = 200, List<WesTaskReport> reports = null)
		{
			if (Sioux.IsInfo) Sioux.Info("Setting card reader to " + (enableCardReader ? "enabled" : "disabled") + " on Sharp device at " + DeviceIp);

			if (string.IsNullOrEmpty(DeviceSessionId))
				throw new InvalidOperationException("no device session id found");

			string moduleId = enableCardReader ? ModulesNames.EnableCardReader : ModulesNames.DisableCardReader;

			byte[] body;
			if (OsaVersion >= OSA_VERSION_50)
			{
				int osa50CardReaderTimeout = 5;
				var wesInstance = Instance as OsaWesInstance;
				if (wesInstance != null)
				{
					osa50CardReaderTimeout = (wesInstance.OsaTimeout / 10) - 1;
					if (osa50CardReaderTimeout < 0)
						osa50CardReaderTimeout = 0;
					if (osa50CardReaderTimeout > 23)
						osa50CardReaderTimeout = 23;
				}
				body = Encoding.Default.GetBytes(m_enableCardReaderBody50.Replace("{0}", enableCardReader ? "1" : "0").Replace("{1}", osa50CardReaderTimeout.ToString()));
			}
			else
			{
				body = Encoding.Default.GetBytes(m_enableCardReaderBody.Replace("{0}", cardType.ToString() ?? "").Replace("{1}", enableCardReader ? "1" : "0"));
			}

			HttpHeaderCollection headers = GetHeadersWithSessionCookie(DeviceSessionId);
			headers.Add("Connection", "Keep-Alive");
			DspSettings.Post settings = new DspSettings.Post { Headers = headers, ContentType = "application/x-www-form-urlencoded" };

			bool success = true;
			var query = await this.PostAsync(
				CardReaderUrl,
				body,
				ct: ct,
				secure: ForcedHttps,
				settings: settings,
				onSuccess: q =>
				{
					if (Sioux.IsInfo)
						Sioux.Info("Card reader successfully " + (enableCardReader ? "enabled" : "disabled") + " on Sharp device at " + DeviceIp);

					SetModuleStatus(moduleId, success: true, reports: reports);
				},
				onError: (q, e, errorHandled) =>
				{
					success = false;
					// A 404 means the device has no such page. It is recorded as a failed module
					// with "feature not available..." but the method still returns true, so
					// install and uninstall carry on.
					if (q.Response.StatusCode == HttpStatusCode.NotFound)
					{
						if (Sioux.IsWarning) Sioux.Warning("Failed not " + (enableCardReader ? "enable" : "disable") + " card reader on Sharp device at " + DeviceIp + ": this functionality is not available");
						SetModuleStatus(moduleId, success: false, message: "feature not available...", reports: reports);
						success = true; //not returning error to bypass the error
						return null; //forces handled
					}
					// When an exception is present two failure entries are recorded: the exception
					// message first, then the status code. The later one overwrites the module's
					// text in the configuration.
					if (e != null)
					{
						if (Sioux.IsError) Sioux.Error("Failed to " + (enableCardReader ? "enable" : "disable") + " card reader on Sharp device at " + DeviceIp, e);
						SetModuleStatus(moduleId, success: false, message: e.Message, reports: reports);
					}
					if (Sioux.IsError) Sioux.Error("Failed to " + (enableCardReader ? "enable" : "disable") + " card reader on Sharp device at " + DeviceIp);
					SetModuleStatus(moduleId, success: false, message: "device responded " + q.Response.StatusCode, reports: reports);
					return null;
				}
			).ConfigureAwait(false);
			return success;
		}

		/// <summary>
		/// Pushes the pull-print list application pointing at JobsPath. The default name is the
		/// localized "wes/common/myprints" message, the URL uses the secure port only when
		/// SecureUserInterface is set, and the slot number is stored under "osa-application-number"
		/// for RemoveAmx2PPApp.
		/// </summary>
		private Task<bool> PushAmx2JobsApp(CancellationToken ct, List<WesTaskReport> reports = null, string appName = null)
		{
			if (string.IsNullOrEmpty(this.InstallAmx2Url))
				throw new System.ArgumentNullException("InstallAmx2Url");

			if (string.IsNullOrEmpty(this.JobsPath))
				throw new System.ArgumentNullException("JobsPath");

			if (string.IsNullOrEmpty(this.WDHostName))
				throw new System.ArgumentNullException("WDHostName");

			if (this.WDSecurePort == -1)
				throw new System.ArgumentNullException("WDSecurePort");

			if (this.WDUnsecurePort == -1)
				throw new System.ArgumentNullException("WDUnsecurePort");

			if (string.IsNullOrEmpty(this.DeviceSessionId))
				throw new System.ArgumentNullException("DeviceSessionId");


			var language = Instance == null ? WmlMessages.DefaultCultureCode : Instance.LanguageCode;
			var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(language, false);
			var wmlHelper = new WmlHelper(language, languagePack);

			var license = Context.License;

			if (string.IsNullOrEmpty(appName))
				appName = wmlHelper.GetMessageRaw("wes/common/myprints");
			var url = KTL.FormatHttpUrl(WDHostName, SecureUserInterface, SecureUserInterface ? WDSecurePort : WDUnsecurePort, JobsPath);
			// Timeout defaults to 20 and is capped at 60; for example a configured 90 is sent as
			// 60. Values below 60 are sent unchanged.
			var delay = Instance != null ? Instance.ConfigNode.GetInt("pod/amx2app-timeout", 20) : 20;

			// max os timeout is 60s
			if (delay > 60)
				delay = 60;

			string amx2IconFileName;
			if (license != null && license.IsOem)
			{
				amx2IconFileName = "Icon-" + license.OemCode + ".gif";
			}
			else
			{
				amx2IconFileName = OsaVersion < OSA_VERSION_45 ? DEFAULT_AMX2_ICON_FILE_NAME : OSA50_AMX2_ICON_FILE_NAME;
			}

			var icoPath = PathEnv.MapPath(Path.Combine(Context.ConfigDsp.GetString("web/redist", "./redist/"), amx2IconFileName));
			return PushAmx2App(appName, url, delay, icoPath, ct, ModulesNames.InstallJobsAmx2, "osa-application-number", reports);
		}

		/// <summary>
		/// Scan counterpart of PushAmx2JobsApp: it targets ScanPath, defaults the name to the
		/// "wes/common/scanapp" message, uses the scan PNG unless an OEM licence supplies an icon,
		/// and stores its slot under "osa-scan-application-number".
		/// </summary>
		private Task<bool> PushAmx2ScanApp(CancellationToken ct, List<WesTaskReport> reports = null, string appName = null)
		{
			if (string.IsNullOrEmpty(this.InstallAmx2Url))
				throw new System.ArgumentNullException("InstallAmx2Url");

			if (string.IsNullOrEmpty(this.ScanPath))
				throw new System.ArgumentNullException("JobsPath");

			if (string.IsNullOrEmpty(this.WDHostName))
				throw new System.ArgumentNullException("WDHostName");

			if (this.WDSecurePort == -1)
				throw new System.ArgumentNullException("WDSecurePort");

			if (this.WDUnsecurePort == -1)
				throw new System.ArgumentNullException("WDUnsecurePort");

			if (string.IsNullOrEmpty(this.DeviceSessionId))
				throw new System.ArgumentNullException("DeviceSessionId");

			var language = Instance == null ? WmlMessages.DefaultCultureCode : Instance.LanguageCode;
			var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(language, false);
			var wmlHelper = new WmlHelper(language, languagePack);

			var license = Context.License;

			if (string.IsNullOrEmpty(appName))
				appName = wmlHelper.GetMessageRaw("wes/common/scanapp");

			var url = KTL.FormatHttpUrl(WDHostName, SecureUserInterface, SecureUserInterface ? WDSecurePort : WDUnsecurePort, ScanPath);
			var delay = Instance != null ? Instance.ConfigNode.GetInt("pod/amx2app-timeout", 20) : 20;

			// max os timeout is 60s
			if (delay > 60)
				delay = 60;

			string amx2IconFileName;
			if (license != null && license.IsOem)
			{
				amx2IconFileName = "Icon-" + license.OemCode + ".gif";
			}
			else
			{
				amx2IconFileName = OSA50_AMX2_SCAN_ICON_FILE_NAME;
			}

			var icoPath = PathEnv.MapPath(Path.Combine(Context.ConfigDsp.GetString("web/redist", "./redist/"), amx2IconFileName));
			return PushAmx2App(appName, url, delay, icoPath, ct, ModulesNames.InstallScanAmx2, "osa-scan-application-number", reports);
		}

		/// <summary>
		/// Creates a list application by posting a multipart form to InstallAmx2Url: name, target
		/// URL and timeout as textboxes, fixed select values, the submit action, and the icon file.
		/// The device answers with the updated list page, from which GetAppNumberFromAmx2Response
		/// recovers the new slot. A slot is written to the queue configuration so that removal can
		/// find the application later; the method returns true only when a slot was found.
		/// </summary>
		private async Task<bool> PushAmx2App(string appName, string url, int delay, string iconPath, CancellationToken ct, string moduleName, string configPath, List<WesTaskReport> reports = null)
		{
			if (string.IsNullOrEmpty(this.InstallAmx2Url))
				throw new System.ArgumentNullException("InstallAmx2Url");

			if (string.IsNullOrEmpty(this.DeviceSessionId))
				throw new System.ArgumentNullException("DeviceSessionId");

			// Text fields are encoded as ASCII, so characters outside ASCII in the name or URL do
			// not reach the device unchanged.
			HttpMimeMultipartMessage mimeMessage = HttpMimeMultipartMessage.CreateNewMultipartForm();
			// Add the HTML form data
			mimeMessage.AddFormData(null, new byte[0], false, null, AMX2_WEB_CHANGE);
			mimeMessage.AddFormData(null, Encoding.ASCII.GetBytes(appName), false, null, AMX2_TB1);
			mimeMessage.AddFormData(null, Encoding.ASCII.GetBytes(url), false, null, AMX2_TB2);
			mimeMessage.AddFormData(null, Encoding.ASCII.GetBytes(delay.ToString()), false, null, AMX2_TB3);
			mimeMessage.AddFormData(null, Encoding.ASCII.GetBytes("1"), false, null, AMX2_S14);
			mimeMessage.AddFormData(null, Encoding.ASCII.GetBytes("1"), false, null, AMX2_S15);
			mimeMessage.AddFormData(null, Encoding.ASCII.GetBytes(AMX2_SUBMIT_BTN), false, null, AMX2_ACTION);
			mimeMessage.AddFormData(null, new byte[0], false, null, AMX2_HIDDEN4);
			mimeMessage.AddFormData(null, new byte[0], false, null, AMX2_ICON);
			// The icon checkbox is set only when an icon path is given; the file part is always
			// sent, with empty content and name when there is none.
			if (!string.IsNullOrEmpty(iconPath))
				mimeMessage.AddFormData(null, Encoding.ASCII.GetBytes("1"), false, null, AMX2_CB5);

			// Add the MIME file data
			if (OsaVersion < OSA_VERSION_45)
				mimeMessage.AddFormData(
					"image/gif",
					!string.IsNullOrEmpty(iconPath) ? File.ReadAllBytes(iconPath) : new byte[0],
					false,
					!string.IsNullOrEmpty(iconPath) ? Path.GetFileName(iconPath) : "",
					AMX2_ICON_FILE);
			else
				mimeMessage.AddFormData(
					"image/png",
					!string.IsNullOrEmpty(iconPath) ? File.ReadAllBytes(iconPath) : new byte[0],
					false,
					!string.IsNullOrEmpty(iconPath) ? Path.GetFileName(iconPath) : "",
					AMX2_ICON_FILE);

			var headers = GetHeadersWithSessionCookie(DeviceSessionId);
			headers.Add("Connection", "Keep-Alive");
			var settings = new DspSettings.Post { Headers = headers, ContentType = mimeMessage.ContentType.Value };
			int? appSlot = null;
			var query = await this.PostAsync(
				url: this.InstallAmx2Url,
				body: mimeMessage.ToBytes(),
				ct: ct,
				secure: ForcedHttps,
				settings: settings,
				onSuccess: q =>
				{
					appSlot = GetAppNumberFromAmx2Response(q.Response.GetBodyAsText(), appName, out var error);
					if (appSlot == null)
					{
						SetModuleStatus(moduleName, success: false, message: error, reports: reports);
					}
					else
					{
						SetModuleStatus(moduleName, success: true, reports: reports);

						if (Queue != null)
						{
							Queue.ConfigNode.SetInt(OSA_XPATH + "/" + configPath, (int)appSlot);
							Config.SaveLater();
						}
					}
				},
				onError: (q, err, handled) =>
				{
					if (Sioux.IsWarning) Sioux.Warning(String.Format("Amx2 app pusing failed on Sharp Device[{0}], response was {1} error is : {2}", DeviceIp, q.Response.StatusCode, err?.Message ?? string.Empty));
					SetModuleStatus(moduleName, success: false, message: err?.Message ?? "device responded " + q.Response.StatusCode, reports: reports);
					return null;
				}
			).ConfigureAwait(false);

			return appSlot != null;
		}

		/// <summary>
		/// Reads the list page returned after a push. An error paragraph or a missing list form
		/// means failure; otherwise the rows are scanned for the first whose name equals the
		/// requested name, raw or HTML-encoded, with a parseable app id. The stored slot is that id
		/// plus one: a row with appid=3 gives 4, and RetrieveAppFormId subtracts one again.
		/// </summary>
		private int? GetAppNumberFromAmx2Response(string htmlPage, string appName, out string error)
		{
			Match match = s_amx2ErrorRegex.Match(htmlPage);
			if (match.Success)
			{//error in app form
				error = match.Groups["message"].Value;
				return null;
			}

			match = s_amx2FormRegex.Match(htmlPage);
			if (!match.Success)
			{
				error = "could not push AMX2 app";
				return null;
			}

			match = OsaVersion < OSA_VERSION_50 ? s_amx2AppSlotRegex.Match(htmlPage) : s_amx2AppSlotRegexOsa5.Match(htmlPage);
			bool success = false;
			var formattedAppName = HtmlEncoder.Encode(appName);
			int result = -1;

			while (!success && match.Success)
			{
				var foundAppName = match.Groups["appName"].Value;

				// The listing may show the name raw or HTML-encoded, so both forms are compared. A
				// name with '&', for example, can appear as "&amp;".
				if (foundAppName == formattedAppName || foundAppName == appName)
				{
					string foundAppId = match.Groups["appId"].Value;
					success = int.TryParse(foundAppId, out result);
				}

				match = match.NextMatch();
			}

			if (success)
			{
				error = null;
				return result + 1;
			}

			error = "could not push AMX2 app";
			return null;
		}

		/// <summary>
		/// Reads the device UUID over its SOAP port and saves it as the queue's box id. SSL and
		/// port come from the instance unless the queue overrides them; &amp;&amp; binds tighter
		/// than ?:, so a null Instance also falls to the queue values. Here the queue's use-ssl
		/// defaults to true, and the port defaults to 443 or 80 to match.
		/// </summary>
		protected async Task<bool> AssociateDeviceAsync(CancellationToken ct, List<WesTaskReport> reports = null)
		{
			if (Queue == null)
				return false;

			var queueNode = Queue.ConfigNode;

			bool isSslEnabled = Instance != null && !queueNode.GetBoolean("netpod/wes/overrides/@use-ssl", false) ? Instance.ConfigNode.GetBoolean("device/ssl/use-ssl", false) : queueNode.GetBoolean("netpod/wes/use-ssl", true);
			int soapPort = Instance != null && !queueNode.GetBoolean("netpod/wes/overrides/@soap-port", false) ? Instance.ConfigNode.GetInt("device/mfpport", isSslEnabled ? 443 : 80) : queueNode.GetInt("netpod/wes/soap-port", isSslEnabled ? 443 : 80);

			SharpOsaDevice device = new SharpOsaDevice(Context, DeviceIp, soapPort, isSslEnabled, null, null);

			string boxId;
			try
			{
				boxId = await device.GetUuidFromDeviceAsync(ct).ConfigureAwait(false);

				queueNode.SetString("netpod/box-id", boxId);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				SetModuleStatus(ModulesNames.DeviceAssociation, success: false, message: ex.Message, reports: reports);
				return false;
			}

			SetModuleStatus(ModulesNames.DeviceAssociation, success: true, reports: reports);
			return true;
		}

		/// <summary>
		/// Records the action and its date, and empties the modules element before the run so that
		/// earlier results don't mix with new ones. XmlNode.RemoveAll removes the element's
		/// attributes as well as its children.
		/// </summary>
		protected void OnBeforeInstallApp()
		{
			if (Queue == null)
				return;
			ConfigNode netpodNode = Queue.ConfigNode;
			netpodNode.SetString("netpod/wes/last-action", "install");
			netpodNode.SetDate("netpod/wes/last-action-date", DateTime.Now);
			XmlNode modulesNode = netpodNode.SelectSingleNode("netpod/wes/modules");
			if (modulesNode != null)
				modulesNode.RemoveAll();
			Config.SaveLater();
		}

		/// <summary>
		/// Finds or creates the module element with this id, sets its success attribute and stores
		/// the XML-encoded message as its text, then queues a configuration save. The report list
		/// gets a new entry on every call, even for an id already reported, while the configuration
		/// keeps only the latest state per id.
		/// </summary>
		protected void SetModuleStatus(string moduleId, bool success, string message = null, List<WesTaskReport> reports = null)
		{
			if (Queue != null)
			{
				var modulesNode = Queue.ConfigNode.GetOrCreateNode(WES_XPATH, "modules");
				var moduleNode = modulesNode.SelectSingleNode("module[@id='" + moduleId + "']");
				if (moduleNode == null)
				{
					moduleNode = Queue.ConfigNode.CreateNode("netpod/wes/modules", "module");
					KTL.SetAttribute(moduleNode, "id", moduleId);
				}

				KTL.SetAttribute(moduleNode, "success", success);
				moduleNode.InnerText = XmlEncoder.Encode(message);

				Config.SaveLater();
			}

			reports?.Add(new WesTaskReport
			{
				TaskName = moduleId,
				Error = message,
				IsSuccess = success
			});
		}

		protected void OnBeforeUninstallApp()
		{
			if (Queue == null)
				return;

			ConfigNode netpodNode = Queue.ConfigNode;
			netpodNode.SetString("netpod/wes/last-action", "uninstall");
			netpodNode.SetDate("netpod/wes/last-action-date", DateTime.Now);

			XmlNode modulesNode = netpodNode.SelectSingleNode("netpod/wes/modules");
			if (modulesNode != null)
				modulesNode.RemoveAll();

			Config.SaveLater();
		}

		public async override Task<bool> UninstallApplicationAsync(CancellationToken ct)
		{
			var report = await UninstallApplicationWithReportAsync(ct).ConfigureAwait(false);
			return report.IsSuccess;
		}

		/// <summary>
		/// Mirrors the install sequence: HTTPS probe, version probe and URL switch, login. Unless
		/// in pull-print-only mode it then posts the uninstall body to the account page and stops
		/// on failure. Next it removes the list applications that install would have created, and,
		/// outside pull-print-only mode, disables the card reader and reboots once the steps so far
		/// have succeeded.
		/// </summary>
		public async Task<WesActionReport> UninstallApplicationWithReportAsync(CancellationToken ct)
		{
			if (string.IsNullOrEmpty(InstallAppUrl))
				throw new ArgumentNullException("InstallAppliUrl");

			if (string.IsNullOrEmpty(InstallAppliBody))
				throw new ArgumentNullException("InstallAppliBody");

			OnBeforeUninstallApp();

			var report = new WesActionReport
			{
				QueueId = Queue?.Id ?? DeviceIp,
				Action = WesActionType.Uninstall,
				Reports = new List<WesTaskReport>()
			};

			if (Sioux.IsInfo) Sioux.Info("Checking if ssl is forced...");
			ForcedHttps = await IsForcedHttps(report.Reports, ct).ConfigureAwait(false);

			var tempDevice = new SharpOsaDevice(Context, DeviceIp, ForcedHttps ? 443 : 80, ForcedHttps, null, null);
			var versionString = await tempDevice.GetOsaVersionFromDeviceAsync(ct).ConfigureAwait(false);
			OsaVersion = string.IsNullOrEmpty(versionString) ? new Version(3, 5) : new Version(versionString);
			// Same threshold as the install path's OsaVersion >= 5.0 test, written as a
			// major-version check.
			if (OsaVersion.Major >= 5)
			{
				InstallAppUrl = "/osa_app_account.html";
				ConnectUrl = "/login.html?/osa_app_account.html";
				CardReaderUrl = "/account.html";
				InstallAmx2Url = "/osa_app_std_entry.html ";
				Amx2ListUrl = "/osa_app_std.html";
			}

			if (Sioux.IsInfo) Sioux.Info("Uninstalling WES application from Sharp Device at " + DeviceIp);

			var sessionResult = await GetDeviceSessionIdAsync(report.Reports, ct).ConfigureAwait(false);
			if (!sessionResult)
			{
				report.IsSuccess = false;
				report.Error = "NoSessionId";
				return report;
			}

			if (string.IsNullOrEmpty(DeviceSessionId))
				throw new InvalidOperationException("Device Session ID is null");

			if (!RoamingPullPrint)
			{
				byte[] body = Encoding.Default.GetBytes(UninstallAppliBody);
				var headers = GetHeadersWithSessionCookie(DeviceSessionId);
				headers.Add("Connection", "Keep-Alive");
				var settings = new DspSettings.Post { Headers = headers, ContentType = "application/x-www-form-urlencoded" };

				var query = await this.PostAsync(
					InstallAppUrl,
					body,
					ct: ct,
					secure: ForcedHttps,
					settings: settings,
					onSuccess: q =>
					{
						report.IsSuccess = true;
						SetModuleStatus(ModulesNames.UninstallAuthentication, true, reports: report.Reports);
						if (Sioux.IsInfo) Sioux.Info("WES Application successfully uninstalled on Sharp device at " + DeviceIp);
					},
					onError: (q, e, errorHandled) =>
					{
						if (Sioux.IsError) Sioux.Error("Error while uninstalling WES Application from Sharp device at " + DeviceIp, e);
						SetModuleStatus(ModulesNames.UninstallAuthentication, false, e?.Message ?? "device responded with: " + q.Response.StatusCode, report.Reports);
						report.IsSuccess = false;
						report.Error = e?.GetType().Name;
						report.ErrorMessage = e?.Message ?? "device responded with: " + q.Response.StatusCode;
						return null;
					}
				).ConfigureAwait(false);
				if (!report.IsSuccess)
					return report;
			}

			if (RoamingPullPrint || (Instance != null && ((OsaWesInstance)Instance).OsaApp))
			{
				report.IsSuccess |= await RemoveAmx2PPApp(report.Reports, ct).ConfigureAwait(false);
			}

			if(ScanEnabled)
				report.IsSuccess |= await RemoveAmx2ScanApp(report.Reports, ct).ConfigureAwait(false);

			if (report.IsSuccess)
			{
				if (!this.RoamingPullPrint)
				{
					// The card reader is disabled on every OSA version here, unlike install, which
					// sets it this way only below 5.5.
					report.IsSuccess |= await AccountPageSettingsAsync(false, ct, reports: report.Reports).ConfigureAwait(false);
					report.IsSuccess |= await RebootDevice(report.Reports, ct).ConfigureAwait(false);
				}
			}
			return report;
		}

		/// <summary>
		/// Reads the slot saved by PushAmx2JobsApp. -1 means nothing was stored, and is reported as
		/// a failure without contacting the device.
		/// </summary>
		private Task<bool> RemoveAmx2PPApp(List<WesTaskReport> reports, CancellationToken ct)
		{
			int od = Queue.ConfigNode.GetInt(OSA_XPATH + "/osa-application-number", -1);
			if (od == -1)
			{
				this.SetModuleStatus(ModulesNames.UninstallAmx2PullPrint, success: false, message: "Could not retrieve application number from the configuration...", reports: reports);
				return Task.FromResult(false);
			}
			return RemoveAmx2App(od, ModulesNames.UninstallAmx2PullPrint, "osa-application-number", reports, ct);
		}
		private Task<bool> RemoveAmx2ScanApp(List<WesTaskReport> reports, CancellationToken ct)
		{
			var od = Queue.ConfigNode.GetInt(OSA_XPATH + "/osa-scan-application-number", -1);
			if (od == -1)
			{
				this.SetModuleStatus(ModulesNames.UninstallAmx2Scan, success: false, message: "Could not retrieve application number from the configuration...", reports: reports);
				return Task.FromResult(false);
			}
			return RemoveAmx2App(od, ModulesNames.UninstallAmx2Scan, "osa-scan-application-number", reports, ct);
		}

		/// <summary>
		/// Deletes a list application in two requests: a GET of the list page to turn the stored
		/// slot into the row's form id, then a post of the delete body with that id URL-encoded.
		/// Once the delete has been posted the stored slot is cleared to an empty string, and a
		/// later read with a default of -1 then finds nothing to remove.
		/// </summary>
		private async Task<bool> RemoveAmx2App(int osaId, string moduleName, string configPath, List<WesTaskReport> reports, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(Amx2ListUrl))
				throw new ArgumentNullException("Amx2ListUrl");

			if (string.IsNullOrEmpty(DeviceSessionId))
				throw new ArgumentNullException("DeviceSessionId");

			// Without a queue there is no stored slot to look up, so the step counts as done.
			if (Queue == null)
				return true;

			var headers = GetHeadersWithSessionCookie(DeviceSessionId);
			headers.Add("Connection", "Keep-Alive");
			var settings = new DspSettings.Get { Headers = headers };
			string appId = null;
			var listResult = await GetAsync(Amx2ListUrl,
				ct: ct,
				secure: ForcedHttps,
				settings: settings,
				onSuccess: q =>
				{
					if (!RetrieveAppFormId(q.Response.GetBodyAsText(), osaId, out appId))
					{
						SetModuleStatus(moduleName, success: false, message: "Could not retrieve installed application...", reports: reports);
						return;
					}
				},
				onError: (q, e, handled) =>
				{
					SetModuleStatus(moduleName, success: false, message: e?.Message ?? "device responded " + q.Response.StatusCode, reports: reports);
					return null;
				}
			).ConfigureAwait(false);

			// An empty appId means the list could not be read or no row matched the stored slot;
			// both cases were already reported, and nothing is posted.
			if (string.IsNullOrEmpty(appId))
				return false;

			var body = Encoding.ASCII.GetBytes(string.Format(UNINSTALL_AMX2_BODY, UrlEncoding.EncodeData(appId, Encoding.ASCII)));
			var postSettings = new DspSettings.Post { Headers = headers, ContentType = "application/x-www-form-urlencoded" };
			await PostAsync(
				Amx2ListUrl,
				body,
				ct: ct,
				secure: ForcedHttps,
				settings: postSettings,
				onSuccess: q =>
				{
					SetModuleStatus(moduleName, success: true, reports: reports);
				},
				onError: (q, e, handled) =>
				{
					if (Sioux.IsInfo) Sioux.Warning("Could not disable AMX2 on WES Sharp device at " + DeviceIp + ": " + (e?.Message ?? q.Response.StatusCode.ToString()));
					SetModuleStatus(moduleName, success: false, message: e?.Message ?? "device responded " + q.Response.StatusCode, reports: reports);
					return e;
				}
			).ConfigureAwait(false);

			if (Queue != null)
			{
				Queue.ConfigNode.SetString(OSA_XPATH + "/" + configPath, string.Empty);
				Config.SaveLater();
			}

			return true;
		}

		/// <summary>
		/// Converts a stored slot back to the device's app id by subtracting one (slot 4 looks for
		/// appid 3), then returns the form id of the first list row with that id, using the row
		/// pattern for the device's OSA version.
		/// </summary>
		private bool RetrieveAppFormId(string htmlPage, int appId, out string formId)
		{
			Match match = OsaVersion < OSA_VERSION_50 ? s_amx2AppSlotRegex.Match(htmlPage) : s_amx2AppSlotRegexOsa5.Match(htmlPage);
			formId = null;
			string formattedAppId = (appId - 1).ToString();
			while (match.Success)
			{
				string foundAppId = match.Groups["appId"].Value;
				if (formattedAppId == foundAppId)
				{
					formId = match.Groups["formId"].Value;
					return true;
				}

				match = match.NextMatch();
			}
			return false;
		}

		/// <summary>
		/// Posts the reboot body to the account page with the session cookie. The outcome is
		/// recorded as the reboot module status.
		/// </summary>
		private async Task<bool> RebootDevice(List<WesTaskReport> reports, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(InstallAppUrl))
				throw new ArgumentNullException("InstallAppliUrl");

			if (string.IsNullOrEmpty(RebootDeviceBody))
				throw new ArgumentNullException("RebootDeviceBody");

			if (string.IsNullOrEmpty(DeviceSessionId))
				throw new ArgumentNullException("DeviceSessionId");

			if (Sioux.IsInfo) Sioux.Info("Rebooting WES Sharp device at " + DeviceIp);

			byte[] body = Encoding.Default.GetBytes(RebootDeviceBody);
			HttpHeaderCollection headers = GetHeadersWithSessionCookie(DeviceSessionId);
			headers.Add("Connection", "Keep-Alive");
			DspSettings.Post settings = new DspSettings.Post { Headers = headers, ContentType = "application/x-www-form-urlencoded" };

			var query = await PostAsync(InstallAppUrl,
				body,
				ct: ct,
				secure: ForcedHttps,
				settings: settings,
				onSuccess: q =>
				{
					if (Sioux.IsInfo)
						Sioux.Info("WES Sharp device at " + DeviceIp + " has been successfully rebooted.");
					SetModuleStatus(ModulesNames.RebootDevice, true, reports: reports);
				},
				onError: (q, e, errorHandled) =>
				{
					if (Sioux.IsError) Sioux.Error("Failed to reboot WES Sharp device at " + DeviceIp + ": " + (e?.Message ?? q.Response.StatusCode.ToString()));
					SetModuleStatus(ModulesNames.RebootDevice, false, e?.Message ?? "device responded : " + q.Response.StatusCode, reports: reports);
					return null;
				}
			).ConfigureAwait(false);

			return true;
		}


		/// <summary>
		/// Operations this installer does not provide; calling any of them throws
		/// NotSupportedException.
		/// </summary>
		protected override ValueTask<string> GetEntryPointUrl(CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<bool> ChangePasswordAsync(CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<WesStatusResponse> CheckStatusAsync(CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<bool> DeleteResourceAsync(string resource, CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<byte[]> DownloadLogsAsync(CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<bool> ForceRefreshAsync(CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<bool> UpdateConfigAsync(JavaBaseConfig config, CancellationToken ct)
		{
			throw new NotSupportedException();
		}
	}
}
