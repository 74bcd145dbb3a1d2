using Renvolia.Serialization.Json;

namespace Renvolia.Scheduling
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Scheduled task that use a delegate as handler</summary>
	public class GenericScheduledTask : IScheduledTask
	{
		/// <summary>Task description</summary>
		public ScheduledTaskDescription Description { get; set; }

		/// <summary>
		/// The handler returns no value, so RunAsync hands back the same state object it received.
		/// Any result the handler wants to keep must be written into that JsonObject in place.
		/// </summary>
		private Func<JsonObject, CancellationToken, Task> Handler { get; }

		/// <summary>Create a new generic scheduled task using the provided handler function</summary>
		public GenericScheduledTask(Func<JsonObject, CancellationToken, Task> handler, ScheduledTaskDescription description)
		{
			Contract.NotNull(handler, nameof(handler));
			Contract.NotNull(handler, nameof(description));

			this.Description = description;
			this.Handler = handler;
		}

		/// <summary>Create a generic scheduled task</summary>
		/// <param name="handler">Task handler</param>
		/// <param name="description">Task description</param>
		/// <returns>Generic task</returns>
		public static GenericScheduledTask Create(Func<JsonObject, CancellationToken, Task> handler, ScheduledTaskDescription description)
		{
			return new GenericScheduledTask(handler, description);
		}

		/// <inheritdoc />
		public Task CheckForSettingsUpdate(Scheduler scheduler, CancellationToken ct)
		{
			//GenericScheduledTasks never take their setting from the store
			return Task.CompletedTask;
		}

		/// <inheritdoc />
		public Task SetupAsync(XmlNode settings, CancellationToken ct)
		{
			//GenericScheduledTasks never setup they state from an xml file
			return Task.CompletedTask;
		}

		/// <inheritdoc />
		public async Task<JsonObject> RunAsync(JsonObject state, CancellationToken ct)
		{
			await this.Handler(state, ct).ConfigureAwait(false);
			// The returned state is the instance passed in, with whatever the handler changed in
			// it.
			return state;
		}
	}
}
