/*
 * Three HTTP GET actions each send one SOAP command to the session's Open Platform device and
 * return a small HTML report of the outcome. Every action stamps a local command time, starts a
 * Henri template, awaits SendSoapCommand with the session logger and the request's cancellation
 * token, then picks an anonymous model marked Succeed or Failed. HenriFormatter.Format merges
 * template and model into the text/html response. Only the environment read turns fields of the
 * reply into output; the environment write builds its payload from the "reset" query parameter.
 */
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Templating.Henri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformSoapManagerController : MvcController
	{
		/// <summary>
		/// Obtains the Application Environment Setting from the Open Platform Device
		/// 
		/// Call to Open Platform Device is:
		/// http://server/2.0/SoapManager/GetApplicationEnvironmentSetting
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetApplicationEnvironmentSetting()
		{
			// The "fffff" pattern prints five fractional-second digits, so a time ends like
			// 14:03:07.12345.
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";
			object result = null;
			// SendSoapCommand supplies osmb and unid to the lambda; unid is passed through and
			// ApplicationNames.EWB selects which application's settings are read.
			var soapResponse = await this.WesSession.OpenPlatformDevice.SendSoapCommand(
				this.WesSession.Logger,
				(osmb, unid) => osmb.GetApplicationEnvironmentSetting(unid, ApplicationNames.EWB),
				cancellationToken: base.Cancellation);

			// Success needs both a result and no failure flag; anything else yields the
			// three-field Failed model, which matches the base template.
			if (soapResponse.HasResult && !soapResponse.HasFailed)
			{
				// These placeholders are appended only on success, so the Failed model never has
				// to supply HomePage, NbURL or URLInfo.
				henriFormat += "<ul><li>Home Page: {{=HomePage}}</li>" +
					"<li>Enable EWB History: {{=EnableEWBHistory}}</li>" +
					"<li>ProxyPac Enable: {{=ProxyPacEnable}}</li>" +
					"</ul><h3>{{=NbURL}} URL(s) found</h3><ul>{{=URLInfo}}</ul>";
				var resultSoap = soapResponse.ResultMessage;
				// Device strings are HTML-encoded here because they are placed inside HTML markup.
				string homePage = WebUtility.HtmlEncode(resultSoap.Method.ApplicationEnvironmentSetting.HomePage);
				string enable = WebUtility.HtmlEncode(resultSoap.Method.ApplicationEnvironmentSetting.EnableEWBHistory);
				string proxyPac = WebUtility.HtmlEncode(resultSoap.Method.ApplicationEnvironmentSetting.ProxyPac.Enable);
				int nbUrl = 0;
				// URLInfo is markup built by hand: two URL entries give NbURL = 2 and two list
				// items. The int ID is formatted without encoding.
				StringBuilder urlInfo = new StringBuilder(4096);
				foreach (var url in resultSoap.Method.ApplicationEnvironmentSetting.URLList.URL)
				{
					nbUrl += 1;
					int id = url.ID;
					string name = WebUtility.HtmlEncode(url.Name);
					string address = WebUtility.HtmlEncode(url.Address);
					string hardKey = WebUtility.HtmlEncode(url.HardKey);
					urlInfo.Append("<li><h4>URL details:</h4>")
						.AppendFormat("<h5>ID: {0}</h5>", id)
						.AppendFormat("<h5>Name: {0}</h5>", name)
						.AppendFormat("<h5>Address: {0}</h5>", address)
						.AppendFormat("<h5>HardKey: {0}</h5>", hardKey)
						.Append("</li>");
				}
				result = new
				{
					CommandName = "GetApplicationEnvironmentSetting",
					CommandDate = commandDate,
					StatusResult = "Succeed",
					HomePage = homePage,
					EnableEWBHistory = enable,
					ProxyPacEnable = proxyPac,
					NbURL = nbUrl,
					URLInfo = urlInfo.ToString()
				};
			}
			else
			{
				result = new
				{
					CommandName = "GetApplicationEnvironmentSetting",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}
			// The same path renders success and failure; only the template length and model fields
			// differ.
			return base.Content(HenriFormatter.Format(henriFormat, result), "text/html");
		}

		/// <summary>
		/// Sets the Application Environment Setting on the Open Platform Device
		/// 
		/// Call to Open Platform Device is:
		/// http://server/2.0/SoapManager/SetApplicationEnvironmentSetting
		/// </summary>
		[HttpGet]
		public async Task<DspResult> SetApplicationEnvironmentSetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";
			object result = null;
			// A missing "reset" parameter counts as false, so the default call installs this
			// server's login page.
			bool reset = Request.Params.AsBoolean("reset", false);
			// With reset the device gets a fixed home page and no URL list; otherwise the home
			// page and the single URL entry both point to the Login action of OpenPlatformWeb20
			// for the current QueueId.
			var applicationEnvironmentSetting = (reset) ?
				new ApplicationEnvironmentSetting()
				{
					HomePage = "http://www.vendor.example",
					EnableEWBHistory = false,
					ProxyPacEnable = false
				} :
				new ApplicationEnvironmentSetting()
				{
					HomePage = ActionUrl("Login", "OpenPlatformWeb20", new { queueId = QueueId }),
					EnableEWBHistory = false,
					ProxyPacEnable = false,
					URLList = new List<ApplicationNameAddress>()
					{
						new ApplicationNameAddress()
						{
							// The name is the upper-cased Watchdoc name plus a "-yyyyMMddHHmmss"
							// timestamp, so each write yields a different name.
							Id = 1,
							Name = Renvolia.Oem.Watchdoc.Name.ToUpperInvariant() + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
							Address = ActionUrl("Login", "OpenPlatformWeb20", new { queueId = QueueId }),
							HardKey = HardKeys.Print
						}
					},
					BootupURL = WesSession.IsMDSMode ? base.ActionUrl("Login", "OpenPlatformWeb20", new { queueId = QueueId }) : null
				};
			var soapResponse = await this.WesSession.OpenPlatformDevice.SendSoapCommand(
				this.WesSession.Logger,
				(osmb, unid) => osmb.SetApplicationEnvironmentSetting(unid, applicationEnvironmentSetting),
				cancellationToken: base.Cancellation);
			// Only the status is reported; the reply carries no fields that this action shows.
			if (soapResponse.HasResult && !soapResponse.HasFailed)
			{
				result = new
				{
					CommandName = "SetApplicationEnvironmentSetting",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				result = new
				{
					CommandName = "SetApplicationEnvironmentSetting",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}
			return base.Content(HenriFormatter.Format(henriFormat, result), "text/html");
		}

		/// <summary>
		/// Obtains the Security Setting from the Open Platform Device
		/// 
		/// Call to Open Platform Device is:
		/// http://server/2.0/SoapManager/GetSecuritySetting
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetSecuritySetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			var henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";
			object result = null;
			var soapResponse = await this.WesSession.OpenPlatformDevice.SendSoapCommand(
				this.WesSession.Logger,
				(osmb, unid) => osmb.GetSecuritySetting(unid),
				cancellationToken: base.Cancellation);

			// The security settings in the reply are not rendered; the page shows only whether the
			// command succeeded.
			if (soapResponse.HasResult && !soapResponse.HasFailed)
			{
				result = new
				{
					CommandName = "GetSecuritySetting",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				result = new
				{
					CommandName = "GetSecuritySetting",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}
			return base.Content(HenriFormatter.Format(henriFormat, result), "text/html");
		}
	}
}
