/*
 * Defines IPP protocol numbers and job option enums, with no logic of their own. Version words,
 * group tags, value tags, status codes, operation ids, job states and finishings use IPP's
 * numbering, where tags take one byte and versions, status codes and operation ids take two.
 * IppVersions, JobAttributes, the attribute index enums, ColorMode and Compression are numbered
 * independently. They must be mapped by name rather than cast to or from protocol values.
 */
namespace Renvolia.Spooling.IPP
{
	/// <summary>
	/// These are ordinals 0 and 1, not version words: a cast gives 0 or 1, so map to
	/// IPPConsts.IPP10 or IPP11 by name. IPP20 has no member here.
	/// </summary>
	public enum IppVersions
	{
		IPP10 = 0,
		IPP11 = 1
	}
	public static class IPPConsts
	{
		/// <summary>
		/// The high byte is the major version and the low byte the minor, so 0x0101 splits into 1
		/// and 1, which gives 1.1.
		/// </summary>
		public const ushort IPP10 = 0x0100; // 256
		public const ushort IPP11 = 0x0101; // 257
		public const ushort IPP20 = 0x0200; // 512
		/// <summary>
		/// Tags below 0x10 begin or end an attribute group, and they share the one-byte tag space
		/// with the value tags.
		/// </summary>
		public const byte BeginAttributeGroupTag = 0x00;
		public const byte OperationAttributesTag = 0x01;
		public const byte JobAttributesTag = 0x02;
		public const byte EndOfAttributesTag = 0x03;
		public const byte PrinterAttributesTag = 0x04;
		public const byte UnsupportedAttributesTag = 0x05;

		/// <summary>
		/// Out-of-band markers with the same values as the matching IppValueTags members.
		/// </summary>
		public const byte Unsupported = 0x10;
		public const byte Unknown = 0x12;
		public const byte NoValue = 0x13;
	};


	public enum IppValueTags
	{
		/// <summary>
		/// Zero is what default(IppValueTags) reads as.
		/// </summary>
		Zero = 0x00,

		Unsupported = 0x10,
		Unknown = 0x12,
		NoValue = 0x13,

		Integer = 0x21, // 33: integer
		Boolean = 0x22, // 34: boolean
		Enum = 0x23, // 35: enum
		OctetString = 0x30, // 48: octetString
		DateTime = 0x31, // 49: dateTime
		Resolution = 0x32, // 50: resolution
		RangeOfInteger = 0x33, // 51: rangeOfInteger
		/// <summary>
		/// CollectionAttribute opens a nested value, MemberAttribute introduces each member, and
		/// EndMembers closes the value; the aliases share these numbers.
		/// </summary>
		CollectionAttribute = 0x34,
		TextWithLang = 0x35, // 53:textWithLanguage
		NameWithLang = 0x36, // 54: nameWithLanguage
		EndMembers = 0x37,
		EndCollectionAttribute = EndMembers,

		TextWithoutLang = 0x41, // 65: textWithoutLanguage
		NameWithoutLang = 0x42, // 66: nameWithoutLanguage
		Keyword = 0x44, // 68: keyword
		Uri = 0x45, // 69: uri
		UriScheme = 0x46, // 70: uriScheme
		Charset = 0x47, // 71: charset
		NaturalLanguage = 0x48, // 72: naturalLanguage
		MimeType = 0x49, // 73: mimeMediaType
		MemberAttribute = 0x4A,
		MemberAttrName = MemberAttribute,

		/// <summary>
		/// 0xFFFF lies outside the one-byte tag range, so it cannot equal any tag read from a
		/// message.
		/// </summary>
		InternalSetOfVals = 0xFFFF
	}

	public enum IppStatusCode
	{
		/// <summary>
		/// Success codes occupy 0x0000 to 0x00FF, client errors 0x04xx and server errors 0x05xx, so
		/// the high byte gives the class. For example, 0x0406 falls in the client range.
		/// </summary>
		SuccessfullOk = 0x0000,
		SuccessfullOkIgnoredOrSubstituetedAttr = 0x0001,
		SuccessfullOkConflictingAttr = 0x0002,
		/// <summary>
		/// Aliases share values with the entries above, so they compare equal, and ToString on such
		/// a value may return either name.
		/// </summary>
		SuccessfulOk = SuccessfullOk,
		SuccessfulOkConflictingAttributes = SuccessfullOkConflictingAttr,

