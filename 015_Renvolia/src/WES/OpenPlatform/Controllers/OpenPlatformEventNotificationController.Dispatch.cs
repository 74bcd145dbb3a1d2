/*
 * Routes incoming SOAP event notifications to handlers by event name. Device events and workflow
 * events each pass the request to CommonChecksAndNotify with two selectors, one for the event name
 * and one for the device ID. The name is then parsed into an enum, and a switch sends it to a
 * handler. Names that fail to parse, or have no case, return MethodNotAllowed. Two workflow entry
 * points for different SOAP actions share one dispatcher.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformEventNotificationController : SoapWebService
	{

		#region device event

		protected DspResult DeviceEventDispatch()
		{
			string deviceEventNameString = null;
			// The name selector returns "Unknown" in place of a null or empty name, and the device
			// ID is cast to string.
			this.CommonChecksAndNotify(
				(sm) =>
				{
					deviceEventNameString = SoapRequest.Method.DeviceEvent.Name;
					return String.IsNullOrEmpty(deviceEventNameString) ? "Unknown" : deviceEventNameString;
				},
				(sm) => (string)sm.Method.DeviceEvent.DeviceID
			);
			// The name is read again here because the lambda only sets it if CommonChecksAndNotify
			// actually calls the selector.
			deviceEventNameString = SoapRequest.Method.DeviceEvent.Name;

			if (Sioux.IsVerbose) Sioux.Verbose("DeviceEvent Notification received: device event name is " + (deviceEventNameString ?? "<null>"));
			DeviceEventNames deviceEventName;
			// Empty or null names are rejected before TryParse, so for example "" returns
			// MethodNotAllowed without a parse attempt.
			if (String.IsNullOrEmpty(deviceEventNameString) || !SoapManagement.OpenPlatformSoapMessageBuilder.TryParse(deviceEventNameString, out deviceEventName))
			{
				return DspResult.MethodNotAllowed;
			}
			switch (deviceEventName)
			{
				case DeviceEventNames.PowerStatus:
					return PowerStatus();
				default:
					if (Sioux.IsVerbose) Sioux.Verbose("DeviceEvent Notification received but not dispatched: device event name was " + (deviceEventNameString ?? "<null>"));
					return DspResult.MethodNotAllowed;
			}
		}
		/// <summary>
		/// Only logs the device ID and power status from the request and reports Success; nothing
		/// is stored or forwarded.
		/// </summary>
		private DspResult PowerStatus()
		{
			string m_deviceIDString = SoapRequest.Method.DeviceEvent.DeviceID;
			string m_powerStatusString = SoapRequest.Method.DeviceEvent.PowerStatus;

			if (Sioux.IsVerbose) Sioux.Verbose("PowerStatus occured with parameters: DeviceID='" + m_deviceIDString + "' / PowerStatus='" + m_powerStatusString + "'");
			return DspResult.Success;
		}

		#endregion

		#region soap document management workflow event

		/// <summary>
		/// Both actions share the same RequestName, and RouteOnSoapAction is false; each wrapper
		/// only forwards to WorkflowEventDispatch.
		/// </summary>
		[WebMethod(RequestName = "event:workflowEventNotification", SoapAction = "http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventService/workflowEventNotification", RouteOnSoapAction = false)]
		public virtual Task<DspResult> OkiV1WorkflowEventDispatch()
		{
			return WorkflowEventDispatch();
		}

		[WebMethod(RequestName = "event:workflowEventNotification", SoapAction = "http://www.toshibatec.co.jp/e-STUDIO/EventService/workflowEventNotification", RouteOnSoapAction = false)]
		public virtual Task<DspResult> ToshibaV1WorkflowEventDispatch()
		{
			return WorkflowEventDispatch();
		}

		protected async Task<DspResult> WorkflowEventDispatch()
		{
			string m_eventNameString = null;
			this.CommonChecksAndNotify(
				(sm) =>
				{
					m_eventNameString = SoapRequest.Method.WorkflowEvent.Name;
					return String.IsNullOrEmpty(m_eventNameString) ? "Unknown" : m_eventNameString;
				},
				(sm) => (string)sm.Method.WorkflowEvent.DeviceID
			);
			m_eventNameString = SoapRequest.Method.WorkflowEvent.Name;

			if (Sioux.IsVerbose) Sioux.Verbose("WorkflowEvent Notification received: workflow event name is " + (m_eventNameString ?? "<null>"));
			WorkflowEventNames workflowEventName;
			// The name goes straight to TryParse, and a failed parse returns MethodNotAllowed.
			if (!SoapManagement.OpenPlatformSoapMessageBuilder.TryParse(m_eventNameString, out workflowEventName))
			{
				return DspResult.MethodNotAllowed;
			}
			switch (workflowEventName)
			{
				// Ready is handled synchronously, while Complete and Suspend are awaited.
				case WorkflowEventNames.Ready:
					return WorkflowReady();
				case WorkflowEventNames.Complete:
					return await WorkflowComplete();
				case WorkflowEventNames.Suspend:
					return await WorkflowSuspended();
				default:
					if (Sioux.IsVerbose) Sioux.Verbose("WorkflowEvent Notification received but not dispatched: workflow event name was " + (m_eventNameString ?? "<null>"));
					return DspResult.MethodNotAllowed;
			}
		}

		#endregion
	}
}
