/*
 * Builds a two-stage chain of monitoring rules over one shared parameter store that the engine
 * passes to every Execution delegate. Each first-stage rule reads intermediate keys such as
 * temp.bravevo.*, temp_fact_*, printmib.* or temp.system and writes a candidate under a
 * temp_result_* key, mostly wrapped with MakeUnsureValue or MakeSureValue. Each second-stage rule
 * names the matching temp_result_* key in its Prerequisites, reads it back and republishes it
 * under a result_* key with MakeProbableValue. The stages are also crossed once, because the
 * first-stage MFP rule needs result_model, which only the second-stage model rule produces. Null
 * or empty strings and lists give DetectedValue.Invalid instead of a value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Supplies;
using AgentAndBackendCommons.Shared.Trays;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
using NodaTime;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.ExpertSystem.Rules.Common
{
    /// <summary>
    /// Holds no fields, so the rules share nothing but the parameter store. Each rule completes
    /// synchronously through Task.FromResult and ignores the ctx and ct arguments.
    /// </summary>
    internal sealed class PublishResult : IMonitoringRuleSet
    {
        /// <summary>Nom du <c>RuleSet</c>.</summary>
        public string RuleSetName => "PublishResult";

        /// <summary>Produit les <c>Rule</c>s de ce <c>RuleSet</c>.</summary>
        /// <returns>Enumération des <c>Rule</c>s du <c>RuleSet</c>.</returns>
        public IEnumerable<MonitoringRule> GetRules()
        {
            // Passes the model string through from temp.bravevo.model to temp_result_model, which
            // PublishModel later promotes to result_model.
            yield return new MonitoringRule()
            {
                Id = "PublishTempModel",
                Key = "temp_result_model",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.Completed("temp.bravevo.model"),
                Execution = (param, ctx, ct) =>
                {
                    string? bravevoModel = param.Get<string>("temp.bravevo.model");
                    
                    // A null and an empty string are treated the same way, so "" never reaches
                    // temp_result_model and is reported as Invalid.
                    if (string.IsNullOrEmpty(bravevoModel)) 
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeUnsureValue(bravevoModel, default));
                }
            };

            // Follows the same pattern as the model rule, copying temp.bravevo.serial to
            // temp_result_serial for PublishSerial to promote.
            yield return new MonitoringRule()
            {
                Id = "PublishTempSerial",
                Key = "temp_result_serial",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.Completed("temp.bravevo.serial"),
                Execution = (param, ctx, ct) =>
                {
                    string? bravevoSerial = param.Get<string>("temp.bravevo.serial");
                    
                    if (string.IsNullOrEmpty(bravevoSerial)) 
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeUnsureValue(bravevoSerial, default));
                }
            };

            // The only rule in this set whose prerequisite is a result_* key, so result_model must
            // exist, via PublishTempModel and then PublishModel, before this rule can run, and
            // result_is_mfp in turn waits on this rule.
            yield return new MonitoringRule()
            {
                Id = "PublishTempIsMFP",
                Key = "temp_result_is_mfp",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.And(Prerequisite.Exists("result_model")),
                Execution = (param, ctx, ct) =>
                {
                    // A value already stored under temp_fact_is_mfp, whether true or false, takes
                    // precedence over any model-name heuristic and is wrapped with MakeSureValue.
                    bool? bravevoIsMFP = param.Get<bool?>("temp_fact_is_mfp");
                    if (bravevoIsMFP != null) 
                        return Task.FromResult(DetectedValue.MakeSureValue(bravevoIsMFP, default));

                    string? model = param.Get<string?>("result_model");
                    // Uses a case-insensitive substring test. A model of "X MFP 40" matches and
                    // yields true through MakeGoodValue, while "Laser 200" falls through.
                    if (!string.IsNullOrEmpty(model) && model.IndexOf("mfp", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return Task.FromResult(DetectedValue.MakeGoodValue(true, default));
                    
                    // With no stored fact and no match in the model name, the rule still publishes
                    // false, not Invalid, so result_is_mfp always receives a boolean from this
                    // path.
                    return Task.FromResult(DetectedValue.MakeUnsureValue(false, default));
                }
            };

            // The capability rules from here on share one three-step fallback: a temp_fact_* value
            // wins with MakeSureValue, then a probed value is used with MakeUnsureValue, and
            // otherwise the rule publishes false.
            yield return new MonitoringRule()
            {
                Id = "PublishTempIsColorCapable",
                Key = "temp_result_is_color_capable",
                Reliability = 0.6F,
                Prerequisites = Prerequisite.Completed("temp.bravevo.iscolorcapable", false),
                Execution = (param, ctx, ct) =>
                {
                    bool? bravevoIsColorCapable = param.Get<bool?>("temp_fact_is_color_capable");
                    if (bravevoIsColorCapable != null) 
                        return Task.FromResult(DetectedValue.MakeSureValue(bravevoIsColorCapable, default));

                    // Reached only when temp_fact_is_color_capable is null. The probed value comes
                    // from the same key that the prerequisite waits on.
                    bool? fIsColorCapable = param.Get<bool?>("temp.bravevo.iscolorcapable");
                    if (fIsColorCapable != null)
                        return Task.FromResult(DetectedValue.MakeUnsureValue(fIsColorCapable, default));
                    
                    // Both sources missing gives false, not Invalid, so
                    // temp_result_is_color_capable is always a boolean once this rule runs.
                    return Task.FromResult(DetectedValue.MakeUnsureValue(false, default));
                }
            };

            // The same fallback as the color rule, except that the probed source here is
            // printmib.duplexcapable.
            yield return new MonitoringRule()  
            {
                Id = "PublishTempIsDuplexCapable",
                Key = "temp_result_is_duplex_capable",
                Prerequisites = Prerequisite.Completed("printmib.duplexcapable", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    bool? bravevoIsDuplexCapable = param.Get<bool?>("temp_fact_is_duplex_capable");
                    if (bravevoIsDuplexCapable != null) 
                        return Task.FromResult(DetectedValue.MakeSureValue(bravevoIsDuplexCapable, default));

                    bool? printMibDuplexCapable = param.Get<bool?>("printmib.duplexcapable");
                    if (printMibDuplexCapable != null)
                        return Task.FromResult(DetectedValue.MakeUnsureValue(printMibDuplexCapable, default));
                    
                    return Task.FromResult(DetectedValue.MakeUnsureValue(false, default));
                }
            };
            
            // Identical in structure to the duplex rule, reading temp_fact_is_large_capable first
            // and printmib.islargecapable second.
            yield return new MonitoringRule()  
            {
                Id = "PublishTempIsLargeCapable",
                Key = "temp_result_is_large_capable",
                Prerequisites = Prerequisite.Completed("printmib.islargecapable", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    bool? bravevoIsLargeCapable = param.Get<bool?>("temp_fact_is_large_capable");
                    if (bravevoIsLargeCapable != null) 
                        return Task.FromResult(DetectedValue.MakeSureValue(bravevoIsLargeCapable, default));

                    bool? printMibLargeCapable = param.Get<bool?>("printmib.islargecapable");
                    if (printMibLargeCapable != null)
                        return Task.FromResult(DetectedValue.MakeUnsureValue(printMibLargeCapable, default));
                    
                    return Task.FromResult(DetectedValue.MakeUnsureValue(false, default));
                }
            };

            // No Prerequisites are assigned here, so the rule carries whatever default
            // MonitoringRule gives that property, and it has no probed source between the stored
            // fact and false.
            yield return new MonitoringRule()  
            {
                Id = "PublishTempIsScanCapable",
                Key = "temp_result_is_scan_capable",
                Reliability = 0.1F,
                Execution = (param, ctx, ct) =>
                {
                    bool? bravevoIsScanCapable = param.Get<bool?>("temp_fact_is_scan_capable");
                    if (bravevoIsScanCapable != null) 
                        return Task.FromResult(DetectedValue.MakeSureValue(bravevoIsScanCapable, default));
                    
                    return Task.FromResult(DetectedValue.MakeUnsureValue(false, default));
                }
            };
            
            // Mirrors the scan rule, with no prerequisites and no probed source, reading only
            // temp_fact_is_fax_capable.
            yield return new MonitoringRule()  
            {
                Id = "PublishTempIsFaxCapable",
                Key = "temp_result_is_fax_capable",
                Reliability = 0.1F,
                Execution = (param, ctx, ct) =>
                {
                    bool? bravevoIsFaxCapable = param.Get<bool?>("temp_fact_is_fax_capable");
                    if (bravevoIsFaxCapable != null) 
                        return Task.FromResult(DetectedValue.MakeSureValue(bravevoIsFaxCapable, default));
                    
                    return Task.FromResult(DetectedValue.MakeUnsureValue(false, default));
                }
            };

            // Converts the raw supply list read from temp.bravevo.checksupplies into
            // DetectedSupply objects, keeping the input order and count.
            yield return new MonitoringRule()
            {
                Id = "PublishTempSupplies",
                Key = "temp_result_supplies",
                Prerequisites = Prerequisite.Completed("temp.bravevo.checksupplies", false),
                Reliability = 0.1F,
                Execution = (param, ctx, ct) =>
                {
                    List<PrintMibSupply>? supplies = param.Get<List<PrintMibSupply>?>("temp.bravevo.checksupplies");
                    
                    // An empty list is treated like a missing one, so a device that reports zero
                    // supplies publishes Invalid rather than an empty list.
                    if (supplies == null || supplies.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    // Reads this flag once and passes it unchanged to every CreateBravevoSupply
                    // call in the loop.
                    bool reverseWaste = param.Get<bool>("ignore.lifecycle.reversewaste");
                    // Sized to the input count because exactly one DetectedSupply is added per
                    // input supply.
                    List<DetectedSupply> detectedSupplies = new List<DetectedSupply>(supplies.Count);
                    foreach (var supply in supplies)
                    {
                        detectedSupplies.Add(supply.CreateBravevoSupply(reverseWaste));
                    }

                    return Task.FromResult(DetectedValue.MakeUnsureValue(detectedSupplies, default));
                }
            };

            // Chooses an uptime from two sources, the temp.system object and the
            // temp.host.hrsystem object. Either object may be null, and either object's Uptime may
            // also be null.
            yield return new MonitoringRule()  
            {
                Id = "PublishTempUptime",
                Key = "temp_result_uptime",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.And(Prerequisite.Completed("temp.system"), Prerequisite.Completed("temp.host.hrsystem")),
                Execution = (param, ctx, ct) =>
                {
                    var systemMibUptime = param.Get<Models.SysMib.SystemMib?>("temp.system");
                    var hostMibUptime = param.Get<Models.HostMib.HrSystem?>("temp.host.hrsystem");

                    // Neither object is present, so there is nothing to choose from.
                    if (systemMibUptime == null && hostMibUptime == null)
                        return Task.FromResult(DetectedValue.Invalid);

                    // Only the host object exists, so its Uptime is used when present and Invalid
                    // is returned otherwise.
                    if (systemMibUptime == null)
                    {
                        if (hostMibUptime!.Uptime == null)
                            return Task.FromResult(DetectedValue.Invalid);
                        
                        return Task.FromResult(DetectedValue.MakeUnsureValue(hostMibUptime?.Uptime, default));
                    }
                    
                    // Only the system object exists, so its Uptime is used when present and
                    // Invalid is returned otherwise.
                    if (hostMibUptime == null)
                    {
                        if (systemMibUptime.Uptime == null)
                            return Task.FromResult(DetectedValue.Invalid);

                        return Task.FromResult(DetectedValue.MakeUnsureValue(systemMibUptime.Uptime, default));
                    }

                    // From here both objects exist. When both uptimes are set, the larger one
                    // wins. For example, a system value of 100 s and a host value of 50 s returns
                    // 100 s. Equal values or a larger host value fall through to the host value at
                    // the end.
                    if (systemMibUptime.Uptime != null && hostMibUptime.Uptime != null)
                    {
                        if (systemMibUptime.Uptime > hostMibUptime.Uptime)
                            return Task.FromResult(DetectedValue.MakeUnsureValue(systemMibUptime.Uptime, default));
                    }

                    // The host object exists but holds no uptime, so the system value is used.
                    if (hostMibUptime.Uptime == null && systemMibUptime.Uptime != null)
                        return Task.FromResult(DetectedValue.MakeUnsureValue(systemMibUptime.Uptime, default));
                    
                    // This is reached when both objects exist and either the host value is not
                    // smaller or the system uptime is null. The host value is returned in
                    // every such case.
                    return Task.FromResult(DetectedValue.MakeUnsureValue(hostMibUptime.Uptime, default));
                }
            };
            
            // Copies the name from temp.bravevo.name to temp_result_name, turning a null or empty
            // name into Invalid.
            yield return new MonitoringRule()  
            {
                Id = "PublishTempName",
                Key = "temp_result_name",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.Completed("temp.bravevo.name", false),
                Execution = (param, ctx, ct) =>
                {
                    string? bravevoName = param.Get<string>("temp.bravevo.name");
                    
                    if (!string.IsNullOrEmpty(bravevoName)) 
                        return Task.FromResult(DetectedValue.MakeUnsureValue(bravevoName, default));

                    return Task.FromResult(DetectedValue.Invalid);
                }
            };
            
            // Copies the location from temp.bravevo.location to temp_result_location, with the
            // same null-or-empty rule as the name.
            yield return new MonitoringRule()  
            {
                Id = "PublishTempLocation",
                Key = "temp_result_location",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.Completed("temp.bravevo.location", false),
                Execution = (param, ctx, ct) =>
                {
                    string? bravevoLocation = param.Get<string>("temp.bravevo.location");
                    
                    if (!string.IsNullOrEmpty(bravevoLocation)) 
                        return Task.FromResult(DetectedValue.MakeUnsureValue(bravevoLocation, default));

                    return Task.FromResult(DetectedValue.Invalid);
                }
            };
            
            // Passes the input tray list from temp.bravevo.checkinputs through unchanged. A null
            // or zero-length list becomes Invalid.
            yield return new MonitoringRule()
            {
                Id = "PublishTempInputTrays",
                Key = "temp_result_input_trays",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.Completed("temp.bravevo.checkinputs"),
                Execution = (param, ctx, ct) =>
                {
                    List<InputTray>? trays = param.Get<List<InputTray>?>("temp.bravevo.checkinputs");
                    
                    if (trays == null || trays.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeUnsureValue(trays, default));
                }
            };

            // Passes the output tray list from temp.bravevo.checkoutputs through unchanged, with
            // the same empty-list rule as the input trays.
            yield return new MonitoringRule()
            {
                Id = "PublishTempOutputTrays",
                Key = "temp_result_output_trays",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.Completed("temp.bravevo.checkoutputs"),
                Execution = (param, ctx, ct) =>
                {
                    List<OutputTray>? trays = param.Get<List<OutputTray>?>("temp.bravevo.checkoutputs");
                    
                    if (trays == null || trays.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeUnsureValue(trays, default));
                }
            };
            
            // Requires both the temp.alerts.needswalk condition and completion of
            // temp.bravevo.alerts before it runs. PublishAlerts repeats the same needswalk
            // condition.
            yield return new MonitoringRule()
            {
                Id = "PublishTempAlerts",
                Key = "temp_result_alerts",
                Reliability = 0.1F,
                Prerequisites = Prerequisite.And(Prerequisite.True("temp.alerts.needswalk", false), Prerequisite.Completed("temp.bravevo.alerts", false)),
                Execution = (param, ctx, ct) =>
                {
                    List<AgentAndBackendCommons.Shared.Alerts.Alert>? alerts = param.Get<List<AgentAndBackendCommons.Shared.Alerts.Alert>?>("temp.bravevo.alerts");
                    
                    // An alert list with no entries publishes Invalid, so result_alerts is never
                    // set to an empty list by this chain.
                    if (alerts == null || alerts.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeUnsureValue(alerts, default));
                }
            };
            
            // Takes the vendor part of the value tuple stored under temp.bravevo.vendorandoem.
            // Unlike the other second-stage rules, it reads a temp.bravevo key directly, not a
            // temp_result_* key.
            yield return new MonitoringRule()
            {
                Id = "PublishVendor",
                Key = "result_vendor",
                Prerequisites = Prerequisite.Completed("temp.bravevo.vendorandoem"),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    string bravevoVendor = param.Get<(string vendor, string oem)>("temp.bravevo.vendorandoem").vendor;

                    if (!string.IsNullOrEmpty(bravevoVendor))
                        return Task.FromResult(DetectedValue.MakeProbableValue(bravevoVendor, default));
                    
                    // When the tuple's vendor is null or empty, the rule falls back to any value
                    // already stored under result_vendor, the same key this rule publishes to, and
                    // republishes it.
                    string? vendor = param.Get<string>("result_vendor");
                    if (!string.IsNullOrEmpty(vendor)) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(vendor, default));
                    
                    return Task.FromResult(DetectedValue.Invalid);
                }
            };

            // The same two-step lookup as PublishVendor, using the tuple's oem part and then
            // falling back to result_oem.
            yield return new MonitoringRule()
            {
                Id = "PublishOem",
                Key = "result_oem",
                Prerequisites = Prerequisite.Completed("temp.bravevo.vendorandoem"),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    string bravevoOem = param.Get<(string vendor, string oem)>("temp.bravevo.vendorandoem").oem;

                    if (!string.IsNullOrEmpty(bravevoOem))
                        return Task.FromResult(DetectedValue.MakeProbableValue(bravevoOem, default));
                    
                    string? oem = param.Get<string>("result_oem");
                    if (!string.IsNullOrEmpty(oem))
                        return Task.FromResult(DetectedValue.MakeProbableValue(oem, default));

                    return Task.FromResult(DetectedValue.Invalid);
                }
            };

            // Promotes temp_result_serial to result_serial with MakeProbableValue. It repeats the
            // empty check, so an empty serial stays Invalid at this stage.
            yield return new MonitoringRule()
            {
                Id = "PublishSerial",
                Key = "result_serial",
                Reliability = 0.6F,
                Prerequisites = Prerequisite.Completed("temp_result_serial"),
                Execution = (param, ctx, ct) =>
                {
                    var serial = param.Get<string?>("temp_result_serial");
                    
                    if (string.IsNullOrEmpty(serial)) 
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeProbableValue(serial, default));
                }
            };

            // Promotes temp_result_model to result_model. This output is the prerequisite that
            // PublishTempIsMFP waits on.
            yield return new MonitoringRule()
            {
                Id = "PublishModel",
                Key = "result_model",
                Reliability = 0.6F,
                Prerequisites = Prerequisite.Completed("temp_result_model"),
                Execution = (param, ctx, ct) =>
                {
                    string? model = param.Get<string>("temp_result_model");
                    
                    if (string.IsNullOrEmpty(model)) 
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeProbableValue(model, default));
                }
            };

            yield return new MonitoringRule()
            {
                Id = "PublishIsMFP",
                Key = "result_is_mfp",
                Prerequisites = Prerequisite.Completed("temp_result_is_mfp"),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    // The first-stage MFP rule always publishes true or false, so the null branch
                    // below is reached only when that key holds no boolean.
                    bool? isMfp = param.Get<bool?>("temp_result_is_mfp");
                    if (isMfp != null) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(isMfp, default));

                    // A missing MFP value is published as false rather than Invalid. The other
                    // boolean capability rules below follow the same convention.
                    return Task.FromResult(DetectedValue.MakeProbableValue(false, default));
                }
            };
            
            // Each capability promotion from here to the fax rule copies a temp_result_is_*
            // boolean to its result_is_* key and publishes false when it is null.
            yield return new MonitoringRule()        
            {
                Id = "PublishIsColorCapable",
                Key = "result_is_color_capable",
                Reliability = 0.6F,
                Prerequisites = Prerequisite.Completed("temp_result_is_color_capable", false),
                Execution = (param, ctx, ct) =>
                {
                    bool? isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
                    if (isColorCapable != null) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(isColorCapable, default));

                    return Task.FromResult(DetectedValue.MakeProbableValue(false, default));
                }
            };
            
            yield return new MonitoringRule()  
            {
                Id = "PublishIsDuplexCapable",
                Key = "result_is_duplex_capable",
                Prerequisites = Prerequisite.Completed("temp_result_is_duplex_capable", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    bool? isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");

                    if (isDuplexCapable != null) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(isDuplexCapable, default));

                    return Task.FromResult(DetectedValue.MakeProbableValue(false, default));
                }
            };
            
            // Same as the duplex promotion but for the large-format flag produced by
            // PublishTempIsLargeCapable.
            yield return new MonitoringRule()  
            {
                Id = "PublishIsLargeCapable",
                Key = "result_is_large_capable",
                Prerequisites = Prerequisite.Completed("temp_result_is_large_capable", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    bool? isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");

                    if (isLargeCapable != null) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(isLargeCapable, default));

                    return Task.FromResult(DetectedValue.MakeProbableValue(false, default));
                }
            };

            // The scan and fax promotions use a Reliability of 0.1, lower than the 0.6 used by the
            // other capability promotions.
            yield return new MonitoringRule()  
            {
                Id = "PublishIsScanCapable",
                Key = "result_is_scan_capable",
                Prerequisites = Prerequisite.Completed("temp_result_is_scan_capable", false),
                Reliability = 0.1F,
                Execution = (param, ctx, ct) =>
                {
                    bool? isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");

                    if (isScanCapable != null) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(isScanCapable, default));
                    
                    return Task.FromResult(DetectedValue.MakeProbableValue(false, default));
                }
            };
            
            yield return new MonitoringRule()  
            {
                Id = "PublishIsFaxCapable",
                Key = "result_is_fax_capable",
                Prerequisites = Prerequisite.Completed("temp_result_is_fax_capable", false),
                Reliability = 0.1F,
                Execution = (param, ctx, ct) =>
                {
                    bool? isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");
                    if (isFaxCapable != null) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(isFaxCapable, default));
                    
                    return Task.FromResult(DetectedValue.MakeProbableValue(false, default));
                }
            };

            // Publishes the DetectedSupply list built by PublishTempSupplies after running
            // CheckSupplyCoherence on each entry.
            yield return new MonitoringRule()
            {
                Id = "PublishSupplies",
                Key = "result_supplies",
                Prerequisites = Prerequisite.Completed("temp_result_supplies", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    List<DetectedSupply>? supplies = param.Get<List<DetectedSupply>?>("temp_result_supplies");
                    
                    // The list is already non-empty when PublishTempSupplies produced it, so this
                    // check matters only if temp_result_supplies was written from somewhere else.
                    if (supplies == null || supplies.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    // Runs on the same list object that is read from the store and then published,
                    // so whatever CheckSupplyCoherence does to an entry is visible in
                    // result_supplies.
                    foreach (var supply in supplies)
                    {
                        supply.CheckSupplyCoherence();
                    }

                    return Task.FromResult(DetectedValue.MakeProbableValue(supplies, default));
                }
            };
            
            // Reads the uptime chosen by PublishTempUptime as a nullable TimeSpan.
            yield return new MonitoringRule()
            {
                Id = "PublishUptime",
                Key = "result_uptime",
                Prerequisites = Prerequisite.Completed("temp_result_uptime", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    TimeSpan? uptime = param.Get<TimeSpan?>("temp_result_uptime");
                    
                    // A null uptime, for example when the chosen source had no value, becomes
                    // Invalid rather than a zero duration.
                    if (uptime != null) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(uptime, default));

                    return Task.FromResult(DetectedValue.Invalid);
                }
            };

            // Promotes temp_result_name to result_name, keeping the rule that a null or empty name
            // is Invalid.
            yield return new MonitoringRule()
            {
                Id = "PublishName",
                Key = "result_name",
                Prerequisites = Prerequisite.Completed("temp_result_name", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    string? name = param.Get<string>("temp_result_name");
                    
                    if (!string.IsNullOrEmpty(name)) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(name, default));

                    return Task.FromResult(DetectedValue.Invalid);
                }
            };

            // Promotes temp_result_location to result_location under the same null-or-empty rule
            // as the name.
            yield return new MonitoringRule()
            {
                Id = "PublishLocation",
                Key = "result_location",
                Prerequisites = Prerequisite.Completed("temp_result_location", false),
                Reliability = 0.6F,
                Execution = (param, ctx, ct) =>
                {
                    string? location = param.Get<string>("temp_result_location");
                    
                    if (!string.IsNullOrEmpty(location)) 
                        return Task.FromResult(DetectedValue.MakeProbableValue(location, default));

                    return Task.FromResult(DetectedValue.Invalid);
                }
            };
            
            // Promotes the input tray list unchanged. The count check repeats the first-stage
            // check, so a zero-length list is still Invalid.
            yield return new MonitoringRule()
            {
                Id = "PublishInputTrays",
                Key = "result_input_trays",
                Reliability = 0.6F,
                Prerequisites = Prerequisite.Completed("temp_result_input_trays"),
                Execution = (param, ctx, ct) =>
                {
                    List<InputTray>? trays = param.Get<List<InputTray>?>("temp_result_input_trays");
                    
                    if (trays == null || trays.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeProbableValue(trays, default));
                }
            };

            // Promotes the output tray list unchanged, with the same zero-length check as the
            // input trays.
            yield return new MonitoringRule()
            {
                Id = "PublishOutputTrays",
                Key = "result_output_trays",
                Reliability = 0.6F,
                Prerequisites = Prerequisite.Completed("temp_result_output_trays"),
                Execution = (param, ctx, ct) =>
                {
                    List<OutputTray>? trays = param.Get<List<OutputTray>?>("temp_result_output_trays");
                    
                    if (trays == null || trays.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeProbableValue(trays, default));
                }
            };
            
            // Is gated like PublishTempAlerts on temp.alerts.needswalk, so the promotion stays
            // skipped whenever the first-stage alert rule was skipped for that reason.
            yield return new MonitoringRule()
            {
                Id = "PublishAlerts",
                Key = "result_alerts",
                Reliability = 0.6F,
                Prerequisites = Prerequisite.And(Prerequisite.True("temp.alerts.needswalk", false), Prerequisite.Completed("temp_result_alerts", false)),
                Execution = (param, ctx, ct) =>
                {
                    List<AgentAndBackendCommons.Shared.Alerts.Alert>? alerts = param.Get<List<AgentAndBackendCommons.Shared.Alerts.Alert>?>("temp_result_alerts");
                    
                    if (alerts == null || alerts.Count == 0)
                        return Task.FromResult(DetectedValue.Invalid);

                    return Task.FromResult(DetectedValue.MakeProbableValue(alerts, default));
                }
            };
        }
    }
}
