namespace Renvolia.Scheduling
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using NodaTime;
	using NodaTime.TimeZones;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Scheduling.Core;
	using Renvolia.Scheduling.OccurenceCalculator;
	using Renvolia.Scheduling.TaskStore;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;

	/// <summary>Provide an infrastructure for scheduling of task using a clock task file store.</summary>
	public class Scheduler : IDisposable
	{
		/// <summary>NodaTime based Event Scheduler</summary>
		public EventScheduler EventScheduler { get; }

		/// <summary>Tasks Store</summary>
		public ITaskStore Store { get; }

		/// <summary>
		/// Return true if the scheduler have been started.
		/// </summary>
		public bool IsStarted { get; private set; } = false;
		/// <summary>
		/// The last global error raise.
		/// </summary>
		public Exception LastError { get; private set; }

		#region Logging ...

		/// <summary>
		/// Static, so every Scheduler instance logs through the same sink.
		/// </summary>
		static readonly SiouxSink Sioux = new("Scheduler", "Scheduler");

		#endregion

		/// <summary>
		/// Instanciate a new scheduler
		/// </summary>
		public Scheduler(EventScheduler eventScheduler, ITaskStore store)
		{
			Contract.NotNull(eventScheduler, nameof(eventScheduler));
			Contract.NotNull(store, nameof(store));

			this.EventScheduler = eventScheduler;
			this.Store = store;
		}

		/// <summary>
		/// Start the scheduler that will evaluate the tasks and begin to execute it when he is time
		/// </summary>
		public async Task StartAsync(CancellationToken ct)
		{
			// A second call does nothing. IsStarted only becomes true after the event scheduler
			// has started, so a failed start leaves the flag false and can be retried.
			if (this.IsStarted)
			{
				return;
			}

			ct.ThrowIfCancellationRequested();
			try
			{
				// Cleared first so that LastError only reflects this start attempt.
				this.LastError = null;
				await this.EventScheduler.StartAsync(ct).ConfigureAwait(false);
				this.IsStarted = true;
			}
			catch (Exception e)
			{
				// The error is recorded before it is rethrown, fatal or not. Fatal errors
				// propagate unchanged; others are wrapped, with the original as the inner
				// exception.
				this.LastError = e;
				if (e.IsFatalError())
				{
					throw;
				}

				throw new InvalidOperationException("The Event Scheduler failed to start", e);
			}
		}

		#region IDisposable Pattern ...

		/// <summary>Dispose internals states</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose internals states</summary>
		/// <param name="disposing">True when called from <see cref="Dispose()"/></param>
		protected virtual void Dispose(bool disposing)
		{
			// Only managed state is held, so Dispose(false) has nothing to release.
			if (disposing)
			{
				//If we are disposing, dispose managed state (manged object).
				this.EventScheduler?.Dispose();
				this.IsStarted = false;
			}
		}

		#endregion

		#region How to manipulate tasks ...

		/// <summary>
		/// Shedule an IscheduledTask by using the informtion provided in the task description
		/// </summary>
		/// <param name="scheduledTask">Scheduled task</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="zone">Time zone to use for scheduling the task. If null, we assume "Europe/Paris"</param>
		public Task ScheduleTaskAsync(IScheduledTask scheduledTask, CancellationToken ct, DateTimeZone? zone = null)
		{
			// Description must be non-null: its members are read before any contract check runs.
			return ScheduleTaskAsync(scheduledTask, scheduledTask.Description.Name, scheduledTask.Description.Occurence, scheduledTask.Description.ExecuteRightNow, scheduledTask.Description.CheckMissedExec, ct, zone);
		}

		/// <summary>
		/// Shedule an IscheduledTask by using the informtion provided in the task description
		/// </summary>
		/// <param name="scheduledTask">Scheduled task to schedule. Cannot be null.</param>
		/// <param name="scheduledTaskName">Actual name of the task to schedule. Cannot be null.</param>
		/// <param name="occurence">Cron tab occurence. Cannot be null.</param>
		/// <param name="executeRightNow">Indicate if the task must be executed right now. If false, the task will be executed as defined in its Cron occurence.</param>
		/// <param name="checkMissedExec">If at the the start of the scheduler the task nextOccurrence is before to now, force a new task execution</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="zone">Time zone to use for scheduling the task. If null, we assume "Europe/Paris"</param>
		public async Task ScheduleTaskAsync(IScheduledTask scheduledTask, string scheduledTaskName, string occurence, bool executeRightNow, bool checkMissedExec, CancellationToken ct, DateTimeZone? zone = null)
		{
			Contract.NotNull(scheduledTask, nameof(scheduledTask));
			Contract.NotNull(scheduledTaskName, nameof(scheduledTaskName));
			Contract.NotNull(occurence, nameof(occurence));

			// The store key is the task name plus "Id": a task named "Backup" is looked up and
			// scheduled as "BackupId".
			string taskName = scheduledTaskName + "Id";

			var clock = this.EventScheduler.Clock;
			// Taken once, before the store round-trip. The overdue test below compares against the
			// time of the call.
			var now = clock.GetCurrentInstant();

			// Set only when the missed-execution branch schedules the task; a non-null value skips
			// the generic scheduling below.
			Task<bool>? scheduling = null;
			//Fetch data from the db server (async)
			var scheduledTaskMeta = await this.Store.GetTaskAsync(taskName, ct)
					.ConfigureAwait(false);

			//If the scheduled is either already in the db or in the future schedule
			if (scheduledTaskMeta != null)
			{
				//Modify the planning if we want to change it manually
				scheduledTaskMeta = SchedulerHelpers.ChangeTaskScheduling(scheduledTaskMeta, occurence);

				// Metadata is rebuilt from the stored JSON after the new occurrence has been
				// applied to it.
				var taskMeta = new TaskMetadata(scheduledTaskMeta);

				//Should we check for missed exection and if the task nextTime occurrence is after today
				if (checkMissedExec && taskMeta.NextExec != default(Instant) && taskMeta.NextExec < now)
				{
					//We should execute it...
					taskMeta.NextExec = now;
					//Do it again...
					scheduling = this.EventScheduler.ScheduleTaskAsync(taskMeta, (state, cancel) =>
					{
						// Throws OperationCanceledException before the task body runs, so a
						// cancelled run never reaches RunAsync.
						if (cancel.IsCancellationRequested)
						{
							cancel.ThrowIfCancellationRequested();
						}
						return scheduledTask.RunAsync(state, cancel);
					}, null, ct);
				}

			}

			// Reached for a task with no stored entry, or one that is not overdue or has
			// CheckMissedExec off. The stored JSON, or null, becomes the initial state, and
			// history settings are left to the store.
			if (scheduling == null)
			{
				scheduling =  ScheduleTaskAsync(taskName, scheduledTaskMeta, null, null,
					occurence, (state, cancel) =>
					{
						if (cancel.IsCancellationRequested)
						{
							cancel.ThrowIfCancellationRequested();
						}

						return scheduledTask.RunAsync(state, cancel);
					}, null, zone, executeRightNow, ct);
			}

			await scheduling.ConfigureAwait(false);


		}


		/// <summary>
		/// Schedule a "basic" task for execution.
		/// </summary>
		/// <param name="id">Unique task identifier (cannot be null)</param>
		/// <param name="historizeData">Indicate if the task data must be saved or not. You can pass Null to let the store decide.</param>
		/// <param name="nbExecStored">Maximum number of entry stored in the store for history. You can pass Null to let the store decide.</param>
		/// <param name="occurence">Occurence of the task in its Cron form. Use 'now' to indicate that it should be executed now.</param>
		/// <param name="taskExec">Task entry point</param>
		/// <param name="taskExecParams">Params used by the task entry point</param>
		/// <param name="checkRequirements">Entry point used to check if a task have some requirements to execute.</param>
		/// <param name="checkRequirementParams">Params used by the check function</param>
		/// <param name="timeZone">Time zone to use for scheduling the task. If null, we assume "Europe/Paris"</param>
		/// <param name="execRightNow">If true, execute the task immediately</param>
		/// <param name="ct">Cancellation token</param>
		public Task<bool> ScheduleTaskAsync(string id, bool? historizeData, int? nbExecStored, string occurence, Delegate taskExec, object[]? taskExecParams, Delegate? checkRequirements = null, object[]? checkRequirementParams = null, DateTimeZone? timeZone = null, bool execRightNow = false, CancellationToken ct = default)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(taskExec, nameof(taskExec));

			var task = SchedulerHelpers.MakeTaskExecFunc(taskExec);

			var parameters = taskExec.Method.GetParameters();
			// The argument count must equal the delegate's parameter count. A null array is
			// accepted only for a parameterless delegate: (int a, string b) needs exactly two
			// values.
			if ((taskExecParams == null && parameters.Length != 0) || (taskExecParams != null && taskExecParams.Length != parameters.Length))
			{
				throw new ArgumentException("task exec parameter mismatch");
			}

			var taskParams = new JsonObject();

			for (int i = 0; i < parameters.Length; i++)
			{
				// Each argument is stored under its parameter name, so a parameter "retries"
				// becomes "args.retries". The check above guarantees taskExecParams is non-null
				// whenever the loop runs.
				taskParams.Set("args." + parameters[i].Name, taskExecParams![i]);
			}

			Func<JsonObject, ITaskStore, CancellationToken, Task<bool>>? checkReq = null;

			//Wrap  checkRequirement
			if (checkRequirements != null)
			{
				checkReq = SchedulerHelpers.MakeCheckRequirementsFunc(checkRequirements);

				// parameters is reused here for the requirements delegate's own signature.
				parameters = checkRequirements.Method.GetParameters();
				if ((checkRequirementParams == null && parameters.Length != 0) || (checkRequirementParams != null && checkRequirementParams.Length != parameters.Length))
				{
					throw new ArgumentException("task exec parameter mismatch");
				}

				for (int i = 0; i < parameters.Length; i++)
				{
					// Shares the "args." namespace with the task arguments. A requirement
					// parameter with the same name as a task parameter replaces its value.
					taskParams.Set("args." + parameters[i].Name, checkRequirementParams![i]);
				}
			}

			return ScheduleTaskAsync(id, taskParams, historizeData, nbExecStored, occurence, task, checkReq, timeZone, execRightNow, ct);
		}

		/// <summary>
		/// Schedule an "basic" task for execution.
		/// </summary>
		/// <param name="id">Unique task identifier. Cannot be null.</param>
		/// <param name="historizeData">Indicate if the task data must be saved or not. You can pass Null to let the store decide.</param>
		/// <param name="nbExecutionSaved">Maximum number of entry stored in the store for history. You can pass Null to let the store decide.</param>
		/// <param name="occurence">Occurence of the task in the cron form. Use 'now' to indicate that it should be executed now.</param>
		/// <param name="taskExec">Task entry point</param>
		/// <param name="stateParams">StateParams used by the task</param>
		/// <param name="checkRequirements">Entry point used to check if a task have some requirements to execute.</param>
		/// <param name="timeZone">Time zone to use for scheduling the task. If null, we assume "Europe/Paris"</param>
		/// <param name="executeRightNow">Indicate if the task must be executed right now.</param>
		/// <param name="ct">Cancellation token</param>
		public Task<bool> ScheduleTaskAsync(string id, JsonObject stateParams, bool? historizeData, int? nbExecutionSaved, string occurence, Func<JsonObject, CancellationToken, Task<JsonObject>> taskExec, Func<JsonObject, ITaskStore, CancellationToken, Task<bool>>? checkRequirements = null, DateTimeZone? timeZone = null, bool executeRightNow = false, CancellationToken ct = default)
		{
			Contract.NotNull(id, nameof(id));
			ct.ThrowIfCancellationRequested();

			// An invalid cron is reported through a false result and a warning, not an exception.
			if (!CronTabOccurenceCalculator.IsCronValid(occurence))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Cannot schedule task: '{id}', the cron: '{occurence}' is invalid !");
				}

				return Task.FromResult(false);
			}

			var occurenceCalculator = CronTabOccurenceCalculator.FromPatternSyntax(occurence, timeZone);

			// A null state becomes JsonObject.Empty.
			var taskState = stateParams ?? JsonObject.Empty;

			// NextExec is either now, or the first cron date after now. With "0 * * * *" at 10:15,
			// that date is 11:00.
			var now = this.EventScheduler.Clock.GetCurrentInstant();
			// ReSharper disable once UseObjectOrCollectionInitializer
			var taskMeta = new TaskMetadata(taskState)
			{
				Id = id,
				HasRequirement = checkRequirements != null,
				HistorizeData = historizeData,
				NextExec = executeRightNow ? now : occurenceCalculator.GetNextValidDate(now),
				Occurence = occurence,
				OccurenceCalculator = occurenceCalculator
			};

			// When null, MaxNbEntryStored keeps the value TaskMetadata gives it.
			if (nbExecutionSaved != null)
			{
				taskMeta.MaxNbEntryStored = nbExecutionSaved.Value;
			}

			return this.EventScheduler.ScheduleTaskAsync(taskMeta, taskExec, checkRequirements, ct);
		}

		/// <summary>
		/// Schedule a "meta" task for execution.
		/// </summary>
		/// <param name="id">Unique task identifier. Cannot be null.</param>
		/// <param name="historizeData">Indicate if the task must be saved or not. You can pass Null to let the store decide.</param>
		/// <param name="nbExecutionSaved">Maximum number of entry stored in the store for history. You can pass Null to let the store decide.</param>
		/// <param name="occurence">Occurence in the form of Cron tab. Use 'now' to indicate that it should be executed now.</param>
		/// <param name="stateParams">StateParams used by the task. Cannot be null.</param>
		/// <param name="getSubTasks">Function used to get the data for each sub tasks</param>
		/// <param name="subTaskExec">Task function executed for each sub task.</param>
		/// <param name="storeResults">Function used to store the meta task results.</param>
		/// <param name="checkRequirements">Entry point used to check if a task have some requirements to execute.</param>
		/// <param name="timeZone">Time zone to use for scheduling the task. If null, we assume "Europe/Paris"</param>
		/// <param name="executeRightNow">Indicate if the task must be executed right now.</param>
		/// <param name="ct">Cancellation sources</param>
		public Task<bool> ScheduleMetaTaskAsync(
			string id,
			JsonObject stateParams,
			bool? historizeData,
			int? nbExecutionSaved,
			string occurence,
			Func<JsonObject, CancellationToken, Task<Dictionary<string, JsonObject>>> getSubTasks,
			Func<JsonObject, CancellationToken, Task<JsonObject>> subTaskExec,
			Action<Dictionary<string, JsonObject>, CancellationToken> storeResults,
			Func<JsonObject, ITaskStore, CancellationToken, Task<bool>>? checkRequirements = null,
			DateTimeZone? timeZone = null,
			bool executeRightNow = false,
			CancellationToken ct = default)
		{
			Contract.NotNull(id, nameof(id));

			ct.ThrowIfCancellationRequested();

			//Parse cron tab
			var occurenceCalculator = CronTabOccurenceCalculator.FromPatternSyntax(occurence, timeZone);

			// A null state becomes JsonObject.Empty, as in the basic overload.
			var taskState = stateParams ?? JsonObject.Empty;

			var now = this.EventScheduler.Clock.GetCurrentInstant();
			// ReSharper disable once UseObjectOrCollectionInitializer
			var taskMeta = new TaskMetadata(taskState)
			{
				Id = id,
				HasRequirement = checkRequirements != null,
				HistorizeData = historizeData,
				NextExec = executeRightNow ? now : occurenceCalculator.GetNextValidDate(now),
				Occurence = occurence,
				OccurenceCalculator = occurenceCalculator
			};

			if (nbExecutionSaved != null)
			{
				taskMeta.MaxNbEntryStored = nbExecutionSaved.Value;
			}

			// The meta task runs the sub-task pipeline and is given the event scheduler's clock,
			// so both are timed by the same clock.
			return this.EventScheduler.ScheduleTaskAsync(
				taskMeta,
				(data, _ct) => SchedulerHelpers.RunMetataskAsync(data, getSubTasks, subTaskExec, storeResults, this.EventScheduler.Clock, _ct),
				checkRequirements,
				ct);
		}

		/// <summary>
		/// Delete a task on the server scheduler and optionally in the store.
		/// </summary>
		/// <param name="id">Id of the task to delete</param>
		/// <param name="deleteHistory">Indicate if task history must be deleted or not.</param>
		/// <param name="ct">Cancellation token</param>
		public async Task DeleteTaskAsync(string id, bool deleteHistory, CancellationToken ct = default)
		{
			Contract.NotNull(id, nameof(id));

			// The task is always removed from the event scheduler. Its stored entry and history
			// are removed only when deleteHistory is true.
			await this.EventScheduler.DeleteTaskAsync(id, ct).ConfigureAwait(false);

			if (deleteHistory)
			{
				await this.Store.DeleteTaskAsync(id, deleteHistory, ct)
						.ConfigureAwait(false);
			}
		}

		/// <summary>Return the ids of all task scheduled, without loading the execution history</summary>
		/// <param name="ct">Cancellation token</param>
		public Task<IList<string>> GetScheduledTaskIdsAsync(CancellationToken ct = default)
		{
			return this.Store.ListIdsAsync(ct);
		}

		/// <summary>Count the number of tasks in the scheduler</summary>
		/// <param name="ct">Cancellation token</param>
		public Task<int> CountTasksAsync(CancellationToken ct = default)
		{
			return this.Store.CountAsync(ct);
		}

		/// <summary>Check if a task already exists</summary>
		/// <param name="id">Unique id of the task</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<bool> Exists(string id, CancellationToken ct = default)
		{
			Contract.NotNull(id, nameof(id));

			var list = await GetScheduledTaskIdsAsync(ct).ConfigureAwait(false);

			// Loads every id and searches the list. A null list counts as "does not exist".
			return list != null && list.Contains(id);
		}

		/// <summary>Retrieve the details of a task by its id</summary>
		/// <param name="id">unique Task Id</param>
		/// <param name="ct">Cancellation token</param>
		public Task<JsonObject> GetTaskDetailsAsync(string id, CancellationToken ct = default)
		{
			return this.Store.GetTaskAsync(id, ct);
		}

		/// <summary>Retrieve the execution history of the scheduled task corresponding to id</summary>
		/// <param name="id">unique Task Id</param>
		/// <param name="fromDate">Time from which the execution history will be gathered</param>
		/// <param name="untillDate">Time untill which the execution history will be gathered</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<List<JsonObject>?> GetExecutionHistoryForTaskAsync(string id, Instant fromDate, Instant untillDate, CancellationToken ct = default)
		{
			//Get the scheduled tasks history
			var list = await this.Store.GetTaskHistoryMetadataAsync(id, ct)
				.ConfigureAwait(false);
			// A null from the store is passed on as null, not as an empty list. Cancellation is
			// only checked once the store call has finished.
			if (list == null)
			{
				return null;
			}
			// Both bounds are exclusive: a run exactly at fromDate or untillDate is left out.
			ct.ThrowIfCancellationRequested();

			//map to json for serialization
			return list.Where(task => task.ExecInstant > fromDate && task.ExecInstant < untillDate).Select(o => o.Properties).ToList();

		}

		/// <summary>Retrieve the first "nbEntry" execution history of the scheduled task corresponding to id</summary>
		/// <param name="id">unique Task Id</param>
		/// <param name="nbEntry">maximum number of entry</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<List<JsonObject>?> GetFirstExecutionHistoryForTaskAsync(string id, int nbEntry, CancellationToken ct = default)
		{
			IList<TaskMetadata>? list = await this.Store.GetTaskHistoryMetadataAsync(id, ct)
				.ConfigureAwait(false);
			if (list == null)
			{
				return null;
			}
			// Earliest runs first, at most nbEntry of them.
			ct.ThrowIfCancellationRequested();

			//map to json for serialization
			return list.OrderBy(task => task.ExecInstant, Comparer<Instant>.Default).Take(nbEntry).Select(o => o.Properties).ToList();
		}

		/// <summary>Retrieve the "nbEntry" last execution history of the scheduled task corresponding to id</summary>
		/// <param name="id">unique Task Id</param>
		/// <param name="nbEntry">maximum number of entry</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<List<JsonObject>?> GetLastExecutionHistoryForTaskAsync(string id, int nbEntry, CancellationToken ct = default)
		{
			IList<TaskMetadata>? list = await this.Store.GetTaskHistoryMetadataAsync(id, ct)
				.ConfigureAwait(false);
			if (list == null)
			{
				return null;
			}
			// Latest runs first, at most nbEntry of them.
			ct.ThrowIfCancellationRequested();

			//map to json for serialization
			return list.OrderByDescending(task => task.ExecInstant, Comparer<Instant>.Default).Take(nbEntry).Select(o => o.Properties).ToList();
		}

		/// <summary>
		/// Retrieve the full execution history of the scheduled task
		/// </summary>
		public async Task<List<HistoryElement>?> GetGlobalHistoryAsync(Instant fromDate, Instant untillDate, CancellationToken ct = default)
		{
			//Get the scheduled tasks history
			var list = await this.Store.GetGlobalHistoryAsync(ct)
				.ConfigureAwait(false);
			if (list == null)
			{
				return null;
			}
			// Both bounds are exclusive, as in the per-task history query.
			ct.ThrowIfCancellationRequested();

			//Return all the history over the specified period
			return list.Where(h => h.ExecTime > fromDate && h.ExecTime < untillDate).ToList();
		}

		/// <summary>Retrieve first elements of the execution history, over all tasks(async)</summary>
		/// <param name="id">unique Task Id</param>
		/// <param name="nbElemts">Number of elements: default=0 -> everything</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<List<HistoryElement>?> GetFirstGlobalHistory(string id, int nbElemts, CancellationToken ct = default)
		{
			//Get the scheduled tasks history
			var list = await this.Store.GetGlobalHistoryAsync(ct).ConfigureAwait(false);
			if (list == null)
			{
				return null;
			}
			// id plays no part in the query; entries from all tasks are ordered by ExecTime.
			ct.ThrowIfCancellationRequested();

			//Return desired number of elements
			return list.OrderBy(h => h.ExecTime, Comparer<Instant>.Default).Take(nbElemts == 0 ? int.MaxValue : nbElemts).ToList();
		}

		/// <summary>Retrieve last elements of the execution history, over all tasks(async)</summary>
		/// <param name="id">unique Task Id</param>
		/// <param name="nbElemts">Number of elements: default=0 -> everything</param>
		/// <param name="ct">Cancellation token</param>
		public async Task<List<HistoryElement>?> GetLastGlobalHistory(string id, int nbElemts, CancellationToken ct = default)
		{
			//Get the scheduled tasks history
			var list = await this.Store.GetGlobalHistoryAsync(ct).ConfigureAwait(false);
			if (list == null)
			{
				return null;
			}
			// id plays no part in the query; entries from all tasks are ordered from the latest
			// ExecTime.
			ct.ThrowIfCancellationRequested();

			//Return desired number of elements
			return list.OrderByDescending(h => h.ExecTime, Comparer<Instant>.Default).Take(nbElemts == 0 ? int.MaxValue : nbElemts).ToList();
		}

		/// <summary>
		/// Get valid dates defined in a Cron tab. In this case we expect dates as instants.
		/// The dates will be generated between the given range.
		/// </summary>
		/// <param name="occurence">Occurence defined in its Cron tab format. Use 'now' to indicate that it should be executed now.</param>
		/// <param name="timeZone">Time zone to use. If null, we assume "Europe/Paris"</param>
		/// <param name="begin">Period's beginning</param>
		/// <param name="end">Period's end</param>
		/// <returns>A list of Instant</returns>
		public static List<NodaTime.Instant> GetValidDatesInRange(string occurence, DateTimeZone? timeZone, Instant begin, Instant end)
		{

			var occurenceCalculator = CronTabOccurenceCalculator.FromPatternSyntax(occurence, timeZone);

			return occurenceCalculator.GetValidDatesInPeriod(begin, end);
		}

		/// <summary>
		/// Get the next valid dates defined in a Cron tab for a specific number of element. In this case we expect dates as instants.
		/// The dates will be generated from the given started date to a future date.
		/// </summary>
		/// <param name="occurence">Occurence defined in its Cron tab format. Use 'now' to indicate that it should be executed now.</param>
		/// <param name="timeZone">Time zone to use. If null, we assume "Europe/Paris"</param>
		/// <param name="begin">Period's beginning</param>
		/// <param name="nbDates">The number of date to calculate</param>
		/// <returns>A list of Instant</returns>
		public static List<Instant> GetNextValidDates(string occurence, DateTimeZone? timeZone, Instant begin, int nbDates)
		{
			var elements = new List<Instant>();

			//Create occurence calculator
			var occurenceCalculator = CronTabOccurenceCalculator.FromPatternSyntax(occurence, timeZone);
			/*-We get dates from the now reference time*/
			var lastDate = occurenceCalculator.GetNextValidDate(begin);

			//Once one element validated, will validate ListSizedDate element.
			for (var i = 0; i < nbDates; i++)
			{
				// When nbDates is zero or less, the list stays empty, though one date has already
				// been computed.
				elements.Add(lastDate);

				//Find next valid date
				lastDate = occurenceCalculator.GetNextValidDate(lastDate);
			}

			return elements;
		}

		/// <summary>
		/// Get valid dates defined in a Cron tab. In this case we expect dates as <see cref="LocalDateTime"/>.
		/// The dates will be generated between the given range.
		/// </summary>
		/// <param name="occurence">Occurence defined in its Cron tab format. Use 'now' to indicate that it should be executed now.</param>
		/// <param name="begin">Period's beginning</param>
		/// <param name="end">Period's end</param>
		/// <returns>A list of Instant</returns>
		public static List<LocalDateTime> GetValidDatesInRange(string occurence, LocalDateTime begin, LocalDateTime end)
		{

			// This overload takes no time zone; the calculator is built with null.
			var occurenceCalculator = CronTabOccurenceCalculator.FromPatternSyntax(occurence, null);

			return occurenceCalculator.GetValidDatesInPeriod(begin, end);
		}

		/// <summary>
		/// Get the next valid dates defined in a Cron tab for a specific number element. In this case we expect dates as <see cref="LocalDateTime"/>.
		/// The dates will be generated from the given started date to a future date.
		/// </summary>
		/// <param name="occurence">Occurence defined in its Cron tab format. Use 'now' to indicate that it should be executed now.</param>
		/// <param name="begin">Period's beginning</param>
		/// <param name="nbDates">The number of dates to calculate</param>
		public static List<LocalDateTime> GetNextValidDates(string occurence, LocalDateTime begin, int nbDates)
		{

			var elements = new List<LocalDateTime>();


			//Create occurence calculator
			var occurenceCalculator = CronTabOccurenceCalculator.FromPatternSyntax(occurence, null);
			/*-We get dates from the now reference time*/
			var lastDate = occurenceCalculator.GetNextValidDate(begin);

			//Once one element validated, will validate ListSizedDate element.
			for (var i = 0; i < nbDates; i++)
			{
				elements.Add(lastDate);

				//Find next valid date
				lastDate = occurenceCalculator.GetNextValidDate(lastDate);
			}

			return elements;
		}

		#endregion
	}
}
