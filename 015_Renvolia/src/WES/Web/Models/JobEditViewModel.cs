/*
 * Carries one detailed job for editing, with a list of cost values, the price display mode, a zoom
 * flag and an optional quota.
 */
using System.Collections.Generic;
using Renvolia.WES.Models;

namespace Renvolia.WES.Web.Models
{
	public sealed class JobEditViewModel
	{
		public string PriceDisplayMode { get; set; }

		public bool EnableZoom { get; set; }

		public List<double> CostList { get; set; }

		public WesDetailedJob Job { get; set; }

		public bool DisplayQuota { get; set; }
		public WesQuota Quota { get; set; }
	}
}
