/*
 * Builds the port monitor's "logger" element with level, size limit, auto-flush and log path.
 * Validation runs before writing: any problem found makes AppendXml throw
 * InvalidOperationException instead of producing partial XML for this element. TryValidate returns
 * true when problems exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class ConfigurationPortMonitorLoggerSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "logger";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => ConfigurationPortMonitorLoggerSectionBuilder.TypeName;

		/// <summary>
		/// Must exactly match one of TRACE, DEBUG, INFO, WARN or ERROR. The comparison is
		/// case-sensitive, so "debug" is rejected.
		/// </summary>
		public string Level { get; set; } = "DEBUG";
		/// <summary>
		/// Only checked for being non-empty; the text format, such as "10MB", is not parsed here.
		/// </summary>
		public string SizeLimit { get; set; } = "10MB";
		public bool AutoFlush { get; set; } = true;
		/// <summary>
		/// Written as is; this class does not expand the environment variable in the default.
		/// </summary>
		public string Path { get; set; } = "%ProgramFiles%/Renvolia/PortMonitor/Logs";

		public bool TryValidate(out string error)
		{
			const string sep = ";";
			error = string.Join(sep, this.Validate());
			return error.Length > 0;
		}

		public IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.SizeLimit))
			{
				yield return $@"{nameof(this.SizeLimit)}:MissingOrEmpty";
			}

			if (string.IsNullOrEmpty(this.Path))
			{
				yield return $@"{nameof(this.Path)}:MissingOrEmpty";
			}

			var allowedLogLevel = new List<string> {"TRACE", "DEBUG", "INFO", "WARN", "ERROR"};
			if (!allowedLogLevel.Contains(this.Level))
			{
				// This message is labelled "LogLevel" even though the property is named Level, so
				// its text does not match the property name.
				yield return $"LogLevel:Invalid value '{this.Level}'";
			}
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out string error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} is not valid: {error}");
			}

			builder.BeginElement(TypeName);
			builder.WriteField("level", this.Level);
			builder.WriteField("size-limit", this.SizeLimit);
			builder.WriteField("auto-flush", this.AutoFlush);
			builder.WriteField("path", this.Path);
			builder.EndElement(TypeName);
		}
	}
}
