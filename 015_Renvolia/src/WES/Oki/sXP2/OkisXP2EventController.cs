using System;
using System.Threading.Tasks;

using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Web.Soap;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.SpoolMonitor;

using System.Xml;

namespace Renvolia.WES.Oki.sXP2
{
    /// <summary>
	/// Oki Controller for asynchronous calls from the devices to WES
	/// Inherits <see cref="SoapWebService" />.
    /// </summary>
    [WebService("~/2.0/EventNotification/*", false)]
    public class OkisXP2EventController : SoapWebService
    {
		#region Private/Protected

        /// <summary>Sioux category for this class</summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", "OkisXP2EventController");

		/// <summary>Custom Namespaces used for the SOAP requests/results</summary>
    	private static readonly XmlNamespaceManager NS = CreateNamespaceManager();

		/// <summary>
		/// Trace level passed to every SOAP request and response dump made by this controller.
		/// </summary>
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		/// <summary>
		/// Per-request values, set in OnBeforeAction and only used for lookup and log text.
		/// </summary>
		private string m_deviceIP;
		private string m_queueId;
		#endregion

		#region Public Properties...

		/// <summary>
        /// OkiSession Object that contains specific infos for Oki Devices...
        /// </summary>
        protected OkisXP2SessionHandler OkiSession { get; set; }

		#endregion
        /// <summary>Object that contains environment informations (config, scheduler, smartqueue, etc...) used by this WES service</summary>
		protected WatchdocContext Watchdoc { get;  }

		/// <summary>Internal function private to this class only</summary>
		private static XmlNamespaceManager CreateNamespaceManager()
        {
            // Namespace table shared by every XPath lookup in this controller. It is built once,
            // in the static field initializer.
            var nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("sxp", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement");
            return nsmgr;
        }
		/// <summary>
		/// Constructor for this class
		/// </summary>
		/// <param name="watchdoc">Main watchdoc object</param>
		/// <exception cref="System.ArgumentNullException"> Thrown when the watchdoc object is null</exception>
        public OkisXP2EventController(WatchdocContext watchdoc)
        {
            // Throws ArgumentNullException when watchdoc is null, so Watchdoc is non-null for the
            // life of the controller.
            Contract.NotNull(watchdoc, nameof(watchdoc));
            this.Watchdoc = watchdoc;
        }

		/// <summary>
		/// Runs before each SOAP method below. Every handler reads OkiSession.QueueId without a
		/// null check, so they all rely on this step assigning OkiSession from the caller's IP and
		/// queue id.
		/// </summary>
		protected override DspResult OnBeforeAction(object[] args)
		{
			m_deviceIP = this.Request.RemoteAddress;
			m_queueId = this.Request.Params.AsString("queueId");

			// OnBeforeAction returns a plain DspResult, so the session lookup is awaited by
			// blocking. GetAwaiter().GetResult() rethrows the original exception rather than
			// wrapping it in an AggregateException.
			var okiSession = OkisXP2Helper.GetSessionHandler(this.Watchdoc, m_deviceIP, m_queueId, null, this.Cancellation)
											.GetAwaiter()
				.GetResult();
			OkiSession = okiSession;

			// The request is logged before the action runs, with sensitive data left out of the
			// dump.
			OkiSession.Logger.DumpSoapRequest(TRACE_LEVEL, this.Request, couldBeAuthRequest: true, type: InstanceType.HAL);

			return null;
		}

		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			// OkiSession is null when the session lookup in OnBeforeAction threw before assigning
			// it, and result can be null. Either way the response dump is skipped, but the base
			// call still runs.
			if (OkiSession != null && result != null)
			{
				OkiSession.Logger.DumpDspResponse(TRACE_LEVEL, result, Response);
			}
			return base.OnAfterAction(result, wasAborted);
		}

		#region Soap Calls

		/// <summary>
		/// Function to manage the Workflow Event Call from Devices(that signals the end of a job...)
		/// Not used yet !
		/// </summary>
		/// <returns>Soap Request Success</returns>
        [WebMethod(RequestName = "WorkflowCompletionEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/WorkflowCompletionEvent", RouteOnSoapAction = false)]
        public DspResult WorkflowEvent()
        {
            if (Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request WorkflowEvent from[" + m_deviceIP + "]");
            }
            // reply with success, although action is not always implemented.
            return DspResult.Success;
        }

		/// <summary>
		/// Function to manage the Subscription end Event Call from Devices
		/// </summary>
		/// <returns>Soap Request Success</returns>
		[WebMethod(RequestName = "SubscriptionEndEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/SubscriptionEndEvent", RouteOnSoapAction = false)]
        public async Task<DspResult> SubscriptionEndEvent()
        {
            // Infos
            if (Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request SubscriptionEndEvent");
            }

            // If no methodNode
            if (SoapRequest.MethodNode == null)
            {
                // Errors
                if (Sioux.IsError)
                {
                    Sioux.Error("Queue[" + OkiSession.QueueId + "] request SubscriptionEndEvent received has no method node");    
                }
                
                // Exit
                return DspResult.Success;
            }

            // The device has ended its event subscription. Subscribing again is what keeps device
            // events arriving on this controller.
            await OkiSession.EventSubscriptionManager.Subscribe(OkiSession, Cancellation);

            return DspResult.Success; 
        }

		/// <summary>
		/// Function to manage the Device Status Event Call from Devices
		/// Not used yet !
		/// </summary>
		/// <returns>Soap Request Success</returns>
		[WebMethod(RequestName = "DeviceStatusEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/DeviceStatusEvent", Template = "~/2.0/EventNotification/{queueId}", RouteOnSoapAction = false)]
        public DspResult DeviceStatusEvent()
        {
            if (Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request DeviceStatusEvent from[" + m_deviceIP + "]");
            }
            return DspResult.Success;
        }

