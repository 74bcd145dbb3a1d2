using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Renvolia.Tools
{
	/// <summary>Resolves the paths found in the configuration: "%data%", "%logs%" and "%lib%" stand for folders of the application, other "%NAME%" for environment variables, and relative paths start from the application folder.</summary>
	public static class PathEnv
	{
		private static readonly Regex s_variable = new Regex("%([A-Za-z_][A-Za-z0-9_]*)%", RegexOptions.Compiled);

		private static readonly Dictionary<string, string> s_mappedVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["data"] = "data",
			["logs"] = "logs",
			["lib"] = "lib",
		};

		/// <summary>Folder of the application, ending with a directory separator</summary>
		public static string ApplicationPath { get; } = AppendSeparator(AppDomain.CurrentDomain.BaseDirectory);

		private static string AppendSeparator(string path)
		{
			return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? path : path + Path.DirectorySeparatorChar;
		}

		/// <summary>Gets the folder that a path variable of the application ("data", "logs", "lib") stands for</summary>
		public static bool TryGetMappedPathVariable(string name, out string path)
		{
			if (s_mappedVariables.TryGetValue(name, out var relative))
			{
				path = Path.Combine(ApplicationPath, relative);
				return true;
			}
			path = null;
			return false;
		}

		/// <summary>Replaces the "%NAME%" variables of a path, unknown ones being left as they are, and "$DATE" with today's date ("yyyy-MM-dd")</summary>
		public static string ExpandPath(string path)
		{
			if (string.IsNullOrEmpty(path)) return path;
			if (path.IndexOf("$DATE", StringComparison.Ordinal) >= 0) path = path.Replace("$DATE", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
			if (path.IndexOf('%') < 0) return path;
			return s_variable.Replace(path, m =>
			{
				var name = m.Groups[1].Value;
				return TryGetMappedPathVariable(name, out var mapped) ? mapped : Environment.GetEnvironmentVariable(name) ?? m.Value;
			});
		}

		/// <summary>Expands the variables of a path and makes it absolute, relative to the application folder</summary>
		public static string MapPath(string path)
		{
			if (string.IsNullOrEmpty(path)) return ApplicationPath;
			path = ExpandPath(path);
			if (Path.DirectorySeparatorChar != '\\') path = path.Replace('\\', Path.DirectorySeparatorChar);
			return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(ApplicationPath, path));
		}

		/// <summary>Path of content that ships beside the application (at design time, relative to the project folder)</summary>
		public static string MapPathRelativeToCurrentVsProject(string path)
		{
			return MapPath(path);
		}

	}
}
