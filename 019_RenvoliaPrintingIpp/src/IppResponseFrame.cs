/*
 * Specializes IppFrame for IPP responses, reading the base frame's shared 16-bit
 * OperationOrStatusCode as an IppStatusCode. The status message lives in the operation attributes
 * under "status-message". The IsStatus properties classify the code by its high byte. Explain and
 * PrettyPrint mirror the request frame's output, with the status in place of the operation.
 */
namespace Renvolia.Printing.Ipp
{
	using System.Diagnostics;
	using System.IO;

	[DebuggerDisplay("{StatusCode} (#{RequestId})")]
	public sealed class IppResponseFrame : IppFrame
	{
		public IppResponseFrame()
		{ }

		public IppResponseFrame(IppStatusCode status)
		{
			this.StatusCode = status;
		}

		public override IppFrameType Type => IppFrameType.Response;

		public IppStatusCode StatusCode
		{
			get => (IppStatusCode) this.OperationOrStatusCode;
			set => this.OperationOrStatusCode = (ushort) value;
		}

		public string? StatusMessage
		{
			// Yields null when there are no operation attributes, and in that case the setter does
			// nothing, so a message can be stored only once that group exists.
			get => this.OperationAttributes?.Text("status-message");
			set => this.OperationAttributes?.Text("status-message", value);
		}

		/// <summary>
		/// Each class test masks off the low byte and compares the high one: 0x0001 is successful,
		/// 0x0400 a client error and 0x0503 a server error.
		/// </summary>
		public bool IsStatusSuccessful => (this.OperationOrStatusCode & 0xFF00) == 0;

		public bool IsStatusInformational => (this.OperationOrStatusCode & 0xFF00) == 0x100;

		public bool IsStatusRedirection => (this.OperationOrStatusCode & 0xFF00) == 0x300;

		public bool IsStatusClientError => (this.OperationOrStatusCode & 0xFF00) == 0x400;

		public bool IsStatusServerError => (this.OperationOrStatusCode & 0xFF00) == 0x500;

		public override void Explain(TextWriter output)
		{
			output.WriteLine("{");
			output.WriteLine($"\tNAME \"Response #{this.RequestId}\"");
			output.WriteLine($"\tREQUEST-ID {this.RequestId}");
			output.WriteLine("\tVERSION " + this.Version.GetName());
			output.WriteLine("\tSTATUS " + this.StatusCode.GetName());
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
			output.WriteLine($"- StatusCode: {this.StatusCode}");
			output.WriteLine($"- StatusMessage: {this.StatusMessage}");

			base.PrettyPrint(output);
		}

	}

}
