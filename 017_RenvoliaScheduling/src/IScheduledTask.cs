using System.Threading;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using System.Xml;

namespace Renvolia.Scheduling
{
	/// <summary>Exec status</summary>
	public enum ExecStatus
	{
		/// <summary>Exec is ok</summary>
		OK = 0,
		/// <summary>Something went a bit wrong but it's ok</summary>
		MinorError,
		/// <summary>Something went wrong, exec did not end up properly</summary>
		Error,
		/// <summary>Could not Execute task. UnknownError</summary>
		Fatal,
		/// <summary>Could not Execute task because failed to comply with requirement</summary>
		NotExecuted,
	}

	/// <summary>Usage of the method</summary>
	public enum MethodUsage : int
	{
		/// <summary>
		/// 0 makes TaskExecution the default(MethodUsage).
		/// </summary>
		TaskExecution = 0, //default value
		RequirementCheck = 1
	}

	/// <summary>
	/// RunAsync has the shape of EventScheduler's TaskExecution delegate, whose returned object
	/// becomes the task's whole new metadata.
	/// </summary>
	public interface IScheduledTask
	{
		ScheduledTaskDescription Description { get; set; }
		///<summary>Main entry point of the task, called by the scheduler</summary>
		/// <param name="state">current state of the task</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>new state</returns>
		Task<JsonObject> RunAsync(JsonObject state, CancellationToken ct);
		Task SetupAsync(XmlNode settings, CancellationToken ct);
		Task CheckForSettingsUpdate(Scheduler scheduler, CancellationToken ct);
	}
}
