/*
 * Serves the HP device web pages. Before each action, GetSessionHandler resolves the HP session
 * from the request's queueId. It caches the detected screen resolution on that session, points the
 * shared view-name strategy at the matching prefix and fills the common ViewData. Each action then
 * checks that the session is an HPSessionHandler, logs the request, and either redirects with
 * queueId kept in the route or renders a view whose name comes from the prefixed strategy. The
 * nested strategy builds every view name once per request from that prefix.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.WES.HP.ViewModels;
using Renvolia.WES.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.Web.Soap;
using JetBrains.Annotations;

// ReSharper disable InconsistentNaming

namespace Renvolia.WES.HP.Controllers
{
	/// <summary>
	/// Contrôleur du web principal pour un device HP
	/// </summary>
	[MvcController(ControllerName = "HPWeb20", VirtualPath = "~/2.0/Web")]
	public class HPWebController : WesWebWebController
	{
		/// <summary> Nous faisons référence à des vues spécifiques suivant le type de scanner</summary>
		private readonly HPViewNamesGeneratorStrategy HPViewNamesGenerator;

		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", nameof(HPWebController));

		#region Constructors ...

		/// <summary>Ctor</summary>
		public HPWebController([JetBrains.Annotations.NotNull] WatchdocContext watchdoc)
			: base(watchdoc)
		{
			// One instance is stored both as the base ViewNamesGenerator and as the typed field,
			// so the base class's view lookups and this class's extra names (Choice, UnknownUser,
			// SelfRegDone) share the prefix set by UsePrefix.
			this.ViewNamesGenerator = this.HPViewNamesGenerator = new HPViewNamesGeneratorStrategy();
		}

		#endregion

		#region Overrides ...

		/// <summary>Appelé avant d'exécuter l'action demandée</summary>
		protected override DspResult OnBeforeAction(object[] args)
		{
			// The flag is cleared before the base hook runs, so whatever the base does with it
			// sees false on every HP request.
			m_redirectWhenNoUser = false;
			return base.OnBeforeAction(args);
		}

		/// <summary>Obtenir la session de l'utilisateur avec ce terminal</summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			bool isLocal = this.Request.IsLocal;

			string queueId = Request.Params.AsString("queueId");

			// The cast throws if the helper returns a handler of another type; the queueId read
			// above picks which session is loaded.
			var session = (HPSessionHandler) await HPHelper.GetSessionHandler(this.Watchdoc, queueId, Cancellation);
			var queueType = session.WesInstance.Type;

			ViewData["QueueId"] = session.QueueId;
			ViewData["QueueType"] = queueType;

			// Detection runs only while the session has no resolution, so later requests reuse the
			// stored value; "WJ15" is passed as the detector's default.
			if (string.IsNullOrEmpty(session.ScreenResolution))
			{
				HPScreenDetector detector = new HPScreenDetector();
				session.ScreenResolution = detector.ExtractScreenName(Request, screenSizeDefault: "WJ15");
			}

			// UsePrefix compares case-insensitively, so lowering here does not change the result:
			// "WJ40" or "wj40" gives the WJ40 views, while "wj15" keeps the unprefixed names.
			HPViewNamesGenerator.UsePrefix(session.ScreenResolution.ToLowerInvariant());
			ViewData["screenSizeName"] = session.ScreenResolution.ToLowerInvariant();

			ViewData["EnableBrowserDesktopMode"] = isLocal; // les devices distants ne sont pas des PC locaux
			ViewData["ForceErrorMessageInPopup"] = true;
			ViewData["CustomLogo"] = session.WesInstance.CustomLogo;

			string title = "WES / HP";
			ViewData["title"] = title;
			
			// Runs on every request, after the ViewData is filled.
			await session.HPDevice.StoreHttpHeaders(Request, Cancellation);

			// wj40 is special case
			if (String.Equals(session.ScreenResolution, "wj40", StringComparison.OrdinalIgnoreCase))
			{
				// Only the wj40 screen turns off redirect-to-details; other resolutions keep the
				// base value.
				m_redirectToDetails = false;
			}

			return session;
		}

		#endregion

		#region Control redirections when routing

		/// <summary>Redirige vers la page de login</summary>
		protected override DspResult RedirectToLogin()
		{
			// Every redirect carries queueId so the next request resolves the same session in
			// GetSessionHandler.
			return RedirectToAction(nameof(Login), new { queueId = QueueId });
		}

		/// <summary>Redirige vers la page des détails d'un job</summary>
		/// <param name="jobId">Identifiant du job</param>
		protected override DspResult RedirectToJobDetails(string jobId)
		{
			return RedirectToAction(nameof(JobDetails), new { queueId = QueueId, id = jobId });
		}

		///<summary>Redirige vers la page de liste des jobs</summary>
		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction(nameof(Jobs), new { queueId = QueueId });
		}

		#endregion



		#region HTTP Actions

		/// <summary>GET /Choice: Laisse le choix à l'utilisateur (soit imprimer ses jobs, soit faire de l'auto registration</summary>
		[HttpGet]
		public async Task<DspResult> Choice()
		{
			// Any session that is not an HP session gets MethodNotAllowed rather than a view.
			if (!(WesSession is HPSessionHandler session)) return DspResult.MethodNotAllowed;

			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			if (!session.IsUserConnected)
			{
				var redirect = RedirectToAction(nameof(UnknownUser), new { queueId = QueueId });
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, redirect, Response);
				return redirect;
			}

			(var _ , int nbJobs) = await session.GetUserJobsSorted(sortKey: string.Empty, from: 0, count: 0, ct:  Cancellation );

			// NbJobs is the total returned by GetUserJobsSorted called with count 0, so only the
			// total is used and the job list is discarded.
			var viewModel = new ChoiceViewModel
			{
				NbJobs = nbJobs,
				Token = session.UserToken
			};

			var view = View(HPViewNamesGenerator.Choice, viewModel);

			WesSession.Logger.DumpViewResult(WesTraceLevel.All, view, Response);

			return view;
		}

		/// <summary>Page d'atterissage avant login</summary>
		[HttpGet]
		public async Task<DspResult> LandingBeforeLogin()
		{
			if (!(WesSession is HPSessionHandler session))
				return DspResult.MethodNotAllowed;

			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			// reset selfreg session
			if (session.SelfRegSession)
			{
				// either the user did not pass her login or there was no activity during 30 seconds -> discard pending self registration
				if ((DateTime.Now - session.SelfRegTime).TotalSeconds > 30)
				{
					// Example: if SelfRegTime was 45 seconds ago, 45 > 30 and a new
					// self-registration session starts; at exactly 30 seconds nothing is reset.
					session.SelfRegBeginNewSession();
				}
			}

			DspResult result;
			// Read again after the reset step. A pending registration with a card id continues to
			// SelfReg, and one without a card id goes to SelfRegDone.
			if (session.SelfRegSession)
			{
				if (!String.IsNullOrWhiteSpace(session.SelfRegCardId))
				{
					result = RedirectToAction(nameof(SelfReg), new { queueId = QueueId, cardId = session.SelfRegCardId });
					WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
					return result;
				}
				result = RedirectToAction(nameof(SelfRegDone), new { queueId = QueueId });
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}

			// Outside self-registration, a connected user's session is ended first, so this page
			// always leads back to the login page.
			if (session.IsUserConnected)
			{
				await session.EndCurrentSessionAsync(Cancellation);
			}

			result = RedirectToLogin();
			WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>Self registration OK page; For HP, this message should appear during the 30 next seconds</summary>
		[HttpGet]
		public DspResult SelfRegDone()
		{
			if (!(WesSession is HPSessionHandler session))
				return DspResult.MethodNotAllowed;

			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			if( !session.IsUserConnected)
			{
				var redirect = RedirectToAction(nameof(UnknownUser), new {queueId = QueueId});
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, redirect, Response);
				return redirect;
			}

			// A connected user outside self-registration is sent to Choice instead of the
			// confirmation page.
			if (!session.SelfRegSession)
			{
				var redirect = RedirectToAction(nameof(Choice), new { queueId = QueueId });
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, redirect, Response);
				return redirect;
			}

			// The success message shows only when a non-blank card id is still held by the
			// session.
			var viewModel = new SelfRegDoneViewModel
			{
				ShowSelfRegSuccessMessage = !string.IsNullOrWhiteSpace(session.SelfRegCardId),
				Token = session.UserToken
			};

			// Called only after the flag above has been computed from the card id.
			session.SelfRegClearCardId();

			var view = View(HPViewNamesGenerator.SelfRegDone, viewModel);

			WesSession.Logger.DumpViewResult(WesTraceLevel.All, view, Response);

			return view;
		}

		/// <summary>Page shown when the user is not connected</summary>
		[HttpGet]
		public DspResult UnknownUser()
		{
			// Unlike the other actions, this one does not check the session type and relies on
			// WesSession being set.
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			var view = View(HPViewNamesGenerator.UnknownUser);
			WesSession.Logger.DumpDspResponse(WesTraceLevel.All, view, Response);
			return view;
		}

		/// <summary>GET /Logout: Termine la session utilisateur sur le device</summary>
		[HttpGet]
		public async Task Logout()
		{
			if (!(WesSession is HPSessionHandler session))
				return;

			// The UI context id is fetched first because the end-session SOAP message is built
			// from it; the lambda builds that message when SendSoapCommand invokes it.
			string context = await session.HPDevice.ContextStore.GetUiContextId(Cancellation);
			var responseLogout = await session.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.EndUserSession(context), Cancellation);
		}
		#endregion

		#region HPViewNamesGeneratorStrategy

		protected sealed class HPViewNamesGeneratorStrategy : WesWebWebController.ViewNamesGeneratorStrategy
		{

			private string m_prefix = string.Empty;
			/// <summary>
			/// Upper-cased once, so any name that gets a prefix gets it as "WJ40".
			/// </summary>
			private static readonly string PrefixWJ40 = "wj40".ToUpperInvariant();

			private string m_login;
			private string m_selfReg;
			private string m_jobs;
			private string m_jobDetails;
			private string m_jobZoom;
			private string m_jobEdit;
			private string m_choice;
			private string m_unknownUser;
			private string m_selfRegDone;

			public void UsePrefix(string prefix)
			{
				// Only a match with "wj40", in any case, selects a prefix; every other value,
				// including empty, gives no prefix. Example: "wj40" with base Login "Login" gives
				// "WJ40Login", while "wj15" gives "Login".
				string _prefix = string.Equals(prefix, PrefixWJ40, StringComparison.InvariantCultureIgnoreCase) ? PrefixWJ40 : string.Empty;
				m_login = $"{_prefix}{base.Login}";
				m_selfReg = $"{_prefix}{base.SelfReg}";
				m_jobs = $"{_prefix}{base.Jobs}";
				m_jobDetails = $"{_prefix}{base.JobDetails}";
				m_jobZoom = $"{_prefix}{base.JobZoom}";
				m_jobEdit = $"{_prefix}{base.JobEdit}";
				// These three names come from literals rather than base properties, so they follow
				// the same prefix rule.
				m_choice = $"{_prefix}Choice";
				m_unknownUser = $"{_prefix}UnknownUser";
				m_selfRegDone = $"{_prefix}SelfRegDone";
			}

			/// <summary>
			/// Every getter returns null until UsePrefix has run, which GetSessionHandler does
			/// before any action renders a view.
			/// </summary>
			public override string Login => m_login;
			public override string SelfReg => this.m_selfReg;
			public override string Jobs => this.m_jobs;
			public override string JobDetails => this.m_jobDetails;
			public override string JobZoom => this.m_jobZoom;
			public override string JobEdit => this.m_jobEdit;
			public string Choice => this.m_choice;
			public string UnknownUser => this.m_unknownUser;
			public string SelfRegDone => this.m_selfRegDone;

		}

		#endregion

	}
}
