/*
 * Carries the jobs list view: the detailed jobs and their count, an all-checked flag, the price
 * display mode, and quota and billing-code settings.
 */
using System.Collections.Generic;
using Renvolia.WES.Models;

namespace Renvolia.WES.Web.Models
{
	public sealed class JobsViewModel
	{
		public bool AllDocsChecked { get; set; }

		public string PriceDisplayMode { get; set; }
		
		public int JobsCount { get; set; }
		
		public IList<WesDetailedJob> Jobs { get; set; }
		
		public bool DisplayQuota { get; set; }
		public WesQuota Quota { get; set; }

		public string BillingCode { get; set; }
		public bool CanChangeBillingCode { get; set; }
		public bool ShowBillingCode { get; set; }
	}
}
