/*
 * Seven lowercase data source type identifiers. String == is ordinal and case sensitive, so
 * "CsvFile" does not equal CsvFile.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	public static class DataSourceType
	{
		public const string Virtual = "virtual";
		public const string Formatted = "formatted";
		public const string CsvFile = "csvfile";
		public const string XmlFile = "xmlfile";
		public const string XmlInline = "xmlinline";
		public const string Sql = "sql";
		public const string SqlHierarchical = "sqlhierarchical";
	}
}
