using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia.Collections;
using Renvolia.Serialization;

namespace Renvolia.WES.Models
{
	/// <summary>Represents the results of an unblocking request</summary>
	[DebuggerDisplay("HasErrors={" + nameof(HasErrors) + "}, Jobs={" + nameof(TotalJobsCount) + "}, Pages={" + nameof(TotalPages) + "}")]
	public class WesUnblockResult
    {

        /// <summary>True if a transaction error occured</summary>
        public bool HasErrors { get; set; }

        /// <summary>Error code describing the transaction error (if any)</summary>
        public string ErrorCode { get; set; }

        /// <summary>Error message describing the transaction error (if any)</summary>
        public string ErrorMessage { get; set; }

        /// <summary>Total number of jobs selected for unblock procedure</summary>
        public int TotalJobsCount { get; set; }

        /// <summary>Total number of pages selected for unblock procedure</summary>
        public int TotalPages { get; set; }

        /// <summary>Cost of the selected jobs</summary>
        public double? TotalCost { get; set; }

        /// <summary>Result of payment transaction (it has a value different from OK only in case of payment failure)</summary>
        public Payment.Pmv.TransactionErrorCode PaymentResult { get; set; }

        /// <summary>Total number of unblocked pages</summary>
        public int UnblockedPages { get; set; }

        /// <summary>Cost of the unblocked jobs</summary>
        public double? UnblockedCost { get; set; }

        /// <summary>Unblocked Job List</summary>
        public IList<WesJob> UnblockedJobs { get; set; }

        /// <summary>Jobs that failed to be unblocked</summary>
        public IList<WesJob> FailedJobs { get; set; }

        /// <summary>Matches job ids requested in unblocking, to job ids of created jobs</summary>
        /// <remarks>The key contains the Id requested when unblocking, the corresponding value is the id of the corresponding job (created by this unblocking procedure). If the id was NOT matched, it is not loaded into this map (check for key before accessing value).</remarks>
        public Dictionary<int, string> IdsMatching { get; set; }

        public WesQuota Quota { get; set; }

        /// <summary>
        /// Builds the result from a server report. UnblockedJobs and FailedJobs are not set here
        /// and stay null. A zero TotalCost or UnblockedCost becomes null, so "no cost" and "cost of
        /// 0" read the same.
        /// </summary>
        public static WesUnblockResult FromUnblockingReport(UnblockingReport report, WesQuota quota)
        {
            return new WesUnblockResult
            {
                Quota = quota,
                HasErrors = report.HasErrors,
                ErrorCode = report.ErrorCode,
                ErrorMessage = report.ErrorMessage,
                TotalJobsCount = report.TotalJobsCount,
                TotalPages = report.TotalPages,
                TotalCost = report.TotalCost == 0.0 ? null : report.TotalCost,
                PaymentResult = report.PaymentResult,
                UnblockedPages = report.UnblockedPages,
                UnblockedCost = report.UnblockedCost == 0.0 ? null : report.UnblockedCost,
                IdsMatching = report.JobIdMatching?
                                        .Select(kvp => KeyValuePair.Create(kvp.Key.ToInt32(-1), kvp.Value))
                                        .Where(kvp => kvp.Key > 0)
                                        .ToDictionary()
            };
        }
	}

	public class WesUnblockResultV3 : WesUnblockResult
	{
		/// <summary>
		/// Copies the base properties listed below. The job lists and IdsMatching are assigned by
		/// reference, so both objects share the same collections.
		/// </summary>
		public WesUnblockResultV3(WesUnblockResult result)
		{
			HasErrors = result.HasErrors;
			ErrorCode = result.ErrorCode;
			ErrorMessage = result.ErrorMessage;
			TotalJobsCount = result.TotalJobsCount;
			TotalPages = result.TotalPages;
			TotalCost = result.TotalCost;
			PaymentResult = result.PaymentResult;
			UnblockedPages = result.UnblockedPages;
			UnblockedCost = result.UnblockedCost;
			UnblockedJobs = result.UnblockedJobs;
			FailedJobs = result.FailedJobs;
			IdsMatching = result.IdsMatching;
			Quota = result.Quota;
		}

		public IList<string> UnblockedJobIds { get; set; }

		public IList<string> FailedJobIds { get; set; }

		public string SessionId { get; set; }

		/// <summary>
		/// Empty id lists become null. A non-empty list is the report's own list, so the prefixing
		/// below also changes the ids held by the report.
		/// </summary>
		public new static WesUnblockResultV3 FromUnblockingReport(UnblockingReport report, WesQuota quota)
		{
			var result = WesUnblockResult.FromUnblockingReport(report, quota);
			var resultV3 = new WesUnblockResultV3(result)
			{
				UnblockedJobIds = report.UnblockedJobIds != null && report.UnblockedJobIds.Count > 0 ? report.UnblockedJobIds : null,
				FailedJobIds = report.FailedJobIds != null && report.FailedJobIds.Count > 0 ? report.FailedJobIds : null
			};

			if (resultV3.UnblockedJobIds != null)
			{
				for (var i = 0; i < resultV3.UnblockedJobIds.Count; i++)
				{
					var id = resultV3.UnblockedJobIds[i];
					// An id with no colon gets one in front ("42" becomes ":42"). Ids that already
					// contain a colon anywhere, and null entries, are left alone, so running this
					// twice changes nothing more.
					if (id != null && !id.Contains(":"))
					{
						resultV3.UnblockedJobIds[i] = ":" + id;
					}
				}
			}

			if (resultV3.FailedJobIds != null)
			{
				for (var i = 0; i < resultV3.FailedJobIds.Count; i++)
				{
					var id = resultV3.FailedJobIds[i];
					if (id != null && !id.Contains(":"))
					{
						resultV3.FailedJobIds[i] = ":" + id;
					}
				}
			}

			return resultV3;
		}
	}
}
