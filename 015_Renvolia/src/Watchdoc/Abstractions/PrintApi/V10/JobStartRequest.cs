using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>POST /api/v10/jobs/start</c> end-point</summary>
	public sealed class JobStartRequest
	{

		/// <summary>ID of the printer on which the job was printed (usually the device that initiated the request)</summary>
		[JsonProperty("printerId")]
		public string? PrinterId { get; set; }

		/// <summary>Optional ID of the job (if already known)</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>ID of the user that generated this job</summary>
		[JsonProperty("userId")]
		public string? UserId { get; set; }

		/// <summary>Literal identifying the origin, ex: "MOBILE"</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>IP address of the origin, if applicable</summary>
		[JsonProperty("originAddress")]
		public string? OriginAddress { get; set; }

		/// <summary>FQDN of the origin, if available</summary>
		[JsonProperty("originFqdn")]
		public string? OriginFqdn { get; set; }

		/// <summary>IP address of the actual object that started the job (if different from the origin</summary>
		[JsonProperty("clientAddress")]
		public string? ClientAddress { get; set; }

		/// <summary>Application that printed the job</summary>
		[JsonProperty("application")]
		public string? Application { get; set; }

		/// <summary>Title of the job</summary>
		[JsonProperty("title")]
		public string? Title { get; set; }

		/// <summary>Job content type</summary>
		[JsonProperty("contentType")]
		public string? ContentType { get; set; }

		/// <summary>Job content size</summary>
		[JsonProperty("contentSize")]
		public long? ContentSize { get; set; }

		/// <summary>Timestamp that the job was started by the application (most computers should use server time)</summary>
		[JsonProperty("date")]
		public DateTimeOffset? Date { get; set; }

		/// <summary>If set, declare that this job was known by the device, but was not accepted by the server because of a back-pressure mechanisme.</summary>
		[JsonProperty("retry")]
		public int? Retry { get; set; }

		/// <summary>Optional expected format for the job. Must be "CJR", "CJR+Doc", "CJR+Ps", "CJR+Pdf", Doc", "Ps" or "Pdf"</summary>
		/// <remarks>Special case : Some functioning mode of the server might report as the only equivalent format the one that was provided by the client</remarks>
		[JsonProperty("format")]
		/// <remarks>Can be "CJR", "CJR+Doc", "CJR+Ps", "CJR+Pdf", "Doc", "Ps" or "Pdf"</remarks>
		public string? Format { get; set; }

		/// <summary>Optional ticket supplied for of passwordless printing</summary>
		/// <remarks>Tickets are only supported if this was declared in 'ticket_schemes' attribute of the help response, and follow the format of the 'Authorization' header: "SchemeName BASE64-ENCODED-TICKET")</remarks>
		[JsonProperty("ticket")]
		public JsonObject? Ticket { get; set; }

		/// <summary>Client information</summary>
		[JsonProperty("client")]
		public ClientInfo? Client { get; set; }

	}

	/// <summary>Response of the <c>POST /api/v10/jobs/start</c> end-point</summary>
	public sealed class JobStartResponse
	{

		/// <summary>ID of the job that was started</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>An optional token that the uploading client will have to send back as part of the "Authorize" header (or transmit as the method of authentication).</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

		/// <summary>Url to use to query the status of this job (ex: "GET /api/v10/jobs/status?")</summary>
		[JsonProperty("statusUri")]
		public string? StatusUri { get; set; }

		/// <summary>Url to use to upload data to this job (ex: "POST /api/v10/jobs/upload")</summary>
		[JsonProperty("uploadUri")]
		public string? UploadUri { get; set; }

		/// <summary>Optional maximum transfer size for an upload chunk (No size limit if omitted)</summary>
		[JsonProperty("maxTransferSize")]
		public int? MaxTransferSize { get; set; }

		/// <summary>Url to use to alert the server that data transfer is complete.</summary>
		[JsonProperty("completeUri")]
		public string? CompleteUri { get; set; }

		/// <summary>Url to use to cancel this job</summary>
		[JsonProperty("abortUri")]
		public string? AbortUri { get; set; }

	}

	/// <summary>Response of the <c>POST /api/v10/jobs/upload</c> end-point</summary>
	public sealed class JobUploadResponse
	{

		/// <summary>ID of the job being uploaded</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>Total number of bytes that were received, transferred and added to this job</summary>
		[JsonProperty("received")]
		public long Received { get; set; }

		/// <summary>SHA512 checksum over the contents of the job up to the "cursor" position.</summary>
		[JsonProperty("checksum")]
		public string? Checksum { get; set; }

		/// <summary>Server-side cursor of the uploaded data (usually the same as "received", or could be less in the case of a degraded reception).</summary>
		[JsonProperty("cursor")]
		public long Cursor { get; set; }

		/// <summary>Url to use to continue uploading to this job  (ex: "POST /api/v10/jobs/upload")</summary>
		[JsonProperty("uploadUri")]
		public string? UploadUri { get; set; }

		/// <summary>Url to use to alert the server that data transfer is complete.</summary>
		[JsonProperty("completeUri")]
		public string? CompleteUri { get; set; }

		/// <summary>Url to use to cancel this job</summary>
		[JsonProperty("abortUri")]
		public string? AbortUri { get; set; }

	}

	/// <summary>Request for the <c>POST /api/v10/jobs/complete</c> end-point</summary>
	public sealed class JobCompleteRequest
	{
	}

	/// <summary>Response of the <c>POST /api/v10/jobs/complete</c> end-point</summary>
	public sealed class JobCompleteResponse
	{

		/// <summary>ID of the job that is being monitored</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>Current server status for this job</summary>
		[JsonProperty("status")]
		/// <remarks>Can be "PENDING", "ACTIVE", "COMPLETE", "FAILED", "HELD" or "CONSUMED"</remarks>
		public string? Status { get; set; }

		/// <summary>If status is "HELD" or "CONSUMED", indicates the actual size of the job that was received by the server (for an expected size of "contentSize")</summary>
		[JsonProperty("totalReceived")]
		public long? TotalReceived { get; set; }

		/// <summary>If status is "HELD" or "CONSUMED", provides a SHA-512 checksum on the full data that was received for this job</summary>
		[JsonProperty("checksum")]
		public string? Checksum { get; set; }

		/// <summary>Absolute URI for querying the "jobs" endpoint and get updates on the journal (for all jobs on the server) starting at the current sequence number (meaning: just after this job was acknowledged by the server). Might be NULL if this shortcut is not available and a normal query on "jobs" must be done.</summary>
		[JsonProperty("statusUri")]
		public string? StatusUri { get; set; }

	}

	/// <summary>Request for the <c>POST /api/v10/jobs/abort</c> end-point</summary>
	public sealed class JobAbortRequest
	{
	}

	/// <summary>Response of the <c>POST /api/v10/jobs/abort</c> end-point</summary>
	public sealed class JobAbortResponse
	{

		/// <summary>ID of the job that was aborted</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

	}

	/// <summary>Response of the <c>GET /api/v10/jobs/status</c> end-point</summary>
	public sealed class JobStatusResponse
	{

		/// <summary>ID of the job that is being monitored</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>Current server status for this job</summary>
		[JsonProperty("status")]
		/// <remarks>Can be "PENDING", "ACTIVE", "COMPLETE", "FAILED", "HELD" or "CONSUMED"</remarks>
		public string? Status { get; set; }

		/// <summary>Total number of bytes that were received, transferred and added to this job</summary>
		[JsonProperty("totalReceived")]
		public long? TotalReceived { get; set; }

		/// <summary>Url to use to upload data to this job (ex: "POST /api/v10/jobs/upload")</summary>
		[JsonProperty("uploadUri")]
		public string? UploadUri { get; set; }

		/// <summary>Optional maximum transfer size for an upload chunk (No size limit if omitted)</summary>
		[JsonProperty("maxTransferSize")]
		public long? MaxTransferSize { get; set; }

		/// <summary>Url to use to alert the server that data transfer is complete.</summary>
		[JsonProperty("completeUri")]
		public string? CompleteUri { get; set; }

		/// <summary>Url to use to cancel this job</summary>
		[JsonProperty("abortUri")]
		public string? AbortUri { get; set; }

	}

}
