namespace Renvolia.Threading
{

	/// <summary>State of a <see cref="TimeoutToken"/></summary>
	public enum TimeoutState
	{
		/// <summary>Waiting for its timeout (or infinite)</summary>
		Ready = 0,
		/// <summary>The timeout has expired</summary>
		Fired,
		/// <summary>Canceled before its timeout</summary>
		Canceled,
		/// <summary>Head of the list of the timeouts of a queue (never fires)</summary>
		Sentinel,
	}

}
