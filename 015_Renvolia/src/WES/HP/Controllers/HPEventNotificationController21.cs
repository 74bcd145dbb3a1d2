/*
 * Serves device event notifications posted to ~/2.1/EventNotification/{queueId}, picking a handler
 * by SOAP action and acting through the shared HPSession and its HPDevice. Accessory events attach
 * or detach a reader for the session's device. HID report events feed raw report strings to that
 * reader's decoder. Once a card number is complete, the handler either force-logs-out an open
 * session or logs the card in and reserves a fresh authentication context on the device. Job
 * completion events become accounting log entries, while scan and subscription-end events are only
 * acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Renvolia.Diagnostics;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Soap;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.WES.Models;

namespace Renvolia.WES.HP.Controllers
{
    [WebService("~/2.1/EventNotification", true, ServiceName = "HPEvtCtrl21")]
    public class HPEventNotificationController21 : HPSoapWebServiceBase
    {

        /// <summary>
        /// Static log sink shared by all requests; each call below is wrapped in its level check,
        /// so the interpolated message is only built when that level is enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WESHP", "HPEventNotificationController21");

        private static readonly HidKeyboardConverter HidKeyboardConverter = new HidKeyboardConverter();

        public HPEventNotificationController21(WatchdocContext watchdoc) : base(watchdoc)
        {
        }


        /// <summary>
        /// Routed on SOAP action and acknowledged without reading the request body.
        /// </summary>
        [WebMethod(RequestName = "ScanJobEvent",
            SoapAction = @"http://www.hp.com/schemas/imaging/OXPd/service/scan/2010/04/14/IScanService/ScanJobEvent",
            RouteOnSoapAction = true,
            Template = "~/2.1/EventNotification/{queueId}")]
        public DspResult ScanJobEventDispatch()
        {
            return DspResult.Success;
        }

        [WebMethod(
            RequestName = "OwnedAccessoryEvent",
            SoapAction = @"http://www.hp.com/schemas/imaging/OXPd/service/accessories/2010/04/14/IAccessoriesService/OwnedAccessoryEvent",
            Template = "~/2.1/EventNotification/{queueId}")]
        public async Task<DspResult> OwnedAccessoryEventDispatch(string queueId)
        {
            // The body is read dynamically, so a missing element or a value that won't convert to
            // the declared local type fails at run time rather than compile time.
            dynamic ownedAccessoryEvent = SoapRequest.Body.OwnedAccessoryEvent;
            var eventData = ownedAccessoryEvent.ownedAccessoryEventData;
            string serverContextId = eventData.serverContextId;
            // Events whose serverContextId isn't WATCHDOC (case-insensitive) are acknowledged and
            // otherwise ignored.
            if (!string.Equals(serverContextId, "WATCHDOC", StringComparison.InvariantCultureIgnoreCase))
            {
                //check if event is for another application, ignore;
                return DspResult.Success;
            }
            string eventCode = eventData.eventCode;
            int vendorId = eventData.vendorId;
            int productId = eventData.productId;
            string deviceId = eventData.serialNumber;
            string accessoryContextId = eventData.accessoryContextId;
            // ContextCreated and ContextResent are handled alike, so a resent context re-attaches
            // the accessory; any other event code besides ContextRevoked does nothing and still
            // returns success.
            if (string.Equals(eventCode, "ContextCreated", StringComparison.InvariantCultureIgnoreCase) || string.Equals(eventCode, "ContextResent", StringComparison.InvariantCultureIgnoreCase))
            {
                await this.HPSession.HPDevice.UseAccessory(vendorId, productId, deviceId, accessoryContextId, this.Cancellation);
            }
            else if (string.Equals(eventCode, "ContextRevoked", StringComparison.InvariantCultureIgnoreCase))
            {
                await this.HPSession.HPDevice.StopUsingAccessory(vendorId, productId, deviceId, accessoryContextId, this.Cancellation);
            }
            return DspResult.Success;
        }

        [WebMethod(RequestName="HidReportEvent",
            SoapAction = @"http://www.hp.com/schemas/imaging/OXPd/service/accessories/2010/04/14/IAccessoriesService/HidReportEvent",
            Template = "~/2.1/EventNotification/{queueId}")]
        public async Task<DspResult> HidReportEventDispatch(string queueId)
        {
            dynamic hidReportEvent = this.SoapRequest.Body.HidReportEvent;
            var hidReportEventData = hidReportEvent.hidReportEventData;
            int vendorId = hidReportEventData.vendorId;
            int productId = hidReportEventData.productId;
            string deviceId = hidReportEventData.serialNumber;
            dynamic reports = hidReportEventData.reports;
            var dataFromReportEvent = new List<string>();
            string cardNumber;
            // The cardNumber produced here is overwritten by AppendEventData below; the decoder
            // returned is the state that carries partial card data between HID events.
            var decoder = this.HPSession.HPDevice.GetCardReaderDecoder(vendorId, productId, deviceId, out cardNumber);
            // ReSharper disable once PossibleMultipleEnumeration
            foreach (var report in reports.HidReport)
            {
                string reportData = report.data;
                dataFromReportEvent.Add(reportData);
            }

            // While the decoder lacks a complete card number, the event is acknowledged and the
            // request ends here; the data stays buffered for the next HID event.
            if (!decoder.AppendEventData(dataFromReportEvent, out cardNumber))
                return DspResult.Success;

            // A badge presented while a user is connected acts as a logout, not as a new login.
            if (this.HPSession.IsUserConnected)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning($"Card {cardNumber} detected on queue {this.HPSession.QueueId} during opened session {this.HPSession.UserToken.Account}. Launching logout command.");
                }

                var currentlyReserved = await this.HPSession.HPDevice.GetCurrentlyReservedAuthContextes(this.Cancellation);

                if (currentlyReserved != null)
                {
                    // Each context is released on the device first and then dropped locally; a
                    // failed device release is only logged, so the local release and the session
                    // end still happen.
                    foreach (string context in currentlyReserved)
                    {
                        var res = await this.HPSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.ReleaseAuthenticationContext(context), this.Cancellation);
                        if (res.HasFailed || res.HasFaulted)
                        {
                            if (Sioux.IsError)
                            {
                                Sioux.Error($"Force logout failed on queue {this.HPSession.QueueId} for card {cardNumber} : {res.ResultFault?.ReasonText}");
                            }
                        }
                        await this.HPSession.HPDevice.ReleaseAuthContext(context, this.Cancellation);
                    }
                }
                await this.HPSession.EndCurrentSessionAsync(this.Cancellation);
            }
            else
            {
                if (Sioux.IsVerbose)
                {
                    Sioux.Verbose($"Badge number decoded on queue {this.HPSession.QueueId} : {cardNumber}");
                }

                // Trim is guarded because cardNumber may be null or empty.
                if (!string.IsNullOrEmpty(cardNumber))
                {
                    cardNumber = cardNumber.Trim();
                }
                // Login returns a pair of a result and an error; the error is checked first.
                var loginRes = await this.HPSession.Login(LoginMode.card, cardNumber, null, null, null, this.Cancellation);
                WesLoginResult loginResult = loginRes.Item1;
                var loginError = loginRes.Item2;
                bool connectionSucceed = false;
                if (loginError != null)
                {
                    WesError selfRegError = WesError.SelfRegistrationRequired();
                    // The error is compared by Code and Reason against a freshly built
                    // self-registration error, not by reference. On a match, a self-registration
                    // session starts for this card, and it counts as connected only while the
                    // locking configuration is not full.
                    if (loginError.Code == selfRegError.Code && loginError.Reason == selfRegError.Reason)
                    {
                        HPSession.SelfRegBeginNewSession();
                        HPSession.SelfRegRegisterCardId(cardNumber);
                        connectionSucceed = !HPSession.LockingConfiguration.IsFull();
                    }
                }
                else if (loginResult != null)
                    connectionSucceed = true;
                if (connectionSucceed)
                {
                    var currentlyReserved = await this.HPSession.HPDevice.GetCurrentlyReservedAuthContextes(this.Cancellation);
                    // Contexts left reserved from an earlier session are released before a new one
                    // is reserved, with the same device-then-local order as in the logout path.
                    if (currentlyReserved != null && currentlyReserved.Count > 0)
                    {
                        foreach (string context in currentlyReserved)
                        {
                            var releaseRes = await this.HPSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.ReleaseAuthenticationContext(context), this.Cancellation);
                            if (releaseRes.HasFailed || releaseRes.HasFaulted)
                            {
                                if (Sioux.IsWarning)
                                {
                                    Sioux.Warning($"Queue[{this.HPSession.QueueId}] could not release previously reserved authContext {context}");
                                }
                            }
                            await this.HPSession.HPDevice.ReleaseAuthContext(context, this.Cancellation);
                        }
                    }
                    // Reserves a context for the Watchdoc authentication agent.
                    var res = await this.HPSession.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.ReserveAuthenticationContext(HPConstantes.WatchdocAuthenticationAgentId), this.Cancellation);
                    // On failure the session is ended, but execution continues to the lines below.
                    if (res.HasFailed || res.HasFaulted)
                    {
                        if (Sioux.IsError)
                        {
                            Sioux.Error($"Card authentication failed on queue {this.HPSession.QueueId} for card {cardNumber} : {res.ResultFault?.ReasonText}");
                        }
                        await this.HPSession.EndCurrentSessionAsync(this.Cancellation);
                    }
                    // The null-conditional read makes authContext null when there is no result
                    // message, in which case nothing is stored locally and the log shows an empty
                    // token.
                    string authContext = res.ResultMessage?.Body.ReserveAuthenticationContextResponse.ReserveAuthenticationContextResult;
                    if (!string.IsNullOrEmpty(authContext))
                    {
                        await this.HPSession.HPDevice.ReserveAuthContextId(authContext, this.Cancellation);
                    }
                    if (Sioux.IsInfo)
                    {
                        Sioux.Info($"Queue[{this.HPSession.QueueId}] token is {authContext}");
                    }
                }
            }
            return DspResult.Success;
        }

        [WebMethod(
            RequestName = "JobCompleteEvent",
            SoapAction = @"http://www.hp.com/schemas/imaging/OXPd/service/jobaccounting/2009/01/13/Job/jobComplete",
            Template = "~/2.1/EventNotification/{queueId}"
        )]
        public async Task<DspResult> JobAccountingJobCompleteEventDispatch(string queueId)
        {
            // Parses the job-complete SOAP request into a log entry for this session and stores it
            // as an external log.
            var logEntry = HPAccountingLogParser.ParseJobCompleteNotification(this.Watchdoc, this.SoapRequest, this.HPSession);
            await this.HPSession.AddExternalLogAsync(logEntry, this.Cancellation);
            return DspResult.Success;
        }

        [WebMethod(
            RequestName = "SubscriptionEnd",
            SoapAction = @"http://schemas.xmlsoap.org/ws/2004/08/eventing/SubscriptionEnd",
            Template = "~/2.1/EventNotification/{queueId}"
        )]
        public DspResult JobAccountingSubscriptionEndEventDispatch(string queueId)
        {
            // SubscriptionEnd is acknowledged with no further action.
            return DspResult.Success;
        }
    }
}
