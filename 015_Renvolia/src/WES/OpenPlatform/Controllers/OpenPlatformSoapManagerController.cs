/*
 * Builds HTML status pages for SOAP commands sent to the session's OpenPlatform device, covering
 * listing user event subscriptions and subscribing, renewing or unsubscribing the PowerStatus
 * device event. Each action stamps the local time, sends one command through
 * WesSession.OpenPlatformDevice.SendSoapCommand with the controller's Cancellation token, and
 * reduces the outcome to "Succeed" or "Failed". It then fills a Henri template whose {{=Name}}
 * placeholders match the properties of an anonymous object, and returns the result as text/html.
 */
using Renvolia.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Templating.Henri;
using Renvolia.Web.Soap;
using System;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Logging;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform.Controllers
{
    public partial class OpenPlatformSoapManagerController : MvcController
    {
        #region "User Event Subscription"

        /// <summary>
        /// Asks the device for every user event subscription and renders each one as a list item
        /// showing its parsed event names, callback addresses and expiry.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> GetAllUserEventSubscriptionInfo()
        {
            // Local time with five fractional-second digits, such as 2024-01-05 13:04:09.12345,
            // shown in the page heading.
            string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
            string henriFormat =
              "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
              "<h2>{{=StatusResult}}</h2>";

            object henriParams;
            var request = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger,
                (osmb, t) => osmb.GetAllUserEventSubscriptionInfo(t), Cancellation);
            // A command counts as successful only when a result message came back and the request
            // was not marked failed; any other case takes the else branch.
            if (request.HasResult && !request.HasFailed)
            {
                // The count and list placeholders are added only on success, because the failure
                // parameters below carry no such properties.
                henriFormat += "<h3>{{=NbEventListSubscriptionInfo}} subscription(s) found</h3><ul>{{=EventListSubscriptionInfo}}</ul>";
                // 4096 is only the starting capacity; the builder grows if the subscriptions
                // produce more markup.
                var str = new StringBuilder(4096);
                int nbFound = 0;

                SoapMessage res = request.ResultMessage;
                foreach (var subInfo in res.Method.EventListSubscriptionInfo)
                {
                    // Counts subscriptions as they are rendered, so the heading number matches the
                    // list items; an empty response gives "0 subscription(s) found" and an empty
                    // list.
                    nbFound += 1;
                    str.Append("<li><h4>Subscription details:</h4><h5>User Event Names</h5><ul>");

                    foreach (var eventName in subInfo.EventNameList.EventName)
                    {
                        UserEventNames evtName;
                        var eventNameStr = (string)eventName;
                        // Names that TryParse rejects are dropped without a placeholder, so this
                        // inner list can be shorter than what the device returned.
                        if (OpenPlatformSoapMessageBuilder.TryParse(eventNameStr, out evtName))
                        {
                            str.Append("<li>").Append(evtName.ToString()).Append("</li>");
                        }
                    }
                    str.Append("</ul><h5>Callback Urls</h5><ul>");

                    foreach (var address in subInfo.SubscriptionInfo.AddressList.Address)
                    {
                        var addressStr = (string)address;
                        // Addresses come from the device and go straight into markup, so they are
                        // HTML-encoded first.
                        str.Append("<li>").Append(System.Net.WebUtility.HtmlEncode(addressStr)).Append("</li>");
                    }
                    string exp = subInfo.SubscriptionInfo.Expiry;
                    DateTime expiryUtc;

                    // The raw expiry string is always shown, encoded. The computed time is
                    // appended only when it parses as an ISO 8601 duration.
                    str.Append("</ul><h5>Expiry: ").Append(System.Net.WebUtility.HtmlEncode(exp));
                    if(OpenPlatformHelper.TryParseISO8601Duration(exp, out expiryUtc))
                        str.Append("(at ").Append(expiryUtc).Append(")");
                    str.Append("</h5></li>");
                }
                henriParams = new
                {
                  CommandName = "GetAllUserEventSubscriptionInfo",
                  CommandDate = commandDate,
                  StatusResult = "Succeed",
                  NbEventListSubscriptionInfo = nbFound,
                  EventListSubscriptionInfo = str.ToString()
                };
            }
            else
            {
                henriParams = new
                {
                  CommandName = "GetAllUserEventSubscriptionInfo",
                  CommandDate = commandDate,
                  StatusResult = "Failed"
                };
            }

            // The assembled HTML is passed to the formatter as the template, so the markup built
            // above becomes part of the final page.
            return Content(HenriFormatter.Format(henriFormat, henriParams), "text/html");
        }

        #endregion

        #region Device Event Subscription

        /// <summary>
        /// Subscribes to the PowerStatus device event, giving the device a callback URL on this
        /// server.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> SubscribeDeviceEvent()
        {
            string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

            // The callback URL is built by ActionUrl from the two route names, with the current
            // QueueId as a route value. PowerStatus is the only event listed.
            var subscription = new EventListSubscriptionInfo<DeviceEventNames>(ActionUrl("ToshibaV1DeviceEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }),
                                                                        DeviceEventNames.PowerStatus);

            string henriFormat =
              "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
              "<h2>for PowerStatus Request: {{=PowerStatusStatusResult}}</h2>";
            var request = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger,
                (osmb, t) => osmb.SubscribeDeviceEvent(t, subscription), Cancellation);
            // The response body is not inspected; only presence of a result and the failure flag
            // decide the status.
            string result = request.HasResult && !request.HasFailed ? "Succeed" : "Failed";

            object henriParams =
            new
            {
                CommandName = "SubscribeDeviceEvent",
                CommandDate = commandDate,
                PowerStatusStatusResult = result
            };

            return Content(HenriFormatter.Format(henriFormat, henriParams), "text/html");
        }
        /// <summary>
        /// Renews the PowerStatus subscription, building the subscription exactly as
        /// SubscribeDeviceEvent does, with the same URL and single event.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> RenewDeviceEventSubscription()
        {
            string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

            var subscription = new EventListSubscriptionInfo<DeviceEventNames>(ActionUrl("ToshibaV1DeviceEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }),
                                                                        DeviceEventNames.PowerStatus);

            string henriFormat =
              "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
              "<h2>for PowerStatus Request: {{=PowerStatusStatusResult}}</h2>";
            var request = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger,
                (osmb, t) => osmb.RenewDeviceEventSubscription(t, subscription), Cancellation);
            // As in the subscribe action, the status depends only on HasResult and HasFailed.
            string result = request.HasResult && !request.HasFailed ? "Succeed" : "Failed";

            object henriParams =
            new
            {
                CommandName = "RenewDeviceEventSubscription",
                CommandDate = commandDate,
                PowerStatusStatusResult = result
            };

            return Content(HenriFormatter.Format(henriFormat, henriParams), "text/html");
        }
        /// <summary>
        /// Cancels the PowerStatus subscription, sending the same URL and event list that the
        /// subscribe and renew actions build.
        /// </summary>
        [HttpGet]
        public async Task<DspResult> UnsubscribeDeviceEvent()
        {
            string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

            var subscription = new EventListSubscriptionInfo<DeviceEventNames>(ActionUrl("ToshibaV1DeviceEventDispatch", "OPEvtCtrlWithId", new { QueueId = QueueId }),
                                                                        DeviceEventNames.PowerStatus);

            string henriFormat =
              "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
              "<h2>for PowerStatus Request: {{=PowerStatusStatusResult}}</h2>";
            var request = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger,
                (osmb, t) => osmb.UnsubscribeDeviceEvent(t, subscription), Cancellation);
            // A failed or empty reply shows "Failed", and nothing about the reason appears on the
            // page.
            string result = request.HasResult && !request.HasFailed ? "Succeed" : "Failed";

            object henriParams =
            new
            {
                CommandName = "UnsubscribeDeviceEvent",
                CommandDate = commandDate,
                PowerStatusStatusResult = result
            };

            return Content(HenriFormatter.Format(henriFormat, henriParams), "text/html");
        }

        #endregion
    }
}
