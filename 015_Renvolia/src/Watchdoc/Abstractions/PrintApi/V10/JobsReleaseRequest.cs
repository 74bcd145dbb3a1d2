using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>POST /api/v10/jobs/release</c> end-point</summary>
	public sealed class JobsReleaseRequest
	{
		/// <summary>DeviceID of the physical device that will be printing the jobs (only used when the Server is a Print Management server)</summary>
		[JsonProperty("deviceId")]
		public string? DeviceId { get; set; }

		/// <summary>List of jobs that are to be released</summary>
		[JsonProperty("commands")]
		public Dictionary<string, JsonObject>? Commands { get; set; }

		/// <summary>Optional expected format for the jobs. Must be "CJR", "CJR+Doc", "CJR+Ps", "CJR+Pdf", Doc", "Ps" or "Pdf"</summary>
		/// <remarks>If specified, this format will be used if the server supports the one you ask for. If necessary, some of the jobs from this list might be converted on the server (if enabled) before being sent back. If not specified, will default to "CJR".</remarks>
		[JsonProperty("format")]
		/// <remarks>Can be "CJR", "CJR+Doc", "CJR+Ps", "CJR+Pdf", "Doc", "Ps" or "Pdf"</remarks>
		public string? Format { get; set; }

		/// <summary>if TRUE, and if format is "CJR", then allow the server to return "suggestions" that can be used by the client to replace the job metadata with a more efficient method. This can only be used by clients that support the method specified in the absolute_release_suggestions node of the Hello endpoint.</summary>
		[JsonProperty("applySuggestions")]
		public bool ApplySuggestions { get; set; }

		/// <summary>Optional sort key for jobs in the response. Must be "owner", "name", "pages", "price", "timestamp"</summary>
		/// <remarks>If specified, jobs will be sorted, instead of sorted by time (most recent first)</remarks>
		[JsonProperty("sortKey")]
		/// <remarks>Can be "owner", "name", "pages", "price", "timestamp"</remarks>
		public string? SortKey { get; set; }

		/// <summary>Refresh token of the user</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

		/// <summary>Jobs to release, when the format is "json"</summary>
		[JsonProperty("jobs")]
		public List<JobsReleaseItem>? JobsJson { get; set; }

		/// <summary>Job to release, with its document and its options</summary>
		public sealed class JobsReleaseItem
		{

			/// <summary>Global id of the job (a new one is made when empty)</summary>
			[JsonProperty("id")]
			public string? Id { get; set; }

			/// <summary>Document of the job</summary>
			[JsonProperty("document")]
			public string? Document { get; set; }

			/// <summary>Options of the job, by name</summary>
			[JsonProperty("jobOptions")]
			public Dictionary<string, string>? JobOptions { get; set; }

		}

	}

	/// <summary>Response of the <c>PUT /api/print/1.0/jobs</c> end-point</summary>
	public sealed class JobsReleaseResponse
	{

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		[JsonProperty("origin")]
		public string? Origin { get; set; }

	}

}
