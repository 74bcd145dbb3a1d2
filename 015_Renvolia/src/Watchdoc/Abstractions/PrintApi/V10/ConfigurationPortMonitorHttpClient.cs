using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationPortMonitorHttpClient
{
	/// <summary>
	/// VerifyCertificate has no initializer, so it defaults to false.
	/// </summary>
	[JsonProperty("verifyCertificate")]
	public bool VerifyCertificate { get; set; }

	[JsonProperty("hostname")]
	public string Hostname { get; set; } = "127.0.0.1";

	/// <summary>
	/// Port is kept as a string, so no numeric range check applies.
	/// </summary>
	[JsonProperty("port")]
	public string Port { get; set; } = "5759";

	[JsonProperty("scheme")]
	public string Scheme { get; set; } = "https";

	[JsonProperty("keepAlive")]
	public bool KeepAlive { get; set; } = true;
}
