/*
 * JSON types for device redirections. The response holds devices keyed by string, redirection
 * lists, an optional time-to-live and an origin, and each device has a descriptor with raw and IPP
 * printing options. FromSpoolingQueueConfig builds a descriptor from a spooling queue
 * configuration. It picks the default mode from the queue's default protocol and fills each option
 * block only when the matching protocol is enabled.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10.Protocol
{
	public sealed class DevicesRedirectionsResponse
	{

		[JsonProperty("devices")]
		public Dictionary<string, DeviceRedirectionDescriptor> Devices { get; set; }

		[JsonProperty("redirections")]
		public Dictionary<string, List<string>> Redirections { get; set; }

		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		[JsonProperty("origin")]
		public string Origin { get; set; }

	}

	public sealed class DeviceRedirectionDescriptor
	{

		[JsonProperty("identifier")]
		public string Identifier { get; set; }

		[JsonProperty("displayName")]
		public string DisplayName { get; set; }

		[JsonProperty("defaultMode")]
		public string DefaultMode { get; set; }

		[JsonProperty("raw")]
		public RawPrintingOptions Raw { get; set; }

		[JsonProperty("ipp")]
		public IppPrintingOptions Ipp { get; set; }


		public static DeviceRedirectionDescriptor FromSpoolingQueueConfig(SpoolingQueueConfig config, string queueDisplayName)
		{
			string defaultMode;
			// Lpr maps to raw, Ipp and Ipps both map to ipp, and any other protocol gives unknown.
			switch (config.DefaultProtocol)
			{
				case SendSpoolProtocol.Lpr: defaultMode = "raw"; break;
				case SendSpoolProtocol.Ipp: defaultMode = "ipp"; break;
				case SendSpoolProtocol.Ipps: defaultMode = "ipp"; break;
				default: defaultMode = "unknown"; break;
			}

			IppPrintingOptions ipp = null;
			// Ipps is checked first, so when both IPP variants are enabled the descriptor carries
			// the secure printer URI; with neither enabled, Ipp stays null.
			if (config.IsProtocolEnabled(SendSpoolProtocol.Ipps))
			{
				var cfg = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipps);
				ipp = new IppPrintingOptions()
				{
					Secure = true,
					Uri = cfg.PrinterUri
				};
			}
			else if (config.IsProtocolEnabled(SendSpoolProtocol.Ipp))
			{
				var cfg = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipp);
				ipp = new IppPrintingOptions()
				{
					Secure = false,
					Uri = cfg.PrinterUri
				};
			}

			RawPrintingOptions raw = null;
			if (config.IsProtocolEnabled(SendSpoolProtocol.Lpr))
			{
				var cfg = config.GetConfigForProtocol<RawConfig>(SendSpoolProtocol.Lpr);
				// The address comes from the queue config, not the Lpr config. A missing or
				// non-positive port becomes 9100: 0 gives 9100 and 515 stays 515.
				raw = new RawPrintingOptions()
				{
					IpAddress = config.PrinterAddress,
					Port = cfg.Port.HasValue && cfg.Port.Value > 0 ? cfg.Port.Value : 9100
				};
			}

			return new DeviceRedirectionDescriptor
			{
				Identifier = config.Id,
				DisplayName = queueDisplayName ?? config.Name,
				DefaultMode = defaultMode,
				Ipp = ipp,
				Raw = raw
			};
		}


	}

	public sealed class RawPrintingOptions
	{

		[JsonProperty("ipAddress")]
		public string IpAddress { get; set; }

		[JsonProperty("port")]
		public int Port { get; set; }

	}

	public sealed class IppPrintingOptions
	{

		[JsonProperty("secure")]
		public bool Secure { get; set; }

		[JsonProperty("uri")]
		public string Uri { get; set; }
	}

}
