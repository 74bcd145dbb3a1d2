/*
 * An MVC controller for the device web pages under ~/2.0/Web, built on WesWebWebController.
 * GetSessionHandler finds the device session from the QueueId parameter, the DEVICE_SERIAL_NUMBER
 * header and the remote address, and puts values into ViewData for the views. Login first closes a
 * session whose user is still connected, or else refreshes the spooler event subscription, then
 * hands over to the base login. The redirect overrides carry QueueId so the next request can find
 * the same handler.
 */
namespace Renvolia.WES.Oki.sXP2
{
	using System;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Runtime;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Views;
	using Renvolia.WES.Web;
	using Renvolia.Watchdoc.SpoolMonitor;

	[MvcController(ControllerName = "OkiWeb20", VirtualPath = "~/2.0/Web")]
	public class OkisXP2WebController : WesWebWebController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(OkisXP2WebController));

		/// <summary>
		/// SelfRegDone and UnknownUser are new members rather than overrides, so they can only be
		/// reached through this concrete type.
		/// </summary>
		protected sealed class OkiViewNamesGeneratorStrategy : ViewNamesGeneratorStrategy
		{
			public override string Login => "OkiWeb20/Login";

			public override string SelfReg => "OkiWeb20/SelfReg";

			public override string Jobs => "OkiWeb20/Jobs";

			public override string JobDetails => "OkiWeb20/JobDetails";

			public override string JobZoom => "OkiWeb20/JobZoom";

			public override string JobEdit => "OkiWeb20/JobEdit";

			public string SelfRegDone => "OkiWeb20/SelfRegDone";

			public string UnknownUser => "OkiWeb20/UnknownUser";
		}

		/// <summary>
		/// Typed as the nested class and not the base strategy so that UnknownUser stays reachable.
		/// </summary>
		private readonly OkiViewNamesGeneratorStrategy m_okiViewNamesGenerator;

		public OkisXP2WebController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
			this.m_okiViewNamesGenerator = new OkiViewNamesGeneratorStrategy();
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// Un device a besoin d'un identifiant unique pour chacune de ses requêtes.
			// Il y a 3 sources d'unicité potentielles:
			// * QueueName, mais cela suppose que l'on installe une Queue par device (pratique pour les TopAccess imbriqués, mais pire dans le cas contraire)
			// * DEVICE_SERIAL_NUMBER (nécessaire pour certains modèles)
			// * Une IP fixe
			var request = this.Request;

			var queueId = request.Params["QueueId"];
			var deviceSerialNumber = request.Headers["DEVICE_SERIAL_NUMBER"];
			string deviceIp = request.RemoteAddress;

			ViewData["QueueId"] = queueId;
			ViewData["screenSizeName"] = "oki";

			// A null result means no session handler matched this IP, queue and serial number
			// combination.
			var sessionHandler = await OkisXP2Helper.GetSessionHandler(this.Watchdoc, deviceIp, queueId, deviceSerialNumber, Cancellation);

			if (sessionHandler == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("could not get session handler for request comming from " + deviceIp);
				}
				// The request fails here, so no view is rendered when the device is not
				// recognised.
				throw new ArgumentException("could not get session handler for request comming from " + deviceIp);
			}

			ViewData["CustomLogo"] = sessionHandler.WesInstance.CustomLogo;

			return sessionHandler;
		}

		public override async Task<DspResult> Login()
		{
			// The base session can be another handler type, in which case the cast yields null and
			// the request gets MethodNotAllowed.
			var handler = this.WesSession as OkisXP2SessionHandler;
			if (handler == null)
			{
				var sResult = DspResult.MethodNotAllowed;
				this.WesSession.Logger.DumpDspResponse(WesTraceLevel.All, sResult, this.Response);
				return sResult;
			}

			// S'il ya eu une etape non validée avant auparavant, on la termine d'abord.
			if (handler.IsUserConnected)
			{
				await handler.OnSessionEndAsync(Cancellation);
			}
			else
			{
				// Synchronisation avec le spooler pour récupérer le compteur de page du device.
				try
				{
					// A failure here is logged as a warning only, unless it is fatal, and the
					// login still goes on.
					await handler.EventSubscriptionManager.CheckSubscription(handler, this.Cancellation);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Queue[" + this.QueueId + "] could not retrieve accounting logs due to " + ex.Message);
					}
				}
			}

			return await base.Login();
		}

		protected override DspResult RedirectToLogin()
		{
			// QueueId is passed on so that GetSessionHandler can find the same device on the
			// redirected request.
			return RedirectToAction("Login", new { QueueId = this.QueueId });
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			return RedirectToAction("JobDetails", new { QueueId = this.QueueId, id = jobId });
		}

		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction("Jobs", new { QueueId = this.QueueId });
		}

		[HttpGet]
		public DspResult UnknownUser()
		{
			// Logged at WesTraceLevel.All before the result is returned.
			var result = View(m_okiViewNamesGenerator.UnknownUser);
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}
	}
}
