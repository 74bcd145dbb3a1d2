/*
 * Describes how the port monitor reaches its HTTP endpoint: host, port, scheme, keep-alive and
 * certificate checking, with defaults of a local HTTPS endpoint. Validate lists problems lazily.
 * TryValidate gathers them, and AppendXml refuses to write the element if any were found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class ConfigurationPortMonitorHttpClientSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "http-client";

		string IConfigurationBuilder.ItemType => TypeName;
		string IConfigurationBuilder.GetItemKey() => ConfigurationPortMonitorHttpClientSectionBuilder.TypeName;

		public string HostName { get; set; } = "127.0.0.1";
		public int Port { get; set; } = 5759;
		public string Scheme { get; set; } = "https";
		public bool KeepAlive { get; set; } = true;
		public bool VerifyCertificate { get; set; } = false;

		/// <summary>
		/// Returns true when at least one problem was found, with the messages joined by ";". For
		/// example, an empty HostName and Port 0 give "HostName:MissingOrEmpty;Port:WrongValue[0]"
		/// and a result of true.
		/// </summary>
		public bool TryValidate(out string? error)
		{
			const string sep = ";";
			error = string.Join(sep, this.Validate());
			return error.Length > 0;
		}

		public IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.HostName))
			{
				yield return $@"{nameof(this.HostName)}:MissingOrEmpty";
			}

			var port = this.Port;
			// Accepts ports 1 through 65535 (0xFFFF). For example, 70000 yields
			// "Port:WrongValue[70000]".
			if (port <= 0 || port > 0xFFFF)
			{
				yield return $@"{nameof(this.Port)}:WrongValue[{this.Port}]";
			}

			// The scheme is only checked for presence; any non-empty value passes.
			if (string.IsNullOrEmpty(this.Scheme))
			{
				yield return $@"{nameof(this.Scheme)}:MissingOrEmpty";
			}
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// A true result here means the settings are invalid, so the exception message carries
			// the joined problem list.
			if (this.TryValidate(out string error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} is not valid: {error}");
			}

			builder.BeginElement(TypeName);
			builder.WriteField("host-name", this.HostName);
			builder.WriteField("port",      this.Port);
			builder.WriteField("scheme", this.Scheme);
			builder.WriteField("keep-alive", this.KeepAlive);
			builder.WriteField("verify-certificate", this.VerifyCertificate);
			builder.EndElement(TypeName);
		}
	}
}
