namespace Renvolia.Globalization.Wml
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Reads the lines of a WML file: "key = value" messages, "@PROPERTY = value" properties, blank lines and "#" comments</summary>
	public sealed class WmlParser
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WML", nameof(WmlParser));

		private readonly TextReader m_reader;
		private readonly string m_path;
		private readonly Dictionary<string, string> m_messages;
		private readonly Dictionary<string, List<string>>? m_properties;

		/// <param name="reader">Content of the file</param>
		/// <param name="path">Path of the file (for the messages of the log)</param>
		/// <param name="messages">Receives the messages, by key (a later line replaces an earlier one)</param>
		/// <param name="properties">Receives the values of the "@" properties, in the order of the file; if null, the properties go into <paramref name="messages"/> like the other keys</param>
		public WmlParser(TextReader reader, string path, Dictionary<string, string> messages, Dictionary<string, List<string>>? properties)
		{
			Contract.NotNull(reader);
			Contract.NotNull(messages);
			m_reader = reader;
			m_path = path;
			m_messages = messages;
			m_properties = properties;
		}

		/// <summary>Splits a "key = value" line</summary>
		/// <returns>False if the line has no '=' or no key</returns>
		public static bool SplitToken(string line, out string key, out string value)
		{
			int p = line.IndexOf('=');
			if (p <= 0)
			{
				key = value = null!;
				return false;
			}
			key = line.Substring(0, p).Trim();
			value = line.Substring(p + 1).Trim();
			return key.Length > 0;
		}

		/// <summary>Reads every line of the file</summary>
		public void ParseAllLines()
		{
			string line;
			int lineNumber = 0;
			while ((line = m_reader.ReadLine()) != null)
			{
				lineNumber++;
				if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;

				if (!SplitToken(line, out var key, out var value))
				{
					if (Sioux.IsWarning) Sioux.Warning($"The WML file '{m_path}' on line #{lineNumber:N0} containing: '{line}' cannot be parsed, the line is skipped");
					continue;
				}

				if (m_properties != null && key.StartsWith("@", StringComparison.Ordinal))
				{
					if (!m_properties.TryGetValue(key, out var values)) m_properties[key] = values = new List<string>();
					values.Add(value);
				}
				else
				{
					m_messages[key] = value;
				}
			}
		}
	}
}
