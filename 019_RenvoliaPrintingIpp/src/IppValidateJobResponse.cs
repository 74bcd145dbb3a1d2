/*
 * Carries the response to a Validate-Job request, which has only the operation attributes handled
 * by the base class. Parse copies the version and request id from the frame, and Serialize adds no
 * groups of its own.
 */
namespace Renvolia.Printing.Ipp
{

	/// <summary>Response to a Validate-Job request</summary>
	public sealed class IppValidateJobResponse : IppResponseMessage
	{
		public override IppOperationId Operation => IppOperationId.ValidateJob;

		public IppValidateJobResponse(IppCollection attributes)
			: base(attributes)
		{
		}

		public IppValidateJobResponse()
			: base(null)
		{
		}

		#region Serialization...

		protected override void Serialize(IppMessageBuilder builder)
		{
		}

		public static IppValidateJobResponse Parse(IppResponseFrame frame)
		{
			return new IppValidateJobResponse(frame.OperationAttributes)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}

		#endregion

	}

}
