using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.WES.Models;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>GET /api/print/1.0/jobs/queue/{id}</c> end-point</summary>
	public sealed class JobsListRequest
	{

		/// <summary>Refresh token of the user</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

	}

	/// <summary>Response of the <c>GET /api/print/1.0/jobs/queue/{id}</c> end-point: a queue and its jobs</summary>
	public sealed class JobsListResponse
	{

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		[JsonProperty("origin")]
		public string? Origin { get; set; }

		[JsonProperty("queue")]
		public WesQueueDescriptor? Queue { get; set; }

		/// <summary>Group of the queue, if it has one</summary>
		[JsonProperty("queueGroup")]
		public JsonObject? QueueGroup { get; set; }

		[JsonProperty("jobs")]
		public List<JobDescriptor>? Jobs { get; set; }

	}

}
