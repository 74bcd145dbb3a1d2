/*
 * Handles Ricoh SOP device authentication with login sanitizing enabled in the base controller.
 * After the base logout completes, it reads the instance's DisableAccounting flag. When accounting
 * is enabled, the session handler's ProcessAccounting runs on a background task and the logout
 * returns success without waiting for it.
 */
namespace Renvolia.WES.Ricoh.Sop
{
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES.Java;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;

	[MvcController(ControllerName = "WesRicohAuth30", VirtualPath = "~/3.0/Auth")]
	public class RicohSopAuthController : WesJavaAuthController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "RicohSopAuthController");

		public RicohSopAuthController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
			m_sanitizeLogin = true;
		}

		[HttpPost("~/1.0/Auth/Logout")]
		public override async Task<DspResult> Logout()
		{
			await base.Logout();
			// The handler is captured after the base logout, so the background task keeps a
			// reference to it.
			var sessionHandler = (RicohSopSessionHandler)base.WesSession;

			bool disableAccounting = (((RicohSopWesInstance)base.WesSession.WesInstance).DisableAccounting);
			if (Sioux.IsDebug) Sioux.Debug($"WES accounting is {(!disableAccounting ? "enabled" : "disabled" )} for {base.QueueId}{(!disableAccounting ? ", let's call Ricoh WEB API to get job logs." : "")}");
			if (!disableAccounting)
			{
				if (Sioux.IsDebug) Sioux.Debug("Will run WES accounting suction");
				// Task.Run starts accounting without awaiting it.
				Task.Run(() =>
				{
					sessionHandler.ProcessAccounting();
				}
				).Observed();
			}

			return this.Success();
		}
	}
}
