namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	using System;
	using System.Collections.Generic;
	using System.Xml;

	using Renvolia.Diagnostics.Contracts;

	/// <summary>
	/// Provides data for a flat file Billing Field
	/// </summary>
	public class XmlFileDataSource : FlatFileDataSource
	{

		/// <summary>
		/// Creates a new 'xmlfile' source
		/// </summary>
		public XmlFileDataSource(DataSourceManager manager, string xpath)
			:this(manager, xpath, "xmlfile")
		{}

		protected XmlFileDataSource(DataSourceManager manager, string xpath, string type)
			: base(manager, xpath, type)
		{}

		public override SourceType SourceType
		{
			get { return SourceType.Xml; }
		}

		protected virtual bool TryParseNode(XmlNode node, out string value, out string label)
		{
			string attr = Tools.KTL.GetAttribute(node, "value", null);
			string text = node.InnerText;
			if (string.IsNullOrEmpty(attr))
			{ // no @value, either there is #text, or we skip it
				if (string.IsNullOrEmpty(text))
				{ // empty node : skip
					value = label = null;
					return false;
				}

				// only the #text is defined
				value = label = text;

			}
			else if (string.IsNullOrEmpty(text))
			{ // only the @value is defined
				value = label = attr;
			}
			else
			{ // both @value and #text are defined
				value = attr;
				label = text;
			}
			return true;
		}

		protected virtual XmlNodeList LoadNodesIntoMemory()
		{
			if (string.IsNullOrEmpty(m_filePath))
			{ // no valid path
				throw new InvalidOperationException("No valid repository path defined");
			}

			// get all the valid values (in the order they appear in the file)
			var doc = new XmlDocument();
			// With no resolver, the load never fetches external DTDs or entities named in the
			// file.
			doc.XmlResolver = null;
			doc.Load(m_filePath);
			return doc.SelectNodes("/source/codes/code");
		}

		protected override Dictionary<string, string> LoadRepositoryInMemory()
		{
			var nodes = LoadNodesIntoMemory();
			var res = new Dictionary<string, string>(nodes.Count);

			foreach (XmlNode node in nodes)
			{
				string value, label;
				if (TryParseNode(node, out value, out label))
				{
					// A later node with the same value overwrites the earlier label, so the last
					// duplicate wins and no exception is raised.
					res[value] = label;
				}
			}

			return res;
		}
	}
}
