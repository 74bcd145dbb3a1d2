using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>DELETE /api/v10/jobs</c> end-point</summary>
	public sealed class JobsDeleteRequest
	{

		/// <summary>List of jobs that are to be deleted</summary>
		[JsonProperty("id")]
		public List<string>? Ids { get; set; }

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

	}

}
