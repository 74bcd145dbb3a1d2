/*
 * Handles one incoming Konica Minolta OpenAPI message. It finds the session handler named by the
 * message's device node, records device activity, and dispatches on the method name to build the
 * reply. Connect and authenticate calls produce a response body that is logged before being turned
 * into a result. Job-status and disconnect reports return a plain success with no body. An
 * exception thrown while handling is reported to the session as a device error and rethrown. Every
 * other exit marks the device call as successful.
 */
namespace Renvolia.WES.KonicaMinolta
{
	using System;
	using System.Text;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.WES.KonicaMinolta.OpenAPI;
	using Renvolia.Web.Hosting;
	using Watchdoc;
	using Watchdoc.HAL;

	public static class KmOpenApiScan
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "KmOpenApiScan");

		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		internal static async Task<DspResult> ProcessOpenApiRequest(KmOpenApiDspHandler handler, IDspWebContext context, KmOpenApiMessage message)
		{
			context.Response.Headers.Add("X-Watchdoc-Module", "KmOpenApiJobMgnt");

			context.Response.Label = message.MethodName;

			// The device node carries the queue id used to look up the session. Without it no
			// session can be found, so the request is rejected with an exception.
			string? queueId = message.DeviceNode;

			if (String.IsNullOrEmpty(queueId))
			{
				if (Sioux.IsWarning) Sioux.Warning("cannot process incoming request from[" + context.Request.RemoteAddress + "], no queueId provided...");
				throw new InvalidOperationException("cannot process incoming request from[" + context.Request.RemoteAddress + "], no queueId provided...");
			}

			var (sessionHandler, reason) = await KMHelper.TryGetSessionHandler(handler.Watchdoc, queueId, context.Cancellation);
			// A missing handler and one of another type both land here. The lookup's own reason is
			// kept when it gave one; otherwise the message names the queue and the actual session
			// type.
			if (!(sessionHandler is KmOpenApiSessionHandler kmSession))
			{
				reason = String.IsNullOrEmpty(reason) ? string.Format("cannot proccess incoming request from {0}, session is of type {1}", queueId, sessionHandler?.Type) : reason;
				if (Sioux.IsWarning) Sioux.Warning(reason);
				throw new InvalidOperationException(reason);
			}

			kmSession.NotifyDeviceActivity(message.MethodName, context.Request.RemoteAddress, context.Request.UserAgent);
			kmSession.Logger.DumpKmRequest(WesTraceLevel.API, "WDJOBMGNT", kmSession.Queue.IpAddress, context.Request);

			KmOpenApiRequest response;
			var requestFailed = false;

			// The finally block also runs on the early returns for job status and disconnect, so
			// those count as successes too. Only the catch path sets requestFailed and suppresses
			// the success notice.
			try
			{
				switch (message.MethodName)
				{
					case "m:DevReqExtConnect":
					{
						response = ExtConnect(context, message, kmSession);
						break;
					}

					case "m:DevReqExtAuthenticate":
					{
						response = ExtAuthenticate(context, message, kmSession);
						break;
					}

					case "m:DevRptExtJobStatus":
					{
						return ExtJobStatus(context, message, kmSession);
					}

					case "m:DevRptExtDisconnect":
					{
						//note: we are not supposed to send a request back to the device
						return DspResult.Success;
					}

					default:
					{
						// An unknown method still gets a well-formed reply that echoes the method
						// name and version and carries result error code 7.
						response = new KmOpenApiRequest(message.MethodName, message.Version);
						response.AddResultError(7, "Method " + message.MethodName + " is unknown.");
						break;
					}
				}
			}
			catch (Exception e)
			{
				requestFailed = true;
				kmSession.NotifyDeviceError(e.Message);
				throw;
			}
			finally
			{
				if (!requestFailed) kmSession.NotifyDeviceSuccess();
			}

			kmSession.Logger.DumpKmRequest(WesTraceLevel.API, "WDJOBMGNT", kmSession.Queue.IpAddress, response);

			return response.AsResult();
		}

		internal static KmOpenApiRequest ExtConnect(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			if (Sioux.IsDebug) Sioux.Debug("Starting Pull print for session n°" + session.PanelSessionId);

			// The device's language code matters only when the instance language is AUTO;
			// otherwise the session culture is left as it was. A missing Langcode tag reads as 0,
			// and any code not matched below sets Culture to null.
			if (session.WesInstance.LanguageCode == "AUTO")
			{
				switch ((KmLanguageCode) KTL.GetTagInt(message.Result, "Langcode", 0))
				{
					case KmLanguageCode.French:
						{
							session.Culture = "fr-FR";
							break;
						}

					case KmLanguageCode.English:
						{
							session.Culture = "en-GB";
							break;
						}

					case KmLanguageCode.German:
						{
							session.Culture = "de-DE";
							break;
						}

					case KmLanguageCode.Spanish:
						{
							session.Culture = "es-ES";
							break;
						}

					default:
						{
							session.Culture = null;
							break;
						}
				}
			}

			// build response
			KmOpenApiRequest response = new KmOpenApiRequest("DevResExtConnect", message.Version);
			response.AddResultSuccess();

			StringBuilder sb = response.Body;
			sb.Append("<Session>");
			KmOpenApiHelper.AppendField(sb, "ID", session.PanelSessionId);
			sb.Append("</Session>");
			return response;

		}

		internal static KmOpenApiRequest ExtAuthenticate(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			KmOpenApiRequest response = new KmOpenApiRequest("DevResExtAuthenticate", message.Version);
			response.AddResultSuccess();

			StringBuilder sb = response.Body;
			// The user ID is always the fixed value EXTERNAL. Only the name comes from the
			// session's user token, and null is passed when there is no token.
			sb.Append("<User><ID>EXTERNAL</ID>");
			KmOpenApiHelper.AppendField(sb, "Name", session.UserToken?.Name);
			sb.Append("</User>");
			return response;
		}

		internal static DspResult ExtJobStatus(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// The report's content is not inspected; the device only receives an acknowledgement.
			return DspResult.Success;
		}
	}
}
