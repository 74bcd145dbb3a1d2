/*
 * Describes the ui section: silent mode, statistics display and a log level that must be one of
 * six names. AppendXml first calls TryValidate, which joins every message from Validate with
 * semicolons. If the log level is rejected, it throws before writing anything; otherwise it writes
 * three fields inside a ui element.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>Build the "/Config/config-ui.xml" configuration file</summary>
	public class ConfigurationUiSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "ui";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>If activated, web errors won't be reported</summary>
		public bool SilentMode { get; set; }

		/// <summary>
		/// "Verbose"|"Debug"|"Information"|"Warning"|"Error"|"Fatal"
		/// </summary>
		public string LogLevel { get; set; } = "Information";

		/// <summary>Display execution statistics in dashboard</summary>
		public bool ShowStatistics { get; set; } = true;

		/// <summary>Valide cette section de configuration</summary>
		public bool TryValidate(out string error)
		{
			error = String.Join(";", Validate());
			// True means errors were found, which is the reverse of the usual Try pattern. For a
			// LogLevel of "Trace", error becomes "LogLevel:Invalid value 'Trace'" and the method
			// returns true.
			return error.Length != 0;
		}

		public IEnumerable<string> Validate()
		{

			// List.Contains compares case-sensitively, so "information" fails. A null LogLevel
			// also fails, and its message shows an empty value between the quotes.
			var validLogLevels = new List<string> { "Verbose", "Debug", "Information", "Warning", "Error", "Fatal" };
			if (!validLogLevels.Contains(this.LogLevel))
			{
				yield return $"{nameof(this.LogLevel)}:Invalid value '" + this.LogLevel + "'";
			}
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Because a true result means invalid, the exception is thrown before BeginElement and
			// no partial ui element is written.
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException("The configuration template for " + this.GetType().Name + " is not valid: " + error);
			}

			builder.BeginElement(TypeName);

			builder.WriteField("silent-mode", this.SilentMode);
			builder.WriteField("show-statistics", this.ShowStatistics);
			builder.WriteField("log-level", this.LogLevel);

			builder.EndElement(TypeName);
		}

	}
}
