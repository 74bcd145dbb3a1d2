/*
 * Handles a workflow-complete SOAP event. It reads the workflow fields from the request, parses
 * status and reason, and clears session state for the workflow ID. It logs when verbose logging is
 * on, then hands anonymous or guest jobs to the current session user before reporting success. A
 * separate helper computes an action and an optional device ID from the same request and reports
 * them as device activity, along with the caller's remote address and user agent.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;
#pragma warning disable VSX1001

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformEventNotificationController : SoapWebService
	{
		/// <summary>
		/// Static, so every controller instance logs through one shared sink.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "OpenPlatformEventNotificationController");

		private async Task<DspResult> WorkflowComplete()
		{
			// DeviceID is the only field required to be non-null; if it is missing, the handler
			// throws before any session change.
			string deviceId = this.SoapRequest.Method.WorkflowEvent.DeviceID ?? throw new ArgumentNullException("SoapRequest.Method.WorkflowEvent.DeviceID");

			int workflowId = this.SoapRequest.Method.WorkflowEvent.WorkflowID;

			string workflowName = this.SoapRequest.Method.WorkflowEvent.WorkflowName;

			string workflowStatusString = this.SoapRequest.Method.WorkflowEvent.WorkflowStatus;

			string userName = this.SoapRequest.Method.WorkflowEvent.UserName;

			string domain = this.SoapRequest.Method.WorkflowEvent.Domain;

			string workflowStatusReasonString = this.SoapRequest.Method.WorkflowEvent.WorkflowStatusReason;

			// Parse workflow status
			WorkflowStatus workflowStatus;
			OpenPlatformSoapMessageBuilder.TryParse(workflowStatusString, out workflowStatus);

			// Parse workflow status reasons
			WorkflowStatusReasons workflowStatusReason;
			OpenPlatformSoapMessageBuilder.TryParse(workflowStatusReasonString, out workflowStatusReason);

			// Clean Up session
			await this.WesSession.RemoveSuspendedJobIfMatch(workflowId, this.Cancellation);

			// The check avoids building the long format string when verbose logging is off.
			if (Sioux.IsVerbose)
			{
				// The parsed reason is logged next to its raw string.
				Sioux.Verbose(string.Format("WorkflowComplete occured with parameters: DeviceID='{0}' / WorkflowID='{1}' / WorkflowName='{2}' / WorkflowStatus='{3}' / UserName='{4}' / Domain='{5}' / WorkflowStatusReason='{6}' ('{7}')", deviceId, workflowId, workflowName, workflowStatusString, userName, domain, workflowStatusReason, workflowStatusReasonString));
			}

			// The comparison is case-insensitive, so "Guest" and "GUEST" match, as do null and
			// empty names; only these cases reassign the job.
			if (String.IsNullOrEmpty(userName) || userName.ToLowerInvariant() == "guest")
			{
				await this.WesSession!.AttributeWorkflowJobToCurrentUser(workflowId, this.Cancellation);
			}

			return DspResult.Success;
		}

		private void CommonChecksAndNotify(Func<SoapMessage, string> computeAction, Func<SoapMessage, string>? extractDeviceID = null)
		{
			string action = computeAction(this.SoapRequest);
			// Without an extractor, the device ID passed on is null.
			string deviceId = extractDeviceID != null ? extractDeviceID(this.SoapRequest) : null;
			this.WesSession!.NotifyDeviceActivity(action, this.Request.RemoteAddress, this.Request.UserAgent, deviceId);
		}
	}
}
