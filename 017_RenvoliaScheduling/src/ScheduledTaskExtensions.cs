namespace Renvolia.Scheduling
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>Extensions methods for ScheduledTask</summary>
	public static class ScheduledTaskExtensions
	{
		/// <summary>Set the task scheduling description.</summary>
		/// <param name="task">Task on which we must set the description.</param>
		/// <param name="occurence">Cron task used to describe the occurence of the task. Use 'now' to indicate that it should be executed now. "0 * * * *" means "every hours"</param>
		/// <param name="executeRightNow">If true, execute the task immediately the next time the scheduler is run</param>
		/// <param name="enabled">For some reason, the scheduled task will not be passed to the task scheduler at first</param>
		/// <param name="checkMissedExec">If at the the start of the scheduler the task nextOccurrence is before to now, force a new task execution</param>
		public static void SetDescription<T>(this T task, string occurence, bool executeRightNow = false, bool enabled = true, bool checkMissedExec = false) where T : IScheduledTask
		{
			// T may be a value type implementing IScheduledTask, so the null check has to tolerate
			// structs.
			Contract.NotNullAllowStructs(task, nameof(task));

			// The name comes from the static type T, not the runtime type. Calling this through an
			// IScheduledTask-typed variable names the task after the interface.
			var description = new ScheduledTaskDescription
			{
				Name = TypeHelper.GetFriendlyName(typeof(T)),
				Occurence = occurence,
				ExecuteRightNow = executeRightNow,
				Enabled = enabled,
				CheckMissedExec = checkMissedExec
			};

			task.Description = description;
		}
	}
}
