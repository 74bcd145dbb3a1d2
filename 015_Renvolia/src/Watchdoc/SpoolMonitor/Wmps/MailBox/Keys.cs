/*
 * Composite-format key patterns where {0} is the server id and {1} the entry id; the "*" forms are
 * passed as enumeration patterns.
 */
#nullable enable
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox
{
	/// <summary>
	/// Database key formats
	/// </summary>
	public static class Keys
	{
		public static readonly string OperationKey = "Operations:{0}:{1}";
		public static readonly string OperationsForServer = "Operations:{0}:*";

		public static readonly string ResultReadyKey = "ResultsReady:{0}:{1}";
		public static readonly string ResultsReadyForServer = "ResultsReady:{0}:*";
	}
}
