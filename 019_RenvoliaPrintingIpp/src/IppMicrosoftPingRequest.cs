/*
 * Represents the Microsoft4000 ping operation as a request message with no attributes of its own.
 * Parse checks the frame's operation id, keeps the frame's operation attributes, and copies its
 * version and request id.
 */
using System;

namespace Renvolia.Printing.Ipp
{
	public sealed class IppMicrosoftPingRequest : IppRequestMessage
	{
		public override IppOperationId Operation => IppOperationId.Microsoft4000;

		public IppMicrosoftPingRequest(IppCollection op) : base(op)
		{ }

		public IppMicrosoftPingRequest() : base(null)
		{ }

		protected override void Serialize(IppMessageBuilder builder)
		{
		}

		internal override void SetRequestingUserName(string value, bool force)
		{

		}

		public static IppMicrosoftPingRequest Parse(IppRequestFrame frame)
		{
			frame.EnsureOperationId(IppOperationId.Microsoft4000);

			return new IppMicrosoftPingRequest(frame.OperationAttributes)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}

	}

}
