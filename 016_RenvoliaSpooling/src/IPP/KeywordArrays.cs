/*
 * Holds static lookup tables for IPP keywords. ParamsDictionary maps each keyword constant to a
 * long, and ArraysDictionary maps the same constants to arrays of AsciiString values built from
 * fixed string lists, several of which contain null slots. A uint constant sits beside them. The
 * tables are built once, during static initialization. The class has no methods, so everything it
 * offers is read through its public fields.
 */
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP
{
	/// <summary>
	/// Static fields are initialized in declaration order the first time the type is touched:
	/// Prime, then ParamsDictionary, then ArraysDictionary. If any initializer throws, for example
	/// a collection initializer meeting a duplicate key, the runtime reports
	/// TypeInitializationException. Every later access to any field of the class then throws the
	/// same way for the rest of the process.
	/// </summary>
	public static class KeywordArrays
	{
		/// <summary>
		/// 2147483659 is 12 above int.MaxValue (2147483647), so it fits only in an unsigned or
		/// wider type, and mixing it with int arithmetic promotes the result to long. Because it is
		/// static readonly rather than const, it is read at run time and not copied into callers'
		/// compiled code.
		/// </summary>
		public static readonly uint Prime = 2147483659u;
		/// <summary>
		/// Holds exactly the same 18 keys as ArraysDictionary, so a keyword found here is also
		/// found there; adding or removing an entry in only one of them breaks that match. Keys use
		/// the default ordinal, case-sensitive comparer, so lookups need the exact IppKeywords
		/// text. The collection initializer calls Add, so a repeated key throws during type
		/// initialization instead of overwriting. Values are not unique: IppVersions,
		/// PrinterAttributes and JobAttributes all map to 1. The field is readonly, but the
		/// dictionary's contents can still be changed by any code holding it.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<string, long> ParamsDictionary = new System.Collections.Generic.Dictionary<string, long>{
			{
				IppKeywords.JobStateReason,
				76605260L
			},
			{
				IppKeywords.Compression,
				19L
			},
			{
				IppKeywords.MultipleDocHandling,
				6L
			},
			{
				IppKeywords.Sides,
				52L
			},
			{
				IppKeywords.ColorMode,
				329L
			},
			{
				IppKeywords.WhichJobs,
				11L
			},
			{
				IppKeywords.UriAuthSupported,
				16L
			},
			{
				IppKeywords.UriSecuSupported,
				23L
			},
			{
				IppKeywords.PrinterStateReasons,
				7437819L
			},
			{
				IppKeywords.IppVersions,
				1L
			},
			{
				IppKeywords.PdlOverrideSupported,
				2L
			},
			{
				IppKeywords.PrinterAttributes,
				1L
			},
			{
				IppKeywords.JobAttributes,
				1L
			},
			{
				IppKeywords.OperationAttributes,
				28231258L
			},
			{
				IppKeywords.JobTemplatesAttributes,
				97496L
			},
			{
				IppKeywords.PrtJobTemplatesAttributes,
				64030115L
			},
			{
				IppKeywords.JobDescAttributes,
				63642584L
			},
			{
				IppKeywords.PrinterDescriptionAttributes,
				64750547L
			}
		};
		/// <summary>
		/// Each array keeps its entries at fixed positions, and null marks a slot with no keyword,
		/// so every keyword's index depends on its exact place in the list. In the 35-entry
		/// JobStateReason array, for instance, "job-queued" is at index 4 and index 6 is null. Six
		/// arrays have null slots (JobStateReason, PrinterStateReasons, OperationAttributes,
		/// PrtJobTemplatesAttributes, JobDescAttributes, PrinterDescriptionAttributes), so code
		/// scanning them must skip nulls; the other twelve are dense. Inserting, removing or
		/// reordering any entry, null included, shifts every later index.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<string, AsciiString[]> ArraysDictionary = new System.Collections.Generic.Dictionary<string, AsciiString[]>
		{
			{
				IppKeywords.JobStateReason,
				AsciiString.FromStrings(new string[]
				{
					"compression-error",
					"document-access-error",
					"job-printing",
					"processing-to-stop-point",
					"job-queued",
					"completed-successfully",
					null,
					"document-format-error",
					"job-canceled-at-device",
					"job-canceled-by-user",
					"submission-interrupted",
					"unsupported-compression",
					"job-queued-for-marker",
					"printer-stopped-partly",
					"completed-with-errors",
					"aborted-by-system",
					"job-interpreting",
					"job-hold-until-specified",
					"completed-with-warnings",
					null,
					"job-restartable",
					"job-data-insufficient",
					"service-off-line",
					null,
					"unsupported-document-format",
					"queued-in-device",
					"job-incoming",
					"none",
					"resources-are-not-ready",
					"printer-stopped",
					"job-canceled-by-operator",
					"job-transforming",
					null,
					null,
					"job-outgoing"
				}, false)
			},
			{
				IppKeywords.Compression,
				AsciiString.FromStrings(new string[]
				{
					"gzip",
					"deflate",
					"none",
					"compress"
				}, false)
			},
			{
				IppKeywords.MultipleDocHandling,
				AsciiString.FromStrings(new string[]
				{
					"single-document-new-sheet",
					"separate-documents-uncollated-copies",
					"separate-documents-collated-copies",
					"single-document"
				}, false)
			},
			{
				IppKeywords.Sides,
				AsciiString.FromStrings(new string[]
				{
					"head-to-toe",
					"duplex",
					"tumple",
					"one-sided",
					"head-to-head",
					"two-sided-short-edge",
					"two-sided-long-edge"
				}, false)
			},
			{
				IppKeywords.ColorMode,
				AsciiString.FromStrings(new string[]
				{
					"color",
					"highlight",
					"bi-level",
					"process-monochrome",
					"process-bi-level",
					"monochrome",
					"auto"
				}, false)
			},
			{
				IppKeywords.WhichJobs,
				AsciiString.FromStrings(new string[]
				{
					"completed",
					"not-completed"
				}, false)
			},
			{
				IppKeywords.UriAuthSupported,
				AsciiString.FromStrings(new string[]
				{
					"digest",
					"none",
					"certificate",
					"basic",
					"requesting-user-name"
				}, false)
			},
			{
				IppKeywords.UriSecuSupported,
				AsciiString.FromStrings(new string[]
				{
					"tls",
					"none",
					"ssl3"
				}, false)
			},
			{
				IppKeywords.PrinterStateReasons,
				AsciiString.FromStrings(new string[]
				{
					"stopped-partly",
					"output-area-almost-full",
					"marker-waste-full",
					"none",
					"paused",
					"toner-low",
					null,
					"toner-empty",
					null,
					null,
					"timed-out",
					"cover-open",
					"media-needed",
					"connecting-to-device",
					"fuser-under-temp",
					"opc-near-eol",
					null,
					"output-tray-missing",
					"fuser-over-temp",
					null,
					"output-area-full",
					null,
					"spool-area-full",
					"shutdown",
					"media-empty",
					"developer-low",
					"interpreter-resource-unavailable",
					"marker-supply-low",
					"media-jam",
					"door-open",
					null,
					"input-tray-missing",
					"opc-life-over",
					null,
					"marker-waste-almost-full",
					"stopping",
					"interlock-open",
					null,
					"marker-supply-empty",
					"media-low",
					null,
					"moving-to-paused",
					"developer-empty",
					"other"
				}, false)
			},
			{
				IppKeywords.IppVersions,
				AsciiString.FromStrings(new string[]
				{
					"1.0",
					"1.1"
				}, false)
			},
			{
				IppKeywords.PdlOverrideSupported,
				AsciiString.FromStrings(new string[]
				{
					"not-attempted",
					"attempted"
				}, false)
			},
			{
				IppKeywords.PrinterAttributes,
				AsciiString.FromStrings(new string[]
				{
					"all",
					"job-template",
					"printer-description"
				}, false)
			},
			{
				IppKeywords.JobAttributes,
				AsciiString.FromStrings(new string[]
				{
					"all",
					"job-template",
					"job-description"
				}, false)
			},
			{
				IppKeywords.OperationAttributes,
				AsciiString.FromStrings(new string[]
				{
					"which-jobs",
					"operation-id",
					"ipp-attribute-fidelity",
					"attributes-charset",
					"document-uri",
					"job-id",
					"document-name",
					null,
					"limit",
					"my-jobs",
					null,
					"job-name",
					"job-hold-until",
					"attributes-natural-language",
					"job-uri",
					"status-message",
					null,
					"document-format",
					"job-impressions",
					null,
					"document-natural-language",
					"status-code",
					"number-of-intervening-jobs",
					"request-id",
					"message",
					"status-detailed-message",
					"job-k-octets",
					"job-state-message",
					"job-state-reasons",
					"job-state",
					"version-number",
					null,
					"requested-attributes",
					"printer-uri",
					"compression",
					"job-media-sheets",
					"requesting-user-name",
					"last-document",
					null
				}, false)
			},
			{
				IppKeywords.JobTemplatesAttributes,
				AsciiString.FromStrings(new string[]
				{
					"job-hold-until",
					"number-up",
					"print-quality",
					"copies",
					"media",
					"orientation-requested",
					"multiple-document-handling",
					"job-sheets",
					"print-color-mode",
					"page-ranges",
					"sides",
					"job-priority",
					"finishings",
					"printer-resolution"
				}, false)
			},
			{
				IppKeywords.PrtJobTemplatesAttributes,
				AsciiString.FromStrings(new string[]
				{
					"copies-supported",
					"sides-default",
					"multiple-document-handling-supported",
					"copies-default",
					"job-hold-until-supported",
					"media-default",
					"job-hold-until-default",
					"job-priority-supported",
					"number-up-default",
					"finishings-default",
					"multiple-document-handling-default",
					"media-ready",
					"media-supported",
					"orientation-requested-default",
					null,
					null,
					"orientation-requested-supported",
					"print-quality-default",
					"job-sheets-supported",
					"print-quality-supported",
					"printer-resolution-default",
					"page-ranges-supported",
					null,
					"printer-resolution-supported",
					"job-sheets-default",
					"finishings-supported",
					"job-priority-default",
					"sides-supported",
					"number-up-supported"
				}, false)
			},
			{
				IppKeywords.JobDescAttributes,
				AsciiString.FromStrings(new string[]
				{
					"job-state-message",
					"time-at-processing",
					"attributes-charset",
					"time-at-creation",
					"attributes-natural-language",
					"output-device-assigned",
					"date-time-at-completed",
					"job-state-reasons",
					"job-printer-uri",
					null,
					"job-uri",
					"date-time-at-creation",
					"job-name",
					"job-originating-user-name",
					null,
					"job-more-info",
					"job-media-sheets",
					"job-message-from-operator",
					"job-state",
					"number-of-intervening-jobs",
					"time-at-completed",
					"date-time-at-processing",
					null,
					"job-media-sheets-completed",
					"job-impressions",
					"job-printer-up-time",
					"job-k-octets",
					"job-k-octets-processed",
					"job-impressions-completed",
					"job-detailed-status-messages",
					"job-id",
					"number-of-documents",
					null,
					"job-document-access-errors"
				}, false)
			},
			{
				IppKeywords.PrinterDescriptionAttributes,
				AsciiString.FromStrings(new string[]
				{
					"printer-state-message",
					"job-impressions-supported",
					"charset-supported",
					null,
					"compression-supported",
					"pages-per-minute",
					"printer-make-and-model",
					"printer-current-time",
					"job-media-sheets-supported",
					null,
					null,
					"printer-location",
					"natural-language-configured",
					null,
					"ipp-versions-supported",
					"printer-name",
					"printer-message-from-operator",
					"uri-security-supported",
					"printer-is-accepting-jobs",
					"color-supported",
					"printer-up-time",
					"operations-supported",
					null,
					null,
					"printer-driver-installer",
					"generated-natural-language-supported",
					"printer-state",
					"document-format-supported",
					null,
					null,
					null,
					"pages-per-minute-color",
					"multiple-document-jobs-supported",
					"reference-uri-schemes-supported",
					"queued-job-count",
					"printer-uri-supported",
					null,
					"uri-authentication-supported",
					"multiple-operation-time-out",
					"document-format-default",
					"printer-info",
					"job-k-octets-supported",
					"printer-more-info",
					"printer-state-reasons",
					"charset-configured",
					"printer-more-info-manufacturer",
					"pdl-override-supported",
					null,
					null
				}, false)
			}
		};
	}

}
