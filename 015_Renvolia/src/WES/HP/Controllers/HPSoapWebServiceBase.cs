using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using JetBrains.Annotations;

namespace Renvolia.WES.HP.Controllers
{
	/// <summary>
	/// Classe de base pour les web services SOAP lorsque l'on est dans le cadre de HP.
	/// Permet d'avoir accès à la session de terminal.
	/// </summary>
	public abstract class HPSoapWebServiceBase : SoapWebService
	{

		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		#region WatchdocContext

		/// <summary>Accès au contexte Watchdoc</summary>
		protected WatchdocContext Watchdoc { get; }

		#endregion

		#region HPSession ...

		/// <summary>Accès à la session HP au cours de l'action</summary>
		protected HPSessionHandler HPSession { get; private set; }

		#endregion

		#region Constructor / Destructor

		protected HPSoapWebServiceBase([NotNull] WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc);
			this.Watchdoc = watchdoc;
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Runs before every SOAP action and sets HPSession, so actions and OnAfterAction can use
		/// it. The first argument is taken as the session id. With no arguments, the id stays null
		/// and is still passed to the lookup.
		/// </summary>
		protected sealed override DspResult OnBeforeAction(object[] args)
		{
			// si le premier paramètre est l'identifiant de session, retrouver la session associée
			string sessionId = null;
			if (args != null && args.Length > 0)
			{
				// The cast throws if the first argument is not a string. A null first argument
				// stays null.
				sessionId = (string) args[0];
			}

			// This hook is synchronous, so the session lookup is waited on here and blocks the
			// request thread.
			HPSession = (HPSessionHandler) HPHelper.GetSessionHandler(Watchdoc, sessionId, Cancellation).GetAwaiter().GetResult();
			
			HPSession.Logger.DumpSoapRequest(WesTraceLevel.API, Request, false);
			return null;
		}

		protected sealed override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			// trace the soap response
			if (HPSession != null)
			{
				var soapResult = result as DspSoapResult;
				if (soapResult != null)
				{
					HPSession.Logger.DumpSoapResponse(WesTraceLevel.API, soapResult, Response.RemoteAddress);
				}
			}

			return base.OnAfterAction(result, wasAborted);
		}

		#endregion

	}

}
