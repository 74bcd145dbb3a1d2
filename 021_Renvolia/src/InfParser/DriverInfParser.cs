/*
 * Splits an INF file into sections and builds a [Strings] table from them. From these it takes the
 * version out of DriverVer, and the model names out of the sections that each [Manufacturer] entry
 * points to. Quotes hide ';' and '=' while lines are split, and Expand replaces %tokens% from the
 * table. Section names and string keys compare ignoring case, while DriverNames keys use the
 * default comparer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvolia.InfParser.Models;

namespace Renvolia.InfParser
{
	/// <summary>Reads the version and the model names of a driver INF file (sections, "key = value" lines, ';' comments, %strings% tokens)</summary>
	public class DriverInfParser
	{

		public InfParsingResult GetVersionAndDriverNames(string infPath)
		{
			var sections = ReadSections(File.ReadAllLines(infPath));
			// A key repeated in [Strings], in any case, keeps its first value.
			var strings = sections.TryGetValue("Strings", out var stringLines)
				? stringLines.Where(l => l.Key != null).GroupBy(l => l.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase)
				: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			var result = new InfParsingResult();
			if (sections.TryGetValue("Version", out var version))
			{
				// DriverVer = mm/dd/yyyy,w.x.y.z
				var driverVer = version.FirstOrDefault(l => string.Equals(l.Key, "DriverVer", StringComparison.OrdinalIgnoreCase)).Value;
				// The date comes first: 'DriverVer = 06/21/2006,6.1.7600.16385' gives Version
				// 6.1.7600.16385, and a value without a comma leaves Version null.
				var parts = driverVer != null ? Expand(driverVer, strings).Split(',') : null;
				if (parts != null && parts.Length > 1) result.Version = parts[1].Trim();
			}

			if (sections.TryGetValue("Manufacturer", out var manufacturers))
			{
				foreach (var manufacturer in manufacturers)
				{
					// %Mfg% = ModelsSection[, decoration, ...]: the models are listed in ModelsSection and in each ModelsSection.decoration
					var targets = (manufacturer.Value ?? manufacturer.Key ?? "").Split(',').Select(s => s.Trim()).ToArray();
					if (targets[0].Length == 0) continue;
					// With no decoration, the undecorated section itself is read and recorded
					// under an empty decoration.
					var decorations = targets.Length > 1 ? targets.Skip(1) : new[] { "" };
					foreach (var decoration in decorations)
					{
						var sectionName = decoration.Length == 0 ? targets[0] : targets[0] + "." + decoration;
						if (!sections.TryGetValue(sectionName, out var models)) continue;
						foreach (var model in models.Where(m => m.Key != null))
						{
							var name = Expand(model.Key, strings);
							if (!result.DriverNames.TryGetValue(name, out var platforms))
							{
								result.DriverNames[name] = platforms = new List<string>();
							}
							// A model listed in several sections collects one entry per
							// decoration, compared ignoring case.
							if (!platforms.Contains(decoration, StringComparer.OrdinalIgnoreCase)) platforms.Add(decoration);
						}
					}
				}
			}
			return result;
		}

		/// <summary>Lines of each section, as (key, value); a line without '=' has a null value</summary>
		private static Dictionary<string, List<KeyValuePair<string, string>>> ReadSections(string[] lines)
		{
			var sections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
			List<KeyValuePair<string, string>> current = null;
			foreach (var raw in lines)
			{
				var line = StripComment(raw).Trim();
				if (line.Length == 0) continue;
				// A repeated header reopens the existing list, so the lines of all its occurrences
				// end up in one section.
				if (line[0] == '[' && line.EndsWith("]", StringComparison.Ordinal))
				{
					var name = line.Substring(1, line.Length - 2).Trim();
					if (!sections.TryGetValue(name, out current)) sections[name] = current = new List<KeyValuePair<string, string>>();
					continue;
				}
				if (current == null) continue;
				int eq = IndexOutsideQuotes(line, '=');
				current.Add(eq < 0
					? new KeyValuePair<string, string>(Unquote(line), null)
					: new KeyValuePair<string, string>(Unquote(line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
			}
			return sections;
		}

		private static string StripComment(string line)
		{
			int semicolon = IndexOutsideQuotes(line, ';');
			return semicolon < 0 ? line : line.Substring(0, semicolon);
		}

		private static int IndexOutsideQuotes(string line, char c)
		{
			bool quoted = false;
			for (int i = 0; i < line.Length; i++)
			{
				if (line[i] == '"') quoted = !quoted;
				else if (line[i] == c && !quoted) return i;
			}
			return -1;
		}

		private static string Unquote(string value)
		{
			// Only a value quoted at both ends changes: the outer quotes go, and each doubled
			// quote becomes one.
			return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2).Replace("\"\"", "\"") : value;
		}

		/// <summary>Replaces each %token% by its entry in [Strings]; "%%" stands for a single '%'</summary>
		private static string Expand(string value, Dictionary<string, string> strings)
		{
			value = Unquote(value);
			int start;
			int from = 0;
			while ((start = value.IndexOf('%', from)) >= 0)
			{
				int end = value.IndexOf('%', start + 1);
				if (end < 0) break;
				var token = value.Substring(start + 1, end - start - 1);
				// An empty token ('%%') gives '%', and an unknown token stays as written, percent
				// signs included.
				var replacement = token.Length == 0 ? "%" : strings.TryGetValue(token, out var s) ? Unquote(s) : value.Substring(start, end - start + 1);
				value = value.Substring(0, start) + replacement + value.Substring(end + 1);
				// Scanning resumes after the replacement, so inserted text is never expanded
				// again: 'a %X% b' with X = 'c%' gives 'a c% b'.
				from = start + replacement.Length;
			}
			return value;
		}

	}
}
