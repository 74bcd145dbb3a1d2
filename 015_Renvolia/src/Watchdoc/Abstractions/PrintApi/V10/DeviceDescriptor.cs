using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Collections.Caching;
using Renvolia.Runtime;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Model representing a device (May us on a cloud device or a spool one)</summary>
public sealed record DeviceDescriptor
{
	/// <summary>Unique identifier of the device / queue</summary>
	[JsonProperty("id")]
	public string? Id { get; set; }

	/// <summary>Type of device/queue</summary>
	[JsonProperty("type")]
	public string? Type { get; set; }

	/// <summary>Indicates if the device is currently available for printing (online and not disabled). If not, then some action may fail.</summary>
	[JsonProperty("available")]
	public bool Available { get; set; }

	/// <summary>If available, indicates that we should force reinstall the driver.</summary>
	[JsonProperty("forceInstall")]
	public bool? ForceInstall { get; set; }

	/// <summary>Identifier of the server and the dispatching instance that is hosting this device</summary>
	[JsonProperty("instance")]
	public string? Instance { get; set; }

	/// <summary>Technical display name of the device/queue.</summary>
	[JsonProperty("name")]
	public string? Name { get; set; }

	/// <summary>End-user friendly description</summary>
	[JsonProperty("description")]
	public string? Description { get; set; }

	/// <summary>End-user friendly location</summary>
	[JsonProperty("location")]
	public string? Location { get; set; }

	/// <summary>Name of the server</summary>
	[JsonProperty("serverId")]
	public string? ServerId { get; set; }

	/// <summary>Tags</summary>
	[JsonProperty("tags")]
	public string[]? Tags { get; set; }

	/// <summary>Vendor (If known)</summary>
	[JsonProperty("vendor")]
	public string? Vendor { get; set; }

	/// <summary>Model (If known)</summary>
	[JsonProperty("model")]
	public string? Model { get; set; }

	/// <summary>Capabilities of the device (If known)</summary>
	[JsonProperty("capabilities")]
	public CapabilitiesInfo? Capabilities { get; set; }

	/// <summary>Host platform</summary>
	[JsonProperty("platform")]
	public DevicePlatformInfo? Platform { get; set; }

	/// <summary>Collection of resources (driver, profile, icons, etc...)</summary>
	[JsonProperty("resources")]
	public DeviceResources? Resources { get; set; }

	/// <summary>Collection of URI redirections</summary>
	[JsonProperty("redirection")]
	public DeviceRedirectionInfo? Redirection { get; set; }

	/// <summary>Path or display name of the device or host</summary>
	[JsonProperty("ipAddress")]
	public string? IpAddress { get; set; }

	/// <summary>Set to true if we could not connect to the device because of missing permissions</summary>
	[JsonProperty("accessDenied")]
	public bool AccessDenied { get; set; }
}

/// <summary>Describes the capabilities of a device</summary>
public sealed record CapabilitiesInfo
{
	/// <summary>Format used for the capabilities data</summary>
	[JsonProperty("format")]
	public string? Format { get; set; }

	/// <summary>Internal capabilities description (If "format"='Dxp')</summary>
	[JsonProperty("dxp")]
	public Renvolia.Watchdoc.SpoolMonitor.API.PrinterCapabilitiesModel? Dxp { get; set; }

	/// <summary>Google Cloud Print capabilities description (If "format"='gcp')</summary>
	[JsonProperty("gcp")]
	public CddCloudDeviceDescription? Gcp { get; set; }
}

/// <summary>Defines the redirections for a device</summary>
/// <remarks>Defines how a device was discovered, and with what : </remarks>
public sealed record DeviceRedirectionInfo
{
	/// <summary>
	/// List of actual redirection triggered to make the device visible by this user
	/// </summary>
	/// <example>["device", "$default-device", "current-user", "$default-user"]</example>
	[JsonProperty("sources")]
	public string[]? Sources { get; set; }
}

/// <summary>Descriptions the properties of the host on which the device is available</summary>
public sealed record DevicePlatformInfo
{
	/// <summary>Type of platform (ex: "win32", "cloud" )</summary>
	[JsonProperty("type")]
	public string? Type { get; set; }

	/// <summary>Optional metadata or properties related to the Win32 print spooler</summary>
	[JsonProperty("win32")]
	public Win32PlatformProperties? Win32 { get; set; }

	/// <summary>Optional metadata or properties related to the dxp server spooler</summary>
	[JsonProperty("serverSpooling")]
	public ServerSpoolingPlatformProperties? ServerSpooling { get; set; }
}

/// <summary>Properties specific to a Win32 host</summary>
public sealed record Win32PlatformProperties
{
	/// <summary>Technical identifier of the host (GUID)</summary>
	[JsonProperty("id")]
	public string? Id { get; set; }

	/// <summary>DXWUP protocol version</summary>
	[JsonProperty("downloadProtocolVersion")]
	public string? DownloadProtocolVersion { get; set; }

	/// <summary>Identifier of the driver package</summary>
	[JsonProperty("driverPackage")]
	public string? DriverPackage { get; set; }

	/// <summary>Specify the configuration mode of the device</summary>
	[JsonProperty("configMode")]
	public string? ConfigMode { get; set; }
}
