/*
 * Handles a workflow-suspended SOAP notification from a device. It reads the workflow event
 * fields, parses the status and reason strings, and records the suspension on the WES session with
 * the current instant. For a Print workflow whose suspension should be shown at once, it builds an
 * absolute URL to a WorkflowError page and points the device browser there. It then logs the event
 * and returns success.
 */
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.OpenPlatform;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using NodaTime;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform.Controllers
{
    public partial class OpenPlatformEventNotificationController : SoapWebService
    {
        private async Task<DspResult> WorkflowSuspended()
        {
            string deviceId = SoapRequest.Method.WorkflowEvent.DeviceID;
            int workflowId = SoapRequest.Method.WorkflowEvent.WorkflowID;
            string workflowName = SoapRequest.Method.WorkflowEvent.WorkflowName;
            string workflowStatusString = SoapRequest.Method.WorkflowEvent.WorkflowStatus;
            string userName = SoapRequest.Method.WorkflowEvent.UserName;
            string workflowStatusReasonString = SoapRequest.Method.WorkflowEvent.WorkflowStatusReason;

            WorkflowStatus workflowStatus;
            OpenPlatformSoapMessageBuilder.TryParse(workflowStatusString, out workflowStatus);
            WorkflowStatusReasons workflowStatusReason;
            OpenPlatformSoapMessageBuilder.TryParse(workflowStatusReasonString, out workflowStatusReason);

            // The suspension is stored before the redirect check, so it is recorded whether or not
            // the device is redirected.
            var suspendedJob = new SuspendedJobInfo(workflowId, workflowStatusReason, Clock.GetCurrentInstant());
            await WesSession.SetSuspendedJob(suspendedJob, Cancellation);

            // The name comparison is exact and case-sensitive, so only "Print" takes this path.
            if (workflowName == "Print" && suspendedJob.ShouldNotifyImmediatly)
            {
                // The UI v3 route takes the queue as "deviceId", as its web controller reads it.
                string relativeUrl = WesSession.WesInstance.IsUiV3
                    ? OpenPlatformHelper.MvcApp.GenerateActionUrl("WorkflowError", "OpenPlatformWeb30", new { StatusReason = workflowStatusReason, deviceId = WesSession.QueueId })
                    : OpenPlatformHelper.MvcApp.GenerateActionUrl("WorkflowError", "OpenPlatformWeb20", new { StatusReason = workflowStatusReason, queueId = WesSession.QueueId });
                // If the device/ssl/web-ui setting is missing, it defaults to true and an HTTPS
                // endpoint is preferred.
                bool secure = WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);
                // This prefers an endpoint whose Secure flag matches the setting and otherwise
                // takes the first one; First throws if the server has no endpoints.
                var endPoint = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == secure) ?? this.Watchdoc.HttpServer.EndPoints.First();
                string absoluteUrl = $"{(endPoint.Secure ? "https://" : "http://")}{Instance.ServerAddress}:{endPoint.PublicPort}{relativeUrl}";
                await WesSession.OpenPlatformDevice.ChangeBrowserUrl(absoluteUrl, WesSession.Logger, Cancellation);
            }

            // The guard skips building the message when verbose logging is off. The message logs
            // both the parsed reason and its raw string.
            if (Sioux.IsVerbose) Sioux.Verbose($"WorkflowSuspend occured with parameters: DeviceID='{deviceId}' / WorkflowID='{workflowId}' / WorkflowName='{workflowName}' / WorkflowStatus='{workflowStatusString}' / UserName='{userName}' / WorkflowStatusReason='{workflowStatusReason}' ('{workflowStatusReasonString}')");
            return DspResult.Success;
        }
    }
}