		// These are errors from the client
		CliErrBadReq = 0x0400, // = 1024,
		CliErrForbidden = 0x0401, // = 1025,
		CliErrNotAuthenticated = 0x0402, // = 1026,
		CliErrNotAuthorized = 0x0403, // = 1027,
		CliErrNotPossible = 0x0404, // = 1028,
		CliErrTimeout = 0x0405, // = 1029,
		CliErrNotFound = 0x0406, // = 1030,
		CliErrGone = 0x0407, // = 1031,
		CliErrReqEntityTooLarge = 0x0408, // = 1032,
		CliErrReqValTooLong = 0x0409, // = 1033,
		CliErrDocFormatNotSupported = 0x040A, // = 1034,
		CliErrAttrOrValsNotSupported = 0x040B, // = 1035,
		CliErrUriSchemeNotSupported = 0x040C, // = 1036,
		CliErrCharsetNotSupported = 0x040D, // = 1037,
		CliErrConflictingAttr = 0x040E, // = 1038,
		CliErrCompNotSupported = 0x040F, // = 1039,
		CliErrCompError = 0x0410, // = 1040,
		CliErrDocFormatErr = 0x0411, // = 1041,
		CliErrDocAccessErr = 0x0412, // = 1042
									 // These are errors from the job manager (server)
		SrvErrInternalErr = 0x0500, // = 1280,
		SrvErrOpNotSupported = 0x0501, // = 1281,
		SrvErrServiceUnavailable = 0x0502, // = 1282,
		SrvErrVersionNotSupported = 0x0503, // = 1283,
		SrvErrDevErr = 0x0504, // = 1284,
		SrvErrTemErr = 0x0505, // = 1285,
		SrvErrNotAcceptingJobs = 0x0506, // = 1286,
		SrvErrBusy = 0x0507, // = 1287,
		SrvErrJobCanceled = 0x0508, // = 1288,
		SrvErrMultDocJobsNotSupported = 0x0509, // = 1289
	};

	public enum IppOperationId
	{
		PrintJob = 0x0002,
		PrintURI = 0x0003,
		ValidateJob = 0x0004,
		CreateJob = 0x0005,
		SendDocument = 0x0006,
		SendURI = 0x0007,
		CancelJob = 0x0008,
		GetJobAttributes = 0x0009,
		GetJobs = 0x000A,
		GetPrinterAttributes = 0x000B,
		HoldJob = 0x000C,
		ReleaseJob = 0x000D,
		RestartJob = 0x000E,
		PausePrinter = 0x0010,
		ResumePrinter = 0x0011,
		PurgeJobs = 0x0012,
	};

	/// <summary>
	/// All is 0, so an unset JobAttributes reads as All.
	/// </summary>
	public enum JobAttributes
	{
		JobTemplate = 1,
		JobDescription = 2,
		All = 0
	}

	/// <summary>
	/// Declaration order differs from numeric order, and 0 is JobHoldUntil, so
	/// default(JobTemplatesAttributes) reads as JobHoldUntil rather than as no attribute.
	/// </summary>
	public enum JobTemplatesAttributes
	{
		JobPriority = 0x0B,
		JobHoldUntil = 0x00,
		JobSheets = 0x07,
		MultipleDocHandling = 0x06,
		Copies = 0x03,
		Finishings = 0x0C,
		PageRanges = 0x09,
		Sides = 0x0A,
		ColorMode = 0x08,
		NumberUp = 0x01,
		OrientationRequested = 0x05,
		Media = 0x04,
		PrinterResolution = 0x0D,
		PrintQuality = 0x02
	}

	/// <summary>
	/// Here 0 is JobStateMessage, so an unset value reads as that member.
	/// </summary>
	public enum JobDescAttributes
	{
		//JobDescriptionAttributes

		JobUri = 0x0A,
		JobId = 0x1E,
		JobPrinterUri = 0x08,
		JobMoreInfo = 0x0F,
		JobName = 0x0C,
		JobOriginatingUser = 0x0D,
		JobState = 0x12,
		JobStateReason = 0x07,
		JobStateMessage = 0x00,
		JobDetailedStatusMessage = 0x1D,
		JobDoucmentAccessErrors = 0x21,
		NumberOfDocuments = 0x1F,
		OutputDeviceAssigned = 0x05,
		TimeAtCreation = 0x03,
		TimeAtProcessing = 0x01,
		TimeAtCompleted = 0x14,
		JobPrinterUptime = 0x19,
		DatetimeAtCreation = 0x0B,
		DatetimeAtProcessing = 0x15,
		DatetimeAtCompleted = 0x06,
		NbInterveningJobs = 0x13,
		JobMsgFromOperator = 0x11,
		JobSizeKO = 0x1A,
		JobImpressions = 0x18,
		JobMediaSheets = 0x10,
		JobProcessedSizeKo = 0x1B,
		JobImpressionsCompleted = 0x1C,
		JobSheetsCompleted = 0x17,

