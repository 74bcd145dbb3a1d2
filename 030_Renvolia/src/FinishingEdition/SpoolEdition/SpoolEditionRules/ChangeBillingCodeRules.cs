/*
 * Defines a single spool-edition rule that writes the job's billing code into the PJL XCPT
 * job-account-id element. The rule becomes eligible when any one of three offset facts exists. At
 * run time it prefers rewriting an existing account-id line; otherwise it inserts a new line at
 * the save-disposition start or, failing that, at the template attribute end. It yields an invalid
 * value when no billing code is set or when none of the offsets is positive.
 */
using Renvolia.ExpertSystem;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;
using System.Collections.Generic;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
    public static class ChangeBillingCodeRules
    {
        public static List<SpoolEditionRule> GetRules()
        {
            var ret = new List<SpoolEditionRule>();

            ret.Add(new SpoolEditionRule()
            {
                Id = "XcptJobAccountId",
                Key = "XcptJobAccountId",
                Prerequisites = Prerequisite.Or(Prerequisite.Exists("fact.XCPTJOBACCOUNTID", false),
                                                Prerequisite.Exists("fact.XCPTJOB-SAVE-DISPOSITIONSTART", false),
                                                Prerequisite.Exists("fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND", false)),
                Reliability = 1.0,
                Execution = (param, spool) =>
                {
                    var billingCode = param.Get<string>("spooledition.billingcode");
                    // A null or empty billing code makes the rule invalid before any offset is
                    // examined.
                    if (string.IsNullOrEmpty(billingCode))
                        return DetectedValue.Invalid;

                    var accountId = param.Get<long?>("fact.XCPTJOBACCOUNTID");
                    var dispositionStart = param.Get<long?>("fact.XCPTJOB-SAVE-DISPOSITIONSTART");
                    var templateAttributeEnd = param.Get<long?>("fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND");

                    // The new line is built up front, but only the two insertion branches use it;
                    // the rewrite branch passes the bare billing code instead.
                    var newLine = string.Format("@PJL XCPT \t\t<job-account-id syntax=\"name\" xml:space=\"preserve\">{0}</job-account-id>", billingCode);
                    SpoolEditionParams editionParams;
                    // Offsets are tried in a fixed order, and a value of zero or less counts as
                    // absent, so with an account-id offset of 0 and a disposition start of 1200
                    // the line is inserted at 1200.
                    if (accountId.HasValue && accountId.Value > 0)
                    {
                        //Rewrite the account id
                        editionParams = SpoolEditionRule.EditXcptValueOnLine(spool, accountId.Value, billingCode, System.Text.Encoding.UTF8);
                    }
                    else if (dispositionStart.HasValue && dispositionStart.Value > 0)
                    {
                        editionParams = SpoolEditionRule.GenerateAddLine(spool, dispositionStart.Value, newLine, null);
                    }
                    else if (templateAttributeEnd.HasValue && templateAttributeEnd.Value > 0)
                    {
                        editionParams = SpoolEditionRule.GenerateAddLine(spool, templateAttributeEnd.Value, newLine, null);
                    }
                    else
                    {
                        return DetectedValue.Invalid;
                    }
                    // The chosen edition is returned through MakeSureValue, unlike the invalid
                    // results above.
                    return DetectedValue.MakeSureValue(editionParams);
                }

            });

            return ret;
        }
    }
}
