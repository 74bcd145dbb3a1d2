/*
 * Maps a cloud device description to and from JSON: version and firmware strings, support and
 * setup addresses, and optional printer and scanner sections, each under its own key.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	using System;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// As a record, two descriptions are equal when all six properties are equal, with the printer
	/// and scanner sections compared by their own Equals.
	/// </summary>
	public sealed record CddCloudDeviceDescription
	{
		[JsonProperty("version")]
		public string? Version { get; set; }

		[JsonProperty("device_firmare_version")]
		public string? DeviceFirmareVersion { get; set; }

		[JsonProperty("support_url")]
		public string? SupportUrl { get; set; }

		[JsonProperty("setup_url")]
		public string? SetupUrl { get; set; }

		[JsonProperty("printer")]
		public CddPrinterDescriptionSection? Printer { get; set; }

		[JsonProperty("scanner")]
		public CddScannerDescriptionSection? Scanner { get; set; }
	}

}
