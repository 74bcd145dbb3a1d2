/*
 * Three data source kinds; FreeText, listed first, is the zero default.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	public enum DataSourceKind
	{
		FreeText,
		List,
		Hierarchical,
	}
}
