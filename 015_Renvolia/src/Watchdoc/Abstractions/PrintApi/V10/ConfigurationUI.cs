/*
 * UI settings with defaults of silent mode off, statistics shown, no custom images path and a
 * "Information" log level. Each instance gets its own fresh JobsHistory section.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationUI
{
	[JsonProperty("silentMode")]
	public bool SilentMode { get; set; }

	[JsonProperty("customImagesPath")]
	public string? CustomImagesPath { get; set; }

	[JsonProperty("showStatistics")]
	public bool ShowStatistics { get; set; } = true;

	[JsonProperty("logLevel")]
	public string LogLevel { get; set; } = "Information";

	/// <summary>
	/// ButtonColor is kept as a hex color string and is not parsed here.
	/// </summary>
	[JsonProperty("buttonColor")]
	public string ButtonColor { get; set; } = "#FF9015";

	[JsonProperty("jobsHistory")]
	public ConfigurationUIJobsHistory JobsHistory { get; set; } = new ConfigurationUIJobsHistory();
}
