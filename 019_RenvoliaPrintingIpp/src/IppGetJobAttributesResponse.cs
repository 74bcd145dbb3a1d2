/*
 * Typed response to a Get-Job-Attributes request, holding at most one job attribute set. `Parse`
 * wraps the first job group of a decoded frame, and `Serialize` writes the job back through the
 * builder when one is set.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Linq;

	/// <summary>Response to a request for the list of attributes of a specific job on a printer</summary>
	public sealed class IppGetJobAttributesResponse : IppResponseMessage
	{
		public override IppOperationId Operation => IppOperationId.GetJobAttributes;

		public IppJobAttributes Job { get; set; }

		/// <summary>
		/// Passes null for the unsupported attributes, so this response carries none of its own.
		/// </summary>
		public IppGetJobAttributesResponse(IppCollection op, IppJobAttributes job)
			: base(op, null)
		{
			this.Job = job;
		}

		public IppGetJobAttributesResponse()
			: base(new IppCollection(), null)
		{ }

		protected override void Serialize(IppMessageBuilder builder)
		{
			// A null `Job` is skipped, giving a response with no job group.
			if (this.Job != null)
			{
				builder.AddJob(this.Job);
			}
		}

		public static IppGetJobAttributesResponse Parse(IppResponseFrame frame)
		{
			// Extra job groups after the first are ignored. A null or empty list leaves `Job`
			// null.
			var x = frame.JobAttributes?.FirstOrDefault();

			return new IppGetJobAttributesResponse(frame.OperationAttributes, x != null ? new IppJobAttributes(x) : null)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}
	}
}
