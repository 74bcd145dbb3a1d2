/*
 * Handles device check-in over HTTP. POST /Hello validates the posted device description, resolves
 * the device's entry point and session, then replies with server identity and the actions the
 * device may offer. GET /Version returns only server identity. Hello works in a fixed order: body
 * and required fields are checked first, the entry point is detected before the session is
 * fetched, and a first-connection configuration push starts in the background without being
 * awaited. In multi-server mode, when the first listed server differs from this instance's
 * address, actions are pruned by failover settings before the reply is built and traced.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Models;
using Renvolia.Web.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.Java
{

	[MvcController(ControllerName = "WesStart")]
	public class WesStartController : ApiController
	{

		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WesStartController));

		protected WatchdocContext Watchdoc { get; }

		public WesStartController(WatchdocContext watchdoc)
		{
			// A null context is rejected at construction, so every action can use Watchdoc without
			// checking it.
			Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
		}

		#region Hello...

		/// <summary>Queue says Hello !</summary>
		/// <remarks>This is the main entrypoint for each queue !</remarks>
		[HttpPost("~/Hello")]
		public async Task<DspResult> Hello()
		{ // POST /Hello

			// When RequestData is null the request is answered at once, before any field is read.
			if (this.RequestData == null)
			{
				return MissingBody();
			}

			var jdc = new WesJavaHelper.DeviceLookupData
			{
				ProtocolVersion = this.RequestData.ProtocolVer,
				DeviceId = this.RequestData.DeviceId,
				WesVersion = this.RequestData.WesVer,
				PlatformId = this.RequestData.PlatformId,
				PlatformVersion = this.RequestData.PlatformVer,
				Vendor = this.RequestData.DeviceVendor,
				Model = this.RequestData.DeviceModel
			};

			// Only ProtocolVer, PlatformId and DeviceId are required, checked in that order so
			// only the first missing one is reported; the version, vendor and model fields may be
			// empty.
			if (String.IsNullOrWhiteSpace(jdc.ProtocolVersion)) {
				return MissingParameter("Request.ProtocolVer", "Required field 'ProtocolVer' is missing");
			}
			if (String.IsNullOrWhiteSpace(jdc.PlatformId)) {
				return MissingParameter("Request.PlatformId", "Required field 'PlatformId' is missing");
			}
			if (String.IsNullOrWhiteSpace(jdc.DeviceId)) {
				return MissingParameter("Request.DeviceId", "Required field 'DeviceId' is missing");
			}

			if (Sioux.IsInfo) Sioux.Info($"Received Hello from device '{jdc.DeviceId}' ({jdc.PlatformId} v{jdc.PlatformVersion}) at {this.Request.RemoteAddress}");

			// A failed detection and a detection that yields a null device both answer 403, so the
			// entry handler below always gets a device.
			if (!WesJavaHelper.TryDetectDeviceEntryPoint(jdc, this.ControllerContext, out var device) || device == null)
			{
				return Failed(HttpStatusCode.Forbidden, "Unknown device type");
			}

			// The entry data supplies the protocol version, the critical-update flag and the
			// action list that is later filtered and returned.
			var entryData = device.EntryHandler(jdc, this.ControllerContext);

			// retrieve the session

			var session = await WesJavaHelper.GetSessionHandler(this.Watchdoc, jdc.DeviceId, this.Request.RemoteAddress, this.Cancellation);
			// A known device type with no matching session gets its own 403 message, distinct from
			// the type check above.
			if (session == null)
			{
				return Failed(HttpStatusCode.Forbidden, "Unknown device");
			}

			// 1er démarrage ?
			if (session.Queue.ConfigNode.GetBoolean("netpod/wes/needs-config", false))
			{ // le 1er echange soit disant nécessaire pour la bonne gestion des devices newgen n'a pas suffi a lui seul a allumer l'écran admin 
			  // on envoi un stop mais le device redemarre en boucle au lieu d'allumer l'écran, on refait une tentative apres un certain délai...
				Task.Run(async () =>
				{
					try
					{
						if (Sioux.IsInfo) Sioux.Info($"Queue[{session.QueueId}] first connexion, pushing baseConfig in 1 second");
						await Task.Delay(1000);
						// The Hello reply does not wait for this push. The needs-config flag is
						// cleared and synced only after UpdateConfigAsync succeeds, so on failure
						// the flag stays set and the next Hello tries again.
						await session.JavaDevice.UpdateConfigAsync(CancellationToken.None);
						session.Queue.ConfigNode.SetBoolean("netpod/wes/needs-config", false);
						session.Queue.SynchConfigWithDatabase();
					}
					catch (Exception e)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Queue[{session.QueueId}] failed to push config after first connexion, will try again at next hello, got {e.Message}");
					}
				}).Observed();
			}

			session.Logger.DumpJsonRequest(WesTraceLevel.API, this.Request);

			// backup mode
			var instance = session.WesInstance as WesJavaInstance;
			bool isSyncInProgress = false;
			if (instance?.IsMultiServerEnabled == true)
			{
				// Only the first server for this queue is compared. A null entry or a different
				// address counts as sync in progress. Example: first server at B, this instance at
				// A, so sync is true.
				var nextEP = instance.GetServers(session.Queue).FirstOrDefault();
				isSyncInProgress = nextEP?.Address != session.WesInstance.ServerAddress;

				if (isSyncInProgress)
				{ // sync in progress -> disable unwanted actions

					// no-login also removes jobs and selfreg, because those two checks are OR-ed
					// with it, as well as login and logout.
					bool noLogin = session.WesInstance.ConfigNode.GetBoolean("failover/config-backup/no-login", false);

					if (session.WesInstance.ConfigNode.GetBoolean("failover/config-backup/no-accounting", false))
					{
						// Each filter builds a new list and drops entries by exact key match, so
						// the filters can run in any combination.
						entryData.Actions = entryData.Actions.Where((kv) => kv.Key != "accounting").ToList();
					}
					if (session.WesInstance.ConfigNode.GetBoolean("failover/config-backup/no-print-on-demand", false) || noLogin)
					{
						entryData.Actions = entryData.Actions.Where((kv) => kv.Key != "jobs").ToList();
					}
					if (session.WesInstance.ConfigNode.GetBoolean("failover/config-backup/no-selfreg", false) || noLogin)
					{
						entryData.Actions = entryData.Actions.Where((kv) => kv.Key != "selfreg").ToList();
					}
					if (noLogin)
					{
						entryData.Actions = entryData.Actions.Where((kv) => kv.Key != "login" && kv.Key != "logout").ToList();
					}
				}
			}

			// version falls back to "1.0" when the entry handler gave none; sync reports the
			// multi-server comparison above.
			var result = Json(new
			{
				version = entryData.ProtocolVersion ?? "1.0",
				serverId = this.Watchdoc.ServerId,
				serverName = this.Watchdoc.ServerName,
				serverver = AWDSpoolMonitor.ServerVersion,
				serveradr = session.WesInstance.ServerAddress,
				critical = entryData.MustUpdateCritical,
				actions = entryData.Actions,
				sync = isSyncInProgress
			});

			session.Logger.DumpDspJsonResult(WesTraceLevel.API, result, this.Response);

			return result;
		}
		#endregion

		[HttpGet("~/Version")]
		public DspResult GetVersion()
		{ // GET /Version

			// Unlike Hello, this needs no body or session and always reports protocol version 1.0.
			return Json(new
			{
				version = "1.0",
				serverId = this.Watchdoc.ServerId,
				serverName = this.Watchdoc.ServerName,
				serverver = AWDSpoolMonitor.ServerVersion
			});
		}

	}

}
