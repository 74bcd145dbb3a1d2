using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>POST /api/v10/jobs/record</c> end-point</summary>
	/// <remarks>This end-point can be used to report history about a print job, which is too faulty to be consumed by the normal start/upload/complete phases. This can be used to report a remote job was printed without the proper hand-shake (ex: Mobile Apps), report a direct-printed job on the device itself, or simply report past history (ie: before WatchDoc was installed on the device)</remarks>
	public sealed record JobRecordRequest
	{

		/// <summary>Optional authorization token for this operation</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

		/// <summary>Literal identifying the origin, ex: "MOBILE"</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>IP address of the origin, if applicable</summary>
		[JsonProperty("originAddress")]
		public string? OriginAddress { get; set; }

		/// <summary>FQDN of the origin, if applicable</summary>
		[JsonProperty("originFqdn")]
		public string? OriginFqdn { get; set; }

		/// <summary>IP address of the actual physical computer that printed the jobs</summary>
		[JsonProperty("clientAddress")]
		public string? ClientAddress { get; set; }

		/// <summary>List of jobs to be added to the audit trail</summary>
		[JsonProperty("entries")]
		public List<JobLogEntry>? Entries { get; set; }

		/// <summary>Client information</summary>
		[JsonProperty("client")]
		public ClientInfo? Client { get; set; }

	}

	/// <summary>Response of the <c>POST /api/v10/jobs/record</c> end-point</summary>
	/// <remarks>This end-point can be used to report history about a print job, which is too faulty to be consumed by the normal start/upload/complete phases. This can be used to report a remote job was printed without the proper hand-shake (ex: Mobile Apps), report a direct-printed job on the device itself, or simply report past history (ie: before WatchDoc was installed on the device)</remarks>
	public sealed record JobRecordResponse
	{

		/// <summary>
		/// Eventual collection of errors, indexed by the position of a job in the request.
		/// If <c>NULL</c> or empty, assume that all jobs were accepted.
		/// </summary>
		[JsonProperty("errors")]
		public Dictionary<int, string>? Errors { get; set; }

	}

	/// <summary>Individual job to be added to the audit trail</summary>
	/// <remarks>This end-point can be used to report history about a print job, which is too faulty to be consumed by the normal start/upload/complete phases. This can be used to report a remote job was printed without the proper hand-shake (ex: Mobile Apps), report a direct-printed job on the device itself, or simply report past history (ie: before WatchDoc was installed on the device)</remarks>
	public sealed record JobLogEntry
	{

		/// <summary>Literal identifying the origin, ex: "MOBILE"</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>IP address of the origin, if applicable</summary>
		[JsonProperty("originAddress")]
		public string? OriginAddress { get; set; }

		/// <summary>FQDN of the origin, if available</summary>
		[JsonProperty("originFqdn")]
		public string? OriginFqdn { get; set; }

		/// <summary>User account under which the job was printed</summary>
		[JsonProperty("account")]
		public string? UserAccount { get; set; }

		/// <summary>Info about the job that has been printed</summary>
		[JsonProperty("data")]
		public HALLogEntry? Data { get; set; }

	}

}
