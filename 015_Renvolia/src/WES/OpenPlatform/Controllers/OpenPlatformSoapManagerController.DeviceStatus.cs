/*
 * Answers a GET by sending a device-status SOAP command to the session's device and rendering the
 * outcome as an HTML page from a Henri template.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Templating.Henri;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformSoapManagerController : MvcController
	{
		#region Get Methods
		[HttpGet]
		public async Task<DspResult> GetDeviceStatus()
		{
			// Taken before the command is sent, so it records when the request started.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								 "<h2>{{=StatusResult}}</h2>";
			object formatterResult = null;

			SoapRequest soapRequest = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger,
				(osmb, t) => osmb.GetDeviceStatus(t), base.Cancellation);

			// Success needs both a result and no failure; otherwise only the Failed heading
			// renders.
			if (soapRequest.HasResult && !soapRequest.HasFailed)
			{
				// Appended only on success, since its placeholders are filled only by the success
				// object below.
				henriFormat +=
					"<ul>" +
					"<li>Device Status: {{=DeviceStatus}}</li>" +
					"<li>Power Status: {{=PowerStatus}}</li>" +
					"<li>Printer Status: {{=PrinterStatus}}</li>" +
					"</ul>";


				SoapMessage soapMessageResult = soapRequest.ResultMessage;
				string deviceStatus = soapMessageResult.Method.DeviceStatus.Status;
				string powerStatus = soapMessageResult.Method.PowerStatus.Status;
				string printerStatus = soapMessageResult.Method.PrinterStatus.Status;
				formatterResult = new { CommandName = "GetDeviceStatus", CommandDate = commandDate, StatusResult = "Succeed", DeviceStatus = deviceStatus, PowerStatus = powerStatus, PrinterStatus = printerStatus };
			}
			else
			{
				formatterResult = new { CommandName = "GetDeviceStatus", CommandDate = commandDate, StatusResult = "Failed" };
			}

			// Template and object are paired per branch so every placeholder has a matching
			// property.
			return Content(HenriFormatter.Format(henriFormat, formatterResult), "text/html");
		}
		#endregion
	}
}
