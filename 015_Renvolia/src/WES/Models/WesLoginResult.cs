/*
 * Login response models: a base holding the session, job presence and billing-code settings, and
 * two variants that differ only in the user shape they expose. FromWesLoginResult builds the
 * home-folder variant by copying every base field from a standard result and taking the converted
 * user separately.
 */
using Renvolia;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using System.Collections.Generic;

namespace Renvolia.WES.Models
{
    public class WesLoginResultBase
    {
        public WesLoginResultBase()
        {
        }

        public string SessionId { get; set; }

        public bool HasJobs { get; set; }

        public int JobsCount
        {
            // Reports 1 or 0 from HasJobs rather than an actual count, so readers of JobsCount
            // only learn whether any jobs exist.
            get { return this.HasJobs ? 1 : 0; }
        } // for backward compatibility for webservice and legacy webservice

        public string CustomMessage { get; set; }

        public List<BillingCode> CodeList { get; set; }

        public WesBillingCodeFormat BillingCodeFormat { get; set; }

        public string BillingCodeSelectMode { get; set; }

        public bool BillingCodeMandatory { get; set; }

        public string BillingCode { get; set; }
    }

    public sealed class WesLoginResult : WesLoginResultBase
    {
        public WesLoginResult()
        {
        }

        public WesDetailedUser User { get; set; }
    }

    public sealed class WesLoginResultHomeFolder : WesLoginResultBase
    {
        public static WesLoginResultHomeFolder FromWesLoginResult(WesLoginResult result, WesDetailedUserHomeFolder user)
        {

            // References are copied, not cloned, so CodeList is the same list instance as in
            // result. The original User is dropped in favor of the user argument.
            var wesLoginResultHome = new WesLoginResultHomeFolder {
                SessionId = result.SessionId,
                User = user,
                HasJobs = result.HasJobs,
                CustomMessage = result.CustomMessage,
                CodeList = result.CodeList,
                BillingCodeFormat = result.BillingCodeFormat,
                BillingCodeSelectMode = result.BillingCodeSelectMode,
                BillingCodeMandatory = result.BillingCodeMandatory,
                BillingCode = result.BillingCode,
            };

            return wesLoginResultHome;
        }

        public WesDetailedUserHomeFolder User { get; set; }
    }
}
