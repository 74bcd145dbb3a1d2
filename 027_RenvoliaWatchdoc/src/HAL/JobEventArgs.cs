/*
 * Carries one changed property of a print job as a job id, a property name and a value held in
 * either IntValue or StringValue; the field that is not set stays at its default of 0 or null.
 */
using System;
using System.Diagnostics;

namespace Renvolia.Watchdoc.HAL
{

	/// <summary>Holds informations about a change in the activity of the printer</summary>
	[DebuggerDisplay("JobId={JobId}, Property={Property}, IntValue={IntValue}, StringValue={StringValue}")]
	public sealed class JobEventArgs : EventArgs
	{

		public JobEventArgs(string jobId, HALJobStatus status)
		{
			this.JobId = jobId;
			// The status is stored under PropertyStatus as its underlying int, so readers cast
			// IntValue back to HALJobStatus.
			this.Property = JobEventArgs.PropertyStatus;
			this.IntValue = (int)status;
		}

		public JobEventArgs(string jobId, string property, string value)
		{
			this.JobId = jobId;
			this.Property = property;
			// IntValue stays 0 here, so the property name, not a zero value, shows which value
			// field is meaningful.
			this.StringValue = value;
		}

		public JobEventArgs(string jobId, string property, int value)
		{
			this.JobId = jobId;
			this.Property = property;
			this.IntValue = value;
		}

		public string JobId { get; }

		/// <summary>Property that changed</summary>
		public string Property { get; }

		/// <summary>Value for Int Properties</summary>
		public int IntValue { get; }

		/// <summary>Value for String Properties</summary>
		public string StringValue { get; }

		/// <summary>
		/// Property is a plain string, so senders and readers match on these shared names.
		/// </summary>
		public const string PropertyStatus = "Status";
		public const string PropertyTitle = "Title";
		public const string PropertyPosition = "Position";
		public const string PropertyTotalPages = "TotalPages";
		public const string PropertyTotalBytes = "TotalBytes";
		public const string PropertyPagesPrinted = "PagesPrinted";
		public const string PropertyBytesPrinted = "BytesPrinted";
	}

}
