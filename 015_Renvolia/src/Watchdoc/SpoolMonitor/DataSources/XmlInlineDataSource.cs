using System.Xml;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	/// <summary>
	/// Provides data for a flat file Billing Field
	/// </summary>
	public class XmlInlineDataSource : XmlFileDataSource
	{

		/// <summary>
		/// Creates a new 'xmlinline' source
		/// </summary>
		public XmlInlineDataSource(DataSourceManager manager, string xpath)
			:base(manager, xpath, "xmlinline")
		{}

		/// <summary>
		/// Reads codes from the source's own configuration node instead of a file, so no file path
		/// is needed.
		/// </summary>
		protected override XmlNodeList LoadNodesIntoMemory()
		{
			// get all the valid values (in the order they appear in the file)
			return m_config.SelectNodes("repository/codes/code");
		}
	}
}
