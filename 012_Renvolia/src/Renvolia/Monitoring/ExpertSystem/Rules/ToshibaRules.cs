/*
 * Builds the Toshiba monitoring rules that the rules manager runs once their prerequisites hold.
 * Identity and capability rules read one row of the general information table over SNMP. Several
 * of them read it from the row stored under HostTokens.Toshiba.GeneralInfos instead of walking the
 * table again. The page counter rules form a chain: the raw rows are stored under a token, summed
 * into temp.counters.device, then filtered and given the facts' total in counters.values. Each
 * stage waits on the previous stage's key and on temp.counters.totalcnt.haschanged.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using AgentAndBackendCommons.Shared.Devices;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.BarCode;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Custom;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Counters;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// Toshiba rules: model, serial, name, location and firmware from the general information table,
	/// the barcode module's infos, and the page counters (one row per colour mode) summed per function and size;
	/// the capabilities from the module presence columns of the general information table; the model of a Toshiba
	/// made by Lexmark from Lexmark's device infos.
	/// </summary>
	public sealed class ToshibaRules : IMonitoringRuleSet
	{
		/// <summary>
		/// Name that identifies this rule set among the sets loaded by reflection.
		/// </summary>
		public string RuleSetName => "Toshiba";

		/// <summary>The page counters' functions that have a function of their own in a counter key</summary>
		private static readonly Dictionary<ToshibaFunctionMode, FunctionType> Functions = new()
		{
			[ToshibaFunctionMode.Print] = FunctionType.print,
			[ToshibaFunctionMode.Copy] = FunctionType.copy,
			[ToshibaFunctionMode.FaxSend] = FunctionType.faxOut,
			[ToshibaFunctionMode.FaxReceive] = FunctionType.faxIn,
			[ToshibaFunctionMode.Scan] = FunctionType.scan,
			[ToshibaFunctionMode.ListPrint] = FunctionType.report,
		};

		/// <summary>
		/// Each call walks the whole table again, so the model and serial rules each make their own
		/// walk.
		/// </summary>
		private static async Task<ToshibaGeneralInfos?> GetGeneralInfos(HostContext ctx, CancellationToken ct)
		{
			// FirstOrDefault keeps the first row only and yields null when the walk returns no
			// row.
			return (await ctx.Snmp.WalkTableAsync<ToshibaGeneralInfos>(KnownOids.Toshiba.GeneralInfos, ToshibaGeneralInfos.GetPropertyFromPdu, ct, ctx.Encodings)).FirstOrDefault();
		}

		/// <summary>
		/// Turns a missing value into an Invalid result so a rule with a lower reliability, or
		/// another rule set, can still supply the key.
		/// </summary>
		private static DetectedValue GoodOrInvalid(string? value)
		{
			return string.IsNullOrEmpty(value) ? DetectedValue.Invalid : DetectedValue.MakePrettyGoodValue(value);
		}

		/// <summary>
		/// An iterator, so rules are created only as the caller enumerates them; their order here
		/// sets no order of execution, which comes from each rule's prerequisites.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Keyed on result_vendor, while the serial and general-info rules below are keyed on
			// result_oem.
			yield return new MonitoringRule
			{
				Id = "GetToshibaModel",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "toshiba", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) => GoodOrInvalid((await GetGeneralInfos(ctx, ct))?.Model)
			};

			// As the IBM and Dell models made by Lexmark: the maker's name and the separator after it are dropped
			yield return new MonitoringRule
			{
				Id = "GetToshibaModelFromLexmark",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "toshiba"),
					Prerequisite.EqualTo("result_oem", "lexmark", useExisting: false),
					Prerequisite.Completed("temp.lexmark.mps.device", false),
					Prerequisite.Completed("temp.lexmark.prtgeninfos", false)),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					// GetModelName may return null, which GoodOrInvalid turns into Invalid.
					var value = LexmarkHelpers.GetModelName(param.Get<LexmarkMpsDevice>("temp.lexmark.mps.device"), param.Get<LexmarkPrtGenInfos>("temp.lexmark.prtgeninfos"));
					// The check ignores case, so "TOSHIBA X1" and "toshiba X1" are both trimmed.
					if (value != null && value.StartsWith("toshiba", StringComparison.OrdinalIgnoreCase))
					{
						// Skips the seven letters of the name and the one separator after them:
						// "Toshiba X1" becomes "X1".
						value = value.Substring(8);
					}
					return Task.FromResult(GoodOrInvalid(value));
				}
			};

			// The serial goes through CleanupSerialNumber before the empty check, so a serial that
			// cleanup empties also ends as Invalid.
			yield return new MonitoringRule
			{
				Id = "GetToshibaSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) => GoodOrInvalid(RulesHelpers.CleanupSerialNumber((await GetGeneralInfos(ctx, ct))?.SerialNumber))
			};

			// Stores the whole row so the name, location and firmware rules reuse it without a
			// second SNMP walk.
			yield return new MonitoringRule
			{
				Id = "GetToshibaGeneralInfos",
				Key = HostTokens.Toshiba.GeneralInfos,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					var infos = await GetGeneralInfos(ctx, ct);
					return infos == null ? DetectedValue.Invalid : DetectedValue.MakeGoodValue(infos);
				}
			};

			// Waits only for the stored row to exist; a null row or an empty name gives Invalid.
			yield return new MonitoringRule
			{
				Id = "GetToshibaName",
				Key = "result_name",
				Prerequisites = Prerequisite.Exists(HostTokens.Toshiba.GeneralInfos, false),
				Reliability = 0.9,
				Execution = (param, ctx, ct) => Task.FromResult(GoodOrInvalid(param.Get<ToshibaGeneralInfos>(HostTokens.Toshiba.GeneralInfos)?.Name))
			};

			yield return new MonitoringRule
			{
				Id = "GetToshibaLocation",
				Key = "result_location",
				Prerequisites = Prerequisite.Exists(HostTokens.Toshiba.GeneralInfos, false),
				Reliability = 0.9,
				Execution = (param, ctx, ct) => Task.FromResult(GoodOrInvalid(param.Get<ToshibaGeneralInfos>(HostTokens.Toshiba.GeneralInfos)?.Location))
			};

			// Reads the version columns of the stored row, one firmware entry for each.
			yield return new MonitoringRule
			{
				Id = "GetToshibaFirmware",
				Key = "lifecycle.firmware",
				Prerequisites = Prerequisite.Exists(HostTokens.Toshiba.GeneralInfos, false),
				Reliability = 0.9,
				Execution = (param, ctx, ct) =>
				{
					var infos = param.Get<ToshibaGeneralInfos>(HostTokens.Toshiba.GeneralInfos);
					var lst = new List<FirmwareEntry>
					{
						FirmwareEntry.Return("Main", infos?.Version),
						FirmwareEntry.Return("Dsi", infos?.DsiVersion),
						FirmwareEntry.Return("MCpu", infos?.MCpuVersion),
						FirmwareEntry.Return("Scanner", infos?.ScannerRomVersion),
					};
					// Entries with no version are dropped. The result is still a good value when
					// all four are empty, and then it is an empty list.
					return Task.FromResult(DetectedValue.MakeGoodValue(lst.Where(f => !string.IsNullOrEmpty(f.Version)).ToList()));
				}
			};

			// As the other vendors' capabilities: the generic results, but duplex, fax and scan where the general
			// information table says whether the module is there; a device that scans or faxes is an MFP.
			yield return new MonitoringRule
			{
				Id = "GetToshibaCapabilities",
				Key = "temp.toshiba.capabilities",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.Completed(HostTokens.Toshiba.GeneralInfos, false),
					Prerequisite.Completed("temp_result_is_mfp", false),
					Prerequisite.Completed("temp_result_is_duplex_capable", false),
					Prerequisite.Completed("temp_result_is_large_capable", false),
					Prerequisite.Completed("temp_result_is_scan_capable", false),
					Prerequisite.Completed("temp_result_is_fax_capable", false)),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					// infos may be null; each column then reads as missing and the generic result
					// is used.
					var infos = param.Get<ToshibaGeneralInfos>(HostTokens.Toshiba.GeneralInfos);
					// Three states: null when the column is missing, true only for present, false
					// for any other value.
					bool? Present(ToshibaModulePresence? presence) => presence == null ? null : presence == ToshibaModulePresence.present;
					// The module column wins over the generic result; the generic result is used
					// only when the column gives nothing.
					var isScanCapable = Present(infos?.ScanEnabled) ?? param.Get<bool?>("temp_result_is_scan_capable");
					var isFaxCapable = Present(infos?.FaxEnabled) ?? param.Get<bool?>("temp_result_is_fax_capable");
					// Example: ScanEnabled present, FaxEnabled missing and generic fax false give
					// isScanCapable true, isFaxCapable false and isMFP true. isLargeCapable has no
					// Toshiba column and comes from the generic result alone.
					return Task.FromResult(DetectedValue.MakePrettyGoodValue(new JsonObject
					{
						["isMFP"] = isScanCapable == true || isFaxCapable == true || param.Get<bool?>("temp_result_is_mfp") == true,
						["isDuplexCapable"] = Present(infos?.DuplexerPresent) ?? param.Get<bool?>("temp_result_is_duplex_capable") ?? false,
						["isLargeCapable"] = param.Get<bool?>("temp_result_is_large_capable") ?? false,
						["isScanCapable"] = isScanCapable ?? false,
						["isFaxCapable"] = isFaxCapable ?? false,
					}));
				}
			};

			// Each tuple becomes one rule that copies one field of the capabilities object to its
			// result key.
			foreach (var (id, key, field) in new[]
			{
				("GetToshibaIsMfp", "result_is_mfp", "isMFP"),
				("GetToshibaIsDuplexCapable", "result_is_duplex_capable", "isDuplexCapable"),
				("GetToshibaIsLargeCapable", "result_is_large_capable", "isLargeCapable"),
				("GetToshibaIsScanCapable", "result_is_scan_capable", "isScanCapable"),
				("GetToshibaIsFaxCapable", "result_is_fax_capable", "isFaxCapable"),
			})
			{
				// The tuple is deconstructed into new variables on each pass, so each rule's
				// lambda keeps its own field name. A missing object or field gives false, not
				// Invalid.
				yield return new MonitoringRule
				{
					Id = id,
					Key = key,
					Prerequisites = Prerequisite.Exists("temp.toshiba.capabilities", false),
					Reliability = 1.0,
					Execution = (param, ctx, ct) => Task.FromResult(DetectedValue.MakeGoodValue(param.Get<JsonObject>("temp.toshiba.capabilities")?.Get<bool?>(field) ?? false))
				};
			}

			// The walk result is stored as it is; unlike the page counters, an empty table still
			// gives a good value.
			yield return new MonitoringRule
			{
				Id = "GetToshibaBarcodeProductInfos",
				Key = HostTokens.Toshiba.Barcode.Product,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) => DetectedValue.MakeGoodValue(await ctx.Snmp.WalkTableAsync<ToshibaBarcodeProductInfos>(KnownOids.Toshiba.BarcodeDeviceTableProductEntry, ToshibaBarcodeProductInfos.GetPropertyFromPdu, ct, ctx.Encodings))
			};

			yield return new MonitoringRule
			{
				Id = "GetToshibaBarcodeDeviceInfos",
				Key = HostTokens.Toshiba.Barcode.Device,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) => DetectedValue.MakeGoodValue(await ctx.Snmp.WalkTableAsync<ToshibaBarcodeDeviceInfos>(KnownOids.Toshiba.BarcodeDeviceTableDeviceEntry, ToshibaBarcodeDeviceInfos.GetPropertyFromPdu, ct, ctx.Encodings))
			};

			// The page counter table: one row per colour mode, read only when the total counter has changed.
			yield return new MonitoringRule
			{
				Id = "GetToshCounterSpecs",
				Key = HostTokens.Toshiba.Counters.Page,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					// One row per colour mode, as the comment above this rule says.
					var rows = await ctx.Snmp.WalkTableAsync<PageCounter>(KnownOids.Toshiba.PageCounters, PageCounter.GetPropertyFromPdu, ct, ctx.Encodings);
					// An empty table gives Invalid instead of an empty list, so the rows stored
					// under the token are never an empty list.
					return rows.Count == 0 ? DetectedValue.Invalid : DetectedValue.MakeGoodValue(rows);
				}
			};

			// Each function's count, and its count per size (BravevoCustomToshibaPageCounter), is summed over the colour
			// modes' rows: which row is which colour is the device's number.
			yield return new MonitoringRule
			{
				Id = "GetToshCounters",
				Key = "temp.counters.device",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists(HostTokens.Toshiba.Counters.Page, false),
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// Rows read from the token stored by GetToshCounterSpecs, which this rule
					// waits on.
					var rows = param.Get<List<PageCounter>>(HostTokens.Toshiba.Counters.Page);
					// Sums one column over all colour-mode rows; a null cell counts as 0. Example:
					// Print cells 100 and 40 give a print counter of 140.
					Counter Sum(FunctionType function, Func<PageCounter, int?> read) =>
						Counter.Make(CounterKey.Pages.OfType(function), rows.Sum(r => read(r) ?? 0), ValueFiability.fromDevice);
					var counters = new List<Counter>
					{
						Sum(FunctionType.total, r => r.Total),
						Sum(FunctionType.print, r => r.Print),
						Sum(FunctionType.copy, r => r.Copy),
						Sum(FunctionType.faxOut, r => r.FaxSend),
						Sum(FunctionType.faxIn, r => r.FaxReceived),
						Sum(FunctionType.scan, r => r.Scan),
						Sum(FunctionType.report, r => r.ListPrint),
					};
					// Function modes missing from Functions are dropped. The rest are grouped by
					// function and legacy page size, so two new size codes that map to the same
					// legacy size merge. Example: two copy entries of that size, 10 and 5, give
					// one counter of 15.
					counters.AddRange(BravevoCustomToshibaPageCounter.ToshibaCountersToHumanReadable(rows)
						.Where(c => Functions.ContainsKey(c.FunctionMode))
						.GroupBy(c => CounterKey.Pages.OfType(Functions[c.FunctionMode]).In(CommonHelpers.ConvertNewPageSizeToLegacyPageSize(c.Size.Code)))
						.Select(g => Counter.Make(g.Key, g.Sum(c => c.Value), ValueFiability.fromDevice)));
					return Task.FromResult(DetectedValue.MakeGoodValue(counters));
				}
			};

			// As the other vendors' corrections: zero counters dropped, the total of the facts set.
			yield return new MonitoringRule
			{
				Id = "CorrectToshCounters",
				Key = "counters.values",
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("temp.counters.totalcnt.facts", false),
					Prerequisite.Exists("temp.counters.device", false),
					Prerequisite.EqualTo("result_oem", "toshiba", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// Counters with a value of zero or less are left out before the map is built.
					var counters = new CounterMap(param.Get<List<Counter>>("temp.counters.device", true).Where(c => c.Value > 0));
					// Sets the total clicks from the TotalCounter field of the total-counter
					// facts, which this rule waits on.
					counters.TrySet(CounterKey.Clicks.Total(), param["temp.counters.totalcnt.facts"]["TotalCounter"].As<double?>(), ValueFiability.fromDevice);
					// Returns the counters the map holds after the filter and the total above.
					return Task.FromResult(DetectedValue.MakeGoodValue(counters.GetCounters()));
				}
			};
		}
	}
}
