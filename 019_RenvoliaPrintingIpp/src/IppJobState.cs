namespace Renvolia.Printing.Ipp
{
	/// <summary>Values of "job-state" (RFC 8011, section 5.3.7)</summary>
	public enum IppJobState
	{
		Pending = 3,
		PendingHeld = 4,
		Processing = 5,
		ProcessingStopped = 6,
		Cancelled = 7,
		Completed = 9,
	}
}
