/*
 * Builds one shared set of rules for the operation attributes of this request, keyed by attribute
 * name with ordinal comparison. Only the printer URI is required; the user name is a name of at
 * most 255 characters, requested attributes may be a set of names or keywords, and the document
 * format is a MIME type. The three later constructor arguments are null.
 */
namespace Renvolia.Spooling.IPP.IppMessages
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Memory.Text;
	using Renvolia.Spooling.IPP.Models;

	public class GetPrinterAttributesRequestConstraint : IppMessageConstraint
	{
		#region Properties

		private static GetPrinterAttributesRequestConstraint s_instance;
		public static GetPrinterAttributesRequestConstraint Instance
		{
			// Built on the first read of Instance and returned again on every later read; the
			// private constructor makes this the only way to get one.
			get { return s_instance ?? (s_instance = new GetPrinterAttributesRequestConstraint()); }
		}

		#endregion Props
		private GetPrinterAttributesRequestConstraint() : base(

			new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
			{
				//Operation
				{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri(true) },
				{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(false, maxLength:255) },
				{ IppKeywords.AsAsciiString(OperationAttributes.RequestedAttributes), IppConstraint.NameOrKeyword(false, true) },
				{ IppKeywords.AsAsciiString(OperationAttributes.DocFormat), IppConstraint.MimeType(false) }
			},

			null,

			null,

			null
		)
		{ }
	}
}