		/// <summary>
		/// Function to manage the Session State Change Event Call from Devices(when a session with a useraccount ends)
		/// </summary>
		/// <returns>Soap Request Success</returns>
		[WebMethod(RequestName = "SessionStateChangeEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/SessionStateChangeEvent", Template = "~/2.0/EventNotification/{queueId}", RouteOnSoapAction = false)]
        public async Task<DspResult> SessionStateChangeEvent()
        {
            if (Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request SessionStateChangeEvent from[" + m_deviceIP + "]");
            }

            // If no methodNode
            if (SoapRequest.MethodNode == null)
            {
                // Errors
                if (Sioux.IsError)
                {
                    Sioux.Error("Queue[" + OkiSession.QueueId + "] request SessionStateChangeEvent received has no method node");
                }
                
                // Exit
                return DspResult.NoContent;
            }

            // Both fields are read under the first child of the method node. The "sxp" prefix only
            // resolves because CreateNamespaceManager registers it in NS.
            XmlNode sessionId = SoapRequest.MethodNode.FirstChild.SelectSingleNode("sxp:sessionId", NS);
            XmlNode state     = SoapRequest.MethodNode.FirstChild.SelectSingleNode("sxp:state", NS);
            // A missing sessionId or state is logged but still answered with Success. In contrast,
            // a missing method node in this handler returns NoContent.
            if(sessionId == null || state == null)
            {
                if (Sioux.IsError)
                {
                    Sioux.Error("Queue[" + OkiSession.QueueId + "] user element not found");
                }
                return DspResult.Success;
            }

            string sId    = sessionId.InnerText;
            string sState = state.InnerText;

            // Only the exact, case-sensitive state "Disconnecting" removes the local device user,
            // and the session id "admin" is never removed.
            if (sId != "admin" && sState == "Disconnecting")
            {
                // Stop everything and delete Session
                await OkiSession.SoapProcessor.DeleteLocalUser(sId,Cancellation);
            }

            return DspResult.Success;
        }

		/// <summary>
		/// Function to manage the Service Avaialable Event Call from Devices(when a user logout...)
		/// </summary>
		/// <returns>Soap Request Success</returns>
		[WebMethod(RequestName = "ServiceAvailableEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/ServiceAvailableEvent", Template = "~/2.0/EventNotification/{queueId}", RouteOnSoapAction = false)]
        public DspResult ServiceAvailableEvent()
        {
            if (Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request ServiceAvailableEvent from[" + m_deviceIP + "]");
            }
            return DspResult.Success;
        }

		/// <summary>
		/// Function to manage the Synchronized Session Event Call from Devices
		/// Not used yet !
		/// </summary>
		/// <returns>Soap Request Success</returns>
		[WebMethod(RequestName = "SynchronizedSessionEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/SynchronizedSessionEvent", Template = "~/2.0/EventNotification/{queueId}", RouteOnSoapAction = false)]
        public DspResult SynchronizedSessionEvent()
        {
            if (Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request SynchronizedSessionEvent from[" + m_deviceIP + "]");
            }
            return DspResult.Success;
        }

		/// <summary>
		/// Function to manage the Screen Lock Request Event Call from Devices(when the device panel screen is locked)
		/// </summary>
		/// <returns>Soap Request Success</returns>
		[WebMethod(RequestName = "ScreenLockRequestEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/WorkflowCompletionEvent", Template = "~/2.0/EventNotification/{queueId}", RouteOnSoapAction = false)]
        public async Task<DspResult> ScreenLockRequestEvent()
        {
            if (Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request ScreenLockRequestEvent");
            }

            // If no methodNode
            if (SoapRequest.MethodNode == null)
            {
                // Errors
                if (Sioux.IsError)
                {
                    Sioux.Error("Queue[" + OkiSession.QueueId + "] request ScreenLockRequestEvent has no method node");
                }
                
                // Exit
                return DspResult.Success;
            }
            
            SoapRequest reply;
            // Order matters here. The screen is locked first, and the user is marked logged out
            // only if the lock succeeded. A failed lock still replies Success without attempting
            // the logout. Only a failed logout replies BadRequest.
            reply = await OkiSession.SoapProcessor.LockPanelScreen(Cancellation);

            if (reply.HasFailed || !reply.HasResult)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Queue[" + OkiSession.QueueId + "] could not lock device screen...");
                }
                return DspResult.Success;
            }

            reply = await OkiSession.SoapProcessor.SetLoggedOutUser(Cancellation); 

            if (reply.HasFailed || !reply.HasResult)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("Queue[" + OkiSession.QueueId + "] could not logout user...");
                }
                return DspResult.BadRequest;
            }

            return DspResult.Success; 
        }

		/// <summary>
		/// Function to manage the Screen State Change Event Call from Devices(when a user logs out...)
		/// </summary>
		/// <returns>Soap Request Success</returns>
		[WebMethod(RequestName = "ScreenStateChangeEvent", SoapAction = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement/EventNotification/WorkflowCompletionEvent", Template = "~/2.0/EventNotification/{queueId}", RouteOnSoapAction = false)]
        public DspResult ScreenStateChangeEvent()
        {
            if(Sioux.IsInfo)
            {
                Sioux.Info("Queue[" + OkiSession.QueueId + "] received request ScreenStateChangeEvent from[" + m_deviceIP + "]");
            }

            return DspResult.Success;
        }
		#endregion

	}
}
