/*
 * Four HTTP GET actions list, create, renew and remove event subscriptions on the Open Platform
 * device, and each renders its outcome as an HTML page. Each action records a local timestamp and
 * sends one or two SOAP commands through WesSession.OpenPlatformDevice.SendSoapCommand with the
 * session logger and the controller's Cancellation token. It then fills an anonymous model whose
 * property names must match the {{=Name}} placeholders in a Henri template string. The listing
 * action walks the reply message into nested HTML lists, while the workflow actions send a Ready
 * request and then a Complete request and report each result separately.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.WES.OpenPlatform;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Soap;
using Renvolia.Web.Templating.Henri;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using global::System.Threading.Tasks;
using static Renvolia.WES.OpenPlatform.OpenPlatformHelper;
using Renvolia.Web;

namespace Renvolia.WES.OpenPlatform.Controllers
{
    public partial class OpenPlatformSoapManagerController : Renvolia.Web.Mvc.MvcController
    {
        #region Get All Device Event Subscription
        [HttpGet]
        public async Task<DspResult> GetAllDeviceEventSubscriptionInfo()
        {
            // Local time, not UTC, with five digits of fractional seconds; it only labels the page
            // and is not sent to the device.
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // The base template needs CommandName, CommandDate and StatusResult, which both model
            // shapes below supply.
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";

            // Declared dynamic because the success and failure branches assign anonymous types
            // with different sets of properties.
            dynamic dynamicModel;

            // The lambda gets the message builder and a second argument t that is passed through
            // to it; a call counts as a success only when it has a result and has not failed.
            var soapResult = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetAllDeviceEventSubscriptionInfo(t), Cancellation);
            if (soapResult.HasResult && !soapResult.HasFailed)
            {
                // These placeholders are appended only on success, so the failure model never has
                // to carry the count or the list markup.
                henriFormat += "<h3>{{=NbEventListSubscriptionInfo}} subscription(s) found</h3><ul>{{=EventListSubscriptionInfo}}</ul>";
                // Starting capacity only; the builder grows if many subscriptions are returned.
                var subscriptionBuilder = new StringBuilder(4096);

                // Stays zero when the device returns no subscriptions, which renders "0
                // subscription(s) found" over an empty list.
                var nbSubscription = 0;

                SoapMessage soapMessage = soapResult.ResultMessage;
                // Each subscription entry becomes one list item holding its event names, its
                // callback URLs and its expiry.
                foreach (var subscriptionInfo in soapMessage.Method.EventListSubscriptionInfo)
                {
                    nbSubscription++;

                    subscriptionBuilder.Append("<li><h4>Subscription details:</h4><h5>Device Event Names</h5><ul>");

                    foreach (var deviceEventNames in subscriptionInfo.EventNameList.EventName)
                    {
                        var additionalDeviceEventName = (string) deviceEventNames;
                        // Names that TryParse rejects are skipped without notice, so the rendered
                        // list can be shorter than the device's list, or even empty.
                        if (OpenPlatformSoapMessageBuilder.TryParse(additionalDeviceEventName, out DeviceEventNames deviceEventName))
                        {
                            // The parsed enum value is appended rather than the raw string, so
                            // only recognised names appear.
                            subscriptionBuilder.Append("<li>").Append(deviceEventName).Append("</li>");
                        }
                    }

                    subscriptionBuilder.Append("</ul><h5>Callback Urls</h5><ul>");

                    // Every address is listed, without the filtering that is applied to event
                    // names.
                    foreach (var address in subscriptionInfo.EventDeliveryPolicy.AddressList.Address)
                    {
                        var addressValue = (string) address;
                        // Addresses come from the device, so they are HTML-encoded; characters
                        // such as & or < then show as text instead of being read as markup.
                        subscriptionBuilder.Append("<li>").Append(global::System.Net.WebUtility.HtmlEncode(addressValue)).Append("</li>");
                    }

                    // The expiry is treated as an ISO 8601 duration string; the raw text is always
                    // shown, encoded.
                    var expiry = (string) subscriptionInfo.EventDeliveryPolicy.SubscriptionInfo.Expiry;
                    subscriptionBuilder.Append("</ul><h5>Expiry: ").Append(global::System.Net.WebUtility.HtmlEncode(expiry));
                    // If the duration parses, the computed DateTime is added in parentheses; a
                    // string that does not parse leaves only the raw value.
                    if (TryParseISO8601Duration(expiry, out DateTime expiryDateTime))
                    {
                        subscriptionBuilder.Append("(at ").Append(expiryDateTime).Append(")");
                    }

                    subscriptionBuilder.Append("</h5></li>");
                }

                // Every property name here must match a placeholder in henriFormat, including the
                // two that were appended in the success branch.
                dynamicModel = new
                               {
                                   CommandName = "GetAllDeviceEventSubscriptionInfo",
                                   CommandDate = commandDate,
                                   StatusResult = "Succeed",
                                   NbEventListSubscriptionInfo = nbSubscription,
                                   EventListSubscriptionInfo = subscriptionBuilder.ToString(),
                               };
            }
            else
            {
                dynamicModel = new
                               {
                                   CommandName = "GetAllDeviceEventSubscriptionInfo",
                                   CommandDate = commandDate,
                                   StatusResult = "Failed",
                               };
            }

            // Both branches reach this line, so the caller gets an HTML page even when the SOAP
            // command fails.
            return Content(HenriFormatter.Format(henriFormat, dynamicModel), "text/html");
        }
        #endregion

        #region Event Subscription

        #region Workflow event subscribe
        [HttpGet]
        public async Task<DspResult> SubscribeWorkflowEvent()
        {
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // The template reports the Ready and Complete requests separately, because one can
            // succeed while the other fails.
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>for Ready Request: {{=ReadyStatusResult}}</h2><h2>for Complete Request: {{=CompleteStatusResult}}</h2>";

            // Both subscriptions use the same callback URL, built from the current QueueId, and
            // differ only in the workflow event name.
            var readySubscription =
                new EventListSubscriptionInfo<WorkflowEventNames>(ActionUrl("ToshibaV1WorkflowEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }), WorkflowEventNames.Ready);

            var completeSubscription =
                new EventListSubscriptionInfo<WorkflowEventNames>(ActionUrl("ToshibaV1WorkflowEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }), WorkflowEventNames.Complete);

            // The Ready request is awaited first. The Complete request below is sent whatever
            // Ready's result was, so a failed Ready does not prevent the Complete subscription.
            var readyResult =
                await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeWorkflowEvent(t, readySubscription), Cancellation);

            var readyStatusResult = readyResult.HasResult && !readyResult.HasFailed ? "Succeed" : "Failed";

            var completeResult =
                await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeWorkflowEvent(t, completeSubscription), Cancellation);
            var completeStatusResult = completeResult.HasResult && !completeResult.HasFailed ? "Succeed" : "Failed";

            // The property names must match the template's placeholders; a mismatch would leave
            // the matching status unfilled.
            dynamic dynamicModel = new
                                   {
                                       CommandName = "SubscribeWorkflowEvent",
                                       CommandDate = commandDate,
                                       ReadyStatusResult = readyStatusResult,
                                       CompleteStatusResult = completeStatusResult
                                   }
                ;
            return Content(HenriFormatter.Format(henriFormat, dynamicModel), "text/html");
        }
        #endregion

        #region Renew Workflow event subscribe
        [HttpGet]
        public async Task<DspResult> RenewWorkflowEventSubscription()
        {
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            // Same page layout as the subscribe action, with only the command name changed.
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>for Ready Request: {{=ReadyStatusResult}}</h2><h2>for Complete Request: {{=CompleteStatusResult}}</h2>";

            // The renewal is built with the same URL and event name as the original subscription,
            // so both are expected to match the existing subscription on the device.
            var readySubscription =
                new EventListSubscriptionInfo<WorkflowEventNames>(ActionUrl("ToshibaV1WorkflowEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }), WorkflowEventNames.Ready);

            var completeSubscription =
                new EventListSubscriptionInfo<WorkflowEventNames>(ActionUrl("ToshibaV1WorkflowEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }), WorkflowEventNames.Complete);

            // As when subscribing, the Ready and Complete renewals are sent one after the other,
            // and each outcome is recorded on its own.
            var readyResult =
                await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewWorkflowEventSubscription(t, readySubscription), Cancellation);

            var readyStatusResult = readyResult.HasResult && !readyResult.HasFailed ? "Succeed" : "Failed";

            var completeResult =
                await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewWorkflowEventSubscription(t, completeSubscription), Cancellation);

            var completeStatusResult = completeResult.HasResult && !completeResult.HasFailed ? "Succeed" : "Failed";

            dynamic dynamicModel = new
                                   {
                                       CommandName = "RenewWorkflowEventSubscription",
                                       CommandDate = commandDate,
                                       ReadyStatusResult = readyStatusResult,
                                       CompleteStatusResult = completeStatusResult
                                   }
                ;
            return Content(HenriFormatter.Format(henriFormat, dynamicModel), "text/html");
        }
        #endregion

        #region Unsubscribe workflow events
        [HttpGet]
        public async Task<DspResult> UnsubscribeWorkflowEvent()
        {
            var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>for Ready Request: {{=ReadyStatusResult}}</h2><h2>for Complete Request: {{=CompleteStatusResult}}</h2>";

            // The unsubscribe requests carry the same URL and event pairs as the subscribe action,
            // one for each subscription to remove.
            var readySubscription =
                new EventListSubscriptionInfo<WorkflowEventNames>(ActionUrl("ToshibaV1WorkflowEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }), WorkflowEventNames.Ready);

            var completeSubscription =
                new EventListSubscriptionInfo<WorkflowEventNames>(ActionUrl("ToshibaV1WorkflowEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }), WorkflowEventNames.Complete);

            // The Complete removal below is still attempted if this Ready removal fails, so one
            // subscription can remain while the other is gone.
            var readyResult =
                await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeWorkflowEvent(t, readySubscription), Cancellation);

            var readyStatusResult = readyResult.HasResult && !readyResult.HasFailed ? "Succeed" : "Failed";

            var completeResult =
                await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeWorkflowEvent(t, completeSubscription), Cancellation);

            var completeStatusResult = completeResult.HasResult && !completeResult.HasFailed ? "Succeed" : "Failed";

            dynamic dynamicModel = new
                                   {
                                       CommandName = "UnsubscribeWorkflowEvent",
                                       CommandDate = commandDate,
                                       ReadyStatusResult = readyStatusResult,
                                       CompleteStatusResult = completeStatusResult
                                   }
                ;
            // The page only shows Succeed or Failed for each request; no reply details from the
            // device are rendered.
            return Content(HenriFormatter.Format(henriFormat, dynamicModel), "text/html");
        }
        #endregion

        #endregion
    }
}
