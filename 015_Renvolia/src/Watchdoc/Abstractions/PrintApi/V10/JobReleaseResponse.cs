using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Response of the <c>POST /api/v10/jobs/release</c> end-point</summary>
	public sealed class JobReleaseResponse
	{

		/// <summary>Set to <c>true</c> if there was one or more errors while processing commands</summary>
		[JsonProperty("hasErrors")]
		public bool HasErrors { get; set; }

		/// <summary>Overall error code that summarized the status of this request</summary>
		[JsonProperty("errorCode")]
		public string? ErrorCode { get; set; }

		/// <summary>Overall error message that describes the status of this request</summary>
		[JsonProperty("errorMessage")]
		public string? ErrorMessage { get; set; }

		/// <summary><b>[LOCAL SERVER ONLY]</b> Total number of jobs returned by this "release" request, including any that failed to be sent back.</summary>
		[JsonProperty("totalJobsCount")]
		public int TotalJobsCount { get; set; }

		/// <summary><b>[LOCAL SERVER ONLY]</b> Total number of pages of all the jobs returned by this "release" request, including any that failed to be sent back.</summary>
		[JsonProperty("totalPages")]
		public int TotalPages { get; set; }

		/// <summary><b>[LOCAL SERVER ONLY]</b> Total price of all the jobs returned by this "release" request, including any that failed to be sent back. Can be NaN if the client can not compute prices</summary>
		[JsonProperty("totalPrice")]
		public double TotalPrice { get; set; }

		/// <summary><b>[LOCAL SERVER ONLY]</b> Total number of pages of the jobs returned by this "release" request, successfully sent back to the device.</summary>
		[JsonProperty("unblockedPages")]
		public int UnblockedPages { get; set; }

		/// <summary><b>[LOCAL SERVER ONLY]</b> Total price of all the jobs returned by this "release" request, successfully sent back to the device.. Can be NaN if the client can not compute prices</summary>
		[JsonProperty("unblockedPrice")]
		public double UnblockedPrice { get; set; }

		/// <summary>When a "release" response has errors, indicate the list of jobs that were successfully sent back to the printer.</summary>
		/// <remarks>Will be null or empty if all the commands from the request were successful</remarks>
		[JsonProperty("unblockedJobIds")]
		public List<string>? UnblockedJobIds { get; set; }

		/// <summary>When a "release" response has errors, indicate the list of jobs that WERE NOT successfully sent back to the printer.</summary>
		/// <remarks>Will be null or empty if all the commands from the request were successful</remarks>
		[JsonProperty("failedJobIds")]
		public List<string>? FailedJobIds { get; set; }

	}

}
