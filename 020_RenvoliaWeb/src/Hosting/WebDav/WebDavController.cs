namespace Renvolia.Web.Hosting.WebDav
{
	using System;
	using System.Net;
	using System.Reflection;
	using System.Security.Claims;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Mvc.Security;
	using JetBrains.Annotations;

	/// <summary>Base implementation for a WebDav server handler</summary>
	public abstract class WebDavController
	{

		/// <summary>
		/// 207 is the WebDAV Multi-Status code, cast from its number.
		/// </summary>
		public static HttpStatusCode MultiStatus  = (HttpStatusCode) 207;

		#region Request Properties...

		/// <summary>Request context of the request</summary>
		protected DspWebContext Context { get; private set; }

		/// <summary>Token that is triggered when the request is aborted</summary>
		protected CancellationToken Cancellation => this.Context.Cancellation;

		/// <summary>Request of the current request</summary>
		protected DspWebRequest Request => this.Context.Request;

		/// <summary>Response of the current request</summary>
		protected DspWebResponse Response =>this.Context.Response;

		/// <summary>Current request application handler</summary>
		protected WebDavApplication Application => (WebDavApplication) this.Context.ApplicationInstance;

		/// <summary>User Claims for the current request (authenticated or not)</summary>
		protected ClaimsPrincipal User => this.Context.User;

		/// <summary>Name of the file being processed, or an empty string if the request was a folder</summary>
		public string FileName { get; private set; }

		/// <summary>Name of the parent folder of the request, or an empty string if the request was directly the application root folder</summary>
		public string LastFolderName { get; private set; }

		#endregion

		#region Body Parsing..

		/// <summary>True if the request has a payload</summary>
		protected bool HasBody => Request.HasBody;

		/// <summary>Query body, as text</summary>
		protected string BodyText => Request.GetBodyAsText() ?? string.Empty;

		/// <summary>Query body, as raw bytes</summary>
		protected byte[] BodyData => Request.GetBodyAsBytes() ?? Array.Empty<byte>();

		#endregion

		/// <summary>
		/// Binds the controller to one request and must precede ExecuteAsync. For
		/// "~/Files/docs/a.txt", FileName is "a.txt" and LastFolderName is "docs". For
		/// "~/Files/docs/", FileName is "".
		/// </summary>
		public void PrepareContext(DspWebContext ctx)
		{
			Contract.NotNull(ctx, nameof(ctx));
			this.Context = ctx;
			this.FileName = System.IO.Path.GetFileName(ctx.VirtualUri);
			this.LastFolderName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(ctx.VirtualUri));
		}

		/// <summary>
		/// Only Context is cleared. FileName and LastFolderName keep the last request's values.
		/// </summary>
		public void ReleaseContext()
		{
			this.Context = null;
		}

		/// <summary>Execute the current request</summary>
		/// <returns>A result that will be used to write the response</returns>
		public virtual async Task<DspResult> ExecuteAsync()
		{		
			var ctx = this.Context;
			var ct = ctx.Cancellation;
			// A request that is already cancelled fails before any hook runs.
			ct.ThrowIfCancellationRequested();

			var profiler = ctx.Profiler;

			// If the user is not authenticated, call the hook to allow overrides
			if (!this.User.Identity.IsAuthenticated)
			{
				// A non-null result from OnAnonymousRequest is returned directly and skips every
				// later step, including OnAfterAction.
				var result = this.OnAnonymousRequest();
				if (result != null)
				{
					return result;
				}
			}

			DspResult actionResult;

			#region Before

			// Errors from OnBeforeAction go through HandleError with actionHasExecuted false. If
			// it returns false, the original exception is rethrown. A DspRequestAbortException it
			// throws here leaves ExecuteAsync.
			try
			{
				using (profiler.Step("WEBDAV.OnBeforeAction", ProfiledAction.Framework))
				{
					actionResult = await this.OnBeforeAction();
				}
			}
			catch (Exception e) when(!e.IsFatalError())
			{
				if (!HandleError(e, false, out actionResult))
				{
					throw;
				}
			}

			#endregion

			// A non-null result from OnBeforeAction skips the verb method but still goes through
			// OnAfterAction.
			if (actionResult == null)
			{ // the result has not been overriden, run the action

				#region Action

				// call the correct method for the HTTP verb
				// => this should output to the response object

				try
				{
					var verb = ctx.Request.HttpVerb;
					// An unset verb returns 501 directly, without OnAfterAction.
					if (verb == HttpVerb.None)
					{
						return DspResult.AsHttp(HttpStatusCode.NotImplemented, "Method Not Supported");
					}

					using (profiler.Step($"WEBDAV.{verb}", ProfiledAction.Info))
					{
						switch (verb)
						{
							case HttpVerb.OPTIONS:
							{
								actionResult = await this.OptionsRequest();
								break;
							}
							case HttpVerb.PROPFIND:
							{
								actionResult = await this.PropFindRequest();
								break;
							}
							case HttpVerb.PROPPATCH:
							{
								actionResult = await this.PropPatchRequest();
								break;
							}
							case HttpVerb.MKCOL:
							{
								actionResult = await this.MkColRequest();
								break;
							}
							case HttpVerb.GET:
							{
								actionResult = await this.GetRequest();
								break;
							}
							case HttpVerb.HEAD:
							{
								actionResult = await this.HeadRequest();
								break;
							}
							case HttpVerb.POST:
							{
								actionResult = await this.PostRequest();
								break;
							}
							case HttpVerb.DELETE:
							{
								actionResult = await this.DeleteRequest();
								break;
							}
							case HttpVerb.PUT:
							{
								actionResult = await this.PutRequest();
								break;
							}
							case HttpVerb.COPY:
							{
								actionResult = await this.CopyRequest();
								break;
							}
							case HttpVerb.MOVE:
							{
								actionResult = await this.MoveRequest();
								break;
							}
							default:
							{
								actionResult = DspResult.AsHttp(HttpStatusCode.NotImplemented, "Method Not Supported");
								break;
							}
						}
					}

				}
				catch (TargetInvocationException tie)
				{
					// Only a wrapped DspRequestAbortException is handled. Its result goes to
					// OnAfterAction with wasAborted true, and a null from the hook keeps the abort
					// result.
					if (!(tie.InnerException is DspRequestAbortException draex))
					{
						throw;
					}
					using (profiler.Step("WEBDAV.OnAfterAction", ProfiledAction.Framework))
					{
						return await this.OnAfterAction(draex.Result, true) ?? draex.Result;
					}
				}
				catch(Exception e) when (!e.IsFatalError())
				{
					// A DspRequestAbortException thrown by HandleError here is not caught by the
					// sibling TargetInvocationException clause, so it leaves ExecuteAsync.
					if (!HandleError(e, true, out actionResult))
					{
						throw;
					}
				}

				// A GET with no result answers NoContent, and any other verb answers Success.
				if (actionResult == null)
				{ // no error, but no result, so we probably just want to send a 200 OK
					actionResult = this.Request.IsGet ? DspResult.NoContent : DspResult.Success;
				}

				#endregion
			}

			#region After

			using (profiler.Step("MVC.OnAfterAction", ProfiledAction.Framework))
			{
				// OnAfterAction may replace the result. A null return keeps the current one.
				return await OnAfterAction(actionResult, false) ?? actionResult;
			}

			#endregion
		}

		/// <summary>
		/// Returns false when the caller must rethrow the original error, and true when result
		/// replaces it and the pipeline continues. A result with handled false is thrown as
		/// DspRequestAbortException. Exceptions thrown by OnUnhandledError count as not handled.
		/// </summary>
		internal bool HandleError(Exception error, bool actionHasExecuted, out DspResult result)
		{
			bool handled;
			try
			{
				// Needs Context to be set, so it is only valid between PrepareContext and
				// ReleaseContext.
				using (this.Context.Profiler.Step("WEBDAV.OnUnhandledError", ProfiledAction.Framework))
				{
					result = this.OnUnhandledError(error, actionHasExecuted, out handled);
				}
			}
			catch (Exception e) when(!e.IsFatalError())
			{
				result = null;
				return false;
			}

			if (result == null)
			{ // the error was not handled
				return false;
			}

			if (!handled)
			{ // the result must be returned ASAP, skipping the rest of the pipeline
				throw new DspRequestAbortException(result);
			}

			// the error was handled, we will proceed to the end of the pipeline
			return true;
		}

		/// <summary>Return the effective security mode of this controller</summary>
		internal MvcSecurityMode GetSecurityMode(string virtualUri)
		{
			// Always Inherit, so the application's default authentication mode applies to every
			// URI.
			return MvcSecurityMode.Inherit;
		}

		/// <summary>Gère une exception à la traîne, qui remonterait autrement sans pouvoir être traitée</summary>
		/// <param name="error">Exception à traiter</param>
		/// <param name="actionHasExecuted">Si true, l'action a déjà été exécutée, et on ne peut plus vraiment renvoyer de 400/404 mais bien une erreur 500</param>
		/// <param name="handled">Si true, indique que l'erreur a été gérée, et que l'exécution continue jusqu'à la fin du pipeline. Si false, le résultat est renvoyé immédiatement.</param>
		/// <returns>Résultat d'action à utiliser si l'erreur a été gérée</returns>
		protected virtual DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			// The default handles nothing: a null result makes the caller rethrow the original
			// exception.
			handled = false;
			return null;
		}

		/// <summary>Method invoked to indicate that the current request is anonymous</summary>
		protected virtual DspResult OnAnonymousRequest()
		{
			// Null lets the anonymous request continue.
			return null;
		}

		/// <summary>Gère l'appel d'une action à 'utilisateur</summary>
		/// <returns>Une tache qui termine lorsque l'action de l'utilisateur a terminé.</returns>
		protected virtual Task<DspResult> OnBeforeAction()
		{
			// Null lets the verb method run.
			return Task.FromResult<DspResult>(null);
		}

		/// <summary>Gère la fin de l'exécution de l'action</summary>
		/// <param name="result">Résultat de l'action</param>
		/// <param name="wasAborted">Si true, indique que l'exécution de l'action a levé une exception de type <see cref="DspRequestAbortException"/></param>
		/// <returns>Tache contenant le résultat final de l'action (qui peut ou non être différent du résultat initial)</returns>
		protected virtual Task<DspResult> OnAfterAction([NotNull] DspResult result, bool wasAborted)
		{
			// An override returning null keeps the original result, because callers fall back with
			// ??.
			return Task.FromResult(result);
		}

		#region Service Methods

		/// <summary>OPTIONS REQUEST</summary>
		public abstract Task<DspResult> OptionsRequest();

		/// <summary>PROPFIND REQUEST</summary>
		public abstract Task<DspResult> PropFindRequest();

		/// <summary>PROPPATCH REQUEST</summary>
		public abstract Task<DspResult> PropPatchRequest();

		/// <summary>MKCOL REQUEST</summary>
		public abstract Task<DspResult> MkColRequest();

		/// <summary>GET REQUEST</summary>
		public abstract Task<DspResult> GetRequest();

		/// <summary>HEAD REQUEST</summary>
		public abstract Task<DspResult> HeadRequest();

		/// <summary>POST REQUEST</summary>
		public abstract Task<DspResult> PostRequest();

		/// <summary>DELETE REQUEST</summary>
		public abstract Task<DspResult> DeleteRequest();

		/// <summary>PUT REQUEST</summary>
		public abstract Task<DspResult> PutRequest();

		/// <summary>COPY REQUEST</summary>
		public abstract Task<DspResult> CopyRequest();

		/// <summary>MOVE REQUEST</summary>
		public abstract Task<DspResult> MoveRequest();

		#endregion

	}

}
