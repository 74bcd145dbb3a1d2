using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Renvolia.Memory;
using Renvolia.Serialization.Json;

namespace Renvolia.Printing.Ipp;

/// <summary>An IPP Frame. Can be a request (client -> server) or a response (server -> client)</summary>
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public abstract class IppFrame
{
	/// <summary>
	/// Holds the operation code for requests and the status code for responses, as a frame can be
	/// either.
	/// </summary>
	internal ushort OperationOrStatusCode;

	protected IppFrame()
	{
	}

	/// <summary>Type of frame (request or response)</summary>
	public abstract IppFrameType Type { get; }

	/// <summary>Version of the protocol</summary>
	public IppVersion Version { get; set; }

	/// <summary>RequestId</summary>
	public uint RequestId { get; set; }

	/// <inheritdoc cref="IppOperationAttributes" />
	public IppCollection? OperationAttributes { get; set; }

	/// <inheritdoc cref="IppPrinterAttributes" />
	public List<IppCollection>? PrinterAttributes { get; set; }

	/// <inheritdoc cref="IppJobAttributes" />
	public List<IppCollection>? JobAttributes { get; set; }

	/// <inheritdoc cref="IppUnsupportedAttributes" />
	public IppCollection? UnsupportedAttributes { get; set; }

	internal int? IndexOfAttributesCharset { get; set; }

	internal int? IndexOfAttributesNaturalLanguage { get; set; }

	/// <summary>Print a representation of the frame</summary>
	public virtual void PrettyPrint(TextWriter output)
	{
		// A group is printed only when non-null; an empty group still prints its header with a
		// count of 0.
		if (this.OperationAttributes != null)
		{
			output.WriteLine($"- Operation Attributes: [{this.OperationAttributes.Count:N0}]");
			this.OperationAttributes.PrettyPrint(output, indent: "  ");
		}

		if (this.PrinterAttributes != null)
		{
			output.WriteLine($"- Printer Attributes: [{this.PrinterAttributes.Count:N0}]");
			// Printers and jobs are numbered from 0 in list order.
			int printer = 0;
			foreach (var x in this.PrinterAttributes)
			{
				output.WriteLine($"  - Printer #{printer++}:");
				x.PrettyPrint(output, indent: "    ");
			}
		}

		if (this.JobAttributes != null)
		{
			output.WriteLine($"- Job Attributes: [{this.JobAttributes.Count:N0}]");
			int job = 0;
			foreach (var x in this.JobAttributes)
			{
				output.WriteLine($"  - Job #{job++}:");
				x.PrettyPrint(output, indent: "    ");
			}
		}

		if (this.UnsupportedAttributes != null)
		{
			output.WriteLine($"- Unsupported Attributes: [{this.UnsupportedAttributes.Count:N0}]");
			foreach (var x in this.UnsupportedAttributes)
			{
				// IppSpecial values print only their key; other values follow "!!!", and a null
				// value prints nothing after it.
				if (x.Value is IppSpecial)
				{
					output.WriteLine("  - " + x.Key);
				}
				else
				{
					output.WriteLine("  - " + x.Key + " !!! " + x.Value?.ToString());
				}
			}
		}
	}

	/// <summary>Explain this frame, by prefixing every line with its byte offset and content</summary>
	public abstract void Explain(TextWriter output);
}
