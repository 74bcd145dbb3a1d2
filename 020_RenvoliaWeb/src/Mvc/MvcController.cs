using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Authentication;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Mvc.Factories;
using Renvolia.Web.Mvc.Security;

namespace Renvolia.Web.Mvc
{
	#region Abstract MVC Controller...

	/// <summary>Classe de base des controleurs MVC</summary>
	[DebuggerDisplay("Action={m_context.Action}, Req={m_context.Verb} {m_context.VirtualUri}, Handler={m_context.Application.ApplicationPath}")]
	public abstract class MvcController
	{

		#region Private Fields...

		/// <summary>Infos sur le context courant</summary>
		private MvcControllerContext m_context;

		#endregion

		#region Protected Properties...

		/// <summary>Context of the MVC Action currently being executed</summary>
		protected MvcControllerContext ControllerContext => m_context;

		/// <summary>Access to the current HTTP Context</summary>
		protected IDspWebContext HttpContext => m_context.HttpContext;

		/// <summary>Access to the Service Resolver associated with the current Request</summary>
		[Obsolete("Oh Noes! This property is not safe to call from within the constructor! Please use argument dependency injection instead!")]
		protected IServiceProvider Resolver => m_context.Resolver;

		/// <summary>Access to the HTTP request</summary>
		protected DspWebRequest Request => m_context.Request;

		/// <summary>Access to the HTTP response</summary>
		protected DspWebResponse Response => m_context.Response;

		/// <summary>Access to the HTTP server</summary>
		protected DspWebServer Server => m_context.HttpContext.Server;

		/// <summary>Propriétés de l'utilisateur courant</summary>
		protected ClaimsPrincipal User => m_context.HttpContext.User;

		/// <summary>Feature d'authentification</summary>
		protected IDspWebAuthenticationFeature Authentication => m_context.HttpContext.Authentication;

		/// <summary>Action courante</summary>
		protected IMvcAction Action => m_context.Action;

		/// <summary>Application MCV courante</summary>
		protected MvcApplication Application => m_context.Application;

		/// <summary>Profiler courant</summary>
		protected IProfiler Profiler => m_context.HttpContext.Profiler;

		/// <summary>Détermine si la requête a été attachée à une session</summary>
		[Obsolete("Session are not supported anymore")]
		public bool IsAttachedToSession { get; internal set; }

		/// <summary>Détermine si l'application tourne en mode debug</summary>
		public bool IsDebugMode => m_context.IsDebugMode;

		/// <summary>Jeton d'annulation de la requête actuelle</summary>
		public CancellationToken Cancellation => m_context.Cancellation;

		/// <summary>Version de l'application</summary>
		public string Version => m_context.Application?.Version ?? string.Empty;

		/// <summary>Détermine si la requête contient un body</summary>
		/// <returns>True s'il y a un body, sinon False</returns>
		protected bool HasBody => m_context.Request.HasBody;

		/// <summary>Retourne le body de la requête, sous la forme d'une chaine</summary>
		/// <returns>Contenu du body, ou une chaine vide si il n'y en a pas</returns>
		protected string BodyText => m_context.Request.BodyText ?? string.Empty;

		/// <summary>Retourne le body de la requête, sous la forme d'un tableau d'octets</summary>
		/// <returns>Contenu du body, ou un tableau vide si il n'y en a pas</returns>
		protected byte[] BodyData => m_context.Request.Body ?? Array.Empty<byte>();

		/// <summary>Open a memory stream on the request body (if any)</summary>
		/// <remarks>It is the responsibliity of the caller to Dispose this stream when finished!</remarks>
		protected System.IO.Stream GetBodyStream()
		{
			// Each call opens a new stream over BodyData. With no body the stream wraps an empty
			// array, so reading it ends at once.
			return new System.IO.MemoryStream(this.BodyData);
		}

		#endregion

		#region BindBody(...)...

		/// <summary>Try to body the body of the request, depending on the Content-Type header, into a dynamic object</summary>
		/// <returns>Dynamic object parsed from the body, or null</returns>
		protected dynamic BodyAsDynamic()
		{
			return this.BodyAsDynamic(null);
		}

		internal object BindPostBodyAsDynamic(ICrystalTypeResolver resolver)
		{
			return this.BodyAsDynamic(resolver);
		}

