/*
 * Builds the shared rule set for a print-by-URI request. It repeats the print-job request rules
 * attribute for attribute and adds a required document URI of at most 1023 characters, so a
 * request must carry both the printer URI and the document URI. The job template rules match the
 * print-job request exactly: priority from 0 to 100, copies and number-up of at least 1, and
 * finishings and page ranges allowed as sets. The second and fourth arguments are null.
 */
namespace Renvolia.Spooling.IPP.IppMessages
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Memory.Text;
	using Renvolia.Spooling.IPP.Models;

	public class PrintUriRequestConstraint : IppMessageConstraint
	{
		#region Properties

		private static PrintUriRequestConstraint s_instance;
		public static PrintUriRequestConstraint Instance
		{
			// Built on the first read and reused after that; the private constructor keeps
			// Instance the only source.
			get { return s_instance ?? (s_instance = new PrintUriRequestConstraint()); }
		}

		#endregion Props

		/// <summary>
		/// These dictionaries are separate literals that repeat the entries in
		/// PrintJobRequestConstraints. Any change to the shared print rules has to be made in both
		/// places to keep the two rule sets alike.
		/// </summary>
		private PrintUriRequestConstraint() : base(
			
			new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
			{
				//Operation
				{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppConstraint.Uri(true) },
				{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppConstraint.Name(false, maxLength:255) },
				{ IppKeywords.AsAsciiString(OperationAttributes.JobName), IppConstraint.Name(false, maxLength:255) },
				{ IppKeywords.AsAsciiString(OperationAttributes.IppAttributesFidelity), IppConstraint.Bool(false) },
				{ IppKeywords.AsAsciiString(OperationAttributes.DocumentName), IppConstraint.Name(false, maxLength:255) },
				{ IppKeywords.AsAsciiString(OperationAttributes.Compression), IppConstraint.Keyword<Compression>(false) },
				{ IppKeywords.AsAsciiString(OperationAttributes.DocFormat), IppConstraint.MimeType(false) },
				{ IppKeywords.AsAsciiString(OperationAttributes.DocNaturalLanguage), IppConstraint.LangCode(false) },
				{ IppKeywords.AsAsciiString(OperationAttributes.JobSizeKO), IppConstraint.Int(false, min:0) },
				{ IppKeywords.AsAsciiString(OperationAttributes.JobImpressions), IppConstraint.Int(false, min:0) },
				{ IppKeywords.AsAsciiString(OperationAttributes.JobMediaSheets), IppConstraint.Int(false, min:0) },
				{ IppKeywords.AsAsciiString(OperationAttributes.DocUri), IppConstraint.Uri(true) },
			},

			null, 

			new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
			{
				//Job Template
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.JobPriority), IppConstraint.Int(false, min:0, max:100) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.JobHoldUntil), IppConstraint.NameOrKeyword(false) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.JobSheets), IppConstraint.NameOrKeyword(false) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.MultipleDocHandling), IppConstraint.Keyword<MultipleDocHandling>(false) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Copies), IppConstraint.Int(false, min:1) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Finishings), IppConstraint.Enum(false, range: true) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.PageRanges), IppConstraint.RangeOfInt(false, min:1, max:Int32.MaxValue, range:true) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Sides), IppConstraint.Keyword<Sides>(false) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.NumberUp), IppConstraint.Int(false, min: 1) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.OrientationRequested), IppConstraint.Enum(false) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.Media), IppConstraint.NameOrKeyword(false) },	
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.PrinterResolution), IppConstraint.Resolution(false) },
				{ IppKeywords.AsAsciiString(JobTemplatesAttributes.PrintQuality), IppConstraint.Enum(false) },
			},

			null
				)
		{}
	}
}
