/*
 * Drives a Lexmark eSF printer over HTTP and SNMP to install, check, reconfigure and remove the
 * embedded WES apps, and writes one report per step into the queue configuration. SNMP reads the
 * device family and serial number. The family sets DeviceType, and through SetSdkVersion it also
 * sets AppType. Most later requests pick their endpoint from those flags and may narrow them again
 * when one endpoint answers. A session must be opened with FillDeviceSessionIdAsync before push,
 * uninstall and security calls, because BuildHeadersWithSessionCookie reads the SessionCookies and
 * SessionKey it leaves behind. Several calls that meet a 401 or 302 reopen the session and retry
 * once.
 */
namespace Renvolia.WES.Lexmark.eSF
{
	using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Printing;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using Renvolia.Collections;
    using Renvolia.Configuration;
    using Renvolia.Diagnostics;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.IO.Compression;
    using Renvolia.Networking.Snmp;
    using Renvolia.Networking.Snmp.Networking.SNMP;
    using Renvolia.Serialization.Json;
    using Renvolia.Serialization.Xml;
    using Renvolia.Tools;
    using Renvolia.Web;
    using Renvolia.Web.Client;
    using Renvolia.Web.Hosting;
    using Renvolia.WES.Java;
    using Renvolia.WES.Models;
    using Renvolia.Watchdoc.HAL;
    using Renvolia.Watchdoc.Instances;
    using Renvolia.Watchdoc.Queues;
    using Renvolia.Watchdoc.SpoolMonitor;
    using JetBrains.Annotations;
    using NodaTime;

    /// <summary>
    /// Lexmark-specific device built on WesJavaDevice. The base supplies the HTTP helpers
    /// (GetAsync, PostAsync, PostJsonAsync), Queue, Instance, Context and the base status call.
    /// This class adds SDK detection, session login, file pushes and report bookkeeping. Each
    /// object holds mutable state: session cookies, detected SDK flags and the chosen app type.
    /// Calls on one object therefore build on each other's results and are not independent.
    /// </summary>
    public class LexmarkDevice : WesJavaDevice
    {
		#region Private fields...

		/// <summary>
		/// Shared logger tagged with the WES category and this class name. Each log call in this
		/// class is guarded by the matching Is* level check, so messages are only built when that
		/// level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "LexmarkDevice");

        /// <summary>
        /// XPath, relative to the queue config node, of the element whose modules child holds the
        /// per-step reports. RegisterReport and RegisterConfigurationReports create it under
        /// WES_XPATH when it is absent.
        /// </summary>
        private const string CONFIGURATEUR_XPATH = "netpod/wes/configurateur";

        #endregion

		#region Constructor...

        /// <summary>
        /// Builds a device bound to a printer queue. The box id, queue id, stored SDK flags and
        /// credentials come from the queue config. Per-queue override switches decide whether the
        /// queue or the WES instance supplies the login, the password and HTTPS use.
        /// </summary>
        public LexmarkDevice([NotNull] PrinterQueue queue, [NotNull] WesJavaInstance instance) : base(queue, instance)
        {
            this.Clock = SystemClock.Instance;
            this.DeviceId = queue.NetPodBoxId;
            this.QueueId = queue.Id;
            // Reuses the SDK flags that SetSdkVersion persisted on an earlier run. With no stored
            // value it starts as Unknown, so pre-checks or SNMP detection must fill it in.
            this.DeviceType = queue.ConfigNode.GetEnum("netpod/wes/dev-type", LexmarkDeviceType.Unknown);
            // Both UCF files are resolved inside the server's redist folder: config key
            // web/redist, default ./redist/, mapped to a physical path. SetupUCFSecurityConfig
            // reads them from disk on each run, so they must exist there before a security push on
            // older devices.
            this.WesAuthFilePath = Path.Combine(PathEnv.MapPath(this.Context.ConfigDsp.GetString("web/redist", "./redist/")), UCF_WES_AUTH_FILE);
            this.WesUcfDefFilePath = Path.Combine(PathEnv.MapPath(this.Context.ConfigDsp.GetString("web/redist", "./redist/")), UCF_DEF_FILE_NAME);

            // When the instance forces an app type, AppType is fixed here (default ESFWEB) and
            // SetSdkVersion no longer recomputes it from the detected SDK.
            this.ForceAppType = instance.ConfigNode.GetBoolean("device/force-app-type/@enabled", false);
            if (this.ForceAppType)
            {
                this.AppType = instance.ConfigNode.GetEnum("device/force-app-type/app-type", LexmarkAppType.ESFWEB);
            }

            // The device login comes from the queue only when its override attribute is true.
            // Otherwise the instance-wide login is used, even if the queue holds a value.
            this.DeviceLogin = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-login", false)
                ? queue.ConfigNode.GetString("netpod/wes/device-login")
                : instance.DeviceLogin;

            // The password follows the same override rule. The queue copy is stored encrypted and
            // is decrypted with the context's secure configuration.
            this.DevicePassword = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-password", false)
                ? queue.ConfigNode.GetEncryptedString(queue.Context.SecureConfig, "netpod/wes/device-password")
                : instance.DevicePassword;

            // UseHttps sets the scheme of most requests and, through GetEntryPointPort, the port
            // (443 or 80). The queue override reads use-ssl; the fallback reads the instance's
            // ssl-for-setup flag. Both default to false.
            this.UseHttps = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false)
                ? queue.ConfigNode.GetBoolean("netpod/wes/use-ssl", false)
                : instance.ConfigNode.GetBoolean("device/ssl-for-setup", false);

            // Session timeout in seconds, default 300. It is written into the SDK5 bundle.xml as
            // mfp.general.settingsTimeout during security setup.
            this.SessionTimeoutSecs = instance.ConfigNode.GetInt("auth/sessiontimeout", 300);
        }

        /// <summary>
        /// Builds a device addressed only by IP, without reading any queue or instance
        /// configuration here. The IP doubles as DeviceId until pre-checks replace it with the
        /// serial number, and the given credentials are used as they are.
        /// </summary>
        public LexmarkDevice(WatchdocContext context, string ip, string deviceLogin, string devicePassword) : base(context, ip)
        {
            this.Clock = SystemClock.Instance;
            this.DeviceLogin = deviceLogin;
            this.DevicePassword = devicePassword;
            this.DeviceId = ip;
        }

        #endregion

		#region Properties...

        /// <summary>
        /// Time source for the temp-folder suffix and for the five-minute install-status polling
        /// window. Both constructors set it to the system clock.
        /// </summary>
        public IClock Clock { get; }

        /// <summary>
        /// Cookies sent on authenticated requests. TryParseSessionId replaces the whole dictionary
        /// each time it runs; ParseSdk5LoginResponse replaces it only on success. The last login
        /// step that ran therefore decides which cookie set goes out.
        /// </summary>
        public Dictionary<string, string> SessionCookies { get; protected set; }

        /// <summary>
        /// SDK5 session key, sent by BuildHeadersWithSessionCookie as the X-Csrf-Token header. Only
        /// ParseSdk5LoginResponse sets it.
        /// </summary>
        public string SessionKey { get; protected set; }

        /// <summary>
        /// Starts as the queue's box id (or the IP). PerformPrechecks then replaces it with the
        /// serial number read over SNMP. It becomes the source parameter of the web app URL built
        /// by GetWebAppConfig.
        /// </summary>
        public string DeviceId { get; protected set; }

        public string QueueId { get; protected set; }

        public string DeviceLogin { get; protected set; }

        public string DevicePassword { get; protected set; }

        public bool ForceAppType { get; protected set; }

        /// <summary>
        /// Which app family to install: CSF, ESFWEB or TOUCHSCREEN. SetSdkVersion recomputes it
        /// from the SDK flags unless ForceAppType is set. AnalyseWesStatus, or a failed web app
        /// push on older devices, switches it to TOUCHSCREEN.
        /// </summary>
        public LexmarkAppType AppType { get; protected set; }

        /// <summary>
        /// Flag set of the possible SDK generations. Detection may leave several flags set, for
        /// example SDK23 for ambiguous family ids. SetSdkVersion narrows it as endpoints answer,
        /// and branches in this class test it with bitwise AND.
        /// </summary>
        public LexmarkDeviceType DeviceType { get; protected set; }

        public int SessionTimeoutSecs { get; protected set; }

        public string WesAuthFilePath { get; }

        public string WesUcfDefFilePath { get; }

        #endregion

        /// <summary>
        /// Device family ids from the SNMP family OID that count as small-screen models.
        /// GuessDeviceType checks membership separately from the SDK range, and SetSdkVersion
        /// stores the result as netpod/lexmark/dev-screen-size.
        /// </summary>
        public static readonly HashSet<int> SMALL_SCREEN_IDS = new HashSet<int>() { 120, 90, 102, 105, 135, 132, 157, 142, 138, 144, 169, 172, 180, 182, 183, 190, 175, 193, 195, 196 };

        /// <summary>
        /// Returns the path of the WES admin entry point on the device. If the stored type holds
        /// none of the NotUnknown flags, it first detects the type over SNMP and records it.
        /// </summary>
        protected override async ValueTask<string> GetEntryPointUrl(CancellationToken ct)
        {
            if ((this.DeviceType & LexmarkDeviceType.NotUnknown) == 0)
            {
                // Detection here ignores ct and runs with CancellationToken.None, so a caller's
                // cancellation cannot interrupt the SNMP query.
                using (var cnx = SnmpConnection.Create(this.DeviceIp))
                {
                    (var type, var screenSize) = await this.GuessDeviceType(cnx, CancellationToken.None);
                    this.SetSdkVersion(type, screenSize);
                }
            }

            // Only the SDK5 flag matters for the path. Any type without it gets the cgi-bin path.
            if ((this.DeviceType & LexmarkDeviceType.SDK5) > 0)
            {
                return "/esf/prtapp/apps/Watchdoc/Admin/EntryPoint";
            }
            return "/cgi-bin/direct/printer/prtapp/apps/Watchdoc/Admin/EntryPoint";
        }

        /// <summary>
        /// Port passed with most device requests: 443 when UseHttps is set, otherwise 80.
        /// </summary>
        protected override int GetEntryPointPort() => this.UseHttps ? 443 : 80;

        public const string NONE = "none";

        #region Application IDs

        /// <summary>
        /// Application identifiers as the device knows them. They appear in SDK5 uninstall bodies,
        /// in the web app descriptor and in the SDK4 and SDK5 installed-app checks.
        /// </summary>
        public const string WEB_APP_ID = "WESWeb";
        /// <summary>
        /// Key of the JSON node under nodes.nodes whose link field holds the URL the installed web
        /// app points to. IsWebAppInstalledSDK5 compares that link with the URL this server would
        /// generate.
        /// </summary>
        public const string WEB_APP_WEBSITE_RIGHT = "WESWeb-WESWebRowTableTableRowApp.Info.VendorWebSiteRight";
        public const string JAVA_APP_ID = "WES";
        public const string SCAN_APP_ID = "WESScan";
        public const string COMMON_APP_ID = "WESCommonApp";
        public const string PP_APP_ID = "WESPullPrint";

        #endregion

        #region Device ids

        /// <summary>
        /// Family id bounds used by GuessDeviceType. The SDK2 and SDK3 ranges overlap on 90-97,
        /// which GuessDeviceType reports as SDK23. Ids 122-127, 159-168 and anything below 82 match
        /// no range and yield Unknown.
        /// </summary>
        public const int SDK2_MIN_ID = 82;
        public const int SDK2_MAX_ID = 97;

        public const int SDK3_MIN_ID = 90;
        public const int SDK3_MAX_ID = 121;

        public const int SDK4_MIN_ID = 128;
        public const int SDK4_MAX_ID = 158;

        public const int SDK5_MIN_ID = 169;
        public const int SDK5_MAX_ID = int.MaxValue;

        #endregion

        #region URIs...

        /// <summary>
        /// Session endpoints. A GET on the adminservlet shows whether login is needed: a 302 is
        /// handled by the SDK2-4 flow and a 401 by the SDK5 flow. The login paths receive the
        /// matching form bodies.
        /// </summary>
        public const string DEVICE_SESSION_ID_PATH = "/cgi-bin/direct/printer/prtappauth/admin/adminservlet";
        public const string SDK234_LOGIN_PATH = "/cgi-bin/posttest/printer/login.html";
        public const string SDK5_DEVICE_SESSION_ID_PATH = "/esf/prtappauth/admin/adminservlet";
        public const string SDK5_LOGIN_PATH = "/webglue/session/create";
        /// <summary>
        /// App push endpoints per SDK generation. PushAppFileAsync tries them in the order SDK2,
        /// SDK4, SDK3/4, depending on which flags the device has.
        /// </summary>
        public const string SDK3_PUSH_APP_PATH = "/cgi-bin/direct/printer/prtappauth_fwupdate/admin/appinstallokservlet";
        public const string SDK4_PUSH_APP_PATH = "/cgi-bin/dynamic/printer/config/gen/unifiedSolutions_install.html";
        public const string UNINSTALL_CSF_APP_PATH = "/cgi-bin/dynamic/printer/config/gen/unifiedSolutions_bundles.html";

        /// <summary>
        /// Install-status servlets polled by EnsureAppIsInstalled. The SDK2 one is chosen when the
        /// SDK2 flag is set.
        /// </summary>
        public const string SDK34_CHECK_INSTALL_PATH = "/cgi-bin/direct/printer/prtappauth_fwupdate/admin/installstatusservelet";

        public const string SDK2_PUSH_APP_PATH = "/cgi-bin/direct/printer/prtappauth/admin/appinstallokservlet";
        public const string SDK2_CHECK_INSTALL_PATH = "/cgi-bin/direct/printer/prtappauth/admin/installstatusservelet";

        /// <summary>
        /// SDK5 web services. The install endpoint takes a multipart app file, the content endpoint
        /// takes form-encoded uninstall commands, and the listing query (c=/Applications,
        /// URL-encoded) returns JSON of the installed apps.
        /// </summary>
        public const string SDK5_PUSH_APP_PATH = "/webglue/applications/install";
        public const string SDK5_UNINSTALL_PATH = "/webglue/content";
        public const string SDK5_LIST_APPS_PATH = "/webglue/content?c=%2FApplications";

        /// <summary>
        /// Two-step uninstall for SDK2-4. The first servlet selects the app using
        /// SDK234_UNINSTALL_APP_BODY; the second confirms the uninstall with an empty multipart
        /// form.
        /// </summary>
        public const string SDK234_SELECT_UNINSTALLED_APP = "/cgi-bin/direct/printer/prtappauth/admin/uninstallservlet";
        public const string SDK234_UNINSTALL_APP = "/cgi-bin/direct/printer/prtappauth/admin/uninstallokservlet";

        #endregion

        #region Device URIS...

        /// <summary>
        /// Log-collection CGI. DownloadSysLogsAsync expects application/octet-stream content from
        /// it.
        /// </summary>
        public const string DL_SYS_LOGS_URL = "/cgi-bin/collect-selogs-cgi";

        #endregion

        #region File transfer URIs...

        /// <summary>
        /// UCF security file export and import on SDK2-4. The export may need POST instead of GET,
        /// which a 403 triggers. The import receives WES.ucf, wesAuth.ucf or auth.ucf as multipart
        /// uploads.
        /// </summary>
        public const string SDK234_GET_SECURITY_FILE_PATH = "/cgi-bin/exportfile/printer/config/secure/authfile.ucf";
        public const string SDK234_PUSH_SECURITY_FILE_PATH = "/cgi-bin/dynamic/printer/config/secure/importauth.html";

        /// <summary>
        /// SDK5 configuration endpoints. The bundles endpoint returns the settings as a zip and
        /// accepts an edited zip back; filterLog=errorOnly is appended on upload.
        /// </summary>
        public const string SDK5_PUSH_UCF_PATH = "/webservices/vcc/ucf";
        public const string SDK5_CONFIG_FILES = "/webservices/vcc/bundles";
        
        /// <summary>
        /// HTML listing of unified-solutions apps. IsWebAppInstalledSDK4 searches it for id=WESWeb.
        /// </summary>
        public const string SDK4_LIST_APP_PATH = "/cgi-bin/dynamic/printer/config/gen/unifiedSolutions_apps.html";

        #endregion

        /// <summary>
        /// Cookie names read from login responses. JSESSIONID alone counts as a session, while
        /// session_id and session_key count only together. The SDK5 names are JSON fields of the
        /// login reply rather than Set-Cookie headers, but they are sent back as cookies under the
        /// same names.
        /// </summary>
        public const string NOAUTH_SESSION_COOKIENAME = "JSESSIONID";
        public const string SDK234_SESSIONID_COOKIE_NAME = "session_id";
        public const string SDK234_SESSION_KEY_COOKIE_NAME = "session_key";
        public const string SDK5_SESSIONID_COOKIE_NAME = "sessionId";
        public const string SDK5_SESSION_KEY_COOKIE_NAME = "sessionKey";
        public const string SESSION_NAME_COOKIE_NAME = "sessionName";
        public const string CSRF_TOKEN_HEADERNAME = "X-Csrf-Token";

        #region File names...