		/// <summary>Try to body the body of the request, depending on the Content-Type header, into a dynamic object</summary>
		/// <returns>Dynamic object parsed from the body, or null</returns>
		protected virtual object BodyAsDynamic(ICrystalTypeResolver resolver)
		{
			var request = m_context.Request;
			if (!request.HasBody) return null;

			using (m_context.Profiler.Step("MVC.BodyAsDynamic", ProfiledAction.Serialization))
			{
				if (request.IsJsonBody)
				{
					var json = request.GetBodyAsJson();
					// A null resolver is allowed. A non-null one must also be a JSON resolver,
					// otherwise an exception is thrown before any conversion.
					if (resolver != null && resolver is not ICrystalJsonTypeResolver)
					{
						throw new InvalidOperationException("Specified resolver of type " + resolver.GetType().Name + " cannot resolve JSON data because it does not implement ICrystalJsonTypeResolver");
					}
					return json.ToDynamic(resolver as ICrystalJsonTypeResolver);
				}

				// The content type is compared as an exact string, so a value carrying a parameter
				// such as a charset does not take this branch. If the form has no "xml" field,
				// control falls through to the XML and format checks below.
				if (request.IsPost && request.ContentType == "application/x-www-form-urlencoded")
				{
					// on suppose que le post contient les données dans le champ "xml"
					var xmlText = request.Form.AsString("xml", null);
					if (!string.IsNullOrEmpty(xmlText))
					{ // here be XML!
						var xml = new XmlDocument();
						// With no resolver, DTDs and external entities referenced by the posted
						// XML are not fetched while loading.
						xml.XmlResolver = null;
						xml.LoadXml(xmlText);
						return xml.DocumentElement == null ? DynamicXmlNode.Null : DynamicXmlNode.ToDynamicObject(xml.DocumentElement, null);
					}
				}

				// A raw XML body is recognised but always rejected here. The format exception
				// below covers every other content type.
				if (request.IsXmlBody)
				{
					throw new NotImplementedException("XML deserialization to dynamic is not implemented");
				}

				throw new FormatException("The body format could not be recognized");
			}
		}

		/// <summary>Try to deserialize the body of the request, using the specified resolver to guess the document type</summary>
		/// <param name="settings">Parser settings to use. If null, the default settings for the controller will be used</param>
		/// <param name="resolver">Resolver that determines the type of the result object</param>
		/// <param name="required">If true, the body should not be empty. If false (the default), an empty body will return a default instance</param>
		protected T BodyAs<T>(CrystalJsonSettings settings = null, ICrystalTypeResolver resolver = null, bool required = false)
		{
			var request = m_context.Request;
			// Without a body, required=true throws. Otherwise the default of T is returned, which
			// is null for reference types and zero or empty for value types.
			if (request == null || !request.HasBody)
			{
				if (required) throw new InvalidOperationException("Required request body is missing");
				return default;
			}

			using (m_context.Profiler.Step("MVC.BodyAs<T>", ProfiledAction.Serialization))
			{
				if (request.IsJsonBody)
				{
					var json = request.ParseBodyAsJson(settings);

					// Same rule as BodyAsDynamic: a resolver that is not a JSON resolver is
					// rejected, and null is accepted.
					if (resolver != null && resolver is not ICrystalJsonTypeResolver)
					{
						throw new InvalidOperationException("Specified resolver of type " + resolver.GetType().Name + " cannot resolve JSON data because it does not implement ICrystalJsonTypeResolver");
					}

					return json.As<T>(required, (ICrystalJsonTypeResolver) resolver);
				}

				if (request.IsXmlBody)
				{
					throw new NotSupportedException("XML deserialization is not supported");
				}

				throw new FormatException("The body format could not be recognized");
			}
		}

		/// <summary>Try to body the body of the request, depending on the Content-Type header, into a XML document</summary>
		/// <returns>XML document parsed from the body, or null</returns>
		protected XmlDocument BodyAsXml()
		{
			var request = m_context.Request;
			if (request == null || !request.HasBody) return null;

			using (m_context.Profiler.Step("MVC.BodyAsXml", ProfiledAction.Serialization))
			{
				if (request.IsXmlBody)
				{
					return request.GetBodyAsXml();
				}
				throw new InvalidOperationException("The body does not seem to be a XML document");
			}
		}

		/// <summary>Try to body the body of the request, depending on the Content-Type header, into a JSON value</summary>
		/// <returns>JSON value parsed from the body, or <see cref="JsonNull.Missing"/> if the request does not contain a body.</returns>
		protected JsonValue BodyAsJson()
		{
			var request = m_context.Request;
			// A missing body gives JsonNull.Missing rather than null, while a body that is not
			// JSON throws.
			if (request == null || !request.HasBody) return JsonNull.Missing;

			using (m_context.Profiler.Step("MVC.BodyAsJson", ProfiledAction.Serialization))
			{
				if (request.IsJsonBody)
				{
					return request.GetBodyAsJson();
				}
				throw new JsonSyntaxException("The body does not seem to be a JSON document");
			}
		}

