/*
 * Builds the "port-monitor" element: its own name and description fields, followed by the nested
 * HTTP client and logger sections. Each level validates only its own fields. The children run
 * their own checks inside their AppendXml, after this element's opening tag has already gone to
 * the builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class ConfigurationPortMonitorSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "port-monitor";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => ConfigurationPortMonitorSectionBuilder.TypeName;

		public string Name { get; set; } = "WPC1:";
		public string Description { get; set; } = "Redirected Watchdoc Port";

		/// <summary>
		/// The HttpClient and Logger properties are dereferenced without null checks in AppendXml,
		/// so both must stay set.
		/// </summary>
		public ConfigurationPortMonitorHttpClientSectionBuilder HttpClient { get; set; } = new ConfigurationPortMonitorHttpClientSectionBuilder();

		public ConfigurationPortMonitorLoggerSectionBuilder Logger { get; set; } = new ConfigurationPortMonitorLoggerSectionBuilder();


		/// <summary>
		/// Returns true when Name or Description is empty. The nested sections are not included in
		/// this check.
		/// </summary>
		public bool TryValidate(out string? error)
		{
			const string sep = ";";
			error = string.Join(sep, this.Validate());
			return error.Length > 0;
		}

		public IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Name))
			{
				yield return $@"{nameof(this.Name)}:MissingOrEmpty";
			}

			if (string.IsNullOrEmpty(this.Description))
			{
				yield return $@"{nameof(this.Description)}:MissingOrEmpty";
			}
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out string error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} is not valid: {error}");
			}

			builder.BeginElement(TypeName);
			builder.WriteField("name",        this.Name);
			builder.WriteField("description", this.Description);

			// A child that fails validation throws here, after BeginElement for port-monitor has
			// already been written to the builder.
			this.HttpClient.AppendXml(builder);
			this.Logger.AppendXml(builder);

			builder.EndElement(TypeName);
		}
	}
}
