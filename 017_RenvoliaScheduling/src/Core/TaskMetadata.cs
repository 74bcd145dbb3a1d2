using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Renvolia.Serialization.Json;
using Renvolia.Scheduling.OccurenceCalculator;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Scheduling.Core
{

	/// <summary>View on a Task that allows to manipulate the metadata of a task without having to serialize/deserialize multiple times</summary>
	public struct TaskMetadata
	{
		/// <summary>
		/// Copies of this struct share one JsonObject, so a setter on any copy changes every view
		/// of it.
		/// </summary>
		public readonly JsonObject Properties;

		/// <summary>
		/// Properties is null here, and every accessor dereferences it; test Properties for null
		/// first.
		/// </summary>
		public static TaskMetadata Empty => default(TaskMetadata);

		public TaskMetadata(JsonObject props)
		{
			Contract.NotNull(props, nameof(props));
			this.Properties = props;
		}

		#region Token/Prefixes

		/// <summary>
		/// Prefixes decide persistence. CleanNotPersistedKeys keeps only these six prefixes, and
		/// ClearForNextRun drops error.* and state.status.
		/// </summary>
		public static class Tokens
		{
			public const string TaskPrefix = "task.";

			public const string StatePrefix = "state.";
			public const string StoragePrefix = "storage.";
			public const string RequirementPrefix = "requirement.";
			public const string ErrorPrefix = "error.";
			public const string ArgsPrefix = "args.";

			public const string Id = TaskPrefix + "id";
			public const string ExecInstant = TaskPrefix + "execTime";
			public const string LastExec = TaskPrefix + "last";
			public const string NextExec = TaskPrefix + "next";
			public const string Occurence = TaskPrefix + "occurence";
			public const string OccurenceCalculator = TaskPrefix + "occurenceCalculator"; //serialized occurence calculator
			/// <summary>
			/// These key texts are what stored records hold; changing one leaves existing values
			/// unread.
			/// </summary>
			public const string Tolerance = TaskPrefix + "tolerence";

			public const string HasRequirement = RequirementPrefix + "hasRequirement";
			public const string MissedExecs = StatePrefix + "missed";

			public const string ExecStatus = StatePrefix + "status"; //Enum
			public const string ExecDuration = StatePrefix + "duration";
			public const string HistorizeData = StoragePrefix + "historize"; // Boolean?
			public const string MaxNbEntryStored = StoragePrefix + "nbStored"; // Int?
			public const string Error = ErrorPrefix + "exception"; //exception
			public const string ErrorCode = ErrorPrefix + "errCode"; //enum type Error

		}

		#endregion

		#region Id

		/// <summary>Id of the Task</summary>
		public string Id
		{
			get => this.Properties.Get<string>(Tokens.Id);
			set => this.Properties.Set(Tokens.Id, value);
		}

		#endregion

		#region NextExec / LastExec / ExecInstant / Occurence / OccurenceCalulator

		/// <summary>Real execution instant of the task</summary>
		public Instant ExecInstant
		{
			get => this.Properties.Get<Instant>(Tokens.ExecInstant);
			set => this.Properties.Set(Tokens.ExecInstant, value);
		}

		/// <summary>Last execution instant</summary>
		/// <remarks>Might be equal to ExecInstant or differ if skius occured due to clock shift / DST changes</remarks>
		public Instant LastExec
		{
			get => this.Properties.Get<Instant>(Tokens.LastExec);
			set => this.Properties.Set(Tokens.LastExec, value);
		}

		/// <summary>Tasks' next execution instant</summary>
		public Instant NextExec
		{
			get => this.Properties.Get<Instant>(Tokens.NextExec);
			set => this.Properties.Set(Tokens.NextExec, value);
		}

		/// <summary>Serialized occurence, the scheduling rule used to decide when to execute the task</summary>
		public string Occurence
		{
			get => this.Properties.Get<string>(Tokens.Occurence);
			set => this.Properties.Set(Tokens.Occurence, value);
		}

		/// <summary>Deserialized occurence, the scheduling rule used to decide when to execute the task</summary>
		public IOccurenceCalculator OccurenceCalculator
		{
			get => this.Properties.Get<IOccurenceCalculator>(Tokens.OccurenceCalculator);
			set => this.Properties.Set(Tokens.OccurenceCalculator, value);
		}


		#endregion

		#region Tolerance

		/// <summary>Range where an exec can be considered ok compared to its expected time</summary>
		/// <remarks>Ie: Task should have run at 12:00:00, but actually ran at 12:00:42: if tolerance is 42 sec or more, exec will be considered OK</remarks>
		public Duration Tolerance
		{
			get => this.Properties.Get<Duration>(Tokens.Tolerance);
			set => this.Properties.Set(Tokens.Tolerance, value);
		}

		#endregion

		#region MissedExecs

		/// <summary>List of all execs missed when the scheduler prevented skip during clock drift</summary>
		public IList<Instant> MissedExecs
		{
			// Read back as List<Instant>, whatever IList was set.
			get => this.Properties.Get<List<Instant>>(Tokens.MissedExecs);
			set => this.Properties.Set(Tokens.MissedExecs, value);
		}

		#endregion

		#region Status / ExecDuration

		/// <summary>Execution status</summary>
		public ExecStatus ExecStatus
		{
			get => this.Properties.Get<ExecStatus>(Tokens.ExecStatus);
			set => this.Properties.Set(Tokens.ExecStatus, value);
		}

		/// <summary>Execution duration</summary>
		public Duration ExecDuration
		{
			get => this.Properties.Get<Duration>(Tokens.ExecDuration);
			set => this.Properties.Set(Tokens.ExecDuration, value);
		}

		#endregion

		#region HistorizeData / MaxNbEntryStored

		/// <summary>Should store data ?</summary>
		/// <remarks>null: not set</remarks>
		public bool? HistorizeData
		{
			get => this.Properties.Get<bool?>(Tokens.HistorizeData);
			set => this.Properties.Set(Tokens.HistorizeData, value);
		}

		/// <summary>Number of entry (max) stored</summary>
		/// <remarks>null: no max</remarks>
		public int? MaxNbEntryStored
		{
			get => this.Properties.Get<int?>(Tokens.MaxNbEntryStored);
			set => this.Properties.Set(Tokens.MaxNbEntryStored, value);
		}

		#endregion

		#region HasRequirement

		/// <summary>Task has a dependency with another task</summary>
		public bool HasRequirement
		{
			get => this.Properties.Get<bool>(Tokens.HasRequirement);
			set => this.Properties.Set(Tokens.HasRequirement, value);
		}

		#endregion

		#region Error / ErrorCode

		/// <summary>Reason for error</summary>
		public string Error
		{
			get => this.Properties.Get<string>(Tokens.Error);
			set => this.Properties.Set(Tokens.Error, value);
		}

		/// <summary>Typed error code of the last execution</summary>
		public TaskErrorCode ErrorCode
		{
			get => this.Properties.Get<TaskErrorCode>(Tokens.ErrorCode);
			set => this.Properties.Set(Tokens.ErrorCode, value);
		}

		#endregion

		/// <summary>Exec status properties that must not be persisted (parameter arguments of the exec method)</summary>
		public void CleanNotPersistedKeys()
		{
			// The literals repeat the Tokens prefixes; a new prefix must be added here too, or its
			// keys are deleted before saving. ToList snapshots the keys so Remove does not change
			// the sequence being enumerated.
			foreach (string key in
				this.Properties.Keys.Where(
					key =>
					!key.StartsWith("state.", StringComparison.Ordinal) &&
					!key.StartsWith("task.", StringComparison.Ordinal) &&
					!key.StartsWith("error.", StringComparison.Ordinal) &&
					!key.StartsWith("storage.", StringComparison.Ordinal) &&
					!key.StartsWith("requirement.", StringComparison.Ordinal) &&
					!key.StartsWith("args.", StringComparison.Ordinal)).ToList())
			{
				this.Properties.Remove(key);
			}
		}

		/// <summary>Reset all exec status fields</summary>
		public void ClearForNextRun()
		{
			// Other state.* keys such as missed and duration stay until overwritten.
			foreach (string key in
				this.Properties.Keys.Where(
					k =>
					k.StartsWith("error.", StringComparison.Ordinal) ||
					k.Equals("state.status", StringComparison.Ordinal)).ToList())
			{
				this.Properties.Remove(key);
			}
		}
	}

}
