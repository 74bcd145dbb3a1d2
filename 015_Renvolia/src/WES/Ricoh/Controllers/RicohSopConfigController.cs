/*
 * Serves the 3.0 configuration calls for Ricoh SOP queues: a ping that tells the device whether
 * its configuration etag is stale and how close the web API token is to expiry, plus three
 * shortcut actions. Each shortcut action builds a RicohSopDevice on the current session handler,
 * cast to RicohSopSessionHandler. Created shortcuts point at the RicohWeb30 Jobs page for the
 * queue's device id. CreateShortcut and DestroyShortcut record shortcut names in JsonDbQueues
 * under "<queueId>:Shortcuts:<name>", and a nameless destroy enumerates those records.
 * RefreshShortcut destroys and recreates a shortcut on the device without touching the records.
 */
namespace Renvolia.WES.Ricoh.Controllers {

	using System;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V20.Model;
	using Renvolia.WES.Java;
	using Renvolia.WES.Java.Controllers;
	using Renvolia.WES.Ricoh.Sop;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using NodaTime;
	using JsonObject = Renvolia.Serialization.Json.JsonObject;

	[MvcController(ControllerName = "RicohConfig30", VirtualPath = "~/3.0/Config")]
	public class RicohSopConfigController : WesJavaConfigControllerV3
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "RicohSopConfigController");

		public IClock Clock { get; }

		public RicohSopConfigController(WatchdocContext watchdoc, IClock? clock = null)
			: base(watchdoc)
		{
			base.DefaultWmlApp = "wes_v3";
			// Falls back to the NodaTime system clock when no clock is injected.
			this.Clock = clock ?? SystemClock.Instance;
		}

		#region Ping et Config gérés en "2.0" historique ...

		public override async Task<DspResult> Ping(string? etag)
		{
			var hasChanged = false;
			string? configEtag = default;
			// The etag is compared only when the device sends one. Otherwise changed stays false
			// and configEtag stays null in the response.
			if (!string.IsNullOrEmpty(etag))
			{
				configEtag = WesJavaConfigController.ComputeConfigEtag(base.WesSession);
				// string.Equals on two strings is ordinal and case-sensitive, so any difference in
				// casing reports a change.
				hasChanged = !string.Equals(etag, configEtag);
			}
			var tokenStatus = WebApiTokenStatus.Ok;
			// The token status is computed only when "show-web-api-error" is enabled. Otherwise it
			// is always Ok.
			if (this.Instance.ConfigNode.GetBoolean("show-web-api-error", false))
			{
				// Thresholds, traced: 0 or fewer days left gives Expired, 10 or exactly 15 days
				// gives ExpiresSoon, 20 days gives Warn, and 30 days or more keeps Ok.
				var expiresIn = RicohSopHelper.RemoteTokenValidity.Subtract(DateTime.Now);
				if (expiresIn <= TimeSpan.Zero)
				{
					tokenStatus = WebApiTokenStatus.Expired;
				}
				else if (expiresIn <= TimeSpan.FromDays(15))
				{
					tokenStatus = WebApiTokenStatus.ExpiresSoon;
				}
				else if (expiresIn < TimeSpan.FromDays(30))
				{
					tokenStatus = WebApiTokenStatus.Warn;
				}

				// Reads the last recorded web API error for this queue, getting an empty object
				// when none is stored.
				var lastErrorChunk = await this.Watchdoc.JsonDbQueues.GetAsync<JsonObject>($"{base.QueueId}:LastWebApiError", JsonObject.Empty, base.Cancellation).ConfigureAwait(false);

				var lastError = lastErrorChunk.Get<RicohWebAPIError?>("ErrorCode");

				// An InvalidAccessToken error forces Expired even when the token's validity date
				// is still far off.
				if (lastError == RicohWebAPIError.InvalidAccessToken)
				{
					tokenStatus = WebApiTokenStatus.Expired;
				}
			}
			// configEtag is null here whenever the device sent no etag.
			var result = this.Result(new { id = this.Watchdoc.ServerId, name = this.Watchdoc.ServerName, version = AWDSpoolMonitor.ServerVersion, ts = DateTime.Now, changed = hasChanged, configEtag, tokenStatus });
			base.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, this.Response);
			return result;
		}

		#endregion

		/// <summary>
		/// RefreshShortcut
		/// </summary>
		[HttpGet("~/3.0/RefreshShortcut")]
		public async Task<DspJsonResult> RefreshShortcut(string shortcutName)
		{
			// Any exception is logged and turned into result false, so the device never gets an
			// error response from this action.
			try
			{
				if (string.IsNullOrEmpty(shortcutName))
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Queue[{this.QueueId}] Missing shortcut name (RefreshShortcut).");
					}
					return this.Json(new { result = false });
				}

				var sopDevice = new RicohSopDevice((RicohSopSessionHandler)this.WesSession, null);

				// Recreation is tried only when the destroy succeeds. A failed destroy returns
				// false without creating anything.
				var destroyShortcutResult = await sopDevice.DestroyShortcut(shortcutName, base.Cancellation).ConfigureAwait(false);
				bool result = destroyShortcutResult;
				if (result)
				{
					result = await sopDevice.CreateShortcut(shortcutName, GetShortcutUrl(), RicohSopHelper.GetImagesManager(base.ControllerContext), base.Cancellation).ConfigureAwait(false);
				}
				return this.Json(new { result = result });
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{this.QueueId}] Exception: {ex.Message} (RefreshShortcut).", ex);
				}
				return this.Json(new { result = false });
			}
		}
		/// <summary>
		/// CreateShortcut
		/// </summary>
		[HttpGet("~/3.0/CreateShortcut")]
		public async Task<DspJsonResult> CreateShortcut(string? shortcutName)
		{
			// An empty name returns false without contacting the device.
			if (string.IsNullOrEmpty(shortcutName))
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{this.QueueId}] Missing shortcut name (CreateShortcut).");
				}
				return this.Json(new { result = false });
			}
			var sopDevice = new RicohSopDevice((RicohSopSessionHandler)this.WesSession, null);
			var result = await sopDevice.CreateShortcut(shortcutName, GetShortcutUrl(), RicohSopHelper.GetImagesManager(base.ControllerContext), this.Cancellation).ConfigureAwait(false);
			if (result)
			{
				// The name is recorded only after the device confirms creation. These records are
				// what a nameless DestroyShortcut enumerates.
				await this.Queue.Context.JsonDbQueues.SetAsync(this.WesSession.QueueId + ":Shortcuts:" + shortcutName, true, this.Cancellation).ConfigureAwait(false);
			}
			return this.Json(new { result = result });
		}

		/// <summary>
		/// DestroyShortcut
		/// </summary>
		[HttpGet("~/3.0/DestroyShortcut")]
		public async Task<DspJsonResult> DestroyShortcut(string? shortcutName)
		{
			var shortcutNameList = new System.Collections.Generic.List<string>();
			// With no name, every stored shortcut key for this queue is enumerated and used as the
			// list to destroy.
			if (string.IsNullOrEmpty(shortcutName))
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{this.WesSession.QueueId}] Missing shortcut name (DestroyShortcut), will destroy all shortcut names stored.");
				}
				var knownShortcuts = await this.Queue.Context.JsonDbQueues.EnumKeysAsync($"{this.WesSession.QueueId}:Shortcuts:*", this.Cancellation).ConfigureAwait(false);
				shortcutNameList = knownShortcuts;
			}
			else
			{
				shortcutNameList.Add(shortcutName);
			}

			// Each iteration overwrites result, so the reply reflects only the last shortcut. For
			// A failing then B succeeding, it returns true. An empty list also returns true.
			var result = true;
			foreach (var eachShortcut in shortcutNameList)
			{
				var sopDevice = new RicohSopDevice((RicohSopSessionHandler)this.WesSession, null);
				result = await sopDevice.DestroyShortcut(eachShortcut, this.Cancellation).ConfigureAwait(false);
				if (result)
				{
					// A record is removed only when its destroy succeeded, so failed shortcuts
					// stay listed for a later nameless call.
					await this.Queue.Context.JsonDbQueues.DeleteAsync(this.WesSession.QueueId + ":Shortcuts:" + eachShortcut, this.Cancellation).ConfigureAwait(false);
				}
			}
			return this.Json(new { result = result });
		}

		private string GetShortcutUrl()
		{
			// Builds the absolute URL of the RicohWeb30 Jobs action, with deviceId set to the
			// queue's NetPodBoxId.
			return base.WesSession.GenerateFullUrl4Web(ActionUrl("Jobs", "RicohWeb30", new { deviceId = this.Queue.NetPodBoxId }));
		}
	}

}
