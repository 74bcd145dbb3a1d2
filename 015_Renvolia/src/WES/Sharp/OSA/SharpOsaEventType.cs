namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>Device events that a Sharp OSA session subscribes to, sent as the event-type of a Subscribe request.</summary>
	public enum SharpOsaEventType
	{
		ON_JOB_STARTED,
		ON_JOB_COMPLETED,
		ON_SCAN_COMPLETED,
		ON_USER_LOGOUT
	}
}
