using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>DELETE /api/v10/jobs</c> end-point</summary>
	public sealed class JobsDeleteRequest
	{

		/// <summary>List of jobs that are to be deleted</summary>
		[JsonProperty("id")]
		public List<string>? Ids { get; set; }

		/// <summary>Refresh token of the user</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

		/// <summary>Extensions of the request, each read as a request of its own</summary>
		[JsonProperty("extensions")]
		public List<JsonObject>? Extensions { get; set; }

	}

	/// <summary>Response of the <c>DELETE /api/v10/jobs</c> end-point</summary>
	public sealed class JobsDeleteResponse
	{

		/// <summary>
		/// Job IDs processed by the delete request, serialized as "processedIds" unlike the
		/// request's singular "id" key; may be null.
		/// </summary>
		[JsonProperty("processedIds")]
		public List<string>? ProcessedIds { get; set; }

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>Number of jobs handled by the request</summary>
		[JsonProperty("handled")]
		public int Handled { get; set; }

		[JsonProperty("failed")]
		public int Failed { get; set; }

		[JsonProperty("deleted")]
		public int Deleted { get; set; }

	}

}
