/*
 * Handles a workflow-ready event notification by reading the workflow event fields from the
 * incoming SOAP request, parsing its status and status reason strings, writing them to the verbose
 * log when verbose tracing is on, and answering with a success result.
 */
using Renvolia.Diagnostics;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	/// <summary>
	/// Controller for events notifications of workflows.
	/// </summary>
	[WebService("~/2.0/EventNotification/*", false)]
	public partial class OpenPlatformEventNotificationController : SoapWebService
	{
		#region Events


		#endregion

		/// <summary>
		/// Notification of a workflow ready.
		/// </summary>
		private DspResult WorkflowReady()
		{
			string deviceId = this.SoapRequest.Method.WorkflowEvent.DeviceID;
			int workflowId = this.SoapRequest.Method.WorkflowEvent.WorkflowID;
			string workflowName = this.SoapRequest.Method.WorkflowEvent.WorkflowName;
			string workflowStatus = this.SoapRequest.Method.WorkflowEvent.WorkflowStatus;
			string userName = this.SoapRequest.Method.WorkflowEvent.UserName;
			string domain = this.SoapRequest.Method.WorkflowEvent.Domain;
			string workflowStatusReason = this.SoapRequest.Method.WorkflowEvent.WorkflowStatusReason;

			OpenPlatformSoapMessageBuilder.TryParse(workflowStatus, out WorkflowStatus status);
			// The reason string is parsed so that the log line can show both the parsed value and
			// the raw text side by side.
			OpenPlatformSoapMessageBuilder.TryParse(workflowStatusReason, out WorkflowStatusReasons reason);

			// The check skips building the long interpolated message when verbose logging is off.
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose(
					$"WorkflowReady occured with parameters: DeviceID='{deviceId}' / WorkflowID='{workflowId}' / WorkflowName='{workflowName}'" +
					$" / WorkflowStatus='{workflowStatus}' / UserName='{userName}' / Domain='{domain}' / WorkflowStatusReason='{reason}' ('{workflowStatusReason}')");
			}
			// Success is returned on every path, whatever the parsed values are.
			return DspResult.Success;
		}
	}
}
