using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>GET /api/v10/jobs</c> end-point</summary>
	public sealed class JobListRequest
	{

		/// <summary>DeviceID of the physical device that will be printing the jobs (only used when the Server is a Print Management server)</summary>
		[JsonProperty("targetDeviceId")]
		public string? TargetDeviceId { get; set; }

		/// <summary>Optional sort key for the resulting jobs. Must be "owner", "name", "pages", "price", "timestamp"</summary>
		/// <remarks>If specified, jobs will be sorted, instead of sorted by time (most recent first)</remarks>
		[JsonProperty("sortKey")]
		/// <remarks>Can be "owner", "name", "pages", "price", "timestamp"</remarks>
		public string? SortKey { get; set; }

	}

	/// <summary>Response of the <c>GET /api/v10/jobs</c> end-point</summary>
	public sealed class JobListResponse
	{

		/// <summary>List of jobs that are waiting to be released.</summary>
		[JsonProperty("jobs")]
		public List<JobDescriptor>? Jobs { get; set; }

	}

}
