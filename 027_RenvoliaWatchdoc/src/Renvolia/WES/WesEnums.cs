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
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		CardReaderError = 8,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		DeviceBadAuthentication = 9,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		DeviceCoreError = 10,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		NetworkError = 11,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		NoUser = 12,
		/// <summary>Used by CrystalQueue.Info</summary>
		NotLoaded = 13,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		UserConnected = 14,
		/// <summary>Used by WatchdocContext.QueueLookups</summary>
		WzdWebError = 15,
	}
}
