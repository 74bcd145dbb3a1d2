namespace Renvolia.Integration
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>Provides static methods to read and write INI files</summary>
	public static class IniFile
	{

		/// <summary>
		/// Returns section name to (key to value), both using comparer, which defaults to
		/// case-insensitive ordinal. Repeated sections merge, and a repeated key keeps its last
		/// value.
		/// </summary>
		public static Dictionary<string, Dictionary<string, string>> LoadFromFile(string path, Encoding? encoding = null, StringComparer? comparer = null)
		{
			if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

			// On .NET Framework, Encoding.Default is the system ANSI code page.
			string[] lines = File.ReadAllLines(path, encoding ?? Encoding.Default);
			comparer ??= StringComparer.OrdinalIgnoreCase;
			var res = new Dictionary<string, Dictionary<string, string>>(comparer);
			string? sectionName = null;
			Dictionary<string, string>? section = null;
			int idx, lineIt = 0;
			foreach (string rawLine in lines)
			{
				++lineIt;
				if (string.IsNullOrWhiteSpace(rawLine)) continue;

				// extract significant part
				string line = rawLine.Trim();

				char c = line[0];
				switch (c)
				{
					// Only whole-line comments are recognised. In 'Port = 8080 ; x' the value is
					// '8080 ; x'.
					case ';':
					case '#':
					{ // this is a comment
						break;
					}
					case '[':
					{ // this is a section
						idx = line.IndexOf("]");
						if (idx < 0) throw new FormatException($"Section header is missing the ']' at line {lineIt}");
						if (idx > 0)
						{
							// Text after the first ']' is ignored, so '[db] x' gives section 'db'.
							sectionName = line.Substring(1, idx - 1);
						}
						else
						{
							sectionName = line.Substring(1);
						}

						if (!res.TryGetValue(sectionName, out section))
						{
							section = new Dictionary<string, string>(comparer);
							res[sectionName] = section;
						}
						break;
					}
					default:
					{ // this is a key=value pair
						idx = line.IndexOf('=');
						// Lines without '=' are skipped without error.
						if (idx >= 0)
						{
							if (section == null)
							{ // this does not belog to a previous section so it is considered a global root key
								// Keys that appear before any header go into the '$' section.
								sectionName = "$";
								section = new Dictionary<string, string>(comparer);
								res[sectionName] = section;
							}

							string key = line.Substring(0, idx).Trim();
							string val = line.Substring(idx + 1).Trim();

							section[key] = val;
						}
						break;
					}
				}
			}
			return res;
		}

	}

}
