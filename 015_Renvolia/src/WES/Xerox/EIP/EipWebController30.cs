/*
 * Serves the web pages and resources that a Xerox EIP device loads from "~/3.0/{deviceId}/Web".
 * GetSessionHandler resolves the queue's session handler from the first controller argument and
 * fills ViewData (precision, queue id, user lookup, debug, details page, logo, body class) that
 * the views read, plus no-cache headers. The actions then use that session to serve icons sized to
 * the device, small XML label/description documents for the device shortcuts, the scan page, and a
 * redirect chosen by the connected user's domain. The login and jobs redirect hooks are overridden
 * so login yields a plain success and jobs goes to the Jobs action.
 */
using Renvolia;
using Renvolia.Configuration;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.PdfConverter;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.Web.Soap;
using Renvolia.WES.Web.V30;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;
using Renvolia.Serialization.Xml;

namespace Renvolia.WES.Xerox.EIP
{
    #region Class EipWebController30 - EIP JobMonitor Controller

    /// <summary>
    /// EIP JobMonitor MVC Controller
    /// </summary>
    [MvcController(ControllerName = "EipWeb30", VirtualPath = "~/3.0/{deviceId}/Web")]
    public class EipWebController30 : Wes30WebControllerBase
    {

        #region Private Members ...

        /// <summary>
        /// Static logger shared by every controller instance; each call is guarded by its level
        /// check (IsDebug, IsInfo, IsProfile) so interpolated messages are only built when that
        /// level is enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", "EipWebController30");

        #endregion

        #region Constructors...

        /// <summary>
        /// Sole constructor for Controller
        /// </summary>
        public EipWebController30(WatchdocContext watchdoc)
            : base(watchdoc)
        {
        }

        #endregion

        #region Public Properties ...

        /// <summary>
        /// Cached per controller instance; GetIcon rebuilds it when it is null or when the
        /// instance's custom image path no longer matches CustomPath.
        /// </summary>
        public WesImagesManager IconsImageManager { get; private set; }

        #endregion

        #region Public Methods ...

        /// <summary>
        /// Resolves the session handler for the queue and prepares the ViewData shared by all
        /// views, so it must run before any view that reads these keys.
        /// </summary>
        protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
        {
            // The first controller argument is taken as the queue id; the explicit cast throws if
            // that argument is not a string.
            string queueId = (string)this.ControllerContext.Arguments[0];
            if (Sioux.IsDebug)
            {
                Sioux.Debug($"Call to GetSessionHandler with QueueId={queueId}");
            }
            var handler = await XeroxEipHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation);

            // Pass some informations to UI manager
            this.ViewData["OverridePrecision"] = handler.WesInstance.ConfigNode.GetBoolean("pod/override-precision", false);
            this.ViewData["QueueId"] = handler.Queue.Id;

            // With no connected user, FindUserName tells the view to ask the device for the user
            // name.
            if (!handler.IsUserConnected)
            {
                if (Sioux.IsDebug) Sioux.Debug("no user connected... trying to get it from device");
                this.ViewData["FindUserName"] = true;
            }
            else
            {
                this.ViewData["FindUserName"] = false;
            }

            var confignode = handler.Queue.ConfigNode;
            this.ViewData["DebugMode"] = confignode.GetBoolean("netpod/xerox/eip/debug-mode", false);

            bool detailspageSetting = handler.WesInstance.ConfigNode.GetBoolean("pod/details-page", true);
            this.ViewData["DetailsEnabled"] = detailspageSetting;

            // m_redirectToDetails mirrors the pod/details-page setting, which defaults to true
            // when absent.
            if (!detailspageSetting)
            {
                // disable share else can raise exception later

                this.m_redirectToDetails = false;
            }
            else
            {
                this.m_redirectToDetails = true;
            }

            this.ViewData["CustomLogo"] = handler.WesInstance.CustomLogo;

            var screenResolution = handler.ScreenResolution;
            // The handler's resolution wins; only when it is empty is the size derived from device
            // headers. Example: "1024X600" lowercases to "1024x600" and gives "10inch"; "800x480"
            // with dpi 160 gives "10inch", with dpi 200 gives "5inch"; a missing or other
            // resolution gives "5inch".
            if (string.IsNullOrEmpty(screenResolution))
            {
                var deviceResolution = this.Request.Headers.Get("device-ui-resolution");
                var dpi = this.Request.Headers.GetAsLong("device-ui-dpi");
                if (!string.IsNullOrEmpty(deviceResolution) && ((deviceResolution.ToLowerInvariant() == "1024x600") || (deviceResolution.ToLowerInvariant() == "800x480" && dpi < 180)))
                {
                    screenResolution = "10inch";
                }
                else
                {
                    screenResolution = "5inch";
                }
            }
            // The resolution string is used as the page body's CSS class.
            this.ViewData["BodyClass"] = screenResolution;
            
