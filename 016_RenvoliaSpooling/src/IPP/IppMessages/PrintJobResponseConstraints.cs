/*
 * Builds the rule set used to check a print-job response. The status messages are optional text,
 * the first up to 255 characters and the detailed one up to 1023. The job URI, a job id of at
 * least 1, the job state, the job state reasons and the job state message are all required. Job
 * state reasons may be a set of JobStateReason keywords, and the intervening-job count is optional
 * and at least 0.
 */
namespace Renvolia.Spooling.IPP.IppMessages
{
	using System;
	using System.Collections.Generic;

	using Renvolia.Memory.Text;
	using Renvolia.Spooling.IPP.Models;

	public class PrintJobResponseConstraints : IppMessageConstraint
	{
		#region Properties

		private static PrintJobResponseConstraints s_instance;
		public static PrintJobResponseConstraints Instance
		{
			get { return s_instance ?? (s_instance = new PrintJobResponseConstraints()); }
		}

		#endregion Props
		/// <summary>
		/// Unlike the request rule sets, this constructor is public, so callers can create separate
		/// instances alongside Instance. The second argument is an empty dictionary rather than
		/// null.
		/// </summary>
		public PrintJobResponseConstraints() : base(
			
			new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
			{
				//Operation
				{ IppKeywords.AsAsciiString(OperationAttributes.StatusMessage), IppConstraint.Text(false, 255) },
				{ IppKeywords.AsAsciiString(OperationAttributes.StatusDetailedMessage), IppConstraint.Text(false) },
			},

			new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal),

			new Dictionary<AsciiString, IppConstraint>(AsciiString.Comparer.Ordinal)
			{
				//JobDesc
				{ IppKeywords.AsAsciiString(JobDescAttributes.JobUri), IppConstraint.Uri(true) },
				{ IppKeywords.AsAsciiString(JobDescAttributes.JobId), IppConstraint.Int(true, min: 1) },
				{ IppKeywords.AsAsciiString(JobDescAttributes.JobState), IppConstraint.Enum(true) },
				{ IppKeywords.AsAsciiString(JobDescAttributes.JobStateReason), IppConstraint.Keyword<JobStateReason>(true, true) },
				{ IppKeywords.AsAsciiString(JobDescAttributes.JobStateMessage), IppConstraint.Text(true) },
				{ IppKeywords.AsAsciiString(JobDescAttributes.NbInterveningJobs), IppConstraint.Int(false, min:0) },
			},

			null
			) 
		{ }
	}
}
