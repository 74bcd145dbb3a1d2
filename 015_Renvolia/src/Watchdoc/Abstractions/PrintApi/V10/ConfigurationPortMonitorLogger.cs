/*
 * Logger settings whose level and size limit defaults are plain strings, with auto-flush on.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationPortMonitorLogger
{
	[JsonProperty("level")]
	public string Level { get; set; } = "DEBUG";

	[JsonProperty("sizeLimit")]
	public string SizeLimit { get; set; } = "10MB";

	[JsonProperty("autoFlush")]
	public bool AutoFlush { get; set; } = true;

	/// <summary>
	/// The verbatim interpolated string keeps the backslashes literal. %ProgramFiles% stays
	/// unexpanded in the stored value, and Oem.CompanyName is inserted for each instance.
	/// </summary>
	[JsonProperty("path")]
	public string Path { get; set; } = $@"%ProgramFiles%\{Oem.CompanyName}\PortMonitor\Logs";
}
