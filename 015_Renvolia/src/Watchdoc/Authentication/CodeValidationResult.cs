namespace Renvolia.Watchdoc.Authentication
{
	/// <summary>
	/// Result of the validation of a code
	/// </summary>
	public enum CodeValidationResult
	{
		/// <summary>
		/// Invalid is 0, so a default or unset result reads as Invalid.
		/// </summary>
		Invalid,
		MissingCode,
		MissingInput,
		ConfigError,
		Valid,
		DatabaseUnavailable,
	}
}
