/*
 * Keeps an in-memory table of tasks, loaded from the task store on start and filled by
 * ScheduleTaskAsync, and runs a background loop that wakes every HeartBeat to pick tasks whose
 * NextExec minus Tolerance has passed. Each picked task is taken out of the table and run on its
 * own, with a linked cancellation source recorded in Running. It is then written back with a new
 * NextExec, so a later heartbeat picks it again. Rescheduling or deleting a running task cancels
 * its source and polls Running until the run has left. Nothing runs until StartAsync, and Dispose
 * cancels the shared source and every running one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Scheduling.TaskStore;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Scheduling.OccurenceCalculator;
using Renvolia.Threading.Tasks;
using NodaTime;

namespace Renvolia.Scheduling.Core
{
	/// <summary>Scheduler reponsible for avoiding Clock Drift</summary>
	public class EventScheduler : IDisposable
	{

		/// <summary>
		/// Shared by every instance; each call site checks the level flag first, so a message is
		/// only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SCHED", "EventScheduler");

		/// <summary>
		/// A value type, so every read from Tasks is a copy, and a change only counts once the copy
		/// is stored again with Tasks[id] = task.
		/// </summary>
		[DebuggerDisplay("Id={Id}, NextExec={NextExec} +/- {Tolerance}")]
		internal struct ScheduledTask
		{
			public string Id { get; set; }
			/// <summary>
			/// The loop treats the task as due from NextExec minus Tolerance: NextExec 12:00:00
			/// with Tolerance 30 s is picked at the first heartbeat at or after 11:59:30.
			/// </summary>
			public Instant NextExec { get; set; }
			public Duration Tolerance { get; set; }
			public Func<JsonObject, CancellationToken, Task<JsonObject>> TaskExecution { get; set; }
			/// <summary>
			/// Only called when the stored metadata has HasRequirement set; false skips this run
			/// and reschedules the task.
			/// </summary>
			public Func<JsonObject, ITaskStore, CancellationToken, Task<bool>> CheckRequirements { get; set; }
		}

		/// <summary>List of tasks handle by the Scheduler. It will wake up ever HeatBeat and check which ones need to be run</summary>
		internal readonly Dictionary<string, ScheduledTask> Tasks = new Dictionary<string, ScheduledTask>(StringComparer.Ordinal);
		
		/// <summary>Internal cancellation source that will stop all tasks </summary>
		readonly CancellationTokenSource CancellationSource = new CancellationTokenSource();

		/// <summary>List of task current running</summary>
		private readonly Dictionary<string, CancellationTokenSource> Running = new Dictionary<string, CancellationTokenSource>(StringComparer.Ordinal);

		/// <summary>Lock/synch object for updating the Running dict</summary>
		private readonly object RunningLock = new object();

		/// <summary>Lock/synch object for updating the Tasks dict</summary>
		private readonly object TasksLock = new object();

		/// <summary>Clock used by the Scheduler</summary>
		public IClock Clock { get; }

		/// <summary>Frequence at which the Scheduler will check which Task need to be run</summary>
		/// <remarks>Should be fine tuned according to the tasks you want to schedule (best if 10x faster than the fastest)</remarks>
		public Duration HeartBeat { get; }

		/// <summary>Storage engine used to save the task history</summary>
		public ITaskStore TaskStore { get; }

		/// <summary>
		/// Token of the shared source; each run's source is linked to it, so Dispose stops the loop
		/// and every run.
		/// </summary>
		public CancellationToken Cancellation => this.CancellationSource.Token;

		/// <summary>
		/// Tasks that are being executed are out of Tasks at that moment and are not counted.
		/// </summary>
		public int Count => this.Tasks.Count;

		/// <summary>
		/// Set at the end of StartAsync; later calls to StartAsync then do nothing.
		/// </summary>
		public bool IsStarted { get; private set; }

		public EventScheduler(Duration heartBeat, ITaskStore taskStore)
			: this(heartBeat, NodaTime.SystemClock.Instance, taskStore)
		{ }

		/// <summary>
		/// Due checks, jitter, drift and next dates all read this clock, while the waits themselves
		/// go through Task.Delay in real time.
		/// </summary>
		public EventScheduler(Duration heartBeat, IClock clock, ITaskStore taskStore)
		{
			this.HeartBeat = heartBeat;
			this.Clock = clock;
			this.TaskStore = taskStore;
		}

		public async Task StartAsync(CancellationToken ct = default(CancellationToken))
		{
			if (!this.IsStarted)
			{
				ct.ThrowIfCancellationRequested();

				if (Sioux.IsInfo) Sioux.Info("Starting Event Scheduler...");

				// Get all tasks in db

				var allTaskMetaDataRaw = await this.TaskStore.ListTaskMetadataAsync(ct).ConfigureAwait(false);
				// Only Id, NextExec and Tolerance come from the store, so these entries have null
				// delegates, and RunTaskAsync logs a warning and skips them until
				// ScheduleTaskAsync supplies the code.
				var allTasks = allTaskMetaDataRaw
					.ToList(kvp => new ScheduledTask { Id = kvp.Value.Id, NextExec = kvp.Value.NextExec, Tolerance = kvp.Value.Tolerance });

				// Add existing tasks to the Scheduler
				lock (this.TasksLock)
				{
					allTasks.ForEach(task =>
					{
						// An entry that ScheduleTaskAsync added before start wins over the stored
						// copy and keeps its delegates.
						if (!this.Tasks.ContainsKey(task.Id))
							this.Tasks.Add(task.Id, task);
					});
				}

				// We don't care about getting the result of this Task.
				// Observed() is a utilities that will transform the returned
				// task in a fire-and-forget task.
				Task.Run(() => this.RunAsync(), ct).Observed();

				this.IsStarted = true;
			}
		}

		/// <summary>
		/// Replaces any entry with the same Id and returns the store's write result. A run of that
		/// Id is canceled first and waited for, so its RescheduleTask sees the canceled token and
		/// cannot put the old copy back afterwards.
		/// </summary>
		public async Task<bool> ScheduleTaskAsync(
			TaskMetadata metadata,
			Func<JsonObject, CancellationToken, Task<JsonObject>> taskExec,
			Func<JsonObject, ITaskStore, CancellationToken, Task<bool>> checkRequirements = null,
			CancellationToken ct = default(CancellationToken)
		)
		{
			if (Sioux.IsInfo) Sioux.Info($"Scheduling Task '{metadata.Id}' to {metadata.NextExec} (in {metadata.NextExec - this.Clock.GetCurrentInstant()})");

			ct.ThrowIfCancellationRequested();

			var mustWait = false;
			var task = new ScheduledTask()
			{
				Id = metadata.Id,
				NextExec = metadata.NextExec,
				Tolerance = metadata.Tolerance,
				TaskExecution = taskExec,
				CheckRequirements = checkRequirements
			};

			// Test if the task is currently running
			lock (this.RunningLock)
			{
				if (this.Running.TryGetValue(metadata.Id, out var running))
				{
					mustWait = true;
					running.SafeCancel();
				}
			}
			if (mustWait)
			{// Wait for the task to be finished running with 150 sec timeout
				// If the run is still registered after about 150 s this throws
				// InvalidOperationException and the task is not scheduled.
				await WaitForTaskToEndAsync(metadata.Id, ct);
			}

			// The store write uses the scheduler's token, not ct, so after the wait only Dispose
			// can stop it.
			return await ScheduleTaskNoCheckIfRunningAsync(metadata, task, this.CancellationSource.Token);
		}

		/// <summary>
		/// Polls every 300 ms, at most 500 times (about 150 s). Stops early when the Id is gone
		/// from Running. Throws InvalidOperationException after
		/// 500 polls, and OperationCanceledException if ct fires.
		/// </summary>
		private async Task WaitForTaskToEndAsync(string id, CancellationToken ct)
		{
			var retries = 0;
			var started = this.Clock.GetCurrentInstant();
			while (!ct.IsCancellationRequested && retries < 5 * 100)
			{
				lock (this.RunningLock)
				{
					if (!this.Running.TryGetValue(id, out var running))
						break;
				}
				await Task.Delay(TimeSpan.FromMilliseconds(300), ct).ConfigureAwait(false);
				++retries;
			}
			ct.ThrowIfCancellationRequested();
			// Exactly 500 means the loop ended on the count, not on the break.
			if (retries == 5 * 100)
			{
				throw new InvalidOperationException($"Could not cancel Task '{id}' after waiting more than {(this.Clock.GetCurrentInstant() - started).ToTimeSpan().TotalSeconds:N0} sec");
			}
		}

		/// <summary>
		/// Starts the store write before touching the dictionaries and returns it, so the in-memory
		/// entry is in place even if the write fails or returns false. RunningLock is taken before
		/// TasksLock.
		/// </summary>
		private Task<bool> ScheduleTaskNoCheckIfRunningAsync(TaskMetadata metadata, ScheduledTask task, CancellationToken ct)
		{
			// A default TaskMetadata such as TaskMetadata.Empty has null Properties; this is
			// checked before Id because the Id getter reads Properties.
			if (metadata.Properties == null)
			{
				throw new ArgumentException("Missing Properties", nameof(metadata));
			}

			if (metadata.Id == null)
			{
				throw new ArgumentException("Missing Id", nameof(metadata));
			}

			ct.ThrowIfCancellationRequested();

			var writeMetadata = Task.Run(() => this.TaskStore.SetTaskMetadataAsync(task.Id, metadata, ct), ct);
			lock (this.RunningLock)
			{
				lock (this.TasksLock)
				{
					this.Running.Remove(metadata.Id);
					this.Tasks[task.Id] = task;
				}
			}

			return writeMetadata;
		}

		/// <summary>
		/// A source that is already canceled is neither canceled again nor waited for.
		/// </summary>
		public async Task DeleteTaskAsync(string id, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsInfo) Sioux.Info("Deleting Task '" + id + "' ...");

			//stop task if running
			bool mustWait = false;
			lock (this.RunningLock)
			{
				if (this.Running.TryGetValue(id, out var running))
				{
					if (!running.IsCancellationRequested)
					{
						mustWait = true;
						running.SafeCancel();
					}
				}
			}
			if (mustWait)
			{// Wait for the task to be finished running or max 150sec
				await WaitForTaskToEndAsync(id, ct).ConfigureAwait(false);
			}

			try
			{
				// The Tasks entry goes in finally, so the scheduler forgets the task even if the
				// store delete throws; a task in mid-run is already out of Tasks and its canceled
				// run does not put it back.
				await this.TaskStore.DeleteTaskAsync(id, false, ct).ConfigureAwait(false);
			}
			finally
			{
				lock (this.TasksLock)
				{
					this.Tasks.Remove(id);
				}
			}
		}

		/// <summary>
		/// Runs until the shared source is canceled, when Task.Delay throws
		/// OperationCanceledException and ends the loop.
		/// </summary>
		private async Task RunAsync()
		{
			while (!this.CancellationSource.IsCancellationRequested)
			{
				var begin = this.Clock.GetCurrentInstant();

				// Wait until the next HeartBeat without being blocking
				await Task.Delay(this.HeartBeat.ToTimeSpan(), this.CancellationSource.Token).ConfigureAwait(false);

				// The delay runs in real time while the drift is measured on Clock; with a 1 s
				// beat, a gap of more than 2 s is logged.
				var clockDrift = this.Clock.GetCurrentInstant() - begin;
				if (Sioux.IsDebug && clockDrift > 2 * this.HeartBeat)
				{
					Sioux.Debug($"Clock drift detected! Should have waited {this.HeartBeat}, but clock only changed by {clockDrift}");
				}

				try
				{
					// A failing pass is logged and the loop goes on at the next heartbeat; errors
					// that IsFatalError judges fatal leave RunAsync.
					this.RunTasks();
				}
				catch (Exception ex) when(!ex.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("Exception caught in scheduler loop... " + ex.Message);
				}
			}

			this.CancellationSource.Token.ThrowIfCancellationRequested();
		}

		private void RunTasks()
		{
			var now = this.Clock.GetCurrentInstant();
			var tasksToRun = this.GetListOfTasksThatNeedToRun(now);

			if (tasksToRun != null && tasksToRun.Count > 0)
			{
				this.ScheduleTasksForExecution(now, tasksToRun);
			}
		}

		/// <summary>
		/// Returns null rather than an empty list when nothing is due, which RunTasks checks.
		/// </summary>
		private List<ScheduledTask> GetListOfTasksThatNeedToRun(Instant now)
		{
			List<ScheduledTask> toRun = null;

			lock (this.TasksLock)
			{
				foreach (var task in this.Tasks.Values)
				{
					// Tolerance lets a task start early: NextExec 10:00:00 with Tolerance 5 s is
					// picked by a heartbeat at 09:59:56.
					if (task.NextExec - task.Tolerance <= now)
					{
						if (Sioux.IsProfile) Sioux.Profile($"Task '{task.Id}' was scheduled for {task.NextExec}, scheduling it now at {now}");
						(toRun ?? (toRun = new List<ScheduledTask>())).Add(task);
					}
				}
			}
			return toRun;
		}

		private void ScheduleTasksForExecution(Instant now, List<ScheduledTask> tasks)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Waking up at {this.Clock.GetCurrentInstant()} with {tasks.Count:N0} / {this.Tasks.Count:N0} task(s) that must run at {now}");
			}

			foreach (var task in tasks)
			{
				bool removed;
				lock (this.TasksLock)
				{
					// Removing under the lock claims the task: if it was deleted since the scan,
					// Remove returns false and it is not started, and while it runs no heartbeat
					// can pick it again.
					removed = this.Tasks.Remove(task.Id);
				}
				if (removed)
				{
					var ct = this.CancellationSource.Token;
					// Fire-and-forget: errors that are not fatal are logged, and the loop does not
					// wait for the run.
					TaskHelpers.Run(() => this.RunTaskAsync(task, now, ct), ct)
						.Catch(e =>
						{
							if (e.IsFatalError()) throw e;
							if (Sioux.IsWarning) Sioux.Warning("RunTaskAsync[id=" + task.Id + "] failed with : " + e.Message);
						}, ct); // ignore and continue
				}
			}
		}

		private async Task RunTaskAsync(ScheduledTask task, Instant startingTime, CancellationToken ct)
		{
			// This Id logs at debug level instead of info.
			if (task.Id == "TelemetryTask")
			{
				if (Sioux.IsDebug) Sioux.Debug($"Running Task '{task.Id}' with starting time of {startingTime} (jitter {this.Clock.GetCurrentInstant() - startingTime})");
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info($"Running Task '{task.Id}' with starting time of {startingTime} (jitter {this.Clock.GetCurrentInstant() - startingTime})");
			}

			ct.ThrowIfCancellationRequested();

			if (task.TaskExecution == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("TaskExecution method is null for Task '" + task.Id + "'!");
				return;
			}

			// Get metaData associated with the task

			TaskMetadata taskMetadata = await this.TaskStore.GetTaskMetadataAsync(task.Id, ct).ConfigureAwait(false);
			// The store gave back a default metadata, with null Properties.
			if (taskMetadata.Properties == null)
			{
				if (Sioux.IsError) Sioux.Error("Could not find metadata for Task '" + task.Id + "'! It will NOT be executed this time");
				return;
			}

			if (taskMetadata.HasRequirement)
			{
				if (task.CheckRequirements == null)
				{
					throw new EventSchedulerException("Task '" + task.Id + "' has requirements but CheckRequirement is null");
				}
				if (! await task.CheckRequirements(taskMetadata.Properties, this.TaskStore, this.CancellationSource.Token).ConfigureAwait(false))
				{
					if (Sioux.IsWarning) Sioux.Warning("Task '" + taskMetadata.Id + "' did not run due to requirement");
					taskMetadata.ExecStatus = ExecStatus.NotExecuted;
					taskMetadata.ErrorCode = TaskErrorCode.RequirementNotMatched;
					// Marks the status NotExecuted and schedules again with the stored NextExec
					// unchanged; if that is still in the past, the next heartbeat picks it again.
					await this.ScheduleTaskAsync(taskMetadata, task.TaskExecution, task.CheckRequirements, ct).ConfigureAwait(false);
					return;
				}
			}

			var tmpTime = task.NextExec;
			var missedExecs = new List<Instant>();
			// Relies on GetNextValidDate returning a later instant. With NextExec 10:00, an hourly
			// rule and startingTime 12:30, MissedExecs holds 10:00, 11:00 and 12:00, and the loop
			// stops at 13:00. A task started inside its tolerance before NextExec gets an empty
			// list.
			while (tmpTime < startingTime)
			{
				missedExecs.Add(tmpTime);
				tmpTime = taskMetadata.OccurenceCalculator.GetNextValidDate(tmpTime);
			}

			// Removes error.* and state.status so the results of the last run do not carry over
			// into this one.
			taskMetadata.ClearForNextRun();
			taskMetadata.MissedExecs = missedExecs;
			taskMetadata.LastExec = taskMetadata.ExecInstant;
			taskMetadata.ExecInstant = startingTime;
			// A first guess from now, taken before the run; RescheduleTask keeps the NextExec the
			// task returns only if it lies in the future.
			taskMetadata.NextExec = taskMetadata.OccurenceCalculator.GetNextValidDate(this.Clock.GetCurrentInstant()); // update calc next exec..

			// Linked, so Dispose cancels every run, while a reschedule or delete can cancel just
			// this one.
			var taskCTS = CancellationTokenSource.CreateLinkedTokenSource(this.CancellationSource.Token);

			lock (this.RunningLock)
			{
				// is the task already running?
				if (this.Running.TryGetValue(taskMetadata.Id, out var running) && !running.IsCancellationRequested)
				{
					if (Sioux.IsInfo) Sioux.Info("Will not run Task '" + taskMetadata.Id + "' because it is still running");
					taskCTS.Dispose();
					return;
				}
				// Register task as being currently running
				this.Running[taskMetadata.Id] = taskCTS;
			}

			// Try to run the task
			try
			{
				// Run
				var start = this.Clock.GetCurrentInstant();
				JsonObject newTask = await task.TaskExecution(taskMetadata.Properties, taskCTS.Token).ConfigureAwait(false);

				// We don't trust them..
				taskMetadata = new TaskMetadata(newTask) { ExecDuration = this.Clock.GetCurrentInstant() - start };
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("Task '" + taskMetadata.Id + "' failed to execute", ex);
				taskMetadata.Error = ex.Message;
				// On failure the metadata from before the run is kept with the error, so the task
				// is still rescheduled.
				taskMetadata.ExecStatus = ExecStatus.Fatal;
			}
			try
			{
				// Uses the run's own token: after a reschedule, delete or Dispose has canceled it,
				// RescheduleTask stops at its first check and the task is not put back.
				await this.RescheduleTask(taskMetadata, task, taskCTS.Token).ConfigureAwait(false);
			}
			finally
			{
				lock (this.RunningLock)
				{
					// Removes only this run's own entry, not one that a newer run has put in the
					// meantime.
					if (this.Running.TryGetValue(task.Id, out var current) && current == taskCTS)
						this.Running.Remove(task.Id);
				}
				taskCTS.Dispose();
			}
		}

		private async Task RescheduleTask(TaskMetadata metadata, ScheduledTask task, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			try
			{
				// remove all other keys
				metadata.CleanNotPersistedKeys();

				// With now at 12:30, a returned NextExec of 13:00 is kept, while a returned 12:00
				// gives way to the rule's next date after 12:30.
				var newNextExec = metadata.OccurenceCalculator.GetNextValidDate(this.Clock.GetCurrentInstant());
				var taskNextExec = metadata.NextExec;
				if (taskNextExec > this.Clock.GetCurrentInstant()) newNextExec = taskNextExec;

				task.NextExec = newNextExec;
				metadata.NextExec = newNextExec;

				if (metadata.Id == "TelemetryTask")
				{
					if (Sioux.IsDebug) Sioux.Debug($"Rescheduling Task '{metadata.Id}' to {metadata.NextExec} (in {metadata.NextExec - this.Clock.GetCurrentInstant()})");
				}
				else
				{
					if (Sioux.IsInfo) Sioux.Info($"Rescheduling Task '{metadata.Id}' to {metadata.NextExec} (in {metadata.NextExec - this.Clock.GetCurrentInstant()})");
				}
				await this.ScheduleTaskNoCheckIfRunningAsync(metadata, task, ct).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				// No error is rethrown except fatal ones; a canceled reschedule is logged at info
				// level, other errors at error level.
				if (e.IsFatalError()) throw;
				if (Sioux.IsInfo && (e is OperationCanceledException))
				{
					Sioux.Info("task[id = " + task.Id + "] was not rescheduled because it was canceled");
					return;
				}
				if (Sioux.IsError) Sioux.Error("Failed to reschedule Task '" + task.Id + "'", e);
			}
		}

		/// <summary>
		/// The shared source is canceled first, which reaches every run through the linked sources,
		/// and the store is disposed in finally even if a cancel throws.
		/// </summary>
		public void Dispose()
		{
			try
			{
				this.CancellationSource.SafeCancelAndDispose();
				foreach (var cts in this.Running.Values)
				{
					cts.SafeCancelAndDispose();
				}
			}
			finally
			{
				this.TaskStore.Dispose();
			}
		}

	}
}