            // Special case For CstmTranversal
            Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1
            // Together with Cache-Control above, these headers keep the device browser and proxies
            // from reusing a stale page.
            Response.Headers.Add("Pragma", "no-cache"); // HTTP 1.0
            Response.Headers.Add("Expires", "0"); // Proxies

            return handler;
        }

        [HttpGet]
        public async Task<DspResult> RedirectToJobs(string queueId, string error)
        {
            // The session is closed first only when the instance is an EipWesInstance that does
            // not authenticate through Watchdoc; other instances keep the session open.
            if (this.Instance is EipWesInstance instance && !instance.AuthByWatchdoc)
            {
                await ((XeroxEipSessionHandler)this.WesSession).CloseSessionAsync(this.Cancellation);
            }
            // The queueId route value comes from the controller's QueueId; the random cr value
            // makes each redirect URL differ so the device fetches it fresh.
            return this.RedirectToAction("Jobs", new { queueId = QueueId, cr = new Random().Next(), error });
        }

        [HttpGet]
        public DspResult RedirectToScan(string queueId)
        {
            return this.RedirectToAction("Scan", new { queueId = QueueId, cr = new Random().Next() });
        }

        [HttpGet]
        public Task<DspResult> Icon(string queueId)
        {
            // The icon key is read from the request parameters, not from the route.
            var key = this.Request.Params.AsString("key");
            return GetIcon(key);
        }

        [HttpGet]
        public Task<DspResult> SpecialRedirectIcon(string queueId)
        {
            // Throws unless special-redirect/@enabled is true; the same check guards every
            // special-redirect action.
            if (!this.WesSession.WesInstance.ConfigNode.GetBoolean("special-redirect/@enabled", false))
            {
                throw new InvalidOperationException("special redirect is not enabled...");
            }

            var key = this.WesSession.WesInstance.ConfigNode.GetString("special-redirect/iconKey");
            return GetIcon(key);
        }

        /// <summary>
        /// Picks the icon size from, in order, the uistyle-servicehome-iconsize header, the
        /// uistyle-serviceshome-iconsize header, the size parameter, then "128x128", and loads the
        /// image named by key plus lowercased size.
        /// </summary>
        private async Task<DspResult> GetIcon(string iconKey)
        {
            string sizeStr = this.Request.Headers["uistyle-servicehome-iconsize"];
            if (string.IsNullOrEmpty(sizeStr))
            {
                sizeStr = this.Request.Headers["uistyle-serviceshome-iconsize"];
                if (string.IsNullOrEmpty(sizeStr))
                {
                    sizeStr = this.Request.Params["size"];
                }
                if (string.IsNullOrEmpty(sizeStr))
                {
                    sizeStr = "128x128";
                }
            }

            var customImagePath = this.WesSession.WesInstance.CustomImagesPath;
            if (this.IconsImageManager == null || this.IconsImageManager.CustomPath != customImagePath)
            {
                this.IconsImageManager = new WesImagesManager(this.Watchdoc, "Xerox", "icons", customImagePath);
            }

            // Example: key "scan" with size "256X256" looks up "scan256x256".
            string key = iconKey + sizeStr.ToLowerInvariant();
            var (img, contentType) = await this.IconsImageManager.GetImage(key, this.Cancellation);
            // When the requested size has no image, the 128x128 variant of the same key is tried.
            if (img == null)
            {
                (img, contentType) = await this.IconsImageManager.GetImage(iconKey + "128x128", this.Cancellation);
            }
            return new DspBinaryResult(img, contentType);
        }

