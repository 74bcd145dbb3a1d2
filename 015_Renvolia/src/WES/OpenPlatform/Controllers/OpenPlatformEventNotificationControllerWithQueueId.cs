using System.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	/// <summary>
	/// Wildcard route: the queue id arrives as the last URL segment after the action name.
	/// </summary>
	[WebService("~/2.1/EventNotification/*", false)]
	public class OpenPlatformEventNotificationControllerWithQueueId : OpenPlatformEventNotificationController
	{
		public OpenPlatformEventNotificationControllerWithQueueId(WatchdocContext watchdoc)
			: base(watchdoc)
		{

		}

		//required to pass the parameters to the controller without triggering WebCompiler errors due to the removal of the parameter from the method declaration;
		//Defined in the controller but it should anyway be the first thing to happen before anything else
		protected override DspResult OnBeforeAction(object[] args)
		{
			var clientIp = Request.RemoteAddress;
			var isLocal = Request.IsLocal;
			string queueId = null;
			// With the template {action}/{queueId}, args[0] is the action and args[1] is the queue
			// id.
			if (args != null && args.Length > 1)
			{
				queueId = (string)args[1];
			}
			// A missing or empty route value falls back to the "queueId" request parameter, so
			// both URL forms resolve a queue.
			if (string.IsNullOrEmpty(queueId))
			{
				queueId = Request.Params.AsString("queueId");
			}
			// This blocks until the session is resolved, so WesSession is set before any dispatch
			// method below reads it.
			WesSession = OpenPlatformHelper.GetSessionHandler(Watchdoc, clientIp, isLocal, queueId, Cancellation).GetAwaiter().GetResult();
            //The default original Oki UserEvent Notification SOAP URL is not defined with a controller; therefore, the standard dumper of WesSessionHandler refuses to dump the request;
            //We force it to dump any subsequent requests (meaning any Userevent notification post request to the Oki)
            WesSession.Logger.DumpSoapRequest(WesTraceLevel.API, Request, false, InstanceType.ServerApi);
			return null;
		}

		/// <summary>
		/// The Oki and Toshiba variants differ only by SoapAction and share one base dispatch. The
		/// queueId route segment feeds OnBeforeAction.
		/// </summary>
		[WebMethod(RequestName = "event:userEventNotification", SoapAction = "http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventService/userEventNotification", RouteOnSoapAction = false, Template = "~/2.1/EventNotification/{action}/{queueId}")]
		public override Task<DspResult> OkiV1UserEventDispatch()
		{
			return this.UserEventDispatch(Cancellation);
		}

		[WebMethod(RequestName = "event:userEventNotification", SoapAction = "http://www.toshibatec.co.jp/e-STUDIO/EventService/userEventNotification", RouteOnSoapAction = false, Template = "~/2.1/EventNotification/{action}/{queueId}")]
		public override Task<DspResult> ToshibaV1UserEventDispatch()
		{
			return this.UserEventDispatch(Cancellation);
		}

		[WebMethod(RequestName = "event:deviceEventNotification", SoapAction = "http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventService/deviceEventNotification", RouteOnSoapAction = false, Template = "~/2.1/EventNotification/{action}/{queueId}")]
		public override DspResult OkiV1DeviceEventDispatch()
		{
			return this.DeviceEventDispatch();
		}

		[WebMethod(RequestName = "event:deviceEventNotification", SoapAction = "http://www.toshibatec.co.jp/e-STUDIO/EventService/deviceEventNotification", RouteOnSoapAction = false, Template = "~/2.1/EventNotification/{action}/{queueId}")]
		public override DspResult ToshibaV1DeviceEventDispatch()
		{
			return this.DeviceEventDispatch();
		}

		[WebMethod(RequestName = "event:workflowEventNotification", SoapAction = "http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventService/workflowEventNotification", RouteOnSoapAction = false, Template = "~/2.1/EventNotification/{action}/{queueId}")]
		public override Task<DspResult> OkiV1WorkflowEventDispatch()
		{
			return this.WorkflowEventDispatch();
		}

		[WebMethod(RequestName = "event:workflowEventNotification", SoapAction = "http://www.toshibatec.co.jp/e-STUDIO/EventService/workflowEventNotification", RouteOnSoapAction = false, Template = "~/2.1/EventNotification/{action}/{queueId}")]
		public override Task<DspResult> ToshibaV1WorkflowEventDispatch()
		{
			return this.WorkflowEventDispatch();
		}
	}
}
