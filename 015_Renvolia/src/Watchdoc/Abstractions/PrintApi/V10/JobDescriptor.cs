using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using System;
using System.Collections.Generic;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>
	/// Every field is settable and nothing is validated in this type.
	/// </summary>
	public sealed class JobDescriptor
	{

		/// <summary>Spool job showId that should be fetched from the web service</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>Printer job type</summary>
		[JsonProperty("type")]
		public string? Type { get; set; }

		/// <summary>Printer job state</summary>
		[JsonProperty("state")]
		public string? State { get; set; }

		[JsonProperty("title")]
		public string? Title { get; set; }

		[JsonProperty("source")]
		public string? Source { get; set; }

		/// <summary>
		/// The counts are plain ints, unlike the string fields, so they cannot be null; an unset
		/// count reads as 0.
		/// </summary>
		[JsonProperty("totalPages")]
		public int TotalPages { get; set; }

		[JsonProperty("totalSheets")]
		public int TotalSheets { get; set; }

		/// <summary>
		/// Copies also defaults to 0 when unset, not 1.
		/// </summary>
		[JsonProperty("copies")]
		public int Copies { get; set; }

		/// <summary>Color mode</summary>
		[JsonProperty("colorMode")]
		public string? ColorMode { get; set; }

		/// <summary>Duplex mode</summary>
		[JsonProperty("duplexMode")]
		public string? DuplexMode { get; set; }

		/// <summary>Arbitration delay</summary>
		[JsonProperty("delaySec")]
		public int DelaySec { get; set; }

		/// <summary>Id of the job in the user's list of waiting jobs</summary>
		[JsonProperty("jobId")]
		public string? JobId { get; set; }

		/// <summary>Id of the job that this one was made from, if any</summary>
		[JsonProperty("parentJobId")]
		public string? ParentJobId { get; set; }

		[JsonProperty("jobName")]
		public string? JobName { get; set; }

		/// <summary>Size of the spool file, in bytes</summary>
		[JsonProperty("jobSize")]
		public long? JobSize { get; set; }

		[JsonProperty("jobArrival")]
		public Instant? JobArrival { get; set; }

		[JsonProperty("jobOwner")]
		public UserInfos? JobOwner { get; set; }

		/// <summary>Cost of the job, in euros</summary>
		[JsonProperty("jobCost")]
		public decimal? JobCost { get; set; }

		[JsonProperty("jobState")]
		public JobState JobState { get; set; }

		[JsonProperty("jobPagesCounter")]
		public int JobPagesCounter { get; set; }

		[JsonProperty("jobCopiesCounter")]
		public int JobCopiesCounter { get; set; }

		/// <summary>Options of the job, by name</summary>
		[JsonProperty("jobOptionsInfo")]
		public Dictionary<string, string>? JobOptionsInfo { get; set; }
	}

}
