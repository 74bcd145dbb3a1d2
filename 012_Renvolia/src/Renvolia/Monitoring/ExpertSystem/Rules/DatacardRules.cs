/*
 * Supplies one Datacard rule that reads a serial number over SNMP, trims and cleans it, and
 * reports it. It reports invalid when the OID gives no data or only blank text.
 */
using System.Collections.Generic;
// ReSharper disable UseNullPropagation

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
    using Renvolia.ExpertSystem;

    public sealed class DatacardRules : IMonitoringRuleSet
    {
        public string RuleSetName => "Datacard";

        public IEnumerable<MonitoringRule> GetRules()
        {
            // Applies only once result_vendor equals datacard, with the same reliability of 0.9 as
            // the Canon serial rule.
            yield return new MonitoringRule
            {
                Id = "GetDatacardSerial",
                Key = "result_serial",
                Prerequisites = Prerequisite.EqualTo("result_vendor", "datacard", true),
                Reliability = 0.9,
                Execution = async (param, ctx, ct) =>
                {
                    var targetOid = KnownOids.DataCard.Serial;
                    var data = await ctx.Snmp.GetFirstChild(targetOid, ct);
                    if (data != null)
                    {
                        var serial = data.GetTrimmedString();
                        // A whitespace-only reply trims to empty and is reported as invalid.
                        if (string.IsNullOrEmpty(serial))
                        {
                            return DetectedValue.Invalid;
                        }

                        return DetectedValue.MakePrettyGoodValue(serial.CleanupSerialNumber());
                    }

                    // No reply at all from the serial OID.
                    return DetectedValue.Invalid;
                }
            };
        }
    }
}
