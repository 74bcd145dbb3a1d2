using System;

namespace Renvolia.Printing.Ipp
{
	/// <summary>Request a printer to check if a job is valid</summary>
	/// <remarks>This request is the same as a normal PrintJob request, but that the job will not be spooled.</remarks>
	public sealed class IppValidateJobRequest : IppRequestMessage
	{
		public override IppOperationId Operation => IppOperationId.ValidateJob;

		/// <summary>
		/// The operation group is taken as given. jobTemplate may be null, and then no job group is
		/// written.
		/// </summary>
		public IppValidateJobRequest(IppCollection attributes, IppJobAttributes jobTemplate)
			: base(attributes)
		{
			this.JobTemplate = jobTemplate;
		}

		public IppValidateJobRequest()
			: base(null)
		{
		}

		/// <summary>URI of the spooler or printer that performs this operation. (required)</summary>
		public Uri? PrinterUri
		{
			get => _Op.Uri("printer-uri");
			set => _Op.Uri("printer-uri", value);
		}

		/// <summary>Name of the user submitting the job</summary>
		public string? RequestingUserName
		{
			get => _Op.Name("requesting-user-name");
			set => _Op.Name("requesting-user-name", value);
		}

		/// <summary>
		/// Without force, an existing non-empty name is kept, so a name the caller already set wins
		/// over a later default. With force the name is always overwritten, even with null.
		/// </summary>
		internal override void SetRequestingUserName(string? value, bool force)
		{
			if (force || string.IsNullOrEmpty(this.RequestingUserName))
			{
				this.RequestingUserName = value;
			}
		}

		/// <summary>Name of the document, as specified by the client application</summary>
		public string? JobName
		{
			get => _Op.Name("job-name");
			set => _Op.Name("job-name", value);
		}

		/// <summary>True if the printer is strictly rejecting job if the job parameters are not supported</summary>
		public bool? IppAttributeFidelity
		{
			get => _Op.Boolean("ipp-attribute-fidelity");
			set => _Op.Boolean("ipp-attribute-fidelity", value);
		}

		/// <summary>Name of the document that the client is printing. It can be a file name.</summary>
		public string? DocumentName
		{
			get => _Op.Name("document-name");
			set => _Op.Name("document-name", value);
		}

		/// <summary>Compression used for the document data stream.</summary>
		/// <remarks>Common value are "none" and "gzip".</remarks>
		public string? Compression
		{
			get => _Op.Keyword("compression");
			set => _Op.Keyword("compression", value);
		}

		/// <summary>MIME media type of the document data. You use this request only when you call the Validate-Job operation after you finish sending the document data.</summary>
		public IReadOnlyList<IppMimeMediaType>? DocumentFormat
		{
			get => _Op.MimeMediaTypes("document-format");
			set => _Op.MimeMediaTypes("document-format", value);
		}

		/// <summary>Natural language of the document data (for example, "English"). This request depends on the document format and indicates the exact character encoding on the printer keyword. You use this attribute only when you call the Validate-Job operation after finishing sending the document data.</summary>
		public IppNaturalLanguage? DocumentNaturalLanguage
		{
			get => _Op.NaturalLanguage("document-natural-language");
			set => _Op.NaturalLanguage("document-natural-language", value);
		}

		/// <summary>[Single-document jobs only] Size of the document data. You use this attribute only when you call the Validate-Job operation after you finish sending the document data.</summary>
		public int? JobKOctets
		{
			get => _Op.Integer("job-k-octets");
			set => _Op.Integer("job-k-octets", value);
		}

		/// <summary>[Single-document jobs only]  Count of interpreted sheets predicted for this document. This request is the same as job-impressions but applies to one document rather than to an entire job.</summary>
		public int? JobImpressions
		{
			get => _Op.Integer("job-impressions");
			set => _Op.Integer("job-impressions", value);
		}

		/// <summary>[Single-document jobs only]  Count of media placements for this document. This attribute is analogous to job-media-sheets but applies to a single document.</summary>
		public int? JobMediaSheets
		{
			get => _Op.Integer("job-media-sheets");
			set => _Op.Integer("job-media-sheets", value);
		}

		/// <summary>Job Template Attributes supplied by the client to be applied at the printer. If any attribute that the client supplies is found to be unsupported by the printer or has a value that the printer does not support, the printer normally either rejects the request with an unsupported-attributes or client-error-attributes-or-values-not-supported status code, or substitutes that job template attribute with a supported attribute and value without returning information about the substitution in the response.</summary>
		public IppJobAttributes? JobTemplate { get; set; }

		#region Serialization...

		/// <summary>
		/// Only these operation attributes are copied on send, and any other name held in the
		/// collection is dropped. The charset and natural-language pair is not listed here because
		/// the base Serialize writes it.
		/// </summary>
		private static readonly string[] SerializedAttributes =
		[
			"printer-uri", 
			"requesting-user-name", 
			"job-name", 
			"ipp-attribute-fidelity", 
			"document-name", 
			"compression",
			"document-format", 
			"document-natural-language", 
			"job-k-octets", 
			"job-impressions", 
			"job-media-sheets"
		];

		protected override void Serialize(IppMessageBuilder builder)
		{
			// This check runs before anything is copied, so a missing printer-uri throws and
			// leaves the builder untouched.
			if (this.PrinterUri == null) throw new InvalidOperationException("IPP attribute 'printer-uri' is required.");

			// copy the known attributes in the operation attributes group
			_Op.CopyTo(builder.OperationAttributes, SerializedAttributes);

			// The job group is added after the operation attributes, and only when a template was
			// set.
			if (this.JobTemplate != null)
			{
				builder.AddJob(this.JobTemplate);
			}
		}

		public static IppValidateJobRequest Parse(IppRequestFrame frame)
		{
			// The frame must be for ValidateJob before any attribute is read from it.
			frame.EnsureOperationId(IppOperationId.ValidateJob);

			// Only the first job group is kept and any further groups are ignored. It is null when
			// the frame has no job group.
			var job = frame.JobAttributes?.FirstOrDefault();

			return new IppValidateJobRequest(frame.OperationAttributes, job != null ? new IppJobAttributes(job) : null)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}

		#endregion

	}

}
