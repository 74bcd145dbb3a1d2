/*
 * Builds the "service" element with discovery URL, print processor, port and log level. Every
 * string field must be non-empty and the log level must come from a fixed list. AppendXml writes
 * the element only after TryValidate reports no problems, and otherwise throws
 * InvalidOperationException listing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class ConfigurationServiceSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "service";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => ConfigurationServiceSectionBuilder.TypeName;

		/// <summary>
		/// The default is a marker value, not a URL. Validation checks only that the value is
		/// non-empty, not its format.
		/// </summary>
		public string DiscoveryUrl { get; set; } = "#AUTODETECT#";

		public string PrintProcessor { get; set; } = "winprint";

		/// <summary>
		/// Defaults to the same "WPC1:" value as the port monitor's Name.
		/// </summary>
		public string Port { get; set; } = "WPC1:";

		public string LogLevel { get; set; } = "Information";

		public bool TryValidate(out string? error)
		{
			const string sep = ";";
			error = string.Join(sep, this.Validate());
			return error.Length > 0;
			
		}

		public IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.DiscoveryUrl))
			{
				yield return $@"{nameof(this.DiscoveryUrl)}:MissingOrEmpty";
			}
			
			if (string.IsNullOrEmpty(this.PrintProcessor))
			{
				yield return $@"{nameof(this.PrintProcessor)}:MissingOrEmpty";
			}

			if (string.IsNullOrEmpty(this.Port))
			{
				yield return $@"{nameof(this.Port)}:MissingOrEmpty";
			}

			// This list differs from the port monitor logger's list ("Information" here versus
			// "INFO" there). The match is case-sensitive, so "information" fails.
			var allowedLogLevel = new List<string> {"Verbose", "Debug", "Information", "Warning", "Error", "Fatal"};
			if (!allowedLogLevel.Contains(this.LogLevel))
			{
				yield return $"{nameof(this.LogLevel)}:Invalid value '{this.LogLevel}'";
			}
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out string error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} is not valid: {error}");
			}

			builder.BeginElement(TypeName);
			builder.WriteField("discovery-url", this.DiscoveryUrl);
			builder.WriteField("print-processor", this.PrintProcessor);
			builder.WriteField("port", this.Port);
			builder.WriteField("log-level", this.LogLevel);
			builder.EndElement(TypeName);
		}
	}
}
