/*
 * Receives SOAP user-event notifications from printing devices and sends each one to a handler for
 * login, logout, authentication error or card reading. Before each action, OnBeforeAction resolves
 * a per-request session from the caller's address and optional queueId and logs the incoming
 * request. After the action, OnAfterAction logs the response. The Instance, QueueId and UserToken
 * properties all read from that session.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Instances;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Watchdoc.HAL;
using Renvolia.Diagnostics;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformEventNotificationController : SoapWebService
    {
        /// <summary>
        /// Assigned on every request in OnBeforeAction, so actions can rely on it. The properties
        /// below return null while it is unset.
        /// </summary>
        protected OpenPlatformSessionHandler WesSession { get; set; }

        protected Renvolia.Watchdoc.SpoolMonitor.WatchdocContext Watchdoc { get; }

        protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

        protected WesInstance Instance => this.WesSession?.WesInstance;

        protected string QueueId => this.WesSession?.QueueId;

        protected Token UserToken => this.WesSession?.UserToken;

        /// <summary>Horloge temps réel</summary>
        public NodaTime.IClock Clock { get; } = NodaTime.SystemClock.Instance;

        private int m_isProcessingCard = 0;

        /// <summary>
        /// Rejects a null context through the contract check before storing it.
        /// </summary>
        public OpenPlatformEventNotificationController(Renvolia.Watchdoc.SpoolMonitor.WatchdocContext watchdoc)
        {
            Contract.NotNull(watchdoc, nameof(watchdoc));
            this.Watchdoc = watchdoc;
        }

        protected override DspResult OnBeforeAction(object[] args)
        {

            string remoteAddress = this.Request.RemoteAddress;
            bool isLocal = this.Request.IsLocal;

            string queueId = Request.Params.AsString("queueId");
            // OnBeforeAction returns a plain DspResult rather than a Task, so the asynchronous
            // session lookup is awaited by blocking here. The queueId parameter may be missing
            // from the request.
            WesSession = OpenPlatformHelper.GetSessionHandler(Watchdoc, remoteAddress, isLocal, queueId, this.Cancellation).GetAwaiter().GetResult();

            // The request is dumped before any action runs. This reads the session's logger
            // directly.
            WesSession.Logger.DumpSoapRequest(WesTraceLevel.API, this.Request, false, InstanceType.OpenPlatform);

            if (Sioux.IsInfo)
                Sioux.Info($"Received request from[{remoteAddress}] without queueId... could cause problem if DHCP is enabled...");

            return null;
        }

        protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
        {
            // The response is logged only when a session was resolved and the action produced a
            // result. The base handling runs in every case.
            if (WesSession != null && result != null)
            {
                WesSession.Logger.DumpDspResponse(WesTraceLevel.API, result, this.Response);
            }

            return base.OnAfterAction(result, wasAborted);
        }

        /// <summary>
        /// Both vendor SOAP actions share one request name and send the call to the same
        /// dispatcher.
        /// </summary>
        [WebMethod(RequestName = "event:userEventNotification", SoapAction = "http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventService/userEventNotification", RouteOnSoapAction = false)]
        public virtual Task<DspResult> OkiV1UserEventDispatch()
        {
            return UserEventDispatch(Cancellation);
        }

        [WebMethod(RequestName = "event:userEventNotification", SoapAction = "http://www.toshibatec.co.jp/e-STUDIO/EventService/userEventNotification", RouteOnSoapAction = false)]
        public virtual Task<DspResult> ToshibaV1UserEventDispatch()
        {
            return UserEventDispatch(Cancellation);
        }

        protected Task<DspResult> UserEventDispatch(CancellationToken ct)
        {
            string userEventNameString = null;

            // The first delegate builds an event label: "Unknown" when the name is empty, the bare
            // name when there is no access type, otherwise both joined by a colon, so Name "LogIn"
            // with AccessType "Card" gives "LogIn:Card". The second delegate picks the device ID
            // out of the message.
            CommonChecksAndNotify(sm =>
            {
                userEventNameString = this.SoapRequest.Method.UserEvent.Name;
                if (string.IsNullOrEmpty(userEventNameString))
                    return "Unknown";

                string accessType = this.SoapRequest.Method.UserEvent.AccessType;
                if (string.IsNullOrEmpty(accessType))
                    return userEventNameString;

                return userEventNameString + ":" + accessType;
            }, sm => sm.Method.UserEvent.DeviceID);
            // The name is read again here so it is set even if the delegate above was never
            // called.
            userEventNameString = this.SoapRequest.Method.UserEvent.Name;

            if (Sioux.IsVerbose)
                Sioux.Verbose($"UserEvent Notification received: user event name is {userEventNameString ?? "<null>"}");

            // Names that fail to parse, and parsed events that have no case below, are both
            // acknowledged with Success and no further handling.
            if (OpenPlatformSoapMessageBuilder.TryParse(userEventNameString, out UserEventNames userEvent))
            {
                switch (userEvent)
                {
                    // LogIn and AuthenticationError return results directly, so they are wrapped
                    // in completed tasks. Only LogOut receives the cancellation token.
                    case UserEventNames.LogIn: return Task.FromResult(LogIn());
                    case UserEventNames.LogOut: return LogOut(ct);
                    case UserEventNames.AuthenticationError: return Task.FromResult(AuthenticationError());
                    case UserEventNames.CardReading: return CardReading();
                    default:
                        if (Sioux.IsVerbose)
                            Sioux.Verbose($"UserEvent Notification received but not dispatched: user event name was {userEventNameString ?? "<null>"}");
                        
                        return Task.FromResult<DspResult>(DspResult.Success);
                }
            }

            return Task.FromResult<DspResult>(DspResult.Success);
        }
    }
}
