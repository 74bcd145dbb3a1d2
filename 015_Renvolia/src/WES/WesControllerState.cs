/*
 * Unknown is 0, so an unset state reads as Unknown, not NotConnected.
 */
#pragma warning disable 1591

namespace Renvolia.WES
{

	public enum WesControllerState
	{
		Unknown = 0,
		NotConnected = 1,
		Closed = 2,
		PendingOpen = 3,
		Opened = 4,
		Failed = 5,
		PendingClose = 6,
	}

}

#pragma warning restore 1591
