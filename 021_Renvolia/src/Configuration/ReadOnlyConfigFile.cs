namespace Renvolia.Configuration
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Xml;
	using Renvolia.Integration;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;

	/// <summary>Object that represents the content of a configuration file</summary>
	public sealed class ReadOnlyConfigFile
	{
		private enum FileFormat
		{
			Invalid,
			Xml,
			Json,
			Ini
		}

		#region Factory Methods

		private ReadOnlyConfigFile(string path, FileFormat format)
		{
			m_path = path;
			m_format = format;
		}

		/// <summary>Open and parse an existing configuration file that is only readable</summary>
		/// <param name="path">Path of the config file</param>
		/// <param name="emptyIfMissing">If true and the file is missing, assume it is empty</param>
		public static ReadOnlyConfigFile FromXmlFile(string path, bool emptyIfMissing = false)
		{
			var file = new ReadOnlyConfigFile(path, FileFormat.Xml);
			file.Open(emptyIfMissing);
			return file;
		}

		/// <summary>Open and parse an existing configuration file that is only readable</summary>
		/// <param name="path">Path of the config file</param>
		/// <param name="emptyIfMissing">If true and the file is missing, assume it is empty</param>
		/// <remarks>Top-Level items cannot contain an implicit section: they must be all valid JSON objects</remarks>
		public static ReadOnlyConfigFile FromJsonFile(string path, bool emptyIfMissing = false)
		{
			var file = new ReadOnlyConfigFile(path, FileFormat.Json);
			file.Open(emptyIfMissing);
			return file;
		}

		/// <summary>Open and parse an existing configuration file that is only readable</summary>
		/// <param name="path">Path of the config file</param>
		/// <param name="emptyIfMissing">If true and the file is missing, assume it is empty</param>
		public static ReadOnlyConfigFile FromIniFile(string path, bool emptyIfMissing = false)
		{
			var file = new ReadOnlyConfigFile(path, FileFormat.Ini);
			file.Open(emptyIfMissing);
			return file;
		}

		/// <summary>Opens a configuration file with a known format</summary>
		/// <param name="path">Path of the config file</param>
		/// <param name="emptyIfMissing">If true and the file is missing, assume it is empty</param>
		/// <returns>New ConfigFile object</returns>
		public static ReadOnlyConfigFile FromAutoFile(string path, bool emptyIfMissing = false)
		{
			// The extension match ignores case. Unknown extensions and files without one are read
			// as XML.
			var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
			switch (extension)
			{
				case ".xml":
				case ".config":
					return FromXmlFile(path, emptyIfMissing);
				case ".json":
					return FromJsonFile(path, emptyIfMissing);
				case ".ini":
				// ".conf" is INI, while ".config" above is XML.
				case ".conf":
					return FromIniFile(path, emptyIfMissing);
				default:
					// no idea how to parse this, assume it is XML...
					return FromXmlFile(path, emptyIfMissing);
			}
		}

		#endregion

		#region Private Members...

		private string m_path;
		private FileFormat m_format;
		private JsonObject m_items;
		private Exception m_error;

		#endregion

		#region Public Properties...

		public JsonObject Items
		{
			get { return m_items; }
		}

		public string Path
		{
			get { return m_path; }
		}

		public Exception Error
		{
			get { return m_error; }
		}

		public bool IsValid
		{
			get { return m_items != null && m_error == null; }
		}

		public bool IsEmpty
		{
			get { return m_items == null || m_items.Count == 0; }
		}

		#endregion

		#region Public methods...

		/// <summary>
		/// Open the config file on disk and parse it.
		/// </summary>
		/// <param name="emptyIfMissing">If true and the file is missing, assume it is empty</param>
		/// <returns>True if no error occured, false if an error occured. In the later case, ConfigFile.Error should be vailable.</returns>
		public bool Open(bool emptyIfMissing)
		{
			try
			{
				// parsing json build the dynamic structures, so no need to copy
				switch (m_format)
				{
					case FileFormat.Xml:
					{
						m_items = ParseXmlFile(m_path, emptyIfMissing);
						break;
					}
					case FileFormat.Json:
					{
						m_items = ParseJsonFile(m_path, emptyIfMissing);
						break;
					}
					case FileFormat.Ini:
					{
						m_items = ParseIniFile(m_path, emptyIfMissing);
						break;
					}

					// NOTE: we don't support "Auto" anymore, because it is harcoded to the file extension.
					// If we allow users to specify just a simple "Section/Setting" without any format explicitly, we will have to test all different formats until we find one that has a matching section (um.. or use a file extension first), and once enough data is in the cache, we can cache the info of the format so that it can start from there.

					default:
					{
						throw new InvalidOperationException("Unsupported configuration file format");
					}
				}
				// Clears an error left by an earlier call, so reopening a fixed file makes IsValid
				// true again.
				m_error = null;
				return true;
			}
			catch (Exception e)
			{
				m_error = e;
				// Fatal errors are rethrown, but Error is already set.
				if (e.IsFatalError()) throw;
				// After a failure, GetSection and Get return their empty or missing values instead
				// of failing.
				m_items = JsonObject.Empty; //Add a dummy object to avoid NullExceptions everywhere if the user forgot to check the error...
				return false;
			}
		}

		/// <summary>Extracts a subsection from the configuration file object tree</summary>
		/// <param name="name">Name of the subsection "Section.Name"</param>
		/// <returns>JSON Object matching the requested subsection, or an empty if missing</returns>
		public JsonObject GetSection(string name)
		{
			// Every segment must name an object. If any is missing or not an object the result is
			// empty, never null.
			string[] p = name.Split(new char[] { '.' });
			JsonObject curr = m_items;
			for (int i = 0; i < p.Length; i++)
			{
				curr = curr.GetObject(p[i]);
				if (curr == null) return JsonObject.Empty;
			}
			return curr;
		}

		/// <summary>Extracts a single setting from the configuration file, under the specified subsection</summary>
		/// <typeparam name="T">Type of the value that sould be returned. Should be one of: string, int, long, float, double or JSON value types.</typeparam>
		/// <param name="name">Name of the setting "Section.Name"</param>
		/// <param name="missingValue">Value of T that should be returned of the setting is missing from the section (null, 0, int.MinValue, ...)</param>
		/// <returns>Value convert to type T, or missingValue</returns>
		public T Get<T>(string name, T missingValue = default(T))
		{
			// All segments but the last must be objects. The last is read as a value, e.g. "A.B.C"
			// walks objects A then B and converts value C. A name without dots reads a top-level
			// value.
			string[] p = name.Split(new char[] { '.' });
			JsonObject curr = m_items;
			for (int i = 0; i < p.Length - 1; i++)
			{
				curr = curr.GetObject(p[i]);
				if (curr == null) return missingValue;
			}
			return curr.GetValue(p[p.Length - 1]).As<T>(missingValue);
		}

		/// <summary>Tests if the configuration file contains a setting.</summary>
		/// <param name="name">Name of the setting (eg: "Unreal.Engine.DeveloperMode")</param>
		/// <returns>False is the section or the setting are missing, true otherwise</returns>
		public bool Has(string name)
		{
			JsonValue result;
			string[] p = name.Split(new char[] { '.' });
			JsonObject curr = m_items;
			for (int i = 0; i < p.Length - 1; i++)
			{
				curr = curr.GetObject(p[i]);
				if (curr == null) return false;
			}
			// A setting that is present but null counts as absent.
			return curr.TryGetValue(p[p.Length - 1], out result) && !result.IsNull;
		}

		#endregion

		#region Parsing Methods...

		private static Exception FailFileNotFound(string path)
		{
			return new FileNotFoundException("Configuration file not found.", path);
		}

		private static Exception FailFileIsEmpty(string path)
		{
			return new FormatException("Configuration file is empty.");
		}

		private static Exception FailFileIsCorrupted(string path, Exception e)
		{
			return new FormatException("Configuration file is corrupted.", e);
		}

		internal static JsonValue ConvertTextToJsonValue(string txt)
		{
			//note: we only parse the string into JsonValue that can be serialized as simple scalar values: numbers, boolean, null or string
			if (string.IsNullOrWhiteSpace(txt)) return JsonNull.Missing;
			string trimmed = txt.Trim();
			if (string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase)) return JsonBoolean.True;
			if (string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase)) return JsonBoolean.False;
			// Only text starting with a digit or sign is tried as a number, so ".5" or "12abc"
			// stay strings. Integers are tried before doubles so "42" stays a long, while "1.5" or
			// "1,000" (thousands separators are allowed) become doubles. Invariant culture means
			// '.' is always the decimal point.
			if (char.IsDigit(trimmed[0]) || trimmed[0] == '-' || trimmed[0] == '+')
			{
				long n;
				if (long.TryParse(trimmed, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return JsonNumber.Return(n);

				double d;
				if (double.TryParse(trimmed, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return JsonNumber.Return(d);
			}
			// Returns the untrimmed text, so surrounding whitespace is kept in string values.
			return JsonString.Return(txt);
		}

		/// <summary>
		/// Only element children become keys: attributes are ignored and namespace prefixes
		/// dropped. A repeated element name overwrites the earlier one. The element passed in is
		/// not a key itself:
		/// &lt;configuration&gt;&lt;A&gt;&lt;B&gt;1&lt;/B&gt;&lt;/A&gt;&lt;/configuration&gt; gives
		/// "A.B" = 1.
		/// </summary>
		internal static JsonObject ConvertXmlNodeToObject(XmlNode node)
		{
			JsonObject jo = JsonObject.Empty;
			foreach (XmlNode child in node.SelectNodes("*"))
			{
				string name = child.LocalName;
				JsonValue result;
				// An element with any child element becomes a nested object and its own text is
				// ignored. Otherwise its inner text becomes a scalar.
				if (child.HasChildNodes && child.SelectSingleNode("*") != null)
				{
					result = ConvertXmlNodeToObject(child);
				}
				else
				{
					result = ConvertTextToJsonValue(child.InnerText);
				}
				jo[name] = result;
			}
			return jo;
		}

		internal static JsonObject ParseXmlFile(string path, bool emptyIfMissing)
		{
			if (!File.Exists(path))
			{
				if (emptyIfMissing) return JsonObject.Empty;
				throw FailFileNotFound(path);
			}

			XmlDocument doc = new XmlDocument();
			// Keeps loading from fetching any external DTD or entity the file refers to, so
			// parsing reads only the file on disk.
			doc.XmlResolver = null;
			try
			{
				doc.Load(path);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				// Only XML syntax errors become FormatException; I/O and access errors propagate
				// unchanged.
				if (e is XmlException) throw FailFileIsCorrupted(path, e);
				throw;
			}

			XmlElement root = doc.DocumentElement;
			// A document without a root element counts as empty, and emptyIfMissing covers it like
			// a missing file.
			if (root == null)
			{
				if (emptyIfMissing) return JsonObject.Empty;
				throw FailFileIsEmpty(path);
			}

			return ConvertXmlNodeToObject(root);
		}

		internal static JsonObject ParseJsonFile(string path, bool emptyIfMissing)
		{
			if (!File.Exists(path))
			{
				if (emptyIfMissing) return JsonObject.Empty;
				throw FailFileNotFound(path);
			}
			JsonObject jo;
			try
			{
				jo = CrystalJson.ParseObjectFrom(path);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				if (e is JsonSyntaxException) throw FailFileIsCorrupted(path, e);
				throw;
			}

			// A file that parses to null is treated as empty, not as corrupted.
			if (jo == null)
			{
				if (!emptyIfMissing) throw FailFileIsEmpty(path);
				jo = JsonObject.Empty;
			}
			return jo;
		}

		internal static JsonObject AddSectionToObject(JsonObject obj,  System.Collections.Generic.IDictionary<string,string> items)
		{
			foreach(var item in items)
			{ 
				JsonValue value = ConvertTextToJsonValue(item.Value);
				obj[item.Key] = value;
			}
			return obj;
		}

		internal static JsonObject ParseIniFile(string path, bool emptyIfMissing)
		{
			if (!File.Exists(path))
			{
				if (emptyIfMissing) return JsonObject.Empty;
				throw FailFileNotFound(path);
			}

			System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string,string>> items;
			try
			{
				items = Renvolia.Integration.IniFile.LoadFromFile(path);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				if (e is JsonSyntaxException) throw FailFileIsCorrupted(path, e);
				throw;
			}

			// With emptyIfMissing set, an INI file without sections falls through and yields an
			// object with no items.
			if (items.Count == 0)
			{
				if (!emptyIfMissing) throw FailFileIsEmpty(path);
			}

			var jo = JsonObject.Empty;
			foreach(var section in items)
			{
				// Settings outside any section (null, empty or "$" key) are merged at top level. A
				// top-level setting and a section with the same name overwrite each other, last
				// one wins.
				if (string.IsNullOrEmpty(section.Key) || section.Key == "$")
				{ 
					AddSectionToObject(jo, section.Value); //Implicit Top Level section!
				}
				else
				{
					var sectionJo = JsonObject.Empty;
					AddSectionToObject(sectionJo, section.Value); //Explicit Section
					jo[section.Key] = sectionJo;
				}
			}
			return jo;
		}

		#endregion
	}

	/// <summary>Generic Sioux ConfigurationException class</summary>
	[Serializable]
	public class SiouxConfigurationException : System.Configuration.ConfigurationErrorsException
	{
		public SiouxConfigurationException()
			: base("Unexpected Configuration Error")
		{
		}

		public SiouxConfigurationException(string message)
			: base(message)
		{
		}

		public SiouxConfigurationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public SiouxConfigurationException(string message, XmlNode node)
			: base(message, node)
		{
		}

		public SiouxConfigurationException(string message, Exception innerException, string fileName, int line)
			: base(message, innerException, fileName, line)
		{
		}

		/// <summary>
		/// Needed so the [Serializable] exception can be rebuilt when deserialized.
		/// </summary>
		protected SiouxConfigurationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);
		}
	}

}
