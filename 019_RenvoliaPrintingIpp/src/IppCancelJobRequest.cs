using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Renvolia.Printing.Ipp
{
	/// <summary>Request the cancelation of a job</summary>
	/// <remarks>https://datatracker.ietf.org/doc/html/rfc2911#section-3.3.3</remarks>
	[PublicAPI]
	public sealed class IppCancelJobRequest : IppRequestMessage
	{

		#region Static Properties...

		/// <summary>
		/// Only these operation attributes are copied out by Serialize, in this order.
		/// </summary>
		private static readonly string[] SerializedAttributes =
		{
			IppAttributeNames.PRINTER_URI, // type=uri
			IppAttributeNames.JOB_ID, // type=integer
			IppAttributeNames.JOB_URI, // type=uri
			IppAttributeNames.REQUESTING_USER_NAME, // type=name(MAX), When an authenticated requesting-user-name is not available, the Printer Object SHOULD populate this attribute with the best estimate of the human user name of the requestor and return the Validation-State [policy] as ‘need-authentication’.
		};

		#endregion

		#region Constructors...

		public IppCancelJobRequest(IppCollection op)
			: base(op)
		{ }

		public IppCancelJobRequest()
			: base(null)
		{ }

		#endregion

		public override IppOperationId Operation => IppOperationId.CancelJob;

		public Uri PrinterUri
		{
			get => _Op.Uri(IppAttributeNames.PRINTER_URI);
			set => _Op.Uri(IppAttributeNames.PRINTER_URI, value);
		}

		public int? JobId
		{
			get => _Op.Integer(IppAttributeNames.JOB_ID);
			set => _Op.Integer(IppAttributeNames.JOB_ID, value);
		}

		public Uri JobUri
		{
			get => _Op.Uri(IppAttributeNames.JOB_URI);
			set => _Op.Uri(IppAttributeNames.JOB_URI, value);
		}

		public string RequestingUserName
		{
			get => _Op.Name(IppAttributeNames.REQUESTING_USER_NAME);
			set => _Op.Name(IppAttributeNames.REQUESTING_USER_NAME, value);
		}

		/// <summary>
		/// Without force, a null or empty user name is treated as missing and replaced. Any other
		/// value is kept.
		/// </summary>
		internal override void SetRequestingUserName(string value, bool force)
		{
			if (force || String.IsNullOrEmpty(this.RequestingUserName))
			{
				this.RequestingUserName = value;
			}
		}

		public string Message
		{
			get => _Op.Text(IppAttributeNames.MESSAGE);
			set => _Op.Text(IppAttributeNames.MESSAGE, value);
		}

		protected override void Serialize(IppMessageBuilder builder)
		{
			_Op.CopyTo(builder.OperationAttributes, SerializedAttributes);
		}

		/// <summary>
		/// Checks that the frame is a Cancel-Job request before wrapping its operation attributes.
		/// Version and request id are carried over so a reply can echo them.
		/// </summary>
		public static IppCancelJobRequest Parse(IppRequestFrame frame)
		{
			frame.EnsureOperationId(IppOperationId.CancelJob);
			return new IppCancelJobRequest(frame.OperationAttributes) {Version = frame.Version, RequestId = frame.RequestId};
		}

	}

}
