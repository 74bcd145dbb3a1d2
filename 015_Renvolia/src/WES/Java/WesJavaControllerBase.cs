/*
 * Base for API controllers that serve device requests. Before each action it reads a device id
 * from a header or request parameter, resolves that device's session handler through a replaceable
 * delegate, and stores the handler, its instance and its queue as per-request state for derived
 * actions. Responses are JSON objects with a single Result or Error member, and errors take an
 * HTTP status from their code unless the caller gives one. Unhandled exceptions become typed error
 * responses, except request aborts, which are passed back unhandled. Requests and responses are
 * logged through the resolved session's logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.WES.Models;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Globalization.Wml;

namespace Renvolia.WES.Java
{

	public abstract class WesJavaControllerBase : ApiController
	{
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		public const string WesDeviceIdHeader = "X-WES-DeviceID";
		public const string WesSessionIdHeader = "X-WES-SessionID";

		public string DefaultWmlApp { get; protected set; } = "wes";

		/// <summary>
		/// Can be replaced per controller; if set to null, OnBeforeActionAsync falls back to the
		/// static default, which resolves through WesJavaHelper and records device activity.
		/// </summary>
		public Func<WatchdocContext, string, MvcControllerContext, ValueTask<WesJavaSessionHandler>> OnGetSessionHandler { get; set; } = s_defaultSessionHandler;

		private static readonly Func<MvcControllerContext, string> s_defaultGetDeviceIdHandler = GetDeviceIdFromContext;
		private static readonly Func<WatchdocContext, string, MvcControllerContext, ValueTask<WesJavaSessionHandler>> s_defaultSessionHandler = GetSessionHandler;

		protected WesJavaControllerBase(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc);

			this.Watchdoc = watchdoc;
		}

		#region Request State

		/// <summary>Handler for the current Session</summary>
		protected WesJavaSessionHandler WesSession { get; private set; }

		/// <summary>Instance associated to the this session</summary>
		protected WesJavaInstance Instance { get; private set; }

		/// <summary>Queue associated to the this session</summary>
		protected JobQueue Queue { get; private set; }

		/// <summary>Id of the Queue associated to the session</summary>
		protected string QueueId => this.Queue.Id;

		/// <summary>DeviceId associated with this session, usually the one received in the body of a POST request</summary>
		protected string DeviceId { get; set; }

		/// <summary>Security Identity of the currently logged in user</summary>
		protected Authentication.Token UserToken => this.WesSession.UserToken;

		#endregion

		protected WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Null by default, in which case GetDeviceIdFromContext is used: the device header first,
		/// then the request parameter.
		/// </summary>
		public Func<MvcControllerContext, string> OnGetDeviceId { get; set; }

		/// <summary>
		/// Uses the current application's resolver when none is registered under DefaultWmlApp.
		/// </summary>
		protected WmlResolver Wml => WmlMessages.GetResolver(this.DefaultWmlApp) ?? WmlMessages.CurrentApplication;

		/// <summary>
		/// default(HttpStatusCode) is 0 and means "not given", so the response status is left as it
		/// is; the payload is wrapped, e.g. Result(42) serializes as {"Result":42}.
		/// </summary>
		protected DspJsonResult Result<T>(T result, HttpStatusCode statusCode = default(HttpStatusCode))
		{
			if (statusCode != default(HttpStatusCode)) base.Response.StatusCode = statusCode;
			return base.Json(new {
				Result = result
			}, this.JsonSettings);
		}

		protected DspJsonResult Error(WesError error, HttpStatusCode statusCode = default(HttpStatusCode))
		{
			// An explicit status always wins over the code; e.g. an AuthenticationError with no
			// status becomes 401, and any code not listed here becomes 500.
			if (statusCode == default(HttpStatusCode))
			{
				switch (error.Code)
				{
					case WesErrorCode.ServerError:
						statusCode = HttpStatusCode.InternalServerError;
						break;
					case WesErrorCode.AuthenticationError:
						statusCode = HttpStatusCode.Unauthorized;
						break;
					case WesErrorCode.InvalidRequest:
						statusCode = HttpStatusCode.BadRequest;
						break;
					case WesErrorCode.InvalidOperation:
						statusCode = HttpStatusCode.BadRequest;
						break;
					case WesErrorCode.ConfigError:
						statusCode = HttpStatusCode.InternalServerError;
						break;
					default:
						statusCode = HttpStatusCode.InternalServerError;
						break;
				}
			}

			base.Response.StatusCode = statusCode;
			return base.Json(new {
				Error = error
			}, this.JsonSettings);
		}

		/// <summary>
		/// Every case reports the error as handled, except an aborted request, which returns null
		/// with handled false so the base class deals with it. ArgumentNullException is tested
		/// before its base ArgumentException so a missing parameter gets its own error.
		/// </summary>
		protected override DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			handled = true;

			if (error is DspRequestAbortException)
			{
				handled = false;
				return null;
			}

			switch (error)
			{
				case JobNotFoundException e:
				{
					// The explicit 404 overrides whatever status the error code would map to.
					return Error(WesError.JobNotFound(e.JobId, error.Message), HttpStatusCode.NotFound);
				}
				case WesConfigurationException e:
				{
					// No status is given here, so Error derives it from the code carried by the
					// returned error.
					return Error(WesError.ConfigError(e.Reason, error.Message));
				}
				case UnauthorizedDeviceException _:
				{
					return Error(WesError.UnauthorizedDevice(error.Message), HttpStatusCode.Unauthorized);
				}
				case Serialization.Json.JsonSyntaxException _:
				{ //deserialization failure ( could be also be 422: Unprocessable Entity)
					return Error(WesError.InvalidBody(error.Message), HttpStatusCode.BadRequest);
				}
				case ArgumentNullException e:
				{
					return Error(WesError.MissingArgument(e.ParamName, error.Message));
				}
				case ArgumentException e:
				{
					return Error(WesError.InvalidArgument(e.ParamName, error.Message));
				}
				case System.Security.SecurityException _:
				{
					return Error(WesError.InvalidUserCredentials(error.Message));
				}
				default:
				{
					return Error(WesError.ServerError(error));
				}
			}
		}

		[SuppressMessage("ReSharper", "ExceptionNotDocumented")]
		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			using (this.Profiler.Step("OnBeforeAction.GetSessionHandler"))
			{
				// A blank or whitespace id stops the action with a missing-device error before any
				// session lookup.
				var deviceId = (this.OnGetDeviceId ?? s_defaultGetDeviceIdHandler).Invoke(this.ControllerContext);

				if (string.IsNullOrWhiteSpace(deviceId))
				{
					return Error(WesError.MissingDeviceId(null));
				}

				try
				{
					var onGetSessionHandler = this.OnGetSessionHandler ?? s_defaultSessionHandler;

					var handler = await onGetSessionHandler(this.Watchdoc, deviceId, this.ControllerContext);

					// The resolved handler must belong to the same context (compared with !=) that
					// this controller was built with.
					if (handler.Context != this.Watchdoc)
					{
						throw new InvalidOperationException($"{Oem.Watchdoc.Name} context mismatch: the queue seems to be defined a different context than expected!");
					}

					// The session is stored before the instance type check, so on a type mismatch
					// WesSession is set while Instance and Queue stay unset.
					this.WesSession = handler;

					if (!(handler.WesInstance is WesJavaInstance instance))
					{
						throw new InvalidOperationException("Instance types for WesJava-based controllers must derive from WesJavaInstance.");
					}

					this.Instance = instance;
					this.Queue = handler.Queue;
				}
				catch (InvalidOperationException e) // Queue could not be found
				{
					// InvalidOperationException from the lookup or the two checks above becomes a
					// configuration error response; other exceptions propagate to
					// OnUnhandledError.
					return Error(WesError.ConfigError(e.Message, null));
				}
			}

			// Reached only after a session was resolved; the early error returns above skip
			// request logging.
			this.WesSession.Logger.DumpRequest(TRACE_LEVEL, this.Request);

			return await base.OnBeforeActionAsync(args);
		}

		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			// Nothing is logged when there is no result or no session, e.g. when the device id was
			// missing.
			if (result != null && this.WesSession != null)
			{
				if(result is DspJsonResult jsonResult)
				{
					this.WesSession.Logger.DumpDspJsonResult(TRACE_LEVEL, jsonResult, this.Response);
				}
				else
				{
					this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, result, this.Response);
				}
			}

			return base.OnAfterAction(result, wasAborted);
		}

		#region Session Management

		/// <summary>
		/// A non-blank header value is unquoted; otherwise the DeviceID parameter is returned as
		/// is, or null if it is also absent.
		/// </summary>
		internal static string GetDeviceIdFromContext(MvcControllerContext context)
		{
			string deviceId = context.Request.Headers.GetAsString(WesDeviceIdHeader, null);
			if (!string.IsNullOrWhiteSpace(deviceId))
			{
				return HttpHeader.UnquoteValue(deviceId);
			}

			//note: can be 'DeviceID' query string param
			deviceId = context.Request.Params.AsString("DeviceID", null, false);

			return deviceId;
		}

		/// <summary>
		/// Same lookup order as for the device id, with the UISessionID parameter as fallback.
		/// </summary>
		internal static string GetSessionIdFromContext(MvcControllerContext context)
		{
			string sessionId = context.Request.Headers.GetAsString(WesSessionIdHeader, null);
			if (!string.IsNullOrWhiteSpace(sessionId))
			{
				return HttpHeader.UnquoteValue(sessionId);
			}

			sessionId = context.Request.Params.AsString("UISessionID", null, false);

			return sessionId;
		}

		/// <summary>
		/// Default session resolver; every successful resolution also reports the request URI,
		/// remote address and user agent as device activity.
		/// </summary>
		internal static async ValueTask<WesJavaSessionHandler> GetSessionHandler(WatchdocContext watchdoc, string id, MvcControllerContext context)
		{
			var handler = await WesJavaHelper.GetSessionHandler(watchdoc, id, context.Request.RemoteAddress, context.Cancellation);

			handler.NotifyDeviceActivity(context.Request.VirtualUri, context.Request.RemoteAddress, context.Request.UserAgent);

			return handler;
		}

		#endregion

		protected override CrystalJsonSettings JsonSettings => DefaultJsonSettings;
		/// <summary>
		/// One shared instance for all controllers: compact JSON, ISO 8601 dates, enums written as
		/// strings.
		/// </summary>
		private static readonly CrystalJsonSettings DefaultJsonSettings = CrystalJsonSettings.JsonCompact.WithIso8601Dates().WithEnumAsStrings();

	}
}
