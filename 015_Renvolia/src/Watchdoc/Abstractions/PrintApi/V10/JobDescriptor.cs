using Renvolia.Serialization.Json;
using System;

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
	}

}
