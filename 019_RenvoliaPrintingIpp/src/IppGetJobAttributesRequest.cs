using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Renvolia.Printing.Ipp
{
	/// <summary>Request the attributes for a job from a printer</summary>
	/// <remarks>https://datatracker.ietf.org/doc/html/rfc2911#section-3.3.4</remarks>
	[PublicAPI]
	public sealed class IppGetJobAttributesRequest : IppRequestMessage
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
			IppAttributeNames.REQUESTED_ATTRIBUTES, // type=1setOf keyword
		};

		#endregion

		#region Constructors...

		public IppGetJobAttributesRequest(IppCollection attributes)
			: base(attributes)
		{ }
		
		public IppGetJobAttributesRequest()
			: base(null)
		{ }

		#endregion

		public override IppOperationId Operation => IppOperationId.GetJobAttributes;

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

		/// <summary>
		/// IppClient.GetJobAttributes requires this URI and sends the request to it.
		/// </summary>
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
		
		/// <summary>
		/// Names of the job attributes to return. Only keyword values are read and written here.
		/// </summary>
		public IReadOnlyList<string> RequestedAttributes
		{
			get => _Op.Keywords(IppAttributeNames.REQUESTED_ATTRIBUTES);
			set => _Op.Keywords(IppAttributeNames.REQUESTED_ATTRIBUTES, value);
		}

		protected override void Serialize(IppMessageBuilder builder)
		{
			_Op.CopyTo(builder.OperationAttributes, SerializedAttributes);
		}

		/// <summary>
		/// Checks that the frame is a Get-Job-Attributes request. Version and request id are
		/// carried over from the frame.
		/// </summary>
		public static IppGetJobAttributesRequest Parse(IppRequestFrame frame)
		{
			frame.EnsureOperationId(IppOperationId.GetJobAttributes);
			return new IppGetJobAttributesRequest(frame.OperationAttributes) { Version = frame.Version, RequestId = frame.RequestId };
		}

	}

}
