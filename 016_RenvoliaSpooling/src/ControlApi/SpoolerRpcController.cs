/*
 * Exposes spooler control over HTTP under the ~/1.0/Rpc path. GET actions return JSON snapshots of
 * queues and jobs. POST actions change a job or queue and then reply with the full status. That
 * full status comes from GetFullStatus, which takes the spooler dump and attaches maps from action
 * token to the URL of the matching POST action, at queue, job and root level, so a client can
 * drive the spooler by following the returned links. CreateHandler wraps the controller in an
 * MvcApplication whose factory hands one spooler instance to every controller it creates.
 */
namespace Renvolia.Spooling.ControlApi
{
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;
	using Renvolia.Spooling;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Mvc.Factories;

	/// <summary>
	/// The virtual path here is the same string CreateHandler passes to the factory.
	/// </summary>
	[MvcController(ControllerName = "SPLR10", VirtualPath = "~/1.0/Rpc")]
	public class SpoolerRpcController : MvcController
	{

		public SpoolerRpcController(RenvoliaSpooler spooler)
		{
			this.Spooler = spooler;
		}

		public RenvoliaSpooler Spooler { get; set; }

		[HttpGet]
		public async Task<DspResult> FullStatus()
		{
			// Unlike Queues and JobStatuses, which return the spooler's dumps unchanged, this
			// response carries the action links added by GetFullStatus.
			var status = await this.GetFullStatus();
			return Json(status);
		}

		[HttpGet]
		public async Task<DspResult> Queues()
		{
			var status = await this.Spooler.DumpQueues(this.Cancellation);
			return Json(status);
		}

		[HttpGet]
		public DspResult JobStatuses()
		{
			var status = this.Spooler.DumpJobStatuses();
			return Json(status);
		}

		[HttpGet]
		public DspResult JobStatus(string jobId)
		{
			var status = this.Spooler.GetSpoolStatus(jobId);
			return Json(status);
		}

		[HttpGet]
		public async Task<DspResult> QueueStatus(string queueId)
		{
			var status = await this.Spooler.GetStatusesForQueue(queueId, this.Cancellation);
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> CancelJob(string queueId, string jobId)
		{
			// Passes deleteFromStore: true. The reply is the full status read after the cancel has
			// been awaited, so it reflects what the spooler did.
			await this.Spooler.CancelSpool(queueId, jobId, deleteFromStore: true, ct: this.Cancellation);
			var status = await GetFullStatus();
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> CancelJobs(string queueId)
		{
			// The body is read as a JSON array of job ids, and each element is converted to a
			// string and paired with true for CancelSpools. When no array comes back (null), the
			// call returns Success() without touching the spooler, which is a different reply
			// shape from the status returned otherwise. An empty array still calls CancelSpools
			// with an empty list.
			var paylod = Request.GetBodyAsJson().AsArray();
			if (paylod == null)
			{ // nothing to do...
				return Success();
			}

			await this.Spooler.CancelSpools(queueId, paylod.Select(id => (id.As<string>(), true)).ToList(), this.Cancellation);
			var status = await GetFullStatus();
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> CancelQueue(string queueId)
		{
			await this.Spooler.CancelQueue(queueId, this.Cancellation);
			var status = await GetFullStatus();
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> PauseQueue(string queueId)
		{
			this.Spooler.PauseQueue(queueId, this.Cancellation);
			var status = await GetFullStatus();
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> SetQueueOk(string queueId)
		{
			this.Spooler.SetQueueOk(queueId);
			var status = await GetFullStatus();
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> ResumeQueue(string queueId)
		{
			this.Spooler.ResumeQueue(queueId, this.Cancellation);
			var status = await GetFullStatus();
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> PauseAllQueues()
		{
			this.Spooler.PauseAllQueues();
			var status = await GetFullStatus();
			return Json(status);
		}

		[HttpPost]
		public async Task<DspResult> ResumeAllQueues()
		{
			this.Spooler.ResumeAllQueues();
			var status = await GetFullStatus();
			return Json(status);
		}

		/// <summary>
		/// Each call overwrites any Actions already on the dump. Every queue gets four links
		/// (cancel, pause, resume, set OK) carrying its queueId, every job gets one cancel link
		/// carrying its queueId and jobId, and the root gets links for pausing and resuming all
		/// queues. A null Queues or Jobs list is skipped, so an empty dump still gets the two root
		/// links.
		/// </summary>
		private async Task<SpoolerFullStatus> GetFullStatus()
		{
			var status = await this.Spooler.DumpFullJsonStatus(this.Cancellation);

			if (status.Queues != null)
			{
				foreach (var queue in status.Queues)
				{
					// Route values are anonymous objects whose property names match the action
					// parameters queueId and jobId.
					queue.Actions = new Dictionary<string, string>
					{
						{ SpoolerActionTokens.CancelQueue, ActionUrl(nameof(CancelQueue), new { queueId = queue.QueueId }) },
						{ SpoolerActionTokens.PauseQueue, ActionUrl(nameof(PauseQueue), new { queueId = queue.QueueId }) },
						{ SpoolerActionTokens.ResumeQueue, ActionUrl(nameof(ResumeQueue), new { queueId = queue.QueueId }) },
						{ SpoolerActionTokens.SetQueueOk, ActionUrl(nameof(SetQueueOk), new { queueId = queue.QueueId }) }
					};
				}
			}
			if (status.Jobs != null)
			{
				foreach (var job in status.Jobs)
				{
					job.Actions = new Dictionary<string, string>
					{
						{ SpoolerActionTokens.CancelJob, ActionUrl(nameof(CancelJob), new { queueId = job.QueueId, jobId = job.Id }) },
					};
				}
			}
			status.Actions = new Dictionary<string, string>
			{
				{ SpoolerActionTokens.PauseAllQueues, ActionUrl(nameof(PauseAllQueues), routeValues: null) },
				{ SpoolerActionTokens.ResumeAllQueues, ActionUrl(nameof(ResumeAllQueues), routeValues: null) },
			};

			return status;
		}

		public static MvcApplication CreateHandler(string appPath, RenvoliaSpooler spooler)
		{
			Contract.NotNull(spooler, nameof(spooler));
			Contract.NotNullOrEmpty(appPath, nameof(appPath));
			// The factory receives the spooler and the ~/1.0/Rpc path, so every controller it
			// builds works against this one spooler.
			return new MvcApplication(
				nameof(SpoolerRpcController),
				appPath,
				null,
				new SpoolerRpcControllerFactory(nameof(SpoolerRpcController), "~/1.0/Rpc", spooler),
				null,
				null
			);
		}

	}

	public class SpoolerRpcControllerFactory : MvcControllerFactoryBase
	{

		public RenvoliaSpooler Spooler { get; }

		public SpoolerRpcControllerFactory(string controllerName, string virtualPath, RenvoliaSpooler spooler)
			: base(typeof(SpoolerRpcController), controllerName, virtualPath)
		{
			this.Spooler = spooler;
		}

		public SpoolerRpcControllerFactory(Type typeOfController, string controllerName, string virtualPath)
			: base(typeOfController, controllerName, virtualPath)
		{ }

		public override MvcController CreateController(MvcControllerContext context)
		{
			// Each call builds a fresh controller, so the only state shared across calls lives in
			// the spooler.
			return new SpoolerRpcController(this.Spooler);
		}
	}
}