        /// <summary>
        /// Base names of the .fls files in the redist folder. GetAppFiles appends the OEM
        /// FlsFileNameSuffix when one is set, except for the pull print app, and adds the .fls
        /// extension before loading.
        /// </summary>
        public static readonly string FULL_JAVA_APPNAME = "WesLexmarkSDK3";
        public static readonly string APPNAMEV20 = "WesLexAuth";
        public static readonly string APPNAMESDK4V30 = "Wes30LexAuthSDK4";
        public static readonly string SDK6COMMONAPP = "WesCommonAppSDK6";
        public static readonly string SDK6AUTHAPP = "Wes30LexAuthSDK6";
        public static readonly string SDK6SCANAPP = "WeScanSDK6";
        public static readonly string SDK6PPAPP = "WesPullPrint";

        /// <summary>
        /// WES.ucf is pushed first as a definition file. wesParams.ucf supplies the WES properties
        /// merged into the device's UCF. keyboardreader.fls is the card reader driver, pushed
        /// before the login apps.
        /// </summary>
        public const string UCF_DEF_FILE_NAME = "WES.ucf";
        public const string UCF_WES_AUTH_FILE = "wesParams.ucf";
        public const string CARD_READER_DRIVER_FILE = "keyboardreader.fls";


        #endregion

        #region Bodies..
        
        /// <summary>
        /// Form body that selects the WES app in the SDK2-4 uninstall servlet.
        /// </summary>
        public static readonly byte[] SDK234_UNINSTALL_APP_BODY = Encoding.UTF8.GetBytes("SelectedAppsNames=WES");
        
        public static readonly string SDK4_UNINSTALL_APP_BODY = "appId={0}&state=Watchdoc+Embedded+Solution&appType=esf";

        /// <summary>
        /// SDK2-4 login forms. {0} is the login_type and {1} the accid, both read from the 302
        /// redirect. They are followed by the password alone or by the username and the password.
        /// </summary>
        public const string SDK234_LOGIN_BODY = "login_type={0}&accid={1}&password={2}";
        public const string SDK234_LOGIN_PWD_BODY = "login_type={0}&accid={1}&username={2}&password={3}";
        /// <summary>
        /// SDK5 login forms, already URL-encoded. The first takes the login as {0} and the password
        /// as {1}. The second, below, takes only the password as {0}.
        /// </summary>
        public const string SDK5_LOGIN_LOGINPWD_BODY = "data=%7B%22authtype%22%3A0%2C%22authId%22%3A-1%2C%22creds%22%3A%7B%22username%22%3A%22{0}%22%2C%22password%22%3A%22{1}%22%7D%7D&lang=en";
        public const string SDK5_LOGIN_PWD_BODY = "data=%7B%22authtype%22%3A2%2C%22authId%22%3A-1%2C%22creds%22%3A%7B%22password%22%3A%22{0}%22%7D%7D&lang=en";
        
        /// <summary>
        /// SDK5 uninstall commands sent to the content endpoint. With JAVA_APP_ID the FLS body
        /// becomes c=WES-WESTopButtonGroupRightButton1; the cSF body is built from WESWeb the same
        /// way.
        /// </summary>
        public const string UNINSTALL_FLS_SDK5_BODY = "c={0}-{0}TopButtonGroupRightButton1";
        public const string UNINSTALL_CSF_SDK5_BODY = "c={0}-{0}TopButtonGroupButton1";