		/// <summary>Try to deserialize the body of the request as a <see cref="JsonObject"/></summary>
		/// <param name="required">If <see langword="true"/>, the body must be present, and must be a valid JSON object</param>
		/// <returns><see cref="JsonObject"/> read from the body of the request, or <see langword="null"/> if the body was missing or is <see cref="JsonNull.Missing"/>/<see cref="JsonNull.Null"/>.</returns>
		protected virtual JsonObject BodyAsJsonObject(bool required = false)
		{
			var request = m_context.Request;
			if (request == null || !request.HasBody)
			{
				if (required) throw new InvalidOperationException("Request has no body");
				return null;
			}

			using (m_context.Profiler.Step("MVC.BodyAsJson", ProfiledAction.Serialization))
			{
				if (request.IsJsonBody)
				{
					var value = request.GetBodyAsJson();
					// IsNull covers both JsonNull.Null and JsonNull.Missing. Either one gives
					// null, unless required is true.
					if (value.IsNull)
					{
						if (required) throw new InvalidOperationException("The body contains a null or empty JSON document");
						return null;
					}

					// A valid JSON value that is not an object, such as an array or a number,
					// throws even when required is false.
					if (!value.IsMap) throw new JsonSyntaxException("The body contains a JSON value, but it is not an Object");

					// cast direct!
					return (JsonObject) value;
				}

				throw new JsonSyntaxException("The body does not seem to be a JSON document");
			}
		}

		#endregion

		#region Actions...

		/// <summary>
		/// A context without an HttpContext is rejected up front, because nearly every protected
		/// property goes through m_context.HttpContext.
		/// </summary>
		internal void PrepareContext(MvcControllerContext context)
		{
			Contract.NotNull(context);
			if (context.HttpContext == null) throw new ArgumentException("Required WebContext is missing", nameof(context));
			m_context = context;
		}

		/// <summary>
		/// After this call every property that reads m_context throws a NullReferenceException, so
		/// nothing may use the controller past ReleaseContext.
		/// </summary>
		internal void ReleaseContext()
		{
			m_context = null;
		}

