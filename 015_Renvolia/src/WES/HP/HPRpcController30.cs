/*
 * Handles the JSON RPC calls that HP devices make under the 3.0 Rpc path, resolving the device
 * session from the "deviceId" request parameter through HPHelper. Status reports connection and
 * self-registration state. CancelAuthentication releases every authentication context the device
 * holds over SOAP and restarts self-registration, while OnAfterLogin reserves a new context once a
 * user has logged in. Context ids are kept on the session's HPDevice, so reserving and releasing
 * both go through it. Admin login is not offered, and billing code selection succeeds with no
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Web;
using Renvolia.Web.Mvc;
using Renvolia.Web.Hosting;
using Renvolia.Serialization;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES;
using Renvolia.WES.Models;
using Renvolia.WES.Web.V30;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.Watchdoc.Logging;

namespace Renvolia.WES.HP
{
	[MvcController( ControllerName = "HPRpc30", VirtualPath = "~/3.0/Rpc")]
	public class HPRpcController30 : Wes30RpcControllerBase
	{
		#region Public Properties and Logger Sink ...

		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", "HPRpcController30");

		/// <summary>Nom du controleur web Wes correspondant (ex : 'LexWeb30')</summary>
		protected override string WebCtrl => "HPWeb30";

		#endregion

		public HPRpcController30(WatchdocContext watchdoc) : base(watchdoc)
		{
			// Set in the constructor, so every call handled by this controller runs with job
			// redirection turned off.
			m_canRedirectToJobs = false;
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var deviceId = this.Request.Params.AsString("deviceId");
			return await HPHelper.GetSessionHandler(this.Watchdoc, deviceId, this.Cancellation);
		}

		protected override object GetRoutingParams()
		{
			// When there is no session, the null-conditional yields a null queueId instead of
			// throwing.
			return new { queueId = WesSession?.QueueId };
		}

		#region API's

		[HttpPost]
		public DspResult Status()
		{
			WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, Request);

			var sess = this.WesSession as HPSessionHandler;
			// The anonymous object's properties become the JSON fields: Success is the literal
			// string "Success" and Error is null.
			var result = this.WesJson(new { Success = "Success", Error = default(WesError), IsUserConnected = WesSession.IsUserConnected, SelfRegSession = sess.SelfRegSession, SelfRegCardId = sess.SelfRegCardId });

			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, this.Response);
			return result;
		}

		[HttpGetOrPost]
		public async Task<DspResult> CancelAuthentication()
		{
			// The null-conditional lets the request be logged before the missing-session case is
			// handled below.
			WesSession?.Logger.DumpJsonRequest(WesTraceLevel.RPC, Request);

			var sessionHandler = WesSession as HPSessionHandler;
			if (sessionHandler == null || sessionHandler.HPDevice == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.QueueId + "] CancelAuthentication called when sessionHandler is not HP SessionHandler...");
				}
				return Error(WesError.ServerError( "Invalid WES Type"));
			}

			// Each context id the device reports is released on the device by SOAP and then
			// dropped locally. The local release runs even when the SOAP call failed or faulted,
			// so a failing device does not leave stale ids behind.
			var currentlyReservedAuthContextes = await sessionHandler.HPDevice.GetCurrentlyReservedAuthContextes( this.Cancellation);
			if (currentlyReservedAuthContextes != null && currentlyReservedAuthContextes.Count > 0)
			{
				foreach (var authContextId in currentlyReservedAuthContextes)
				{
					var releaseRes = await sessionHandler.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.ReleaseAuthenticationContext(authContextId), this.Cancellation);
					if (releaseRes.HasFaulted || releaseRes.HasFailed)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Queue[" + this.QueueId + "] could not release authContextId " + authContextId + "...");
						}
					}

					// We forget this authContextId
					await sessionHandler.HPDevice.ReleaseAuthContext(authContextId, this.Cancellation);
				}
			}

			// Self-registration state is reset only after all contexts have been handled, and the
			// call then reports success.
			sessionHandler.SelfRegBeginNewSession();
			return DspResult.Success;
		}

		#endregion

		/// <summary>HP devices have no administrator login on this server.</summary>
		public override Task<DspResult> AdminLogin()
		{
			return Task.FromResult<DspResult>(DspResult.NotImplemented);
		}

		/// <summary>Billing code selection is accepted with no further action.</summary>
		protected override Task<RpcCallResponse> OnAfterBillingCodeSelection()
		{
			return Task.FromResult(new RpcCallResponse { Success = true });
		}

		protected override async Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			// A direct cast throws on a session of another type, so this null check only catches a
			// missing session.
			var sessionHandler = (HPSessionHandler)this.WesSession;
			if (sessionHandler == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.QueueId + "] unable to cast sessionHandler to HPSessionHandler...");
				}
				return new RpcCallResponse { Success = false, Action = RpcAction.DoNothing };
			}

			var res = await sessionHandler.HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.ReserveAuthenticationContext(HPConstantes.WatchdocAuthenticationAgentId), this.Cancellation);
			if (res.HasFailed || res.HasFaulted)
			{
				// A null fault or subcode makes the comparison null, and null > 0 is false, so
				// such faults fall through to the error path.
				if (res.ResultFault?.Subcode?.IndexOf("concurrency", StringComparison.OrdinalIgnoreCase) > 0) //The authentication process is already made. Specific error string contained : Only permitted to reserve or release one token at a time
				{
					//cool case, classical authentication process has already ended
					if (Sioux.IsDebug)
					{
						Sioux.Debug("Queue[" + this.QueueId + "] could not reserve authContextId due to concurrency, this is expected if we are comming from classical authentication.");
					}
					return new RpcCallResponse { Success = true, Action = RpcAction.CloseWindow };
				}
				if (Sioux.IsError)
				{
					Sioux.Error("Queue[" + this.QueueId + "] could not reserve authContextId due to " + res.ResultFault?.ReasonText + ", closing currentSession");
				}
				// Execution continues after the session ends: the result message is still read
				// below, and if it holds no context id the response is CloseWindow.
				await sessionHandler.EndCurrentSessionAsync(this.Cancellation);
			}

			// The id is stored on HPDevice so that CancelAuthentication can later find and release
			// it.
			string reserveAuthenticationContextResult = res.ResultMessage?.Body.ReserveAuthenticationContextResponse.ReserveAuthenticationContextResult;
			if (!string.IsNullOrEmpty(reserveAuthenticationContextResult))
			{
				await sessionHandler.HPDevice.ReserveAuthContextId(reserveAuthenticationContextResult, this.Cancellation);
				// Success is true on both exits. DoNothing keeps the window open once a context is
				// reserved, and CloseWindow is returned when none was obtained.
				return new RpcCallResponse { Success = true, Action = RpcAction.DoNothing };
			}
			return new RpcCallResponse { Success = true, Action = RpcAction.CloseWindow };
		}
	}

}
