/*
 * Two enums for the data sources: ValidationError, whose None is 0 and so the default value, and
 * SourceType, whose members take 0 to 5 in order.
 */
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	using System.Data.Common;
	using Renvolia.Watchdoc.HAL;

	public enum ValidationError
	{
		None = 0,
		Missing,
		NotMine,
		TooSmall,
		TooLong,
		InvalidFormat,
		NotFound,
		NotAllowed,
		NotSelectable,
	}

	public enum SourceType
	{
		Virtual,
		SqlFlat,
		SqlHierarchical,
		Formatted,
		Xml,
		CsvFile
	}
}
