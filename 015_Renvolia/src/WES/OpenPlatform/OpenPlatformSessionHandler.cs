/*
 * Provides an abstract session handler for an OpenPlatform device queue, keeping per-queue state
 * in the JSON store Context.JsonDbQueues under keys built from OpenPlatformJsDbTokens and QueueId.
 * The device object is created lazily through the subclass factory in CreateDeviceIfMissing, and
 * later calls such as CheckNotificationSubscriptionsIfNecessary and CheckSuspendedStatus rely on
 * it being set. The stored state covers which user owns a workflow, the self-registration record
 * (pending flag and card id) and the suspended jobs. CheckSuspendedStatus first rechecks stored
 * suspended jobs through SOAP GetWorkflow, then scans GetAllWorkflow and records the first
 * suspended job it finds. When the store is null, the self-registration methods throw, while the
 * others log a warning and return an empty or default result.
 */
namespace Renvolia.WES.OpenPlatform
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Web.Soap;
	using Renvolia.WES.OpenPlatform.SoapManagement;
	using NodaTime;

	/// <summary>
	/// Subclasses supply IsMDSMode and the concrete device through
	/// GetNewOpenPlatformDeviceInstance.
	/// </summary>
	public abstract class OpenPlatformSessionHandler : WesDeviceSessionHandler
	{

		/// <summary>
		/// Shared by every handler instance; each message is built only after its level check, so
		/// disabled levels cost no string work.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(OpenPlatformSessionHandler));

		public abstract bool IsMDSMode { get; }

		protected OpenPlatformSessionHandler(JobQueue queue, string netPodId, WesInstance instance)
			: base(queue, netPodId, instance)
		{
			// Clock is get-only and set only here; it timestamps each SuspendedJobInfo written by
			// CheckSuspendedStatus.
			Clock = SystemClock.Instance;
		}

		public IClock Clock { get; }

		public override bool CanInitiateLogin => true;

		public override bool CanLimitFeatures => true;

		/// <summary>
		/// DateTime.MinValue is treated as "no action seen yet", so any other LastAction value
		/// counts as connected.
		/// </summary>
		public override bool IsDeviceConnected => LastAction == DateTime.MinValue ? false : true;

		public override async Task EndCurrentSessionAsync(CancellationToken ct)
		{
			// The self-registration reset runs first and throws when the store is null, in which
			// case the SOAP token is not cleared and the base session end is never reached.
			await this.SelfRegBeginNewSession(ct);
			if (OpenPlatformDevice != null)
			{
				OpenPlatformDevice.ClearSoapToken();
			}
			else
			{
				// A null device here means CreateDeviceIfMissing has not run for this handler, so
				// there is no token to clear and only a warning is logged.
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + QueueId + "], OpenPlatform is null, could not clear SoapToken (if WES simulator context this is normal)");
				}
			}

			await base.EndCurrentSessionAsync(ct);
		}

		protected abstract OpenPlatformDevice GetNewOpenPlatformDeviceInstance();

		public OpenPlatformDevice OpenPlatformDevice { get; private set; }


		/// <summary>
		/// Create device state is missing or outdated for authentication requests only
		/// If queue restart we don't restore last known state. We need to check connectivity on smartmfd side at least once
		/// </summary>
		public void CreateDeviceIfMissing()
		{
			// An empty culture falls back to the instance language code on every call; a culture
			// that is already set is left as it is.
			if (string.IsNullOrEmpty(Culture))
				Culture = WesInstance.LanguageCode;

			if (OpenPlatformDevice == null)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug(
						"OpenDevice is missing for queue " + QueueId + ", it will be restored with last known or default values. (The device has not rebooted since the queue/Watchdoc service has been restarted).");
				}

				// A new device is built only when none exists; an existing one is kept and
				// re-reads its configuration only when it reports that it needs to.
				OpenPlatformDevice = GetNewOpenPlatformDeviceInstance();
			}
			else
			{
				if (OpenPlatformDevice.NeedToReadConfiguration(this))
				{
					OpenPlatformDevice.ReadConfiguration(this);
				}
			}
		}

		public void CheckNotificationSubscriptionsIfNecessary(CancellationToken cancellationToken)
		{
			// No null check is made here, so OpenPlatformDevice must already exist, normally
			// through CreateDeviceIfMissing.
			this.OpenPlatformDevice.CheckNotificationSubscriptionsIfNecessary(this, cancellationToken);
		}

		public Task ParseLog(string remoteAddress, CancellationToken ct)
		{
			return OpenPlatformAccountingLogParser.Parse(this, remoteAddress, ct);
		}

		public Task AttributeWorkflowJobToCurrentUser(int workflowId, CancellationToken ct)
		{
			// With no user token or an empty name, nothing is recorded and the returned task is
			// already complete.
			string userName = UserToken?.Name;
			if (string.IsNullOrEmpty(userName))
			{
				return Task.CompletedTask;
			}

			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] cannot track queue workflow status, jsondb is null...");
				}
				return Task.CompletedTask;
			}

			// The key combines queue id and workflow id and the value is the user name;
			// GetUserAssociatedToWorkflow reads it back.
			return jsDb.SetAsync(string.Format(OpenPlatformJsDbTokens.WorkflowId, QueueId, workflowId), userName, ct);
		}

		public Task<string> GetUserAssociatedToWorkflow(int workflowId, CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] cannot track queue workflow status, jsondb is null...");
				}
				return Task.FromResult<string>(null);
			}

			// The read also deletes the entry, so a second call for the same workflow gets the
			// null default.
			return jsDb.DeleteAndReturnAsync<string>(string.Format(OpenPlatformJsDbTokens.WorkflowId, QueueId, workflowId), null, ct);
		}

		public Task<SelfregSession> GetCurrentSelfregSession(CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{QueueId}] cannot begin selfreg session, jsondb queue is null...");
				}
				throw new InvalidOperationException($"Queue[{QueueId}] cannot begin selfreg session, jsondb queue is null...");
			}

			// Returns the null default when no self-registration record is stored for this queue.
			return jsDb.GetAsync<SelfregSession>(string.Format(OpenPlatformJsDbTokens.SelfregSession, QueueId), null, ct);
		}

		public Task SelfRegRegisterCardId(string cardId, CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{QueueId}] cannot begin selfreg session, jsondb queue is null...");
				}
				throw new InvalidOperationException($"Queue[{QueueId}] cannot begin selfreg session, jsondb queue is null...");
			}

			// Overwrites the whole record, setting the pending flag and the card id together.
			return jsDb.SetAsync(string.Format(OpenPlatformJsDbTokens.SelfregSession, QueueId),
				new SelfregSession
				{
					SelfRegSessionPending = true,
					SelfRegCardId = cardId
				}, ct);
		}

		public Task SelfRegBeginNewSession(CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{QueueId}] cannot begin selfreg session, jsondb queue is null...");
				}
				throw new InvalidOperationException($"Queue[{QueueId}] cannot begin selfreg session, jsondb queue is null...");
			}

			// Resets the record to not pending with no card id; SelfRegCancel and
			// EndCurrentSessionAsync both go through here.
			return jsDb.SetAsync(string.Format(OpenPlatformJsDbTokens.SelfregSession, QueueId),
				new SelfregSession
				{
					SelfRegSessionPending = false,
					SelfRegCardId = null
				}, ct);
		}

		public async Task SelfRegClearCardId(CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{QueueId}] cannot clear card id from selfreg session, jsondb queue is null...");
				}
				throw new InvalidOperationException($"Queue[{QueueId}] cannot clear card id from  selfreg session, jsondb queue is null...");
			}

			// Note: we can't use Typed.Delete() here because we delete only a part if the json object
			var data = await jsDb.GetAsync(string.Format(OpenPlatformJsDbTokens.SelfregSession, QueueId), Renvolia.Serialization.Json.JsonObject.Empty, ct);
			// When no record exists, the write creates one from an empty object, so the stored
			// record then holds only a null card id, while an existing pending flag is kept.
			data.Set(nameof(SelfregSession.SelfRegCardId), null);
			await jsDb.SetAsync(string.Format(OpenPlatformJsDbTokens.SelfregSession, QueueId), data, ct);
		}

		public Task SelfRegCancel(CancellationToken ct)
		{
			// Cancelling is the same reset as starting a new session.
			return SelfRegBeginNewSession(ct);
		}


		public async Task<List<SuspendedJobInfo>> GetSuspendedJobInfosAsync(CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] cannot track suspended job info, jsondbQueue is null");
				}
				return null;
			}

			// The wildcard takes the job-id slot of the key pattern, and each returned value is
			// formatted back into that slot to read its entry.
			var ids = await jsDb.EnumKeysAsync(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, "*"), ct);
			// Callers get null, not an empty list, when there are no suspended jobs.
			if (ids == null || ids.Count == 0)
			{
				return null;
			}
			// Reads run concurrently; an entry deleted between enumeration and read yields the
			// null default and is filtered out below.
			var infos = await Task.WhenAll(ids.Select((id) => jsDb.GetAsync<SuspendedJobInfo>(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, id), null, ct)));

			return infos.Where(s => s != null).ToList();
		}

		public List<SuspendedJobInfo> GetSuspendedJobInfos()
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] cannot track suspended job info, jsondbQueue is null");
				}
				return null;
			}

			// Blocking twin of GetSuspendedJobInfosAsync with no cancellation; it also logs the
			// found ids, and it returns null on empty the same way.
			var ids = jsDb.EnumKeys(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, "*"), default(CancellationToken));
			if (ids == null || ids.Count == 0)
			{
				return null;
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Found {ids.Count} suspended jobs on Queue[{QueueId}]: {string.Join("|", ids)}");
			}

			var infos = ids
				.Select((id) => jsDb.Get<SuspendedJobInfo>(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, id), default(CancellationToken)))
				.Where(s => s != null)
				.ToList();
			return infos;
		}

		public Task<bool> RemoveSuspendedJobIfMatch(int workflowId, CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] cannot track suspended job info, jsondbQueue is null");
				}
				return Task.FromResult(false);
			}

			// The result is the store's delete result for that single key.
			return jsDb.DeleteAsync(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, workflowId), ct);
		}

		public async Task RemoveAllSuspendedJobs(CancellationToken ct)
		{
			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] cannot track suspended job info, jsondbQueue is null");
				}
				return;
			}

			var ids = await jsDb.EnumKeysAsync(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, "*"), ct);
			// An empty key list falls through to WhenAll over no tasks, which completes at once.
			if (ids == null)
			{
				return;
			}
			await Task.WhenAll(ids.Select((id) => jsDb.DeleteAsync(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, id), ct)));
		}

		public Task SetSuspendedJob(SuspendedJobInfo suspended, CancellationToken ct)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Queue[{QueueId}] adding suspended job: {suspended.SuspendedJobId} for {suspended.SuspendedWorkflowReason}");
			}

			var jsDb = Context.JsonDbQueues;
			if (jsDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] cannot track suspended job info, jsondbQueue is null");
				}
				return Task.CompletedTask;
			}

			// The key depends only on queue and job id, so saving the same job again replaces its
			// reason and timestamp.
			return jsDb.SetAsync(string.Format(OpenPlatformJsDbTokens.SuspendedJob, QueueId, suspended.SuspendedJobId), suspended, ct);
		}


		/// <summary>
		/// Returns true when a suspended job is still or newly found on the device; a device error
		/// while rechecking a stored job also returns true.
		/// </summary>
		public async Task<bool> CheckSuspendedStatus(CancellationToken ct)
		{
			var knownSuspended = await GetSuspendedJobInfosAsync(ct);
			if (knownSuspended != null && knownSuspended.Count > 0)
			{
				List<int> toRemove = new();
				foreach (SuspendedJobInfo suspended in knownSuspended)
				{
					var response = await this.OpenPlatformDevice.SendSoapCommand(
						Logger,
						(osmb, t) => osmb.GetWorkflow(t, suspended.SuspendedJobId),
						ct
					);

					// A failed or empty answer for any stored job ends the check with true, and
					// removals queued so far are not applied.
					if (response == null || response.HasFailed || response.HasFaulted || response.HasResult == false)
						return true;

					var msg = response.ResultMessage;
					// Dynamic access into the SOAP body; a null result message yields null, which
					// is handled like a missing workflow.
					dynamic getWorkflowResponse = msg?.Body.getWorkflowResponse.Workflow;

					// A missing workflow entry, or one with another status, queues the id for
					// removal.
					if (getWorkflowResponse != null)
					{
						string workflowStatus = getWorkflowResponse.BasicInfo.Status;
						// Example: stored job 42 now reports "Completed", so 42 is queued for
						// removal and the loop moves to the next stored job.
						if (workflowStatus != "Suspended")
						{
							toRemove.Add(suspended.SuspendedJobId);
							continue;
						}

						string suspendReason = getWorkflowResponse.BasicInfo.StatusReason;
						// An unparseable reason keeps the previously stored reason instead of
						// Unknown.
						if (!OpenPlatformSoapMessageBuilder.TryParse(suspendReason, out WorkflowStatusReasons eSuspendReason))
						{
							eSuspendReason = suspended.SuspendedWorkflowReason;
						}
						// Refreshes the stored entry with the current reason and time before
						// returning.
						await SetSuspendedJob(new SuspendedJobInfo(suspended.SuspendedJobId, eSuspendReason, Clock.GetCurrentInstant()), ct);
						return true; //as soon as a suspended job is found we stop the checks
					}
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Queue[{QueueId}] Job[{suspended.SuspendedJobId}] is not suspended anymore, deleting it from the jsonDb");
					}
					toRemove.Add(suspended.SuspendedJobId);
				}
				// Removals happen only when every stored job was checked and none is still
				// suspended.
				await Task.WhenAll(toRemove.Select((id) => RemoveSuspendedJobIfMatch(id, ct)));
			}

			var listResponse = await this.OpenPlatformDevice.SendSoapCommand(
				Logger,
				(osmb, t) => osmb.GetAllWorkflow(t),
				ct
			);
			if (listResponse == null || listResponse.HasFailed || listResponse.HasFaulted || listResponse.HasResult == false)
			{
				// If the full workflow list cannot be read, every stored suspended job is cleared
				// and the result is false.
				await RemoveAllSuspendedJobs(ct);
				return false;
			}

			var listMsg = listResponse.ResultMessage;
			dynamic workflowList = listMsg?.Body.getAllWorkflowResponse.WorkflowList.Workflow;

			if (workflowList != null)
			{
				foreach (dynamic workflow in workflowList)
				{
					string workflowStatus = workflow.BasicInfo.Status;
					if (workflowStatus == "Suspended")
					{
						string workflowId = workflow.WorkflowId;
						// Workflows whose id is not an integer are skipped even when suspended.
						if (Int32.TryParse(workflowId, out int iWorkflowId))
						{
							string suspendReason = workflow.BasicInfo.StatusReason;
							if (!OpenPlatformSoapMessageBuilder.TryParse(suspendReason, out WorkflowStatusReasons eSuspendReason))
							{
								// Unlike the recheck above, there is no stored reason to fall back
								// to here, so Unknown is used.
								eSuspendReason = WorkflowStatusReasons.Unknown;
							}
							await SetSuspendedJob(new SuspendedJobInfo(iWorkflowId, eSuspendReason, Clock.GetCurrentInstant()), ct);
							return true; //as soon as a suspended job is found we stop the checks
						}
					}
				}
			}

			// No suspended workflow was found on the device; stale stored entries were already
			// removed above.
			return false;
		}

	}
}
