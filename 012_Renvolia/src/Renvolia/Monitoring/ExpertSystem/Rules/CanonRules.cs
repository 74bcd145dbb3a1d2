/*
 * Builds the Canon rules that the expert system evaluates. Each rule stores a value under its key,
 * and other rules wait on those keys through their prerequisites. A capabilities rule collects six
 * flags from earlier results, may raise the MFP and scan flags from one SNMP reading, and stores
 * them all as one JSON object. Four small rules then copy single flags out of that object into
 * result keys. Other rules read the serial, model and firmware over SNMP. Two counter rules first
 * walk a counter table and then turn those rows, or the Print MIB life count as a fallback, into
 * the counter list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Devices;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Canon.Counters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Canon.Custom;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
// ReSharper disable UseNullPropagation

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
    using Renvolia.ExpertSystem;

    /// <summary>
    /// Rule set named Canon. GetRules is an iterator, so each enumeration runs it again and builds
    /// new rule objects.
    /// </summary>
    sealed class CanonRules : IMonitoringRuleSet
    {

        public string RuleSetName => "Canon";

        public IEnumerable<MonitoringRule> GetRules()
        {

            // Merges the six capability flags from other rules into one object under a temporary
            // key. Its prerequisites require the OEM to be canon and wait for all six flag keys.
            MonitoringRule canonCapabilities = new()
            {
                Id = "GetCanonCapabilities",
                Key = "temp.canon.capabilities",
                Prerequisites = Prerequisite.And(Prerequisite.EqualTo("result_oem", "canon", true),
                                 Prerequisite.Completed("temp_result_is_mfp", false),
                                 Prerequisite.Completed("temp_result_is_color_capable", false),
                                 Prerequisite.Completed("temp_result_is_duplex_capable", false),
                                 Prerequisite.Completed("temp_result_is_large_capable", false),
                                 Prerequisite.Completed("temp_result_is_scan_capable", false),
                                 Prerequisite.Completed("temp_result_is_fax_capable", false)),
                Reliability = 0.8,
                Execution = async (param, ctx, ct) =>
                {
                    // A flag is null when the earlier rule gave no value. The check below treats
                    // null as unknown, and the defaults at the end treat it as false.
                    var isMfp = param.Get<bool?>("temp_result_is_mfp");
                    var isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
                    var isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");
                    var isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");
                    var isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
                    var isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");
                    //These are using the maxCapability.
                    //LargeCapability is found in KonicaMinolta.
                    if (!isMfp.HasValue || !isMfp.Value || !isScanCapable.HasValue || !isScanCapable.Value)
                    {
                        // The SNMP probe is skipped only when the device is already known to be
                        // both MFP and scan capable. For example, if isMfp is true but
                        // isScanCapable is null, the query still runs.
                        var dataBlock = await ctx.Snmp.GetNext(Oid.FromOid("1.3.6.1.4.1.1602.1.1.1.3"), ct);
                        // An invalid block leaves every flag as it came in.
                        if (dataBlock.IsValid)
                        {
                            //int override.
                            var maxCapability = dataBlock[0].GetValueAsInt32();
                            // A value that cannot be read as an integer is null here, so it also
                            // changes nothing.
                            if (maxCapability != null)
                            {
                                // The code acts only on 5, 8 and 13, and any other number leaves
                                // the flags unchanged. The probe can set flags to true but never
                                // sets them to false.
                                switch (maxCapability)
                                {
                                    // Code 5 marks scanning and leaves the MFP flag untouched.
                                    case 5:
                                    {
                                        isScanCapable = true;
                                        break;
                                    }

                                    // Codes 8 and 13 mark both scanning and MFP.
                                    case 8:
                                    case 13:
                                    {
                                        //Treat it as scans are availeble.
                                        isScanCapable = true;
                                        //Is network capable is KonicaMinolta equals to a MFP in canons case.
                                        isMfp = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }



                    // Unknown flags become false here, so every field in the stored object is a
                    // plain boolean. For example, a null duplex flag is written as isDuplexCapable
                    // false.
                    JsonObject result = new JsonObject
                    {
                        ["isMFP"] = isMfp ?? false,
                        ["isColorCapable"] = isColorCapable ?? false,
                        ["isDuplexCapable"] = isDuplexCapable ?? false,
                        ["isLargeCapable"] = isLargeCapable ?? false,
                        ["isScanCapable"] = isScanCapable ?? false,
                        ["isFaxCapable"] = isFaxCapable ?? false
                    };

                    return DetectedValue.MakePrettyGoodValue(result);
                }
            };

            // Each of the next four rules waits until the capabilities object exists. It copies
            // one of the object's fields into a result key with reliability 1.
            MonitoringRule canonScanCapable = new()
            {
                Id = "GetCanonIsScanCapable",
                Key = "result_is_scan_capable",
                Prerequisites = Prerequisite.Exists("temp.canon.capabilities", false),
                Reliability = 1,
                Execution = (param, _, _) =>
                {
                    // If the object or the field is missing, the null-conditional chain yields
                    // null and the rule reports false instead of failing.
                    var isScanCapable = param.Get<JsonObject>("temp.canon.capabilities")?.Get<bool?>("isScanCapable");

                    return Task.FromResult(DetectedValue.MakeGoodValue(isScanCapable ?? false));
                }
            };


            MonitoringRule canonIsDuplex = new()
            {
                Id = "GetCanonIsDuplexCapable",
                Key = "result_is_duplex_capable",
                Prerequisites = Prerequisite.Exists("temp.canon.capabilities", false),
                Reliability = 1,
                Execution = (param, _, _) =>
                {
                    // Same pattern as the scan rule, reading the isDuplexCapable field.
                    var isDuplexCapable = param.Get<JsonObject>("temp.canon.capabilities")?.Get<bool?>("isDuplexCapable");

                    return Task.FromResult(DetectedValue.MakeGoodValue(isDuplexCapable ?? false));
                }
            };
            MonitoringRule canonIsFaxCapable = new()
            {
                Id = "GetCanonIsFaxCapable",
                Key = "result_is_fax_capable",
                Prerequisites = Prerequisite.Exists("temp.canon.capabilities", false),
                Reliability = 1,
                Execution = (param, _, _) =>
                {
                    // Same pattern, reading the isFaxCapable field.
                    var isFaxCapable = param.Get<JsonObject>("temp.canon.capabilities")?.Get<bool?>("isFaxCapable");

                    return Task.FromResult(DetectedValue.MakeGoodValue(isFaxCapable ?? false));

                }
            };
            MonitoringRule canonIsMFP = new()
            {
                Id = "GetCanonIsMfp",
                Key = "result_is_mfp",
                Prerequisites = Prerequisite.Exists("temp.canon.capabilities", false),
                Reliability = 1,
                Execution = (param, _, _) =>
                {
                    // The field name must be isMFP, with the capitals used when the object was
                    // built. Any other spelling would read null and always give false.
                    var isMfp = param.Get<JsonObject>("temp.canon.capabilities")?.Get<bool?>("isMFP");

                    return Task.FromResult(DetectedValue.MakeGoodValue(isMfp ?? false));
                }
            };

            // Unlike the four rules above, this one waits for and reads the KonicaMinolta
            // capabilities object, and its reliability is 0.8.
            MonitoringRule canonIsLargeCapable = new()
            {
                Id = "GetCanonIsLargeCapable",
                Key = "result_is_large_capable",
                Prerequisites = Prerequisite.Exists("temp.konicaminolta.capabilities", false),
                Reliability = 0.8,
                Execution = (param, _, _) =>
                {
                    var isLargeCapable = param.Get<JsonObject>("temp.konicaminolta.capabilities")?.Get<bool?>("isLargeCapable");

                    return Task.FromResult(DetectedValue.MakeGoodValue(isLargeCapable ?? false));
                }
            };

            // Tries two serial OIDs in turn. The first trimmed, non-empty string wins and is
            // passed through CleanupSerialNumber.
            MonitoringRule canonSerial = new()
            {
                Id = "GetCanonSerial",
                Key = "result_serial",
                Prerequisites = Prerequisite.EqualTo("result_oem", "canon", true),
                Reliability = 0.9,
                Execution = async (param, ctx, ct) =>
                {
                    var oid = KnownOids.Canon.Serial1;
                    var serialData = await ctx.Snmp.GetFirstChild(oid, ct);
                    if (serialData != null)
                    {
                        var serial = serialData.GetTrimmedString();
                        if (!string.IsNullOrEmpty(serial))
                        {
                            return DetectedValue.MakePrettyGoodValue(serial.CleanupSerialNumber());
                        }
                    }
                    // Reached when the first OID gave no block or an empty string. An empty answer
                    // from this second OID ends the rule as invalid.
                    oid = KnownOids.Canon.Serial2;
                    serialData = await ctx.Snmp.GetFirstChild(oid, ct);
                    if (serialData != null)
                    {
                        var serial = serialData.GetTrimmedString();
                        if (string.IsNullOrEmpty(serial))
                        {
                            return DetectedValue.Invalid;
                        }

                        return DetectedValue.MakePrettyGoodValue(serial.CleanupSerialNumber());
                    }

                    // Neither OID returned any data.
                    return DetectedValue.Invalid;
                }
            };

            // The prerequisite checks result_vendor, whereas most other rules in this set check
            // result_oem.
            MonitoringRule canonModel = new()
            {
                //one way to get the model
                Id = "GetCanonModelName",
                Key = "result_model",
                Prerequisites = Prerequisite.EqualTo("result_vendor", "canon", false),
                Reliability = 0.9,
                Execution = async (param, ctx, ct) =>
                {
                    var dataBlock = await ctx.Snmp.GetFirstChild(KnownOids.Canon.ModelName, ct);
                    // No reply from the model OID means there is no model to report.
                    if (dataBlock == null)
                    {
                        return DetectedValue.Invalid;
                    }
                    var model = dataBlock.GetTrimmedString();
                    if (string.IsNullOrEmpty(model))
                    {
                        return DetectedValue.Invalid;
                    }

                    // The name is lowercased with invariant culture, so the result does not depend
                    // on the machine's locale. For example, a reply of " Model-X " is stored as
                    // "model-x".
                    return DetectedValue.MakeGoodValue(model.ToLowerInvariant());
                }
            };

            // Reads the firmware string from a fixed OID and reports it as the single main
            // firmware entry.
            MonitoringRule canonFirmware = new MonitoringRule
            {
                Id = "GetCanonFirmware",
                Key = "lifecycle.firmware",
                Reliability = 0.9,
                Prerequisites = Prerequisite.EqualTo("result_oem", "canon", true),
                Execution = async (param, ctx, ct) =>
               {
                   var firmware = await ctx
                           .Snmp
                           .GetString(Oid.FromOid("1.3.6.1.4.1.1602.1.1.1.4"), ct);

                   // Null, empty and whitespace-only replies all count as absent.
                   if (string.IsNullOrWhiteSpace(firmware))
                   {
                       return DetectedValue.Invalid;
                   }

                   // The single firmware string is wrapped in a one-item list labelled Main.
                   return DetectedValue.MakeGoodValue(new List<FirmwareEntry>()
                   {
                       FirmwareEntry.Return("Main", firmware)
                   });
               }
            };
            // Walks a counter table and decodes each row with
            // CanonStationaryCounters.GetPropertyFromPdu and the context's encodings. It waits for
            // the decoder-generation rule and requires the total-counter changed flag to be true.
            MonitoringRule canonStationCounters = new()
            {
                Id = "GetCanonStationaryCounters",
                Key = "temp.canon.stationarycounters",
                Reliability = 0.6,
                Prerequisites = Prerequisite.And(Prerequisite.EqualTo("result_oem", "canon", true),
                                            Prerequisite.Completed("temp.bravevo.generatedecoder", true),
                                            Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
                Execution = async (param, ctx, ct) =>
                {
                    // Root OID of the counter table that the walk below starts from.
                    var counterCollection = Oid.FromOid("1.3.6.1.4.1.1602.1.11.1.4.1");
     
                    //Removed 0 values.
                    var results = (await ctx.Snmp.WalkTableAsync<CanonStationaryCounters>(counterCollection, CanonStationaryCounters.GetPropertyFromPdu, ct, ctx.Encodings)).Where(x => x.Value > 0).ToList();
                    // If the walk returns no rows, or every row is zero, the rule reports invalid
                    // so that no empty list is stored.
                    if (results.Count == 0)
                    {
                        return DetectedValue.Invalid;
                    }

                    return DetectedValue.MakePrettyGoodValue(results);
                }
            };
            // Produces the final counter list. It uses the stationary rows mapped by CanonHelpers
            // with the colour flag or, if that yields nothing, the Print MIB life counter. It
            // applies when either the vendor or the OEM is canon.
            MonitoringRule canonCounters = new()
            {
                Id = "GetCanonCounters",
                Key = "counters.values",
                Reliability = 0.3, //Less answers gets higher.
                Prerequisites = Prerequisite.And(Prerequisite.Or(Prerequisite.EqualTo("result_vendor", "canon", true), Prerequisite.EqualTo("result_oem", "canon", true)),
                                            Prerequisite.Completed("result_is_color_capable", true),
                                            Prerequisite.Completed("printmib.prtmarkerlifecount", true),
                                            Prerequisite.Completed("temp.canon.stationarycounters", false),
                                            Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
                Execution = (param, _, _) =>
                {
                    //Vendor countes and types are known.
                    var canonHasColor = param.Get<bool>("result_is_color_capable");
                    // The life counter is used only as a fallback below.
                    var prtmarkerlifecount = param.Get<Counter>("printmib.prtmarkerlifecount");
                    //this is data indexes.
                    var counters = CanonHelpers.HandleStationaryCounters(param.Get<List<CanonStationaryCounters>>("temp.canon.stationarycounters"), canonHasColor);
                    // A null or empty result means the helper found no usable counters in the
                    // stationary rows.
                    if (counters == null || counters.Count == 0)
                    {
                        // Without a life counter there is nothing to fall back on, and control
                        // reaches the final return.
                        if (prtmarkerlifecount != null)
                        {
                            // Capacity 2 holds the life counter plus an optional estimated clicks
                            // total.
                            counters = new List<Counter>(2);
                            counters.Add(prtmarkerlifecount);
                            // For example, if the life count is 12345 in a unit other than clicks,
                            // the list becomes the original counter plus Clicks.Total 12345 marked
                            // as estimated. This means a click total is present even when the
                            // device labels its count differently.
                            if (prtmarkerlifecount.Key.Unit != CounterUnit.click)
                            {
                                //Add a additional clicks if theses are labeld as something else.
                                counters.Add(new Counter(CounterKey.Clicks.Total(), prtmarkerlifecount.Value, ValueFiability.estimated));
                            }

                            // Returns the fallback list with the life counter first.
                            return Task.FromResult(DetectedValue.MakeGoodValue(counters));
                        }
                    }

                    // Also reached when both sources are empty. In that case the helper's null or
                    // empty result is passed through unchanged.
                    return Task.FromResult(DetectedValue.MakeGoodValue(counters));
                }
            };

            // The rules are yielded in the order they were declared.
            yield return canonCapabilities;
            yield return canonScanCapable;
            yield return canonIsDuplex;
            yield return canonIsFaxCapable;
            yield return canonIsMFP;
            yield return canonIsLargeCapable;
            yield return canonSerial;
            yield return canonModel;
            yield return canonFirmware;
            yield return canonStationCounters;
            yield return canonCounters;
        }
    }
}
