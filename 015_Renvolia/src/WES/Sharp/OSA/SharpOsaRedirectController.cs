/*
 * Sends a GET on Index under ~/1.0/Web straight to the Login action of the OsaWeb20 controller, so
 * this entry point only forwards the device onward.
 */
using System.Security.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.WES.Models;
using Renvolia.WES.Sharp.OSA.Models;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor.WES.Sharp;
using System;

namespace Renvolia.WES.Sharp.OSA
{
	[MvcController(ControllerName = "OsaRedirect", VirtualPath = "~/1.0/Web")]
	public class SharpOsaRedirectController : MvcController
	{

		[HttpGet]
		public DspResult Index()
		{
			return RedirectToAction("Login", "OsaWeb20");
		}
	}
}
