namespace Renvolia.Diagnostics
{

	/// <summary>Message types of an operation's log lines (WmpsOperationService.WriteLogAsync): 4 for progress, 5 for failures</summary>
	public static class SiouxEvent
	{
		public const int INFO = 4;
		public const int MISSION_FAILURE = 5;
	}

}
