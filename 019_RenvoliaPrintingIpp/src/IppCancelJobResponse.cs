/*
 * Models the reply to a Cancel-Job operation. The reply holds only the operation attributes and
 * the unsupported attributes. Parse builds it from a response frame and copies the frame's version
 * and request id.
 */
using System;
using JetBrains.Annotations;

namespace Renvolia.Printing.Ipp
{
	/// <summary>Response of a Cancel-Job operation</summary>
	/// <remarks>https://datatracker.ietf.org/doc/html/rfc2911#section-3.3.3</remarks>
	[PublicAPI]
	public sealed class IppCancelJobResponse : IppResponseMessage
	{

		#region Constructors...

		public IppCancelJobResponse(IppCollection op, IppCollection unsupported)
			: base(op, unsupported)
		{ }

		public IppCancelJobResponse()
			: base(null, null)
		{ }

		#endregion

		public override IppOperationId Operation => IppOperationId.CancelJob;

		/// <summary>
		/// Adds no attributes of its own to the builder.
		/// </summary>
		protected override void Serialize(IppMessageBuilder builder)
		{ }

		public static IppCancelJobResponse Parse(IppResponseFrame frame)
		{
			return new IppCancelJobResponse(frame.OperationAttributes, frame.UnsupportedAttributes) {Version = frame.Version, RequestId = frame.RequestId};
		}

	}

}
