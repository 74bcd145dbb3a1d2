/*
 * Typed request and response messages for the Get-Printer-Attributes operation. The request keeps
 * its operation attributes in the base class's `_Op` collection and reads and writes them through
 * typed properties. `Serialize` copies a fixed set of attribute names into the message builder.
 * The response holds at most one printer attribute set. Each `Parse` builds a message straight
 * from a decoded frame and copies the frame's version and request id onto it.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public sealed class IppGetPrinterAttributesRequest : IppRequestMessage
	{
		public override IppOperationId Operation => IppOperationId.GetPrinterAttributes;

		/// <summary>
		/// Names that `Serialize` passes to `CopyTo`, the only ones this class names when writing a
		/// request. A property added under a new attribute name also needs its name added here for
		/// `Serialize` to pass it on.
		/// </summary>
		private static readonly string[] SerializedAttibutes = new[]
		{
			IppCommonAttributes.PrinterUri,
			IppCommonAttributes.RequestingUserName,
			"requested-attributes",
			"document-format"
		};

		/// <summary>
		/// The collection is kept as given, not copied. `Parse` passes the frame's own operation
		/// attributes, so setters on the result write into that frame collection.
		/// </summary>
		public IppGetPrinterAttributesRequest(IppCollection op)
			: base(op)
		{ }

		/// <summary>
		/// Passing `default` (null) lets the `IppMessage` constructor put an empty `IppCollection`
		/// in its place, so `_Op` is never null.
		/// </summary>
		public IppGetPrinterAttributesRequest()
			: base(default)
		{ }

		/// <summary>Printer URI</summary>
		public Uri PrinterUri
		{
			get => _Op.Uri(IppCommonAttributes.PrinterUri);
			set => _Op.Uri(IppCommonAttributes.PrinterUri, value);
		}

		/// <summary>User making the request</summary>
		public string RequestingUserName
		{
			get => _Op.Name(IppCommonAttributes.RequestingUserName);
			set => _Op.Name(IppCommonAttributes.RequestingUserName, value);
		}

		/// <summary>
		/// The name is only replaced when `force` is set or no name is present. For example, with
		/// an existing name and `force` false, the existing name is kept; with a null or empty
		/// name, `value` is stored either way.
		/// </summary>
		internal override void SetRequestingUserName(string value, bool force)
		{
			if (force || string.IsNullOrEmpty(this.RequestingUserName))
			{
				this.RequestingUserName = value;
			}
		}

		public IReadOnlyList<string> RequestedAttributes
		{
			get => _Op.Keywords("requested-attributes");
			set => _Op.Keywords("requested-attributes", value);
		}

		public IppMimeMediaType DocumentFormat
		{
			get => _Op.MimeMediaType("document-format");
			set => _Op.MimeMediaType("document-format", value);
		}

		protected override void Serialize(IppMessageBuilder builder)
		{
			// Writes only the names in `SerializedAttibutes` into the builder's operation group.
			// The printer URI and user name sit in that list.
			_Op.CopyTo(builder.OperationAttributes, SerializedAttibutes);
		}

		public static IppGetPrinterAttributesRequest Parse(IppRequestFrame frame)
		{
			// Checks the frame's operation id first, so a frame for another operation is not
			// wrapped as this request.
			frame.EnsureOperationId(IppOperationId.GetPrinterAttributes);

			return new IppGetPrinterAttributesRequest(frame.OperationAttributes)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}
	}

	public sealed class IppGetPrinterAttributesResponse : IppResponseMessage
	{
		public override IppOperationId Operation => IppOperationId.GetPrinterAttributes;

		/// <summary>
		/// `printer` may be null; `Serialize` then adds no printer group.
		/// </summary>
		public IppGetPrinterAttributesResponse(IppCollection op, IppPrinterAttributes printer, IppCollection unsupported)
			: base(op, unsupported)
		{
			this.Printer = printer;
		}

		/// <summary>
		/// `default` is null for both arguments. The base constructor shown for `IppMessage` turns
		/// a null `op` into an empty collection.
		/// </summary>
		public IppGetPrinterAttributesResponse()
			: base(default, default)
		{ }

		/// <summary>Attributes of the queried printer</summary>
		public IppPrinterAttributes Printer { get; set; }

		protected override void Serialize(IppMessageBuilder builder)
		{
			if (this.Printer != null)
			{
				builder.AddPrinter(this.Printer);
			}
		}

		public static IppGetPrinterAttributesResponse Parse(IppResponseFrame frame)
		{
			// Only the first printer attribute set is used. A null list or an empty list both give
			// null here, and `Printer` is then left null.
			var x = frame.PrinterAttributes?.FirstOrDefault();

			return new IppGetPrinterAttributesResponse(frame.OperationAttributes, x != null ? new IppPrinterAttributes(x) : null, frame.UnsupportedAttributes)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}
	}
}
