/*
 * Two MVC controllers serve a Kyocera HyPAS device under the 3.0 Rpc and Web paths, and both hand
 * back a device session handler obtained through WesJavaHelper. Each records the device's activity
 * before returning that handler. The RPC controller finds the device from a header or request
 * parameter and checks a login against the device's stored session object. After login it
 * redirects the device to the Jobs action of the web controller, passing QueueId as deviceId. The
 * web controller finds the device from a parameter or the first route argument and renders the
 * Scan view, using settings read from the WES instance configuration.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Java;
using Renvolia.WES.Kyocera.HyPAS;
using Renvolia.WES.Models;
using Renvolia.WES.Web.V30;
using Renvolia.WES.Web.V30.Models;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.Watchdoc.SpoolMonitor;
using NodaTime;

namespace Renvolia.WES.Kyocera
{

    [MvcController(ControllerName = "HyPASRpc30", VirtualPath = "~/3.0/Rpc")]
    public class KyoceraHyPASRpcController30 : Wes30RpcControllerBase
    {

        private static readonly SiouxSink Sioux = new SiouxSink("WES", "KyoceraHyPASRpcController30");
        /// <summary>
        /// Header names a device client can send; they are public so other code can use the same
        /// names.
        /// </summary>
        public const string DEVICE_ID_HEADER = "X-WES-DeviceID";
        public const string SESSION_ID_HEADER = "X-WES-SessionID";

        public KyoceraHyPASRpcController30(WatchdocContext watchdoc) : base(watchdoc)
        {
        }

        protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
        {
            // The header wins; the "deviceID" request parameter is read only when the header is
            // missing or empty, and having neither throws.
            string deviceId = this.Request.Headers.GetAsString(DEVICE_ID_HEADER, null);
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = this.Request.Params["deviceID"];
                if (string.IsNullOrEmpty(deviceId))
                {
                    throw new ArgumentException("Missing header", DEVICE_ID_HEADER);
                }
            }
            else
            {
                // The header value is narrowed to its "ID" attribute, with the full header value
                // passed as the last argument.
                deviceId = HttpHeader.GetTokenAttribute(deviceId, "ID", deviceId);
            }

            WesJavaSessionHandler deviceSession = await WesJavaHelper.GetSessionHandler(this.Watchdoc, deviceId, this.Request.RemoteAddress, this.Cancellation);
            // Recorded on every request that resolves a handler, with the URI, address and user
            // agent of the current call.
            deviceSession.NotifyDeviceActivity(this.Request.VirtualUri, this.Request.RemoteAddress, this.Request.UserAgent);

            return deviceSession;
        }

        /// <summary>
        /// Decides whether the caller may log in. If the session object has no SessionId, its Login
        /// must equal the token's Name. If it has one, the nonce is decrypted to a domain and
        /// login, which must match the token. Without a token, a fresh login for that domain and
        /// login must succeed instead.
        /// </summary>
        internal override async Task<bool> CheckLogin(DspWebRequest req, Authentication.Token token)
        {
            var device = new KyoceraDevice(this.Queue, (WesJavaInstance)this.Instance);
            JsonObject parameters = await device.GetSessionObjectAsync(this.Cancellation);
            // A device with no session object never passes.
            if (parameters == null)
            {
                return false;
            }

            string nonce = parameters.Get<string>("SessionId");
            if (string.IsNullOrEmpty(nonce))
            {
                string login = parameters.Get<string>("Login");
                // token?.Name is null when there is no token, so a missing token fails whenever a
                // Login is stored.
                if (string.IsNullOrEmpty(login) || token?.Name != login)
                {
                    return false;
                }
                return true;
            }
            else
            {
                // Only the domain and login are used; the other two parts of the decrypted nonce
                // are discarded.
                var (domain, login, _, _) = WesSession.DecryptNonceToken(nonce);
                if (string.IsNullOrEmpty(login))
                {
                    return false;
                }
                if (token != null)
                {
                    return token.Domain == domain && token.Name == login;
                }
                else
                {
                    var (result, error) = await WesSession.Login(LoginMode.login, login, null, domain, this.Request.RemoteAddress, this.Cancellation, false, false);
                    // Success needs both a result and no error.
                    return result != null && error == null;
                }
            }
        }

        protected override object GetRoutingParams()
        {
            return new { deviceId = QueueId };
        }

        /// <summary>
        /// hasJobs is ignored: every successful login redirects to the Jobs page of HyPASWeb30.
        /// </summary>
        protected override Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
        {
            return Task.FromResult(new RpcCallResponse
            {
                Success = true,
                Action = RpcAction.Redirect,
                ActionParam = ActionUrl("Jobs", "HyPASWeb30", new { deviceId = QueueId })
            });
        }

    }

    [MvcController(ControllerName = "HyPASWeb30", VirtualPath = "~/3.0/Web")]
    public class KyoceraHyPASWebController30 : Wes30WebControllerBase
    {

        private static readonly SiouxSink Sioux = new SiouxSink("WES", "KyoceraHyPASWebController30");

        public KyoceraHyPASWebController30(WatchdocContext watchdoc) : base(watchdoc)
        {
        }

        protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
        {
            // Falls back to the first controller argument when no "deviceId" request parameter is
            // given.
            string id = this.Request.Params["deviceId"] ?? (string)this.ControllerContext.Arguments[0];
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Missing parameter", "DeviceId");
            }

            WesJavaSessionHandler deviceSession = await WesJavaHelper.GetSessionHandler(this.Watchdoc, id, this.Request.RemoteAddress, this.Cancellation);
            deviceSession.NotifyDeviceActivity(this.Request.VirtualUri, this.Request.RemoteAddress, this.Request.UserAgent);

            // Stored only after the handler was obtained, so a failed lookup leaves m_deviceId
            // unchanged.
            m_deviceId = id;
            return deviceSession;
        }

        [HttpGet]
        public async Task<DspResult> Scan()
        {
            if (Sioux.IsProfile) Sioux.Profile($"Scan view called by device (ip : {this.Request.RemoteAddress})");

            // The nonce carries the user's domain and name. CheckLogin in the RPC controller later
            // decrypts these two values from the SessionId.
            if (WesSession.IsBackupSecurityEnabled && WesSession.IsUserConnected)
            {
                ViewData["Nonce"] = WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name);
            }

            // Defaults to false when the parameter is absent.
            ViewData["NoJQuery"] = this.Request.Params.AsBoolean("NoJQuery", false);

            ViewData["DefaultDisplayMode"] = WesSession.WesInstance.ConfigNode.GetInt("scan/display-settings/default-display-mode", 0).ToString();
            // bool.ToString gives "True"/"False", so it is lowercased to "true"/"false" for the
            // view; the display mode defaults to 0.
            ViewData["AllowDisplayModeSwitching"] = WesSession.WesInstance.ConfigNode.GetBoolean("scan/display-settings/allow-display-mode-switching", false).ToString().ToLower();

            // The view model targets the LoginPUK page and carries any "error" request parameter.
            MvcViewResult result = View(ViewNamesGenerator.Scan, GetLoginViewModel(LoginPage.LoginPUK, this.Request.Params["error"]));
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);
            return result;
        }

    }
}
