/*
 * Describes a driver package as nullable JSON strings: identifiers, the driver's name and version,
 * paths with matching checksums for the driver and its configuration, an INF path, and a download
 * protocol version.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	/// <summary>Driver package descriptor</summary>
	public sealed record DriverPackageDescriptor
	{

		/// <summary>Driver package showId</summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>Driver (identifier of type of driver)</summary>
		[JsonProperty("packageId")]
		public string? PackageId { get; set; }

		[JsonProperty("driverName")]
		public string? DriverName { get; set; }

		[JsonProperty("driverVersion")]
		public string? DriverVersion { get; set; }

		[JsonProperty("driverPath")]
		public string? DriverPath { get; set; }

		/// <summary>
		/// Paired with DriverPath. Because this is a record, two descriptors compare equal only
		/// when all ten properties match.
		/// </summary>
		[JsonProperty("driverChecksum")]
		public string? DriverChecksum { get; set; }

		[JsonProperty("configPath")]
		public string? ConfigPath { get; set; }

		[JsonProperty("configChecksum")]
		public string? ConfigChecksum { get; set; }

		[JsonProperty("pathToInf")]
		public string? PathToInf { get; set; }

		[JsonProperty("downloadProtocolVersion")]
		public string? DownloadProtocolVersion { get; set; }

	}

}
