using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Renvolia.WES.Models
{
	/// <summary>An exception that is thrown when a job was not found.</summary>
	[Serializable]
	public sealed class JobNotFoundException : KeyNotFoundException
    {

		/// <summary>Constructs a new JobNotFoundException with the default message.</summary>
		public JobNotFoundException()
			: this("Job not found", null, null)
		{ }

		/// <summary>Constructs a new JobNotFoundException for the specified job id.</summary>
		public JobNotFoundException(string jobId)
			: this("Job[" + jobId + "] was not found", jobId, null)
		{ }

		/// <summary>Constructs a new JobNotFoundException with the specified message and job id.</summary>
		public JobNotFoundException(string message, string jobId)
			: this(message, jobId, null)
		{ }

		private JobNotFoundException(string message, string jobId, Exception innerException)
			: base(message, innerException)
		{
			this.JobId = jobId;
		}

		private JobNotFoundException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Must read the same key that GetObjectData writes, or JobId is lost after a
			// serialization round trip.
			this.JobId = info.GetString(nameof(this.JobId));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(this.JobId), this.JobId);
		}

		public string JobId { get; }
    }
}
