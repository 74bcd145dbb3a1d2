namespace Renvolia.WES
{
	/// <summary>Outcome of one step of a WES installation: Info and Success count as success, Warn and Failure do not</summary>
	public enum ActionStatus
	{
		Info,
		Success,
		Warn,
		Failure,
	}
}
