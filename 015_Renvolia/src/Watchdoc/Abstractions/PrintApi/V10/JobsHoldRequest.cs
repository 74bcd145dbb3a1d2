using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>PUT /api/print/1.0/jobs/hold</c> end-point</summary>
	public sealed class JobsHoldRequest
	{

		/// <summary>Refresh token of the user</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

		/// <summary>Global ids of the jobs to hold; when missing, the jobs are selected by the pagination parameters</summary>
		[JsonProperty("jobs")]
		public List<string>? Jobs { get; set; }

		/// <summary>Extensions of the request, each read as a request of its own</summary>
		[JsonProperty("extensions")]
		public List<JsonObject>? Extensions { get; set; }

	}

	/// <summary>Response of the <c>PUT /api/print/1.0/jobs/hold</c> end-point</summary>
	public sealed class JobsHoldResponse
	{

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>Number of jobs held</summary>
		[JsonProperty("held")]
		public int Held { get; set; }

		[JsonProperty("failed")]
		public int Failed { get; set; }

	}

}
