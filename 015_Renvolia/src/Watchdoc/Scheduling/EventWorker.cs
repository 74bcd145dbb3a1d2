/*
 * Completes DoNOP tasks with Success and marks every other operation Error. It logs a warning for
 * the listed job operations and a debug line for the rest, and any non-Success result then
 * produces a failure warning.
 */
using System;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Scheduling
{

	public sealed class EventWorker : Worker
	{
		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("SCHED", "EventWorker");

		public EventWorker(Scheduler scheduler, string id)
			: base(scheduler, id)
		{}

		protected override void ProcessTask(Task task)
		{
			Diagnostics.Contracts.Contract.NotNull(task, nameof(task));
			// A task with no queue throws instead of getting a code; when Worker.Work runs it, the
			// exception is caught and the task ends as Error with the exception in Result.
			if (task.Queue == null)
			{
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
				case Operation.DoExternalLogProcessing:
				case Operation.DoCustom:
				if (Sioux.IsWarning) Sioux.Warning("Operation not supported by QueueWorker: " + task.Operation.ToString());
				task.ResultCode = ResultCode.Error;
				break;
				default:
				if (Sioux.IsDebug) Sioux.Debug("Unkown task operation: " + task.Operation.ToString());
				task.ResultCode = ResultCode.Error;
				break;
			}

			// There is a proble with that job =/
			if (task.ResultCode != ResultCode.Success) Sioux.Warning($"TASK {task.Operation} FAILED! ({task.ResultCode})");
		}

	}
}
