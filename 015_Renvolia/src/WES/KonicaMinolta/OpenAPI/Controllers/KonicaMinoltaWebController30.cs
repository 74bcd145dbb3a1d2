/*
 * Serves the version 3.0 web pages that a Konica Minolta device panel loads: the login variants,
 * billing code selection, the scan pages and the session-lost page. Before an action runs,
 * GetSessionHandler works out the queue id, loads the device session through KMHelper and puts the
 * body CSS class, the precision flag and the device id into ViewData for the views. Each login
 * action logs the request, ends any connected user session, builds the shared login view model
 * from GetLoginViewModel for its own landing page, and logs the response. When the base controller
 * finds no session, RedirectToLogin sends the device to SessionLost.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.WES.JavaScript;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading.Tasks;
using Renvolia.WES.KonicaMinolta.V30.ViewModels;
using Renvolia.WES.Scan.KonicaMinolta;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.Controllers
{

    /// <summary>
    /// Routed under the device id, so every URL this controller answers carries the queue or device
    /// segment that GetSessionHandler later resolves.
    /// </summary>
    [
        MvcController(
            ControllerName = "KMWeb30",
            VirtualPath = "~/3.0/{deviceId}/Web")]
    public class KonicaMinoltaWebController30 : Wes30WebControllerBase
    {
        /// <summary>
        /// One logging sink is shared by all controller instances. Profile messages are only
        /// concatenated when IsProfile is set.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", "KonicaMinoltaWebController30");

        public KonicaMinoltaWebController30(Watchdoc.SpoolMonitor.WatchdocContext watchdoc)
            : base(watchdoc)
        {
        }

        /// <summary>
        /// Sets m_redirectWhenNoUser before the base runs its checks. The login actions below test
        /// the same flag to decide whether to end an existing user session.
        /// </summary>
        protected override DspResult OnBeforeAction(object[] args)
        {
            this.m_redirectWhenNoUser = true;
            return base.OnBeforeAction(args);
        }

        protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
        {
            // use queueId from the action arguments, or from Header as fallback
            const string kUserAgentWebkitFlag = "webkit";
            string queueId = null;
            // The first string among the action arguments wins, and non-string arguments give null
            // through the cast. For arguments (5, "Q1", "Q2") this yields "Q1". An empty string
            // also stops the loop, and the header check below then replaces it.
            foreach (var valArg in this.ControllerContext.Arguments)
            {
                queueId = valArg as string;
                if (queueId != null)
                    break;
            }
            if (string.IsNullOrEmpty(queueId))
                queueId = this.Request.Headers["queueId"];
            // Fails here when neither the arguments nor the queueId header gave a value, before
            // any session lookup is attempted.
            Contract.NotNullOrEmpty(queueId, "queueId");
            var session = await KMHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation);
            Contract.NotNull(session, "session");
            // Lower-casing lets the "webkit" and "(custom" searches match regardless of the
            // device's casing.
            string userAgent = this.Request.UserAgent.ToLowerInvariant();
            string bodyClassName;
            // Non-WebKit browsers get "netfront". WebKit gets "webkit-full" unless
            // pod/use-full-screen is set to false (the default is true), and only then is the
            // custom version inspected.
            if (userAgent.Contains(kUserAgentWebkitFlag))
            {
                if (session.WesInstance.ConfigNode.GetBoolean("pod/use-full-screen", true))
                    bodyClassName = "webkit-full";
                else
                {
                    // get custom HID version
                    const string kCustomString = "(custom";
                    // The version is the text right after the marker, capped at 15 characters or
                    // the rest of the string. For "... (custom4.2)" it is "4.2)", which gives
                    // "webkit4". A missing marker leaves it empty, which gives plain "webkit". The
                    // check idx > 0 also ignores a marker at position 0.
                    var idx = userAgent.IndexOf(kCustomString, StringComparison.Ordinal);
                    var version = string.Empty;
                    if(idx > 0)
	                    version = userAgent.Substring(idx + kCustomString.Length, Math.Min(15, userAgent.Length - (idx + kCustomString.Length)));

                    bodyClassName = version.StartsWith("4", StringComparison.Ordinal) ? "webkit4" : kUserAgentWebkitFlag;
                }
            }
            else
                bodyClassName = "netfront";

            // Views read these keys, so they must be set on every request that passes through
            // session resolution.
            this.ViewData["BodyClass"] = bodyClassName;
            this.ViewData["OverridePrecision"] = session.WesInstance.ConfigNode.GetBoolean("pod/override-precision", false);
            this.ViewData["DeviceId"] = session.Queue.Id;

            return session;
        }

        #region Session Lost

        /// <summary>
        /// Anonymous login page. A user who is still connected is logged out first, so the device
        /// starts a fresh session.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> AnonymousLogin()
        {
            // trace request
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

            if (Sioux.IsProfile)
                Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

            if (WesSession.IsUserConnected)
            {
                // End previous session if this user session exist
                // Need to be logged back in
                if (m_redirectWhenNoUser)
                    await WesSession.EndCurrentSessionAsync(this.Cancellation);
            }

            ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
            var result = View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.AnonymousLogin, Request.Params["error"]));

            // trace response
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }

        /// <summary>
        /// Same flow as AnonymousLogin, only the landing page passed to the view model differs.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> LoginPUK()
        {
            // trace request
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

            if (Sioux.IsProfile)
                Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

            if (WesSession.IsUserConnected)
            {
                // End previous session if this user session exist
                // Need to be logged back in
                if (m_redirectWhenNoUser)
                    await WesSession.EndCurrentSessionAsync(this.Cancellation);
            }

            ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
            var result = View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));

            // trace response
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }

        /// <summary>
        /// Same flow, landing on the login plus PIN form.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> LoginLoginPIN()
        {
            // trace request
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

            if (Sioux.IsProfile)
                Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

            if (WesSession.IsUserConnected)
            {
                // End previous session if this user session exist
                // Need to be logged back in
                if (m_redirectWhenNoUser)
                    await WesSession.EndCurrentSessionAsync(this.Cancellation);
            }

            ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
            var result = View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.LoginLoginPIN, Request.Params["error"]));

            // trace response
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }

        /// <summary>
        /// Same flow, landing on the login plus password form.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> LoginLoginPwd()
        {
            // trace request
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

            if (Sioux.IsProfile)
                Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

            if (WesSession.IsUserConnected)
            {
                // End previous session if this user session exist
                // Need to be logged back in
                if (m_redirectWhenNoUser)
                    await WesSession.EndCurrentSessionAsync(this.Cancellation);
            }

            ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
            var result = View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.LoginLoginPwd, Request.Params["error"]));

            // trace response
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }


        /// <summary>
        /// Unlike the login actions, this leaves the current user session in place, since billing
        /// code selection follows a login. It is synchronous, so the result is wrapped with
        /// Task.FromResult.
        /// </summary>
        [HttpGet]
        public Task<DspResult> BillingCode()
        {
            // trace request
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

            if (Sioux.IsProfile)
                Sioux.Profile("BillingCode view called by device (ip : " + Request.RemoteAddress + ")");

            ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
            var result = View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.SelectBillingCode, Request.Params["error"]));

            // trace response
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return Task.FromResult<DspResult>(result);
        }

        /// <summary>
        /// Target of RedirectToLogin. It uses the default view name for the action, the plain Login
        /// landing page and no error code.
        /// </summary>
        [HttpGet]
        public DspResult SessionLost()
        {
            return View(GetLoginViewModel(LoginPage.Login, null));
        }

        /// <summary>
        /// Renders the older scan view. A nonce is added to ViewData only when backup security is
        /// on and a user is connected. There is no await, so the action completes synchronously.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> ScanOld()
        {
            // trace request
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

            if (Sioux.IsProfile)
                Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

            if (WesSession.IsBackupSecurityEnabled && WesSession.IsUserConnected)
                ViewData["Nonce"] = WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name, null, true);

            ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
            var result = View(ViewNamesGenerator.ScanOld, GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));

            // trace response
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }

        [HttpGet]
        public async Task<DspResult> Scan()
        {
            // trace request
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

            if (Sioux.IsProfile)
                Sioux.Profile("Scan view called by device (ip : " + Request.RemoteAddress + ")");

            if (WesSession.IsBackupSecurityEnabled && WesSession.IsUserConnected)
                ViewData["Nonce"] = WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name, null, true);

            ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);

            // For V3.3
            // Default value for Initial Display mode
            ViewData["DefaultDisplayMode"] = WesSession.WesInstance.ConfigNode.GetInt("scan/display-settings/default-display-mode", 0).ToString();
            // Display Mode Change Authorization Configuration
            ViewData["AllowDisplayModeSwitching"] = WesSession.WesInstance.ConfigNode.GetBoolean("scan/display-settings/allow-display-mode-switching", false).ToString().ToLower();
            // UserAgent is used to adapt the UI
            ViewData["IsNetFront"] = Request.UserAgent.IndexOf("NetFront", StringComparison.Ordinal) > 0;

            // Make sure to update settings cache on page display
            Task.Run(async () =>
            {
                // Need to wait or the UI is blocked before Scan view is displayed
                await Task.Delay(300);
                if (WesSession.WesScanHandler is KmOpenApiScanHandler kmOpenApiScanHandler)
                {
                    return kmOpenApiScanHandler.FillDeviceSupportedValuesCacheIfNeeded(CancellationToken.None);
                }
                return Task.CompletedTask;
            }).Observed();

            // The scan view reuses the login view model with the LoginPUK landing page so that
            // shared layout data is available.
            var result = View(ViewNamesGenerator.Scan, GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));

            // trace response
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }
        #endregion

        /// <summary>
        /// The queue's jQuery version overrides the instance's. For example, a null queue value and
        /// v360 on the instance select JQuery_360_30.js. A version not in the switch keeps the
        /// 3.7.1 script path.
        /// </summary>
        protected override LoginV30ViewModel GetLoginViewModel(LoginPage landingPage, string errCode)
        {
            var jQueryVersion = Queue.JQueryVersion ?? Instance.JQueryVersion;

            var jQueryPath = "~/V30/Content/Scripts/JQuery-3.7.1.js";
            switch (jQueryVersion)
            {
                case JQueryVersion.v320:
                    jQueryPath = "~/Bundles/JQuery_320_30.js";
                    break;
                case JQueryVersion.v360:
                    jQueryPath = "~/Bundles/JQuery_360_30.js";
                    break;
                case JQueryVersion.v371:
                    jQueryPath = "~/Bundles/JQuery_371_30.js";
                    break;
            }

            // Auth flags are read partly from Instance and partly from WesSession.WesInstance.
            // Billing code mandatory defaults to false when billingcode/bc-mandatory is absent.
            var viewModel = new KmLoginV30ViewModel
            {
                LandingPage = landingPage,
                IsAuthAnonymousEnabled = Instance.AllowAnonymousLogin,
                AnonymousButtonText = Instance.AnonymousButtonLabel,
                IsAuthPUKEnabled = WesSession.WesInstance.AuthPUKEnabled,
                IsAuthLoginPINEnabled = WesSession.WesInstance.AuthLoginPINEnabled,
                IsAuthLoginPwdEnabled = WesSession.WesInstance.AuthLoginPwdEnabled,
                IsCardEnabled = Instance.AuthCardEnabled,
                IsSelfRegPUKEnabled = WesSession.WesInstance.SelfRegPUKEnabled,
                IsSelfRegLoginPINEnabled = WesSession.WesInstance.SelfRegLoginPINEnabled,
                IsSelfRegLoginPwdEnabled = WesSession.WesInstance.SelfRegLoginPwdEnabled,
                LargeBannerUrl = this.ActionUrl("Image", "WesImg30", new { imageKey = "banner_large", deviceId = m_deviceId }),
                SmallBannerUrl = this.ActionUrl("Image", "WesImg30", new { imageKey = "banner_small", deviceId = m_deviceId }),
                BillingCodesEnabled = WesSession.BillingCodesEnabled,
                BillingCodeMandatory = Instance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false),
                JsFilePath = "~/Bundles/Login_30.js",
                JQueryFilePath = jQueryPath,
                CssFilePath = "~/Bundles/Login_30.css",
                JsBillingCodesFilePath = "~/Bundles/BillingCodes_30.js",
                CssBillingCodesFilePath = "~/Bundles/BillingCodes_30.css",
                SpriteUrl = "../../../Content/Images/sprite.png",
                CardGifUrl = "../../../Content/Images/card.gif",
                ErrorCode = errCode,
                DeviceId = QueueId,
            };

            return viewModel;
        }

        /// <summary>
        /// Passes QueueId as the route value, so the device returns to this controller's
        /// SessionLost page for the same queue.
        /// </summary>
        protected override DspResult RedirectToLogin()
        {
            return RedirectToAction("SessionLost", new { queueId = QueueId });
        }
    }
}
