/*
 * Carries the current detailed job for a zoom view, with the wanted job id, the list of job ids
 * and its count, a page offset, and edit and quota switches.
 */
using System;
using System.Collections.Generic;
using Renvolia.WES.Models;

namespace Renvolia.WES.Web.Models
{
	public sealed class JobZoomViewModel
	{
		public string PriceDisplayMode { get; set; }

		public string JobIdWanted { get; set; }

		public WesDetailedJob CurrentJob { get; set; }
		public List<string> Jobs { get; set; }
		public Int32 JobCount { get; set; }

		public bool EnableEdit { get; set; }

		public int PageOffset { get; set; }

		public bool DisplayQuota { get; set; }
		public WesQuota Quota { get; set; }
	}
}
