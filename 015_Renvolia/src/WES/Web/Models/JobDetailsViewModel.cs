/*
 * Carries what a job-details view shows: the wanted job by id and in detail, job identifiers with
 * their count, zoom and edit flags, and quota and billing-code display settings.
 */
using System.Collections.Generic;
using Renvolia.WES.Models;

namespace Renvolia.WES.Web.Models
{
	public sealed class JobDetailsViewModel
	{
		public string PriceDisplayMode { get; set; }

		public bool EnableZoom { get; set; }
		public bool EnableEdit { get; set; }

		public int JobsCount { get; set; }

		public string JobIdWanted { get; set; }
		public WesDetailedJob JobWanted { get; set; }

		public IList<string> Jobs { get; set; }

		public bool DisplayQuota { get; set; }
		public WesQuota Quota { get; set; }

		public string BillingCode { get; set; }
		public bool ShowBillingCode { get; set; }
		public bool CanChangeBillingCode { get; set; }
	}
}
