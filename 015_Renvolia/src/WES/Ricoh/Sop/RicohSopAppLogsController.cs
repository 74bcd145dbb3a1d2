/*
 * Receives zipped application logs that Ricoh SOP devices POST to the 3.0 Logs route, and stores
 * them as files. The session handler is resolved from the DeviceId request parameter or the first
 * controller argument through RicohSopHelper.TryGetSessionHandler, and the request is recorded as
 * device activity. An upload is saved only for multipart requests on queues where
 * "wes/logs/@enabled" is not turned off. Its first section must be typed application/zip and have
 * a body. Requests that skip the save still get a success result.
 */
namespace Renvolia.WES.Ricoh.Sop {

	using System;
	using System.IO;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES.Java;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Serialization.Json;
	using JetBrains.Annotations;
	using NodaTime;
	using PathEnv = Renvolia.Tools.PathEnv;

	[MvcController(ControllerName = "RicohSopAppLogsUploader30", VirtualPath = "~/3.0/Logs")]
	public class RicohSopAppLogsController : RicohSopRpcController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("RicohSop", "RicohSopAppLogsController");

		public RicohSopAppLogsController(WatchdocContext watchdoc, IClock? clock = null)
			: base(watchdoc)
		{
			this.Clock = clock ?? SystemClock.Instance;
		}

		public IClock Clock { get; }

		[NotNull]
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The request parameter wins; the first controller argument is used only when the
			// parameter is absent.
			var deviceId = base.Request.Params["DeviceId"] ?? (string)this.ControllerContext.Arguments[0];
			if (string.IsNullOrEmpty(deviceId))
			{
				throw new ArgumentException("Missing parameter", "DeviceIds");
			}
			// On failure the second tuple item carries the reason, which becomes the exception
			// message.
			var (handler, foundDeviceId) = await RicohSopHelper.TryGetSessionHandler(this.Watchdoc, deviceId, this.Cancellation);
			if (handler == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not retrieve sessionHandler due to: " + foundDeviceId);
				throw new InvalidOperationException(foundDeviceId);
			}
			// Records the request URI, remote address and user agent as device activity on the
			// resolved handler.
			handler.NotifyDeviceActivity(base.Request.VirtualUri, base.Request.RemoteAddress, base.Request.UserAgent, null, null);
			return handler;
		}

		[HttpPost]
		public async Task<DspResult> AppLogsUploader()
		{
			if (Sioux.IsProfile) Sioux.Profile("Queue[" + this.QueueId + "] Zip logs upload method called by device (ip : " + base.Request.RemoteAddress + ")");
			// Logging is on by default. A non-multipart request or disabled logging falls through
			// to Success without saving.
			if (base.Request.IsMultiPart && this.Queue.ConfigNode.GetBoolean("wes/logs/@enabled", true))
			{
				var logDirectory = PathEnv.MapPath(@"%logs%\RicohWesLogs");
				if (!Directory.Exists(logDirectory))
				{
					if (Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] Logs directory doesn't exist, let's create it");
					try
					{
						// A creation failure is logged and rethrown. Fatal errors skip the filter
						// and propagate without the log line.
						Directory.CreateDirectory(logDirectory);
						if (Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] Logs directory creation success.");
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						if (Sioux.IsError) Sioux.Error("Queue[" + this.QueueId + "] Unable to create logs directory. " + ex.Message);
						throw;
					}
				}

				var message = base.Request.GetAsMultiPartMessage();
				if (message == null)
				{
					if (Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] Multipart message is null.");
					return this.Json(new { error = true, message = "No content" }, null);
				}

				// Only section 0 is checked, with an exact comparison. For example,
				// "application/x-zip-compressed" returns "Bad type".
				var sectionContentType = message.GetSectionContentType(0);
				if (string.IsNullOrEmpty(sectionContentType) || sectionContentType != "application/zip")
				{
					if (Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] Section content type is null or is not a zip mimetype.");
					return this.Json(new { error = true, message = "Bad type" }, null);
				}

				var sectionBody = message.GetSectionBody(0);
				if (sectionBody == null)
				{
					if (Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] Multipart section body is null.");
					return this.Json(new { error = true, message = "No content" }, null);
				}

				// The name is the queue id, an underscore and the current instant from the
				// injected clock, for example "Q1_<timestamp>.zip".
				var logFileName = Path.Combine(logDirectory, this.QueueId + "_" + this.Clock.GetCurrentInstant().ToDateTimeString() + ".zip");

				// File.OpenWrite creates the file when it does not exist yet.
				using (var fileStream = File.OpenWrite(logFileName))
				{
					await fileStream.WriteAsync(sectionBody, 0, sectionBody.Length);
				}
			}
			return this.Success();
		}
	}

}
