namespace Renvolia.Scheduling
{
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;

	/// <summary>Task description</summary>
	[DebuggerDisplay("Name={Name}, Occurrence={Occurence}")]
	public sealed class ScheduledTaskDescription
	{
		/// <summary>Name of the task</summary>
		public string Name { get; set; }
		/// <summary>Occurrence of the task</summary>
		public string Occurence { get; set; }
		/// <summary>Set to true if the task must be executed right now</summary>
		public bool ExecuteRightNow { get; set; }
		/// <summary>Indicate if the "deferred policy" is applied for the task</summary>
		public bool Enabled { get; set; } = true;
		/// <summary>Set to true, if we should check for missed executions when the scheduler restarted</summary>
		public bool CheckMissedExec { get; set; } = false;

		/// <summary>Create a new task description</summary>
		/// <param name="name">Custom name of the task</param>
		/// <param name="occurrence">Occurrence (cron tab sytanx) of the task. Use 'now' to indicate that it should be executed now. "0 * * * *" means "every hours"</param>
		/// <param name="executeRightNow">If true, execute the task immediately the next time the scheduler is run</param>
		/// <param name="enabled">For some reason, the scheduled task will not be passed to the task scheduler at first</param>
		/// <param name="checkMissedExec">If at the the start of the scheduler the task nextOccurrence is before to now, force a new task execution</param>
		public static ScheduledTaskDescription Create(string name, string occurrence, bool executeRightNow = false, bool enabled = true, bool checkMissedExec = false)
		{
			// Only null checks happen here. The occurrence text is not parsed, so a bad cron
			// string is accepted until the task is actually scheduled.
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(occurrence, nameof(occurrence));

			// Params is left null. Enabled and CheckMissedExec are set from the arguments, whose
			// defaults (true, false) match the property initializers.
			return new ScheduledTaskDescription()
			{
				Name = name,
				Occurence = occurrence,
				ExecuteRightNow = executeRightNow,
				Enabled = enabled,
				CheckMissedExec = checkMissedExec,
			};
		}

		/// <summary>Optional Task parameters </summary>
		public JsonObject Params { get; set; }
	}
}
