/*
 * Page controller for the WES 3.0 simulator, which renders the login, jobs, app chooser and scan
 * views. Before the actions run, GetSessionHandler finds the device session and fills ViewData
 * with the device id, queue type, jQuery flag and small-screen mode. The view names come from the
 * nested strategy set in the constructor.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.WES.Simulator;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Simulator30.Controllers
{
	[MvcController(ControllerName = "SimuWeb30", VirtualPath = "~/")]
	public class Simulator30WebController : Wes30WebControllerBase
	{
		public Simulator30WebController(WatchdocContext watchdoc) : base(watchdoc)
		{
			// Set in the constructor so that every view lookup, including ViewNamesGenerator.Scan,
			// goes through the simulator names.
			ViewNamesGenerator = new Simu30ViewNamesGeneratorStrategy();
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string deviceId = Request.Params.AsString("deviceId");
			if(String.IsNullOrEmpty(deviceId)) 
			{
				deviceId = Request.Headers["deviceId"];
			}
			Contract.NotNullOrEmpty(deviceId, "deviceId");

			ViewData["DeviceId"] = deviceId;
			var handler = await Simulator30Helper.GetSessionHandler(this.Watchdoc, deviceId, Cancellation);
			var queueType = handler.WesInstance.Type;
			ViewData["QueueType"] = queueType;

			var noJQuery = Request.Params.Get("noJQuery");
			// Only the exact string "true" turns the flag on.
			ViewData["NoJQuery"] = noJQuery == "true";

			var smallScreenParam = Request.Params.Contains("SmallScreen") ? Request.Params.AsBoolean("SmallScreen") : (bool?) null;
			// An explicit SmallScreen parameter wins and is written back to the handler. Without
			// it, the handler's stored value decides. So after one request with SmallScreen=true,
			// later requests stay small until SmallScreen=false is sent.
			bool isSmallScreen = smallScreenParam.HasValue ? smallScreenParam.GetValueOrDefault() : handler.ScreenResolution == "small";

			if (isSmallScreen)
			{
				handler.ScreenResolution = "small";
			}
			else
			{
				handler.ScreenResolution = null;
			}

			ViewData["SmallScreenModeEnabled"] = isSmallScreen;
			return handler;
		}

		[HttpGet]
		public DspResult Simu()
		{
			string loginMode = WesSession.WesInstance.LoginMode;
			var model = new SimuViewModel
			{
				SimulatorUrl = ActionUrl(loginMode, new { deviceId = QueueId })
			};
			return base.View(model);
		}

		[HttpGet]
		public virtual Task<DspResult> ChoseApp()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			var result = base.View("ChoseApp");
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);

			return Task.FromResult<DspResult>(result);
		}

		[HttpGet]
		public async Task<DspResult> Scan()
		{
			// A nonce is put in the view only when backup security is on and a user is connected.
			if (WesSession.IsBackupSecurityEnabled && WesSession.IsUserConnected)
			{
				ViewData["Nonce"] = WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name, null, true);
			}
			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
			ViewData["DefaultDisplayMode"] = WesSession.WesInstance.ConfigNode.GetInt("scan/display-settings/default-display-mode", 0).ToString();
			// The flag is turned into lower-case "true" or "false"; the defaults are display mode
			// 0 and switching off.
			ViewData["AllowDisplayModeSwitching"] = WesSession.WesInstance.ConfigNode.GetBoolean("scan/display-settings/allow-display-mode-switching", false).ToString().ToLower();
			var result = base.View(ViewNamesGenerator.Scan, GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);
			ViewData["ScanBrand"] = Simulator30Helper.GetScanBrand(Queue, SupportedScanBrand.Km);
			return result;
		}

		protected override DspResult RedirectToLogin()
		{
			// Keeps the deviceId so that the login page finds the same session.
			return RedirectToAction("Login", new { deviceId = QueueId});
		}

		protected override DspResult OnBeforeAction(params object[] args)
		{
			ViewData["OemProductName"] = Renvolia.Oem.Watchdoc.Name;

			return base.OnBeforeAction(args);
		}
		/// <summary>
		/// Replaces five view names with plain names for the simulator views.
		/// </summary>
		protected class Simu30ViewNamesGeneratorStrategy : ViewNamesGeneratorStrategy
		{
			public override string Login
			{
				get
				{
					return "Login";
				}
			}

			public override string Jobs
			{
				get
				{
					return "Jobs";
				}
			}

			public override string JobDetails
			{
				get
				{
					return "JobDetails";
				}
			}

			public override string BrowsePages
			{
				get
				{
					return "BrowsePages";
				}
			}

			public override string DeletePages
			{
				get
				{
					return "DeletePages";
				}
			}
		}
	}
}
