/*
 * Turns a language pack's WML text files into the pack's properties and dictionary entries, and
 * provides helpers the pack uses afterwards. CompileMetaData reads only the leading @ properties
 * of the main and override files. ParseWmlFromFile passes both files to WmlParser, which fills the
 * pack's WmlDictionary, and then applies deferred properties. The pack's Load then calls
 * MergeWithParent to fill missing keys from a parent pack, and ExpandVariables to substitute
 * variables. GetChildOrCreate and AddNodeToWmlTree build the XML form of the dictionary, with one
 * element per separator-delimited path segment.
 */
namespace Renvolia.Globalization.Wml
{
	using System.Linq;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;
	using Renvolia.Text;
	using Renvolia.Tools;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using Renvolia.Diagnostics;

	public class WmlCompiler : IDisposable
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new SiouxSink("WML", nameof(WmlCompiler));

		/// <summary>
		/// Set to null by Dispose; CompileMetaData and ParseWmlFromFile check it first and throw
		/// ObjectDisposedException.
		/// </summary>
		private WmlLanguagePack m_pack;

		/// <summary>
		/// May be null, in which case ExpandVariables changes nothing. ParseOemVariablesFromFile
		/// replaces whatever the constructor stored.
		/// </summary>
		public Dictionary<string, string> Variables { get; private set; }

		public WmlCompiler(WmlLanguagePack pack, Dictionary<string, string> variables = null)
		{
			Contract.NotNull(pack, nameof(pack));
			m_pack = pack;
			Variables = variables;
		}

		public void Dispose()
		{
			m_pack = null;
		}