		[SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
		[SuppressMessage("ReSharper", "PossibleNullReferenceException")]
		internal virtual async Task<DspResult> ExecuteAsync()
		{
			var context = m_context;

			var ct = context.Cancellation;
			// Cancellation is checked only once, before any hook runs. After that the token is
			// passed only to the action executor.
			ct.ThrowIfCancellationRequested();

			var p = context.Profiler;

			// Anonymous callers get the first chance here, before any other hook. A non-null
			// result from OnAnonymousRequest is returned as is, so OnBeforeAction, the action and
			// OnAfterAction are all skipped. This call sits outside the try blocks, so an
			// exception from it never goes through HandleError.
			if (!this.HttpContext.User.Identity.IsAuthenticated)
			{ // try to authorize...

				// auth menu etc..., ca reste a definir par site...
				var dspResult = this.OnAnonymousRequest();
				if (dspResult != null) return dspResult;
			}

			DspResult result;

			try
			{
				using (p.Step("MVC.OnBeforeAction", ProfiledAction.Framework))
				{
					result = this.OnBeforeAction(context.Arguments);
					// The async hook runs only when the synchronous hook returned null. Its
					// default is a default ValueTask, which completes with null.
					if (result == null)
					{
						result = await this.OnBeforeActionAsync(context.Arguments);
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// actionHasExecuted is false here, because the failure happened in OnBeforeAction
				// or OnBeforeActionAsync. A handled result then skips the action and goes straight
				// to OnAfterAction.
				if (!HandleError(e, false, out result))
				{
					throw;
				}
			}

			// A non-null result from the before-hooks or the error handler means the action is
			// never invoked.
			if (result == null)
			{

				object? rawResult = null;
				try
				{

					using (p.Step(context.Action.FullName, ProfiledAction.Info))
					{
						// invoke the action
						rawResult = await context.Executor.InvokeAsync(this, context.Arguments, context.Cancellation).ConfigureAwait(false);
					}

				}
				catch (TargetInvocationException e)
				{

					// But if it was an abort exception, the handler is supposed to have already completed the response
					// That is, we do as if the action had completed successfully, and pass the explicit result to OnAfterAction(..)
					if (e.InnerException is DspRequestAbortException abort)
					{
						using (p.Step("MVC.OnAfterAction", ProfiledAction.Framework))
						{
							return this.OnAfterAction(abort.Result, true) ?? abort.Result;
						}
					}

					// Any other TargetInvocationException is rethrown here without going through
					// HandleError, because the general catch clause below does not see exceptions
					// thrown from a sibling catch.
					throw;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// A handled error result replaces the action's value, and rawResult stays
					// null.
					if (!HandleError(e, true, out result))
						throw;
				}

				if (result == null)
				{
					// Returning null, or having no return value, gives 204 for GET and the shared
					// success result for any other verb.
					if (rawResult == null)
					{ // The controller has returned "nothing", which usually means propagate the HTTP Status code to the client
						result = m_context.Request.IsGet ? DspResult.NoContent : DspResult.Success;
					}
					else
					{
						result = DspResult.FromObject(rawResult);
					}
				}
			}

			using (p.Step("MVC.OnAfterAction", ProfiledAction.Framework))
			{
				// OnAfterAction may replace the result, but a null from it keeps the current
				// result, so the response is never null.
				return this.OnAfterAction(result, false) ?? result;
			}
		}

		internal bool HandleError(Exception error, bool actionHasExecuted, out DspResult result)
		{
			bool handled;
			try
			{
				using (m_context.Profiler.Step("MVC.OnUnhandledError", ProfiledAction.Framework))
				{
					result = this.OnUnhandledError(error, actionHasExecuted, out handled);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{ // if the callback breaks itself, we cannot continue
				result = default;
				return false;
			}

			// A null result means OnUnhandledError declined the error, so the caller rethrows it,
			// whatever the handled flag says.
			if (result == null) return false;

			// A result that is not marked as handled is thrown inside a DspRequestAbortException.
			// HandleError is always called from a catch block in ExecuteAsync, so this exception
			// leaves ExecuteAsync to its caller and OnAfterAction is not run. A handled result is
			// instead returned as true and goes on through the normal pipeline.
			if (!handled)
			{ // We should abort the pipeline now, and send the result... OR return it as-it to OnAfterAction

				// We throw an exception to abort the callstack, that Execute(...) will catch and convert back into a DspResult...
				throw new DspRequestAbortException(result);
			}
			return true;
		}

		internal void Cleanup()
		{
			this.OnCleanup();
		}

		#endregion

		#region Virtual Handlers...

		protected void ReduceLogFootPrint()
		{
			Profiler?.Stop(false);
		}

		protected internal virtual DspResult OnOptionsRequest()
		{
			return null;
		}

		protected virtual void OnCleanup()
		{ }

		/// <summary>Called before the action is invoked.</summary>
		/// <param name="args">Method arguments</param>
		/// <remarks>If the result is null, the action is executed normally.
		/// If the method returns a non-null value, action <b>is not executed</b>, and the result is directly returned to the client.</remarks>
		protected virtual DspResult OnBeforeAction(object[] args)
		{ // return null to continue execution
			return null;
		}

		/// <summary>Called before the action is invoked.</summary>
		/// <param name="args">Method arguments</param>
		/// <remarks>If the result is null, the action is executed normally.
		/// If the method returns a non-null value, action <b>is not executed</b>, and the result is directly returned to the client.</remarks>
		protected virtual ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{ // return null to continue execution
			return default;
		}

		/// <summary>Action invoked after</summary>
		/// <param name="result"></param>
		/// <param name="wasAborted"></param>
		/// <remarks>If the result is non-null, it is used instead of the action's value.
		/// If the method returns a non-null value, this value is directly returnd to</remarks>
		protected virtual DspResult OnAfterAction(DspResult result, bool wasAborted)
		{ // return a new result to override execution
			return result;
		}

		protected virtual DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			handled = false;
			return null;
		}

		protected virtual DspResult OnErrorResult(DspResult result)
		{
			return result;
		}

		protected virtual DspResult OnAnonymousRequest()
		{
			return null;
		}

		#endregion

		#region Caching Methods...

		protected void SetExpiration(TimeSpan? expires)
		{
			// A null expiration leaves the response's current caching unchanged. NoCache passes
			// TimeSpan.Zero instead.
			if (expires.HasValue)
				this.Response.SetExpiration(expires);
		}

		protected void NoCache()
		{
			this.Response.SetExpiration(TimeSpan.Zero);
		}

		protected void SetCacheParameters(TimeSpan? expires = null, DateTime? lastModified = null, string etag = null)
		{
			if (expires.HasValue) this.SetExpiration(expires);
			if (lastModified.HasValue) this.Response.LastModified = lastModified.Value;
			// Only a null etag is skipped. An empty string is still assigned.
			if (etag != null) this.Response.ETag = etag;
		}

		#endregion

		#region Common Results...

		protected DspHttpResult Success()
		{
			return DspResult.Success;
		}

		protected DspResult Success(HttpStatusCode code, string description = null)
		{
			return new DspHttpResult(code, description);
		}

		protected DspResult Success(int code, string description = null)
		{
			//note: on ne donne pas de .Result, car la valeur sucess va dépendre du format de réponse souhaité 
			return new DspHttpResult((HttpStatusCode) code, description);
		}

		protected DspResult NoContent()
		{
			return DspResult.NoContent;
		}

		/// <summary>Declare a request as being wrong, with an optionnal custom status message</summary>
		protected DspResult Failed(HttpStatusCode statusCode, string statusMessage = null)
		{
			return new DspHttpResult(statusCode, statusMessage);
		}

		/// <summary>Declare a request as being wrong, with an optionnal custom status message</summary>
		protected DspResult Failed(HttpStatusCode statusCode, string format, params object[] args)
		{
			// Formatting uses the invariant culture, so numbers and dates in the message do not
			// depend on the server's locale.
			return new DspHttpResult(statusCode, String.Format(CultureInfo.InvariantCulture, format, args));
		}

		protected DspResult NotFound(string statusDescription = null)
		{
			//NOTE: pour l'API, mettre la description dans la réponse peut servir de message d'erreur descriptif de ce qui n'a pas été trouvé (stream, fichier, image, ...)
			return statusDescription == null
				? DspResult.NotFound
				: DspResult.AsHttp(HttpStatusCode.NotFound, statusDescription);
		}

		/// <summary>Declare that the request does not contains a valid request and cannot be handled (400)</summary>
		/// <param name="description">Optionnal reason for the bad request</param>
		protected DspResult BadRequest(string description = null)
		{
			//NOTE: c'est pas top si on est sur un site normal :/
			return new DspHttpResult(HttpStatusCode.BadRequest, description);
		}

		/// <summary>Require the use of a body in request</summary>
		/// <param name="description">Optionnal error message</param>
		/// <returns>Renvoie une expception de type param si le body est manquant ou vide</returns>
		protected DspResult MissingBody(string? description = null)
		{
			// The description, when given, becomes both the exception message and the status
			// message. Each falls back to its own default text.
			return new DspExceptionResult(new ArgumentException(description ?? "Required message body is missing"), DspExceptionResult.ErrorFormat.Auto, HttpStatusCode.BadRequest, description ?? "Missing body");
		}

		/// <summary>Require the use of a specific parameter</summary>
		/// <param name="name">Name of the parameter</param>
		/// <param name="description">Optional error message</param>
		/// <returns>Returns an exception if the parameter is missing</returns>
		protected DspResult MissingParameter(string name, string? description = null)
		{
			return new DspExceptionResult(new ArgumentException(description ?? "Required parameter is missing", name), DspExceptionResult.ErrorFormat.Auto, HttpStatusCode.BadRequest, description ?? "Missing parameter");
		}

		/// <summary>Require the use of a specific parameter</summary>
		/// <param name="name">Name of the parameter</param>
		/// <param name="description">Optional error message</param>
		/// <returns>Returns an exception if the parameter is missing</returns>
		protected DspResult EmptyParameter(string name, string? description = null)
		{
			return new DspExceptionResult(new ArgumentException(description ?? "Specified Array parameter is empty", name), DspExceptionResult.ErrorFormat.Auto, HttpStatusCode.BadRequest, description ?? "Empty array parameter");
		}

		/// <summary>Declare that a parameter is invalid</summary>
		/// <param name="name">Name of the parameter</param>
		/// <param name="description">Optional error message</param>
		/// <returns>Returns an exception if the parameter is missing</returns>
		protected DspResult InvalidParameter(string name, string? description = null)
		{
			return new DspExceptionResult(new ArgumentException(description ?? "Specified parameter is invalid", name), DspExceptionResult.ErrorFormat.Auto, HttpStatusCode.BadRequest, description ?? "Invalid parameter");
		}

		/// <summary>Declare that a parameter is invalid</summary>
		/// <param name="name">Name of the parameter</param>
		/// <param name="format">Format string</param>
		/// <param name="args">Arguments to the format string</param>
		/// <returns>Répond avec le header 400 et l'exception correspondante</returns>
		protected DspResult InvalidParameter(string name, string format, params object[] args)
		{
			string s = String.Format(CultureInfo.InvariantCulture, format, args);
			return new DspExceptionResult(new ArgumentException(s, name), DspExceptionResult.ErrorFormat.Auto, HttpStatusCode.BadRequest, s);
		}

		/// <summary>Require the user to be authentified</summary>
		/// <returns>Répond avec le header 401 et corps de réponse vide</returns>
		protected DspResult Unauthorized()
		{
			return DspResult.Unauthorized;
		}

		/// <summary>Require the user to be authentified</summary>
		/// <param name="message"></param>
		protected DspResult Unauthorized(string message)
		{
			//NOTE: c'est pas top si on est sur un site normal :/
			return new DspHttpResult(HttpStatusCode.Unauthorized, message);
		}

		/// <summary>Deny</summary>
		/// <returns>Répond avec le header 403 et corps de réponse vide</returns>
		protected DspResult Forbidden()
		{
			return DspResult.Forbidden;
		}

		/// <summary>Deny</summary>
		/// <param name="message"></param>
		protected DspResult Forbidden(string message)
		{
			return new DspHttpResult(HttpStatusCode.Forbidden, message);
		}

		/// <summary>Indique que le body de la requête ne peut pas être traité (415)</summary>
		protected DspResult UnsupportedMediaType()
		{
			return DspResult.UnsupportedMediaType;
		}

		/// <summary>Indique que le 'body de la requête ne peut pas être traité (415)</summary>
		/// <remarks>Peut optionnellement être utilisé pour donner plus d'informations techniques destinées au déboggage. Ces informations ne doivent <b>jamais</b> être montrées à l'utilisateur final.</remarks>
		protected DspResult UnsupportedMediaType(string message)
		{
			return new DspHttpResult(HttpStatusCode.UnsupportedMediaType, message);
		}

		/// <summary>Propage une exception</summary>
		/// <param name="error">Erreur</param>
		protected DspResult Error(Exception error)
		{
			return new DspExceptionResult(error, DspExceptionResult.ErrorFormat.Auto);
		}

		/// <summary>Propage une exception</summary>
		/// <param name="error">Erreur</param>
		/// <param name="format">Format de sérialisation</param>
		protected DspResult Error(Exception error, DspExceptionResult.ErrorFormat format)
		{
			return new DspExceptionResult(error, format);
		}

		/// <summary>Propage une exception, avec un code de réponse custom</summary>
		/// <param name="error">Erreur</param>
		/// <param name="statusCode">Code d'erreur HTTP souhaité</param>
		/// <param name="statusMessage">Description courte du code d'erreur HTTP</param>
		protected DspResult Error(Exception error, HttpStatusCode statusCode, string? statusMessage = null)
		{
			return new DspExceptionResult(error, DspExceptionResult.ErrorFormat.Auto, statusCode, statusMessage);
		}

		#endregion

		#region Redirections...

		protected DspRedirectResult Redirect(string url)
		{
			return new DspRedirectResult(url);
		}

		/// <summary>Redirect to another action</summary>
		/// <param name="actionName">Nom de l'action cible</param>
		/// <param name="routeValues">Valeurs de route pour atteindre l'action</param>
		protected DspRedirectResult RedirectToAction(string actionName, object? routeValues = null)
		{
			return new DspRedirectResult(m_context.GenerateActionUrl(actionName, routeValues: routeValues));
		}

		/// <summary>Redirect to another action</summary>
		protected DspRedirectResult RedirectToAction(string actionName, string controllerName, object routeValues = null)
		{
			return new DspRedirectResult(m_context.GenerateActionUrl(actionName, controllerName, routeValues: routeValues));
		}

		/// <summary>Redirect to another action</summary>
		protected DspRedirectResult RedirectToAction(string actionName, string controllerName, string applicationName, object routeValues = null)
		{
			return new DspRedirectResult(m_context.GenerateActionUrl(actionName, controllerName, applicationName, routeValues));
		}

		#endregion

		#region Content Generation...

		protected DspStringResult Content(string text, string contentType = null, Encoding encoding = null)
		{
			var response = m_context.Response;
			// Content type, encoding, status code and status description are read from the
			// response when this is called. Any change to Response.StatusCode must therefore come
			// before this call.
			return new DspStringResult(text, contentType ?? response.ContentType, encoding ?? response.BodyEncoding, response.StatusCode, response.StatusDescription);
		}

		protected DspHtmlResult Html(string html, string contentType = null, Encoding encoding = null)
		{
			var response = m_context.Response;
			return new DspHtmlResult(html, contentType ?? response.ContentType, encoding ?? response.BodyEncoding, response.StatusCode, response.StatusDescription);
		}

		protected DspBinaryResult Binary(byte[] data, string contentType = null)
		{
			var response = m_context.Response;
			return new DspBinaryResult(data, contentType ?? response.ContentType, response.StatusCode, response.StatusDescription);
		}

		protected DspBinaryResult Binary(Slice data, string contentType = null)
		{
			var response = m_context.Response;
			return new DspBinaryResult((data), contentType ?? response.ContentType, response.StatusCode, response.StatusDescription);
		}

		protected DspMultipartResult Multipart(HttpMimeMultipartMessage message, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
		{
			var response = m_context.Response;
			return new DspMultipartResult(message, statusCode, statusMessage);
		}

		protected DspBinaryResult DownloadAsAttachment(string fileName, byte[] data, string contentType = null)
		{
			// The header is written to the live response right away, even though the body goes out
			// later through the returned result. A null or empty file name sets no header.
			if (!String.IsNullOrEmpty(fileName))
				m_context.Response.Headers.Set("Content-Disposition", "attachment; filename=" + HttpHeader.EncodeValue(fileName, true));
			return this.Binary(data, contentType);
		}

		protected DspBinaryResult DownloadAsAttachment(string fileName, Slice data, string contentType = null)
		{
			if (!String.IsNullOrEmpty(fileName))
				m_context.Response.Headers.Set("Content-Disposition", "attachment; filename=" + HttpHeader.EncodeValue(fileName, true));
			return this.Binary(data, contentType);
		}

		protected DspStringResult DownloadAsAttachment(string fileName, string data, string contentType = null, Encoding encoding = null)
		{
			if (!String.IsNullOrEmpty(fileName))
				m_context.Response.Headers.Set("Content-Disposition", "attachment; filename=" + HttpHeader.EncodeValue(fileName, true));
			return this.Content(data, contentType, encoding);
		}

		#endregion

		#region Xml Methods...

		protected DspXmlResult Xml(string xmlText, string contentType = null, Encoding encoding = null)
		{
			var response = m_context.Response;
			return new DspXmlResult(xmlText, contentType ?? response.ContentType, encoding ?? response.BodyEncoding, response.StatusCode, response.StatusDescription);
		}

		protected DspXmlResult Xml(CrystalXmlBuilder builder, string contentType = null, Encoding encoding = null)
		{
			var response = m_context.Response;
			return new DspXmlResult(builder.Close(), contentType ?? response.ContentType, encoding ?? response.BodyEncoding, response.StatusCode, response.StatusDescription);
		}

		#endregion

		#region JSON Methods...

		protected DspJsonResult Json(object data, CrystalJsonSettings? settings = null, ICrystalJsonTypeResolver? customResolver = null, string? contentType = null, HttpStatusCode? statusCode = null, string? statusDescription = null)
		{
			var response = m_context.Response;
			// When statusCode is given without a description, the description is null rather than
			// the response's current one, so a 404 is not sent with a leftover "OK".
			return new DspJsonResult(
				data,
				settings ?? JsonSettings,
				customResolver,
				contentType ?? response.ContentType,
				statusCode ?? response.StatusCode,
				statusDescription ?? (statusCode == null ? response.StatusDescription : null)
			);
		}

		protected DspJsonPResult JsonP(string callback, object data, CrystalJsonSettings? settings = null, ICrystalJsonTypeResolver? customResolver = null, string? contentType = null)
		{
			Contract.NotNullOrEmpty(callback);

			var response = m_context.Response;
			return new DspJsonPResult(callback, data, settings ?? JsonSettings, customResolver, contentType ?? response.ContentType, response.StatusCode, response.StatusDescription);
		}

		/// <summary>Default settings used when serializing parameters of an action that return a POCO</summary>
		protected virtual CrystalJsonSettings JsonSettings => CrystalJsonSettings.JsonCompact;

		protected DspJsonTextResult JsonText(string jsonText, string? contentType = null)
		{
			var response = m_context.Response;
			return new DspJsonTextResult(jsonText, contentType ?? response.ContentType, response.StatusCode, response.StatusDescription);
		}

		#endregion

		#region Utils...

		/// <summary>Génère l'URL d'une action dans le contrôleur courant</summary>
		/// <param name="actionName">Nom de l'action</param>
		/// <param name="routeValues">Valeurs des paramètres</param>
		/// <returns>URL relative à l'application courante de l'action demandée</returns>
		protected string? ActionUrl(string actionName, object? routeValues = null)
		{
			return m_context.GenerateActionUrl(actionName, routeValues: routeValues);
		}

		/// <summary>Génère l'URL d'une action dans un contrôleur donné</summary>
		/// <param name="actionName">Nom de l'action</param>
		/// <param name="controllerName">Nom du contrôleur</param>
		/// <param name="routeValues">Valeurs des paramètres</param>
		/// <returns>URL relative à l'application courante de l'action demandée</returns>
		protected string? ActionUrl(string actionName, string controllerName, object? routeValues = null)
		{
			// The suffix "Controller" is 10 characters long, so "HomeController" becomes "Home". A
			// name without the suffix is passed through unchanged.
			string ctrlName = controllerName.EndsWith("Controller") ? controllerName.Substring(0, controllerName.Length-10) : controllerName;
			return m_context.GenerateActionUrl(actionName, ctrlName, routeValues: routeValues);
		}

		/// <summary>Génère une URL de contenu</summary>
		/// <param name="href">URL virtuelle</param>
		/// <param name="parameters">Valeurs additionnelle de paramètres (optionnel)</param>
		/// <returns>URL résolue utilisable pour se créer un lien</returns>
		protected string ContentUrl(string href, object? parameters = null)
		{
			return m_context.GenerateContentUrl(href, parameters);
		}

		/// <summary>Returns a task that is already marked as "Done"</summary>
		protected static Task Done()
		{
			return Task.CompletedTask;
		}

		/// <summary>Returns a task that is already marked as "Cancelled"</summary>
		/// <param name="ct"></param>
		protected static Task Cancelled(CancellationToken ct = default)
		{
			return TaskHelpers.FromCancellation(ct);
		}

		#endregion

		#region Static Factories...

		internal static IMvcControllerFactory CreateGenericFactory(Type controllerType)
		{ // called by reflection
			Contract.NotNull(controllerType);
			// Checked before MakeGenericType so the error names the controller type.
			if (!typeof(MvcController).IsAssignableFrom(controllerType))
				throw ThrowHelper.InvalidOperationException("The specified controller type '{0}' does not derive from base class MvcController", controllerType.GetFriendlyName());

			var factory = Activator.CreateInstance(typeof(GenericMvcControllerFactory<>).MakeGenericType(controllerType)) as IMvcControllerFactory;
			if (factory == null) throw ThrowHelper.InvalidOperationException("Failed to create generic factory for controller type '{0}'", controllerType.GetFriendlyName());
			return factory;
		}

		internal static List<IMvcAction> EnumMvcActions(IMvcControllerFactory factory)
		{
			Contract.NotNull(factory);

			// GetMethods also returns inherited public methods. For those, DeclaringType is the
			// base class, so a class-level attribute on the derived controller does not reach
			// them. Non-public methods count too: the print API declares its operations internal.
			MethodInfo[] methods = factory.ControllerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
			var actions = new List<IMvcAction>(methods.Length);
			foreach (var method in methods)
			{
				// A method becomes an action when the method itself or its declaring type carries
				// an MvcActionAttribute.
				var attrs = PackActionAttributes(GetCustomAttributes<MvcActionAttribute>(method, true));
				if (attrs != null)
				{ // on passe les attributs à la fabrique pour voir si elle arrive à instancier les objets à partir de la méthode
					var action = GetCustomAction(method, factory, attrs.AcceptedVerbs, attrs.Template, attrs.Extensions, attrs.RouteOptions);
					if (action != null) actions.Add(action);
				}
			}
			return actions;
		}

		#endregion

		#region Static Utilitites...

		internal static MvcActionHandler GetCustomAction(MethodInfo method, IMvcControllerFactory factory, HttpVerbs acceptedVerbs, string routeTemplate, string[] routeExtensions, MvcRouteOptions routeOptions)
		{
			// usually only one of these will be non-null
			var action = new MvcActionHandler(method.DeclaringType, factory, method, acceptedVerbs, routeTemplate, routeExtensions, routeOptions);

			// Security attributes are combined the same way. When none are found, the handler
			// keeps its own default SecurityMode.
			var security = MvcSecurityAttribute.Pack(GetCustomAttributes<MvcSecurityAttribute>(method, true));
			if (security != null) action.SecurityMode = security.Mode;

			return action;
		}

		[return: MaybeNull]
		internal static T PackActionAttributes<T>(T[] stack) where T : MvcActionAttribute, new()
		{ // used to combine attributes, when declared at both class+method level

			// No attributes gives null, meaning the method is not an action.
			if (stack == null || stack.Length == 0) return default(T);
			// A single attribute is returned as the declared instance, not a merged copy.
			if (stack.Length == 1) return stack[0];

			var instance = new T();
			// GetCustomAttributes lists method attributes first and class attributes after.
			// Walking backwards therefore merges class-level entries into the new instance first
			// and method-level ones last.
			for (int i = stack.Length - 1; i >= 0; i--)
			{
				instance.Merge(stack[i]);
			}

			return instance;
		}

		/// <summary>Looks for a method that matches a specific controller, verb and route template</summary>
		public static MvcActionHandler? GetCustomAction<TController>(string methodName, HttpVerbs acceptedVerbs, string routeTemplate, string[]? routeExtensions = null, MvcRouteOptions routeOptions = MvcRouteOptions.Default)
			where TController : MvcController
		{
			// we don't need a valid Global or HttpContext instance, since we are only interested in fetching method definition
			var factory = new GenericMvcControllerFactory<TController>(null, null);

			var method = MvcActionHandler.FindMethodByName(factory.ControllerType, methodName);
			// An unknown method name gives null instead of throwing.
			if (method == null) return null;

			return GetCustomAction(method, factory, acceptedVerbs, routeTemplate, routeExtensions, routeOptions);
		}

		internal static T[]? GetCustomAttributes<T>(MethodInfo method, bool canBeInheritedFromClass) where T : Attribute
		{ // gather attributes on method + its class

			// method first
			object[] mAttribs = method.GetCustomAttributes(typeof(T), true);
			// then declaring type
			object[] iAttribs = canBeInheritedFromClass ? method.DeclaringType.GetCustomAttributes(typeof(T), true) : null;

			// convert this back to an strong-typed array
			int total = (mAttribs.Length + (iAttribs != null ? iAttribs.Length : 0));
			// Returns null, not an empty array, when neither the method nor its class has the
			// attribute. PackActionAttributes treats both cases the same way.
			if (total == 0) return null;

			var list = new List<T>(total);
			foreach (var o in mAttribs)
			{
				if (o is T t) list.Add(t);
			}
			if (iAttribs != null)
			{
				foreach (var o in iAttribs)
				{
					if (o is T t) list.Add(t);
				}
			}

			return list.ToArray();
		}

		/// <summary>Return the first custom attribute of the specified type on a class/interface. This does NOT look for attributes of the same type on methods!</summary>
		/// <typeparam name="T">Type of the attribute to search</typeparam>
		/// <param name="type">Class type</param>
		[return: MaybeNull]
		internal static T GetCustomAttribute<T>(Type type) where T : Attribute
		{
			// Reflection does not define the order of returned attributes, so when several are
			// present "first" is whichever comes back first.
			object[] iAttribs = type.GetCustomAttributes(typeof(T), true);
			return iAttribs.Length > 0 ? (iAttribs[0] as T) : default(T);
		}

		#endregion
	}

	#endregion

}
