/*
 * Turns SNMP data collected from a networked printer into derived facts: vendor and OEM, model,
 * serial number, name, location, colour capability, locale and text encodings, alerts, supplies,
 * trays, power-save state and device status. Each rule declares the keys it waits on and the key
 * it publishes, and several rules here depend on keys published by others in this file. Three
 * chains run through these keys: the vendor-candidate map feeds the vendor pair, which feeds the
 * model name. The computed locale feeds the encodings and then the OEM-specific decoder. Generated
 * supplies are post-processed and then feed the colour check, and the power-save flag feeds both
 * status rules. The encoding rules also write into the shared ctx.Encodings, so later SNMP text
 * decoding depends on them having run.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules.Bravevo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using AgentAndBackendCommons.Shared.Alerts;
    using AgentAndBackendCommons.Shared.Devices;
    using AgentAndBackendCommons.Shared.Enums;
    using AgentAndBackendCommons.Shared.Supplies;
    using AgentAndBackendCommons.Shared.Trays;
    using Renvolia.ExpertSystem;
    using Renvolia.Monitoring.Common;
    using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
    using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
    using Renvolia.Monitoring.ExpertSystem.Models.HostMib;
    using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
    using Renvolia.Monitoring.ExpertSystem.Models.SysMib;
    using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
    using Renvolia.Networking.Snmp;
    using Renvolia.Networking.Snmp.MIB;
    using Renvolia.Serialization.Json;

    /// <summary>
    /// Holds no fields or state; all behaviour lives in the rule objects and lambdas produced by
    /// GetRules, which read their inputs from param and, for probes and encodings, from ctx.
    /// </summary>
    public sealed class Bravevo : IMonitoringRuleSet
    {
        /// <summary>
        /// A fixed identifier for this rule set, returned unchanged on every call.
        /// </summary>
        public string RuleSetName
        {
            get { return "Bravevo"; }
        }

        /// <summary>
        /// An iterator: every enumeration builds new MonitoringRule instances and new lambdas, so
        /// nothing is shared between enumerations. Dependencies between rules come from matching
        /// Prerequisites keys to other rules' Key values, not from the order of the yield
        /// statements.
        /// </summary>
        public IEnumerable<MonitoringRule> GetRules()
        {
            // Gathers vendor candidates from up to four sources: the MAC address, the system MIB,
            // the host device table and the PWG data. It publishes them as a map from a fixed
            // source label to a vendor string, which ComputeVendorAndOem then weighs.
            yield return new MonitoringRule
            {
                Id = "ListPossibleVendorsAndOem",
                Key = "temp.bravevo.possible.vendorandoem",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("checkpoint.macaddress", useExisting: false),
                    Prerequisite.Completed("temp.find.gethr", useExisting: false),
                    Prerequisite.Completed("temp.find.getpwg", useExisting: false),
                    Prerequisite.Completed("temp.find.getsys", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    string currentMacAddress = param.Get<string>("checkpoint.macaddress");
                    List<MiniHrDevice> listMiniHrDevice = param.Get<List<MiniHrDevice>>("temp.find.gethr");
                    MiniSystemMib sysMibPrinter = param.Get<MiniSystemMib>("temp.find.getsys");
                    MiniPwg miniPwg = param.Get<MiniPwg>("temp.find.getpwg");
                    // The ignore-case comparer applies only to the source labels, not to the
                    // vendor values. Each label below is added at most once per run, so Add cannot
                    // throw on a duplicate key.
                    Dictionary<string, string> possibleVendors = new(StringComparer.OrdinalIgnoreCase);
                    // Invalid is returned only when all four sources are missing. If any one is
                    // present, the rule goes on and may publish an empty map as a good value.
                    if ((listMiniHrDevice == null || listMiniHrDevice.Count == 0) &&
                        sysMibPrinter == null &&
                        string.IsNullOrEmpty(currentMacAddress) &&
                        miniPwg == null)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    if (!string.IsNullOrEmpty(currentMacAddress))
                    {
                        // The MAC vendor lookup is normalised to a canonical id before use. An
                        // empty result from either helper adds nothing for this source.
                        string vendor = MacAddressHelper.GetCanonicalVendorId(MacAddressHelper.GetMacAddressVendor(currentMacAddress));
                        if (!string.IsNullOrEmpty(vendor))
                        {
                            possibleVendors.Add("MacAddress", vendor);
                        }
                    }

                    if (sysMibPrinter != null)
                    {
                        // The object OID is nullable and must also pass IsValid before the
                        // enterprise-name lookup, so a malformed OID adds nothing.
                        if (sysMibPrinter.ObjectOid.HasValue && sysMibPrinter.ObjectOid.Value.IsValid)
                        {
                            string oem = SnmpOids.GetEnterpriseName(sysMibPrinter.ObjectOid.Value);
                            if (!string.IsNullOrEmpty(oem))
                            {
                                possibleVendors.Add("SystemMib.ObjectOid", oem);
                            }
                        }

                        if (!string.IsNullOrEmpty(sysMibPrinter.Description))
                        {
                            // The free-text sysDescr is matched against the known vendor names. A
                            // miss leaves this label out rather than storing an empty value.
                            string vendor = BravevoHelpers.GetMatchingVendor(sysMibPrinter.Description);
                            if (!string.IsNullOrEmpty(vendor))
                            {
                                possibleVendors.Add("SystemMib.Description", vendor);
                            }
                        }
                    }

                    if (listMiniHrDevice != null)
                    {
                        // Only host devices whose Type OID ends in arc 5 are considered. Devices
                        // with no Type are dropped here, before the loop.
                        List<MiniHrDevice> candidates = listMiniHrDevice.Where(x => x.Type.HasValue && x.Type.Value.Last == 5).ToList();
                        List<string> manufacturerIdTemp = new ();
                        List<string> manufacturerDescriptionTemp = new ();
                        foreach (MiniHrDevice hrDevice in candidates)
                        {
                            // Null entries in the candidate list are skipped.
                            if (hrDevice == null)
                            {
                                continue;
                            }

                            // The same Id/Description logic as the system MIB block, but results
                            // are collected into lists because several devices may qualify.
                            if (hrDevice.Id.HasValue && hrDevice.Id.Value.IsValid)
                            {
                                string oem = SnmpOids.GetEnterpriseName(hrDevice.Id.Value);
                                if (!string.IsNullOrEmpty(oem))
                                {
                                    manufacturerIdTemp.Add(oem);
                                }
                            }

                            if (!string.IsNullOrEmpty(hrDevice.Description))
                            {
                                string vendor = BravevoHelpers.GetMatchingVendor(hrDevice.Description);
                                if (!string.IsNullOrEmpty(vendor))
                                {
                                    manufacturerDescriptionTemp.Add(vendor);
                                }
                            }
                        }

                        // Duplicates are removed so that several devices naming the same vendor
                        // count once. For example, two devices whose Ids both resolve to vendor A
                        // give a list of one, and the Single branch below is taken.
                        manufacturerIdTemp = manufacturerIdTemp.Distinct().ToList();
                        manufacturerDescriptionTemp = manufacturerDescriptionTemp.Distinct().ToList();
                        // With one distinct value, Single and First give the same result. With
                        // several, First keeps the earliest device in list order, because Distinct
                        // preserves first-occurrence order, and the other values are dropped.
                        if (manufacturerIdTemp.Count == 1)
                        {
                            possibleVendors.Add("HrDevice.Id", manufacturerIdTemp.Single());
                        }
                        else if (manufacturerIdTemp.Count > 1)
                        {
                            // choose the first one we'll do accurate matching after.
                            possibleVendors.Add("HrDevice.Id", manufacturerIdTemp.First());
                        }

                        if (manufacturerDescriptionTemp.Count == 1)
                        {
                            possibleVendors.Add("HrDevice.Description", manufacturerDescriptionTemp.Single());
                        }
                        else if (manufacturerDescriptionTemp.Count > 1)
                        {
                            // choose the first one we'll do accurate matching after.
                            possibleVendors.Add("HrDevice.Description", manufacturerDescriptionTemp.First());
                        }
                    }

                    // The PWG printer name and each IEEE 1284 field are matched separately, each
                    // under its own label. One vendor can therefore appear several times as a
                    // value, and ComputeVendorAndOem both deduplicates and counts these repeats.
                    if (miniPwg != null)
                    {
                        string description = miniPwg.PrinterName;
                        // The 1284 lookups below use exact key strings, so whether they also match
                        // other casings depends on the comparer this dictionary was built with.
                        Dictionary<string, string> iee1284DeviceIdDic = miniPwg.IEEE1284DeviceId;
                        if (!string.IsNullOrEmpty(description))
                        {
                            string vendor = BravevoHelpers.GetMatchingVendor(description);
                            if (!string.IsNullOrEmpty(vendor))
                            {
                                possibleVendors.Add("PrinterWorkingGroup.PrinterName", vendor);
                            }
                        }

                        if (iee1284DeviceIdDic != null)
                        {
                            // The long and short forms of the manufacturer field (MANUFACTURER and
                            // MFG) are stored under different labels, so a device reporting both
                            // gives two entries.
                            if (iee1284DeviceIdDic.TryGetValue("MANUFACTURER", out string value) && !string.IsNullOrEmpty(value))
                            {
                                string vendor = BravevoHelpers.GetMatchingVendor(value);
                                if (!string.IsNullOrEmpty(vendor))
                                {
                                    possibleVendors.Add("PrinterWorkingGroup.IEEE1284_MANUFACTURER", vendor);
                                }
                            }

                            if (iee1284DeviceIdDic.TryGetValue("MFG", out string iee1284DescriptionManufacturerShort) && !string.IsNullOrEmpty(iee1284DescriptionManufacturerShort))
                            {
                                string vendor = BravevoHelpers.GetMatchingVendor(iee1284DescriptionManufacturerShort);
                                if (!string.IsNullOrEmpty(vendor))
                                {
                                    possibleVendors.Add("PrinterWorkingGroup.IEEE1284_MANUFACTURER_SHORT", vendor);
                                }
                            }

                            // The model fields go through the same vendor matcher. A hit records
                            // the matched vendor, not the model text.
                            if (iee1284DeviceIdDic.TryGetValue("MODEL", out string iee1284DescriptionModel) && !string.IsNullOrEmpty(iee1284DescriptionModel))
                            {
                                string vendor = BravevoHelpers.GetMatchingVendor(iee1284DescriptionModel);
                                if (!string.IsNullOrEmpty(vendor))
                                {
                                    possibleVendors.Add("PrinterWorkingGroup.IEEE1284_MODEL", vendor);
                                }
                            }

                            if (iee1284DeviceIdDic.TryGetValue("MDL", out string iee1284DescriptionModelShort) && !string.IsNullOrEmpty(iee1284DescriptionModelShort))
                            {
                                string vendor = BravevoHelpers.GetMatchingVendor(iee1284DescriptionModelShort);
                                if (!string.IsNullOrEmpty(vendor))
                                {
                                    possibleVendors.Add("PrinterWorkingGroup.IEEE1284_MODEL_SHORT", vendor);
                                }
                            }
                        }
                    }

                    // The map may be empty here, for example when only a MAC address was present
                    // and its vendor lookup returned nothing. It is still published as a good
                    // value.
                    return Task.FromResult(DetectedValue.MakeGoodValue(possibleVendors));
                },
            };

            // Reduces the candidate map to a pair. The first element is what ComputeBasicModelName
            // uses as the vendor for prefix stripping. The candidate-map prerequisite is only met
            // once ListPossibleVendorsAndOem has run.
            yield return new MonitoringRule
            {
                Id = "ComputeVendorAndOem",
                Key = "temp.bravevo.vendorandoem",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("temp.bravevo.possible.vendorandoem", useExisting: false),
                    Prerequisite.Completed("temp.find.getpwg", useExisting: false)
                ),
                Execution = async (param, ctx, ct) =>
                {
                    // A fixed set of exact 1284 model strings is checked before the candidate map
                    // is read. A match returns its hard-coded pair even when the map is empty, and
                    // anything else falls through.
                    MiniPwg getpwg = param.Get<MiniPwg>("temp.find.getpwg");
                    if (getpwg != null && getpwg.IEEE1284DeviceId != null)
                    {
                        string res = IEEHelpers.GetModel(getpwg.IEEE1284DeviceId);
                        switch (res)
                        {
                            case "KONICA MINOLTA 4020_3320":
                            {
                                return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("km", "lexmark"));
                            }
                            case "MFC-8860DN":
                            {
                                return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("km", "brother"));
                            }
                            case "Tally T2380":
                            {
                                return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("tallygenicom", "hp"));
                            }
                            case "bizhub 20":
                            {
                                return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("km", "brother"));
                            }
                            case "e-STUDIO403S":
                            {
                                return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("toshiba", "oki"));
                            }
                        }
                    }

                    // Invalid is returned only when no model override matched and there are no
                    // candidates at all.
                    Dictionary<string, string> detectedVendors = param.Get<Dictionary<string, string>>("temp.bravevo.possible.vendorandoem");
                    if (detectedVendors == null || detectedVendors.Count == 0)
                    {
                        return DetectedValue.Invalid;
                    }

                    // The set is case-sensitive (ordinal) and ignores which source reported each
                    // value. For example, {MacAddress: a, SystemMib.Description: a, HrDevice.Id:
                    // b} gives the set {a, b} with Count 2.
                    HashSet<string> possibleVendors = new(detectedVendors.Values, StringComparer.Ordinal);
                    // With one distinct candidate, it is used for both elements, unless it is the
                    // generic "unix" value. In that case a known vendor root OID is probed. If the
                    // probe answers, that vendor pair is returned. If it fails, the count of 1
                    // skips the next block and the helper fallback at the end decides.
                    if (possibleVendors.Count == 1)
                    {
                        string single = possibleVendors.Single();
                        if (single == "unix")
                        {
                            if (await BravevoHelpers.TestVendorOidAsync(KnownOids.Riso.Root, ctx, ct))
                            {
                                return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("riso", "riso"));
                            }
                        }
                        else
                        {
                            // The single non-generic candidate becomes both vendor and OEM.
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>(single, single));
                        }
                    }

                    // With exactly two candidates, a fixed precedence applies: the first vendor
                    // key found in the order below decides the result. Most keys pair with
                    // themselves. One pairs with a different fixed OEM, and two take the other
                    // candidate as OEM.
                    if (possibleVendors.Count == 2)
                    {
                        if (possibleVendors.Contains("riso"))
                        {
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("riso", "riso"));
                        }

                        if (possibleVendors.Contains("datacard"))
                        {
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("datacard", "datacard"));
                        }

                        if (possibleVendors.Contains("intermec"))
                        {
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("intermec", "intermec"));
                        }

                        if (possibleVendors.Contains("zebra"))
                        {
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("zebra", "zebra"));
                        }

                        if (possibleVendors.Contains("lanier"))
                        {
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("lanier", "ricoh"));
                        }

                        if (possibleVendors.Contains("dell"))
                        {
                            // This key is overridden only when it occurs exactly once among the
                            // raw values and that occurrence came from the MAC address. In that
                            // case its root OID is probed, and if the device does not answer, the
                            // other candidate is used for both elements. For example, {MacAddress:
                            // this key, HrDevice.Id: b} with a failed probe gives (b, b).
                            if (detectedVendors.Values.Count(x => x == "dell") == 1 && detectedVendors.TryGetValue("MacAddress", out string macAddressVendor) && macAddressVendor == "dell")
                            {
                                if (!await BravevoHelpers.TestVendorOidAsync(KnownOids.Dell.Root, ctx, ct))
                                {
                                    // The set holds exactly two values and one is this key, so
                                    // Single always finds exactly one other value.
                                    string single = possibleVendors.Single(x => x != "dell");
                                    return DetectedValue.MakeGoodValue(new ValueTuple<string, string>(single, single));
                                }
                            }

                            // Otherwise this key is kept as the first element and the other
                            // candidate becomes the OEM.
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("dell", possibleVendors.Single(x => x != "dell")));
                        }

                        // Same shape as above without a probe: this key first, the remaining
                        // candidate second.
                        if (possibleVendors.Contains("ibm"))
                        {
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("ibm", possibleVendors.Single(x => x != "ibm")));
                        }

                        // With a two-element set, both Contains checks passing means the set is
                        // exactly these two keys.
                        if (possibleVendors.Contains("pantum") && possibleVendors.Contains("seine"))
                        {
                            return DetectedValue.MakeGoodValue(new ValueTuple<string, string>("pantum", "pantum"));
                        }

                        // The generic "unix" value plus one other candidate: pairing it with the
                        // key checked next makes the result Invalid. Otherwise the object-OID
                        // source is set aside to see what the other sources agree on.
                        if (possibleVendors.Contains("unix"))
                        {
                            if (possibleVendors.Contains("microsoft"))
                            {
                                return DetectedValue.Invalid;
                            }

                            // The candidates are recomputed without the SystemMib.ObjectOid entry.
                            // For example, {SystemMib.ObjectOid: unix, HrDevice.Description: b}
                            // leaves [b]. That vendor string itself is passed to the probe, and b
                            // is returned as (b, b) only if the probe succeeds.
                            List<string> temp = detectedVendors.Where(x => x.Key != "SystemMib.ObjectOid").ToDictionary(x => x.Key, y => y.Value).Values.Distinct().ToList();
                            if (temp.Count == 1)
                            {
                                string single = temp[0];
                                if (!await BravevoHelpers.TestVendorOidAsync(single, ctx, ct))
                                {
                                    return DetectedValue.Invalid;
                                }

                                return DetectedValue.MakeGoodValue(new ValueTuple<string, string>(single, single));
                            }

                            // When the other sources still disagree, specific vendors must answer
                            // at their root OID or the result is Invalid. A successful probe falls
                            // through to the helper fallback.
                            if (possibleVendors.Contains("hp"))
                            {
                                if (!await BravevoHelpers.TestVendorOidAsync(KnownOids.Hp.Root, ctx, ct))
                                {
                                    return DetectedValue.Invalid;
                                }
                            }

                            if (possibleVendors.Contains("lexmark"))
                            {
                                if (!await BravevoHelpers.TestVendorOidAsync(KnownOids.Lexmark.Root, ctx, ct))
                                {
                                    return DetectedValue.Invalid;
                                }
                            }
                        }
                    }

                    // This catch-all covers every case not returned above, including three or more
                    // distinct candidates and a failed generic probe with one candidate.
                    return DetectedValue.MakeGoodValue(BravevoHelpers.FindVendorAndOem(detectedVendors));
                },
            };

            // Derives a lower-case model string with the vendor's own name stripped from its
            // start. PWG capabilities are tried first, then the host device description.
            yield return new MonitoringRule
            {
                Id = "ComputeBasicModelName",
                Key = "temp.bravevo.model",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("temp.host.hrdevice", useExisting: false),
                    Prerequisite.Completed("temp.bravevo.vendorandoem", useExisting: false),
                    Prerequisite.Completed("pwg.name", useExisting: false),
                    Prerequisite.Completed("pwg.capabilities", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    List<HrDevice> listHrDevice = param.Get<List<HrDevice>>("temp.host.hrdevice");
                    var vendorAndOem = param.Get<(string, string)>("temp.bravevo.vendorandoem");
                    JsonObject pwgCapbilities = param.GetObject("pwg.capabilities");
                    // Invalid is returned only when both the host device list and the capability
                    // object are empty or missing. The pwg.name prerequisite only gates when this
                    // rule runs; its value is not read here.
                    if ((listHrDevice == null || listHrDevice.Count == 0) && (pwgCapbilities == null || pwgCapbilities.Count == 0))
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    string basicModelName = null;
                    if (pwgCapbilities != null)
                    {
                        // The long MODEL field wins over the short MDL field. An empty value
                        // counts as missing, so MDL is tried next.
                        string temp = pwgCapbilities.Get<string>("MODEL");
                        if (!string.IsNullOrEmpty(temp))
                        {
                            basicModelName = temp;
                        }
                        else
                        {
                            temp = pwgCapbilities.Get<string>("MDL");
                            if (!string.IsNullOrEmpty(temp))
                            {
                                basicModelName = temp;
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(basicModelName) && listHrDevice != null)
                    {
                        // The host table is the fallback, using the first device typed as a
                        // printer. A printer device with an empty description leaves the name
                        // unset, which leads to Invalid below.
                        HrDevice hrDevice = listHrDevice.FirstOrDefault(x => x.Type == KnownOids.Host.HrDevicesTypes.Printer);
                        if (hrDevice != null && !string.IsNullOrEmpty(hrDevice.Description))
                        {
                            basicModelName = hrDevice.Description;
                        }
                    }

                    if (string.IsNullOrEmpty(basicModelName))
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    // Collects every alias key in KnownVendorsCanonicalName whose canonical value
                    // equals the computed vendor. These aliases are the prefixes to remove.
                    List<string> prefixModelToRemove = BravevoHelpers.KnownVendorsCanonicalName.Where(x => x.Value == vendorAndOem.Item1).ToList().Select(x => x.Key).ToList();
                    // An empty vendor skips stripping entirely, so the raw model text is kept.
                    if (!string.IsNullOrEmpty(vendorAndOem.Item1))
                    {
                        foreach (string prefixBasicmodel in prefixModelToRemove)
                        {
                            // The while loop removes repeated occurrences, and the comparison
                            // ignores case. With the alias "Acme", "ACME Acme 500" becomes "Acme
                            // 500" and then "500".
                            while (basicModelName.StartsWith(prefixBasicmodel, StringComparison.OrdinalIgnoreCase))
                            {
                                // Trimming after each removal lets the next StartsWith test see
                                // the following word rather than a leading space.
                                basicModelName = basicModelName.Substring(prefixBasicmodel.Length).Trim();
                            }
                        }
                    }

                    // The strip-set characters are removed from both ends before lower-casing with
                    // invariant rules, so the result does not depend on the machine's culture.
                    basicModelName = basicModelName.Trim(RulesHelpers.TrimChars).ToLowerInvariant();
                    return Task.FromResult(DetectedValue.MakePrettyGoodValue(basicModelName));
                },
            };

            // The serial comes only from the printer MIB general serial number. An empty or null
            // serial gives Invalid whatever the host device list holds.
            yield return new MonitoringRule
            {
                Id = "ComputeBasicSerialNumber",
                Key = "temp.bravevo.serial",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("printmib.prtgeneralserialnumber", useExisting: false),
                    Prerequisite.Completed("temp.host.hrdevice", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    string serialFromPrtGeneralSerialNumber = param.Get<string>("printmib.prtgeneralserialnumber");
                    List<HrDevice> listHrDevice = param.Get<List<HrDevice>>("temp.host.hrdevice");
                    if (serialFromPrtGeneralSerialNumber == null && (listHrDevice == null || listHrDevice.Count == 0))
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    if (!string.IsNullOrEmpty(serialFromPrtGeneralSerialNumber))
                    {
                        // A non-empty serial is published as a probable value.
                        return Task.FromResult(DetectedValue.MakeProbableValue(serialFromPrtGeneralSerialNumber));
                    }

                    return Task.FromResult(DetectedValue.Invalid);
                },
            };

            // Publishes sysName as an unsure value at low reliability. A null system record or an
            // empty name gives Invalid.
            yield return new MonitoringRule
            {
                Id = "ComputeName",
                Key = "temp.bravevo.name",
                Reliability = 0.1d,
                Prerequisites = Prerequisite.Completed("temp.system", useExisting: true),
                Execution = (param, ctx, ct) =>
                {
                    var systemMibInfo = param.Get<SystemMib>("temp.system");
                    if (systemMibInfo == null)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    if (!string.IsNullOrEmpty(systemMibInfo.Name))
                    {
                        return Task.FromResult(DetectedValue.MakeUnsureValue(systemMibInfo.Name));
                    }

                    return Task.FromResult(DetectedValue.Invalid);
                },
            };

            // Same pattern as ComputeName, but for sysLocation.
            yield return new MonitoringRule
            {
                Id = "ComputeLocation",
                Key = "temp.bravevo.location",
                Reliability = 0.1d,
                Prerequisites = Prerequisite.Completed("temp.system", useExisting: true),
                Execution = (param, ctx, ct) =>
                {
                    var systemMibInfo = param.Get<SystemMib>("temp.system");
                    if (systemMibInfo == null)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    if (!string.IsNullOrEmpty(systemMibInfo.Location))
                    {
                        return Task.FromResult(DetectedValue.MakeUnsureValue(systemMibInfo.Location));
                    }

                    return Task.FromResult(DetectedValue.Invalid);
                },
            };

            // Combines the SNMP colour flag with the checked supplies. The supplies decide
            // whenever at least one marker supply exists; otherwise the SNMP flag is passed
            // through, and it may be null.
            yield return new MonitoringRule
            {
                Id = "CheckIsColorCapable",
                Key = "temp.bravevo.iscolorcapable",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("printmib.colorcapable", useExisting: false),
                    Prerequisite.Completed("temp.bravevo.checksupplies", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    bool? snmpIsColorCapable = param.Get<bool?>("printmib.colorcapable");
                    List<PrintMibSupply> checkSupplies = param.Get<List<PrintMibSupply>>("temp.bravevo.checksupplies");
                    // Without supplies the raw SNMP flag is published as is, null included.
                    if (checkSupplies == null || checkSupplies.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.MakeGoodValue(snmpIsColorCapable));
                    }

                    // Each supply type is first converted to the internal supply type, then
                    // classified by family. Only supplies in the Marker family count.
                    var markerSupplies = checkSupplies.Where(x => BravevoSuppliesHelpers.GetSupplyFamily(BravevoHelpers.ConvertPrintMibSupplyTypeToBravevoSupplyType(x.SupplyType)) == SupplyFamily.Marker).ToList();
                    if (markerSupplies == null || markerSupplies.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.MakeGoodValue(snmpIsColorCapable));
                    }

                    // One marker supply with a real colour makes the device colour capable. For
                    // example, black plus cyan gives true, while a single black marker gives false
                    // even when the SNMP flag said true.
                    if (markerSupplies.Any(s => s.Color != MarkerColor.Black && s.Color != MarkerColor.Unknown))
                    {
                        return Task.FromResult(DetectedValue.MakeGoodValue(true));
                    }

                    return Task.FromResult(DetectedValue.MakeGoodValue(false));
                },
            };

            // Merges the general printer entry with the localisation table into one locale through
            // the helper. No null check is made here, so the helper receives whatever was
            // collected.
            yield return new MonitoringRule
            {
                Id = "ComputeBravevoLocale",
                Key = "temp.bravevo.computelocale",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("temp.find.encodings", useExisting: false),
                    Prerequisite.Completed("printmib.prtlocalization", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    MiniPrtGeneral miniPrtGeneral = param.Get<MiniPrtGeneral>("temp.find.encodings");
                    List<PrtLocalization> prtLocalization = param.Get<List<PrtLocalization>>("printmib.prtlocalization");
                    return Task.FromResult(DetectedValue.MakePrettyGoodValue(BravevoHelpers.ComputePrintMibLocale(miniPrtGeneral, prtLocalization)));
                },
            };

            // Has side effects: it rewrites the shared ctx.Encodings that later SNMP string
            // decoding uses. The published value only marks that this has happened.
            yield return new MonitoringRule
            {
                Id = "ComputeEncoding",
                Key = "temp.bravevo.computeencoding",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.Completed(
                    "temp.bravevo.computelocale", useExisting: false
                ),
                Execution = (param, ctx, ct) =>
                {
                    PrintMibLocale computedLocale = param.Get<PrintMibLocale>("temp.bravevo.computelocale");
                    if (computedLocale == null)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    // The general and console charsets are converted separately, so the console
                    // can end up with a different encoding from the rest.
                    ISnmpEncoding encoding = BravevoHelpers.ComputeEncoding(computedLocale.General.CharSet);
                    ISnmpEncoding consoleEncoding = BravevoHelpers.ComputeEncoding(computedLocale.Console.CharSet);

                    // Default is replaced outright.
                    ctx.Encodings.Default = encoding;
                    // System and Host are wrapped in a fallback built from the encoding present at
                    // this moment and the new one, so the result depends on what ctx held before
                    // this rule ran.
                    ctx.Encodings.System = new FallbackSnmpEncoding(ctx.Encodings.System, encoding);
                    ctx.Encodings.Host = new FallbackSnmpEncoding(ctx.Encodings.Host, encoding);
                    ctx.Encodings.Console = consoleEncoding;
                    return Task.FromResult(DetectedValue.MakeGoodValue(true));
                },
            };

            // Runs after ComputeEncoding has set the encodings, and then adjusts them for the OEM.
            // It reads the locale key directly; that key is guaranteed only indirectly, through
            // ComputeEncoding's own prerequisite.
            yield return new MonitoringRule
            {
                Id = "GenerateBravevoDecoder",
                Key = "temp.bravevo.generatedecoder",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("temp.bravevo.computeencoding", useExisting: false),
                    Prerequisite.Completed("result_oem", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    PrintMibLocale computedLocale = param.Get<PrintMibLocale>("temp.bravevo.computelocale");
                    if (computedLocale == null)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    // An empty or missing OEM leaves the encodings as ComputeEncoding set them,
                    // yet the rule still reports true.
                    string oem = param.Get<string>("result_oem");
                    if (!string.IsNullOrEmpty(oem))
                    {
                        // Default is adjusted using the general locale's language and Console
                        // using the console locale's language. Each call receives the current
                        // encoding so the helper can keep or replace it.
                        ctx.Encodings.Default = BravevoHelpers.GetEncodingForOem(oem, ctx.Encodings.Default, BravevoHelpers.IsEuropeanLanguage(computedLocale.General.GetWellKnownLocaleLanguage()));
                        ctx.Encodings.Console = BravevoHelpers.GetEncodingForOem(oem, ctx.Encodings.Console, BravevoHelpers.IsEuropeanLanguage(computedLocale.Console.GetWellKnownLocaleLanguage()));
                    }

                    return Task.FromResult(DetectedValue.MakeGoodValue(true));
                },
            };

            // Converts printer MIB alerts into Alert objects. It drops empty entries and every
            // alert that GetPowerSave treats as a power-save sign, and corrects severities for a
            // few specific alerts.
            yield return new MonitoringRule
            {
                Id = "CheckAlerts",
                Key = "temp.bravevo.alerts",
                Prerequisites = Prerequisite.And(
                    Prerequisite.True("temp.alerts.needswalk", useExisting: false),
                    Prerequisite.Completed("printmib.prtalert", useExisting: false)
                ),
                Reliability = 0.5d,
                Execution = (param, ctx, ct) =>
                {
                    List<PrtAlert> printerAlerts = param.Get<List<PrtAlert>>("printmib.prtalert");
                    if (printerAlerts == null || printerAlerts.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    List<Alert> alerts = new List<Alert>();
                    foreach (PrtAlert alert in printerAlerts)
                    {
                        // A null code or the enum's zero value counts as having no code. The alert
                        // is skipped only if its description is also empty, so a zero code with
                        // text is kept.
                        if ((alert.Code == null || alert.Code == default(PrtAlertCodeTC)) && string.IsNullOrEmpty(alert.Description))
                        {
                            continue;
                        }

                        // The power-related codes, the two specific locations and the
                        // removal-of-binary-change entries are excluded. The first two are the
                        // same signals GetPowerSave reports as power save.
                        if (!(alert.Code == PrtAlertCodeTC.PowerDown || alert.Code == PrtAlertCodeTC.SubunitPowerSaver))
                        {
                            if (!(alert.Location == 10034 || alert.Location == 10033))
                            {
                                if (alert.Code != PrtAlertCodeTC.AlertRemovalOfBinaryChangeEntry)
                                {
                                    bool powerSaveInLanguage = false;
                                    if (!string.IsNullOrEmpty(alert.Description))
                                    {
                                        foreach (string powerSave in BravevoAlertsHelpers.PowerSaveInAllLanguage)
                                        {
                                            // This is a case-insensitive substring test against
                                            // every listed power-save phrase, and it stops at the
                                            // first hit.
                                            if (alert.Description.IndexOf(powerSave, StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                powerSaveInLanguage = true;
                                                break;
                                            }
                                        }
                                    }

                                    // Three exact, case-sensitive status words are also discarded.
                                    // A null description passes, because == with null is false.
                                    if (!(powerSaveInLanguage || alert.Description == "Prêt" || alert.Description == "supprimé" || alert.Description == "terminé"))
                                    {
                                        // Each field of the old printer MIB enum types is
                                        // converted to the new types through the Convert extension
                                        // methods, and the other fields are copied unchanged.
                                        Alert snmpAlert = new Alert
                                        {
                                            Index = alert.Index,
                                            Code = alert.Code.ConvertOldAlertCodeTc(),
                                            Group = alert.Group.ConvertOldAlertGroupTc(),
                                            Description = alert.Description,
                                            GroupIndex = alert.GroupIndex,
                                            Location = alert.Location,
                                            Time = alert.Time,
                                            SeverityLevel = alert.SeverityLevel.ConvertOldAlertSeverityLevelTc(),
                                            TrainingLevel = alert.TrainingLevel.ConvertOldAlertTrainingLevelTc(),
                                        };
                                        // Two specific location and description pairs with code
                                        // Other are reclassified. The first becomes a warming-up
                                        // warning; the second only has its severity lowered to a
                                        // warning.
                                        if (snmpAlert.Code == PrtAlertCodeTc.Other && snmpAlert.Location == 123731968 && snmpAlert.Description == "Warming up")
                                        {
                                            snmpAlert.SeverityLevel = PrtAlertSeverityLevelTc.WarningBinaryChangeEvent;
                                            snmpAlert.Code = PrtAlertCodeTc.SubunitWarmingUp;
                                        }
                                        else if (snmpAlert.Code == PrtAlertCodeTc.Other && snmpAlert.Location == 124846080 && snmpAlert.Description == "Calibrating")
                                        {
                                            snmpAlert.SeverityLevel = PrtAlertSeverityLevelTc.WarningBinaryChangeEvent;
                                        }

                                        // This chain runs after the one above, on the adjusted
                                        // values. Critical, untrained alerts in group Other are
                                        // downgraded to warnings. One specific "SetUp Warning"
                                        // alert is downgraded and marked untrained.
                                        if (snmpAlert.SeverityLevel == PrtAlertSeverityLevelTc.Critical && snmpAlert.TrainingLevel == PrtAlertTrainingLevelTc.Untrained && snmpAlert.Group == PrtAlertGroupTc.Other)
                                        {
                                            snmpAlert.SeverityLevel = PrtAlertSeverityLevelTc.WarningBinaryChangeEvent;
                                        }
                                        else if (snmpAlert.Location == 134217728 && snmpAlert.Code == PrtAlertCodeTc.Other && snmpAlert.Group == PrtAlertGroupTc.Other && snmpAlert.Description == "SetUp Warning")
                                        {
                                            snmpAlert.SeverityLevel = PrtAlertSeverityLevelTc.WarningBinaryChangeEvent;
                                            snmpAlert.TrainingLevel = PrtAlertTrainingLevelTc.Untrained;
                                        }

                                        alerts.Add(snmpAlert);
                                    }
                                }
                            }
                        }
                    }

                    // If every alert was filtered out, an empty list is published as a good value.
                    // This differs from the Invalid returned when there was no input at all.
                    return Task.FromResult(DetectedValue.MakeGoodValue(alerts));
                },
            };

            // Builds one PrintMibSupply per marker supply row. Missing numeric fields become 0.
            // The colour comes from the colorant table when that table has any rows, and from the
            // description otherwise.
            yield return new MonitoringRule
            {
                Id = "GenerateSuppliesFromMibInfos",
                Key = "temp.bravevo.computesupplies",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("printmib.prtmarkersupplies", useExisting: true),
                    Prerequisite.Completed("printmib.prtmarkercolorant", useExisting: true)
                ),
                Execution = (param, ctx, ct) =>
                {
                    List<PrtMarkerSupply> snmpPrtMarkerSupplies = param.Get<List<PrtMarkerSupply>>("printmib.prtmarkersupplies");
                    if (snmpPrtMarkerSupplies == null || snmpPrtMarkerSupplies.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    List<PrtMarkerColorant> prtMarkerColorants = param.Get<List<PrtMarkerColorant>>("printmib.prtmarkercolorant");
                    bool prtMarkerColorantAvailable = prtMarkerColorants != null && prtMarkerColorants.Count > 0;
                    List<PrintMibSupply> snmpSupplies = new List<PrintMibSupply>(snmpPrtMarkerSupplies.Count);
                    foreach (var snmpSupply in snmpPrtMarkerSupplies)
                    {
                        // Null rows are skipped, so the output can be shorter than the input.
                        if (snmpSupply == null)
                        {
                            continue;
                        }

                        PrintMibSupply snmpPrtMarkerSupply = new PrintMibSupply
                        {
                            Index = snmpSupply.Index,
                            SupplyType = snmpSupply.SupplyType ?? snmpSupply.Description.TryGetSupplyType(),
                            Level = snmpSupply.Level ?? 0,
                            MaxCapacity = snmpSupply.MaxCapacity ?? 0,
                            Unit = snmpSupply.Unit ?? 0,
                            Description = snmpSupply.Description,
                            SupplyClass = snmpSupply.SupplyClass ?? PrtMarkerSuppliesClassTC.other,
                            Alerts = new List<PrtAlert>(),
                        };

                        // The initializer set the class to other when it was missing. Here it is
                        // replaced with a class derived from the resolved type, so a row with no
                        // class but a known type still gets a specific class.
                        if (snmpSupply.SupplyClass == null)
                        {
                            snmpPrtMarkerSupply.SupplyClass = snmpPrtMarkerSupply.SupplyType.TryGetSupplyClass();
                        }

                        // On tente de déterminer la couleur
                        if (!prtMarkerColorantAvailable)
                        {
                            // The description path sets only Color and Finish. Role and Tonality
                            // stay at their defaults.
                            var color = snmpPrtMarkerSupply.Description.TryGetSupplyColorAndFinishFromDescription();
                            snmpPrtMarkerSupply.Color = color.Color;
                            snmpPrtMarkerSupply.Finish = color.Finish;
                            snmpSupplies.Add(snmpPrtMarkerSupply);
                        }
                        else
                        {
                            // The colorant is matched by its Index against the supply's
                            // ColorantIndex, and the first match wins. A table that exists but has
                            // no matching row gives Unknown.
                            var colorants = prtMarkerColorants.Where(x => x != null && x.Index == snmpSupply.ColorantIndex).ToList();
                            var colorant = colorants.FirstOrDefault();
                            if (colorant == null)
                            {
                                snmpPrtMarkerSupply.Color = MarkerColor.Unknown;
                            }
                            else if (!string.IsNullOrEmpty(colorant.Value) && BravevoSuppliesHelpers.ColorNames.TryGetValue(colorant.Value.ToLowerInvariant(), out (MarkerColor Color, MarkerFinish Finish) colorInfo))
                            {
                                // The colorant name is lower-cased before the ColorNames lookup,
                                // which gives both colour and finish. A null role becomes 0.
                                snmpPrtMarkerSupply.Color = colorInfo.Color;
                                snmpPrtMarkerSupply.Finish = colorInfo.Finish;
                                snmpPrtMarkerSupply.Role = colorant.Role ?? 0;
                                snmpPrtMarkerSupply.Tonality = colorant.Tonality;
                            }
                            else
                            {
                                // An unrecognised colorant name is marked Unknown.
                                // CheckSuppliesFromMibInfos may later fill it in from the
                                // description.
                                snmpPrtMarkerSupply.Color = MarkerColor.Unknown;
                            }

                            snmpSupplies.Add(snmpPrtMarkerSupply);
                        }
                    }

                    // Published as a pretty-good value and consumed by CheckSuppliesFromMibInfos.
                    return Task.FromResult(DetectedValue.MakePrettyGoodValue(snmpSupplies));
                },
            };

            // Post-processes the generated supplies: it fills in colours, attaches one alert,
            // optionally reverses waste levels and normalises percentages. It changes the supply
            // objects it receives and publishes the same list.
            yield return new MonitoringRule
            {
                Id = "CheckSuppliesFromMibInfos",
                Key = "temp.bravevo.checksupplies",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("temp.bravevo.computesupplies", useExisting: false),
                    Prerequisite.Completed("printmib.prtalert", useExisting: false),
                    Prerequisite.Completed("printmib.prtmarkercolorant", useExisting: true)
                ),
                Execution = (param, ctx, ct) =>
                {
                    List<PrintMibSupply> computedSupplies = param.Get<List<PrintMibSupply>>("temp.bravevo.computesupplies");
                    List<PrtAlert> printerAlerts = param.Get<List<PrtAlert>>("printmib.prtalert");
                    List<PrtMarkerColorant> prtMarkerColorants = param.Get<List<PrtMarkerColorant>>("printmib.prtmarkercolorant");

                    if (computedSupplies == null || computedSupplies.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    // Starts true, so colorant indexes are trusted unless the rows below show
                    // otherwise.
                    bool shouldTestAllColorantIndexes = true;
                    if (prtMarkerColorants != null && prtMarkerColorants.Count > 0)
                    {
                        // With more than one colorant row and all rows sharing a single
                        // MarkerIndex, the colorant indexes are not trusted. For example, four
                        // rows all with MarkerIndex 1 set the flag to false.
                        if (prtMarkerColorants.Count > 1)
                        {
                            // cas rare: exemple imprimante : IPG305i Riso
                            if (prtMarkerColorants.Select(c => c.MarkerIndex).Distinct().ToList().Count == 1)
                            {
                                shouldTestAllColorantIndexes = false;
                            }
                        }
                    }

                    // Colours are re-derived from descriptions when no supply got a colour, or
                    // when the colorant indexes were judged unreliable above.
                    if (computedSupplies.All(s => s.Color == MarkerColor.Unknown) || !shouldTestAllColorantIndexes)
                    {
                        computedSupplies.TryGetSuppliesColorFromDescription();
                    }

                    // A published result_is_color_capable value takes priority. Otherwise the
                    // device counts as colour if any supply has a colour other than Unknown or
                    // Black.
                    bool? basicSuppliesColor = param.Get<bool?>("result_is_color_capable");
                    bool isColorMarker2 = basicSuppliesColor != null ? basicSuppliesColor.Value : computedSupplies.Any(s => s.Color != MarkerColor.Unknown && s.Color != MarkerColor.Black);
                    if (!isColorMarker2)
                    {
                        // On a monochrome device, marker supplies still Unknown are set to Black.
                        // For example, two unknown toner rows both become Black.
                        foreach (PrintMibSupply supply in computedSupplies.Where(s => s.Color == MarkerColor.Unknown && s.SupplyType.IsMarkerSupply()).ToList())
                        {
                            if (supply.Color == MarkerColor.Unknown)
                            {
                                supply.Color = MarkerColor.Black;
                            }
                        }
                    }
                    else
                    {
                        bool changeColor = false;
                        // Only marker supplies are counted, so non-marker items such as waste
                        // containers do not affect the four colour counts.
                        List<PrintMibSupply> markerSupplies = computedSupplies.Where(s => s.SupplyType.IsMarkerSupply()).ToList();
                        int blackCount = markerSupplies.Count(s => s.Color == MarkerColor.Black);
                        int cyanCount = markerSupplies.Count(s => s.Color == MarkerColor.Cyan);
                        int magentaCount = markerSupplies.Count(s => s.Color == MarkerColor.Magenta);
                        int yellowCount = markerSupplies.Count(s => s.Color == MarkerColor.Yellow);
                        // A colour device missing any of black, cyan, magenta or yellow gets a
                        // second description pass over its marker supplies. For example, Black,
                        // Cyan, Magenta and Unknown gives a yellow count of 0, which triggers it.
                        if (blackCount == 0 || cyanCount == 0 || magentaCount == 0 || yellowCount == 0)
                        {
                            changeColor = true;
                        }

                        if (changeColor)
                        {
                            markerSupplies.TryGetSuppliesColorFromDescription();
                        }
                    }

                    if (printerAlerts != null && printerAlerts.Count > 0)
                    {
                        // Takes the first supply of type staples and attaches the first
                        // marker-supplies SubunitEmpty alert at location 49002, if both exist. At
                        // most one alert is attached per run.
                        PrintMibSupply wasteSupply = computedSupplies.FirstOrDefault(x => x.SupplyType == PrtMarkerSuppliesTypeTC.staples);
                        if (wasteSupply != null)
                        {
                            PrtAlert alert = printerAlerts.FirstOrDefault(x => x.Group == PrtAlertGroupTC.MarkerSupplies && x.Code == PrtAlertCodeTC.SubunitEmpty && x.Location == 49002);
                            if (alert != null)
                            {
                                wasteSupply.Alerts.Add(alert);
                            }
                        }
                    }

                    // Waste levels are reversed only when the flag is explicitly true. Null or
                    // false leaves the levels as reported.
                    bool? reverseWasteSuppliesLvl = param.Get<bool?>("ignore.lifecycle.reversewaste");
                    if (reverseWasteSuppliesLvl.HasValue && reverseWasteSuppliesLvl.Value)
                    {
                        computedSupplies.ReverseWasteSuppliesLevel();
                    }

                    foreach (PrintMibSupply supply in computedSupplies)
                    {
                        // Percent-based supplies get a capacity of 100, so the level reads against
                        // it directly. For example, a level of 40 gives 40/100.
                        if (supply.Unit == PrtMarkerSuppliesSupplyUnitTC.percent)
                        {
                            supply.MaxCapacity = 100;
                        }
                    }

                    return Task.FromResult(DetectedValue.MakePrettyGoodValue(computedSupplies));
                },
            };

            // Converts printer MIB input rows into InputTray objects through the tray helper. An
            // empty or missing list gives Invalid.
            yield return new MonitoringRule
            {
                Id = "CheckInputFromMibInfos",
                Key = "temp.bravevo.checkinputs",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("printmib.inputtrays", useExisting: false),
                    Prerequisite.Completed("printmib.prtalert", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    List<PrtInput> snmpTrays = param.Get<List<PrtInput>>("printmib.inputtrays");
                    List<PrtAlert> printerAlerts = param.Get<List<PrtAlert>>("printmib.prtalert");
                    if (snmpTrays == null || snmpTrays.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    List<InputTray> supportedTray = BravevoTraysHelpers.ConvertPrtInputToInputTray(snmpTrays);
                    if (printerAlerts == null || printerAlerts.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.MakePrettyGoodValue(supportedTray));
                    }

                    return Task.FromResult(DetectedValue.MakePrettyGoodValue(supportedTray));
                },
            };

            // Converts printer MIB output rows into OutputTray objects, with the same Invalid rule
            // for an empty or missing list.
            yield return new MonitoringRule
            {
                Id = "CheckOutputFromMibInfos",
                Key = "temp.bravevo.checkoutputs",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("printmib.outputtrays", useExisting: false),
                    Prerequisite.Completed("printmib.prtalert", useExisting: false)
                ),
                Execution = (param, ctx, ct) =>
                {
                    List<PrtOutput> snmpTrays = param.Get<List<PrtOutput>>("printmib.outputtrays");
                    List<PrtAlert> printerAlerts = param.Get<List<PrtAlert>>("printmib.prtalert");
                    if (snmpTrays == null || snmpTrays.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.Invalid);
                    }

                    List<OutputTray> supportedTray = BravevoTraysHelpers.ConvertPrtOutputToOutputTray(snmpTrays);
                    if (printerAlerts == null || printerAlerts.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.MakePrettyGoodValue(supportedTray));
                    }

                    return Task.FromResult(DetectedValue.MakePrettyGoodValue(supportedTray));
                },
            };

            // Reports whether any alert signals power save. The first matching alert returns true,
            // and an empty or missing alert list gives false rather than Invalid.
            yield return new MonitoringRule
            {
                Id = "GetPowerSave",
                Key = "temp.bravevo.powersave",
                Prerequisites = Prerequisite.And(
                    Prerequisite.True("temp.alerts.needswalk", useExisting: false),
                    Prerequisite.Completed("printmib.prtalert", useExisting: false)
                ),
                Reliability = 0.5d,
                Execution = (param, ctx, ct) =>
                {
                    List<PrtAlert> printerAlerts = param.Get<List<PrtAlert>>("printmib.prtalert");
                    if (printerAlerts == null || printerAlerts.Count == 0)
                    {
                        return Task.FromResult(DetectedValue.MakeGoodValue(false));
                    }

                    foreach (PrtAlert alert in printerAlerts)
                    {
                        // Stacked case labels share one return. The when-guarded labels apply only
                        // to code Other, and only when their location and, where given,
                        // description, group and severity match.
                        switch (alert.Code)
                        {
                            case PrtAlertCodeTC.SubunitPowerSaver:
                            case PrtAlertCodeTC.PowerDown:
                            case PrtAlertCodeTC.MarkerFuserUnderTemperature:
                            case PrtAlertCodeTC.Other when alert.Location == 122748928 && alert.Description == "Low Power":
                            case PrtAlertCodeTC.Other when alert.Location == 10033 && alert.Group == PrtAlertGroupTC.GeneralPrinter && alert.SeverityLevel == PrtAlertSeverityLevelTC.Other:
                            case PrtAlertCodeTC.Other when alert.Location == 40000 && alert.Group == PrtAlertGroupTC.Other && alert.SeverityLevel == PrtAlertSeverityLevelTC.Other:
                                return Task.FromResult(DetectedValue.MakeGoodValue(true));
                        }

                        // This location test applies whatever the alert's code is.
                        if (alert.Location is 10033 or 10034)
                        {
                            return Task.FromResult(DetectedValue.MakeGoodValue(true));
                        }

                        // This is the same case-insensitive phrase search that CheckAlerts uses to
                        // drop alerts.
                        bool powerSaveInLanguage = false;
                        if (!string.IsNullOrEmpty(alert.Description))
                        {
                            foreach (string powerSave in BravevoAlertsHelpers.PowerSaveInAllLanguage)
                            {
                                if (alert.Description.IndexOf(powerSave, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    powerSaveInLanguage = true;
                                    break;
                                }
                            }
                        }

                        if (powerSaveInLanguage)
                        {
                            return Task.FromResult(DetectedValue.MakeGoodValue(true));
                        }
                    }

                    // False is returned only after every alert has failed every test.
                    return Task.FromResult(DetectedValue.MakeGoodValue(false));
                },
            };

            // Maps the host printer status plus the power-save flag to a single device status at
            // full reliability. It needs both host tables to exist and the power-save rule to have
            // completed.
            yield return new MonitoringRule
            {
                Id = "ComputeDeviceStatus",
                Key = "alerts.status",
                Prerequisites = Prerequisite.And(
                    Prerequisite.True("temp.alerts.needswalk", useExisting: false),
                    Prerequisite.Exists("temp.host.hrprinter", useExisting: false),
                    Prerequisite.Exists("temp.host.hrdevice", useExisting: false),
                    Prerequisite.Completed("temp.bravevo.powersave", useExisting: false)
                ),
                Reliability = 1.0d,
                Execution = (param, ctx, ct) =>
                {
                    // The host printer is dereferenced without a null check, so this relies on the
                    // Exists prerequisite above.
                    HrPrinter printer = param.Get<HrPrinter>("temp.host.hrprinter", true);
                    param.Get<List<HrDevice>>("temp.host.hrdevice", true);
                    bool powerSave = param.Get<bool>("temp.bravevo.powersave");

                    HALDeviceStatus status = HALDeviceStatus.Unknown;
                    switch (printer.Status)
                    {
                        // While idle, the power-save flag picks PowerSave over Ready.
                        case HrPrinterStatus.Idle:
                            status = powerSave ? HALDeviceStatus.PowerSave : HALDeviceStatus.Ready;
                            break;
                        case HrPrinterStatus.WarmUp:
                            status = HALDeviceStatus.WarmingUp;
                            break;
                        case HrPrinterStatus.Printing:
                            status = HALDeviceStatus.Processing;
                            break;
                        // default(HrPrinterStatus) is the enum's zero value. Because duplicate
                        // case labels do not compile, it must differ from Other and Unknown, so
                        // all three are handled as separate values here.
                        case default(HrPrinterStatus):
                        case HrPrinterStatus.Other:
                        case HrPrinterStatus.Unknown:
                            // The checks below run in order and each later hit overwrites the
                            // status, so the error conditions outrank the offline ones. For
                            // example, door open plus jammed ends as Error, not Offline.
                            status = powerSave ? HALDeviceStatus.PowerSave : HALDeviceStatus.Ready;
                            if (printer.Offline)
                            {
                                status = HALDeviceStatus.Offline;
                            }

                            if (printer.DoorOpen)
                            {
                                status = HALDeviceStatus.Offline;
                            }

                            if (printer.PaperState == PaperState.NoPaper)
                            {
                                status = HALDeviceStatus.Offline;
                            }

                            if (printer.InputTrayState == InputTrayState.InputTrayEmpty)
                            {
                                status = HALDeviceStatus.Offline;
                            }

                            if (printer.InputTrayState == InputTrayState.InputTrayMissing)
                            {
                                status = HALDeviceStatus.Error;
                            }

                            if (printer.Jammed)
                            {
                                status = HALDeviceStatus.Error;
                            }

                            if (printer.MarkerSupplyMissing)
                            {
                                status = HALDeviceStatus.Error;
                            }

                            if (printer.TonerState == TonerState.NoToner)
                            {
                                status = HALDeviceStatus.Error;
                            }

                            if (printer.OutputTrayState == OutputTrayState.OutputTrayMissing)
                            {
                                status = HALDeviceStatus.Error;
                            }

                            if (printer.OutputTrayState == OutputTrayState.OutputFull)
                            {
                                status = HALDeviceStatus.Error;
                            }

                            break;
                        default:
                            // Any status not listed above keeps PowerSave when that flag is set,
                            // and Unknown otherwise.
                            status = powerSave ? HALDeviceStatus.PowerSave : HALDeviceStatus.Unknown;
                            break;
                    }

                    return Task.FromResult(DetectedValue.MakePrettyGoodValue(status));
                },
            };

            // Builds a detailed Status object from the host printer record and the first
            // printer-typed host device. It runs when the device status changed or when an alert
            // walk is needed.
            yield return new MonitoringRule
            {
                Id = "CheckDeviceStatus",
                Key = "temp.bravevo.status",
                Reliability = 0.6d,
                Prerequisites = Prerequisite.And(
                    Prerequisite.Completed("temp.host.hrdevice", useExisting: false),
                    Prerequisite.Completed("temp.host.hrprinter", useExisting: false),
                    Prerequisite.Completed("temp.bravevo.powersave", useExisting: false),
                    Prerequisite.Or(
                        Prerequisite.True("temp.facts.hrdevices.status.changed", useExisting: false),
                        Prerequisite.True("temp.alerts.needswalk", useExisting: false)
                    )
                ),
                Execution = (param, ctx, ct) =>
                {
                    List<HrDevice> hrDevices = param.Get<List<HrDevice>>("temp.host.hrdevice");
                    HrPrinter hrPrinter = param.Get<HrPrinter>("temp.host.hrprinter");
                    bool powerSave = param.Get<bool>("temp.bravevo.powersave");
                    // The device list may be null here, and the null-conditional operator turns
                    // that into a null printer device.
                    HrDevice printerDeviceFromHrDevice = hrDevices?.FirstOrDefault(d => d.Type == KnownOids.Host.HrDevicesTypes.Printer);

                    // The defaults are Unknown for both statuses and all three capabilities
                    // enabled. These are published unchanged when neither source is present.
                    Status printerStatus = new Status
                    {
                        OverallPrinterStatus = OverallPrinterStatus.Unknown,
                        GlobalStatus = DeviceStatus.Unknown,
                        CanPrint = true,
                        CanFax = true,
                        CanScan = true,
                    };

                    if (hrPrinter == null && printerDeviceFromHrDevice == null)
                    {
                        return Task.FromResult(DetectedValue.MakeGoodValue(printerStatus));
                    }

                    // The overall status is set only when both sources exist. Pairs of device and
                    // printer status not listed below leave it Unknown; for example, Running with
                    // WarmUp stays Unknown.
                    if (hrPrinter != null && printerDeviceFromHrDevice != null)
                    {
                        switch (printerDeviceFromHrDevice.Status)
                        {
                            case HrDeviceStatus.Running:
                                switch (hrPrinter.Status)
                                {
                                    case HrPrinterStatus.Other:
                                        printerStatus.OverallPrinterStatus = OverallPrinterStatus.Standby;
                                        break;
                                    case HrPrinterStatus.Idle:
                                        printerStatus.OverallPrinterStatus = OverallPrinterStatus.Idle;
                                        break;
                                    case HrPrinterStatus.Printing:
                                        printerStatus.OverallPrinterStatus = OverallPrinterStatus.Busy;
                                        break;
                                }

                                break;
                            // For Warning, the offline flag is checked before the low-paper,
                            // low-toner and service flags. If none is set, the overall status
                            // stays Unknown.
                            case HrDeviceStatus.Warning:
                                switch (hrPrinter.Status)
                                {
                                    case HrPrinterStatus.Idle:
                                    case HrPrinterStatus.Printing:
                                        if (hrPrinter.Offline)
                                        {
                                            printerStatus.OverallPrinterStatus = OverallPrinterStatus.MovingOffLine;
                                        }
                                        else if (hrPrinter.PaperState == PaperState.LowPaper || hrPrinter.TonerState == TonerState.LowToner || hrPrinter.ServiceRequested)
                                        {
                                            printerStatus.OverallPrinterStatus = OverallPrinterStatus.NonCriticalAlertActive;
                                        }

                                        break;
                                }

                                break;
                            // Testing disables all three capabilities but leaves the overall
                            // status unchanged.
                            case HrDeviceStatus.Testing:
                                printerStatus.CanPrint = false;
                                printerStatus.CanScan = false;
                                printerStatus.CanFax = false;
                                break;
                            // For Down with status Other, offline wins over the fault flags, and
                            // Unavailable is used when no flag is set. All three capabilities are
                            // turned off for every Down case.
                            case HrDeviceStatus.Down:
                                switch (hrPrinter.Status)
                                {
                                    case HrPrinterStatus.Other:
                                        if (hrPrinter.Offline)
                                        {
                                            printerStatus.OverallPrinterStatus = OverallPrinterStatus.Offline;
                                        }
                                        else if (hrPrinter.PaperState == PaperState.NoPaper || hrPrinter.TonerState == TonerState.NoToner || hrPrinter.ServiceRequested || hrPrinter.Jammed || hrPrinter.DoorOpen)
                                        {
                                            printerStatus.OverallPrinterStatus = OverallPrinterStatus.NonCriticalAlertActive;
                                        }
                                        else
                                        {
                                            printerStatus.OverallPrinterStatus = OverallPrinterStatus.Unavailable;
                                        }

                                        break;
                                    case HrPrinterStatus.WarmUp:
                                        printerStatus.OverallPrinterStatus = OverallPrinterStatus.MovingOnLine;
                                        break;
                                }

                                printerStatus.CanPrint = false;
                                printerStatus.CanScan = false;
                                printerStatus.CanFax = false;
                                break;
                        }
                    }

                    // When the host printer exists, its flags are copied and the global status is
                    // derived from its status. This runs after the block above, so any capability
                    // set there can be overwritten.
                    if (hrPrinter != null)
                    {
                        // Le cas où on a les infos dans HrPrinter
                        printerStatus.InputTrayState = hrPrinter.InputTrayState;
                        printerStatus.OutputTrayState = hrPrinter.OutputTrayState;
                        printerStatus.PaperState = hrPrinter.PaperState;
                        printerStatus.TonerState = hrPrinter.TonerState;
                        printerStatus.ServiceRequested = hrPrinter.ServiceRequested;
                        printerStatus.Offline = hrPrinter.Offline;
                        printerStatus.Jammed = hrPrinter.Jammed;
                        printerStatus.DoorOpen = hrPrinter.DoorOpen;
                        printerStatus.OverduePreventMaint = hrPrinter.OverduePreventMaint;
                        printerStatus.MarkerSupplyMissing = hrPrinter.MarkerSupplyMissing;
                        switch (hrPrinter.Status)
                        {
                            case HrPrinterStatus.Idle:
                                printerStatus.GlobalStatus = powerSave ? DeviceStatus.PowerSave : DeviceStatus.Ready;
                                break;
                            case HrPrinterStatus.Printing:
                                printerStatus.GlobalStatus = DeviceStatus.Processing;
                                break;
                            case HrPrinterStatus.WarmUp:
                                printerStatus.GlobalStatus = DeviceStatus.WarmingUp;
                                break;
                            case default(HrPrinterStatus):
                            case HrPrinterStatus.Other:
                            case HrPrinterStatus.Unknown:
                                // The error conditions are tested before the offline ones in this
                                // if/else chain, so an error wins. In that case print is disabled
                                // and scan and fax become null, meaning unknown.
                                if (hrPrinter.Jammed ||
                                    hrPrinter.MarkerSupplyMissing ||
                                    hrPrinter.TonerState == TonerState.NoToner ||
                                    hrPrinter.OutputTrayState == OutputTrayState.OutputFull ||
                                    hrPrinter.OutputTrayState == OutputTrayState.OutputTrayMissing)
                                {
                                    printerStatus.GlobalStatus = DeviceStatus.Error;
                                    printerStatus.CanPrint = false;
                                    printerStatus.CanScan = null;
                                    printerStatus.CanFax = null;
                                }
                                else if (hrPrinter.DoorOpen ||
                                         hrPrinter.Offline ||
                                         hrPrinter.InputTrayState == InputTrayState.InputTrayEmpty ||
                                         hrPrinter.InputTrayState == InputTrayState.InputTrayMissing ||
                                         hrPrinter.PaperState == PaperState.NoPaper)
                                {
                                    printerStatus.GlobalStatus = DeviceStatus.Offline;
                                }
                                else
                                {
                                    // With no fault flags, the result matches the Idle case:
                                    // PowerSave or Ready depending on the flag.
                                    printerStatus.GlobalStatus = powerSave ? DeviceStatus.PowerSave : DeviceStatus.Ready;
                                }

                                break;

                            default:

                                // Any other printer status value gives an Unknown global status.
                                printerStatus.GlobalStatus = DeviceStatus.Unknown;
                                break;
                        }
                    }
                    else if (printerDeviceFromHrDevice != null)
                    {
                        // With no host printer record, the device status maps directly. Warning
                        // maps to Error, Testing and Down to Offline with all capabilities off,
                        // and any unlisted value leaves Unknown.
                        switch (printerDeviceFromHrDevice.Status)
                        {
                            case HrDeviceStatus.Unknown:
                                printerStatus.GlobalStatus = DeviceStatus.Unknown;
                                break;
                            case HrDeviceStatus.Running:
                                printerStatus.GlobalStatus = DeviceStatus.Ready;
                                break;
                            case HrDeviceStatus.Warning:
                                printerStatus.GlobalStatus = DeviceStatus.Error;
                                break;
                            case HrDeviceStatus.Testing:
                                printerStatus.GlobalStatus = DeviceStatus.Offline;
                                printerStatus.CanPrint = false;
                                printerStatus.CanScan = false;
                                printerStatus.CanFax = false;
                                break;
                            case HrDeviceStatus.Down:
                                printerStatus.GlobalStatus = DeviceStatus.Offline;
                                printerStatus.CanPrint = false;
                                printerStatus.CanScan = false;
                                printerStatus.CanFax = false;
                                break;
                        }
                    }

                    // The status is published as a good value on every path, including the
                    // all-unknown default.
                    return Task.FromResult(DetectedValue.MakeGoodValue(printerStatus));
                },
            };
        }
    }
}