        [HttpGet]
        public DspResult Desc(string queueId)
        {
            // Configured texts are used as is; only one that is empty is filled from the language
            // pack.
            var description = this.Instance.ConfigNode.GetString("pod/shortcut-desc");
            var label = this.Instance.ConfigNode.GetString("pod/shortcut-label");
            if (string.IsNullOrEmpty(description) || string.IsNullOrEmpty(label))
            {
                var resolver = WmlMessages.GetResolver("wes");
                // Falls back to the default culture's pack when the current culture has none; if
                // both are missing, pack is null and the empty texts become null.
                var pack = resolver.GetLanguagePack(this.Culture, false) ?? resolver.GetLanguagePack(WmlMessages.DefaultCultureCode, false);
                description = string.IsNullOrEmpty(description) ? pack?.GetMessage("xerox/app/description") : description;
                label = string.IsNullOrEmpty(label) ? pack?.GetMessage("xerox/app/label") : label;
            }
            // Label and description are XML-encoded so configured text cannot break the
            // displayText document.
            var content = "<?xml version=\"1.0\" ?>"
+ $"<displayText><label>{XmlEncoder.Encode(label)}</label><description>{XmlEncoder.Encode(description)}</description></displayText>";

            return this.Xml(content);
        }

        [HttpGet]
        public DspResult SpecialRedirectDesc(string queueId)
        {
            if (!this.WesSession.WesInstance.ConfigNode.GetBoolean("special-redirect/@enabled", false))
            {
                throw new InvalidOperationException("special redirect is not enabled...");
            }

            // Both texts default to "SpecialRedirection" when not configured.
            var description = this.WesSession.WesInstance.ConfigNode.GetString("special-redirect/appDesc", "SpecialRedirection");
            var label = this.WesSession.WesInstance.ConfigNode.GetString("special-redirect/appLabel", "SpecialRedirection");

            var content = "<?xml version=\"1.0\" ?>"
+ $"<displayText><label>{XmlEncoder.Encode(label)}</label><description>{XmlEncoder.Encode(description)}</description></displayText>";

            return this.Xml(content);
        }

        [HttpGet]
        public DspResult ScanDesc(string queueId)
        {
            var description = this.Instance.ConfigNode.GetString("scan/shortcut-desc");
            var label = this.Instance.ConfigNode.GetString("scan/shortcut-label");
            if (string.IsNullOrEmpty(description) || string.IsNullOrEmpty(label))
            {
                // Same fallback as Desc but with the "wes_v3" resolver and scan message keys.
                var resolver = WmlMessages.GetResolver("wes_v3");
                var pack = resolver.GetLanguagePack(this.Culture, false) ?? resolver.GetLanguagePack(WmlMessages.DefaultCultureCode, false);

                description = string.IsNullOrEmpty(description) ? pack?.GetMessage("wescan/appdesc"): description;
                label = string.IsNullOrEmpty(label) ? pack?.GetMessage("wesscan/appname"): label;
            }

            var content = "<?xml version=\"1.0\" ?>"
                          + $"<displayText><label>{XmlEncoder.Encode(label)}</label><description>{XmlEncoder.Encode(description)}</description></displayText>";

            return this.Xml(content); }

        [HttpGet]
        public DspResult Scan()
        {
            if (Sioux.IsProfile) Sioux.Profile($"Scan view called by device (ip : { this.Request.RemoteAddress })");

            // A nonce is generated only when backup security is on and a user is connected;
            // otherwise ViewData has no Nonce.
            if (this.WesSession.IsBackupSecurityEnabled && this.WesSession.IsUserConnected)
            {
                this.ViewData["Nonce"] = this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name, null, true);
            }

            this.ViewData["NoJQuery"] = this.Request.Params.AsBoolean("NoJQuery", false);
            this.ViewData["DefaultDisplayMode"] = this.WesSession.WesInstance.ConfigNode.GetInt("scan/display-settings/default-display-mode", 0).ToString();
            this.ViewData["AllowDisplayModeSwitching"] = this.WesSession.WesInstance.ConfigNode.GetBoolean("scan/display-settings/allow-display-mode-switching", false).ToString().ToLower();

            // Configured in seconds, stored in milliseconds: the default 20 gives 20000.
            this.ViewData["KeepScanningTimeoutMs"] = this.WesSession.WesInstance.ConfigNode.GetInt("scan/keep-scanning-timeout-sec", 20)*1000;

            // The scan view reuses the PUK login model, passing the request's error parameter
            // through.
            var result = this.View(ViewNamesGenerator.Scan, GetLoginViewModel(LoginPage.LoginPUK, this.Request.Params["error"]));