        /// <summary>
        /// Captures the query string of an HTML meta refresh URL. For meta http-equiv="refresh"
        /// content="0; url=/x.html?status=success&amp;err=", group 1 is status=success&amp;err=.
        /// The capture stops at a quote, a &gt; or a semicolon.
        /// </summary>
        public static readonly Regex HTML_META_REDIRECT_QS_REGEX = new Regex(@"meta\s+http-equiv=""refresh""[^>]+?url=[^\?\"">]+?\?([^\"">;]+?)""");

        /// <summary>
        /// Permission names dropped from the public (no-login) permission list written to
        /// security_settings.xml. Matching is exact and case-sensitive on the element text.
        /// </summary>
        public static readonly HashSet<string> PERMISSIONS_TO_REMOVE = new HashSet<string>()
        {
            "email", "change languages", "color copy", "color dropout", "copy", "create bookmarks", "create profiles", "email",
            "esf.cardCopy.cardCopyFAC", "fax", "firmware updates", "flash drive color printing", "flash drive printing", "flash drive scan",
            "ftp", "manage address book", "out of service and restore", "remote management", "reports menu", "supplies menu"
        };

        /// <summary>
        /// Permissions guaranteed in the rewritten public list. Each one is appended unless the
        /// device's list already had it.
        /// </summary>
        public static readonly HashSet<string> PERMISSIONS_TO_ADD = new HashSet<string>() { "print permissions b/w", "print permissions color" };

        #endregion

        /// <summary>
        /// Opens an authenticated session and reports it under module device-login. Devices flagged
        /// with any SDK2-4 generation try the cookie-based login first; success narrows the type to
        /// SDK234. Otherwise, or if that login fails, the SDK5 flow runs and success narrows the
        /// type to SDK5. url overrides the probe path for both flows, null keeps their defaults,
        /// and callers pass the path they were refused on.
        /// </summary>
        protected async Task<LexmarkReport> FillDeviceSessionIdAsync(string url, CancellationToken ct)
        {
            var report = new LexmarkReport()
            {
                Module = "device-login",
                Status = ModuleStatus.Success
            };
            if ((this.DeviceType & (LexmarkDeviceType.SDK4 | LexmarkDeviceType.SDK234 | LexmarkDeviceType.SDK23 | LexmarkDeviceType.SDK3 | LexmarkDeviceType.SDK2)) > 0)
            {
                // A NotImplementedException for an unsupported login type leaves this method
                // without falling back to the SDK5 flow.
                if (await this.GetSDK234SessionIdAsync(url, ct))
                {
                    if (Sioux.IsDebug)
                    {
                        Sioux.Debug("successfuly recovered sessionId on device " + this.QueueId);
                    }
                    this.SetSdkVersion(LexmarkDeviceType.SDK234);
                    return report;
                }
            }

            // Reached for types without SDK2-4 flags and after a failed SDK2-4 attempt. A failure
            // here is the only Error outcome, and a 401 with no credentials configured ends here
            // too.
            if (!await this.GetSDK5SessionIdAsync(url, ct))
            {
                report.Status = ModuleStatus.Error;
                report.Message = "Could not retrieve session Id, probably because security is enabled on the device.";
                if (Sioux.IsWarning)
                {
                    Sioux.Warning(report.Message + " [" + this.QueueId + "]");
                }
                return report;
            }

            this.SetSdkVersion(LexmarkDeviceType.SDK5);

            if (Sioux.IsDebug)
            {
                Sioux.Debug("Successfuly recovered sessionId on device " + this.QueueId);
            }

            report.Message = "Successfully connected to device";
            return report;
        }

        /// <summary>
        /// SDK2-4 login. It GETs the probe path; if the answer is 302 Found, it reads login_type
        /// and accid from the Location query and posts the credentials to the login page. Whichever
        /// response came last, probe or login, is then scanned for session cookies by
        /// TryParseSessionId.
        /// </summary>
        protected async Task<bool> GetSDK234SessionIdAsync([CanBeNull] string url, CancellationToken ct)
        {
            if (Sioux.IsDebug)
            {
                Sioux.Debug("Attempting to get SessionId with SDK234 url for device " + this.QueueId);
            }

            DspQuery query = await this.GetAsync(url ?? DEVICE_SESSION_ID_PATH, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), onError: (q, error, errorHandled) => null);
            // A 302 Found is treated as a redirect to a login page whose Location carries the
            // login parameters. Any other status goes straight to cookie parsing.
            if (query.Response.StatusCode == HttpStatusCode.Found)
            {
                string redirect = query.Response.Location;
                string queryString;
                UrlUtility.UnpackQuery(redirect, out queryString);
                var qs = new WebQueryString(queryString);
                string loginType = qs.Get("login_type");
                string accid = qs.Get("accid");
                var settings = new DspSettings.Post {ContentType = "application/x-www-form-urlencoded"};

                string body;
                // password_only sends only DevicePassword, and username_password adds DeviceLogin.
                // Any other login_type, a missing one included, throws.
                if (loginType == "password_only")
                {
                    body = string.Format(SDK234_LOGIN_BODY, loginType, accid, this.DevicePassword);
                }
                else if (loginType == "username_password")
                {
                    body = string.Format(SDK234_LOGIN_PWD_BODY, loginType, accid, this.DeviceLogin, this.DevicePassword);
                }
                else
                {
                    throw new NotImplementedException("Unsupported login type : " + loginType);
                }

                // The login reply replaces query, so its Set-Cookie headers are the ones parsed
                // next.
                query = await this.PostAsync(SDK234_LOGIN_PATH, Encoding.UTF8.GetBytes(body), ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings);
            }

            // check that we have received a session Id
            return this.TryParseSessionId(query);
        }

        /// <summary>
        /// SDK5 login. It GETs the probe path; a 401 means login is needed, and the credentials are
        /// then posted to /webglue/session/create. Any other status has the probe response checked
        /// for session cookies. It returns true only when session values were parsed from the probe
        /// or from a login reply.
        /// </summary>
        protected async Task<bool> GetSDK5SessionIdAsync(string url, CancellationToken ct)
        {
            if (Sioux.IsDebug)
            {
                Sioux.Debug("Trying to get SessionId with SDK5 url for device " + this.QueueId);
            }

            DspQuery query = await this.GetAsync(url ?? SDK5_DEVICE_SESSION_ID_PATH, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), onError: (q, error, errorHandled) => null);
            if (query.Response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // this is a SDK5 printer, we should use the different login way, but device can have been configured incorrectly, we should test again with a different login way just to be sure
                var settings = new DspSettings.Post { ContentType = "application/x-www-form-urlencoded" };

                if (string.IsNullOrEmpty(this.DeviceLogin) && string.IsNullOrEmpty(this.DevicePassword))
                {
                    // no credentials, nothing to try
                    return false;
                }

                // With a login configured, the username and password form goes first. Without one,
                // the password-only form is used, so the retry below would repeat the same body.
                var content = Encoding.UTF8.GetBytes(
                    string.IsNullOrEmpty(this.DeviceLogin)
                    ? string.Format(SDK5_LOGIN_PWD_BODY, this.DevicePassword)
                    : string.Format(SDK5_LOGIN_LOGINPWD_BODY, this.DeviceLogin, this.DevicePassword));

                // login request
                query = await this.PostAsync(SDK5_LOGIN_PATH, content, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings);
                // A 2xx reply without sessionId and sessionKey triggers one more post with the
                // password-only form, and that parse result is final. A non-2xx first reply skips
                // the retry and returns false.
                if (query.Response.IsSuccessStatusCode && !this.ParseSdk5LoginResponse(query))
                {
                    // second try with another login way
                    content = Encoding.UTF8.GetBytes(string.Format(SDK5_LOGIN_PWD_BODY, this.DevicePassword));
                    query = await this.PostAsync(SDK5_LOGIN_PATH, content, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings);
                    return this.ParseSdk5LoginResponse(query);
                }
                return query.Response.IsSuccessStatusCode;
            }

            // check that we have received a session Id
            return this.TryParseSessionId(query);
        }

        /// <summary>
        /// Rebuilds SessionCookies from the response's Set-Cookie headers, keeping only the three
        /// known session cookies plus a lang cookie. It returns true for a non-empty
        /// JSONSESSIONID-style JSESSIONID value, or when both session_id and session_key are
        /// present; their values are not checked. The dictionary is replaced even when the result
        /// is false.
        /// </summary>
        protected bool TryParseSessionId([NotNull] DspQuery query)
        {
            Contract.NotNull(query, "query");

            // Only the part before the first hyphen is kept, so en-US becomes lang=en. An empty
            // culture adds no lang cookie.
            string culture = this.Context.DefaultCultureCode.Split('-').FirstOrDefault();

            // Open session
            this.SessionCookies = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(culture))
            {
                this.SessionCookies.Add(@"lang", culture);
            }

            // A response may carry several Set-Cookie headers, each possibly holding several
            // cookies, so they are flattened into one sequence before matching names.
            var cookies = query.Response.Headers.GetValues("Set-Cookie").SelectMany(HttpCookies.Parse);

            string sessionIdValue = null;
            string sessionCookieName = null;
            string sessionKeyCookieName = null;
            foreach (Cookie cookie in cookies)
            {
                switch (cookie.Name)
                {
                    case NOAUTH_SESSION_COOKIENAME:
                        this.SessionCookies[cookie.Name] = cookie.Value;
                        sessionIdValue = cookie.Value;
                        break;
                    case SDK234_SESSIONID_COOKIE_NAME:
                        this.SessionCookies[cookie.Name] = cookie.Value;
                        sessionCookieName = cookie.Name;
                        break;
                    case SDK234_SESSION_KEY_COOKIE_NAME:
                        this.SessionCookies[cookie.Name] = cookie.Value;
                        sessionKeyCookieName = cookie.Name;
                        break;
                }
            }

            return !string.IsNullOrEmpty(sessionIdValue) || (!string.IsNullOrEmpty(sessionCookieName) && !string.IsNullOrEmpty(sessionKeyCookieName));
        }

        /// <summary>
        /// Reads sessionKey, sessionId and sessionName from the SDK5 login JSON. Only when the key
        /// and the id are both non-empty does it replace SessionCookies with those three and store
        /// the key for the CSRF header; sessionName may be null. Otherwise the earlier state stays
        /// untouched and it returns false. An empty body returns false without parsing.
        /// </summary>
        protected bool ParseSdk5LoginResponse([NotNull] DspQuery query)
        {
            Contract.NotNull(query, "query");

            if (!query.Response.HasBody)
            {
                return false;
            }
            var authenticationResponse = query.ResultAsJsonObject(true);
            var sessionKey = authenticationResponse.Get<string>(SDK5_SESSION_KEY_COOKIE_NAME);
            var sessionId = authenticationResponse.Get<string>(SDK5_SESSIONID_COOKIE_NAME);
            var sessionName = authenticationResponse.Get<string>(SESSION_NAME_COOKIE_NAME);

            var result = !string.IsNullOrEmpty(sessionKey) && !string.IsNullOrEmpty(sessionId);
            if (result)
            {
                this.SessionCookies = new Dictionary<string, string>(StringComparer.Ordinal)
                                        {
                                            {SDK5_SESSIONID_COOKIE_NAME, sessionId},
                                            {SDK5_SESSION_KEY_COOKIE_NAME, sessionKey},
                                            {SESSION_NAME_COOKIE_NAME, sessionName}
                                        };
                this.SessionKey = sessionKey;
            }
            return result;
        }

        /// <summary>
        /// Builds the headers for authenticated calls: one Cookie header from SessionCookies, the
        /// X-Csrf-Token header when an SDK5 session key exists, and Accept-Language from the
        /// default culture. It reflects the session current at call time, which is why callers
        /// rebuild it after FillDeviceSessionIdAsync.
        /// </summary>
        protected HttpHeaderCollection BuildHeadersWithSessionCookie()
        {
            var headers = new HttpHeaderCollection
                          {
                              {"Cookie", HttpCookies.BuildCookie(this.SessionCookies)}
                          };
            if (!string.IsNullOrEmpty(this.SessionKey))
            {
                headers.Add(CSRF_TOKEN_HEADERNAME, this.SessionKey);
            }
            headers.Add("Accept-Language", this.Context.DefaultCultureCode);
            return headers;
        }

        #region Install...

        /// <summary>
        /// Public install entry. It marks the queue's last action, clears old reports, runs
        /// PerformInstallationAsync and returns true only if every returned report succeeded. Any
        /// exception is logged and recorded as an Installation error report. It is then rethrown as
        /// a new Exception whose message carries the original type name and message.
        /// </summary>
        public override async Task<bool> InstallApplicationAsync(CancellationToken ct)
        {
            this.RegisterLastAction("install");
            this.ClearReports();
            try
            {
                List<LexmarkReport> reports = await this.PerformInstallationAsync(ct);
                return reports.All(r => r.Success);
            }
            catch (Exception e)
            {
                if (Sioux.IsError)
                {
                    Sioux.Error("Failed to perform installation on Lexmark eSF Device " + this.QueueId + " at " + this.DeviceIp, e);
                }

                var rep = new LexmarkReport
                {
                    Message = "An error occured while installing application on " + this.QueueId + ": [" + e.GetType().Name + "] " + e.Message,
                    Module = "Installation",
                    Status = ModuleStatus.Error

                };
                this.RegisterReport(rep);
                throw new Exception("Installation failed on Lexmark eSF Device: [" + e.GetType().Name + "] " + e.Message);
            }
        }

        /// <summary>
        /// Runs the whole install in a fixed order, each step adding its report. The order is:
        /// pre-checks (SNMP type and serial), session login, the web app for CSF, the card reader
        /// driver, custom apps from config, the SDK-specific FLS apps, the scan app on SDK5, and
        /// finally the security settings. A pre-check or login failure stops early with placeholder
        /// NotPerformed reports; later steps either stop or continue as noted below.
        /// </summary>
        public async Task<List<LexmarkReport>> PerformInstallationAsync(CancellationToken ct)
        {
            List<LexmarkReport> reports = new List<LexmarkReport>();
            if (Sioux.IsInfo)
            {
                Sioux.Info("[" + this.QueueId + "] Installing WES Lexmark");
            }

            LexmarkReport report = await this.PerformPrechecks(ct);
            reports.Add(report);
            this.RegisterReport(report);

            if (!report.Success)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Failed to install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp + ": pre-checks failed. " + report.Message);
                }

                // Placeholders make the stored reports list the modules that were skipped as not
                // performed.
                var rep = new[]
                          {
                              new LexmarkReport { Module = "Push web app", Status = ModuleStatus.NotPerformed},
                              new LexmarkReport { Module = "Push card driver", Status = ModuleStatus.NotPerformed},
                              new LexmarkReport { Module = "Push pull print app", Status = ModuleStatus.NotPerformed},
                          };
                this.RegisterReports(rep);
                reports.AddRange(rep);
                return reports;
            }

            // Passing null lets each login flow use its default probe path.
            report = await this.FillDeviceSessionIdAsync(null, ct);
            this.RegisterReport(report);
            reports.Add(report);

            if (!report.Success)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Failed to install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp + ": could not retrieve Session ID. " + report.Message);
                }

                var rep = new[]
                    {
                        new LexmarkReport { Module = "Push web app", Status = ModuleStatus.NotPerformed},
                        new LexmarkReport { Module = "Push card driver", Status = ModuleStatus.NotPerformed},
                        new LexmarkReport { Module = "Push pull print app", Status = ModuleStatus.NotPerformed},
                    };
                this.RegisterReports(rep);
                reports.AddRange(rep);
                return reports;
            }

            // CSF web app step. Its report is always registered, but added to the returned list
            // only on success, or on a failure for a type that has neither the SDK2 nor the SDK3
            // flag and is not Unknown. On SDK2, SDK3 or Unknown a failure switches AppType to
            // TOUCHSCREEN, so GetAppFiles then picks the full Java app. The one-second pause after
            // it runs whatever the outcome.
            if (this.AppType == LexmarkAppType.CSF)
            {
                report = await this.InstallWebApp(ct);
                this.RegisterReport(report);
                if (!report.Success)
                {
                    if ((this.DeviceType & LexmarkDeviceType.SDK3) > 0 || (this.DeviceType & LexmarkDeviceType.SDK2) > 0 || this.DeviceType == LexmarkDeviceType.Unknown)
                    {
                        if (Sioux.IsWarning)
                        {
                            Sioux.Warning("Failed to install web app on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp +
                                          ": processing with full java app. " + report.Message);
                        }

                        this.AppType = LexmarkAppType.TOUCHSCREEN;
                    }
                    else
                    {
                        reports.Add(report);
                    }
                }
                else
                {
                    reports.Add(report);
                    if (report.Success)
                    {
                        // A successful web app push moves DeviceType toward SDK45 through
                        // SetSdkVersion. The result is SDK45 outright when the type is still
                        // Unknown, and the intersection with the current flags otherwise.
                        this.SetSdkVersion(LexmarkDeviceType.SDK45);
                    }
                }

                // Wait on device for 1s
                await Task.Delay(1000, ct);
            }

            // With no path, GetCustomAppFile loads redist/keyboardreader.fls. A missing driver
            // file ends the installation before any FLS app is pushed.
            byte[] appFile = this.GetCustomAppFile();
            if (appFile == null)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("[" + this.QueueId + "] Could not find keyboard driver file, cancelling installation");
                }

                report = new LexmarkReport
                                {
                                    Module = "push-card-driver",
                                    Message = "File not found keyboardreader.fls",
                                    Status = ModuleStatus.Error
                                };
                this.RegisterReport(report);

                var rep = new LexmarkReport {Module = "Push auth app", Status = ModuleStatus.NotPerformed};
                this.RegisterReport(rep);
                reports.Add(rep);
                return reports;
            }

            // The driver push records its own failure, but the install-status check still runs
            // afterwards and can overwrite the same report object.
            report = await this.PushAppFileAsync(appFile, new LexmarkReport { Module = "push-card-driver" }, CARD_READER_DRIVER_FILE, ct);
            if (!report.Success)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Could not install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp + ": push card driver failed. " + report.Message);
                }

                reports.Add(report);
                this.RegisterReport(report);
            }
            // EnsureAppIsInstalled returns true at once on SDK4 and SDK5. On older devices it
            // polls the device, and a false result turns the driver report into an error carrying
            // its message.
            var rep1 = await this.EnsureAppIsInstalled(ct);
            if (!rep1.Key)
            {
                report.Status = ModuleStatus.Error;
                report.Message = rep1.Value;
                reports.Add(report);

                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Could not install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp + ": card reader driver failed. " + report.Message);
                }
            }

            reports.Add(report);
            this.RegisterReport(report);

            #region Push app files

            // Custom apps are optional: misc/custom-apps must be enabled on the instance. Each app
            // element gives a required path and an optional name. A missing path, a missing file
            // or a failed push skips only that app and the loop moves on.
            bool? customAppsEnabled = this.Instance?.ConfigNode.GetBoolean("misc/custom-apps/@enabled");

            if (customAppsEnabled.GetValueOrDefault())
            {
                ConfigNode config = this.Instance.ConfigNode;
                XmlNodeList customapps = config.SelectNodes("misc/custom-apps/app");

                foreach (XmlNode app in customapps)
                {
                    string appName = app.GetAttribute("name");
                    string appPath = app.GetAttribute("path");

                    if (string.IsNullOrEmpty(appPath))
                    {
                        if (Sioux.IsWarning)
                        {
                            Sioux.Warning("[" + this.QueueId + "] cannot install app named '" + appName + "', path is null...");
                        }
                        report = new LexmarkReport
                                     {
                                         Module = "push '" + appName + "'",
                                         Message = "no path configured...",
                                         Status = ModuleStatus.Error,
                                         
                                     };
                        reports.Add(report);
                        this.RegisterReport(report);
                        continue;
                    }

                    if (string.IsNullOrEmpty(appName))
                    {
                        // Without a name, the file name stands in. For example, the path
                        // C:\apps\Extra.fls gives Extra.fls, which is also sent as the upload file
                        // name.
                        appName = Path.GetFileName(appPath);
                    }

                    appFile = this.GetCustomAppFile(appPath);
                    if (appFile == null)
                    {
                        if (Sioux.IsWarning)
                        {
                            Sioux.Warning("[" + this.QueueId + "] Could not find specific app file " + appName);
                        }
                        report = new LexmarkReport
                                     {
                                         Module = "push '" + appName + "'",
                                         Message = "File not found " + appPath,
                                         Status = ModuleStatus.Error
                                     };
                        reports.Add(report);
                        this.RegisterReport(report);
                        continue;
                    }

                    report = await this.PushAppFileAsync(appFile, new LexmarkReport { Module = "push '" + appName + "'" }, appName, ct);
                    if (!report.Success)
                    {
                        if (Sioux.IsWarning)
                        {
                            Sioux.Warning("[" + this.QueueId + "] could not install, push app '" + appName + "' failed: " + report.Message);
                        }
                        reports.Add(report);
                        this.RegisterReport(report);
                        continue;
                    }

                    var rep2 = await this.EnsureAppIsInstalled(ct);
                    if (!rep2.Key)
                    {
                        report.Status = ModuleStatus.Error;
                        report.Message = rep2.Value;
                        reports.Add(report);

                        if (Sioux.IsWarning)
                        {
                            Sioux.Warning("[" + this.QueueId + "] could not install, push app '" + appName + "' failed: " + report.Message);
                        }
                    }

                    reports.Add(report);
                    this.RegisterReport(report);
                }

            }

            // GetAppFiles returns one entry per expected file name, with null for files missing on
            // disk, so the two lists line up by index. An unknown AppType yields no list at all.
            List<string> appFileNames;
            List<byte[]> appFiles = this.GetAppFiles(out appFileNames);
            if (appFiles == null || appFiles.Count == 0)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning(string.Format("Could not find FLS file for {0}|{1} on Lexmark eSF Device '{2}' at {3}: cancelling installation!", this.AppType, this.DeviceType, this.QueueId, this.DeviceIp));
                }
                report = new LexmarkReport
                {
                    Module = "push-login-app",
                    Message = "File not found " + string.Join(", ", appFileNames),
                    Status = ModuleStatus.Error,
                    
                };
                this.RegisterReport(report);
                return reports;
            }

            for (int i = 0; i < appFiles.Count; ++i)
            {
                appFile = appFiles[i];
                string appFileName;
                // Guards the index pairing between files and names. A name list shorter than the
                // file list aborts the install with a NotPerformed report.
                if (appFileNames.Count > i)
                {
                    appFileName = appFileNames[i];
                }
                else
                {
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning("Queue[" + this.QueueId + "] Unknown error while retreiving files to push to device, unconsistant files and filenames...");
                    }
                    report = new LexmarkReport
                    {
                        Module = "push auth app",
                        Message = "Unknown error while retreiving files to push to device, unconsistant files and filenames...",
                        Status = ModuleStatus.NotPerformed
                    };
                    this.RegisterReport(report);
                    reports.Add(report);
                    return reports;
                }

                // A null entry is a file absent from the redist folder. It stops the install
                // before any later file is pushed.
                if (appFile == null)
                {
                    report = new LexmarkReport
                    {
                        Module = "push-login-app",
                        Message = "File not found " + appFileName,
                        Status = ModuleStatus.Error
                    };
                    this.RegisterReport(report);
                    reports.Add(report);
                    return reports;
                }

                // Each FLS file is pushed and then checked. Unlike the custom apps, a failed push
                // or install check ends the whole installation, so the security step does not run.
                report = await this.PushAppFileAsync(appFile, new LexmarkReport { Module = "push " + appFileName }, appFileName, ct);
                if (!report.Success)
                {
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning("Could not install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp +
                                      ": push java app " + appFileName + " failed. " + report.Message);
                    }
                    reports.Add(report);
                    this.RegisterReport(report);
                    return reports;
                }

                var rep2 = await this.EnsureAppIsInstalled(ct);
                if (!rep2.Key)
                {
                    report.Status = ModuleStatus.Error;
                    report.Message = rep2.Value;
                    reports.Add(report);

                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning("Could not install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp + ": verify java app failed. " + report.Message);
                    }
                    return reports;
                }

                reports.Add(report);
                this.RegisterReport(report);
            }

            // Scan app, only for SDK5 devices with WES scan enabled on the instance. A missing
            // file is noted as NotPerformed without stopping; a failed push stops the
            // installation. EnsureAppIsInstalled is not called for it.
            if (this.DeviceType.HasFlag(LexmarkDeviceType.SDK5) && this.Instance.IsWesScanEnabled)
            {
                var scanAppPath = Path.Combine(PathEnv.MapPath(this.Context.ConfigDsp.GetString("web/redist", "./redist/")), SDK6SCANAPP + ".fls");
                if (!File.Exists(scanAppPath))
                {
                    report = new LexmarkReport()
                             {
                                 Message = "File not found : " + scanAppPath,
                                 Status = ModuleStatus.NotPerformed,
                                 Module = "push scan app"
                             };
                    reports.Add(report);
                }
                else
                {
                    appFile = File.ReadAllBytes(scanAppPath);
                    report = await this.PushAppFileAsync(appFile, new LexmarkReport { Module = "push scan app" }, SDK6SCANAPP + ".fls", ct);
                    if (!report.Success)
                    {
                        if (Sioux.IsWarning)
                        {
                            Sioux.Warning("Could not install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp +
                                          ": push java app " + SDK6SCANAPP + " failed. " + report.Message);
                        }
                        reports.Add(report);
                        this.RegisterReport(report);
                        return reports;
                    }

                    reports.Add(report);
                    this.RegisterReport(report);
                }
            }

            #endregion

            // Security setup runs last, after all apps are on the device. Its failure is reported,
            // but the list is still returned.
            report = await this.SetupDeviceSecurityAsync(ct);
            this.RegisterReport(report);
            reports.Add(report);

            if (!report.Success)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Could not install on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp + ": setup security config failed. " + report.Message);
                }
            }
            else if (Sioux.IsInfo)
            {
                Sioux.Info("Installation completed successfully on Lexmark eSF Device '" + this.QueueId + "' at " + this.DeviceIp);
            }
            return reports;
        }

        /// <summary>
        /// Detects the SDK type and screen size over SNMP and records them through SetSdkVersion.
        /// It then reads the serial number from the first OID, falling back to the second when the
        /// reply is invalid or empty. The serial replaces DeviceId and the queue's NetPodBoxId. If
        /// neither OID answers, the report is an Error and the id stays as it was, while the
        /// detected type is already stored.
        /// </summary>
        private async Task<LexmarkReport> PerformPrechecks(CancellationToken ct)
        {
            LexmarkReport report = new LexmarkReport
                                       {
                                           Module = "pre-checks",
                                           Status = ModuleStatus.Success
                                       };

            using (var cnx = SnmpConnection.Create(this.DeviceIp))
            {
                (LexmarkDeviceType type, LexmarkScreenSize screenSize) = await this.GuessDeviceType(cnx, ct);
                if (Sioux.IsInfo)
                {
                    Sioux.Info($"Queue[{this.QueueId}] device SDK version is: {type}");
                }
                this.SetSdkVersion(type, screenSize);

                // Each serial number reply is accepted only when it is valid and non-empty.
                ISnmpPacket r = await cnx.GetAsync(Oid.FromOid("1.3.6.1.4.1.641.6.2.3.1.5"), ct);
                if (!r.IsValid || r.IsEmpty)
                {
                    r = await cnx.GetAsync(Oid.FromOid("1.3.6.1.4.1.641.2.1.2.1.6.1"), ct);

                    if (!r.IsValid || r.IsEmpty)
                    {
                        report.Status = ModuleStatus.Error;
                        report.Message = "Could not determin device serial number";
                        return report;
                    }
                }

                // The first value of the reply becomes the device id, so later web app URLs and
                // log lines refer to the serial.
                this.DeviceId = r[0].StringData;
                if (this.Queue != null)
                {
                    this.Queue.NetPodBoxId = this.DeviceId;
                }
            }

            // The message names the app that AppType now implies: cSF, eSF web, or pure java for
            // any other type.
            report.Message = string.Format("Device SDK Version {0}, will install {1} app", this.DeviceType, this.AppType == LexmarkAppType.CSF ? "cSF" : (this.AppType == LexmarkAppType.ESFWEB ? "eSF web" : "pure java"));
            if (Sioux.IsInfo)
            {
                Sioux.Info("[" + this.QueueId + "], " + report.Message);
            }
            return report;
        }

        /// <summary>
        /// Maps the SNMP family id to SDK flags by fixed ranges, tested in this order: 169 and
        /// above is SDK5, 128-158 SDK4, 82-89 SDK2, 98-121 SDK3, 90-97 SDK23. For example, 95 gives
        /// SDK23 with a Large screen, 90 gives SDK23 Small, and 140 gives SDK4 Large. No reply, a
        /// non-integer value or an id outside every range yields Unknown for both the type and the
        /// screen size.
        /// </summary>
        private async Task<(LexmarkDeviceType type, LexmarkScreenSize screensize)> GuessDeviceType(SnmpConnection cnx, CancellationToken ct)
        {
            // https://oidref.com/1.3.6.1.4.1.641.2.1.4.0
            // Device Family Identifier
            ISnmpPacket iniRep = await cnx.GetAsync(Oid.FromOid("1.3.6.1.4.1.641.2.1.4.0"), ct);
            if (!iniRep.IsEmpty && iniRep.IsValid && iniRep[0].TryGetValueAsInt32(out int familyId))
            {
                if (Sioux.IsDebug)
                {
                    Sioux.Debug($"Queue[{this.QueueId}] device familyId = {familyId}");
                }

                // Screen size is decided before the range tests and applies to whichever range
                // matches.
                bool smallScreen = SMALL_SCREEN_IDS.Contains(familyId);
                if (familyId <= SDK5_MAX_ID && familyId >= SDK5_MIN_ID)
                {
                    return (type: LexmarkDeviceType.SDK5, screensize: smallScreen ? LexmarkScreenSize.Small : LexmarkScreenSize.Large);
                }
                else if (familyId <= SDK4_MAX_ID && familyId >= SDK4_MIN_ID)
                {
                    return (type: LexmarkDeviceType.SDK4, screensize: smallScreen ? LexmarkScreenSize.Small : LexmarkScreenSize.Large);
                }
                else if (familyId < SDK3_MIN_ID && familyId >= SDK2_MIN_ID)
                {
                    return (type: LexmarkDeviceType.SDK2, screensize: smallScreen ? LexmarkScreenSize.Small : LexmarkScreenSize.Large);
                }       
                else if (familyId > SDK2_MAX_ID && familyId <= SDK3_MAX_ID)
                {
                    return (type: LexmarkDeviceType.SDK3, screensize: smallScreen ? LexmarkScreenSize.Small : LexmarkScreenSize.Large);
                }
                else if (familyId >= SDK3_MIN_ID && familyId <= SDK2_MAX_ID)
                {
                    return (type: LexmarkDeviceType.SDK23, screensize: smallScreen ? LexmarkScreenSize.Small : LexmarkScreenSize.Large);
                }
            }
            else
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Queue[" + this.QueueId + "] could not determin device familyId...");
                }
            }

            return (type: LexmarkDeviceType.Unknown, screensize: LexmarkScreenSize.Unknown);
        }
        
        /// <summary>
        /// Merges a newly seen SDK type into DeviceType, persists it in the queue config and,
        /// unless ForceAppType is set, derives AppType again. A first value, or ignorePrev,
        /// replaces the stored type. An Unknown or equal type leaves it unchanged. A different
        /// known type keeps only the flags both share: stored SDK234 and new SDK4 leave SDK234
        /// &amp; SDK4.
        /// </summary>
        private void SetSdkVersion(LexmarkDeviceType type, [CanBeNull] LexmarkScreenSize? size = null, bool ignorePrev = false)
        {
            if (ignorePrev)
            {
                this.DeviceType = type;
            }
            else if (this.DeviceType == LexmarkDeviceType.Unknown)
            {
                // first value
                this.DeviceType = type;
            }
            else if (type != this.DeviceType && type != LexmarkDeviceType.Unknown)
            {
                // conflicting values, let's ty to identify common subset that fit both types
                LexmarkDeviceType newType = this.DeviceType & type;
                // An intersection equal to Unknown means the two observations disagree. It is only
                // logged, and the type becomes Unknown, so later pushes go through
                // PushFileOnUnknownDeviceType.
                if (newType == LexmarkDeviceType.Unknown)
                {
                    if (Sioux.IsInfo)
                    {
                        Sioux.Info($"recovered opposit information on deviceType [{this.DeviceType}|{type}] setting unknown for device[{DeviceId}]");
                    }
                }
                this.DeviceType = newType;
            }

            // Only queue-bound devices persist the type, plus the screen size when one was passed.
            // The constructor reads the type back, so the next LexmarkDevice built for this queue
            // starts from it.
            if (this.Queue != null)
            {
                var conf = this.Queue.ConfigNode;
                conf.SetString("netpod/wes/dev-type", this.DeviceType.ToString());
                if (size != null)
                    conf.SetString("netpod/lexmark/dev-screen-size", size.ToString());
            }


            // App type rule. The SDK4 flag, or an instance not on UI v3, selects CSF. Otherwise
            // SDK5 or Unknown selects ESFWEB, and the remaining old types select TOUCHSCREEN. A
            // missing instance counts as UI v3 here, so it does not force CSF.
            if (!this.ForceAppType)
            {
                if ((this.DeviceType & LexmarkDeviceType.SDK4) > 0
                 || !(this.Instance?.IsUiV3 ?? true))
                {
                    this.AppType = LexmarkAppType.CSF;
                }
                else if ((this.DeviceType & LexmarkDeviceType.SDK5) > 0)
                {
                    this.AppType = LexmarkAppType.ESFWEB;
                }
                else if (this.DeviceType == LexmarkDeviceType.Unknown)
                {
                    this.AppType = LexmarkAppType.ESFWEB;
                }
                else  // SDK234 | SDK3 | SDK23
                {
                    this.AppType = LexmarkAppType.TOUCHSCREEN;
                }
            }
        }

        /// <summary>
        /// Loads a file from disk, defaulting to the card reader driver in the redist folder. It
        /// returns null instead of throwing when the file is absent.
        /// </summary>
        private byte[] GetCustomAppFile(string appPath = null)
        {
            if (string.IsNullOrEmpty(appPath))
            {
                appPath = Path.Combine(PathEnv.MapPath(this.Context.ConfigDsp.GetString("web/redist", "./redist/")), CARD_READER_DRIVER_FILE);
            }

            if (!File.Exists(appPath))
            {
                return null;
            }
            return File.ReadAllBytes(appPath);
        }

        /// <summary>
        /// Chooses the FLS base names for the current AppType and loads each one from the redist
        /// folder as &lt;name&gt;.fls. For CSF and ESFWEB, an instance not on UI v3 gets the v2.0
        /// auth app, and a missing instance counts as not UI v3 here. Otherwise SDK5 devices get
        /// the SDK6 common and auth apps, and other devices the SDK4 v3.0 auth app. ESFWEB on SDK5
        /// adds the pull print app, and TOUCHSCREEN installs the full Java app.
        /// </summary>
        private List<byte[]> GetAppFiles(out List<string> appFileNames)
        {
            appFileNames = new List<string>();
            var appFiles = new List<byte[]>();
            // check app type and emit requierd files
            switch (this.AppType)
            {
                case LexmarkAppType.TOUCHSCREEN:
                    // With an OEM suffix S the name becomes WesLexmarkSDK3S. An empty suffix keeps
                    // the bare name.
                    appFileNames.Add(string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? FULL_JAVA_APPNAME : FULL_JAVA_APPNAME + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix);
                    break;
                case LexmarkAppType.CSF:
                    if (!(this.Instance?.IsUiV3 ?? false))
                    {
                        appFileNames.Add(string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? APPNAMEV20 : APPNAMEV20 + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix);
                    }
                    else if (this.DeviceType.HasFlag(LexmarkDeviceType.SDK5))
                    {
                        appFileNames.AddRange(new string[] { 
                            string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? SDK6COMMONAPP : SDK6COMMONAPP + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix,
                            string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? SDK6AUTHAPP : SDK6AUTHAPP + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix,
                        });
                    }
                    else
                    {
                        appFileNames.Add(string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? APPNAMESDK4V30 : APPNAMESDK4V30 + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix);
                    }
                    break;
                case LexmarkAppType.ESFWEB:
                    if (!(this.Instance?.IsUiV3 ?? false))
                    {
                        appFileNames.Add(string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? APPNAMEV20 : APPNAMEV20 + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix);
                    }
                    else if (this.DeviceType.HasFlag(LexmarkDeviceType.SDK5))
                    {
                        // The pull print name gets no suffix, so WesPullPrint.fls is expected
                        // whatever the OEM suffix is.
                        appFileNames.AddRange(new string[] { 
                            string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? SDK6COMMONAPP : SDK6COMMONAPP + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix,
                            string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? SDK6AUTHAPP : SDK6AUTHAPP + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix,
                            SDK6PPAPP,
                        });
                    }
                    else
                    {
                        appFileNames.Add(string.IsNullOrEmpty(Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix) ? APPNAMESDK4V30 : APPNAMESDK4V30 + Renvolia.Oem.Wes.Lexmark.FlsFileNameSuffix);
                    }
                    break;
                // Any other app type returns null for both the name list and the file list.
                default:
                    appFileNames = null;
                    return null;
            }

            // Missing files are stored as null rather than skipped, which keeps positions aligned
            // with appFileNames.
            foreach (string flsName in appFileNames)
            {
                string appPath = Path.Combine(PathEnv.MapPath(this.Context.ConfigDsp.GetString("web/redist", "./redist/")), flsName + ".fls");
                if (!File.Exists(appPath))
                {
                    appFiles.Add(null);
                }
                else
                {
                    appFiles.Add(File.ReadAllBytes(appPath));
                }
            }
            return appFiles;
        }

        #region Security...

        /// <summary>
        /// Picks the security flow. Devices flagged with any SDK2-4 generation get the UCF file
        /// merge; all others get the SDK5 bundle rewrite.
        /// </summary>
        public Task<LexmarkReport> SetupDeviceSecurityAsync(CancellationToken ct)
        {
            if ((this.DeviceType & (LexmarkDeviceType.SDK4 | LexmarkDeviceType.SDK234 | LexmarkDeviceType.SDK23 | LexmarkDeviceType.SDK3 | LexmarkDeviceType.SDK2)) > 0)
            {
                return this.SetupUCFSecurityConfig(ct);
            }
            return this.SetupSecuritySDK5(ct);
        }

        /// <summary>
        /// SDK5 security setup. It downloads the configuration bundle zip, unpacks it into a
        /// temporary folder, rewrites the WES and security XML files, zips the folder again and
        /// uploads it. A 401 on the download triggers one session refresh and retry. A download
        /// that still fails returns an Error report before anything is written to disk.
        /// </summary>
        public async Task<LexmarkReport> SetupSecuritySDK5(CancellationToken ct)
        {
            var report = new LexmarkReport { Module = "security-config" };
            bool needsRetrieveSession = false;

            HttpHeaderCollection headers = this.BuildHeadersWithSessionCookie();

            DspSettings.Get settings = new DspSettings.Get { Headers = headers };
            // The onError callback only records whether the refusal was a 401. The query still
            // comes back for the HasFailed check below.
            DspQuery query = await this.GetAsync(SDK5_CONFIG_FILES, ct, false, false, this.UseHttps, this.GetEntryPointPort(), 
                settings,
                onError: (q, e, handled) => {
                    if (q.Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        needsRetrieveSession = true;
                    }
                    return null;
                });

            // A 401 leads to one session refresh and a second GET whose errors are all ignored, so
            // HasFailed decides the outcome.
            if (needsRetrieveSession)
            {
                await this.FillDeviceSessionIdAsync(SDK5_CONFIG_FILES, ct);
                headers = this.BuildHeadersWithSessionCookie();
                query = await this.GetAsync(SDK5_CONFIG_FILES, ct, false, false, this.UseHttps, this.GetEntryPointPort(), new DspSettings.Get() { Headers = headers }, onError: (q, e, handled) => {
                    return null;
                });

            }

            // Checked after the optional retry, so only the final attempt's status counts.
            if (query.Response.HasFailed)
            {
                report.Status = ModuleStatus.Error;
                report.Message = $"could not get security settings : {query.Response.StatusCode} | {query.Response.ReasonPhrase}";
                return report;
            }
            
            Slice securityFilesContent = query.Response.Body;

            string tempDir = null;
            byte[] zipContent;

            try
            {
                // The folder name combines the queue id with the current Unix time in ticks, as
                // LxkTemp-<queue>-<ticks>, under a folder named after the OEM product in the temp
                // path. A leftover folder with that name has its files deleted first.
                tempDir = Path.Combine(Path.GetTempPath(), Renvolia.Oem.Watchdoc.Name, $"LxkTemp-{this.QueueId}-{this.Clock.GetCurrentInstant().ToUnixTimeTicks()}");
                if (Directory.Exists(tempDir))
                {
                    foreach (string filePath in Directory.EnumerateFiles(tempDir))
                    {
                        File.Delete(filePath);
                    }
                }
                else
                {
                    Directory.CreateDirectory(tempDir);
                }

                // The downloaded body is a slice of a larger buffer, so the stream is opened on
                // its array with the slice's offset and count.
                using (var ms = new MemoryStream(securityFilesContent.Array, securityFilesContent.Offset, securityFilesContent.Count))
                {
                    ZipHelpers.Unzip(ms, tempDir);
                }

                // An Error from the edit step returns at once; the finally block still removes the
                // folder.
                report = this.EditAndSaveSDK5SecurityConfig(tempDir, report);
                if (report.Status == ModuleStatus.Error)
                {
                    return report;
                }

                using (var ms = new MemoryStream())
                {
                    // The edited folder content is zipped into memory with optimal compression
                    // before the finally block deletes the folder.
                    ZipHelpers.ZipFolderContent(new DirectoryInfo(tempDir), ms, CompressionLevel.Optimal);
                    zipContent = ms.ToArray();
                }
            }
            finally
            {
                // Runs on each exit from the try, including the early return for a missing WES
                // node. Passing true removes the folder together with its files.
                if (!string.IsNullOrEmpty(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }


            // push file
            report = await this.PushFileOnLexmarkDeviceAsync(zipContent, "/webservices/vcc/bundles?filterLog=errorOnly", "config.zip", report, ct,
                (q, r) =>
                {
                    // On SDK5 any successful upload counts as success; the response body is not
                    // inspected.
                    r.Status = ModuleStatus.Success;
                },
                (q, e, h, r) =>
                {
                    // On failure the report becomes an Error. Its message is taken from the Logs
                    // element when the body is XML, or is the raw body text otherwise. Parsing
                    // errors are only logged.
                    r.Status = ModuleStatus.Error;
                    if (q.Response.IsXmlBody)
                    {
                        // errors are of format :
                        //< Logs > Wed Aug 09 16:36:11 GMT + 02:00 2017\t\t\tError\t\t\tCSRF token mismatch 

                        try
                        {
                            XmlDocument json = q.Response.GetBodyAsXml();
                            string logs = KTL.GetTag(json, "Logs");
                            if (!string.IsNullOrEmpty(logs))
                            {
                                // Only the last non-empty line of the Logs text becomes the
                                // message.
                                r.Message = logs.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Last();
                            }
                        }
                        catch (Exception ex) when (!ex.IsFatalError())
                        {
                            if (Sioux.IsWarning)
                            {
                                Sioux.Warning("Queue[" + this.QueueId + "] error while parsing device's response : " + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        r.Message = q.Response.GetBodyAsText();
                    }
                    return null;
                },
                "VCCBUNDLE");

            return report;
        }

        /// <summary>
        /// Edits the unpacked SDK5 bundle in place. esf_settings.xml gets an instance block under
        /// the WES app that marks it as an authentication module with a fresh GUID.
        /// security_settings.xml is replaced by a new auth document. bundle.xml, when present, gets
        /// email-reset and timeout settings. It returns the same report, set to Error only when the
        /// WES app node is missing.
        /// </summary>
        private LexmarkReport EditAndSaveSDK5SecurityConfig(string tempDir, LexmarkReport report)
        {
            #region esf instance config ////////

            string path = Path.Combine(tempDir, "esf_settings.xml");

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);

            // The WES app must already be in the bundle. Without its node nothing is written, and
            // the caller skips the upload.
            XmlNode appNode = KTL.SelectSingleNode(doc, "esfSettings/app[@name=\"WES\"]");
            if (appNode == null)
            {
                report.Status = ModuleStatus.Error;
                report.Message = "could not find application node";
                return report;
            }

            var instanceConfigNode = appNode.CreateNodeIfMissing("instance");

            // A new GUID is generated on each run and stored as universally.unique.identifier.
            string guid = Guid.NewGuid().ToString();
            XmlNode configSetting = instanceConfigNode.AddNode("setting", "WES_AUTHENTICATION");
            configSetting.SetAttribute("name", "settings.moduleName");

            configSetting = instanceConfigNode.AddNode("setting", "true");
            configSetting.SetAttribute("name", "settings.isAuthN");

            configSetting = instanceConfigNode.AddNode("setting", "true");
            configSetting.SetAttribute("name", "settings.isAuthZ");

            configSetting = instanceConfigNode.AddNode("setting", "true");
            configSetting.SetAttribute("name", "settings.requiresUserAtDevice");

            configSetting = instanceConfigNode.AddNode("setting", "true");
            configSetting.SetAttribute("name", "settings.usesNetwork");

            configSetting = instanceConfigNode.AddNode("setting", guid);
            configSetting.SetAttribute("name", "universally.unique.identifier");

            // Saved as UTF-8 without a byte order mark, keeping the whitespace preserved at load.
            using (var sw = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                doc.Save(sw);
            }

            #endregion

            #region security_settings

            path = Path.Combine(tempDir, "security_settings.xml");

            doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);

            // security_settings.xml is rewritten from this new document. The saved file holds only
            // an auth element (version 1) with the WES solution when it was missing, the default
            // login method and the filtered public permissions. The loaded doc serves only as
            // input.
            var secDoc = new XmlDocument();
            var authElmt = secDoc.CreateElement("auth");

            authElmt.SetAttribute("version", 1);
            secDoc.AppendChild(authElmt);

            // The WES_AUTHENTICATION solution definition is emitted only when the device does not
            // list it already. It uses the All Users group, requires the network and a user at the
            // device, and asks for no credentials.
            XmlNode solutionNode = KTL.SelectSingleNode(doc, "auth/solution[name=\"WES_AUTHENTICATION\"]");
            if (solutionNode == null)
            {
                var solutionElmt = secDoc.CreateElement("solution");
                solutionElmt.AddNode("dynamic", "1");
                solutionElmt.AddNode("name", "WES_AUTHENTICATION");
                solutionElmt.AddNode("req_credentials", "0");
                solutionElmt.AddNode("req_network", "1");
                solutionElmt.AddNode("req_user_at_device", "1");
                solutionElmt.AddNode("rob_path", "applications.pams.WES_AUTHENTICATION");
                solutionElmt.AddNode("url");
                var groups = solutionElmt.AddNode("groups");
                var group = groups.AddNode("group");
                group.AddNode("name", "All Users");
                group.AddNode("is_all_users_group", "1");
                group.AddNode("permissions");
                solutionElmt.AddNode("translations");

                authElmt.AppendChild(solutionElmt);
            }

            XmlNodeList list = doc.SelectNodes("auth/solution");
            // The default login method id is the number of existing solutions, with a minimum of
            // 1. Three existing solutions give id 3; none, or a null list, give 1.
            int methIndex = list != null ? list.Count : 1;
            if (methIndex == 0)
            {
                methIndex = 1;  // one indexed array
            }

            var defLmElmt = secDoc.CreateElement("default_login_method");
            defLmElmt.CreateNodeIfMissing("name", "default_local_lm");
            defLmElmt.CreateNodeIfMissing("type", "9");
            defLmElmt.CreateNodeIfMissing("id", $"{methIndex}");

            authElmt.AppendChild(defLmElmt);

            XmlNode publicPermissionsNode = KTL.SelectSingleNode(doc, "auth/public_permissions");
            var permissionsToAdd = new HashSet<string>(PERMISSIONS_TO_ADD);
            // Public permissions are rewritten only when the device had a non-empty list.
            // Otherwise no public_permissions element is written and PERMISSIONS_TO_ADD is not
            // applied.
            if (publicPermissionsNode != null && publicPermissionsNode.HasChildNodes)
            {
                var permsNode = secDoc.CreateElement("public_permissions");
                for (int i = 0; i < publicPermissionsNode.ChildNodes.Count; i++)
                {
                    XmlNode perm = publicPermissionsNode.ChildNodes.Item(i);
                    // Each non-blank existing permission is kept unless it is in
                    // PERMISSIONS_TO_REMOVE. For a list of copy, fax and print permissions b/w,
                    // only print permissions b/w is kept, and print permissions color is appended
                    // afterwards.
                    if (!string.IsNullOrWhiteSpace(perm?.InnerText) && !PERMISSIONS_TO_REMOVE.Contains(perm.InnerText))
                    {
                        permsNode.AddNode("name", perm.InnerText);
                    }
                    // Permissions already present are removed from the to-add copy, so they are
                    // not written twice.
                    if (permissionsToAdd.Contains(perm?.InnerText ?? string.Empty))
                    {
                        permissionsToAdd.Remove(perm?.InnerText ?? string.Empty);
                    }
                }

                foreach (string perm in permissionsToAdd)
                {
                    permsNode.AddNode("name", perm);
                }

                authElmt.AppendChild(permsNode);
            }

            secDoc.Save(path);

            #endregion

            #region bundle.xml 

            // bundle.xml is optional. When present, it ensures the email reset-after-send setting
            // is 0 and the settings timeout equals SessionTimeoutSecs, for example 300.
            string bundleConfig = Path.Combine(tempDir, "bundle.xml");
            if (File.Exists(bundleConfig))
            {
                doc = new XmlDocument { PreserveWhitespace = true };
                doc.Load(bundleConfig);

                doc.CreateNodeIfMissing("bundle/deviceSettings/setting[@name='mfp.email.resetInfoAfterSend']", "0");
                doc.CreateNodeIfMissing("bundle/deviceSettings/setting[@name='mfp.general.settingsTimeout']", SessionTimeoutSecs.ToString());

                doc.Save(bundleConfig);
            }
            #endregion

            return report;
        }

        /// <summary>
        /// UCF security setup for SDK2-4. It fetches the device's current authentication UCF,
        /// strips earlier WES entries and merges in the properties of wesParams.ucf. It then
        /// uploads WES.ucf, followed by the merged file as wesAuth.ucf, and both uploads skip the
        /// answer-page check. A failed fetch or first upload stops with an Error report; a skipped
        /// web app entry downgrades success to Warning.
        /// </summary>
        public async Task<LexmarkReport> SetupUCFSecurityConfig(CancellationToken ct)
        {
            var report = new LexmarkReport { Module = "security-config" };

            var getFileResult = await this.GetCurrentUCFFile(ct);
            if (string.IsNullOrEmpty(getFileResult.Key))
            {
                report.Status = ModuleStatus.Error;
                report.Message = getFileResult.Value;
                return report;
            }

            // CleanAuthFile is lazy; the merge loop below enumerates it once.
            var content = this.CleanAuthFile(getFileResult.Key);
            // wesParams.ucf is parsed as Java properties. Its auth.Add entries are copied into the
            // output, and every other key overrides the device's value for the same key.
            var self = JavaPropertiesParser.Parse(File.ReadAllText(this.WesAuthFilePath));

            var res = new List<KeyValuePair<string, string>>();
            var first = true;

            string warnMsg = null;
            
            var dicWes = new Dictionary<string, string>(self.Count, StringComparer.Ordinal);
            // Order of the merged file: the device's leading auth.General* and auth.clear lines
            // stay first. At the first other device line, all WES auth.Add entries are inserted.
            // The remaining device lines follow, with WES values substituted for matching keys.
            foreach (var elmt in content)
            {
                if (first)
                {
                    // The leading-line test matches the auth.General prefix case-insensitively and
                    // auth.clear exactly.
                    if (elmt.Key.StartsWith("auth.General", StringComparison.OrdinalIgnoreCase)
                     || elmt.Key == "auth.clear")
                    {
                        // these settings are "watchdoc side"
                        res.Add(elmt);
                    }
                    else
                    {
                        first = false;
                        // This block runs once, at the first device line that is not a leading
                        // one. That line then goes through the checks below like any other.
                        foreach (var kvp in self)
                        {
                            if (kvp.Key == "auth.Add")
                            {
                                res.Add(kvp);
                            }
                            else
                            {
                                dicWes[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                }

                // A key found in both files takes the WES value. Duplicate WES keys keep the last
                // value read.
                if (dicWes.TryGetValue(elmt.Key, out string wesKVP))
                {
                    // priority to our config
                    res.Add(KeyValuePair.Create(elmt.Key, wesKVP));
                    continue;
                }

                if (elmt.Key == "auth.Add")
                {
                    // Only device auth.Add entries whose value contains WESWeb past position 0 are
                    // rewritten, with the security template switched to WES. For example,
                    // app=x;id=WESWeb;securityTemplate=abc;more becomes
                    // app=x;id=WESWeb;securityTemplate=WES;more.
                    if (elmt.Value?.IndexOf(WEB_APP_ID) > 0)
                    {
                        // special case for websites
                        int index1 = elmt.Value?.IndexOf("securityTemplate=") ?? -1;
                        int index2 = index1 < 0 ? -1 : elmt.Value?.IndexOf(";", index1) ?? -1;
                        // Without a securityTemplate= field followed by a semicolon, the entry is
                        // left out of the output and the report ends as Warning.
                        if (index1 <= 0 || index2 <= 0)
                        {
                            warnMsg = "could not apply security config to my prints app, can be problematic if security is enabled on device";
                            if (Sioux.IsWarning)

                                Sioux.Warning("Queue[" + this.QueueId + "] " + "could not apply security config to my prints app, can be problematic if security is enabled on device");
                            continue;
                        }

                        string fixedel = elmt.Value?.Substring(0, index1) + "securityTemplate=WES" + elmt.Value?.Substring(index2);
                        res.Add(KeyValuePair.Create(elmt.Key, fixedel));
                        continue;
                    }
                }

                res.Add(elmt);
            }

            // WES.ucf is uploaded before the merged properties. If that upload fails, the merged
            // file is not sent.
            report = await this.PushFileOnLexmarkOldDeviceAsync(File.ReadAllBytes(this.WesUcfDefFilePath), SDK234_PUSH_SECURITY_FILE_PATH, UCF_DEF_FILE_NAME, report, ct, true);
            if (!report.Success)
            {
                return report;
            }

            // The merged list is serialised back to Java properties and uploaded under the file
            // name wesAuth.ucf.
            report = await this.PushFileOnLexmarkOldDeviceAsync(
                JavaPropertiesFileCompiler.GenerateProperties(null, res, JavaPropertiesFileCompiler.JavaPropertiesFileCompilerSettings.Default),
                SDK234_PUSH_SECURITY_FILE_PATH,
                "wesAuth.ucf",
                report,
                ct,
                true);

            // A successful upload keeps Success with a fixed message, unless a web app entry was
            // skipped. In that case the report is downgraded to Warning with that message.
            if (report.Success)
            {
                if (!string.IsNullOrEmpty(warnMsg))
                {
                    report.Status = ModuleStatus.Warning;
                    report.Message = warnMsg;
                }
                else
                {
                    report.Message = "Successfully pushed security config";
                }
            }

            return report;
        }

        /// <summary>
        /// Removes the previous WES footprint from a device UCF. It drops auth.Add entries whose
        /// value contains name=WES, and it sets auth.Fac* entries whose value starts with "WES to
        /// "no security". It runs before merging new WES settings, and on uninstall it is the whole
        /// cleanup.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> CleanAuthFile(string rawAuthFile)
        {
            IEnumerable<KeyValuePair<string, string>> content = JavaPropertiesParser.ParseTokens(rawAuthFile);
            return content
                    .Where(x => x.Key != "auth.Add" || !x.Value.Contains("name=WES"))
                    .Select(elmt => elmt.Key.StartsWith("auth.Fac", StringComparison.OrdinalIgnoreCase) 
                                 && elmt.Value.StartsWith("\"WES", StringComparison.OrdinalIgnoreCase)
                                  ? new KeyValuePair<string, string>(elmt.Key, "\"no security\"")
                                  : elmt);
        }

        /// <summary>
        /// Downloads the current UCF export and returns it as Key, with an error message or null as
        /// Value. A 302 or 401 triggers one session refresh and retry. A 403 switches to the POST
        /// variant, which takes precedence over the retry. A response without a body sets the error
        /// but still returns its possibly empty text, which callers test for emptiness.
        /// </summary>
        private async Task<KeyValuePair<string, string>> GetCurrentUCFFile(CancellationToken ct)
        {
            DspSettings.Get settings = new DspSettings.Get { Headers = this.BuildHeadersWithSessionCookie() };
            bool needsRetrieveSession = false;
            bool needsToUsePost = false;

            string error = null;
            string ucfFile = null;
            await this.GetAsync(SDK234_GET_SECURITY_FILE_PATH, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings, 
                onSuccess: query =>
                {
                    // A 302 is handled as a lost session, and nothing is read from it.
                    if (query.Response.StatusCode == HttpStatusCode.Found)
                    {
                        needsRetrieveSession = true;
                        return;
                    }

                    if (!query.Response.HasBody)
                    {
                        error = "Cannot retrieve current security configuration... no body in response";
                    }
                    ucfFile = query.Response.GetBodyAsText();
                },
                onError: (q, err, errHan) => {
                    if (q.Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        needsRetrieveSession = true;
                        return null;
                    }
                    // A 403 on GET sends the fetch to the POST variant instead of a session
                    // refresh.
                    if (q.Response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        needsToUsePost = true;
                        return null;
                    }

                    error = $"cannot retrieve current security configuration {q.Response.StatusCode} | {q.Response.ReasonPhrase}";
                    return null;
                });

            if (needsToUsePost)
            {
                if (Sioux.IsInfo)
                {
                    Sioux.Info("Could not retrieve current UCF using GET Request, trying a POST...");
                }
                return await this.GetCurrentUCFFileUsingPost(ct);
            }

            // The retry reuses the same settings object with rebuilt headers and treats every
            // error status as final.
            if (needsRetrieveSession)
            {
                await this.FillDeviceSessionIdAsync(SDK234_GET_SECURITY_FILE_PATH, ct);
                settings.Headers = this.BuildHeadersWithSessionCookie();

                await this.GetAsync(SDK234_GET_SECURITY_FILE_PATH, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings, 
                    onSuccess: query =>
                    {
                        if (!query.Response.HasBody)
                        {
                            error = "cannot retrieve current security configuration... no body in response";
                        }
                        ucfFile = query.Response.GetBodyAsText();
                    },
                    onError: (q, err, errHan) => {
                        error = $"cannot retrieve current security configuration {q.Response.StatusCode} | {q.Response.ReasonPhrase}";
                        return null;
                    });
            }

            return new KeyValuePair<string, string>(ucfFile, error);
        }

        /// <summary>
        /// Same fetch as GetCurrentUCFFile, sent as a form POST with an empty csrf_token field. It
        /// uses the same handling: a 302 or 401 refreshes the session and retries once.
        /// </summary>
        private async Task<KeyValuePair<string, string>> GetCurrentUCFFileUsingPost(CancellationToken ct)
        {
            var headers = this.BuildHeadersWithSessionCookie();
            headers.Add("Content-Type", "application/x-www-form-urlencoded");
            DspSettings.Post settings = new DspSettings.Post() { Headers = headers };
            bool needsRetrieveSession = false;

            string error = null;
            string ucfFile = null;
            await this.PostAsync(SDK234_GET_SECURITY_FILE_PATH, Encoding.UTF8.GetBytes("csrf_token="), ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings, onSuccess: query =>
            {
                if (query.Response.StatusCode == HttpStatusCode.Found)
                {
                    needsRetrieveSession = true;
                    return;
                }

                if (!query.Response.HasBody)
                {
                    error = "cannot retrieve current security configuration... no body in response";
                }
                ucfFile = query.Response.GetBodyAsText();
            },
                onError: (q, err, errHan) => {
                    if (q.Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        needsRetrieveSession = true;
                        return null;
                    }
                    error = $"cannot retrieve current security configuration {q.Response.StatusCode} | {q.Response.ReasonPhrase}";
                    return null;
                });

            if (needsRetrieveSession)
            {
                await this.FillDeviceSessionIdAsync(SDK234_GET_SECURITY_FILE_PATH, ct);
                settings.Headers = this.BuildHeadersWithSessionCookie();

                await this.PostAsync(SDK234_GET_SECURITY_FILE_PATH, Encoding.UTF8.GetBytes("csrf_token="), ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings,
                    onSuccess: query =>
                    {
                        if (!query.Response.HasBody)
                        {
                            error = "Cannot retrieve current security configuration... no body in response";
                        }
                        ucfFile = query.Response.GetBodyAsText();
                    },
                    onError: (q, err, errHan) => {
                        error = $"Cannot retrieve current security configuration {q.Response.StatusCode} | {q.Response.ReasonPhrase}";
                        return null;
                    });
            }

            return new KeyValuePair<string, string>(ucfFile, error);
        }

        #endregion

        #region Installation...

        /// <summary>
        /// Builds the web app descriptor and pushes it as WebApp.xml through the generic push path,
        /// which also narrows DeviceType. A missing server endpoint or certificate returns an Error
        /// report without contacting the device.
        /// </summary>
        private Task<LexmarkReport> InstallWebApp(CancellationToken ct)
        {
            var report = new LexmarkReport
                             {
                                 Module = "push-pull-print"
                             };

            string error;
            byte[] appFile = this.ComputeWebAppInstallFile(out error);
            if (appFile == null)
            {
                report.Status = ModuleStatus.Error;
                report.Message = error;
                return Task.FromResult(report);
            }

            return this.PushAppFileAsync(appFile, report, "WebApp.xml", ct);
        }

        /// <summary>
        /// Writes the WebAppDescriptor XML. It holds the app name, the WESWeb instance id, the
        /// target URL, a home-screen entry, the server certificate as PEM inside CDATA, contact
        /// data, the pullprint service requirement and, for some instances, an OEM id. It returns
        /// null with a message when the endpoint config or the certificate cannot be obtained.
        /// </summary>
        private byte[] ComputeWebAppInstallFile(out string error)
        {
            WebAppConfig webAppConfig = this.GetWebAppConfig();
            if (webAppConfig == null)
            {
                error = "Could not retrieve server endpoint configuration";
                return null;
            }
            string cert = this.GetDSPPemCert();
            if (string.IsNullOrEmpty(cert))
            {
                error = "Could not retrieve server's certificate";
                return null;
            }

            error = null;

            var writer = new CrystalXmlBuilder();
            writer.WriteLine("<?xml version='1.0' encoding='UTF-8'?>", 0);
            writer.WriteLine("<WebAppDescriptor schema=\"1.0\">", 0);
            writer.WriteField("Name", webAppConfig.AppTitle);
            writer.WriteField("InstanceId", WEB_APP_ID, 1);
            writer.WriteElementWithAttribute("Url", "value", webAppConfig.Url, 1);
            writer.WriteElement("AddToHomeScreen", 1);
            writer.WriteFieldCData("LoadCert", cert, 1);
            writer.WriteLine("<WebApp schema=\"1.0\">", 1);
            writer.WriteElementWithAttributes("Solution", new { value = WEB_APP_ID, version = 1.0, featureBit = 1 }, 2);
            writer.WriteField("ContactName", webAppConfig.CompanyName);
            writer.WriteField("ContactEmail", webAppConfig.SupportMail);
            writer.WriteField("ContactPhone", webAppConfig.SupportPhone);
            writer.WriteField("Description", webAppConfig.AppDesc);
            writer.BeginElement("RequiredServices");
            writer.OpenElement("Service")
                .WriteAttribute("value", "pullprint")
                .WriteAttribute("minApi", "1.0")
                .EndElement();
            writer.EndElement("RequiredServices");

            // The OEM block is considered when the instance is not of the plain Lexmark eSF type,
            // or when an OEM code is enabled in its config.
            if (this.Instance?.Type != InstanceType.WesLexmarkESF || (this.Instance?.ConfigNode.GetBoolean("misc/oem-code/enabled", false) ?? false))
            {
                // With OEM codes enabled, misc/oem-code/code is read as an int. When that gives no
                // code, the switch supplies a fixed code for two instance types only.
                int? code = (this.Instance?.ConfigNode.GetBoolean("misc/oem-code/enabled", false) ?? false) ? this.Instance.ConfigNode.GetInt("misc/oem-code/code") : null;
                if (code == null)
                {
                    switch (this.Instance?.Type)
                    {
                        case InstanceType.WesSharpESF:
                            code = 19;
                            break;
                        case InstanceType.WesOkiOP:
                            code = 10;
                            break;
                    }
                }

                // When no code is resolved, the OemId element is left out entirely.
                if (code != null)
                {
                    writer.BeginElement("OemId");
                    writer.OpenElement("Oem")
                        .WriteAttribute("id", code)
                        .EndElement();
                    writer.EndElement("OemId");
                }
            }

            writer.Write("</WebApp>");
            writer.Write("</WebAppDescriptor>");

            return Encoding.UTF8.GetBytes(writer.ToString());
        }
        
        /// <summary>
        /// Produces the server certificate as PEM text. A file named in the instance's
        /// misc/certificate setting is used first. Otherwise the DSP's web SSL certificate is
        /// looked up by id in the certificate store, decoded from Base64 and opened with the key
        /// attribute as password. Only the public certificate is exported. Any missing piece
        /// returns null, and a decode or open failure in the store path is logged and returns null.
        /// </summary>
        private string GetDSPPemCert()
        {
            byte[] bCert = null;

            // First check if custom certificat is enabled
            string path = this.Instance?.ConfigNode.GetString("misc/certificate");
            // A configured path is used only when the file exists; otherwise the store lookup
            // runs.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var certificate = new X509Certificate2(path);
                bCert = certificate.Export(X509ContentType.Cert);
            }

            if(bCert == null)
            {
                string certificateId = this.Context.ConfigDsp.GetString("web/ssl-certificate", null);
                if (certificateId == null)
                {
                    return null;
                }

                XmlNode certificateNode = this.Context.ConfigCertificates.SelectSingleNode("certificate[@id=\"" + certificateId + "\"]");
                if (certificateNode == null)
                {
                    return null;
                }

                // The key attribute serves as the password and the element text as Base64
                // certificate data; both must be non-empty.
                string password = certificateNode.GetAttribute("key");
                string content = certificateNode.InnerText;

                if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(content))
                {
                    return null;
                }

                try
                {
                    byte[] rawCert = Convert.FromBase64String(content);
                    var certificate = new X509Certificate2(rawCert, password);
                    bCert = certificate.Export(X509ContentType.Cert);
                }
                catch (Exception ex)
                {
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning("error while exporting web certificate...", ex);
                    }
                    bCert = null;
                }                
            }
            if (bCert == null || bCert.Length == 0)
            {
                return null;
            }

            var cert = new StringBuilder();
            cert.AppendLine("-----BEGIN CERTIFICATE-----");
            // InsertLineBreaks wraps the Base64 text every 76 characters between the BEGIN and END
            // lines.
            cert.AppendLine(Convert.ToBase64String(bCert, Base64FormattingOptions.InsertLineBreaks));
            cert.AppendLine("-----END CERTIFICATE-----");
            return cert.ToString();
        }

        /// <summary>
        /// Returns the localized app name from the wes message resources (common/myprints). Devices
        /// without a queue get the fixed English name My Prints, and an absent language pack yields
        /// null.
        /// </summary>
        private string GetWebAppName(string culture)
        {
            Renvolia.Globalization.Wml.WmlResolver resolver = Renvolia.Globalization.Wml.WmlMessages.GetResolver("wes");
            Renvolia.Globalization.Wml.WmlLanguagePack pack = resolver.GetLanguagePack(culture);
            if (this.Queue == null)
            {
                return "My Prints";
            }
            return pack?.GetMessage("common/myprints");
        }

        /// <summary>
        /// Builds the web app settings for this device. The server address comes from the instance,
        /// falling back to the context's public IP. No matching endpoint returns null, which
        /// ComputeWebAppInstallFile reports as a missing server endpoint.
        /// </summary>
        private WebAppConfig GetWebAppConfig()
        {
            string serverAddress = this.Instance?.ServerAddress ?? this.Context.ServerPublicIp;
            // Takes the first server endpoint whose security matches the device: HTTPS endpoints
            // for SDK5 and plain HTTP for the others. This ties the web app URL scheme to the SDK
            // generation.
            var endPoint = this.Context.HttpServer.EndPoints.FirstOrDefault(ep => (this.DeviceType & LexmarkDeviceType.SDK5) > 0 ? ep?.Secure == true : ep?.Secure == false);
            if (endPoint == null)
            {
                return null;
            }

            return this.GetWebAppConfig(this.Context.GetActualCultureCode(this.Instance?.LanguageCode), this.DeviceId, this.Queue, serverAddress,
                endPoint.PublicPort, endPoint.Secure, this.Instance?.IsUiV3 ?? false);
        }

        /// <summary>
        /// Assembles the descriptor values. The URL targets the App action, LexWeb30 under UI v3 or
        /// LexWeb20 otherwise, with source set to the device id, and is formatted with scheme,
        /// server address and public port. An empty culture, device id or server address fails the
        /// contract checks.
        /// </summary>
        private WebAppConfig GetWebAppConfig(string culture, string devId, PrinterQueue queue, string serverAddress, int port, bool isSSL, bool isUIV30)
        {
            Contract.NotNullOrEmpty(culture, "culture");
            Contract.NotNullOrEmpty(devId, "devId");
            Contract.NotNullOrEmpty(serverAddress, "serverAddress");

            string name = this.GetWebAppName(culture);
            string appPath = LexmarkHelper.App.GenerateActionUrl("App", isUIV30 ? "LexWeb30" : "LexWeb20", new { source = devId });
            string serverUrl = KTL.FormatHttpUrl(serverAddress, isSSL, port, appPath);
            return new WebAppConfig
            {
                AppTitle = name,
                AppDesc = name + " Web Embedded",
                CompanyName = Renvolia.Oem.Assembly.Manufacturer,
                SupportMail = queue?.ContactMail,
                SupportPhone = queue?.ContactPhone,
                Url = serverUrl

            };
        }

        #endregion

        #region Push files...

        /// <summary>
        /// Pushes one file and narrows DeviceType to the generation whose endpoint accepted it.
        /// Unknown devices try every old endpoint. SDK5 devices try the webglue install first. Then
        /// each old endpoint whose flag is set is tried in the order SDK2, SDK4, SDK3/4, stopping
        /// at the first success. With no matching old flag, the last report is returned as it is.
        /// </summary>
        protected async Task<LexmarkReport> PushAppFileAsync([NotNull] byte[] appFile, [NotNull] LexmarkReport report, string fileName, CancellationToken ct)
        {
            Contract.NotNull(appFile, "appFile");

            report.Status = ModuleStatus.Success;

            if (this.DeviceType == LexmarkDeviceType.Unknown)
            {
                report = await this.PushFileOnUnknownDeviceType(appFile, fileName, report, ct);
                return report;
            }

            if ((this.DeviceType & LexmarkDeviceType.SDK5) > 0)
            {
                report = await this.PushAppFileOnSDK5(appFile, SDK5_PUSH_APP_PATH, fileName, report, ct);
                if (report.Success)
                {
                    this.SetSdkVersion(LexmarkDeviceType.SDK5);
                    return report;
                }
            }

            // Candidate endpoints are collected from the flags, so a type with several old flags,
            // such as SDK234, gets several tries.
            var pushCalls = new List<KeyValuePair<string, LexmarkDeviceType>>(4);
            if ((this.DeviceType & LexmarkDeviceType.SDK2) > 0)
            {
                pushCalls.Add(KeyValuePair.Create(SDK2_PUSH_APP_PATH, LexmarkDeviceType.SDK2));
            }
            if ((this.DeviceType & LexmarkDeviceType.SDK4) > 0)
            {
                pushCalls.Add(KeyValuePair.Create(SDK4_PUSH_APP_PATH, LexmarkDeviceType.SDK4));
            }
            if ((this.DeviceType & LexmarkDeviceType.SDK34) > 0)
            {
                pushCalls.Add(KeyValuePair.Create(SDK3_PUSH_APP_PATH, LexmarkDeviceType.SDK34));
            }

            foreach (var call in pushCalls)
            {
                report.Status = ModuleStatus.Success;
                // The status is reset before each try. The answer-page check is skipped when the
                // endpoint's type shares a flag with SDK23.
                report = await this.PushFileOnLexmarkOldDeviceAsync(appFile, call.Key, fileName, report, ct, (call.Value & LexmarkDeviceType.SDK23) > 0);
                if (report.Success)
                {
                    this.SetSdkVersion(call.Value);
                    return report;
                }
            }

            return report;
        }

        /// <summary>
        /// Probes an unidentified device by trying the SDK4, SDK3/4 and SDK2 push endpoints in
        /// turn, each with full answer-page checking. The type is narrowed to the first endpoint
        /// that accepts the file.
        /// </summary>
        private async Task<LexmarkReport> PushFileOnUnknownDeviceType(byte[] appFile, string fileName, LexmarkReport report, CancellationToken ct)
        {
            Contract.NotNull(appFile, "appFile");
            report = await this.PushFileOnLexmarkOldDeviceAsync(appFile, SDK4_PUSH_APP_PATH, fileName, report, ct);
            if (report.Success)
            {
                this.SetSdkVersion(LexmarkDeviceType.SDK4);
                return report;
            }

            report = await this.PushFileOnLexmarkOldDeviceAsync(appFile, SDK3_PUSH_APP_PATH, fileName, report, ct);
            if (report.Success)
            {
                this.SetSdkVersion(LexmarkDeviceType.SDK34);
                return report;
            }

            report = await this.PushFileOnLexmarkOldDeviceAsync(appFile, SDK2_PUSH_APP_PATH, fileName, report, ct);
            if (report.Success)
            {
                this.SetSdkVersion(LexmarkDeviceType.SDK2);
                return report;
            }

            if (Sioux.IsWarning)
            {
                Sioux.Warning("Push app file failed on " + this.QueueId);
            }

            return report;
        }

        /// <summary>
        /// SDK5 push. The device's JSON reply must be an object whose result field is 1 for
        /// success. Anything else is an Error, and so is any HTTP error status.
        /// </summary>
        protected Task<LexmarkReport> PushAppFileOnSDK5([NotNull] byte[] toSend, [NotNull] string url, [NotNull] string fileName, LexmarkReport report, CancellationToken ct)
        {
            return this.PushFileOnLexmarkDeviceAsync(toSend, url, fileName, report, ct,
                (q, r) =>
                {
                    JsonValue result = q.ResultAsJson();
                    if (result.Type != JsonType.Object)
                    {
                        r.Status = ModuleStatus.Error;
                        r.Message = "Unknown response format";
                        return;
                    }
                    // result is read as an int, and 1 is the only value treated as installed.
                    int status = result.AsObject().Get<int>("result");
                    if (status == 1)
                    {
                        r.Status = ModuleStatus.Success;
                        return;
                    }

                    r.Status = ModuleStatus.Error;
                    r.Message = "Could not install application";
                    return;
                },
                (q, error, errorHandled, r) =>
                {
                    if (Sioux.IsError)
                    {
                        Sioux.Error($"Push file failed on {this.QueueId} with [{q.Response.StatusCode} : {q.Response.ReasonPhrase}]");
                    }

                    r.Status = ModuleStatus.Error;
                    r.Message = $"Device responded with {q.Response.StatusCode}: {q.Response.ReasonPhrase}";
                    return null;
                }
                , "install_app");
        }

        /// <summary>
        /// Push for older firmware. OldDevicesOnSuccess decides success from the HTML answer page,
        /// unless byPassSuccessChecks accepts any successful response. name sets the multipart
        /// field name.
        /// </summary>
        protected Task<LexmarkReport> PushFileOnLexmarkOldDeviceAsync([NotNull] byte[] toSend, [NotNull] string url, [NotNull] string filename, LexmarkReport report, CancellationToken ct, bool byPassSuccessChecks = false,
            [CanBeNull] string name = null)
        {
            return this.PushFileOnLexmarkDeviceAsync(toSend, url, filename, report, ct, (q, r) =>
                                                                {
                                                                    this.OldDevicesOnSuccess(q, r, byPassSuccessChecks);
                                                                }, this.OldDevicesOnError, name);
        }

        /// <summary>
        /// Sends the file as a one-part multipart form with the session cookies. A 302 or 401 reply
        /// means the session is gone: the session is reopened against this url, the headers are
        /// rebuilt and the same form is posted once more, this time without the redirect check. The
        /// callbacks write their outcome into report, which gets a success message when it ends as
        /// Success.
        /// </summary>
        private async Task<LexmarkReport> PushFileOnLexmarkDeviceAsync([NotNull] byte[] toSend, [NotNull] string url, [NotNull] string filename, LexmarkReport report, CancellationToken ct,
            [NotNull] Action<DspQuery, LexmarkReport> onSuccess, [NotNull] Func<DspQuery, Exception, bool, LexmarkReport, Exception> onError, [CanBeNull] string name = null)
        {
            Contract.NotNull(toSend, "toSend", "can't push file on lexmark device, file is null!");
            Contract.NotNullOrEmpty(url, "url", "can't push file on lexmark device, url is empty");
            Contract.NotNull(onSuccess, "onSuccess");
            Contract.NotNull(onError, "onError");

            var headers = this.BuildHeadersWithSessionCookie();
            headers.Set("Connection", "keep-alive");

            HttpMimeMultipartMessage form = HttpMimeMultipartMessage.CreateNewMultipartForm();
            headers.Set("MIME-Version", form.MimeVersion.Value);

            form.AddFormData("application/octet-stream", toSend, false, filename, name);

            // push our app file
            var settings = new DspSettings.Post { ContentType = form.ContentType.Value, Headers = headers };

            bool needsRetrieveSession = false;
            await this.PostAsync(url, form.ToBytes(), ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings,
                onSuccess: query =>
                {
                    if (query.Response.StatusCode == HttpStatusCode.Found)
                    {
                        needsRetrieveSession = true;
                        return;
                    }
                    onSuccess(query, report);
                },
                onError: (q, error, errorHandled) => {
                    if (q.Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        needsRetrieveSession = true;
                        return null;
                    }
                    return onError(q, error, errorHandled, report);
                });

            // The retry reuses the same form and settings object; only the headers change.
            if (needsRetrieveSession)
            {
                await this.FillDeviceSessionIdAsync(url, ct);
                settings.Headers = this.BuildHeadersWithSessionCookie();
                await this.PostAsync(url, form.ToBytes(), ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings,
                    onSuccess: query =>
                    {
                        onSuccess(query, report);
                    },
                    onError: (q, error, errorHandled) => {
                        return onError(q, error, errorHandled, report);
                    });
            }

            if (report.Success)
            {
                report.Message = "Successfully pushed " + filename + " to device";
            }
            return report;
        }

        /// <summary>
        /// Confirms that the pushed app installed. Older devices poll the install-status servlet
        /// every 0.5 s for at most five minutes. The first reply with a body ends the poll with
        /// success, unless the text contains both "not" and "authorized", which means the
        /// certificate was rejected. A reply without a body ends with an error.
        /// </summary>
        protected async Task<KeyValuePair<bool, string>> EnsureAppIsInstalled(CancellationToken ct)
        {
            // No polling on SDK4 or SDK5.
            if ((this.DeviceType & (LexmarkDeviceType.SDK4 | LexmarkDeviceType.SDK5)) > 0)
            {
                return KeyValuePair.Create(true, (string) null);
            }

            if (Sioux.IsInfo)
            {
                Sioux.Info("Checking WES application install status on Lexmark device " + this.QueueId);
            }

            var headers = this.BuildHeadersWithSessionCookie();
            headers.Set("Connection", "keep-alive");
            var settings = new DspSettings.Get { Headers = headers };

            bool done = false;
            bool success = false;
            string errMsg = null;
            Instant beginChecking = this.Clock.GetCurrentInstant();
            // The servlet path follows the SDK2 flag; every other old type uses the SDK3/4
            // servlet.
            string url = (this.DeviceType & LexmarkDeviceType.SDK2) > 0 ? SDK2_CHECK_INSTALL_PATH : SDK34_CHECK_INSTALL_PATH;
            // The five-minute window is measured with Clock, and each request plus the 500 ms
            // pause counts toward it. Cancelling ct ends the wait through the exception thrown by
            // Task.Delay.
            while (!done && (this.Clock.GetCurrentInstant() - beginChecking) < Duration.FromMinutes(5))
            {
                await this.GetAsync(url, ct, false, false, this.UseHttps, this.GetEntryPointPort(),
                    settings,
                    query =>
                    {
                        if (!query.Response.HasBody)
                        {
                            errMsg = "No body in response while checking wes app install status on " + this.QueueId;
                            done = true;
                            return;
                        }

                        string response = query.Response.GetBodyAsText();

                        // Both words may appear anywhere and in any case, for example Not
                        // Authorized.
                        if (response.IndexOf("not", StringComparison.OrdinalIgnoreCase) >= 0 && response.IndexOf("authorized", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            errMsg = "Application certificate is not valid for this device";
                            done = true;
                            return;
                        }

                        if (Sioux.IsInfo)
                        {
                            Sioux.Info("Installation of WES application completed on Lexmark device " + this.QueueId);
                        }
                        success = true;
                        done = true;
                    },
                    (q, err, errorHandled) => {
                        if (Sioux.IsError)
                        {
                            Sioux.Error("Check of WES application install status failed on Lexmark device " + this.QueueId);
                        }
                        // HTTP errors only record the message. done stays false, so the loop keeps
                        // polling until the five minutes pass and then returns false with this
                        // message.
                        errMsg = "Check WesLexmark app install status failed! on " + this.QueueId;
                        return null;
                    });

                await Task.Delay(500, ct);
            }

            return KeyValuePair.Create(success, errMsg);
        }

        /// <summary>
        /// Interprets the answer page of SDK2-4 pushes. The query of the meta refresh URL carries
        /// status. status=success in any case means Success. Another status gives an Error with the
        /// err or error parameter as message. A page without that redirect is an Error with the
        /// message Unknown device response. byPassSuccessChecks skips all parsing.
        /// </summary>
        private void OldDevicesOnSuccess(DspQuery q, LexmarkReport r, bool byPassSuccessChecks)
        {
            if (byPassSuccessChecks)
            {
                r.Status = ModuleStatus.Success;
                if (Sioux.IsInfo)
                {
                    Sioux.Info("FileContent successfully pushed to Lexmark device " + this.QueueId + " (no check)");
                }
                return;
            }

            string result = q.Response.GetBodyAsText();

            if (!string.IsNullOrEmpty(result))
            {
                // Only the first meta refresh in the page is examined.
                Match redirectMatch = HTML_META_REDIRECT_QS_REGEX.Match(result);
                if (redirectMatch.Success)
                {
                    //we're in the answer page
                    string redirectQueryString = redirectMatch.Groups[1].Value;
                    var query = UrlEncoding.ParseQueryString(redirectQueryString);
                    string status = query.Get("status");
                    if (status?.ToLowerInvariant() == "success")
                    {
                        if (Sioux.IsInfo)
                        {
                            Sioux.Info("FileContent successfully pushed to Lexmark device " + this.QueueId);
                        }

                        r.Status = ModuleStatus.Success;
                        return;
                    }

                    r.Status = ModuleStatus.Error;
                    r.Message = query.Get("err") ?? query.Get("error");
                    return;
                }
            }

            if (Sioux.IsWarning)
            {
                Sioux.Warning("Could not parse response to pushfile from Lexmark device " + this.QueueId + ", probably not the expected device type (SDK4 or prior)");
            }

            r.Status = ModuleStatus.Error;
            r.Message = "Unknown device response";
        }

        /// <summary>
        /// Shared error handler for old-device pushes. It marks the report as Error with the HTTP
        /// status and reason and returns null.
        /// </summary>
        private Exception OldDevicesOnError(DspQuery q, Exception error, bool errorHandled, LexmarkReport r)
        {
            if (Sioux.IsError)
            {
                Sioux.Error($"Push file failed on Lexmark device {this.QueueId} with [{q.Response.StatusCode}: {q.Response.ReasonPhrase}]");
            }

            r.Status = ModuleStatus.Error;
            r.Message = $"Device responded with {q.Response.StatusCode}: {q.Response.ReasonPhrase}";
            return null;
        }

        #endregion

        #endregion

        #region Uninstall...

        /// <summary>
        /// Public uninstall entry. It records the action, runs PerformUninstall and stores the
        /// reports, replacing earlier ones. It returns true only if every report succeeded.
        /// </summary>
        public override async Task<bool> UninstallApplicationAsync(CancellationToken ct)
        {
            this.RegisterLastAction("uninstall");
            var reports = await this.PerformUninstall(ct);
            this.RegisterConfigurationReports(reports);
            return reports.All(rep => rep.Success);
        }

        /// <summary>
        /// Removes WES from the device. Pre-checks and session login must succeed first. Then the
        /// FLS apps are uninstalled, the web app is removed for CSF and ESFWEB types, and on SDK2-4
        /// types the WES entries are stripped from the UCF security file.
        /// </summary>
        public async Task<List<LexmarkReport>> PerformUninstall(CancellationToken ct)
        {
            var reports = new List<LexmarkReport>();
            if (Sioux.IsInfo)
            {
                Sioux.Info("[" + this.QueueId + "] performing uninstall");
            }

            var report = await this.PerformPrechecks(ct);
            reports.Add(report);
            if (!report.Success)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("[" + this.QueueId + "] failed to uninstall: pre-checks failed " + report.Message);
                }
                return reports;
            }

            report = await this.FillDeviceSessionIdAsync(null, ct);
            reports.Add(report);
            if (!report.Success)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("[" + this.QueueId + "] failed to uninstall: could not retrieve sessionId: " + report.Message);
                }
                return reports;
            }

            // FLS removal failures are logged, but the uninstall goes on to the web app and
            // security steps.
            List<LexmarkReport> reps = await this.UninstallFlsAsync(ct);
            reports.AddRange(reps);
            if (reps.Any(r => !r.Success))
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("[" + this.QueueId + "] failed to uninstall: uninstall fls failed: " + report.Message);
                }
            }

            if (this.AppType == LexmarkAppType.CSF || this.AppType == LexmarkAppType.ESFWEB)
            {
                report = await this.UninstallcSFApp(ct);
                // For ESFWEB, a failed web app removal is not added to the reports. Either way, a
                // failure returns before the UCF cleanup.
                if (report.Success || this.AppType == LexmarkAppType.CSF)
                {
                    reports.Add(report);
                }
                if (!report.Success)
                {
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning("[" + this.QueueId + "] could not uninstall: uninstall web failed: " + report.Message);
                    }
                    return reports;
                }
            }

            if ((this.DeviceType & (LexmarkDeviceType.SDK234 | LexmarkDeviceType.SDK23 | LexmarkDeviceType.SDK3 | LexmarkDeviceType.SDK2)) > 0)
            {
                report = await this.CleanUcfSecurityConfig(ct);
                reports.Add(report);
            }

            // report is the last step that assigned it: the UCF cleanup on SDK2-4, otherwise the
            // web app removal for CSF and ESFWEB, otherwise the session report. FLS results
            // therefore do not affect this log.
            if (!report.Success)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("WES un-installation failed on Lexmark eSF Device [" + this.QueueId + "]: CleanupUcfSecurity failed with error '" + report.Message + "'");
                }
                
            }
            else if (Sioux.IsInfo)
            {
                Sioux.Info("WES un-installation successful on Lexmark eSF Device " + this.QueueId);
            }
            return reports;
        }

        /// <summary>
        /// Fetches the current UCF, strips the WES entries with CleanAuthFile and uploads the
        /// result as auth.ucf without the answer-page check. A failed fetch returns an Error report
        /// carrying the fetch message.
        /// </summary>
        private async Task<LexmarkReport> CleanUcfSecurityConfig(CancellationToken ct)
        {
            LexmarkReport report = new LexmarkReport { Module = "clean-security-config" };

            KeyValuePair<string, string> getFileResult = await this.GetCurrentUCFFile(ct);
            if (string.IsNullOrEmpty(getFileResult.Key))
            {
                report.Status = ModuleStatus.Error;
                report.Message = getFileResult.Value;
                return report;
            }

            IEnumerable<KeyValuePair<string, string>> content = this.CleanAuthFile(getFileResult.Key);

            return await this.PushFileOnLexmarkOldDeviceAsync(
                JavaPropertiesFileCompiler.GenerateProperties(null, content, JavaPropertiesFileCompiler.JavaPropertiesFileCompilerSettings.Default),
                SDK234_PUSH_SECURITY_FILE_PATH,
                "auth.ucf",
                report,
                ct,
                true);
        }

        /// <summary>
        /// Removes the WESWeb web app. Older devices post appId, the localized app name and appType
        /// to the unified-solutions bundles page, refreshing the session once on a 302 or 401. If
        /// the result is not a success, the SDK4 app list is checked.
        /// </summary>
        private async Task<LexmarkReport> UninstallcSFApp(CancellationToken ct)
        {
            var report = new LexmarkReport
                             {
                                 Module = "uninstall-pull-print",
                                 Status = ModuleStatus.Success,
                                 Message = null
                             };

            // SDK5 removes the web app with the WESWeb top-button command instead of the form post
            // below.
            if ((this.DeviceType & LexmarkDeviceType.SDK5) > 0)
            {
                return await this.UninstallSDK5Async(Encoding.UTF8.GetBytes(string.Format(UNINSTALL_CSF_SDK5_BODY, WEB_APP_ID)), report, ct);
            }

            string culture = this.Context.GetActualCultureCode(this.Instance?.LanguageCode);
            string name = this.GetWebAppName(culture);

            // appId=WESWeb&state=My+French+Prints&appType=WebApp
            var body = $"appId={WEB_APP_ID}&state={UrlEncoding.EncodeData(name)}&appType=WebApp";

            var headers = this.BuildHeadersWithSessionCookie();
            headers.Set("Connection", "keep-alive");

            var settings = new DspSettings.Post {ContentType = "application/x-www-form-urlencoded", Headers = headers};
            bool needsRetrieveSession = false;

            await this.PostAsync(UNINSTALL_CSF_APP_PATH, Encoding.UTF8.GetBytes(body), ct, secure: this.UseHttps, settings: settings,
                onSuccess: query =>
                {
                    if (query.Response.StatusCode == HttpStatusCode.Found)
                    {
                        needsRetrieveSession = true;
                        return;
                    }
                    this.OldDevicesOnSuccess(query, report, false);
                },
                onError: (q, error, errorHandled) => {
                    if (q.Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        needsRetrieveSession = true;
                        return null;
                    }
                    if (Sioux.IsError)
                    {
                        Sioux.Error("Un-installation of web app failed on Lexmark eSF Device '" + this.QueueId + "'", error);
                    }

                    report.Status = ModuleStatus.Error;
                    report.Message = "Un-installation of web app failed on " + this.QueueId;
                    return null;
                });

            if (needsRetrieveSession)
            {
                // After a 302 or 401, the session is reopened against the bundles page and the
                // same body is posted once more without the redirect check.
                await this.FillDeviceSessionIdAsync(UNINSTALL_CSF_APP_PATH, ct);
                headers = this.BuildHeadersWithSessionCookie();
                headers.Set("Connection", "keep-alive");
                settings.Headers = headers;

                await this.PostAsync(UNINSTALL_CSF_APP_PATH, Encoding.UTF8.GetBytes(body), ct, secure: this.UseHttps, settings: settings,
                onSuccess: query =>
                    {
                        this.OldDevicesOnSuccess(query, report, false);
                    },
                    onError: (q, error, errorHandled) => {
                        if (Sioux.IsError)
                        {
                            Sioux.Error("Un-installation of web app failed on Lexmark eSF Device '" + this.QueueId + "'", error);
                        }

                        report.Status = ModuleStatus.Error;
                        report.Message = "Un-installation of web app failed on " + this.QueueId;
                        return null;
                    });
            }

            // Any non-success answer from the listing, including a missing WESWeb id, turns this
            // report into a success.
            if (!report.Success)
            {
                LexmarkReport r = await this.IsWebAppInstalledSDK4(ct);
                if (!r.Success)
                {
                    report.Status = ModuleStatus.Success;
                    report.Message = "Successfully uninstalled web application";
                }
            }
            return report;
        }
        
        /// <summary>
        /// Looks for id=WESWeb, case-insensitively, in the SDK4 app list HTML. If found, the result
        /// is Success, although the app's URL is not checked. If absent, or on an HTTP error, the
        /// result is Error.
        /// </summary>
        private async Task<LexmarkReport> IsWebAppInstalledSDK4(CancellationToken ct)
        {
            var settings = new DspSettings.Get { Headers = this.BuildHeadersWithSessionCookie() };

            var result = new LexmarkReport { Module = "Check pull print application", Status = ModuleStatus.Error };

            await this.GetAsync(SDK4_LIST_APP_PATH, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings, onSuccess: q =>
            {
                if (q.Response.GetBodyAsText().IndexOf("id=" + WEB_APP_ID, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.Status = ModuleStatus.Success;
                    result.Message = "App exists but could not check URI";
                }
                else
                {
                    result.Status = ModuleStatus.Error;
                    result.Message = "App does not exists";
                }
            }, onError: (q, err, errHan) => {
                result.Message = err?.Message ?? $"{q.Response.StatusCode} | {q.Response.ReasonPhrase}";
                return null;
            });

            return result;
        }

        /// <summary>
        /// Checks the SDK5 application JSON. WESWeb must exist under nodes.nodes, or the result is
        /// Error. A missing website-right node or link gives Info, a link that differs from this
        /// server's URL gives Warning, and an exact match gives Success. A non-JSON body or an HTTP
        /// error leaves the initial Error without a message.
        /// </summary>
        private async Task<LexmarkReport> IsWebAppInstalledSDK5(CancellationToken ct)
        {
            var report = new LexmarkReport { Module = "Check pull print application", Status = ModuleStatus.Error };

            var settings = new DspSettings.Get { Headers = this.BuildHeadersWithSessionCookie(), Accept = "application/json" };

            WebAppConfig config = this.GetWebAppConfig();

            await this.GetAsync(SDK5_LIST_APPS_PATH, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings, 
                onSuccess: query => {
                    if (!query.Response.IsJsonBody)
                    {
                        return;
                    }

                    JsonObject results = query.ResultAsJsonObject();
                    // The app entries sit two levels down, under nodes and then nodes again.
                    JsonObject nodes = results?.GetObject("nodes")?.GetObject("nodes");
                    JsonObject wesApp = nodes?.GetObject(WEB_APP_ID);
                    if (wesApp == null || wesApp.IsNull)
                    {
                        report.Status = ModuleStatus.Error;
                        report.Message = "Pull print app is not installed";
                        return;
                    }

                    JsonObject wesWebLink = nodes?.GetObject(WEB_APP_WEBSITE_RIGHT);
                    if (wesWebLink == null || wesWebLink.IsNull)
                    {
                        // app installed but we don't know on which url, this can be acceptable
                        report.Status = ModuleStatus.Info;
                        report.Message = "App exists but could not retrieve url";
                        return;
                    }

                    string webUrl = wesWebLink.Get<string>("link");
                    if (string.IsNullOrEmpty(webUrl))
                    {
                        report.Status = ModuleStatus.Info;
                        report.Message = "App exists but could not retrieve check url";
                        return;
                    }

                    // This is an exact string comparison with the URL this server would generate.
                    // A null config makes any link a mismatch.
                    if (webUrl != config?.Url)
                    {
                        // app installed but not on right url, probably another instance
                        report.Status = ModuleStatus.Warning;
                        report.Message = "App exists but url seems to be for a different server : " + webUrl;
                        return;
                    }

                    report.Status = ModuleStatus.Success;
                    report.Message = "App is installed with the correct url";
                    return;
                },
                onError: (q, err, errHan) => {
                    return null;
                });

            return report;
        }

        /// <summary>
        /// Uninstalls the login app or apps. SDK5 sends separate commands for the WES, WESScan,
        /// WESPullPrint and WESCommonApp ids, each with its own report. Older devices select WES,
        /// then confirm the uninstall, and return a single report.
        /// </summary>
        private async Task<List<LexmarkReport>> UninstallFlsAsync(CancellationToken ct)
        {
            var result = new List<LexmarkReport>();
            var report = new LexmarkReport { Module = "uninstall-login-app" };

            if ((this.DeviceType & LexmarkDeviceType.SDK5) > 0)
            {
                report = await this.UninstallSDK5Async(Encoding.UTF8.GetBytes(string.Format(UNINSTALL_FLS_SDK5_BODY, JAVA_APP_ID)), report, ct);
                result.Add(report);
                report = new LexmarkReport { Module = "uninstall-scan-app" };
                report = await this.UninstallSDK5Async(Encoding.UTF8.GetBytes(string.Format(UNINSTALL_FLS_SDK5_BODY, SCAN_APP_ID)), report, ct);
                result.Add(report);
                // The pull print app is removed only for ESFWEB, the type whose SDK5 file list
                // includes it.
                if (this.AppType == LexmarkAppType.ESFWEB)
                {
                    report = new LexmarkReport { Module = "uninstall-esf-pullPrint-app" };
                    report = await this.UninstallSDK5Async(Encoding.UTF8.GetBytes(string.Format(UNINSTALL_FLS_SDK5_BODY, PP_APP_ID)), report, ct);
                    result.Add(report);
                }
                report = new LexmarkReport { Module = "uninstall-common-app" };
                report = await this.UninstallSDK5Async(Encoding.UTF8.GetBytes(string.Format(UNINSTALL_FLS_SDK5_BODY, COMMON_APP_ID)), report, ct);
                result.Add(report);

                return result;
            }

            KeyValuePair<bool, string> res = await this.SelecteWesAppAsync(ct);
            if (!res.Key)
            {
                report.Status = ModuleStatus.Error;
                report.Message = res.Value;
                result.Add(report);
                return result;
            }

            report = await this.UninstallSelectedFls(report, ct);
            result.Add(report);
            return result;
        }

        /// <summary>
        /// Posts one SDK5 uninstall command and reads the JSON reply. actionResponse.success equal
        /// to 1 means Success, with the status text as message. A missing actionResponse, a
        /// non-JSON reply or an HTTP error means Error.
        /// </summary>
        private async  Task<LexmarkReport> UninstallSDK5Async([NotNull] byte[] body, [NotNull] LexmarkReport report, CancellationToken ct)
        {
            Contract.NotNull(body, "body");

            var headers = this.BuildHeadersWithSessionCookie();

            var settings = new DspSettings.Post() { Headers = headers, ContentType = "application/x-www-form-urlencoded" };
            await this.PostAsync(SDK5_UNINSTALL_PATH, body, ct, false, false, this.UseHttps, this.GetEntryPointPort(), settings,
                onSuccess: q => {
                    if (!q.Response.IsJsonBody)
                    {
                        report.Status = ModuleStatus.Error;
                        report.Message = "No response from device";
                        return;
                    }

                    JsonObject content = q.ResultAsJsonObject(true);
                    // An empty JSON object is read as nothing to uninstall and reported as
                    // NotPerformed.
                    if (content.Count == 0)
                    {
                        report.Status = ModuleStatus.NotPerformed;
                        report.Message = "Application was not installed";
                        return;
                    }

                    JsonObject result = content.GetObject("actionResponse");
                    if (result == null || result.IsNull)
                    {
                        report.Status = ModuleStatus.Error;
                        report.Message = "Unknown error";
                        return;
                    }

                    report.Message = result.Get<string>("status");
                    report.Status = (result.Get<int>("success") == 1 ? ModuleStatus.Success : ModuleStatus.Error);
                },
                onError: (q, e, ehandled) => {
                    report.Status = ModuleStatus.Error;
                    report.Message = $"{q.Response.StatusCode} | {q.Response.ReasonPhrase}";
                    return null;
                });

            return report;
        }
        
        /// <summary>
        /// First SDK2-4 uninstall step: posts the selection body. Any reply not routed to onError
        /// counts as success; the body is not read.
        /// </summary>
        private async Task<KeyValuePair<bool, string>> SelecteWesAppAsync(CancellationToken ct)
        {
            var headers = this.BuildHeadersWithSessionCookie();

            var settings = new DspSettings.Post { Headers = headers, ContentType = "application/x-www-form-urlencoded" };

            bool success = true;
            string errMsg = null;
            await this.PostAsync(SDK234_SELECT_UNINSTALLED_APP, SDK234_UNINSTALL_APP_BODY, ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings,
                onSuccess: null,
                onError: (q, error, errorHandled) => {
                    success = false;
                    errMsg = q.Response.StatusCode + " | " + q.Response.ReasonPhrase;
                    return null;
                });

            return KeyValuePair.Create(success, errMsg);
        }

        /// <summary>
        /// Second SDK2-4 step: posts a multipart form to confirm the removal. Any reply not routed
        /// to onError is Success. The onError callback returns the exception rather than null.
        /// </summary>
        private async Task<LexmarkReport> UninstallSelectedFls([NotNull]LexmarkReport report, CancellationToken ct)
        {
            var headers = this.BuildHeadersWithSessionCookie();
            headers.Set("Connection", "keep-alive");

            HttpMimeMultipartMessage form = HttpMimeMultipartMessage.CreateNewMultipartForm();
            headers.Set("MIME-Version", form.MimeVersion.Value);

            // The confirm step sends a single empty part with no file name or field name.
            form.AddFormData("application/octet-stream", new byte[0], false, null, null);

            var settings = new DspSettings.Post { ContentType = form.ContentType.Value, Headers = headers };

            await this.PostAsync(SDK234_UNINSTALL_APP, form.ToBytes(), ct, secure: this.UseHttps, port: this.GetEntryPointPort(), settings: settings,
                onSuccess: query => {
                    if (Sioux.IsInfo)
                    {
                        Sioux.Info("wes application successfully Uninstalled on " + this.QueueId);
                    }
                    report.Status = ModuleStatus.Success;
                    report.Message = null;
                },
                onError: (q, error, errorHandled) => {
                    if (Sioux.IsError)
                    {
                        Sioux.Error("Un-installation of WES app failed on Lexmark eSF Device '" + this.QueueId + "'", error);
                    }

                    report.Status = ModuleStatus.Error;
                    report.Message = "Un-installation of WES app failed on " + this.QueueId;
                    return error;
                });

            if (report.Success)
            {
                report.Message = "Successfully uninstalled Java application";
            }
            return report;
        }

        #endregion

        /// <summary>
        /// Downloads the device's system logs. The GET passes false where other calls pass
        /// UseHttps, and passes no port. It returns the raw bytes only for an
        /// application/octet-stream reply, and null otherwise after logging.
        /// </summary>
        public async Task<byte[]> DownloadSysLogsAsync(CancellationToken ct)
        {
            // A session is opened only when a login or password is configured, after making sure
            // the type is known. Otherwise the request goes out without a session being opened
            // first.
            if (!string.IsNullOrEmpty(this.DeviceLogin) || !string.IsNullOrEmpty(this.DevicePassword))
            {
                if (this.DeviceType == LexmarkDeviceType.Unknown)
                {
                    await this.PerformPrechecks(ct);
                }

                await this.FillDeviceSessionIdAsync(DL_SYS_LOGS_URL, ct);
            }

            var settings = new DspSettings.Get { Headers = this.BuildHeadersWithSessionCookie() };

            byte[] res = null;
            await this.GetAsync(DL_SYS_LOGS_URL, ct, false, false, false, null, settings, query =>
            {
                // The content type must match exactly; any other type leaves the result null.
                if (query.Response.ContentType == "application/octet-stream")
                {
                    res = query.Response.Body.GetBytes();
                    return;
                }

                if (Sioux.IsWarning)
                {
                    Sioux.Warning(string.Format("Could not retrieve sys logs on Lexmark eSF Device '{0}' at {1}: Unexpected response content type '{2}'", this.QueueId, query.Uri, query.Response.ContentType));
                }
                
            }, (query, err, handled) =>
            {
                if (query.Response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning($"Could not retrieve sys logs on Lexmark eSF Device '{this.QueueId}' at {query.Uri}: Unauthorized!");
                    }
                    return err;
                }
                if (Sioux.IsWarning)
                {
                    Sioux.Warning($"Could not retrieve sys logs on Lexmark eSF Device '{this.QueueId}' at {query.Uri}: unexpected error {query.Response.StatusCode}");
                }
                return err;
            });

            return res;
        }

        #region Status...

        /// <summary>
        /// Returns only the status. The per-module reports are still stored by
        /// PerformCheckStatusAsync.
        /// </summary>
        public override async Task<WesStatusResponse> CheckStatusAsync(CancellationToken ct)
        {
            (List<LexmarkReport> _, WesStatusResponse status) = await this.PerformCheckStatusAsync(ct);
            return status;
        }

        /// <summary>
        /// Status check. It asks the base class for the WES app status and turns it into a
        /// login-app report. For non-TOUCHSCREEN types it also logs in and verifies the web app,
        /// through the SDK4 listing or the SDK5 JSON. The reports replace the stored ones, and a
        /// failed login stops before the web app check.
        /// </summary>
        public async Task<ValueTuple<List<LexmarkReport>, WesStatusResponse>> PerformCheckStatusAsync(CancellationToken ct)
        {
            if (this.Queue != null)
            {
                this.RegisterLastAction("check");
            }

            if (Sioux.IsInfo)
            {
                Sioux.Info(this.QueueId + " Checking app status");
            }

            var reports = new List<LexmarkReport>();
            WesStatusResponse status = await base.CheckStatusAsync(ct);

            LexmarkReport repApp = this.AnalyseWesStatus(status);
            reports.Add(repApp);

            if (Sioux.IsInfo)
            {
                Sioux.Info("[" + this.QueueId + "] java app is " + (repApp.Success ? "" : "not") + " installed");
            }

            // AnalyseWesStatus may have just switched AppType to TOUCHSCREEN, which skips the web
            // app checks for this device.
            if (this.AppType != LexmarkAppType.TOUCHSCREEN)
            {
                LexmarkReport repSession = await this.FillDeviceSessionIdAsync(null, ct);
                repApp = repSession;
                reports.Add(repApp);

                if (!repApp.Success)
                {
                    this.RegisterConfigurationReports(reports);
                    return (reports, status);
                }

                LexmarkReport repWeb;
                // Any type without the SDK4 flag uses the SDK5 check.
                if ((this.DeviceType & LexmarkDeviceType.SDK4) > 0)
                {
                    repWeb = await this.IsWebAppInstalledSDK4(ct);
                }
                else
                {
                    repWeb = await this.IsWebAppInstalledSDK5(ct);
                }
                repApp = repWeb;
                if (Sioux.IsInfo)
                {
                    Sioux.Info("[" + this.QueueId + "] Web app is " + (repApp.Success ? "" : "not") + " installed...");
                }
                reports.Add(repWeb);
            }

            this.RegisterConfigurationReports(reports);

            return (reports, status);
        }

        /// <summary>
        /// Maps the Java app status to a login-app report. A null status is Error. A non-empty
        /// error string is Error; on SDK5, InternalServerError is reported as the app not being
        /// installed. An initialized app is Success only when its ServerId equals this server's id,
        /// ignoring case, and Warning when that id is empty or different. An uninitialized app is
        /// Warning.
        /// </summary>
        public LexmarkReport AnalyseWesStatus(WesStatusResponse status)
        {
            var report = new LexmarkReport { Module = "login-app" };

            if (status == null)
            {
                report.Status = ModuleStatus.Error;
                report.Message = "could not retrieve app status";
                return report;
            }

            // A version beginning with 1 sets AppType to TOUCHSCREEN before any other check, even
            // when an error follows.
            if (!string.IsNullOrEmpty(status.WesVersion) && status.WesVersion.StartsWith("1", StringComparison.OrdinalIgnoreCase))
            {
                this.AppType = LexmarkAppType.TOUCHSCREEN;
            }

            if (!string.IsNullOrEmpty(status.Error))
            {
                if (status.Error == "InternalServerError" && (this.DeviceType & LexmarkDeviceType.SDK5) > 0)
                {
                    report.Message = "Login app is not installed";
                }
                else
                {
                    report.Message = status.Error;
                }
                report.Status = ModuleStatus.Error;
                return report;
            }

            if (status.Initialized)
            {
                report.Status = ModuleStatus.Warning;
                if (string.IsNullOrEmpty(status.ServerId))
                {
                    report.Message = "Application installed but not linked to a server yet";
                }
                else if (!string.Equals(status.ServerId, this.Context.ServerId, StringComparison.OrdinalIgnoreCase))
                {
                    report.Message = "Application installed and configured to communicate with another server (" + status.ServerId + ")";
                }
                else
                {
                    report.Status = ModuleStatus.Success;
                    report.Message = "Application installed and configured to communicate with this server";
                }
                return report;
            }

            report.Status = ModuleStatus.Warning;
            report.Message = "Application installed but not configured!";
            return report;
        }

        #endregion

        #region Config

        /// <summary>
        /// Pushes the Java app configuration to the entry point with action=save, as compact JSON
        /// with enums written as strings. On success, the message names the server with the lowest
        /// Priority value and its ports joined by " | ". For example, with priorities 2 and 1 the
        /// entry with priority 1 is named. Error replies and non-fatal exceptions become an Error
        /// report; the report is stored and its success is returned.
        /// </summary>
        public override async Task<bool> UpdateConfigAsync(JavaBaseConfig config, CancellationToken ct)
        {
            var settings = new DspSettings.PostJson { ContentType = "application/json", JsonSettings = CrystalJsonSettings.JsonCompact.WithEnumAsStrings() };

            this.ClearReports();
            var report = new LexmarkReport { Module = "Push Configuration" };
            try
            {
                string entryPoint = await this.GetEntryPointUrl(ct);
                await this.PostJsonAsync(entryPoint + "?action=save", config, ct, true, true, this.UseHttps, null, settings,
                    query => {
                        report.Status = ModuleStatus.Success;
                        var serv = config.Configuration.OrderBy(s => s.Priority).FirstOrDefault();
                        report.Message = "device will communicate with server at " + serv?.Address + " on port(s)[" + string.Join(" | ", serv?.Ports.Select(p => p.Port) ?? Enumerable.Empty<int>()) + "]";
                    },
                    (query, error, errorHandled) => {
                        report.Status = ModuleStatus.Error;
                        if (error != null)
                        {
                            report.Message = error.Message;
                        }
                        else
                        {
                            report.Message = "Device responded with : " + (query.Response.ReasonPhrase ?? query.Response.StatusCode.ToString());
                        }
                        return null;
                    });
            }
            catch (Exception ex) when (!ex.IsFatalError())
            {
                report.Status = ModuleStatus.Error;
                report.Message = ex.Message;
            }
            this.RegisterReport(report);
            return report.Success;
        }

        #endregion
        /// <summary>
        /// Stores the action name and the local time under netpod/wes/configurateur and schedules a
        /// config save. Devices without a queue skip it.
        /// </summary>
        protected void RegisterLastAction(string lastActionName)
        {
#pragma warning disable S2583 // Conditionally executed code should be reachable
            if (this.Queue == null) return;
            var conf = this.Queue.ConfigNode;
            conf.SetString("netpod/wes/configurateur/last-action", lastActionName);
            conf.SetDate("netpod/wes/configurateur/last-action-date", DateTime.Now);
            Config.SaveLater();
#pragma warning restore S2583 // Conditionally executed code should be reachable
        }

        /// <summary>
        /// Empties the stored module reports before a new install. It does nothing without a queue.
        /// XmlNode.RemoveAll also removes the modules element's attributes.
        /// </summary>
        protected void ClearReports()
        {
#pragma warning disable S2583 // Conditionally executed code should be reachable
            if (this.Queue == null) return;
            var conf = this.Queue.ConfigNode;
            // When configurateur does not exist yet, it returns before GetOrCreateNode, so no new
            // node is made here.
            if (!conf.NodeExists(CONFIGURATEUR_XPATH)) return;
            XmlNode modulesNode = conf.GetOrCreateNode(CONFIGURATEUR_XPATH, "modules");
            modulesNode.RemoveAll();
#pragma warning restore S2583 // Conditionally executed code should be reachable
        }

        protected void RegisterReports(IList<LexmarkReport> reports)
        {
            foreach (LexmarkReport report in reports)
            {
                this.RegisterReport(report);
            }
        }

        /// <summary>
        /// Appends one module element with the report's id, a success attribute taken from
        /// report.Success and the encoded message. Existing modules are kept, and no save is
        /// scheduled here.
        /// </summary>
        protected void RegisterReport([NotNull] LexmarkReport report)
        {
#pragma warning disable S2583 // Conditionally executed code should be reachable
            if (this.Queue == null) return;
            var conf = this.Queue.ConfigNode;
            if (!conf.NodeExists(CONFIGURATEUR_XPATH))
            {
                // WES_XPATH comes from the base class. configurateur is created under it so that
                // the modules node can be fetched or created below.
                conf.CreateNode(WES_XPATH, "configurateur");
            }

            XmlNode modulesNode = conf.GetOrCreateNode(CONFIGURATEUR_XPATH, "modules");

            var doc = modulesNode.OwnerDocument;
            if (doc != null)
            {
                XmlElement n = doc.CreateElement("module");
                n.SetAttribute("id", report.Module);
                n.SetAttribute("success", report.Success ? "true" : "false");
                n.InnerText = XmlEncoder.Encode(report.Message);
                modulesNode.AppendChild(n);
            }
#pragma warning restore S2583 // Conditionally executed code should be reachable
        }

        /// <summary>
        /// Replaces all stored module reports with the given list. Each status maps to one
        /// attribute: success="true" for Success, warning, not-performed or info set to "true", and
        /// success="false" for Error.
        /// </summary>
        protected void RegisterConfigurationReports(List<LexmarkReport> configurationReports)
        {
#pragma warning disable S2583 // Conditionally executed code should be reachable
            if (this.Queue == null) return;
            var conf = this.Queue.ConfigNode;
            if (!conf.NodeExists(CONFIGURATEUR_XPATH))
            {
                conf.CreateNode(WES_XPATH, "configurateur");
            }

            XmlNode modulesNode = conf.GetOrCreateNode(CONFIGURATEUR_XPATH, "modules");
            modulesNode.RemoveAll();

            foreach (LexmarkReport rep in configurationReports)
            {
                var doc = modulesNode.OwnerDocument;
                if (doc != null)
                {
                    XmlElement n = doc.CreateElement("module");
                    n.SetAttribute("id", rep.Module);
                    switch (rep.Status)
                    {
                        case ModuleStatus.Success:
                            n.SetAttribute("success", "true");
                            break;
                        case ModuleStatus.Warning:
                            n.SetAttribute("warning", "true");
                            break;
                        case ModuleStatus.NotPerformed:
                            n.SetAttribute("not-performed", "true");
                            break;
                        case ModuleStatus.Info:
                            n.SetAttribute("info", "true");
                            break;
                        case ModuleStatus.Error:
                            n.SetAttribute("success", "false");
                            break;
                    }
                    n.InnerText = XmlEncoder.Encode(rep.Message);
                    modulesNode.AppendChild(n);
                }
            }

            // Unlike RegisterReport, this schedules a config save.
            Config.SaveLater();
#pragma warning restore S2583 // Conditionally executed code should be reachable
        }
    }
}
