/*
 * Port monitor settings with defaults. Each new instance builds its own HttpClient and Logger
 * sections, so two defaulted instances never share nested objects.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationPortMonitor
{
	[JsonProperty("name")]
	public string Name { get; set; } = "WPC1:";

	[JsonProperty("description")]
	public string Description { get; set; } = $"Redirected {Oem.Watchdoc.Name} Port";

	[JsonProperty("httpClient")]
	public ConfigurationPortMonitorHttpClient HttpClient { get; set; } = new ConfigurationPortMonitorHttpClient();

	[JsonProperty("logger")]
	public ConfigurationPortMonitorLogger Logger { get; set; } = new ConfigurationPortMonitorLogger();
}
