namespace Renvolia.WES
{
	public enum WesActionType
	{
		Install = 0,
		Uninstall = 1,
		Configure = 2,
		Check = 3,
		ListQueues = 4,
	}

	/// <summary>
	/// Values are explicit, so new states belong after Crashed = 7 to keep existing numbers.
	/// </summary>
	public enum WesDeviceSessionState
	{
		Unknown = 0,
		Connecting = 1,
		Unregistered = 2,
		Rejected = 3,
		Waiting = 4,
		Session = 5,
		Disconnected = 6,
		Crashed = 7,
	}
}
