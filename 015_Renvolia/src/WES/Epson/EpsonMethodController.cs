/*
 * Serves a diagnostic web page and JSON endpoints under ~/2.0/Tests that read sections straight
 * from an Epson device. Before each action, the controller resolves the device session from the
 * caller's address and the queueId request parameter. Each endpoint then calls one query on that
 * session's device and returns the result as indented JSON. The Methods page builds links to those
 * endpoints, each carrying the current queueId.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Web;
using Renvolia.Web.Mvc;
using Renvolia.Serialization.Json;
using Renvolia.WES;
using Renvolia.WES.Epson;
using Renvolia.WES.Models;
using Renvolia.WES.Epson.Hello;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;
using Renvolia.Web.Templating.Henri;

namespace Renvolia.WES.Epson
{
	[MvcController(ControllerName = "EpsonMethodTests", VirtualPath = "~/2.0/Tests")]
	public class EpsonMethodController : MvcController
	{
		/// <summary>
		/// Assigned in OnBeforeActionAsync for every request, so actions can read it without
		/// checking for null.
		/// </summary>
		protected EpsonSessionHandler WesSession { get; set; }
		
		protected WatchdocContext Watchdoc { get; }
		
		/// <summary>
		/// Reads through WesSession, so it only works once OnBeforeActionAsync has resolved the
		/// session.
		/// </summary>
		protected string QueueId => this.WesSession.QueueId;

		public EpsonMethodController(WatchdocContext watchdoc)
		{
			// Fails construction at once instead of failing later when a session is resolved with
			// a null context.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}
		
		/// <summary>
		/// The session is resolved before the base hook runs, so it is already set if the base hook
		/// or any action reads WesSession or QueueId.
		/// </summary>
		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			// load or attach the device info
			this.WesSession = await this.GetSessionHandler();

			// derived
			return await base.OnBeforeActionAsync(args);
		}
		
		/// <summary>
		/// The session is keyed by the queueId query parameter plus the remote address, so links to
		/// these endpoints must pass queueId.
		/// </summary>
		protected ValueTask<EpsonSessionHandler> GetSessionHandler()
		{
			var remoteIp = this.Request.RemoteAddress;
			var queueId = this.Request.Params.AsString("queueId");

			return EpsonHelloHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation, remoteIp);
		}

		#region Methods Test Controllers...

		[HttpGet]
		public DspResult Methods()
		{
			// Uses local time with five fractional-second digits; it is only shown in the page
			// heading.
			var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			
			// Supplies the values for the {{=Name}} placeholders below; PathToController is a
			// fixed absolute path rather than one derived from the controller's VirtualPath.
			var args = new
			{
				QueueId = this.QueueId,
				CommandDate = timestamp,
				PathToController = "/dsp/Epson/2.0/Tests"
			};
			
			// Each link targets an action of this controller and passes queueId so the next
			// request resolves the same device session.
			return this.Content(HenriFormatter.Format(
				"<h1>REST Methods ({{=CommandDate}})<h1>"
				+ "<h2>Device statess<h2>"
				+ "<ul>"
				+ "<li><a href=\"{{=PathToController}}/CardState?queueId={{=QueueId}}\">idcard_state</a></li>"
				+ "<li><a href=\"{{=PathToController}}/DeviceCapabilities?queueId={{=QueueId}}\">device_capabilities</a></li>"
				+ "<li><a href=\"{{=PathToController}}/DeviceState?queueId={{=QueueId}}\">device_state</a></li>"
				+ "<li><a href=\"{{=PathToController}}/PrintingInfo?queueId={{=QueueId}}\">printing_info</a></li>"
				+ "<li><a href=\"{{=PathToController}}/Authorization?queueId={{=QueueId}}\">authorization</a></li>"
				+ "<li><a href=\"{{=PathToController}}/JobLog?queueId={{=QueueId}}\">job_log</a></li>"
				+ "<li><a href=\"{{=PathToController}}/JobState?queueId={{=QueueId}}\">job_state</a></li>"
				+ "<li><a href=\"{{=PathToController}}/QueryOperation?queueId={{=QueueId}}\">query_op</a></li>"
				+ "</ul>", args), "text/html");
		}
		
		[HttpGet]
		public async Task<DspResult> CardState()
		{
			var info = await this.WesSession.Device.GetIdCardState(this.Cancellation);
			
			// Checked only in debug builds; in release a null result would be serialized as-is.
			Renvolia.Diagnostics.Contracts.Contract.Debug.Requires(info != null);

			return this.Json(info, CrystalJsonSettings.JsonIndented);
		}

		[HttpGet]
		public async Task<DspResult> DeviceCapabilities()
		{
			var info = await this.WesSession.Device.GetCapabilities(this.Cancellation);
			
			Renvolia.Diagnostics.Contracts.Contract.Debug.Requires(info != null);

			return this.Json(info, CrystalJsonSettings.JsonIndented);
		}

		[HttpGet]
		public async Task<DspResult> DeviceState()
		{
			var info = await this.WesSession.Device.GetState(this.Cancellation);
			
			Renvolia.Diagnostics.Contracts.Contract.Debug.Requires(info != null);

			return this.Json(info, CrystalJsonSettings.JsonIndented);
		}

		[HttpGet]
		public async Task<DspResult> PrintingInfo()
		{
			var info = await this.WesSession.Device.GetPrintingInfo(this.Cancellation);
			
			Renvolia.Diagnostics.Contracts.Contract.Debug.Requires(info != null);

			return this.Json(info, CrystalJsonSettings.JsonIndented);
		}

		[HttpGet]
		public async Task<DspResult> Authorization()
		{
			var info = await this.WesSession.Device.GetAutorizationState(this.Cancellation);
			
			Renvolia.Diagnostics.Contracts.Contract.Debug.Requires(info != null);

			return this.Json(info, CrystalJsonSettings.JsonIndented);
		}		
		
		[HttpGet]
		public async Task<DspResult> JobState()
		{
			var response = await this.WesSession.Device.GetJobState(this.Cancellation);
			
			// Unlike the other endpoints, this one does not assert a non-null response before
			// serializing it.
			return this.Json(response, CrystalJsonSettings.JsonIndented);
		}
		
		#endregion
	}
}
