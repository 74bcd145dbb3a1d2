namespace Renvolia.Watchdoc.Filters
{
	using System;

	/// <summary>
	/// Defines the kinds of rule owners
	/// </summary>
	public enum RuleType
	{
		/// <summary>
		/// Identifies a user filter configuration (allow/reject/restrict/etc...),
		/// </summary>
		User,

		/// <summary>
		/// Identifies a client station filter configuration (allow/reject/etc...),
		/// </summary>
		Station,

		/// <summary>
		/// Identifies a print job filter configuration (allow/reject/etc...),
		/// </summary>
		Job,

		/// <summary>
		/// Identifies a queue (printer) filter configuration (allow/reject/etc...),
		/// </summary>
		Queue,

		/// <summary>
		/// Identifies a configuration where the user, station, job, queue are all known,
		/// </summary>
		Generic
	}

	/// <summary>
	/// Associated filter types
	/// </summary>
	public enum RuleAction
	{
		///<summary>None</summary>
		invalid,

		// ---------------------
		// station

		/// <summary>Test whether or not a station IP address begins with a given value</summary>
		ipIs,

		/// <summary>Test whether or not a station IP address is in a given range</summary>
		ipRangeMatch,

		/// <summary>Test whether or not a station IP address is not in a given range</summary>
		ipRangeDoesNotMatch,

		/// <summary>test whether or not a client machine resolved DNS name begins with a given value</summary>
		dnsIs,

		/// <summary>test whether or not a client station resolved DNS name contains a given value</summary>
		dnsMatch,

		/// <summary>test whether or not a client station resolved DNS name does not contains a given value</summary>
		dnsDoesNotMatch,

		// ---------------------
		// user

		/// <summary>test whether or not a Windows account has been resolved</summary>
		userIsKnown,

		/// <summary>test whether or not a Windows account is not yet recognized</summary>
		userIsUnknown,

		/// <summary>matches the Windows login name exactly</summary>
		userNameIs,

		/// <summary>Matches the Windows login name with a pattern which can contain * and ?</summary>
		userNameMatch,

		/// <summary>test whether or not a Windows account is a member of a given group</summary>
		userIsMemberOf,

		/// <summary>test whether or not a Windows account is not a member of a given group</summary>
		userIsNotMemberOf,

		/// <summary>test if the Windows account is a member of a domain</summary>
		userIsInDomain,

		/// <summary>test if the Windows account is not a member of a domain</summary>
		userIsNotInDomain,

		/// <summary>test if the Windows account domain is an alias of a given domain</summary>
		userIsFromAliasDomain,

		/// <summary>test if the Windows account domain is not an alias of a given domain</summary>
		userIsNotFromAliasDomain,

		/// <summary>test whether or not a user account is a member of a given role</summary>
		userIsRole,

		/// <summary>test whether or not a user account is not a member of a given role</summary>
		userIsNotRole,

		/// <summary>test whether or not a user account has been verified against a card reader</summary>
		userIsVerified,

		/// <summary>test whether or not a user account has at least one card registered</summary>
		userHasCard,

		/// <summary>test whether or not a user account has no card registered</summary>
		userHasNoCard,

		// ---------------------
		// time and date

		/// <summary>test whether or not the current time is before a given hour</summary>
		timeBefore,

		/// <summary>test whether or not the current time is after a given hour</summary>
		timeAfter,

		/// <summary>test whether or not the current time is included in a given hour</summary>
		timeRange,

		/// <summary>test whether or not the current date is equal to a given date</summary>
		dateIs,

		/// <summary>test whether or not the current date is before a given date</summary>
		dateBefore,

		/// <summary>test whether or not the current date is after a given date</summary>
		dateAfter,

		/// <summary>test whether or not the current date is included in a given date</summary>
		dateRange,

		/// <summary>test whether or not the current date is one of given weekday</summary>
		weekDayIs,

		/// <summary>test whether or not the current date is not one of given weekday</summary>
		weekDayIsNot,

		/// <summary>test whether or not the current time is included in our 9 to 6 working hour</summary>
		timeIsWorkingHour,

		// ---------------------
		// job format

		/// <summary>test whether or not the print job paper size match a given value</summary>
		paperSizeIs,

		/// <summary>test whether or not the print job paper size is smaller than a given value</summary>
		paperSizeSmaller,

		/// <summary>test whether or not the print job paper size is bigger than a given value</summary>
		paperSizeBigger,

		/// <summary>only accept jobs with needs colour pages</summary>
		jobIsColor,

		/// <summary>only accepts black and white jobs</summary>
		jobIsBlackWhite,

		/// <summary>only accepts jobs from copy device</summary>
		jobIsCopy,

		/// <summary>only accept jobs from scan device</summary>
		jobIsScan,

		/// <summary>only accept jobs from fax device</summary>
		jobIsFax,

		/// <summary>only accept jobs from print device</summary>
		jobIsPrint,

		/// <summary>
		/// Every RuleAction value is implicit, counting from invalid = 0, so inserting or removing
		/// a member renumbers everything after it.
		/// </summary>
		jobIsVirtual,

		jobTitleMatch,

		jobTitleDoesNotMatch,

		jobTitleRegexpMatch,

		/// <summary>only accept authorized job type by default (watchdoc>conversion panel)</summary>
		jobTypeIs,

		/// <summary>only accept authorized job type by default (watchdoc>conversion panel)</summary>
		jobTypeIsNot,

		jobTimeRange,

		jobHasSeparatorPage,

		jobCanPreview,

		pagesLesserThan,

		pagesHigherThan,

		sheetsLesserThan,

		sheetsHigherThan,

		colorPagesLesserThan,

		colorPagesHigherThan,

		densityLesserThan,

		densityHigherThan,

		colorimetryLesserThan,

		colorimetryHigherThan,

		dpiLesserThan,

		dpiHigherThan,

		jobCodeMatch,

		/// <summary>test whether or not the associated job code match a given value</summary>
		jobCodeDoesNotMatch,

		jobCodePresent,

		jobCodeNotPresent,

		jobPasswordPresent,
		jobPasswordNotPresent,
		/// <summary>**OBSOLETE - Not used anymore, kept only for backward compatibility***</summary>
		[Obsolete]
		jobPopupized,
		/// <summary>
		/// jobPopupized stays declared above, though obsolete, so this member and all later ones
		/// keep their numbers.
		/// </summary>
		jobIsStapled,
		jobIsFolded,
		jobIsDuplex,
		/// <summary>test if the document could have been printed in duplex</summary>
		jobCouldBeDuplex,
		jobIsEconoMode,
		jobIsHighQuality,
		jobMetaIs,
		jobPriorityOver,
		jobPriorityBelow,
		jobPaperTypeIs,
		jobPaperTrayIs,
		jobCostOver,
		jobCostBelow,
		jobSizeOver,
		jobSizeBelow,
		/// <summary>check how many pages are waiting in the print queue</summary>
		queueWaitPagesOver,
		/// <summary>check how many documents are waiting in the print queue</summary>
		queueWaitDocsOver,
		queueWaitDelayOver,
		queueWaitDelayBelow,
		/// <summary>test if the print queue status is ok or has failed</summary>
		queueIsFailed,
		/// <summary>test if the print queue status is identical to a given value</summary>
		queueStatusIs,
		/// <summary>check the print queue group</summary>
		queueGroupIs,
		/// <summary>check the print queue group</summary>
		queueGroupMatch,
		/// <summary>check if this queue is managed by this server</summary>
		queueServerIs,
		/// <summary>check print queue name</summary>
		queueNameMatch,
		/// <summary>check print queue location</summary>
		queueLocationMatch,
		/// <summary>check print queue description</summary>
		queueDescriptionMatch,
		/// <summary>check print queue geosite</summary>
		queueGeositeIs,
		/// <summary>check the underlying printer name</summary>
		queuePrinterNameMatch,
		/// <summary>check the print queue driver</summary>
		queueDriverMatch,
		/// <summary>check print queue brand</summary>
		queueBrandIs,
		/// <summary>check print queue tags</summary>
		queueTagMatch,
		/// <summary>check print queue type</summary>
		queueTypeIs,
		/// <summary>check print queue model</summary>
		queueModelMatch,
		/// <summary>test if the print queue is capable of color</summary>
		queueColorCapable,
		/// <summary>test if the print queue is capable above A4 size</summary>
		queueLargeCapable,
		/// <summary>test if the print queue is capable of duplex</summary>
		queueDuplexCapable,
		/// <summary>indicates if a queue comes from a remote network queue (a brother of this server)</summary>
		queueIsRemote,
		/// <summary>indicates if a queue is a real printer device</summary>
		queueIsPrinter,
		/// <summary>indicates if a queue is a real sharp mfp</summary>
		queueIsMfp,
		queueIsPlotter,
		/// <summary>indicates if the queue is virtual</summary>
		queueIsVirtual,
		/// <summary>check print queue has NetPod</summary>
		queueHasNetPod,

		/// <summary>Check if the queue uses a DSP device for its default configuration model </summary>
		queueHasDsp,
		/// <summary>check if a queue is VIP, in order to apply specific rules</summary>
		queueIsVip,
		/// <summary>
		/// filterMatch and filterDoesNotMatch are the positive and negated forms of one test, like
		/// the other Match/DoesNotMatch pairs.
		/// </summary>
		filterMatch,
		filterDoesNotMatch,
		/// <summary>test if the filter is executed on a specific instance of WebExec</summary>
		instanceIdIs,
		instanceTypeIs,
		/// <summary>
		/// Kept as the final member, so its value equals the number of members before it. Add new
		/// actions above it.
		/// </summary>
		last,
	}

	/// <summary>
	/// Describes the behaviour on filter success or failure
	/// </summary>
	public enum FilterType
	{
		/// <summary>
		/// Invalid is -1 so that Continue is 0, the default. Accept is 1 and Reject is 2.
		/// </summary>
		Invalid = -1,
		Continue = 0,
		Accept,
		Reject,
	}
}
