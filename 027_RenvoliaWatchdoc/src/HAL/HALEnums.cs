namespace Renvolia.Watchdoc.HAL
{
	public enum DevicePortType
	{
		/// <summary>
		/// Members after UNKNOWN are numbered implicitly, so inserting one renumbers every later
		/// port type.
		/// </summary>
		UNKNOWN = 0,
		NULL,    //PortType.NUL,
		LPT,     //PortType.LPT,
		USB,     //PortType.USB,
		SERIAL,  //PortType.COM,
		IP,      //PortType.TCPIP,
		LPR,     //PortType.LPR,
		PDF,     //PortType.PDF,
		FILE,     //PortType.FILE,
		IPP,      //PortType.IPP,
		WIN32,    //PortType.LPW,
		WSD,      //PortType.WSD,
		FAX,      //PortType.FAX
		WATCHDOC, //PortType.WATCHDOC
	}

	public enum DocumentStatusCode
	{
		Unknown = 0,
		NotPrinted = 1,
		Unblocked = 2,
		Cancelled = 3,
		Printing = 4,
		Printed = 5,
		Failed = 6,
		Deleted = 7,
		Archived = 8,
		OverQuota = 9,
		OverSize = 10,
		Timeout = 11,
		Emailed = 12,
		Saved = 13,
		Ignored = 14,
		/// <summary>Held by the spooler of the server, not sent yet</summary>
		Spooling = 15,
		Spooled = 16,
		Error = 17,
		Completed = 18,
		NotPrintable = 19,
		SentAsEmail = 20,
		SentAsScan = 21,
	}

	public enum FailureType
	{
		/// <summary>
		/// None is 0, the default value of an uninitialised FailureType.
		/// </summary>
		None,
		PrinterError,
		PrinterOffline,
		PrinterPaused,
		PaperProblem,
		InkProblem,
		SystemProblem,
		JobProblem,
		UserProblem,
		PaymentProblem,
		PrinterUnreachable,
		PaperJam,
	}

	[System.Obsolete("Remplacer par Nullable<bool> !")]
	public enum HALBool
	{
		/// <summary>
		/// Unknown is -1, so a default HALBool is False, not Unknown.
		/// </summary>
		Unknown = -1,
		False = 0,
		True = 1,
	}

	public enum HALDeviceStatus
	{
		Unknown = 0,
		Offline = 1,
		Paused = 2,
		Ready = 3,
		Processing = 4,
		Error = 5,
		Unreachable = 6,
		WarmingUp = 7,
		PowerSave = 8,
		WmpsCreating = 9,
		WmpsErrorTimeout = 10,
		WmpsErrorFailed = 11,
		WmpsDeleted = 12,
		WmpsVirtual = 13,
		WmpsNotInWatchdoc = 14,
		/// <summary>The device asks for a service intervention, and still prints</summary>
		ServiceRequested = 15,
		/// <summary>The monitor of the device has been disposed</summary>
		Disposed = 16,
	}

	public enum HALJobStatus
	{
		/// <summary>
		/// Starting at -1 makes Created = 0 and Completed = 10. Inserting a member shifts every
		/// later value.
		/// </summary>
		Unknown = -1,
		Created,
		Spooling,
		Idle,
		Printing,
		Deleting,
		Printed,
		Deleted,
		Error,
		Timeout,
		OverQuota,
		Completed,
		/// <summary>Held by a problem of the printer (error, offline, out of paper, blocked, waiting for the user)</summary>
		Warning,
		/// <summary>Queued by the server's spooler, waiting to be sent</summary>
		Pending,
		/// <summary>Its sending failed and will be tried again later</summary>
		Deferred,
		/// <summary>Sent to the printer by the server's spooler</summary>
		Sent,
	}
}
