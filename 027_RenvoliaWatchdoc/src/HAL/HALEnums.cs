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
		/// <summary>Port of a device that has no printer behind it (UniversalDevice)</summary>
		VIRTUAL,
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
		/// <summary>Used by JobQueue</summary>
		Abandonned = 22,
		/// <summary>Used by JobQueue</summary>
		AbandonnedOvercost = 23,
		/// <summary>Used by JobQueue</summary>
		AgeDeleted = 24,
		/// <summary>Used by PrinterQueueExternal</summary>
		AlreadyCopied = 25,
		/// <summary>Used by PrinterQueueExternal</summary>
		AnnulingIncomplete = 26,
		/// <summary>Used by StatCollector.DocumentEntries</summary>
		AuthenticationRequired = 27,
		/// <summary>Used by Job, StatCollector.DocumentEntries</summary>
		Blocked = 28,
		/// <summary>Used by Job</summary>
		BlockedVirtual = 29,
		/// <summary>Used by PrinterQueueExternal</summary>
		CompletingIncomplete = 30,
		/// <summary>Used by RicohSopSessionHandler</summary>
		DocumentStored = 31,
		/// <summary>Used by KmOpenApiJobMgnt</summary>
		Exported = 32,
		/// <summary>Used by KmOpenApiAuthentication</summary>
		FAXTX = 33,
		/// <summary>Used by OpenPlatformAccountingLogParser.ParseEntry</summary>
		Filed = 34,
		/// <summary>Used by StatCollector.SQL, XeroxJbaHelper</summary>
		Finished = 35,
		/// <summary>Used by KmOpenApiAuthentication</summary>
		JOBFINISHED = 36,
		/// <summary>Used by StatCollector.SQL</summary>
		Manage = 37,
		/// <summary>Used by StatCollector.DocumentEntries</summary>
		NotEnoughMoney = 38,
		/// <summary>Used by StatCollector.DocumentEntries</summary>
		Ok = 39,
		/// <summary>Used by Job</summary>
		PageCut = 40,
		/// <summary>Used by CanonSessionHandler</summary>
		Passed = 41,
		/// <summary>Used by HALExternalJob</summary>
		Paused = 42,
		/// <summary>Used by SamsungSessionHandler</summary>
		PrintCompleted = 43,
		/// <summary>Used by SharpOsaSessionHandler</summary>
		Processed = 44,
		/// <summary>Used by CanonSessionHandler</summary>
		ReceivedFrom = 45,
		/// <summary>Used by StatCollector.DocumentEntries</summary>
		Refused = 46,
		/// <summary>Used by BrotherHelper</summary>
		Routed = 47,
		/// <summary>Used by SamsungSessionHandler</summary>
		ScanCompleted = 48,
		/// <summary>Used by SamsungSessionHandler</summary>
		ScanMailed = 49,
		/// <summary>Used by BrotherHelper, HPAccountingLogParser.AccountingData, SharpOsaSessionHandler, XeroxJbaHelper</summary>
		Scanned = 50,
		/// <summary>Used by JobQueue</summary>
		SelfDeleted = 51,
		/// <summary>Used by CanonSessionHandler</summary>
		SendTo = 52,
		/// <summary>Used by HPAccountingLogParser.AccountingData</summary>
		SendToUrl = 53,
		/// <summary>Used by EpsonHelloHelper</summary>
		Sent = 54,
		/// <summary>Used by RicohSopSessionHandler</summary>
		Successful = 55,
		/// <summary>Used by RicohSopSessionHandler</summary>
		SuccessfulNoMailSignature = 56,
		/// <summary>Used by KmOpenApiAuthentication</summary>
		USB_IMPORT_FINISHED = 57,
		/// <summary>Used by Job</summary>
		UnblockedVirtual = 58,
		/// <summary>Used by ExternalJob, RemoteJob</summary>
		VirtualPrinted = 59,
		/// <summary>Used by RemoteJob</summary>
		VirtualPrinting = 60,
		/// <summary>Used by ExternalJob</summary>
		VirtualSpooled = 61,
		/// <summary>Used by StatCollector.SQL</summary>
		Waiting = 62,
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
		/// <summary>Used by OkiSxp2AccountingManager, PhysicalQueue, PrinterQueue.Notifications</summary>
		Accounting,
		/// <summary>Used by OpenPlatformAccountingLogParser.ParseEntry</summary>
		Document,
		/// <summary>Used by PodClient</summary>
		DocumentLost,
		/// <summary>Used by PrinterQueue.Notifications</summary>
		DoorOpenned,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		Driver,
		/// <summary>Used by DeviceLessQueue</summary>
		Error,
		/// <summary>Used by PodClient</summary>
		FreeType,
		/// <summary>Used by XoaSamsungAuthController</summary>
		Info_Notice,
		/// <summary>Used by CrystalAWD.SessionPictures</summary>
		InternalError,
		/// <summary>Used by OkiSxp2AccountingManager</summary>
		Job,
		/// <summary>Used by Job</summary>
		JobCreationPrintError,
		/// <summary>Used by Job</summary>
		JobPrintError,
		/// <summary>Used by PrinterQueue.Accounting</summary>
		NoPmvFound,
		/// <summary>Used by PrinterQueue.Notifications</summary>
		PaperOut,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		Print,
		/// <summary>Used by PhysicalQueue</summary>
		PrintSystemRestarted,
		/// <summary>Used by WesDeviceSessionHandler</summary>
		Queue,
		/// <summary>Used by NetMonQueue</summary>
		ReadyNotDetected,
		/// <summary>Used by JobQueue, KmOpenApiAuthentication</summary>
		Security,
		/// <summary>Used by RicohScanAndShareController</summary>
		SelfRegistrationError,
		/// <summary>Used by RicohScanAndShareController</summary>
		SelfRegistrationFailure,
		/// <summary>Used by ProxyQueue</summary>
		Spooler,
		/// <summary>Used by JobQueue</summary>
		SpoolerError,
		/// <summary>Used by JobQueue</summary>
		System,
		/// <summary>Used by PodClient</summary>
		Timeout,
		/// <summary>Used by PrinterQueue.Notifications</summary>
		TonerOut,
		/// <summary>Used by JobQueue</summary>
		Transformation,
		/// <summary>Used by PrinterQueue.Notifications</summary>
		Undefined,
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
		/// <summary>Used by JobQueue</summary>
		Busy = 17,
		/// <summary>Used by JobQueue</summary>
		ChangingSettings = 18,
		/// <summary>Used by PhysicalQueue</summary>
		Crashed = 19,
		/// <summary>Used by SnmpStatusController</summary>
		Critical = 20,
		/// <summary>Used by JobQueue, RemoteQueue</summary>
		Disabled = 21,
		/// <summary>Used by CustomSplrPrinter</summary>
		ErrorInAcquiring = 22,
		/// <summary>Used by PrinterQueue.Settings</summary>
		Fatal = 23,
		/// <summary>Used by JobQueue</summary>
		Initialising = 24,
		/// <summary>Used by PrinterQueue.Identity</summary>
		Locked = 25,
		/// <summary>Used by PhysicalQueue, VirtualQueue</summary>
		Stopped = 26,
		/// <summary>Used by CustomSplrPrinter</summary>
		StorageIsFull = 27,
		/// <summary>Used by PhysicalQueue</summary>
		Timeout = 28,
		/// <summary>Used by CrystalAWD</summary>
		Transmitting = 29,
		/// <summary>Used by CrystalAWD, VirtualQueue</summary>
		Unavailable = 30,
		/// <summary>Used by PrinterQueue.Settings</summary>
		WaitingForWakeup = 31,
		/// <summary>Used by PrinterQueue.Settings, SnmpStatusController</summary>
		Warning = 32,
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
		/// <summary>Used by ProxyQueue, VirtualQueue</summary>
		Aborted,
		/// <summary>Used by JobPrinter</summary>
		Analyzed,
		/// <summary>Used by ExternalJob, HALExternalJob</summary>
		Cancelled,
		/// <summary>Used by UniversalQueue</summary>
		Failed,
		/// <summary>Used by ExternalJob</summary>
		Offline,
		/// <summary>Used by ExternalJob, HALExternalJob</summary>
		Paused,
		/// <summary>Used by JobPrinter</summary>
		Push,
		/// <summary>Used by VirtualQueue</summary>
		Receiving,
		/// <summary>Received whole by the spooler (ProxyQueue, VirtualQueue, ExternalJob, HALExternalJob): ready, as Idle</summary>
		Spooled = Idle,
		/// <summary>Received whole by the server's spooler and held (PhysicalQueue): ready, as Idle</summary>
		AlreadyOnHold = Idle,
	}
}
