/*
 * Serves the 2.0 web pages for a device, routed under "~/2.0/{queueId}/Web", on top of the shared
 * WES web controller. Before each action it picks a body CSS class from the user agent. It
 * resolves the device session through KMHelper from the queue id. Its redirects carry the queue id
 * back into the route.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;

using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Web;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	[MvcController(ControllerName = "KMWeb20", VirtualPath = "~/2.0/{queueId}/Web")]
	public class KonicaMinoltaWebController : WesWebWebController
	{
		public KonicaMinoltaWebController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			// Set before calling the base method so that the base pre-action logic already
			// redirects when no user is logged in.
			m_redirectWhenNoUser = true;

			var res = base.OnBeforeAction(args);

			var userAgent = Request.UserAgent.ToLowerInvariant();

			string uaClass;
			// Full-screen mode is on by default. Without it, the up to 15 characters after
			// "(custom" decide the class, so a user agent containing "(custom4x)" yields "4x)" and
			// then "webkit4".
			if (userAgent.Contains("webkit"))
			{
				if (Instance.ConfigNode.GetBoolean("pod/use-full-screen", true))
				{
					uaClass = "webkit-full";
				}
				else
				{
					int iClassEnd = userAgent.IndexOf("(custom", StringComparison.Ordinal);

					string customProduct = String.Empty;
					// A match at index 0 is also ignored, which leaves the product empty and gives
					// plain "webkit".
					if (iClassEnd > 0)
					{
						customProduct = userAgent.Substring(iClassEnd + 7, Math.Min(15, userAgent.Length - iClassEnd - 7));
					}

					uaClass = customProduct.StartsWith("4", StringComparison.Ordinal) ? "webkit4" : "webkit";
				}
			}
			else
			{
				uaClass = "netfront";
			}
			// These class names match the suffixes of the 2.0 style bundles published in
			// KMHelper.CreateHandler.
			ViewData["BodyClass"] = uaClass;
			ViewData["CustomLogo"] = Instance.CustomLogo;
			return res;
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string deviceSerial = null;
			// The first string among the action arguments is taken as the queue id, and the
			// "queueId" header is the fallback when none is found.
			foreach (object o in ControllerContext.Arguments)
			{
				deviceSerial = o as string;
				if (deviceSerial != null) break;
			}

			if (String.IsNullOrEmpty(deviceSerial))
			{
				deviceSerial = Request.Headers["queueId"];
			}

			// A missing queue id fails the contract before any lookup, and a failed lookup throws
			// from KMHelper.GetSessionHandler.
			Contract.NotNullOrEmpty(deviceSerial, "queueId");
			var handler = await KMHelper.GetSessionHandler(Watchdoc, deviceSerial, Cancellation);

			Contract.NotNull(handler, "session");
			// Pod precision override is off unless configured, and it is exposed to views together
			// with the resolved queue id.
			ViewData["OverridePrecision"] = handler.WesInstance.ConfigNode.GetBoolean("pod/override-precision", false);
			ViewData["QueueId"] = handler.Queue.Id;

			return handler;
		}

		protected override DspResult RedirectToLogin()
		{
			return RedirectToAction("Login", new { queueId = this.QueueId });
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			return RedirectToAction("JobDetails", new { queueId = this.QueueId, id = jobId });
		}

		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction("Jobs", new { queueId = this.QueueId });
		}
	}
}