            // The rendered result is written to the session logger at the All trace level.
            this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);

            return result;
        }

        [HttpGet]
        public DspResult SpecialRedirect(string queueId)
        {
            // Checks run in order: feature enabled, then a connected user, then options present;
            // each failure throws InvalidOperationException.
            var token = this.WesSession.UserToken;
            var config = this.WesSession.WesInstance.ConfigNode;

            if (!config.GetBoolean("special-redirect/@enabled", false))
            {
                throw new InvalidOperationException("special redirect is not enabled...");
            }

            if(token == null)
            {
                throw new InvalidOperationException("No user connected...");
            }

            var options = config.SelectNodes("special-redirect/options/option");
            if(options == null)
            {
                throw new InvalidOperationException("no option available for special redirect");
            }

            if(Sioux.IsInfo) Sioux.Info($"Queue[{this.WesSession.QueueId}] SpecialRedirect calculating redirection for user {this.WesSession.UserToken}...");
            // Options are tried in document order; the first one with a non-empty url and a domain
            // exactly equal (case-sensitive) to the user's domain wins.
            foreach(XmlNode option in options)
            {
                var urlNode = option.SelectSingleNode("url");
                if(urlNode != null && !string.IsNullOrEmpty(urlNode.InnerText))
                {
                    foreach(var domain in option.SelectText("domain"))
                    {
                        if(this.WesSession.UserToken?.Domain == domain)
                        {
                            // ok !
                            if(Sioux.IsInfo) Sioux.Info($"Queue[{this.WesSession.QueueId}] SpecialRedirect will send user {this.WesSession.UserToken} to {urlNode.InnerText}");
                            return this.Redirect(urlNode.InnerText);
                        }
                    }
                }
            }

            // With no matching option, a non-empty default URL is used before falling back to the
            // error page.
            var defaultNode = config.SelectSingleNode("special-redirect/options/default");
            if (defaultNode != null && !string.IsNullOrEmpty(defaultNode.InnerText))
            {
                if(Sioux.IsInfo) Sioux.Info($"Queue[{this.WesSession.QueueId}] SpecialRedirect no match found for user {this.WesSession.UserToken}, redirecting to default: {defaultNode.InnerText}");
                return this.Redirect(defaultNode.InnerText);
            }

            // no match, no default, select error page
            if(Sioux.IsInfo) Sioux.Info($"Queue[{this.WesSession.QueueId}] SpecialRedirect no match found for user {this.WesSession.UserToken}, displaying error page");
            // Title and message are null when their nodes are absent.
            this.ViewData["ErrorTitle"] = config.SelectSingleNode("special-redirect/error/title")?.InnerText;
            this.ViewData["ErrorMessage"] = config.SelectSingleNode("special-redirect/error/message")?.InnerText;

            // The error page is rendered with a full jobs model; PriceFactor is the pricing factor
            // only when MonetaryDisplay is "PRICE", otherwise 1, and QuotaEnabled also needs a
            // non-null session quota.
            return this.View(new Jobs30ViewModel
            {
                AllDocsChecked = this.WesSession.WesInstance.AllDocumentChecked,
                EnableZoom = this.WesSession.WesInstance.ConfigNode.GetBoolean("pod/zoom-page", true),
                EnableEdit = this.WesSession.WesInstance.ConfigNode.GetBoolean("pod/edit-page", true),
                EnablePreviews = this.WesSession.WesInstance.ConfigNode.GetBoolean("pod/job-preview", true),
                PriceDisplayMode = this.WesSession.WesInstance.MonetaryDisplay,
                PriceFactor = (this.WesSession.WesInstance.MonetaryDisplay == "PRICE") ? this.Watchdoc.Pricings.PriceFactor : 1,

                QuotaEnabled = this.WesSession.WesInstance.QuotaEnabled && this.WesSession.Quota != null,
                Quota = this.WesSession.Quota,

                BillingCodesEnabled = this.WesSession.BillingCodesEnabled,
                BillingCodeMandatory = this.WesSession.WesInstance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false),
                CanChangeBillingCodes = this.WesSession.CanChangeBillingCode,
                CurrentBillingCode = this.WesSession.UserToken.Code,
                MustRegisterCode = !this.WesSession.CodeHasBeenSetToDevice,

                DisplayPolicyMsgs = this.WesSession.WesInstance.ConfigNode.GetBoolean("pod/policy-msgs-enabled", true)
            });
        }

        #endregion

        /// <summary>
        /// On this device, login is not a redirect: a plain success result is returned.
        /// </summary>
        protected override DspResult RedirectToLogin()
        {
            return Success();
        }

        protected override DspResult RedirectToJobs(string error)
        {
            // Uses the session's queue id and a random cr value so the Jobs URL is never served
            // from cache.
            return this.RedirectToAction("Jobs", new { queueId = WesSession.QueueId, cr = new Random().Next(), error });
        }
    }

    #endregion

}
