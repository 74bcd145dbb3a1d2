/*
 * Serves the version 3.0 web pages shown on an open-platform device panel: login,
 * self-registration, unknown user, workflow error, choice and cookie pages. GetSessionHandler
 * looks up the device session from the deviceId request parameter and the client address, fills
 * the view data the pages share, and stores the session in m_openPlatformSession. Login, Selfreg
 * and OnAfterAction read that field, so they depend on GetSessionHandler having run first for the
 * request. Most actions log the incoming request and the result they return through the session
 * logger.
 */
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform.Controllers
{
    [MvcController(ControllerName = "OpenPlatformWeb30", VirtualPath = "~/3.0/Web")]
    public class OpenPlatformWebController30 : Wes30WebControllerBase
    {
        /// <summary>
        /// Set only by GetSessionHandler and null until then; OnAfterAction allows for null, while
        /// Login and Selfreg dereference it directly.
        /// </summary>
        private OpenPlatformSessionHandler m_openPlatformSession;
        /// <summary>
        /// Static, so one profiling sink is shared by every controller instance.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(OpenPlatformWebController30));

        public OpenPlatformWebController30(WatchdocContext watchdoc)
            : base(watchdoc)
        {

        }

        protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
        {
            var clientIp = Request.RemoteAddress;
            var isLocal = Request.IsLocal;
            // The deviceId value goes into the same argument slot that the event notification
            // controller fills with its queue id.
            var deviceId = Request.Params.AsString("deviceId");
            var session = await OpenPlatformHelper.GetSessionHandler(Watchdoc, clientIp, isLocal, deviceId, Cancellation);
            var queueType = session.WesInstance.Type;
            ViewData["QueueType"] = queueType;

            //For displaying speciality queue names;
            ViewData["MDSMode"] = session.IsMDSMode;

            //screenSizeName
            if (string.IsNullOrEmpty(session.ScreenResolution))
            {
                // Detection runs only while the session has no resolution; the result is stored on
                // the session, so later requests reuse it.
                session.ScreenResolution = OpenPlatformScreenDetector.ExtractScreenName(Request, true);
            }
            ViewData["screenSizeName"] = session.ScreenResolution;
            ViewData["CustomLogo"] = session.WesInstance.CustomLogo;
            m_openPlatformSession = session;
            return session;
        }

        public override Task<DspResult> Login()
        {
            // base.Login is called right away without waiting for this check to complete.
            var areCredentialsSupended = m_openPlatformSession.CheckSuspendedStatus(Cancellation);      //Fire and forget ;

            return base.Login();
        }

        [HttpGet]
        public override async Task<DspResult> Selfreg()
        {
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
            if (Sioux.IsProfile)
            {
                Sioux.Profile("SelfReg view called by device (ip : " + Request.RemoteAddress + ")");
            }

            //state change;
            if (WesSession.IsUserConnected && m_redirectWhenNoUser)
            {
                // A user who is still connected is logged out before the page is shown, so
                // self-registration starts with no user session.
                await WesSession.EndCurrentSessionAsync(Cancellation);
            }

            ViewData["CardId"] = Request.Params["cardId"];//regular Selfreg landing;

            // In MDS mode the alternate login page replaces the Selfreg page; the error parameter
            // is passed through unchanged as the error code.
            var result = View(ViewNamesGenerator.Login, GetLoginViewModel(m_openPlatformSession.IsMDSMode ? LoginPage.AltLogin : LoginPage.Selfreg, Request.Params["error"]));
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }

        [HttpGet]
        public DspResult UnknownUser()
        {
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
            var model = GetLoginViewModel(LoginPage.Login, null);
            var result = View(model);
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }

        [HttpGet]
        public DspResult WorkflowError()
        {
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
            var reasonString = Request.Params.Get("StatusReason");
            WorkflowStatusReasons reason = WorkflowStatusReasons.Unknown;
            // A failed parse leaves reason at its default, so it is reset to Unknown; a missing or
            // misspelled StatusReason shows as Unknown.
            if (!System.Enum.TryParse(reasonString, out reason))
                reason = WorkflowStatusReasons.Unknown;
            ViewData["StatusReason"] = reason;
            var result = View();
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }



        [HttpGet]
        public DspResult SelfregDone()
        {
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
            var model = GetLoginViewModel(LoginPage.SelfregNoReturn, null);
            var result = View(model);
            WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
            return result;
        }

        [HttpGet]
        public async Task<DspResult> Choice()
        {
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
            // Only an OpenPlatformSessionHandler carries self-registration state; any other
            // session type is answered with MethodNotAllowed.
            if (!(WesSession is OpenPlatformSessionHandler session))
            {
                var resultex = DspResult.MethodNotAllowed;
                WesSession.Logger.DumpDspResponse(WesTraceLevel.All, resultex, Response);
                return resultex;
            }

            session.CheckNotificationSubscriptionsIfNecessary(Cancellation);

            var selfregSession = await session.GetCurrentSelfregSession(Cancellation);
            // The comparison with true sends both a null session and a non-pending one to the Jobs
            // page.
            if(selfregSession?.SelfRegSessionPending == true)
            {
                if (!string.IsNullOrWhiteSpace(selfregSession.SelfRegCardId))
                {
                    //In this case redirect to the same selfreg page (for TASKalfa, which has no additional card reader)
                    var result = RedirectToAction("Selfreg", new { deviceId = QueueId, cardId = selfregSession.SelfRegCardId });
                    WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
                    return result;
                }
                else
                {
                    //landing on dedicated Selfreg Return page with the Authentication button
                    var result = RedirectToAction("SelfregDone", new { deviceId = QueueId });
                    WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
                    return result;
                }
            }
            else
            {
                        var result = RedirectToAction("Jobs", new { deviceId = QueueId });
                        WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
                        return result;
            }
        }

        [HttpGet]
        public DspResult SetCookie(string sessionId)
        {
            WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
            // The session id reaches the view only through this ViewData entry.
            ViewData.Add("sessionId", sessionId);
            var result = View();
            WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
            return result;
        }

        protected override LoginV30ViewModel GetLoginViewModel(LoginPage landingPage, string errCode)
        {
            var baseModel = base.GetLoginViewModel(landingPage, errCode);
            // Every login model built here has DisplayLang set to true, whatever the landing page.
            baseModel.DisplayLang = true;
            return baseModel;
        }

        protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
        {
            // Aborted actions and error results skip the lookup, so SuspendedJobReason is not set
            // for them.
            if (!wasAborted && ((result == null) || (!result.IsError)))
            {
                var suspendedJobInfo = m_openPlatformSession?.GetSuspendedJobInfos();
                // GroupBy keeps first-seen order, so the key is the reason of the first suspended
                // job; reasons A, B, A give A, and an empty list or a null session gives null.
                ViewData["SuspendedJobReason"] = suspendedJobInfo?.GroupBy(s => s.SuspendedWorkflowReason).FirstOrDefault()?.Key;
            }
            return base.OnAfterAction(result, wasAborted);
        }

            protected override DspResult RedirectToLogin()
        {
            // The queue id is passed as the "deviceId" route value, as GetSessionHandler reads it,
            // so the login page stays on the same queue.
            return RedirectToAction("Login", new { deviceId = WesSession.Queue.Id });
        }
    }
}
