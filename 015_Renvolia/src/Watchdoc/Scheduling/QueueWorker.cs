/*
 * Handles queue-bound tasks and requires task.Queue. DoNOP completes with Success,
 * DoExternalLogProcessing hands a log entry to the queue's AddExternalLog, and every other
 * operation is marked Error. Non-Success results are logged with the job id when a job is
 * attached. Purge cancels queued tasks aimed at a given queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring;
using Renvolia.Tools;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.Scheduling
{
	// a QueueWorker is a specialized queue that process QueueOperations (based on the IPrinterQueue interface)

	public sealed class QueueWorker : Worker
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCHED", "QueueWorker");

		public QueueWorker(Scheduler scheduler, string id)
			: base(scheduler, id)
		{}

		/// <summary>
		/// Cancels every task waiting in any priority level whose Queue is this exact instance; the
		/// task running at the moment is not in a queue and is not affected.
		/// </summary>
		public void Purge(IPrinterQueue queue)
		{
			Contract.NotNull(queue, nameof(queue));
			lock (m_tasks)
			{
				for (int i = 0; i < m_tasks.Length; i++)
				{
					foreach (Task task in m_tasks[i])
					{
						if (task != null && task.Queue == queue)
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
			if (task.Queue == null)
			{
				// Worker.Work catches this and records Error with the exception as Result. In
				// synchronous scheduler mode, DoAsync calls ProcessTask directly, so the exception
				// reaches the DoAsync caller instead.
				throw new InvalidOperationException("task.Queue should not be null");
			}

			switch (task.Operation)
			{
				case Operation.DoNOP:
					task.ResultCode = ResultCode.Success;
					break;
				case Operation.DoAnalyseJob:
				case Operation.DoAnalyseBigJob:
				case Operation.DoCachePreview:
				case Operation.DoAccountingUnblockJob:
				case Operation.DoJobSpooled:
				case Operation.DoCustom:
				if (Sioux.IsWarning) Sioux.Warning("Operation not supported by QueueWorker: " + task.Operation.ToString());
				task.ResultCode = ResultCode.Error;
				break;
				case Operation.DoExternalLogProcessing:
					DoExternalLogProcessing(task);
					break;
				default:
				if (Sioux.IsDebug) Sioux.Debug("Unkown task operation: " + task.Operation.ToString());
				task.ResultCode = ResultCode.Error;
				break;
			}

			// There is a proble with that job =/
			if (task.ResultCode != ResultCode.Success) Sioux.Warning($"TASK {task.Operation}{(task.Job != null ? " on Job[" + task.Job.JobId + "]" : string.Empty)} FAILED! ({task.ResultCode})");
		}

		void DoExternalLogProcessing(Task task)
		{
			// A null Parameter, or one that is not a HALLogEntry, yields Failed without touching
			// the queue.
			var log = task.Parameter as HALLogEntry;
			if (log != null)
			{
				task.Queue.AddExternalLog(log);
				task.ResultCode = ResultCode.Success;
			}
			else
			{
				task.ResultCode = ResultCode.Failed;
			}
		}

	}
}
