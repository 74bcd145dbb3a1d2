/*
 * Builds the host-resource monitoring rules: each rule reads a subtree under the host root through
 * ctx.Snmp, parses rows with the model's GetPropertyFromPdu, and publishes a DetectedValue under
 * its key, or Invalid when the walk yields nothing. Several rules share a key (device list, system
 * info) with different prerequisites or reliability. Some rules read earlier results through
 * param.Get to detect changes: the status/errors rule compares a fresh walk with the stored device
 * list, and its boolean result is a prerequisite of the device list refresh rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.HostMib;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.ExpertSystem.Rules.Common
{
	public sealed class HostMib : IMonitoringRuleSet
	{
		public string RuleSetName => "HostMib";

		/// <summary>
		/// Rules are produced lazily with yield return, so each enumeration builds new rule objects
		/// with new execution delegates.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{ // 100% reliability 
				Id = "GetHrDevice",
				Key = "temp.host.hrdevice",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),
				Execution = async (param, ctx, ct) =>
				{
					// The walk starts at the host root extended by 3.2.1, and every row is mapped
					// into HrDevice properties by the parser.
					var nextOid = KnownOids.Host.Root.Add(3, 2, 1);
					var hrDevices = await ctx.Snmp.WalkTableAsync<HrDevice>(
						nextOid,
						HrDevice.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);
					if (hrDevices.Count == 0)
					{ // request failed (null) or returned no value (empty)
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(hrDevices);

				}
			};

			// Publishes to the same key as GetHrDevice and also waits for the decoder step. It
			// also requires the status-changed fact produced by GetHrDeviceStatusAndErrors, so the
			// full device table is walked again only after a status or error change.
			yield return new MonitoringRule
			{
				Id = "UpdateHrDeviceIfStatusChanged",
				Key = "temp.host.hrdevice",
				Reliability = 1.0,
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("temp.bravevo.generatedecoder", true),
					Prerequisite.True("temp.facts.hrdevices.status.changed", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var nextOid = KnownOids.Host.HrDeviceTableEntry;
					var hrDevices = await ctx.Snmp.WalkTableAsync<HrDevice>(
						nextOid,
						HrDevice.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);
					if (hrDevices.Count == 0)
					{ // request failed (null) or returned no value (empty)
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakeGoodValue(hrDevices);

				}
			};

			yield return new MonitoringRule
			{
				Id = "GetHrDeviceStatusAndErrors",
				Key = "temp.facts.hrdevices.status.changed",
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					// The previous device list from the earlier scan is the baseline. With no
					// stored list, the baseline is empty, so every walked device counts as new and
					// the result is true.
					var oldHrDevices = param.Get<List<HrDevice>>("temp.host.hrdevice") ?? new List<HrDevice>();

					// Rows are parsed into the narrower HrDeviceForStatusAndErrors type, although
					// the parser passed in is HrDevice's.
					var hrDevices = await ctx.Snmp.WalkTableAsync<HrDeviceForStatusAndErrors>(
						KnownOids.Host.HrDeviceTableEntry,
						HrDevice.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);

					if (hrDevices.Count <= 0)
					{ // request failed (null) or returned no value (empty)
						return DetectedValue.Invalid;
					}

					var hasDeviceStatusErrorChanged = false;
					// Devices are matched by Index. For example, old index 1 with status 2 and new
					// index 1 with status 5 sets the flag. Only indexes present in the new walk
					// are checked, so an index that disappeared does not set it.
					foreach (var device in hrDevices)
					{
						var oldDevice = oldHrDevices.FirstOrDefault(x => x.Index == device.Index);
						if (oldDevice != null)
						{
							if (oldDevice.Status != device.Status)
							{
								hasDeviceStatusErrorChanged = true;
							}

							if (oldDevice.Errors != device.Errors)
							{
								hasDeviceStatusErrorChanged = true;
							}
						}
						else
						{
							// An index not present in the previous list counts as a change.
							hasDeviceStatusErrorChanged = true;
						}
					}
					return DetectedValue.MakeGoodValue(hasDeviceStatusErrorChanged);

				}
			};

			yield return new MonitoringRule
			{ // 100% reliability 
				Id = "GetHrPrinter",
				Key = "temp.host.hrprinter",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),
				Execution = async (param, ctx, ct) =>
				{
					// The previously published printer, if any, is read before the walk so the new
					// reading can be compared with it.
					var oldValue = param.Get<HrPrinter>("temp.host.hrprinter");
					// get all the printers
					var oid = KnownOids.Host.Root.Add(3, 5, 1);
					var prtTableEntry = await ctx.Snmp.WalkTableAsync<HrPrinter>(
						oid,
						HrPrinter.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);
					if (prtTableEntry.Count == 0)
					{ // request failed (null) or returned no value (empty)
						return DetectedValue.Invalid;
					}

					var prtPrinters = new List<HrPrinter>(prtTableEntry.Count);
					foreach (var printer in prtTableEntry)
					{ // filter printers that have relevant infos
						// Rows with neither Status nor ErrorState are dropped, because they give
						// nothing to compare or report.
						if (!printer.Status.HasValue
							&& !printer.ErrorState.HasValue)
						{
							continue;
						}
						prtPrinters.Add(printer);
					}

					if (prtPrinters.Count == 0)
					{ // no printer has relevant infos
						return DetectedValue.Invalid;
					}
					// Only the first remaining row is published, so other printer rows in the
					// table are discarded.
					var hrPrinter = prtPrinters.First();
					// The change flag is set only when there is a previous value and Status or
					// ErrorState differs. With no previous value, the flag is left as the new
					// object has it.
					if (oldValue != null)
					{
						if (hrPrinter.Status != oldValue.Status)
						{
							hrPrinter.HasChangedSinceLastScan = true;
						}
						if (hrPrinter.ErrorState != oldValue.ErrorState)
						{
							hrPrinter.HasChangedSinceLastScan = true;
						}
					}
					return DetectedValue.MakeGoodValue(hrPrinter);

				}
			};

			yield return new MonitoringRule
			{ // 100% reliability 
				Id = "GetHrSystem",
				Key = "temp.host.hrsystem",
				Reliability = 1.0,
				Prerequisites = Prerequisite.Completed("temp.bravevo.generatedecoder", true),
				Execution = async (param, ctx, ct) =>
				{
					var oid = KnownOids.Host.Root.Add(1);
					var hrSystem = await ctx.Snmp.WalkObjectAsync<HrSystem>(oid, HrSystem.GetPropertyFromPdu, ct, ctx.Encodings);
					if (hrSystem == null)
					{ // request failed or returned no value
						return DetectedValue.Invalid;
					}
					return DetectedValue.MakeGoodValue(hrSystem);
				}
			};

			// Shares the hrsystem key with GetHrSystem at lower reliability and has no
			// prerequisite. It updates only the uptime on the stored object, or on a fresh
			// HrSystem when none is stored.
			yield return new MonitoringRule
			{ // 90% reliability 
				Id = "GetHrSystemUptime",
				Key = "temp.host.hrsystem",
				Reliability = 0.9,
				Execution = async (@param, ctx, ct) =>
				{
					var oldHrSysInfos = param.Get<HrSystem>("temp.host.hrsystem") ?? new HrSystem();
					var oid = KnownOids.Host.Root.Add(1, 1);
					// Only the first child under the host root extended by 1.1 is fetched, and its
					// first varbind is read as a time span.
					var pdu = await ctx.Snmp.GetFirstChild(oid, ct);
					if (pdu == null)
					{ // request failed
						return DetectedValue.Invalid;
					}
					var uptimehrSys = pdu[0].GetValueAsTimeSpan() ?? TimeSpan.Zero;
					// A missing or unparseable time span becomes zero, and zero is treated the
					// same as no answer.
					if (uptimehrSys == TimeSpan.Zero)
					{ // return no value
						return DetectedValue.Invalid;
					}
					oldHrSysInfos.Uptime = uptimehrSys;
					return DetectedValue.MakeGoodValue(oldHrSysInfos);
				}
			};

			yield return new MonitoringRule
			{ // 60% reliabiltiy 
				Id = "GetHostMibStorage",
				Key = "printmib.storage",
				Reliability = 0.6,
				Execution = async (param, ctx, ct) =>
				{
					var nextOid = KnownOids.Host.StorageTableEntries;
					var hrStorages = await ctx.Snmp.WalkTableAsync<HrStorage>(
						nextOid,
						HrStorage.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);
					if (hrStorages.Count == 0)
					{ // request failed (null) or returned no value (empty)
						return DetectedValue.Invalid;
					}

					// Storage tables are published with the lower-grade PrettyGood value, matching
					// this rule's 0.6 reliability.
					return DetectedValue.MakePrettyGoodValue(hrStorages);

				}
			};

			yield return new MonitoringRule
			{ // 60% reliability 
				Id = "GetHostMibDiskStorage",
				Key = "printmib.diskstorage",
				Reliability = 0.6,
				Execution = async (@param, ctx, ct) =>
				{
					var nextOid = KnownOids.Host.DiskStorageTableEntries;
					var hrDiskStorages = await ctx.Snmp.WalkTableAsync<HrDiskStorage>(
						nextOid,
						HrDiskStorage.GetPropertyFromPdu,
						ct,
						ctx.Encodings
					);
					if (hrDiskStorages.Count == 0)
					{ // request failed (null) or returned no value (empty)
						return DetectedValue.Invalid;
					}

					return DetectedValue.MakePrettyGoodValue(hrDiskStorages);

				}
			};
		}

	}
}
