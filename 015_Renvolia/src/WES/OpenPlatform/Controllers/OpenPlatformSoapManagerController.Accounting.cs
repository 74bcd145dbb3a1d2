/*
 * Test pages for an Open Platform device's workflow-event subscriptions and accounting commands:
 * each GET action reads optional request parameters, sends one SOAP command through the session's
 * OpenPlatformDevice with its logger and the controller's cancellation token, and returns the
 * outcome as a small HTML page. Every page starts from the same header template, whose
 * CommandName, CommandDate and StatusResult placeholders are filled from an anonymous object by
 * the Henri formatter. A request counts as successful when it has a result and has not failed, and
 * the log commands also require a non-null result message, which they pass to
 * OpenPlatformAccountingLogParser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

using Renvolia.Spooling;
using Renvolia.Watchdoc.SpoolMonitor;

using Renvolia.WES.OpenPlatform.SoapManagement;

using Key = System.Collections.Generic.KeyValuePair<string, object>;
using Henri = Renvolia.Web.Templating.Henri.HenriFormatter;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;
	using Renvolia.Web;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Web.Soap;

	public partial class OpenPlatformSoapManagerController : MvcController
	{

		#region Tests Section

		#region Workflow Event Subscription

		/// <summary>
		/// Asks the device for every workflow-event subscription and, on success, renders each one
		/// as a list item with its event names, callback URLs and expiry.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetAllWorkflowEventSubscriptionInfo()
		{
			// Local clock time rather than UTC, with five digits of fractional seconds; it only
			// labels the page header.
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";

			object henriData;

			// SendSoapCommand supplies the message builder and a token to the lambda, which picks
			// the SOAP operation; Cancellation is passed alongside for the call as a whole.
			var soapRequest = await this.WesSession.OpenPlatformDevice.SendSoapCommand(this.WesSession.Logger,
				(osmb, token) => osmb.GetAllWorkflowEventSubscriptionInfo(token), Cancellation);

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				// The count and list section is added to the template only on success, so the
				// failure object below can omit those two properties.
				henriFormat += "<h3>{{=NbEventListSubscriptionInfo}} subscription(s) found</h3><ul>{{=EventListSubscriptionInfo}}</ul>";

				StringBuilder swEventSubInfo = new StringBuilder(4096);
				int nbEventListSubscriptionInfo = 0;

				var msg = soapRequest.ResultMessage;
				// The reply is walked through dynamic members, so these property names are
				// resolved only at run time against the returned message.
				foreach (dynamic subscription in msg.Method.EventListSubscriptionInfo)
				{
					nbEventListSubscriptionInfo++;

					swEventSubInfo.Append("<li>");
					swEventSubInfo.Append("<h4>Subscription details:</h4>");
					swEventSubInfo.Append("<h5>Workflow Event Names</h5><ul>");
					foreach (string eventName in subscription.EventNameList.EventName)
					{
						// Names that do not parse into WorkflowEventNames are left out, so this
						// list can be shorter than the device's; parsed names print as the enum
						// member name.
						if (OpenPlatformSoapMessageBuilder.TryParse(eventName, out WorkflowEventNames eventNameEnum))
						{
							swEventSubInfo.Append("<li>").Append(eventNameEnum.ToString()).Append("</li>");
						}
					}

					swEventSubInfo.Append("</ul>");
					swEventSubInfo.Append("<h5>Callback Urls</h5><ul>");
					foreach (var callBackUrl in subscription.SubscriptionInfo.AddressList.Address)
					{
						// The dynamic element is cast to string before encoding, so characters
						// such as & or < in a URL cannot break the markup.
						var u = (string) callBackUrl;
						swEventSubInfo.Append("<li>").Append(System.Net.WebUtility.HtmlEncode(u)).Append("</li>");
					}
					swEventSubInfo.Append("</ul>");
					// The raw expiry text is always shown, HTML-encoded; it is also read as an ISO
					// 8601 duration such as "PT1H", and only when that parse succeeds is the
					// computed validUntil appended.
					string expiry = subscription.SubscriptionInfo.Expiry;
					swEventSubInfo.Append("<h5>Expiry: ").Append(System.Net.WebUtility.HtmlEncode(expiry));

					if (OpenPlatformHelper.TryParseISO8601Duration(expiry, out var validUntil))
					{
						swEventSubInfo.Append("(at ").Append(validUntil).Append(")");
					}

					swEventSubInfo.Append("</h5>");
					swEventSubInfo.Append("</li>");

				}
				// The count covers every subscription walked, including ones whose event names all
				// failed to parse.
				henriData = new
				{
					CommandName = "GetAllWorkflowEventSubscriptionInfo",
					CommandDate = commandDate,
					StatusResult = "Succeed",
					NbEventListSubscriptionInfo = nbEventListSubscriptionInfo,
					EventListSubscriptionInfo = swEventSubInfo.ToString()
				};
			}
			else
			{
				henriData = new
				{
					CommandName = "GetAllWorkflowEventSubscriptionInfo",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}

			return base.Content(Henri.Format(henriFormat, henriData), "text/html");
		}

		#endregion

		#region Accounting

		/// <summary>
		/// Requests print, scan, fax-received and fax-sent log records filtered by registration
		/// time, and reports whether the command succeeded.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetLog()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";

			object henriData;

			// MinutesToGoBack defaults to 60; with 90, UtcNow minus 90 minutes is formatted by the
			// builder's ToUtcString and paired with the RegisteredTime key.
			var minutesToGoBack = this.Request.Params.AsInt("MinutesToGoBack", 60);
			var filterDateTimeUtcString = this.WesSession.OpenPlatformDevice.CurrentSoapMessageBuilder.ToUtcString(DateTime.UtcNow.AddMinutes(-minutesToGoBack));
			var getLogFilter = new GetLogFilter
			{
				LogTypes = new List<LogTypes>{LogTypes.Print, LogTypes.Scan, LogTypes.FaxReception, LogTypes.FaxSent},
				RetrievalFilters = new List<Tuple<GetLogRetrievalFilterKeys, string>>{
					new Tuple<GetLogRetrievalFilterKeys, string>(GetLogRetrievalFilterKeys.RegisteredTime, filterDateTimeUtcString)
				}
			};

			var soapRequest = await this.WesSession.OpenPlatformDevice.SendSoapCommand(this.WesSession.Logger,
				(osmb, token) => osmb.GetLog(token, getLogFilter), Cancellation);

			// The extra null check on ResultMessage means the parser is only reached with a
			// message to read.
			if (soapRequest.HasResult && !soapRequest.HasFailed && soapRequest.ResultMessage != null)
			{
				var records = await OpenPlatformAccountingLogParser.Parse(soapRequest.ResultMessage, this.WesSession, this.Cancellation);

				henriData = new
				{
					CommandName = "GetLog",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				henriData = new
				{
					CommandName = "GetLog",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}

			return base.Content(Henri.Format(henriFormat, henriData), "text/html");
		}

		/// <summary>
		/// Asks the device to remove entries of all log types whose Id matches the JobId parameter.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> ClearLog()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";

			object henriData;

			// JobId defaults to 0 and is sent as its decimal string, so JobId=42 becomes "42" and
			// a request without it sends "0".
			var jobId = this.Request.Params.AsInt("JobId", 0);
			var clearLogFilter = new ClearLogFilter
			{
				LogType = LogTypes.All,
				RemovalFilters = new List<Tuple<ClearLogRemovalFilterKeys, string>>{
					new Tuple<ClearLogRemovalFilterKeys, string>(ClearLogRemovalFilterKeys.Id, jobId.ToString())
				}
			};

			var soapRequest = await this.WesSession.OpenPlatformDevice.SendSoapCommand(this.WesSession.Logger,
				(osmb, token) => osmb.ClearLog(token, clearLogFilter), Cancellation);

			if (soapRequest.HasResult && !soapRequest.HasFailed && soapRequest.ResultMessage != null)
			{
				var lastCols = await OpenPlatformAccountingLogParser.Parse(soapRequest.ResultMessage, this.WesSession, this.Cancellation);
				henriData = new
				{
					CommandName = "ClearLog",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				henriData = new
				{
					CommandName = "ClearLog",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}

			return base.Content(Henri.Format(henriFormat, henriData), "text/html");
		}

		/// <summary>
		/// Clears the device's whole log, but only when the caller explicitly confirms with
		/// ReallySure.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> ClearAllLog()
		{
			var reallySure = this.Request.Params.AsString("ReallySure", "no", false);
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";

			object henriData;

			// The comparison is ordinal and case-sensitive, so "Yes" or a missing parameter
			// (default "no") sends no SOAP command and the page reports "Not run".
			if (string.Equals(reallySure, "yes", StringComparison.Ordinal))
			{
				var soapRequest = await this.WesSession.OpenPlatformDevice.SendSoapCommand(this.WesSession.Logger,
					(osmb, token) => osmb.ClearAllLog(token), Cancellation);

				if (soapRequest.HasResult && !soapRequest.HasFailed && soapRequest.ResultMessage != null)
				{
					var transactions = await OpenPlatformAccountingLogParser.Parse(soapRequest.ResultMessage, this.WesSession, this.Cancellation);

					henriData = new
					{
						CommandName = "ClearAllLog",
						CommandDate = commandDate,
						StatusResult = "Succeed"
					};
				}
				else
				{
					henriData = new
					{
						CommandName = "ClearAllLog",
						CommandDate = commandDate,
						StatusResult = "Failed"
					};
				}
			}
			else
			{
				henriData = new
				{
					CommandName = "ClearAllLog",
					CommandDate = commandDate,
					StatusResult = "Not run"
				};
			}

			return base.Content(Henri.Format(henriFormat, henriData), "text/html");
		}

		/// <summary>
		/// Reads a counter from the device; the page shows only whether the command succeeded.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetCounter()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";

			object henriData;

			// CounterName is parsed into CounterNameTypes with a null default, and UsageEntityId
			// also defaults to null; both are passed to the builder unchanged.
			var counterName = this.ParseEnum<CounterNameTypes>("CounterName", null);
			var usageEntityId = this.Request.Params.AsString("UsageEntityId", null, false);

			var soapRequest = await this.WesSession.OpenPlatformDevice.SendSoapCommand(this.WesSession.Logger,
				(osmb, token) => osmb.GetCounter(token, counterName, usageEntityId), Cancellation);

			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				henriData = new
				{
					CommandName = "GetCounter",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				henriData = new
				{
					CommandName = "GetCounter",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}

			return base.Content(Henri.Format(henriFormat, henriData), "text/html");
		}

		/// <summary>
		/// Requests a printer counter named by a PrinterCounterNameTypes value; the page heading
		/// reads GetPrinterCount rather than the action name.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetPrintCount()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";

			object henriData;

			var counterName = this.ParseEnum<PrinterCounterNameTypes>("CounterName", null);

			var soapRequest = await this.WesSession.OpenPlatformDevice.SendSoapCommand(this.WesSession.Logger,
				(osmb, token) => osmb.GetPrintCount(token, counterName), Cancellation);

			// Unlike the log actions, success here does not also require a non-null ResultMessage,
			// since the reply is not parsed.
			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				henriData = new
				{
					CommandName = "GetPrinterCount",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				henriData = new
				{
					CommandName = "GetPrinterCount",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}

			return base.Content(Henri.Format(henriFormat, henriData), "text/html");
		}

		#endregion

		#endregion

	}
}
