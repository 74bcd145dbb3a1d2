namespace Renvolia.Watchdoc.HAL
{
	/// <summary>
	/// Level of an incident's failure, in the column that a 4.1 statistics database fills after
	/// the failure code; ERRCODE0 is the default that those databases take.
	/// </summary>
	public enum FailureLevel
	{
		ERRCODE0 = 0,
	}
}
