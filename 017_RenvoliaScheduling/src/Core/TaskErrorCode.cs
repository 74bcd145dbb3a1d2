namespace Renvolia.Scheduling.Core
{
	/// <summary>Typed error code related to the exec status of the task </summary>
	public enum TaskErrorCode
	{
		None = 0,
		AssemblyNotFound,
		TypeNotFound,
		ConstructorNotFound,
		MethodNotFound,
		ExecutionException,
		/// <summary>
		/// Set by EventScheduler when CheckRequirements returns false.
		/// </summary>
		RequirementNotMatched,
		UnknownError
	}
}
