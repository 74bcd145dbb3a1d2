/*
 * Serves a browsable HTML console, mounted under ~/2.0/SoapManager, that lets an operator send
 * individual SOAP management commands to the device behind one print queue and see whether each
 * one succeeded. Before every action, OnBeforeActionAsync resolves an OpenPlatformSessionHandler
 * from the caller's address and the queueId request parameter and stores it in WesSession. Every
 * action, and the Instance, Queue and QueueId properties, then read through that shared session.
 * Methods renders an index of links that each carry the queueId forward. The command actions send
 * requests through the session's OpenPlatformDevice with its logger and the request's cancellation
 * token, reduce each response to Succeed or Failed, and render the result with HenriFormatter as
 * text/html.
 */
using System;
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform.Controllers
{
    using System.Collections.Generic;
    using System.Linq;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Tools;
    using Renvolia.Watchdoc.Instances;
    using Renvolia.Watchdoc.Queues;
    using Renvolia.Watchdoc.SpoolMonitor;
    using Renvolia.Web;
    using Renvolia.Web.Mvc;
    using Renvolia.Web.Hosting;
    using Renvolia.Web.Templating.Henri;
    using Renvolia.Web.Soap;
    using Renvolia.WES.OpenPlatform.SoapManagement;

    [MvcController(ControllerName = "OpenPlatformSoapManager", VirtualPath = "~/2.0/SoapManager")]
    public partial class OpenPlatformSoapManagerController : MvcController
	{
        /// <summary>
        /// Receives the shared WatchdocContext. GetSessionHandler passes it to the session lookup,
        /// and UnsubscribeUserEvent reads the HTTP server's endpoints from it.
        /// </summary>
        public OpenPlatformSoapManagerController(WatchdocContext watchdoc)
        {
            // Checked once at construction, because every action depends on this context through
            // the session lookup in OnBeforeActionAsync.
            Contract.NotNull(watchdoc, nameof(watchdoc));
            this.Watchdoc = watchdoc;
        }

        /// <summary>
        /// Runs before each action. The session must be in WesSession before the action body
        /// starts, because every action and the Instance, Queue and QueueId properties dereference
        /// it. The session is resolved first, and only then is the base hook awaited; its result
        /// becomes this hook's result.
        /// </summary>
        protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
        {
            var session = await this.GetSessionHandler();
            // Stored on the controller so the action body and the derived properties share the
            // same handler for the whole request.
            WesSession = session;
            return await base.OnBeforeActionAsync(args);
        }

        /// <summary>
        /// Assigned in OnBeforeActionAsync and null until that hook has run. Anything reading it,
        /// directly or through the properties below, assumes the hook has completed for the current
        /// request.
        /// </summary>
        protected OpenPlatformSessionHandler WesSession { get; set; }

        #region Protected Properties

        /// <summary>
        /// Context given at construction, with no setter, so it stays the same for the controller's
        /// lifetime.
        /// </summary>
        protected WatchdocContext Watchdoc { get; }

        /// <summary>
        /// The instance that contains the queue whose the instance is currently logged.
        /// </summary>
        protected WesInstance Instance => this.WesSession.WesInstance;

        /// <summary>
        /// The queue associating with the printer
        /// </summary>
        protected JobQueue Queue => this.WesSession.Queue;

        /// <summary>
        /// the Id of selected printer
        /// </summary>
        protected string QueueId => this.WesSession.QueueId;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns a SessionHandler from the queue Id of the request
        /// </summary>
        protected ValueTask<OpenPlatformSessionHandler> GetSessionHandler()
        {
            // The session is keyed on three values: the caller's address, whether the request is
            // local, and the queueId parameter. All three go to
            // OpenPlatformHelper.GetSessionHandler together with the request's cancellation token.
            var remoteAddress = this.Request.RemoteAddress;
            var isLocal = this.Request.IsLocal;
            // Read from the request parameters as a string. The links built by Methods append it
            // to every URL, so each follow-up request resolves the same queue's session.
            var queueId = this.Request.Params.AsString("queueId");
            return OpenPlatformHelper.GetSessionHandler(this.Watchdoc, remoteAddress, isLocal, queueId, this.Cancellation);
        }

        #endregion

        #region Http Request Handlers

        /// <summary>
        /// Soap Methods listing in HTML format
        /// </summary>
        [HttpGet]
        public DspResult Methods()
        {
            // Local server time, formatted year first down to five fractional digits of a second,
            // and stamped into the page heading.
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // Base for every link. Each link is this base, a slash, the action name and
            // ?queueId=<id>; for example, queue Q1 yields <base>/GetLog?queueId=Q1.
            var humanUrl = OpenPlatformHelper.DefaultApplicationPath + "/2.0/SoapManager";

            // The template uses three placeholders, CommandDate, PathToController and QueueId,
            // filled from the anonymous model passed at the end of the call. SetSupportVersion is
            // the only link that also carries a version argument, fixed at V3.0. The
            // SetMDSSecuritySetting link is labelled SetSecuritySettingMDS.
            var htmlContent = HenriFormatter.Format(
                  "<h1>Soap Methods ({{=CommandDate}})<h1>"
                + "<h2>Authentication operations<h2>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/Logout?queueId={{=QueueId}}\">Logout</a></li>"
                + "<li><a href=\"{{=PathToController}}/ClearSoapToken?queueId={{=QueueId}}\">Clear Soap Token</a></li>"
                + "</ul>"
                + "<h2>Notification operations<h2>"
                + "<h3>User Event<h3>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/SubscribeUserEvent?queueId={{=QueueId}}\">SubscribeUserEvent</a></li>"
                + "<li><a href=\"{{=PathToController}}/RenewUserEventSubscription?queueId={{=QueueId}}\">RenewUserEventSubscription</a></li>"
                + "<li><a href=\"{{=PathToController}}/UnsubscribeUserEvent?queueId={{=QueueId}}\">UnsubscribeUserEvent</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetAllUserEventSubscriptionInfo?queueId={{=QueueId}}\">GetAllUserEventSubscriptionInfo</a></li>"
                + "</ul>"
                + "<h3>Device Event<h3>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/SubscribeDeviceEvent?queueId={{=QueueId}}\">SubscribeDeviceEvent</a></li>"
                + "<li><a href=\"{{=PathToController}}/RenewDeviceEventSubscription?queueId={{=QueueId}}\">RenewDeviceEventSubscription</a></li>"
                + "<li><a href=\"{{=PathToController}}/UnsubscribeDeviceEvent?queueId={{=QueueId}}\">UnsubscribeDeviceEvent</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetAllDeviceEventSubscriptionInfo?queueId={{=QueueId}}\">GetAllDeviceEventSubscriptionInfo</a></li>"
                + "</ul>"
                + "<h3>Workflow Event<h3>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/SubscribeWorkflowEvent?queueId={{=QueueId}}\">SubscribeWorkflowEvent</a></li>"
                + "<li><a href=\"{{=PathToController}}/RenewWorkflowEventSubscription?queueId={{=QueueId}}\">RenewWorkflowEventSubscription</a></li>"
                + "<li><a href=\"{{=PathToController}}/UnsubscribeWorkflowEvent?queueId={{=QueueId}}\">UnsubscribeWorkflowEvent</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetAllWorkflowEventSubscriptionInfo?queueId={{=QueueId}}\">GetAllWorkflowEventSubscriptionInfo</a></li>"
                + "</ul>"
                + "<h2>Log Management operations<h2>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/GetLog?queueId={{=QueueId}}\">GetLog</a></li>"
                + "<li><a href=\"{{=PathToController}}/ClearLog?queueId={{=QueueId}}\">ClearLog</a></li>"
                + "<li><a href=\"{{=PathToController}}/ClearAllLog?queueId={{=QueueId}}\">ClearAllLog</a></li>"
                + "</ul>"
                + "<h2>Counter Management operations<h2>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/GetCounter?queueId={{=QueueId}}\">GetCounter</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetPrintCount?queueId={{=QueueId}}\">GetPrintCount</a></li>"
                + "</ul>"
                + "<h2>Device Management operations<h2>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/GetDeviceStatus?queueId={{=QueueId}}\">GetDeviceStatus</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetApplicationEnvironmentSetting?queueId={{=QueueId}}\">GetApplicationEnvironmentSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetApplicationEnvironmentSetting?queueId={{=QueueId}}\">SetApplicationEnvironmentSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetSecuritySetting?queueId={{=QueueId}}\">GetSecuritySetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetSecuritySetting?queueId={{=QueueId}}\">SetSecuritySetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetMDSSecuritySetting?queueId={{=QueueId}}\">SetSecuritySettingMDS</a></li>"
                + "<li><a href=\"{{=PathToController}}/LockScreen?queueId={{=QueueId}}\">LockScreen</a></li>"
                + "<li><a href=\"{{=PathToController}}/ReleaseScreen?queueId={{=QueueId}}\">ReleaseScreen</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetNetworkSetting?queueId={{=QueueId}}\">GetNetworkSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetNetworkSetting?queueId={{=QueueId}}\">SetNetworkSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetSupportVersion?queueId={{=QueueId}}&version=V3.0\">SetSupportVersion</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetEnergySaveSetting?queueId={{=QueueId}}\">GetEnergySaveSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetEnergySaveSetting?queueId={{=QueueId}}\">SetEnergySaveSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetMDSSetting?queueId={{=QueueId}}\">GetMDSSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetMDSSetting?queueId={{=QueueId}}\">SetMDSSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetAllStandardSoftwareInfo?queueId={{=QueueId}}\">GetAllStandardSoftwareInfo</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetComponentInfo?queueId={{=QueueId}}\">GetComponentInfo</a></li>"
                + "<li><a href=\"{{=PathToController}}/DeviceConfigurationCheckStatus?queueId={{=QueueId}}\">DeviceConfigurationCheckStatus</a></li>"
                + "<li><a href=\"{{=PathToController}}/DeviceConfigurationInstallApplication?queueId={{=QueueId}}\">DeviceConfigurationInstallApplication</a></li>"
                + "<li><a href=\"{{=PathToController}}/DeviceConfigurationUninstallApplication?queueId={{=QueueId}}\">DeviceConfigurationUninstallApplication</a></li>"
                + "<li><a href=\"{{=PathToController}}/DetectOpenPlatformVersion?queueId={{=QueueId}}\">DetectOpenPlatformVersion</a></li>"
                + "</ul>"
                + "<h2>User Management operations<h2>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/GetUserList?queueId={{=QueueId}}\">GetUserList</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetUserInfo?queueId={{=QueueId}}\">GetUserInfo</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetGroupList?queueId={{=QueueId}}\">GetGroupList</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetGroup?queueId={{=QueueId}}\">GetGroup</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetGroupUserList?queueId={{=QueueId}}\">GetGroupUserList</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetAllQuota?queueId={{=QueueId}}\">GetAllQuota</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetAllQuota?queueId={{=QueueId}}\">SetAllQuota</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetQuotaManagementSetting?queueId={{=QueueId}}\">GetQuotaManagementSetting</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetRole?queueId={{=QueueId}}\">GetRole</a></li>"
                + "<li><a href=\"{{=PathToController}}/SetRole?queueId={{=QueueId}}\">SetRole</a></li>"
                + "<li><a href=\"{{=PathToController}}/CreateRole?queueId={{=QueueId}}\">CreateRole</a></li>"
                + "<li><a href=\"{{=PathToController}}/DeleteRole?queueId={{=QueueId}}\">DeleteRole</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetRoleNames?queueId={{=QueueId}}\">GetRoleNames</a></li>"
                + "<li><a href=\"{{=PathToController}}/ExportRoleInfoFile?queueId={{=QueueId}}\">ExportRoleInfoFile</a></li>"
                + "<li><a href=\"{{=PathToController}}/ImportRoleInfoFile?queueId={{=QueueId}}\">ImportRoleInfoFile</a></li>"
                + "</ul>"
                + "<h2>Workflow Management operations<h2>"
                + "<ul>"
                + "<li><a href=\"{{=PathToController}}/GetAllWorkflows?queueId={{=QueueId}}\">GetAllWorkflows</a></li>"
                + "<li><a href=\"{{=PathToController}}/EndWorkflow?queueId={{=QueueId}}\">EndWorkflow</a></li>"
                + "<li><a href=\"{{=PathToController}}/GetWorkflow?queueId={{=QueueId}}\">GetWorkflow</a></li>"
                + "<li><a href=\"{{=PathToController}}/ResumeWorkflow?queueId={{=QueueId}}\">ResumeWorkflow</a></li>"
                + "<li><a href=\"{{=PathToController}}/SuspendWorkflow?queueId={{=QueueId}}\">SuspendWorkflow</a></li>"
                + "</ul>",
                new { QueueId = QueueId, CommandDate = commandDate, PathToController = humanUrl });

            // The formatted string is returned as the response body with a text/html content type.
            return base.Content(htmlContent, "text/html");
        }

        #region  Authentication Operations

        /// <summary>
        /// Sends a Logout command to the printer
        /// </summary>
        [HttpGet]
        public async Task<DspResult> Logout()
        {
            // Same timestamp format as the Methods index page, shown in the result heading.
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // Single-status page template. CommandName, CommandDate and StatusResult come from
            // whichever model is chosen below.
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
                            + "<h2>{{=StatusResult}}</h2>";

            // Assigned in exactly one of the two branches below before it is formatted.
            object model = null;

            // SendSoapCommand hands osmb and t to the lambda, which calls Logout on osmb with t.
            // The session's logger and the request's cancellation token are passed alongside.
            var response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.Logout(t), this.Cancellation);

            // Succeed requires both a result and no failure flag. A response with no result, or
            // one with a result that is also marked failed, reports Failed.
            if (response.HasResult && !response.HasFailed)
            {
                // Both models share the same property names, so one template serves either
                // outcome.
                model = new { CommandName = "Logout", CommandDate = commandDate, StatusResult = "Succeed" };
            }
            else
            {
                model = new { CommandName = "Logout", CommandDate = commandDate, StatusResult = "Failed" };
            }

            // Placeholders in the template are matched to the model's property names.
            var htmlContent = HenriFormatter.Format(henriFormat, model);

            return base.Content(htmlContent, "text/html");
        }

        /// <summary>
        /// Clear the Soap Token held by the session
        /// </summary>
        [HttpGet]
        public async Task<DspResult> ClearSoapToken()
        {
            // Acts on the session's OpenPlatformDevice directly rather than through
            // SendSoapCommand. The reply below is the same whatever this call does.
            WesSession.OpenPlatformDevice.ClearSoapToken();

            // Fixed confirmation text, returned with a text/html content type like the other
            // actions.
            return base.Content("No more Soap Token on session", "text/html");
        }

        #endregion

        #region Notification Operations

        /// <summary>
        /// Subscribes the device to four user events, LogIn, LogOut, AuthenticationError and
        /// CardReading. It sends one SubscribeUserEvent command per event and reports each outcome
        /// on its own line.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> SubscribeUserEvent()
        {
            // Timestamp for the result heading, taken before any command is sent.
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // Four status lines, one per subscription, in the same order as the commands below.
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
                            + "<h2>for LogIn Request: {{=LogInStatusResult}}</h2>"
                            + "<h2>for LogOut Request: {{=LogOutStatusResult}}</h2>"
                            + "<h2>for AuthenticationError Request: {{=AuthenticationErrorStatusResult}}</h2>"
                            + "<h2>for CardReading Request: {{=CardStatusResult}}</h2>";
            // Every subscription targets the same callback: the OPEvtCtrlWithId action of
            // ToshibaV1UserEventDispatch, with this queue's id as a route value. Only the event
            // list differs, holding one event name each.
            var logInSubscription = new EventListSubscriptionInfo<UserEventNames>(
                    this.ActionUrl("ToshibaV1UserEventDispatch", "OPEvtCtrlWithId", new { queueId = this.QueueId }),
                    new[] { UserEventNames.LogIn });
            var logOutSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   this.ActionUrl("ToshibaV1UserEventDispatch", "OPEvtCtrlWithId", new { queueId = this.QueueId }),
                   new[] { UserEventNames.LogOut });
            var authenticationErrorSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   this.ActionUrl("ToshibaV1UserEventDispatch", "OPEvtCtrlWithId", new { queueId = this.QueueId }),
                   new[] { UserEventNames.AuthenticationError });

            // CardReading gets its own subscription here and in UnsubscribeUserEvent, but not in
            // RenewUserEventSubscription.
            var cardSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   this.ActionUrl("ToshibaV1UserEventDispatch", "OPEvtCtrlWithId", new { queueId = this.QueueId }),
                   new[] { UserEventNames.CardReading });

            // Commands are sent one after another, each awaited before the next. The response
            // variable is reused, so each status string must be taken right after its own call; a
            // Failed result does not skip the remaining subscriptions.
            var response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeUserEvent(t, logInSubscription), this.Cancellation);
            
            // Same Succeed rule as Logout: a result must be present and not flagged as failed.
            var logInStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeUserEvent(t, logOutSubscription), this.Cancellation);
            var logOutStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeUserEvent(t, authenticationErrorSubscription), this.Cancellation);
            var authenticationErrorStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            // Last of the four requests. Its outcome fills the CardReading line.
            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeUserEvent(t, cardSubscription), this.Cancellation);
            var cardStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";


            // Property names match the template placeholders one for one.
            var result = new
            {
                CommandName = "SubscribeUserEvent",
                CommandDate = commandDate,
                LogInStatusResult = logInStatusResult,
                LogOutStatusResult = logOutStatusResult,
                AuthenticationErrorStatusResult = authenticationErrorStatusResult,
                CardStatusResult = cardStatusResult,
            };

            // Renders all four outcomes into a single page.
            var htmlContent = HenriFormatter.Format(henriFormat, result);

            // Partial failure still returns a normal HTML page; the individual lines show which
            // subscriptions failed.
            return base.Content(htmlContent, "text/html");
        }

        /// <summary>
        /// Renews the LogIn, LogOut and AuthenticationError subscriptions with the same callback
        /// URL that SubscribeUserEvent builds. There is no CardReading renewal here, so the page
        /// shows three results.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> RenewUserEventSubscription()
        {
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // Three status lines, matching the three renewals below.
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
                            + "<h2>for LogIn Request: {{=LogInStatusResult}}</h2>"
                            + "<h2>for LogOut Request: {{=LogOutStatusResult}}</h2>"
                            + "<h2>for AuthenticationError Request: {{=AuthenticationErrorStatusResult}}</h2>";

            // Callback and event lists are rebuilt exactly as in SubscribeUserEvent, one event per
            // subscription.
            var logInSubscription = new EventListSubscriptionInfo<UserEventNames>(
                    this.ActionUrl("ToshibaV1UserEventDispatch", "OPEvtCtrlWithId", new { queueId = this.QueueId }),
                    new[] { UserEventNames.LogIn });
            var logOutSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   this.ActionUrl("ToshibaV1UserEventDispatch", "OPEvtCtrlWithId", new { queueId = this.QueueId }),
                   new[] { UserEventNames.LogOut });
            var authenticationErrorSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   this.ActionUrl("ToshibaV1UserEventDispatch", "OPEvtCtrlWithId", new { queueId = this.QueueId }),
                   new[] { UserEventNames.AuthenticationError });


            // Renewals run sequentially, each awaited. The reused response is read for its status
            // before the next call overwrites it.
            var response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewUserEventSubscription(t, logInSubscription), this.Cancellation);
            var logInStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewUserEventSubscription(t, logOutSubscription), this.Cancellation);
            var logOutStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewUserEventSubscription(t, authenticationErrorSubscription), this.Cancellation);
            var authenticationErrorStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            // Has no CardStatusResult property, matching the three-line template above.
            var result = new
            {
                CommandName = "RenewUserEventSubscription",
                CommandDate = commandDate,
                LogInStatusResult = logInStatusResult,
                LogOutStatusResult = logOutStatusResult,
                AuthenticationErrorStatusResult = authenticationErrorStatusResult
            };

            // Formats the three outcomes into the page.
            var htmlContent = HenriFormatter.Format(henriFormat, result);

            // Returned as text/html regardless of how many renewals failed.
            return base.Content(htmlContent, "text/html");
        }

        /// <summary>
        /// Removes the four user-event subscriptions, one event at a time. Each callback URL is
        /// assembled from the instance's server address, a port and the listener's action path.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> UnsubscribeUserEvent()
        {
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // Four status lines, in the order the unsubscribe commands are sent.
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
                            + "<h2>for LogIn Request: {{=LogInStatusResult}}</h2>"
                            + "<h2>for LogOut Request: {{=LogOutStatusResult}}</h2>"
                            + "<h2>for AuthenticationError Request: {{=AuthenticationErrorStatusResult}}</h2>"
                            + "<h2>for CardReading Request: {{=CardStatusResult}}</h2>";
            // The listener depends on the session type: an OpenPlatformSessionHandlerToshiba
            // session gets ToshibaV1UserEventDispatch, and any other session gets
            // OkiV1UserEventDispatch.
            string eventListenerName = WesSession is OpenPlatformSessionHandlerToshiba 
                                     ? "ToshibaV1UserEventDispatch" : "OkiV1UserEventDispatch";
            // Host part of the callback URL, taken from the session's WES instance.
            var serverAddress = this.WesSession.WesInstance.ServerAddress;
            // Takes the public port of the first non-secure HTTP endpoint, falling back to 5754
            // when no such endpoint exists. For example, endpoints [secure 443, plain with public
            // port 8080] give 8080.
            var port = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => !ep.Secure)?.PublicPort
                    ?? 5754;

            // KTL.FormatHttpUrl receives the server address, false, the port and the action path.
            // The listener name is passed to ActionUrl both as the controller and as an extra
            // route value next to queueId.
            var logInSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   KTL.FormatHttpUrl(serverAddress, false, port, this.ActionUrl(eventListenerName, "OPEvtCtrlWithId", new { queueId = this.QueueId, eventListenerName })),
                   new[] { UserEventNames.LogIn });
            
            var logOutSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   KTL.FormatHttpUrl(serverAddress, false, port, this.ActionUrl(eventListenerName, "OPEvtCtrlWithId", new { queueId = this.QueueId, eventListenerName })),
                   new[] { UserEventNames.LogOut });
            
            var authenticationErrorSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   KTL.FormatHttpUrl(serverAddress, false, port, this.ActionUrl(eventListenerName, "OPEvtCtrlWithId", new { queueId = this.QueueId, eventListenerName })),
                   new[] { UserEventNames.AuthenticationError });

            // Built the same way as the three above; only the event name differs.
            var cardSubscription = new EventListSubscriptionInfo<UserEventNames>(
                   KTL.FormatHttpUrl(serverAddress, false, port, this.ActionUrl(eventListenerName, "OPEvtCtrlWithId", new { queueId = this.QueueId, eventListenerName })),
                   new[] { UserEventNames.CardReading });

            // Each unsubscribe is awaited in turn and scored on its own, so one Failed line does
            // not stop the others from being sent.
            var response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeUserEvent(t, logInSubscription), this.Cancellation);
            var logInStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeUserEvent(t, logOutSubscription), this.Cancellation);
            var logOutStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeUserEvent(t, authenticationErrorSubscription), this.Cancellation);
            var authenticationErrorStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";

            // Last request. Its outcome fills the CardReading line.
            response = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeUserEvent(t, cardSubscription), this.Cancellation);
            var cardStatusResult = (response.HasResult && !response.HasFailed) ? "Succeed" : "Failed";


            // Property names line up with the four placeholders in the template.
            var result = new
            {
                CommandName = "UnsubscribeUserEvent",
                CommandDate = commandDate,
                LogInStatusResult = logInStatusResult,
                LogOutStatusResult = logOutStatusResult,
                AuthenticationErrorStatusResult = authenticationErrorStatusResult,
                CardStatusResult = cardStatusResult
            };

            // Renders the four outcomes into a single page.
            var htmlContent = HenriFormatter.Format(henriFormat, result);

            // Returned as text/html even when some or all of the unsubscribes failed.
            return base.Content(htmlContent, "text/html");
        }
        #endregion
    }
        #endregion
}