		Charset = 0x02,
		Language = 0x04
	}

	public enum JobState
	{
		/// <summary>
		/// States run from 3 to 9 with no member for 0, so default(JobState) names no state and
		/// Enum.IsDefined returns false for it.
		/// </summary>
		Pending = 0x03,
		PendingHeld = 0x04,
		Processing = 0x05,
		ProcessingStopped = 0x06,
		Canceled = 0x07,
		Aborted = 0x08,
		Completed = 0x09
	}

	/// <summary>
	/// Values follow the numbered list below. None is 0x1B, so default(JobStateReason) reads as
	/// CompressionError (0), not None.
	/// </summary>
	public enum JobStateReason
	{
		//27..none..Reserved value used when Job state reasons is used for the Notification Console
		//26..job-incoming
		//21..job-data-insufficient
		//1..document-access-error
		//10..submission-interrupted
		//34..job-outgoing
		//17..job-hold-until-specified
		//28..resources-not-ready
		//13..printer-stopped-partly
		//29..printer-stopped
		//16..job-interpreting
		//4..job-queued
		//31..job-transforming
		//12..job-queued-for-marker
		//2..job-printing
		//9..job-canceled-by-user
		//30..job-canceled-by-operator
		//8..job-canceled-at-device
		//11..unsupported-compression
		//0..compression-error
		//24..unsupported-document-format
		//7..document-format-error
		//3..processing-to-stop-point
		//22..sericeoffline
		//15..job-aborted-by-system
		//5..job-completed-successfully
		//18..job-completed-with-warnings
		//14..job-completed-with-errors
		//25..queued-in-device
		//20..job-restartable
		None = 0x1B,
		JobIncoming = 0x1A,
		JobDataInsufficient = 0x15,
		DocumentAccessError = 0x01,
		SubmissionInterrupted = 0x0A,
		JobOutGoing = 0x22,
		JobHoldUntillSpecified = 0x11,
		ResourcesNotReady = 0x1C,
		PrinterStoppedPartly = 0x0D,
		PrinterStopped = 0x1D,
		JobInterpreting = 0x10,
		JobQueued = 0x04,
		JobTransforming = 0x1F,
		JobQueuedForMarker = 0x0C,
		JobPrinting = 0x02,
		JobCanceledByUser = 0x09,
		JobCanceledByOperator = 0x1E,
		JobCanceledAtDevice = 0x08,
		UnsupportedCompression = 0x0B,
		CompressionError = 0x00,
		UnsupportedDocumentFormat = 0x18,
		DocumentFormatError = 0x07,
		ProcessingToStopPoint = 0x03,
		SericeOffline = 0x16,
		AbortedBySystem = 0x0F,
		CompletedSuccessfully = 0x05,
		CompletedWithWarns = 0x12,
		CompletedWithErrors = 0x0E,
		QueuedInDevice = 0x19,
		JobRestartable = 0x14
	}

	/// <summary>
	/// 0 is SingleDocNewSheet, so that is what an unset value reads as.
	/// </summary>
	public enum MultipleDocHandling
	{
		/* Values */
		SingleDocument = 0x03,
		SeparateDocssUncollatedCpies = 0x01,
		SeparateDocsCollatedCpies = 0x02,
		SingleDocNewSheet = 0x00
	}

	public enum Finishing
	{
		/// <summary>
		/// Values start at 3 with no 0 member, so default(Finishing) is undefined, and None is 3.
		/// </summary>
		None = 3,
		Staple = 4,
		Punch = 5,
		Cover = 6,
		Bind = 7,
		SaddleStitch = 8,
		EdgeStitch = 9,
		StapleTopLeft = 20,
		StapleBottomLeft = 21,
		StapleTopRight = 22,
		StapleBottomRight = 23,
		EdgeStitchLeft = 24,
		EdgeStitchTop = 25,
		EdgeStitchRight = 26,
		EdgeStitchBottom = 27,
		StapleDualLeft = 28,
		StapleDualTop = 29,
		StapleDualRight = 30,
		StapleDualBottom = 31
	}

	public enum ColorMode
	{
		/// <summary>
		/// Values are numbered by position, so default(ColorMode) is Color.
		/// </summary>
		Color = 0,
		Highlight = 1,
		BiLevel = 2,
		ProcessMonochrome = 3,
		ProcessBiLevel = 4,
		Monochrome = 5,
		Auto = 6,
	}

	public enum Compression
	{
		Gzip = 0,
		Deflate = 1,
		/// <summary>
		/// None is 2, not 0, so an unset Compression reads as Gzip.
		/// </summary>
		None = 2,
		Compress = 3
	}
}
