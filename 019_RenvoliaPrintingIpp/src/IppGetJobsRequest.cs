namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Collections.Generic;

	/// <summary>Request for the list of jobs in a queue of a printer</summary>
	public sealed class IppGetJobsRequest : IppRequestMessage
	{
		public override IppOperationId Operation => IppOperationId.GetJobs;

		/// <summary>
		/// Serialize copies only these names out of _Op. Any other operation attribute stored on
		/// the request is not written.
		/// </summary>
		private static readonly string[] SerializedAttributes = new[]
		{
			IppCommonAttributes.PrinterUri,
			IppCommonAttributes.RequestingUserName,
			"limit",
			"requested-attributes",
			"which-jobs",
			"my-jobs"
		};

		/// <summary>
		/// The collection is kept and written to by the property setters. A null one is replaced by
		/// an empty collection in IppMessage.
		/// </summary>
		public IppGetJobsRequest(IppCollection op)
			: base(op)
		{ }

		public IppGetJobsRequest()
			: base(new IppCollection())
		{ }

		/// <summary>Printer URI</summary>
		public Uri PrinterUri
		{
			get => _Op.Uri(IppCommonAttributes.PrinterUri);
			set => _Op.Uri(IppCommonAttributes.PrinterUri, value);
		}

		/// <summary>User making the request</summary>
		public string RequestingUserName
		{
			get => _Op.Name(IppCommonAttributes.RequestingUserName);
			set => _Op.Name(IppCommonAttributes.RequestingUserName, value);
		}

		internal override void SetRequestingUserName(string value, bool force)
		{
			// An explicit name wins unless force is set. An empty string counts as unset, so it
			// gets overwritten too.
			if (force || string.IsNullOrEmpty(this.RequestingUserName))
			{
				this.RequestingUserName = value;
			}
		}

		/// <summary>
		/// Limit the number of job object attribute sets returned
		/// </summary>
		public int? Limit
		{
			get => _Op.Integer("limit");
			set => _Op.Integer("limit", value);
		}

		/// <summary>
		/// Requested Attributes
		/// </summary>
		public IReadOnlyList<string> RequestedAttributes
		{
			get => _Op.Keywords("requested-attributes");
			set => _Op.Keywords("requested-attributes", value);
		}

		/// <summary>
		/// Which jobs to return
		/// </summary>
		public string WhichJobs
		{
			get => _Op.Keyword("which-jobs");
			set => _Op.Keyword("which-jobs", value);
		}

		/// <summary>
		/// Limit the job objects to those jobs owned by the Requesting User
		/// </summary>
		public bool? MyJobs
		{
			get => _Op.Boolean("my-jobs");
			set => _Op.Boolean("my-jobs", value);
		}

		protected override void Serialize(IppMessageBuilder builder)
		{
			_Op.CopyTo(builder.OperationAttributes, SerializedAttributes);
		}

		public static IppGetJobsRequest Parse(IppRequestFrame frame)
		{
			// Rejects a frame for another operation before any attribute is read from it.
			frame.EnsureOperationId(IppOperationId.GetJobs);

			return new IppGetJobsRequest(frame.OperationAttributes)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}
	}
}
