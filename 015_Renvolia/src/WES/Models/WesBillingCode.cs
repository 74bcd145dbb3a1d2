/*
 * Data shapes for billing codes: a list of codes with a selection mode and a mandatory flag, plus
 * a format object holding size bounds, a text format and a pattern.
 */
using System.Collections.Generic;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;

namespace Renvolia.WES.Models
{
	public sealed class WesBillingCodeFormat
	{

		public WesBillingCodeFormat()
		{
		}

		public int MinSize { get; set; }

		public int MaxSize { get; set; }

		public FormattedDataSource.TextFormat Format { get; set; }

		public string Regex { get; set; }
	}

	public sealed class WesBillingCode
	{

		public WesBillingCode()
		{
		}

		public List<BillingCode> CodeList { get; set; }

		public WesBillingCodeFormat BillingCodeFormat { get; set; }

		public BillingCodeSelectionMode BillingCodeSelectMode { get; set; }

		public bool BillingCodeMandatory { get; set; }
	}
}
