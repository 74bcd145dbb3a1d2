namespace Renvolia.Watchdoc.Export
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Security;
	using System.Text;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization;
	using Renvolia.Tools;
	using Renvolia.Serialization;
	using Renvolia.Tools.Crystal;
	using Renvolia.Security.Cryptography;
	using Renvolia.Data;
	using Renvolia.Authentication;

	/// <summary>Represents a query on the spool database</summary>
	[DebuggerDisplay("Source={m_source}, Format={m_format}")]
	public class ExportQuery
	{
		private ExportSource m_source;
		private ExportFormat m_format;
		private ExportTarget m_target;
		private string m_sort;
		private Token m_token;
		private string m_fileName;

		/// <summary>
		/// After FromXml, values may be string, DateTime, bool, long or null. The string indexer
		/// surfaces only the strings.
		/// </summary>
		private readonly Hashtable m_params = new Hashtable();
		/// <summary>
		/// These defaults mean an unbounded range and all levels. ToXml omits them, and FromXml
		/// restores -1 for a missing Level.
		/// </summary>
		private DateTime m_dateFrom = DateTime.MinValue;
		private DateTime m_dateTo = DateTime.MaxValue;
		private int m_level = -1;

		private string m_sqlQuery;
		private Dictionary<string,object> m_sqlQueryParameters;

		/// <summary>Constructor</summary>
		public ExportQuery()
		{
		}

		/// <summary>Create a query from a xml snippet</summary>
		/// <param name="xml">xml code to use (not null)</param>
		/// <exception cref="ArgumentNullException"><paramref name="xml"/> is null</exception>
		public ExportQuery(string xml)
		{
			Contract.NotNull(xml);
			FromXml(xml);
		}

		/// <summary>Type of data to search</summary>
		public ExportSource Source
		{
			[DebuggerStepThrough]
			get { return m_source; }
			set { m_source = value; }
		}

		/// <summary>Format of the results</summary>
		public ExportFormat Format
		{
			[DebuggerStepThrough]
			get { return m_format; }
			set { m_format = value; }
		}

		/// <summary>Target of the query</summary>
		public ExportTarget Target
		{
			[DebuggerStepThrough]
			get { return m_target; }
			set { m_target = value; }
		}

		/// <summary>Number of levels to include</summary>
		/// <remarks>For Grouped queries: -1 = all levels, 0 = only on level, 1 = 2 levels, etc...
		/// For Flat queries: -1 = get all pages, 0 = one page (with the size, if specified), 1 = two pages (size*2), etc...
		/// If 'Sort' is specified, the 'page' will contains exactly the top N items where N is the page size, nd will allows to retrieve the top X items where X is : (Level + 1) x (Size)</remarks>
		public int Level
		{
			// Example for a sorted flat query: with a page size of 50 and Level 2, up to (2 + 1) x
			// 50 = 150 top items are returned.
			[DebuggerStepThrough]
			get { return m_level; }
			set { m_level = value; }
		}

		/// <summary>Sorting clause</summary>
		public string Sort
		{
			[DebuggerStepThrough]
			get { return m_sort; }
			set { m_sort = value; }
		}

		/// <summary>StartDate</summary>
		public DateTime DateFrom
		{
			[DebuggerStepThrough]
			get { return m_dateFrom; }
			set { m_dateFrom = value; }
		}

		/// <summary>EndDate</summary>
		public DateTime DateTo
		{
			[DebuggerStepThrough]
			get { return m_dateTo; }
			set { m_dateTo = value; }
		}

		/// <summary>Identity of the user performing the query</summary>
		public Token Token
		{
			[DebuggerStepThrough]
			get { return m_token; }
			set { m_token = value; }
		}

		/// <summary>Name of the generated file</summary>
		public string FileName
		{
			[DebuggerStepThrough]
			get { return m_fileName; }
			set { m_fileName = value; }
		}

		/// <summary>Dictionary of parameters</summary>
		public IDictionary Parameters
		{
			get { return m_params; }
		}

		/// <summary>Return the value of a parameters</summary>
		/// <param name="key">Parameter key (not null, not empty)</param>
		public string this[string key]
		{
			get
			{
				// The assert runs only in debug builds. In release, a null key reaches Hashtable,
				// which throws.
				Debug.Assert(key != null);
				string val = m_params[key] as string;
				// A missing key, a null value and a non-string value all read as an empty string.
				return String.IsNullOrEmpty(val) ? String.Empty : val;
			}
			set { m_params[key] = value; }
		}
		
		/// <summary> SQL-injection free unformatted parameterized query </summary>
		public String SQLQuery
		{
			set { m_sqlQuery = value; }
			get { return m_sqlQuery; }
		}

		/// <summary> SQL-injection free unformatted parameters </summary>
		public Dictionary<string, object> SQLQueryParameters
		{
			set { m_sqlQueryParameters = value; }
			get { return m_sqlQueryParameters; }
		}

		/// <summary>Return the value of a parameters</summary>
		/// <param name="key">Parameter key (not null, not empty)</param>
		/// <param name="defaultValue">Default value to use if the key is not present in the parameter dictionary</param>
		public string GetParameter(string key, string defaultValue)
		{
			string val = this[key];
			return String.IsNullOrEmpty(val) ? defaultValue : val;
		}

		/// <summary>Check if a parameter is a member of the query</summary>
		/// <param name="key">Parameter key (not null, not empty)</param>
		public bool Contains(string key)
		{
			// True only for a non-empty string value. A stored date, boolean or integer reports
			// false.
			if (!m_params.ContainsKey(key)) return false;
			string val = m_params[key] as string;
			return !String.IsNullOrEmpty(val);
		}

		/// <summary >To set the <see cref="DateFrom">DateFrom</see> property and the <see cref="DateTo">DateTo</see> property at the same time</summary >
		/// <param name = "dateFrom">Begin date</param >
		/// <param name = "dateTo">End date</param >
		public void SetRange(DateTime dateFrom, DateTime dateTo)
		{
			m_dateFrom = dateFrom;
			m_dateTo = dateTo;
		}

		/// <summary >To set the <see cref="DateFrom">DateFrom</see> property and the <see cref="DateTo">DateTo</see> property at the same time</summary >
		/// <param name = "dateFrom">Begin date</param >
		/// <param name = "dateTo">End date</param >
		public void SetRange(string dateFrom, string dateTo)
		{
			// An empty or unparseable start falls back to DateTime.MinValue, and an end to
			// DateTime.MaxValue, before Time0000 and Time2359 are applied.
			m_dateFrom = StringConverters.ParseDateTime(dateFrom, DateTime.MinValue).Time0000();
			m_dateTo = StringConverters.ParseDateTime(dateTo, DateTime.MaxValue).Time2359();
		}

		/// <summary>Serialize into xml</summary>
		public string ToXml()
		{

			if (m_token != null)
			{
				// A query carrying an identity is refused, so no token is ever written to the XML.
				throw new InvalidOperationException("Cannot serialize query having a Token");
			}

			var w = new CrystalXmlWriter("ExportQuery", "", "http://www.renvolia.example/XML/Watchdoc/1.1");

			StringBuilder sb = w.OpenResponse(null);
			w.WriteTextNode(sb, "Source", m_source.ToString(), 1);
			w.WriteTextNode(sb, "Format", m_format.ToString(), 1);
			w.WriteTextNode(sb, "Target", m_target.ToString(), 1);
			// MinValue and MaxValue stand for an open bound and are left out.
			if ((m_dateFrom != DateTime.MinValue) && (m_dateFrom != DateTime.MaxValue)) w.WriteTextNode(sb, "DateFrom", m_dateFrom, 1);
			if ((m_dateTo != DateTime.MinValue) && (m_dateTo != DateTime.MaxValue)) w.WriteTextNode(sb, "DateTo", m_dateTo, 1);
			if (!String.IsNullOrEmpty(m_sort)) w.WriteTextNode(sb, "Sort", m_sort, 1);
			if (m_level != -1) w.WriteTextNode(sb, "Level", m_level, 1);
			if ((m_params != null) && (m_params.Count > 0)) w.WriteDictionary(sb, "Params", m_params, 1);
			if (!String.IsNullOrEmpty(m_fileName)) w.WriteTextNode(sb, "FileName", m_fileName, 1);

			if (!String.IsNullOrEmpty(m_sqlQuery))
			{
				w.WriteTextNode(sb, "SQLQuery", m_sqlQuery, 1);
			}
			if ((m_sqlQueryParameters != null) && (m_sqlQueryParameters.Count > 0))
			{
				w.Write(sb,"<SQLQueryParameters>",1);
				foreach (var pair in m_sqlQueryParameters)
				{
					// Keys and values are escaped to stay valid attribute text. Values are written
					// via Convert.ToString, so they reload as strings.
					w.Write(sb, $"<SQLQueryParameter key=\"{SecurityElement.Escape(pair.Key)}\" value=\"{SecurityElement.Escape(Convert.ToString(pair.Value))}\"/>", 2);
				}
				w.Write(sb, "</SQLQueryParameters>", 1);
			}
			return w.CloseResponse(sb);
		}

		/// <summary>Deserialize from xml</summary>
		public void FromXml(string xml)
		{
			var xdoc = new XmlDocument();
			xdoc.LoadXml(xml);
			var root = xdoc.DocumentElement;
			if ((root == null) || (root.Name != "ExportQuery")) throw new ArgumentException("Expected root node 'ExportQuery' not found", "xml");
			m_source = (ExportSource) Enum.Parse(typeof(ExportSource), root.GetTag("Source", "Invalid"), true);
			m_format = (ExportFormat) Enum.Parse(typeof(ExportFormat), root.GetTag("Format", "Invalid"), true);
			m_target = (ExportTarget) Enum.Parse(typeof(ExportTarget), root.GetTag("Target", "Invalid"), true);
			m_sqlQuery = root.GetTag("SQLQuery");
			XmlNode nodeParameters = root["SQLQueryParameters"];
			if(nodeParameters!=null)
			{
				m_sqlQueryParameters = new Dictionary<string,object>();
				foreach (XmlNode node in nodeParameters.ChildNodes)
				{
					// Keys are lower-cased on load. Two keys equal except for case make
					// Dictionary.Add throw ArgumentException.
					m_sqlQueryParameters.Add(node.GetAttribute("key","").ToLowerInvariant(),node.GetAttribute("value"));
				}
			}
			KTL.Date2FromTo(root.GetTag("DateFrom"), root.GetTag("DateTo"), DateTime.Now, true, out m_dateFrom, out m_dateTo);
			m_sort = root.GetTag("Sort");
			m_level = (int) root.GetTagLong("Level", -1);
			// Cleared so entries from a previous load do not survive.
			m_params.Clear();
			XmlNode nodeParams = root["Params"];
			if (nodeParams != null)
			{
				// Analyse spécifique pour les dictionnaires : attribut 't' = type de la valeur
				// - <s> : string
				// - <d> : dateTime
				// - <b> : boolean
				// - <i> : int
				// - non mentionné : valeur nulle

				foreach (XmlNode child in nodeParams.ChildNodes)
				{
					// Whitespace, comments and other non-element children are ignored.
					if (child.NodeType == XmlNodeType.Element)
					{
						var key = child.Name;
						var type = child.GetAttribute("t");

						if (type == null)
						{
							// An element without 't' is kept with a null value, for which Contains
							// reports false.
							m_params[key] = null;
						}
						else
						{
							switch (type)
							{
								case "s":
									m_params[key] = child.InnerText; break;
								case "d":
									m_params[key] = StringConverters.ParseDateTime(child.InnerText); break;
								case "b":
									m_params[key] = StringConverters.ToBoolean(child.InnerText); break;
								case "i":
									m_params[key] = StringConverters.ToInt64(child.InnerText); break;
								default:
									// An unknown type code aborts the load, leaving the fields
									// already read in this call replaced.
									throw new InvalidOperationException("The 'Params' dictionary contains an item with invalid type '" + type + "'");
							}
						}

					}
				}
			}
			m_fileName = root.GetTag("FileName");
			// A loaded query never carries an identity. The caller must set Token before running
			// it.
			m_token = null;
		}

	}

}