		public bool CompileMetaData()
		{
			if (m_pack == null) throw new ObjectDisposedException(this.GetType().Name);

			if (String.IsNullOrEmpty(m_pack.Path))
			{
				throw new InvalidOperationException("The languagePack path cannot be null or empty!");
			}
			if (!File.Exists(m_pack.Path))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"The WML file '{m_pack.Path}' was not found!");
				}
				throw new FileNotFoundException($"The WML file '{m_pack.Path}' does not exist or can't be found!");
			}
			// Refreshes LastModifiedUtc and ETag from the files' timestamps before any property is
			// read.
			m_pack.UpdateMetadata();

			// First fetch all the props from the wml file then from the override
			using (var sr = new StreamReader(m_pack.Path, Encoding.UTF8))
			{
				string line;
				int lineNumber = 0;
				// Only the first unparsable line of each file is logged; later ones are skipped
				// silently.
				bool warned = false;
				while ((line = sr.ReadLine()) != null)
				{
					lineNumber++;
					if (line.Length == 0 || line.StartsWith("#")) continue; // skip blank lines / comments

					string key, value;
					if (!WmlParser.SplitToken(line, out key, out value))
					{
						if (!warned)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"The WML file '{this.m_pack.Path}' on line #{lineNumber:N0} containing: '{line}' cannot be parsed, please check the format, the line is skipped");
							}
							warned = true;
						}
						continue;
					}

					// @ properties must come first: the first valid non-@ key ends the scan, so
					// properties written after any entry are not read here.
					if (!key.StartsWith("@", StringComparison.Ordinal)) break; // not a @PROPERTY

					// store the property with the pack
					m_pack.ParseProperties(key, value);
				}
			}
			// The override file is optional. Its properties are applied after the main file's, so
			// a repeated @CODE or @NAME overwrites the main value, while each @REPLACE line adds
			// another rule.
			if (File.Exists(m_pack.OverridePath))
			{
				using (var sr = new StreamReader(m_pack.OverridePath, Encoding.UTF8))
				{
					string line;
					int lineNumber = 0;
					bool warned = false;
					while ((line = sr.ReadLine()) != null)
					{
						lineNumber++;
						if (line.Length == 0 || line.StartsWith("#")) continue; // skip blank lines / comments

						string key, value;
						if (!WmlParser.SplitToken(line, out key, out value))
						{
							if (!warned)
							{
								if (Sioux.IsWarning)
								{
									Sioux.Warning($"The WML file '{this.m_pack.OverridePath}' on line #{lineNumber:N0} containing: '{line}' cannot be parsed, please check the format, the line is skipped");
								}
								warned = true;
							}
							continue;
						}

						if (!key.StartsWith("@", StringComparison.Ordinal)) break; // not a @PROPERTY

						// store the property with the pack
						m_pack.ParseProperties(key, value);
					}
				}
			}
			return true;
		}

		public void ParseWmlFromFile()
		{
			if (m_pack == null) throw new ObjectDisposedException(this.GetType().Name);

			if (String.IsNullOrEmpty(m_pack.Path))
			{
				throw new InvalidOperationException("The languagePack path cannot be null or empty!");
			}
			if (!File.Exists(m_pack.Path))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"The WML file '{m_pack.Path}' was not found !");
				}
				throw new FileNotFoundException($"The WML file '{m_pack.Path}' does not exist or cannot be found!");
			}

			// When an OEM file is named, it must exist; its entries become the compiler's
			// Variables, discarding any set through the constructor.
			if (!String.IsNullOrEmpty(m_pack.OemPath))
			{
				if (!File.Exists(m_pack.OemPath))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"The OEM WML file '{m_pack.OemPath}' was not found !");
					}
					throw new FileNotFoundException($"The WML file '{m_pack.OemPath}' does not exist or cannot be found!");
				}
				ParseOemVariablesFromFile();
			}

			// The parsers put values here that must wait until every line is read. One dictionary
			// is shared by both parses so that both files contribute.
			var deferredProperties = new Dictionary<string, List<string>>(StringComparer.Ordinal);

			// First fetch all the props from the wml file then from the override
			using (var sr = new StreamReader(m_pack.Path, Encoding.UTF8))
			{
				var parser = new WmlParser(sr, m_pack.Path, m_pack.WmlDictionary, deferredProperties);
				parser.ParseAllLines();
			}
			if (File.Exists(m_pack.OverridePath))
			{
				using (var sr = new StreamReader(m_pack.OverridePath, Encoding.UTF8))
				{
					var parser = new WmlParser(sr, m_pack.Path, m_pack.WmlDictionary, deferredProperties);
					parser.ParseAllLines();
				}
			}
			// Deferred values go through ParseProperties key by key, in the dictionary's
			// enumeration order, and per key in the order they were collected.
			foreach (KeyValuePair<string, List<string>> kv in deferredProperties)
			{
				foreach(string value in kv.Value)
				{
					m_pack.ParseProperties(kv.Key, value);
				}
			}
		}

		public static void MergeWithParent(Dictionary<string, string> wmlDictionary, Dictionary<string, string> parent, bool copy, RegexChain keywords)
		{
			foreach (var kv in parent)
			{
				// Merge only the undefined keys from the parent recursively
				if (!wmlDictionary.ContainsKey(kv.Key))
				{
					// Unless copy is set, inherited text is wrapped in slashes, e.g. the parent
					// value Save becomes /Save/.
					string value = copy ? kv.Value : "/" + kv.Value + "/";
					if (keywords != null)
					{ // Replace tokens beetween the two languages
						// The match is searched in the parent's raw value, but every occurrence of
						// the matched text is replaced in the possibly wrapped value.
						RegexChainMatch match = keywords.Find(kv.Value);
						if (match.IsMatch)
						{ // Double match or not
							value = value.Replace(match.Value, match.Parameter);
						}
					}
					wmlDictionary[kv.Key] = value;
				}
			}
		}

		public void ExpandVariables(Dictionary<string, string> wmlDictionary)
		{
			if (Variables?.Count > 0)
			{
				// ToList takes a snapshot so entries can be reassigned during the loop.
				foreach (var kv in wmlDictionary.ToList())
				{
					string v = kv.Value;
					// Variables are applied in sequence, so text inserted by one replacement can
					// be replaced again by a later variable.
					foreach (var var in Variables)
					{
						v = v.Replace(var.Key, var.Value);
					}
					// String.Replace returns the same instance when nothing matched, so unchanged
					// entries are not written back.
					if (ReferenceEquals(v, kv.Value)) continue;
					wmlDictionary[kv.Key] = v;
				}
			}
		}

		public void ParseOemVariablesFromFile()
		{
			// Uses the same WmlParser as the main files, with no deferred-property collection; the
			// parsed keys and values of the OEM file become the variables and their replacements.
			Variables = new Dictionary<string, string>(StringComparer.Ordinal);
			using (var sr = new StreamReader(m_pack.OemPath, Encoding.UTF8))
			{
				var parser = new WmlParser(sr, m_pack.OemPath, Variables, null);
				parser.ParseAllLines();
			}
		}

		internal static XmlNode GetChildOrCreate(XmlNode node, string name, out bool created)
		{
			// A segment like item[42] is split into the element name item and the id 42, and is
			// matched on its id attribute. Without brackets, the first child element with that
			// name is taken.
			int p = name.IndexOf('[');
			string id = null;
			if (p >= 0)
			{
				id = name.Substring(p + 1, name.Length - p - 2);
				name = name.Substring(0, p);
			}
			// XPathEncoder encodes the id as an XPath literal so it can sit inside the predicate.
			var child = !String.IsNullOrWhiteSpace(id) ? node.SelectSingleNode(name + "[@id=" + XPathEncoder.EncodeLiteral(id) + "]") : node[name];
			if (child == null)
			{
				created = true;
				// A missing element is created in the owner document, appended as the last child,
				// and given the id attribute when one was present.
				child = node.AppendChild(node.OwnerDocument.CreateElement(name));
				if (!String.IsNullOrEmpty(id))
				{
					KTL.SetAttribute(child, "id", id);
				}
			}
			else
			{
				created = false;
			}
			return child;
		}


		internal static XmlNode AddNodeToWmlTree(XmlNode root, string xpath, string value, char separator)
		{
			XmlNode node = root;
			int p = 0;
			int s;
			// Each segment before a separator is found or created in turn, e.g. menu.file.open
			// with '.' visits menu, then file, then open.
			while ((s = xpath.IndexOf(separator, p)) >= 0)
			{
				var name = xpath.Substring(p, s - p);
				bool r;
				node = GetChildOrCreate(node, name, out r);
				p = s + 1;
			}
			// The last segment has no trailing separator and is handled here; a path ending in the
			// separator stops at the previous element.
			if (p < xpath.Length)
			{
				var name = xpath.Substring(p);
				bool r;
				node = GetChildOrCreate(node, name, out r);
			}
			// Existing content of the target element is cleared, so the value becomes its only
			// text.
			if (node.ChildNodes.Count > 0)
			{
				node.InnerXml = String.Empty;
			}
			node.AppendChild(root.OwnerDocument.CreateTextNode(value));
			return node;
		}
	}
}
