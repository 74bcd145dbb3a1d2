/*
 * Builds the shared rule set used to check a print-job request. In the first dictionary only the
 * printer URI is required. Names are limited to 255 characters, compression is checked against the
 * Compression keywords, and the job size, impressions and media-sheet counts must be zero or more.
 * The third dictionary holds the job template rules, all of them optional: priority from 0 to 100,
 * copies and number-up of at least 1, finishings as a set of enums, page ranges as a set whose
 * ends are at least 1, and sides and multiple-document handling checked against their keyword
 * types. The second and fourth arguments are null.
 */
namespace Renvolia.Spooling.IPP.IppMessages
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Memory.Text;
	using Renvolia.Spooling.IPP.Models;

	public class PrintJobRequestConstraints : IppMessageConstraint
	{
		#region Properties

		private static PrintJobRequestConstraints s_instance;
		public static PrintJobRequestConstraints Instance
		{
			// Created on the first read of Instance and reused after that; the private constructor
			// makes this the only source of instances.
			get { return s_instance ?? (s_instance = new PrintJobRequestConstraints()); }
		}

		#endregion

		/// <summary>
		/// Each key is the attribute name as an AsciiString, compared ordinally, and each value is
		/// a rule from an IppConstraint factory. Adding an attribute means adding one more entry
		/// here with the matching factory and limits.
		/// </summary>
		private PrintJobRequestConstraints() : base(
			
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
				{ IppKeywords.AsAsciiString(OperationAttributes.JobMediaSheets), IppConstraint.Int(false, min:0) }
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
