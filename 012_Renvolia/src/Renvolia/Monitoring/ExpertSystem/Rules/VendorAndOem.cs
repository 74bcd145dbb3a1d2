/*
 * A rule set that gives the expert system four rules, each reading one area of a device over SNMP
 * and returning what it found as a DetectedValue. Each find method walks a table or object through
 * ctx.Snmp and decodes strings with ctx.Encodings. The Mini classes below receive the walked
 * columns through their OidIndex attributes. A missing or empty result becomes
 * DetectedValue.Invalid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.HostMib;
using Renvolia.Monitoring.ExpertSystem.Models.Pwg;
using Renvolia.Monitoring.ExpertSystem.Models.SysMib;
using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
using Renvolia.Serialization.Json;
using System.Linq;
using Renvolia.Monitoring.ExpertSystem.Models;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	public class VendorAndOem : IMonitoringRuleSet
	{
		public string RuleSetName => nameof(VendorAndOem);

		/// <summary>
		/// Each Execution delegate receives the rule parameters, the host context and a
		/// cancellation token; none of the find methods here reads param.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			yield return new MonitoringRule
			{
				Id = "GetCurrentAndConsoleLocalization",
				Key = "temp.find.encodings",
				Reliability = 0.6,
				Execution = findEncodings
			};
			// This rule and the next two wait for the rule keyed temp.bravevo.computeencoding.
			// The encodings rule has no prerequisite.
			yield return new MonitoringRule
			{
				Id = "GetSysOidAndDescription",
				Key = "temp.find.getsys",
				Prerequisites = Prerequisite.Completed("temp.bravevo.computeencoding"),
				Reliability = 0.6,
				Execution = findSystem
			};
			yield return new MonitoringRule
			{
				Id = "GetHrDeviceIdAndDescription",
				Key = "temp.find.gethr",
				Prerequisites = Prerequisite.Completed("temp.bravevo.computeencoding"),
				Reliability = 0.6,
				Execution = findHostDevice
			};
			yield return new MonitoringRule
			{
				Id = "GetPwgNameAndCapabilities",
				Key = "temp.find.getpwg",
				Prerequisites = Prerequisite.Completed("temp.bravevo.computeencoding"),
				Reliability = 0.6,
				Execution = findPwg
			};
		}

		#region getEncodings...

		private static async Task<DetectedValue> findEncodings(JsonObject param, HostContext ctx, System.Threading.CancellationToken ct)
		{
			List<MiniPrtGeneral>? infos = await ctx.Snmp.WalkTableAsync<MiniPrtGeneral>(KnownOids.PrintMib.PrtGeneralTableEntry, Models.PrintMib.PrtGeneral.GetPropertyFromPdu, ct, ctx.Encodings);

			if (infos == null || infos.Count == 0)
			{
				return DetectedValue.Invalid;
			}

			// Only the first row of the general table is kept, and it is reported with
			// MakePrettyGoodValue, while the other three rules use MakeGoodValue.
			return DetectedValue.MakePrettyGoodValue(infos.First());
		}
		#endregion

		#region systemMib...

		private static async Task<DetectedValue> findSystem(JsonObject param, HostContext ctx, System.Threading.CancellationToken ct)
		{
			// The system group is walked as a single object rather than a table, so a null result
			// is the only failure case.
			MiniSystemMib? mib = await ctx.Snmp.WalkObjectAsync<MiniSystemMib>(KnownOids.System.Root, Models.SysMib.SystemMib.GetPropertyFromPdu, ct, ctx.Encodings);

			if (mib == null)
			{
				return DetectedValue.Invalid;
			}

			return DetectedValue.MakeGoodValue(mib);
		}
		#endregion

		#region Host Device...

		private static async Task<DetectedValue> findHostDevice(JsonObject param, HostContext ctx, System.Threading.CancellationToken ct)
		{
			// Arcs 3, 2 and 1 are appended to the host root to reach the device table's entries,
			// whose columns 2, 3 and 4 fill MiniHrDevice.
			Oid walkedOid = KnownOids.Host.Root.Add(3, 2, 1);
			List<MiniHrDevice>? infos = await ctx.Snmp.WalkTableAsync<MiniHrDevice>(walkedOid, Models.HostMib.HrDevice.GetPropertyFromPdu, ct, ctx.Encodings);

			if (infos == null || infos.Count == 0)
			{
				return DetectedValue.Invalid;
			}

			// Unlike the other rules, every device row is returned, not just the first.
			return DetectedValue.MakeGoodValue(infos);
		}
		#endregion

		#region Pwg...

		private static async Task<DetectedValue> findPwg(JsonObject param, HostContext ctx, System.Threading.CancellationToken ct)
		{
			List<MiniPwg>? infos = await ctx.Snmp.WalkTableAsync<MiniPwg>(KnownOids.PrinterWorkingGroup.PrinterTableEntries, Models.Pwg.PpmPrinter.GetPropertyFromPdu, ct, ctx.Encodings);

			if (infos == null || infos.Count == 0)
			{
				return DetectedValue.Invalid;
			}

			// Only the first printer row is used when the agent lists several.
			return DetectedValue.MakeGoodValue(infos[0]);
		}
		#endregion

	}

	/// <summary>
	/// Column 2, marked Primary, fills GeneralCurrentLocalization and column 10 fills
	/// ConsoleLocalization; both are nullable and stay null unless the walk sets them.
	/// </summary>
	public sealed class MiniPrtGeneral
	{
		[OidIndex(2, Primary = true)]
		public int? GeneralCurrentLocalization { get; set; }

		[OidIndex(10)]
		public int? ConsoleLocalization { get; set; }
	}

	public sealed class MiniSystemMib
	{
		[OidIndex(1, Primary = true)]
		public string? Description { get; set; }

		[OidIndex(2)]
		public Oid? ObjectOid { get; set; }
	}

	public sealed class MiniHrDevice
	{
		[OidIndex(2, Primary = true)]
		public Oid? Type { get; set; }

		[OidIndex(3)]
		public string? Description { get; set; }

		[OidIndex(4)]
		public Oid? Id { get; set; }
	}

	/// <summary>
	/// IEEE1284DeviceId is typed as a dictionary of string pairs rather than one string, so column
	/// 3 reaches it as key and value entries.
	/// </summary>
	public sealed class MiniPwg
	{
		[OidIndex(2, Primary = true)]
		public string? PrinterName { get; set; }

		[OidIndex(3)]
		public Dictionary<string, string>? IEEE1284DeviceId { get; set; }
	}
}
