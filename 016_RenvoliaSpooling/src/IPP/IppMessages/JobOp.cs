/*
 * Defines the attribute constraint tables for IPP job operation messages: the generic job
 * operation request and response, Get-Job-Attributes request and response, and Hold-Job request
 * and response. Each class derives from IppMessageConstraint and passes its base constructor
 * tables that map an attribute keyword, turned into an AsciiString, to an IppConstraint built from
 * a type, a length cap or an integer range, and sometimes a required flag. The request classes
 * pass a single operation-attribute table. The response classes pass further tables after it. Each
 * class exposes one lazily created shared instance through its static Instance property.
 */
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP.IppMessages
{
	// See RFC 2911 : https://tools.ietf.org/html/rfc2911

	public class JobOpRequestConstraints : IppMessageConstraint
	{

		/// <summary>
		/// Holds the shared instance. It stays null until Instance is first read.
		/// </summary>
		private static JobOpRequestConstraints s_instance;

		/// <summary>
		/// The ?? operator returns the stored instance when there is one; otherwise the assignment
		/// builds one, stores it and returns it, so every later read reuses the same object.
		/// </summary>
		public static JobOpRequestConstraints Instance { get { return s_instance ?? (s_instance = new JobOpRequestConstraints()); } }

		/// <summary>
		/// Private, so only Instance can build it. None of these operation attributes is flagged
		/// required. JobId must lie in 1..int.MaxValue, so a job id of 0 is out of range, and
		/// Message is capped at 127 characters against 255 for the user name. The ordinal comparer
		/// matches attribute names by exact ordinal comparison.
		/// </summary>
		private JobOpRequestConstraints()
			: base(
				new(AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri() },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobId), IppConstraint.Int(min: 1, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobUri), IppConstraint.Uri() },
					{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(maxLength: 255) },
					{ IppKeywords.AsAsciiString(OperationAttributes.Message), IppConstraint.Text(maxLength: 127) },
				})
		{
		}
	}

	/// <summary>
	/// Constraints for the response to a generic job operation: only the two status texts are
	/// constrained.
	/// </summary>
	public class JobOpResponseConstraints : IppMessageConstraint
	{

		private static JobOpResponseConstraints s_instance;

		/// <summary>
		/// Same lazy shared-instance pattern as the request class above.
		/// </summary>
		public static JobOpResponseConstraints Instance { get { return s_instance ?? (s_instance = new JobOpResponseConstraints()); } }

		/// <summary>
		/// Public, so callers can also build their own instances besides the shared one. The base
		/// receives the status table, an empty second table using the same ordinal comparer, and
		/// default for the last two arguments.
		/// </summary>
		public JobOpResponseConstraints()
			: base(
				new (AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.StatusMessage), IppConstraint.Text(maxLength: 255) },
					{ IppKeywords.AsAsciiString(OperationAttributes.StatusDetailedMessage), IppConstraint.Text(maxLength: 1023) },
				},
				new (AsciiString.Comparer.Ordinal),
				default,
				default)
		{
		}
	}

	/// <summary>
	/// Constraints for a Get-Job-Attributes request.
	/// </summary>
	public class GetJobAttrRequestConstraints : IppMessageConstraint
	{
		private static GetJobAttrRequestConstraints s_instance;

		/// <summary>
		/// Built on first read and reused afterwards, like the other Instance properties here.
		/// </summary>
		public static GetJobAttrRequestConstraints Instance { get { return s_instance ?? (s_instance = new GetJobAttrRequestConstraints()); } }

		/// <summary>
		/// Unlike the generic job request, PrinterUri, JobId and JobUri are all flagged required
		/// here. RequestedAttributes is a name-or-keyword constraint passed range: true.
		/// </summary>
		private GetJobAttrRequestConstraints()
			: base(
				new (AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri(required: true) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobId), IppConstraint.Int(required: true, min: 1, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobUri), IppConstraint.Uri(required: true) },
					{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(maxLength: 255) },
					{ IppKeywords.AsAsciiString(OperationAttributes.RequestedAttributes), IppConstraint.NameOrKeyword(range: true) },
				})
		{
		}
	}

	/// <summary>
	/// Constraints for a Get-Job-Attributes response, the only class here that also constrains the
	/// returned job attributes.
	/// </summary>
	public class GetJobAttrResponseConstraints : IppMessageConstraint
	{
		private static GetJobAttrResponseConstraints s_instance;

		public static GetJobAttrResponseConstraints Instance { get { return s_instance ?? (s_instance = new GetJobAttrResponseConstraints()); } }

		/// <summary>
		/// The third table lists job template and job description attributes. Its integer bounds
		/// vary: JobPriority is limited to 0..100, Copies, NumberUp, JobId and JobPrinterUptime
		/// must be at least 1, counters such as NumberOfDocuments, JobImpressions and the size
		/// fields start at 0, and the TimeAt fields accept the full int range. Only three arguments
		/// are given, so any later base parameter takes its default.
		/// </summary>
		public GetJobAttrResponseConstraints()
			: base(
				new (AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.StatusMessage), IppConstraint.Text(maxLength: 255) },
					{ IppKeywords.AsAsciiString(OperationAttributes.StatusDetailedMessage), IppConstraint.Text(maxLength: 1023) },
				},
				new (AsciiString.Comparer.Ordinal),
				new (AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.JobPriority), IppConstraint.Int(min: 0, max: 100) },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.JobHoldUntil), IppConstraint.NameOrKeyword() },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.JobSheets), IppConstraint.NameOrKeyword() },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.MultipleDocHandling), IppConstraint.Keyword<MultipleDocHandling>() },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Copies), IppConstraint.Int(min: 1, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Finishings), IppConstraint.Enum(range: true) },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.PageRanges), IppConstraint.RangeOfInt(min: 1, max: int.MaxValue, range: true) },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Sides), IppConstraint.Keyword<Sides>() },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.NumberUp), IppConstraint.Int(min: 1, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.OrientationRequested), IppConstraint.Enum() },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Media), IppConstraint.NameOrKeyword() },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.PrinterResolution), IppConstraint.Resolution() },
					{ IppKeywords.AsAsciiString(JobTemplatesAttributes.PrintQuality), IppConstraint.Enum() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobUri), IppConstraint.Uri() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobId), IppConstraint.Int(min: 1, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobPrinterUri), IppConstraint.Uri() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobMoreInfo), IppConstraint.Uri() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobName), IppConstraint.Name(maxLength: 255) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobOriginatingUser), IppConstraint.Name(maxLength: 255) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobState), IppConstraint.Enum() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobStateReason), IppConstraint.Keyword<JobStateReason>(range:true) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobStateMessage), IppConstraint.Text(maxLength: 1023) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobDetailedStatusMessage), IppConstraint.Text(maxLength:1023, range:true) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobDoucmentAccessErrors), IppConstraint.Text(maxLength:1023, range:true) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.NumberOfDocuments), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.OutputDeviceAssigned), IppConstraint.Name(maxLength: 127) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.TimeAtCreation), IppConstraint.Int(min: int.MinValue, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.TimeAtProcessing), IppConstraint.Int(min: int.MinValue, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.TimeAtCompleted), IppConstraint.Int(min: int.MinValue, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobPrinterUptime), IppConstraint.Int(min: 1, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.DatetimeAtCreation), IppConstraint.Date() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.DatetimeAtProcessing), IppConstraint.Date() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.DatetimeAtCompleted), IppConstraint.Date() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.NbInterveningJobs), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobMsgFromOperator), IppConstraint.Text(maxLength:127) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobSizeKO), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobImpressions), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobMediaSheets), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobProcessedSizeKo), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobImpressionsCompleted), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.JobSheetsCompleted), IppConstraint.Int(min:0, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(JobDescAttributes.Charset), IppConstraint.Charset() },
					{ IppKeywords.AsAsciiString(JobDescAttributes.Language), IppConstraint.LangCode() },
				}
			)
		{
		}
	}

	// See RFC 8011: https://tools.ietf.org/html/rfc8011

	public class HoldJobRequestConstraints : IppMessageConstraint
	{
		/// <summary>
		/// Holds the Hold-Job request instance once Instance has first been read.
		/// </summary>
		private static HoldJobRequestConstraints s_instance;

		public static HoldJobRequestConstraints Instance { get { return s_instance ?? (s_instance = new HoldJobRequestConstraints()); } }

		/// <summary>
		/// Requires the same three attributes as the Get-Job-Attributes request, PrinterUri, JobId
		/// and JobUri. It also allows a Message capped at 127 characters and a JobHoldUntil value
		/// that may be a name or a keyword.
		/// </summary>
		private HoldJobRequestConstraints()
			: base(
				new (AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri(required: true) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobId), IppConstraint.Int(required: true, min: 1, max: int.MaxValue) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobUri), IppConstraint.Uri(required: true) },
					{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(maxLength: 255) },
					{ IppKeywords.AsAsciiString(OperationAttributes.Message), IppConstraint.Text(maxLength: 127) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobHoldUntil), IppConstraint.NameOrKeyword() },
				})
		{
		}
	}

	/// <summary>
	/// Constraints for a Hold-Job response. They pass the same tables as the generic job operation
	/// response.
	/// </summary>
	public class HoldJobResponseConstraints : IppMessageConstraint
	{

		private static HoldJobResponseConstraints s_instance;

		public static HoldJobResponseConstraints Instance { get { return s_instance ?? (s_instance = new HoldJobResponseConstraints()); } }

		/// <summary>
		/// Public constructor: the status texts are capped at 255 and 1023 characters. The base
		/// also receives an empty second table and default for the last two arguments.
		/// </summary>
		public HoldJobResponseConstraints()
			: base(
				new(AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.StatusMessage), IppConstraint.Text(maxLength: 255) },
					{ IppKeywords.AsAsciiString(OperationAttributes.StatusDetailedMessage), IppConstraint.Text(maxLength: 1023) },
				},
				new (AsciiString.Comparer.Ordinal),
				default,
				default)
		{
		}
	}

}
