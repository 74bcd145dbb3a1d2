/*
 * Tracks the bulk import runs currently in progress, keyed by their operation id, and lets callers
 * cancel them. Finished runs are purged before a new one is added and after a cancel. Every access
 * to the dictionary locks it.
 */
using Renvolia.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class MotherTaskOrchestrator
	{
		public Dictionary<Guid, (MotherTask Task, Task BackgroundTask, CancellationTokenSource Cts)> RunningTasks { get; set; }
		public WatchdocContext Context { get; set; }

		public MotherTaskOrchestrator(WatchdocContext context)
		{
			Context = context;
			RunningTasks = new Dictionary<Guid, (MotherTask, Task, CancellationTokenSource)>();
		}

		public Guid AddMotherTask(ImportQueuesValidity queues, string user, CancellationTokenSource cts)
		{
			// Reads the per-run parallel limit from configuration, defaulting to 1.
			var maxParallelTasks = Context.ConfigTelemetry.GetInt("pnp/max-parallel-operations", 1);
			PurgeRunningTasks();
			var task = new MotherTask(Context, queues, user, maxParallelTasks);

			lock (RunningTasks)
			{
				// RunOperations is called here, so the run is already underway before its entry is
				// stored.
				RunningTasks.Add(task.OperationId, (task, task.RunOperations(cts.Token), cts));
			}

			return task.OperationId;
		}

		public bool CancelMotherTask(Guid operationId)
		{
			lock (RunningTasks)
			{
				// Unknown ids and runs already purged both return false.
				if (!RunningTasks.ContainsKey(operationId))
				{
					return false;
				}
				RunningTasks[operationId].Cts.SafeCancel();
			}

			// The cancelled run may still be finishing, in which case this purge leaves its entry
			// in place.
			PurgeRunningTasks();
			
			return true;
		}

		private void PurgeRunningTasks()
		{
			lock (RunningTasks)
			{
				// Ids are gathered first and removed afterwards because removing entries while
				// enumerating Keys would throw.
				var completedOps = new List<Guid>();
				foreach (var operationId in RunningTasks.Keys)
				{
					if (RunningTasks[operationId].BackgroundTask.IsCanceled || RunningTasks[operationId].BackgroundTask.IsCompleted || RunningTasks[operationId].BackgroundTask.IsFaulted)
					{
						completedOps.Add(operationId);
					}
				}
				foreach (var opToRemove in completedOps)
				{
					RunningTasks.Remove(opToRemove);
				}
			}
		}
	}
}
