/*
 * Gives each attribute name as a const string holding the exact keyword written into or matched
 * against IPP messages, so code building or reading them shares one spelling. The constants are
 * listed in order of their C# names. Each value is its identifier split at the capitals,
 * lowercased and joined with hyphens; for example, JobKOctets becomes job-k-octets.
 */
namespace Renvolia.Printing.Ipp
{
	/// <summary>Names of the IPP attributes shared by operations and jobs (RFC 8011, PWG 5100)</summary>
	public static class IppCommonAttributes
	{
		/// <summary>
		/// attributes-charset and attributes-natural-language must be the first and second
		/// attributes of every IPP request and response, in that order.
		/// </summary>
		public const string AttributesCharset = "attributes-charset";
		public const string AttributesNaturalLanguage = "attributes-natural-language";
		public const string Compression = "compression";
		public const string CompressionSupplied = "compression-supplied";
		public const string Copies = "copies";
		/// <summary>
		/// The date-time-at-* attributes carry dateTime values, while the time-at-* ones near the
		/// end are integers counted on the printer's up-time clock that job-printer-up-time
		/// reports.
		/// </summary>
		public const string DateTimeAtCompleted = "date-time-at-completed";
		public const string DateTimeAtCreation = "date-time-at-creation";
		public const string DateTimeAtProcessing = "date-time-at-processing";
		public const string DocumentFormat = "document-format";
		public const string DocumentFormatSupplied = "document-format-supplied";
		public const string DocumentMetadata = "document-metadata";
		public const string DocumentName = "document-name";
		public const string DocumentNameSupplied = "document-name-supplied";
		public const string DocumentNaturalLanguage = "document-natural-language";
		public const string Finishings = "finishings";
		/// <summary>
		/// ipp-attribute-fidelity set to true asks the printer to reject the job when any of its
		/// job template attributes is unsupported, instead of printing with substitutes.
		/// </summary>
		public const string IppAttributeFidelity = "ipp-attribute-fidelity";
		public const string JobDetailedStatusMessages = "job-detailed-status-messages";
		public const string JobDocumentAccessErrors = "job-document-access-errors";
		public const string JobErrorAction = "job-error-action";
		public const string JobHoldUntil = "job-hold-until";
		/// <summary>
		/// A job is addressed either by job-uri alone or by printer-uri together with job-id.
		/// </summary>
		public const string JobId = "job-id";
		public const string JobImpressions = "job-impressions";
		public const string JobImpressionsCompleted = "job-impressions-completed";
		/// <summary>
		/// job-k-octets counts the document size in units of 1024 octets, rounded up.
		/// </summary>
		public const string JobKOctets = "job-k-octets";
		public const string JobKOctetsProcessed = "job-k-octets-processed";
		public const string JobMediaSheets = "job-media-sheets";
		public const string JobMediaSheetsCompleted = "job-media-sheets-completed";
		public const string JobMessageFromOperator = "job-message-from-operator";
		public const string JobMoreInfo = "job-more-info";
		public const string JobName = "job-name";
		public const string JobOriginatingUserName = "job-originating-user-name";
		public const string JobOriginatingUserUri = "job-originating-user-uri";
		public const string JobPages = "job-pages";
		public const string JobPagesCompleted = "job-pages-completed";
		public const string JobPagesCompletedCurrentCopy = "job-pages-completed-current-copy";
		public const string JobPrinterUpTime = "job-printer-up-time";
		public const string JobPrinterUri = "job-printer-uri";
		public const string JobPriority = "job-priority";
		public const string JobSheets = "job-sheets";
		/// <summary>
		/// job-state holds an enum value from 3 (pending) to 9 (completed).
		/// </summary>
		public const string JobState = "job-state";
		public const string JobStateMessage = "job-state-message";
		public const string JobStateReasons = "job-state-reasons";
		public const string JobUri = "job-uri";
		public const string JobUuid = "job-uuid";
		public const string Media = "media";
		public const string MultipleDocumentHandling = "multiple-document-handling";
		public const string NumberOfDocuments = "number-of-documents";
		public const string NumberOfInterveningJobs = "number-of-intervening-jobs";
		public const string NumberUp = "number-up";
		public const string OrientationRequested = "orientation-requested";
		public const string OutputBin = "output-bin";
		public const string OutputDeviceAssigned = "output-device-assigned";
		public const string PageRanges = "page-ranges";
		public const string PagesPerSubset = "pages-per-subset";
		public const string PrintColorMode = "print-color-mode";
		public const string PrintContentOptimize = "print-content-optimize";
		public const string PrintQuality = "print-quality";
		public const string PrintScaling = "print-scaling";
		public const string PrinterResolution = "printer-resolution";
		/// <summary>
		/// printer-uri names the target of printer operations such as Print-Job and
		/// Get-Printer-Attributes.
		/// </summary>
		public const string PrinterUri = "printer-uri";
		public const string RequestingUserName = "requesting-user-name";
		public const string Sides = "sides";
		public const string TimeAtCompleted = "time-at-completed";
		public const string TimeAtCreation = "time-at-creation";
		public const string TimeAtProcessing = "time-at-processing";
	}
}
