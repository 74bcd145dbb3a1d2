/*
 * Runs job-bound tasks taken from the Worker priority queues. ProcessTask skips tasks with no job
 * or whose job has AbortTasks set, then sends each operation to a handler that sets
 * task.ResultCode and, for previews, task.Result. Analysis and the spooled notification run under
 * a lock on the Job object. Preview bitmaps are handed over only when a completion callback
 * exists. DoAccountingUnblockJob turns its own exceptions into job error state but lets
 * ThreadAbortException through, so Worker's timeout handling can act on it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring;
using Renvolia.Payment.Pmv;
using Renvolia.Serialization;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Scheduling
{
	// a JobWorker is a specialized queue that process JobOperations (based on the Job class).

	public sealed class JobWorker : Worker
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SCHED", "JobWorker");

		public JobWorker(Scheduler scheduler, string id)
			: base(scheduler, id)
		{}

		/// <summary>
		/// Calls Cancel on every queued task for this job across all priority levels, under the
		/// same m_tasks lock the Worker uses. Matching is by reference. The task running at the
		/// moment is no longer in a queue and is not touched.
		/// </summary>
		public void Purge(Job job)
		{
			lock (m_tasks)
			{
				for (int i = 0; i < m_tasks.Length; i++)
				{
					foreach (var task in m_tasks[i])
					{
						if (task != null && task.Job == job)
						{
							task.Cancel();
						}
					}
				}
			}
		}

		protected override void ProcessTask(Task task)
		{
			Contract.NotNull(task, nameof(task));
			// Returning here leaves ResultCode as the caller set it (Queued from DoAsync), and it
			// skips the failure warning below.
			if (task.Job == null)
			{
				return; // invalid job!
			}
			if (task.Job.AbortTasks)
			{ // this job is cancelled, quick exit!
				if (Sioux.IsDebug) Sioux.Debug($"Cancelling task {task.Operation} for Job[{task.Job.JobId}]");
				return; //job aborted
			}

			switch (task.Operation)
			{
				case Operation.DoNOP:
					task.ResultCode = ResultCode.Success;
					break;
				case Operation.DoAnalyseJob:
				case Operation.DoAnalyseBigJob:
					DoAnalyseJob(task);
					break;
				case Operation.DoCachePreview:
					DoCachePreview(task);
					break;
				case Operation.DoAccountingUnblockJob:
					DoAccountingUnblockJob(task);
					break;
				case Operation.DoJobSpooled:
					DoJobSpooled(task);
					break;
				case Operation.DoExternalLogProcessing:
				case Operation.DoCustom:
					if (Sioux.IsWarning) Sioux.Warning("Operation not supported by QueueWorker: " + task.Operation.ToString());
					task.ResultCode = ResultCode.Error;
					break;
				case Operation.DoCryptoMove:
				case Operation.DoCryptoMoveBigJob:
					DoCryptoMove(task);
					break;
				default:
					if (Sioux.IsDebug) Sioux.Debug("Unkown task operation: " + task.Operation.ToString());
					task.ResultCode = ResultCode.Error;
					break;
			}


			// Any code other than Success is reported here, including the Queued value left when
			// DoJobSpooled finds the job deleted.
			if (task.ResultCode != ResultCode.Success)
			{
				// There is a proble with that job =/
				Sioux.Warning($"TASK {task.Operation}/{task.Priority} on Job[{task.Job?.JobId.ToString() ?? "???"}] Queue '{task.Queue?.Id ?? "???"}' FAILED! (ResultCode={task.ResultCode})");
			}
		}

		void DoAnalyseJob(Task task)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Processing task {task.Operation} on {task.Job} ...");

			task.Result = null;
			// Locking the Job keeps Analyse from interleaving with other code that locks the same
			// instance, such as DoJobSpooled.
			lock (task.Job)
			{
				bool result = task.Job.Analyse();
				if (result == false)
				{ //the job could not be opened or launch an exception
					task.ResultCode = ResultCode.Failed;
					return;
				}
				task.ResultCode = ResultCode.Success;
			}
		}

		void DoCryptoMove(Task task)
		{
			// Copies the spool into the JobStore under a fresh GUID and builds a UniversalJob and
			// a Job around the copy. Only then does it delete the old job and add the new one to
			// the same printer.
			var oldJob = task.Job;

			var jobStore = oldJob.Context.JobStore;
			if (jobStore == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("DoCryptoMove called when jobstore is null...");
				task.ResultCode = ResultCode.Failed;
				return;
			}

			string newId = Guid.NewGuid().ToString();
			if (Sioux.IsInfo) Sioux.Info(oldJob + " performing cryptomove, new id will be " + newId);
			// Copy the spool
			ChunkedJob chunkJob = null;
			// The copy is read from the HAL job's file path when it has one, otherwise from the
			// old job's read stream. The boolean argument is true only when the queue's
			// OriginalQueueType is Block.
			if (oldJob.HALJob is IHALJobWithPath jobWithPath)
			{
				chunkJob = jobStore.AddJob(newId, oldJob.QueueId, oldJob.Queue.OriginalQueueType == QueueType.Block, oldJob.User, oldJob.Title, oldJob.SpoolerSource, oldJob.SpoolerId, oldJob.Station.Name, jobWithPath.JobPath, default);
			}
			else
			{
				chunkJob = jobStore.AddJob(newId, oldJob.QueueId, oldJob.Queue.OriginalQueueType == QueueType.Block, oldJob.User, oldJob.Title, oldJob.SpoolerSource, oldJob.SpoolerId, oldJob.Station.Name, oldJob.GetReadStream(), default);
			}
			// save it!
			var queueId = oldJob.QueueId;
			var halJob = new UniversalJob(newId, oldJob.SpoolerSource, oldJob.SpoolerId, oldJob.Printer.Device, chunkJob.GetReadStream, delegate ()
			{
				return jobStore.GetEditableFile(newId, queueId);
			}, delegate ()
			{
				return jobStore.RemoveJob(newId, queueId);
			});

			// Metadata comes from the stored chunk, not from oldJob; a missing SpoolSize becomes
			// 0.
			halJob.User = chunkJob.UserId;
			halJob.Date = chunkJob.LastWriteDate.ToDateTimeOffset().LocalDateTime;
			halJob.Title = chunkJob.Title;
			halJob.Status = HALJobStatus.Idle;
			halJob.Size = chunkJob.SpoolSize.GetValueOrDefault(0);
			halJob.Station = chunkJob.Station;

			// setup the new job
			var printer = oldJob.Printer;
			var job = new Job(oldJob.Context, printer, halJob, false);
			// delete the old job
			oldJob.Delete(JobDeletionReason.Encrypted);
			// add the new job
			printer.AddJob(job);
			task.ResultCode = ResultCode.Success;
		}

		void DoCachePreview(Task task)
		{
			// A Parameter that is not PreviewParams makes this cast throw; under Worker.Work that
			// ends the task as Error.
			var preview = (PreviewParams)task.Parameter;

			if (Sioux.IsDebug) Sioux.Debug($"Processing task {task.Operation} page {preview.Page + 1} {preview.Width}x{preview.Height}|{preview.Quality} on Job[{task.Job.JobId}] ...");

			var result = task.Job.Preview(preview);
			if (result == null)
			{ //the bitmap could not be created
				task.Result = null;
				task.ResultCode = ResultCode.Failed;
				return;
			}

			if (Sioux.IsProfile) Sioux.Profile($"Task {task.Operation} page {preview.Page + 1} on Job[{task.Job.JobId}] completed");

			task.ResultCode = ResultCode.Success;

			// With no callback, nobody receives the bitmap, so it is disposed here rather than
			// left in task.Result.
			if (task.OnComplete != null)
			{
				task.Result = result; // a big deal if nobody is listening ...
			}
			else
			{
				task.Result = null;
				result.Dispose();
			}
		}

		void DoAccountingUnblockJob(Task task)
		{
			Job resultJob;
			try
			{
				//ok push the job back into ladydeath
				if (task.Job.TargetQueue != null && task.Job.Context.SpoolEditor != null)
				{
					// Merges the spool transformation ticket with the queue's finishing
					// capabilities. Item1 becomes the job's new ticket, and Item2 supplies the
					// colour, duplex and copies flags plus the mono and colour deleted-page
					// counts.
					var prefFile = task.Job.SpoolTransformationTicket.MergeWesTicketResult(null, false, task.Job.Queue.FinishingEditor.Capabilities, task.Job.Document, task.Job.SpoolFormat, null);

					task.Job.SpoolTransformationTicket = prefFile.Item1;
					task.Job.ColorTransformation = prefFile.Item2.ColorTransformation;
					task.Job.DuplexTransformation = prefFile.Item2.DuplexTransformation;
					task.Job.CopiesTransformation = prefFile.Item2.CopiesTransformation;
					task.Job.CutPagesMonoCount = prefFile.Item2.MonoPagesDeleted;
					task.Job.CutPagesColorCount = prefFile.Item2.ColorPagesDeleted;
				}

				// unblock the job
				var result = TaskHelpers.AwaitResult(task.Job.Unblock(true, false, null, CancellationToken.None));
				resultJob = result.ResultJob;

				// When the breakdown table is on, Parameter should be a TransactionResult. If it
				// is missing, the breakdown is skipped with an error log, but the unblock still
				// ends as Success.
				if (task.Job.Context.Quotas.UseFormatBreakdownTable)
				{
					var transactionResult = task.Parameter as TransactionResult;
					if (transactionResult == null)
					{
						if (Sioux.IsError) Sioux.Error("Can't do the breakdown by format on Job[" + resultJob.JobId + "], transactionResult is null.");
					}
					else
					{
						if (Sioux.IsProfile) Sioux.Profile("Will perform FormatBreakdownTable for user: '" + resultJob.Token.FullName + "[" + resultJob.Token.Account + "]' for job: '" + resultJob.FullName + "[" + resultJob.JobId + "]");
						DoublePmv.DoBreakdown(transactionResult, resultJob, resultJob.Token, resultJob.Queue, true);
					}
				}
			}
			catch (ThreadAbortException)
			{ //ignore suicide requests (typically worker not responding)
				// Rethrowing lets Worker.Work decide whether to recover from a timeout kill or
				// stop the thread.
				throw;
			}
			catch (Exception ex)
			{
				if (ex.IsLikelyBug())
				{
					Sioux.Error($"Unblocking error for {task.Job}", ex);
				}
				else
				{
					Sioux.Error($"Unblocking error for {task.Job}: [{ex.GetType().Name}] {ex.Message}");
				}
				// The job is flagged as a system error and reported to its queue. It is deleted
				// only when the queue has IsAccountingErrorDelete set.
				task.Job.LastFailureType = FailureType.SystemProblem;
				task.Job.ParseError.AddMessage(false, JobParseErrorCode.SystemError, ex.Message, null, -1, "SYSTEM");
				task.Job.IsError = true;
				task.Job.Queue.OnJobError(task.Job, Statistics.FailureCode.SystemError);
				if (task.Job.Queue.IsAccountingErrorDelete)
				{
					task.Job.Delete(JobDeletionReason.Error);
				}

				task.ResultCode = ResultCode.Failed;
				return;
			}

			// Handled like an exception, but recorded with JobParseErrorCode.LogicalError.
			if (resultJob == null)
			{
				task.Job.LastFailureType = FailureType.SystemProblem;
				task.Job.ParseError.AddMessage(false, JobParseErrorCode.LogicalError, "Unblocking failed with no reason", null, -1, "SYSTEM");
				task.Job.IsError = true;
				task.Job.Queue.OnJobError(task.Job, Statistics.FailureCode.SystemError);
				if (task.Job.Queue.IsAccountingErrorDelete)
				{
					task.Job.Delete(JobDeletionReason.Error);
				}
				task.ResultCode = ResultCode.Failed;
				return;
			}

			task.ResultCode = ResultCode.Success;
		}

		void DoJobSpooled(Task task)
		{
			lock (task.Job)
			{
				// A job deleted before this runs is skipped without a ResultCode, so it stays
				// Queued and ProcessTask logs it as failed.
				if (task.Job.IsDeleted == false)
				{
					task.Job.Queue.OnJobSpooled(task.Job, false);
					task.ResultCode = ResultCode.Success;
				}
			}
		}

	}

}
