/*
 * Represents the reply to a Microsoft ping. Parse does no operation check: it keeps the frame's
 * operation and unsupported attribute groups and copies version and request id. Serialize adds
 * nothing to the builder.
 */
using System;

namespace Renvolia.Printing.Ipp
{
	public sealed class IppMicrosoftPingResponse : IppResponseMessage
	{
		public override IppOperationId Operation => IppOperationId.GetPrinterAttributes;

		public IppMicrosoftPingResponse(IppCollection? op, IppCollection? unsupported) : base(op, unsupported)
		{ }

		public IppMicrosoftPingResponse() : base(null, null)
		{
		}

		protected override void Serialize(IppMessageBuilder builder)
		{
		}

		public static IppMicrosoftPingResponse Parse(IppResponseFrame frame)
		{
			return new IppMicrosoftPingResponse(
				frame.OperationAttributes,
				frame.UnsupportedAttributes
			)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}

	}
}
