/*
 * Specializes IppFrame for IPP requests, reading and writing the base frame's shared 16-bit
 * OperationOrStatusCode as an IppOperationId. EnsureOperationId lets a handler reject a frame
 * carrying the wrong operation with a FormatException. Explain dumps the frame as a braced text
 * block. PrettyPrint writes a short header before the base frame's own listing.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.CompilerServices;

	[DebuggerDisplay("{OperationId} (#{RequestId})")]
	public sealed class IppRequestFrame : IppFrame
	{
		public IppRequestFrame()
		{ }

		public IppRequestFrame(IppOperationId op)
		{
			this.OperationId = op;
		}

		public override IppFrameType Type => IppFrameType.Request;

		public IppOperationId OperationId
		{
			// OperationId is a view over the base field rather than separate storage, so it and
			// any status code share the same two bytes.
			get => (IppOperationId)this.OperationOrStatusCode;
			set => this.OperationOrStatusCode = (ushort)value;
		}

		/// <summary>Throws an error if the request does not have the expected operation id</summary>
		/// <param name="expected"></param>
		/// <exception cref="FormatException">If the request has a different operation id</exception>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnsureOperationId(IppOperationId expected)
		{
			if (this.OperationId != expected)
				throw ErrorUnexpectedOperationId(expected, this.OperationId);
		}

		/// <summary>
		/// Kept out of line so that the inlined check in EnsureOperationId stays small and the
		/// message is built only on failure.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorUnexpectedOperationId(IppOperationId expected, IppOperationId actual)
		{
			return new FormatException($"The IPP frame has operation id '{actual}' instead of expected '{expected}'");
		}

		public override void Explain(TextWriter output)
		{
			output.WriteLine("{");
			output.WriteLine($"\tNAME \"Request {this.OperationId} (#{this.RequestId})\"");
			output.WriteLine($"\tREQUEST-ID {this.RequestId}");
			output.WriteLine("\tVERSION " + this.Version.GetName());
			output.WriteLine("\tOPERATION " + this.OperationId.GetName());
			// Groups are written in a fixed order: operation, each job group, each printer group,
			// then unsupported. Any group that is null is skipped.
			if (this.OperationAttributes != null)
				IppValue.ExplainGroup(output, IppTag.OperationAttributes, this.OperationAttributes);
			if (this.JobAttributes != null)
			{
				foreach (var job in this.JobAttributes)
					IppValue.ExplainGroup(output, IppTag.JobAttributes, job);
			}
			if (this.PrinterAttributes != null)
			{
				foreach (var printer in this.PrinterAttributes)
					IppValue.ExplainGroup(output, IppTag.PrinterAttributes, printer);
			}
			if (this.UnsupportedAttributes != null)
				IppValue.ExplainGroup(output, IppTag.UnsupportedAttributes, this.UnsupportedAttributes);
			output.WriteLine("}");
		}

		public override void PrettyPrint(TextWriter output)
		{
			output.WriteLine($"- Version: {this.Version}");
			output.WriteLine($"- RequestId: {this.RequestId}");
			output.WriteLine($"- Operation: {this.OperationId}");

			base.PrettyPrint(output);
		}

	}

}
