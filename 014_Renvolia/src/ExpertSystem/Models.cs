namespace Renvolia.ExpertSystem
{
	using System;
	using System.Diagnostics.Contracts;
	using NodaTime;

	public enum CheckType
	{
		// ReSharper disable InconsistentNaming
		Exists,
		IsEqualTo,
		IsContainedIn,
		HasFailed,
		HasCompleted
		// ReSharper restore InconsistentNaming
	}

	public enum InstanceStatus
	{
		Ready,
		Running,
		Created = Ready,
		RUNNING = Running,
	}

	public enum LogicalOperation
	{
		And = 0,
		/// <summary>
		/// The obsolete spellings share values with And and Or, so either spelling compares equal.
		/// The value 2 is never assigned.
		/// </summary>
		[Obsolete("Use 'And' instead")]
		AND = And,
		Or = 1,
		[Obsolete("Use 'Or' instead")]
		OR = Or,
		Not = 3
	}

	public enum PrerequisiteType
	{
		Standalone,
		LogicalExpression,
		[Obsolete]
		LogicalGroup,
	}

	public static class RunnerTokens
	{
		/// <summary>
		/// Array of keys that have been "calculated", ie: The runner has NOT replaced the rule with an answer but rather computed the answer to true or false.
		/// </summary>
		public const string CalculatedKeys = "temp.runnervals.calculatedkeys";
	}
}
