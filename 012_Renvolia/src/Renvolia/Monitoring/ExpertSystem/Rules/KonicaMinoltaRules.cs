/*
 * Defines the Konica Minolta rule set for the monitoring expert system. GetRules yields
 * MonitoringRule objects, and each one writes a single key, either from SNMP reads or from keys
 * that other rules write and that its Prerequisites name. Identity rules read the name, serial,
 * model, host name and firmware. A capability rule builds a JSON object that four small rules
 * unpack. Counter rules first walk device tables to build specs (an OID with its counter key, or
 * an index with its page size), then query those OIDs; GetKmCounters merges the lists and
 * CorrectKMCounters derives totals from them. Supply rules merge QMS consumable tables with
 * Printer MIB supplies, and rules share state only through keys, so a rule's Key and the keys
 * other rules read must stay matched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Devices;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.Collections;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.SysMib;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Counters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Custom;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Supplies;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Supplies.Qms;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Serialization.Json;
using NodaTime;
using kmSysSizeType = Renvolia.Tools.Networking.SNMP.SnmpMIB.kmSysSizeType;
using kmSysPrintFunctionColorType = Renvolia.Tools.Networking.SNMP.SnmpMIB.kmSysPrintFunctionColorType;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	public sealed class KonicaMinoltaRules : IMonitoringRuleSet
	{

		#region KonicaMinolta

		/// <summary>
		/// Surface per shared page size, read by CorrectKMCounters to turn sized page counts into
		/// area. When an entry is missing or its surface is null, that rule falls back to a fixed
		/// constant.
		/// </summary>
		private static Dictionary<Monitoring.Common.PageSize, double?> PageSurfaces { get; } = RulesDataInit.PageSizeSurfaces;

		/// <summary>
		/// Decoded form of the nine configuration scalars read by GetKMCountersConfig. The
		/// Is*Enabled rules read only SupportedCounters; the other fields are stored as read.
		/// </summary>
		public sealed class KmCountersConfig
		{

			/// <summary>
			/// Raw bytes rather than a number. Byte 0 and byte 1 are bit masks tested by the
			/// Is*Enabled rules. For example, a first byte of 0x0B has bits 1, 2 and 8 set, so
			/// general, print and paper size counters read as enabled and scan counters as
			/// disabled.
			/// </summary>
			public Slice SupportedCounters { get; set; }

			public KmCountMode DuplexCountMode { get; set; }

			public KmCountMode LargeSizeCountMode { get; set; }

			/// <summary>
			/// GetKMCountersConfig falls back to modeC, not noLargeSize, when the device value is
			/// missing or can't be cast.
			/// </summary>
			public KmLargeSizeMode LargeSizeMode { get; set; }

			public Slice ColorSupportedCounters { get; set; }

			public string KmDeviceCounterUri { get; set; }

			public string KmDeviceCounterSslUri { get; set; }

			public KmBannerCountMode BannerCountMode { get; set; }

			public KmCountMode BannerDoubleCountMode { get; set; }

		}

		/// <summary>
		/// Holds one scalar from the configuration request. The integer is kept only when the SNMP
		/// block was numeric, so the enum casts see null instead of a meaningless number.
		/// </summary>
		private sealed class ConfigResult
		{

			private readonly int? m_intData;

			public int? IntData => m_intData;

			public Slice RawData { get; }

			public string StringData { get; }

			public ConfigResult(int value, Slice raw, string text)
			{
				m_intData = value;
				this.RawData = raw;
				this.StringData = text;
			}

			/// <summary>
			/// Used for non-numeric and missing blocks. IntData stays null, which makes each enum
			/// cast fall back to its default.
			/// </summary>
			public ConfigResult(Slice raw, string text)
			{
				m_intData = default(int?);
				this.RawData = raw;
				this.StringData = text;
			}

		}

		/// <summary>
		/// Values read from column 3 of the print counter table. GetKMCounterTableSpecs maps bw,
		/// fourColor, monoColor and twoColor, and skips rows holding unknown, paperPath or any
		/// other number.
		/// </summary>
		public enum KmColorType
		{

			unknown = 0,

			bw = 1,

			fourColor = 2,

			monoColor = 6,

			paperPath = 7,

			twoColor = 8,

		}

		public enum KmCountMode
		{

			unknown = 0,

			singleCount = 1,

			doubleCount = 2,

		}

		public enum KmBannerCountMode
		{

			unknown = 0,

			mode1,

			mode2,

			mode3,

			mode4,

		}

		/// <summary>
		/// Column 3 of the size counter table is cast to this. GetKmSizeCounters keeps only the
		/// five listed values, so a device value of 5 or more, or a negative one, drops the row.
		/// </summary>
		public enum KmFunctionType
		{

			total = 0,

			copyFunction,

			printFunction,

			iFaxReceiveFunction,

			faxReceiveFunction,

		}

		public enum KmLargeSizeMode
		{

			noLargeSize = 0,

			modeA,

			modeB,

			modeC,

		}

		/// <summary>
		/// Device paper size codes. A member without an explicit value continues from the one
		/// before it, so a4 is 260 and a5 is 261, and inserting a member shifts every implicit
		/// value after it. GetKmSizeCounterSpecs accepts only values defined here and skips
		/// unknown. A new member also needs a case in GetKmPageSize, or it maps to
		/// PageSize.Unknown.
		/// </summary>
		public enum KmPaperSize
		{

			other = 1,

			unknown,

			a3 = 259,

			a4,

			a5,

			a6,

			b4 = 516,

			b5,

			b6,

			isoB4 = 772,

			isoB5,

			isoB6,

			c5 = 1029,

			metric220x330 = 1285,

			na13x19 = 1539,

			na12x18,

			na11x17,

			na11x15,

			na11x14,

			na10x14 = 1545,

			na8Halfx14 = 1547,

			na8Halfx13Half,

			na8Halfx13,

			na8Halfx11 = 1551,

			na8Quarterx13 = 1553,

			na8Eighthx13Quarterx,

			na8x13 = 1556,

			na8x10Half,

			na8x10,

			na7Quarterx10Half,

			na5Halfx8Half,

			na12Quarterx18 = 1568,

			letterPlus = 1808,

			kai8 = 2051,

			kai16,

			kai32,

			kai8P = 2055,

			kai16P,

			kai32P,

			ra0 = 2304,

			ra1,

			ra2,

			ra3,

			ra4,

			sra0 = 2320,

			sra1,

			sra2,

			sra3,

			sra4,

			choukei3 = 2562,

			choukei4 = 2564,

			kakukei2 = 2578,

			youkei1 = 2592,

			youkei2,

			youkei4,

			youkei6,

			dl = 2826,

			envMonarch = 3073,

			envCom10,

			envPersonal = 3121,

			na9x11 = 3137,

			japaneseDoublePostCard = 3586,

			japanesePostCard,

			postCard4x6 = 3602,

			postCard3x5,

			na2Quarterx3Quarter,

			lSize = 3665,

			eSize,

			dscSize,

			metric13x18 = 3681,

			metric10x15,

			metric9x13,

			a3Wide = 8451,

			a4Wide,

			a5Wide,

			b4Wide = 8708,

			b5Wide,

			na11x17Wide = 9733,

			na8Halfx14Wide = 9739,

			na8Halfx11Wide = 9743,

			na5Halfx8HalfWide = 9752,

			a3Index = 16643,

			a4Index,

			b4Index = 16900,

			b5Index,

			na8Halfx14Index = 17931,

			na8Halfx11Index = 17935,

			a3Index15mm = 33027,

			a4Index15mm,

			b4Index15mm = 33284,

			b5Index15mm,

			na8Halfx14Index15mm = 34315,

			na8Halfx11Index15mm = 34319,

		}

		/// <summary>
		/// The last index node of a print counter row is cast to this. copy, print, report and
		/// total become function types; any other number, such as 3 or 4, drops the row.
		/// </summary>
		public enum KmPrintFctType
		{

			unknown = 0,

			copy = 1,

			print = 2,

			report = 5,

			total = 6,

		}

		/// <summary>
		/// Only fax changes how GetKmScanCounters labels its columns. other, sendTotal and scanner
		/// are all treated alike.
		/// </summary>
		public enum KmScanFunctionType
		{

			other = 0,

			sendTotal = 1,

			scanner = 4,

			fax = 5,

		}

		#endregion  

		#region IMonitoringRuleSet

		public string RuleSetName => "KonicaMinolta";

		/// <summary>
		/// Yields the rules lazily, in declaration order. Each Execution receives the param object,
		/// which is read for the keys its prerequisites name; the host context, with its SNMP
		/// client, encodings and log; and a cancellation token that is passed to every SNMP call.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Reads the first value under node 1005 of the QMS system subtree and trims it with
			// the shared trim set. A missing PDU or an empty result gives Invalid. The rule runs
			// only once CheckHasQmsMib has reported the QMS MIB as present.
			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaName",
				Key = "result_name",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "km", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true),
					Prerequisite.True("temp.konicaminolta.qms.enabled", true)
				),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var pdu = await ctx.Snmp.GetFirstChild(KnownOids.Qms.System.Add(1005), ct);
					if (pdu == null) return DetectedValue.Invalid;
					var result = pdu.First.GetStringValue(ctx.Encodings.Default, RulesHelpers.TrimChars);
					return !string.IsNullOrEmpty(result) ? DetectedValue.MakePrettyGoodValue(result) : DetectedValue.Invalid;
				}
			};
			// Same pattern as the name rule, but it reads under QMS root node 1.403.2 and trims
			// with the serial-specific character set.
			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "km", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true),
					Prerequisite.True("temp.konicaminolta.qms.enabled", true)
				),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					var pdu = await ctx.Snmp.GetFirstChild(KnownOids.Qms.Root.Add(1, 403, 2), ct);
					if (pdu == null) return DetectedValue.Invalid;
					var result = pdu.First.GetStringValue(ctx.Encodings.Default, RulesHelpers.TrimSerialChars);
					return !string.IsNullOrEmpty(result) ? DetectedValue.MakePrettyGoodValue(result) : DetectedValue.Invalid;
				}
			};
			// Starts from capability flags that other rules computed and probes the device only
			// for flags that are not already true. An unset or false flag is re-tested, while a
			// true one is kept. The result is a JSON object that the four GetKonicaMinoltaIs*
			// rules below read back. The color and duplex flags are passed through without
			// probing.
			yield return new MonitoringRule()
			{
				Id = "GetKonicaMinoltaCapabilities",
				Key = "temp.konicaminolta.capabilities",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "km", true),
					Prerequisite.Completed("temp_result_is_mfp", false),
					Prerequisite.Completed("temp_result_is_color_capable", false),
					Prerequisite.Completed("temp_result_is_duplex_capable", false),
					Prerequisite.Completed("temp_result_is_large_capable", false),
					Prerequisite.Completed("temp_result_is_scan_capable", false),
					Prerequisite.Completed("temp_result_is_fax_capable", false)
				),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					bool? isMfp = param.Get<bool?>("temp_result_is_mfp");
					bool? isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
					bool? isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");
					bool? isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");
					bool? isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
					bool? isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");

					// A null or false isMfp is checked again against the device's general function
					// index. Only the value 2 counts as MFP; any other number is logged and sets
					// false.
					if (!isMfp.HasValue || !isMfp.Value)
					{
						var systemDescriptionFunctionIndexPacket = await ctx.Snmp.Get(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.2.1.1.1.2"), ct);
						if (!systemDescriptionFunctionIndexPacket.IsValid)
						{
							isMfp = false;
						}

						var systemDescriptionFunctionIndex = systemDescriptionFunctionIndexPacket[0].GetValueAsInt32();
						if (!systemDescriptionFunctionIndex.HasValue)
						{
							isMfp = false;
						}
						else
						{
							if (systemDescriptionFunctionIndex.Value != 2)
							{
								ctx.Log("GetKonicaMinoltaIsMfp", "Unexpected value for kmSysGeneralFunctionIndex, the value should be 2");
								isMfp = false;
							}
							else
							{
								isMfp = true;
							}
						}
					}

					//Check isScanCapable and isFaxCapable
					var systemManageFunctionPacket = await ctx.Snmp.GetNext(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.2.8"), ct);
					// GetNext returns the first instance under the function subtree. Bit 0x0004
					// sets scan capability, and any bit within 0x0708 sets fax capability. For
					// example, 0x0104 sets both flags, while 0x0002 sets neither. Flags that are
					// already true stay as they are.
					if (systemManageFunctionPacket.IsValid)
					{
						var systemDescriptionFunctionIndex = systemManageFunctionPacket[0].GetValueAsInt32();
						if (systemDescriptionFunctionIndex.HasValue)
						{
							if (!isScanCapable.HasValue || !isScanCapable.Value)
							{
								isScanCapable = ((systemDescriptionFunctionIndex.Value & 0x0004) != 0);
							}
							if (!isFaxCapable.HasValue || !isFaxCapable.Value)
							{
								isFaxCapable = ((systemDescriptionFunctionIndex.Value & 0x0708) != 0);
							}
						}
					}

					//Now checking for isLargeCapable
					var largeSizeModePacket = await ctx.Snmp.GetFirstChild(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.1.4"), ct);
					// Unlike the earlier probes, a missing large-size mode value makes the whole
					// rule Invalid, so no capability object is produced for that device.
					if (largeSizeModePacket == null || !largeSizeModePacket.IsValid) {
						return DetectedValue.Invalid;
					}

					var largeSizeMode = largeSizeModePacket[0].GetValueAsInt32();
					// Any positive mode marks the device as large capable. Zero (noLargeSize)
					// leaves the incoming value unchanged.
					if (largeSizeMode.HasValue && largeSizeMode.Value > 0)
					{
						isLargeCapable = true;
					}
					// Null flags are written as false through GetValueOrDefault, so readers of
					// this object can't tell an unknown capability from a false one.
					var capabilities = new JsonObject
					{
						["isMFP"] = isMfp.GetValueOrDefault(),
						["isColorCapable"] = isColorCapable.GetValueOrDefault(),
						["isDuplexCapable"] = isDuplexCapable.GetValueOrDefault(),
						["isLargeCapable"] = isLargeCapable.GetValueOrDefault(),
						["isScanCapable"] = isScanCapable.GetValueOrDefault(),
						["isFaxCapable"] = isFaxCapable.GetValueOrDefault(),
					};
					return DetectedValue.MakePrettyGoodValue(capabilities);
				}
			};
			// Returns the first non-empty model, in lower case, from four sources tried in order:
			// the system description in temp.system, the two KM model-name OIDs, three vendor
			// OIDs, and finally the first hrDeviceDescr entry.
			yield return new MonitoringRule
			{
				Id = "GetKMModel",
				Key = "result_model",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "km", false),
					Prerequisite.Completed("temp.system", false)
				),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					// Try to get the model from the user-configurable system field to get the same result between discovery and monitoring
					var configuredModel = param.Get<SystemMib>("temp.system")?.Description;
					if (!string.IsNullOrEmpty(configuredModel))
					{
						configuredModel = configuredModel.ToLowerInvariant().Trim();
						// 14 is the length of "konica minolta", so "KONICA MINOLTA  bizhub C258"
						// becomes "bizhub c258" after lower-casing, the cut and TrimStart.
						if (configuredModel.StartsWith("konica minolta", StringComparison.Ordinal))
						{
							configuredModel = configuredModel.Substring(14).TrimStart();
						}
						// Remove extra information if the system field contains more than the model (eg : "bizhub 406;location:veranda")
						if (configuredModel.Contains(';'))
						{
							configuredModel = configuredModel.Split(';')[0];
						}

						return DetectedValue.MakeGoodValue(configuredModel);
					}

					// Check in the specific KM oids where the device can store its own model
					Oid[] modelNameOids = new Oid[]
					{
						//Some devices only have kmSettingCenterDeviceSetting, and some only have kmDeviceCommonResource
						Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.1.6.2.1"), //kmSettingCenterDeviceSetting
						Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.3.5.2.2") //kmDeviceCommonResource
					};
					// The loop pairs block i with modelNameOids[i] and accepts it only when it
					// really lies under that OID, because GetNext can step past the subtree into
					// the next branch. The first accepted block wins and is cleaned the same way
					// as the system description.
					var kmModelName = await ctx.Snmp.GetNext(modelNameOids, ct);
					if (!kmModelName.IsValid)
					{
						return DetectedValue.Invalid;
					}
					var modelValue = kmModelName.DataBlocks;
					for (int i = 0; i < modelValue.Length; i++)
					{
						var modelName = modelValue[i];
						if (modelName != null && !modelName.IsNull && modelName.Oid.IsChildOf(modelNameOids[i]))
						{
							var detectedModel = RulesHelpers.GetTrimmedStringOrEmpty(modelName).ToLowerInvariant();
							if (detectedModel.StartsWith("konica minolta", StringComparison.Ordinal))
							{
								detectedModel = detectedModel.Substring(14).TrimStart();
							}
							if (detectedModel.Contains(';'))
							{
								detectedModel = detectedModel.Split(';')[0];
							}
							return DetectedValue.MakeGoodValue(detectedModel);
						}
					}

					//GetSnmpDataBlocks returns all specified OIDS as SnmpDataBlocks,
					//GetNext version just returns one oid
					string model = (await ctx.Snmp.GetSnmpDataBlocks(
							new[] {
								Oid.FromOid("1.3.6.1.4.1.18334.1.1.2.1.5.10.2.1.3.1.1"), //hrDeviceDescr grouped with 1.3.6.1.2.1.25.3.2.1.3
								Oid.FromOid("1.3.6.1.4.1.2590.1.1.2.1.5.7.14.2.1.1.2.1"), //hrDeviceDescr for debian and freebsd devices
								Oid.FromOid("1.3.6.1.4.1.480.1.1.1003.0"), //FJ printer model
							}, ct
						))
						.Where(packet => packet != null && !packet.IsNull)
						.Select(packet => packet.StringData)
						.FirstOrDefault(str => !string.IsNullOrEmpty(str));

					// Only when all three vendor OIDs come back empty does the rule fall back to
					// the first hrDeviceDescr entry. If that is empty too, the rule is Invalid.
					if (string.IsNullOrEmpty(model))
					{
						var hrDeviceDescriptionOid = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3");
						model = RulesHelpers.GetTrimmedString(await ctx.Snmp.GetFirstChild(hrDeviceDescriptionOid, ct));
						if (string.IsNullOrEmpty(model))
						{
							return DetectedValue.Invalid;
						}
					}
					// In this branch the prefix test ignores case, the text is lowered after the
					// cut, and no ';' split is applied.
					if (model.StartsWith("konica minolta", StringComparison.OrdinalIgnoreCase))
					{
						model = model.Substring(14).Trim();
					}
					return DetectedValue.MakeGoodValue(model.ToLowerInvariant());
				}
			};
			// Each of the next four rules unpacks one flag from the capabilities object. A missing
			// object or flag gives a good false value rather than Invalid.
			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.Exists("temp.konicaminolta.capabilities"),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					bool? result = param.Get<JsonObject>("temp.konicaminolta.capabilities")?.Get<bool?>("isMFP");
					return Task.FromResult(DetectedValue.MakeGoodValue(result.GetValueOrDefault()));
				}
			};
			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaIsScanCapable",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.Exists("temp.konicaminolta.capabilities"),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					bool? result = param.Get<JsonObject>("temp.konicaminolta.capabilities")?.Get<bool?>("isScanCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(result.GetValueOrDefault()));
				}
			};
			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaIsFaxCapable",
				Key = "result_is_fax_capable",
				Prerequisites = Prerequisite.Exists("temp.konicaminolta.capabilities"),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					bool? result = param.Get<JsonObject>("temp.konicaminolta.capabilities")?.Get<bool?>("isFaxCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(result.GetValueOrDefault()));
				}
			};
			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaIsLargeCapable",
				Key = "result_is_large_capable",
				Prerequisites = Prerequisite.Exists("temp.konicaminolta.capabilities"),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					bool? result = param.Get<JsonObject>("temp.konicaminolta.capabilities")?.Get<bool?>("isLargeCapable");
					return Task.FromResult(DetectedValue.MakeGoodValue(result.GetValueOrDefault()));
				}
			};

			// GetNext returns the first instance under the host name column. The value is trimmed,
			// and an empty result gives Invalid.
			yield return new MonitoringRule
			{
				Id = "GetKmHostName",
				Key = "network.hostname",
				Prerequisites = Prerequisite.EqualTo("result_oem", "km"),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					var pdusHostname = await ctx.Snmp.GetNext(Oid.FromOid("1.3.6.1.4.1.18334.1.1.2.1.5.7.1.1.1.12"), ct);
					if (pdusHostname == null) return DetectedValue.Invalid;
					var hostName = RulesHelpers.GetTrimmedStringOrEmpty(pdusHostname);
					return !string.IsNullOrEmpty(hostName) ? DetectedValue.MakeGoodValue(hostName) : DetectedValue.Invalid;
				}
			};
			// Works in two passes. A walk of column 2 maps each row index (the last OID node) to a
			// firmware name. One request then fetches column 3 for exactly those indexes, and each
			// version is paired back to its name through the same last node. For example, row 3
			// named "Controller" with version "A1B2" yields the entry (Controller, A1B2).
			yield return new MonitoringRule
			{
				Id = "GetKmSysVersions",
				Key = "lifecycle.firmware",
				Prerequisites = Prerequisite.EqualTo("result_oem", "km"),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					//To retrieve firmwareName and version we need to walk on index instead of getting instance
					var walkResults = await ctx.Snmp.Walk(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.5.1.1.2"), ct);
					if (walkResults.Count == 0) return DetectedValue.Invalid;
					var walkResultDic = new Dictionary<int, string>();
					foreach (var result in walkResults)
					{
						if (!result.IsValid || result.IsEmpty) continue;
						var name = RulesHelpers.GetTrimmedStringOrEmpty(result);
						if (string.IsNullOrEmpty(name)) continue;
						walkResultDic.Add(result.GetOid(0).Last, name);
					}
					if (walkResultDic.Count == 0) return DetectedValue.Invalid;
					// Each version OID is column 3 followed by the row index; for example, index 2
					// requests ...5.5.1.1.3.2.
					var firmwares = await ctx.Snmp.GetSnmpDataBlocks(walkResultDic.Keys.Select(idx => Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.5.1.1.3." + idx.ToString())), ct);
					//Merge the two lists and pass it in the detected value
					var fwList = new List<FirmwareEntry>();
					foreach (var firmware in firmwares)
					{
						if (firmware.IsNull) continue;
						var version = RulesHelpers.GetTrimmedString(firmware);
						// Empty versions and the placeholder "-" are skipped, so a name without a
						// usable version is left out of the list.
						if (string.IsNullOrEmpty(version) || version == "-") continue;
						if (walkResultDic.TryGetValue(firmware.Oid.Last, out var fwId))
						{
							fwList.Add(FirmwareEntry.Return(fwId, version.Trim()));
						}
					}
					return DetectedValue.MakePrettyGoodValue(fwList);
				}
			};

			/* KM - Lifecycle */
			#region Counter Configurations

			yield return new MonitoringRule
			{
				Id = "GetKMCountersConfig",
				Key = "km.lifecycle.counters.config",
				Reliability = 1,
				Execution = async (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					// Reads nine scalars, .1.0 through .9.0 under the configuration OID, in one
					// request; this rule has no prerequisites. The position of each result in
					// configList is what ties it to a field, so the OID list and the indexes below
					// must stay in step.
					var config_oid = Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.1");
					// Each block becomes a ConfigResult. Numeric blocks keep their integer, others
					// keep only raw bytes and text, and a null block becomes an empty entry that
					// still occupies its slot.
					var configList = (await ctx.Snmp.GetSnmpDataBlocks(new[] {
							//OIDS for custom collection
							config_oid.Add(1, 0),
							config_oid.Add(2, 0),
							config_oid.Add(3, 0),
							config_oid.Add(4, 0),
							config_oid.Add(5, 0),
							config_oid.Add(6, 0),
							config_oid.Add(7, 0),
							config_oid.Add(8, 0),
							config_oid.Add(9, 0)
						}, ct)).ToList(result => result != null ? (!result.IsNull && result.IsNumerical ? new ConfigResult(result.IntData, result.RawData, result.StringData) : new ConfigResult(result.RawData, result.StringData)) : new ConfigResult(Slice.Nil, null));
					// A null or non-castable integer falls back to the given default. The banner
					// fields come from positions 7 and 8, after the two URI strings at 5 and 6.
					var duplexCountMode = EnumHelper.TryCastOrDefault(configList[1].IntData, KmCountMode.unknown);
					var largeSizeCountMode = EnumHelper.TryCastOrDefault(configList[2].IntData, KmCountMode.unknown);
					var largeSizeMode = EnumHelper.TryCastOrDefault(configList[3].IntData, KmLargeSizeMode.modeC);
					var bannerCountMode = EnumHelper.TryCastOrDefault(configList[7].IntData, KmBannerCountMode.unknown);
					var bannerDoubleCountMode = EnumHelper.TryCastOrDefault(configList[8].IntData, KmCountMode.unknown);
					var kmCountersConfig = new KmCountersConfig
					{

						SupportedCounters = configList[0].RawData,
						DuplexCountMode = duplexCountMode,
						LargeSizeCountMode = largeSizeCountMode,
						LargeSizeMode = largeSizeMode,
						ColorSupportedCounters = configList[4].RawData,
						KmDeviceCounterUri = configList[5].StringData,
						KmDeviceCounterSslUri = configList[6].StringData,
						BannerCountMode = bannerCountMode,
						BannerDoubleCountMode = bannerDoubleCountMode,

					};
					return DetectedValue.MakeGoodValue(kmCountersConfig);
				}
			};

			// Each Is*Enabled rule tests one bit of SupportedCounters, and empty or missing bytes
			// give Invalid. The byte 0 bits are 1 general, 2 print, 4 scan, 8 paper size, 32 toner
			// life, 64 service general and 128 jam.
			yield return new MonitoringRule
			{
				Id = "IsKmGeneralCounterEnabled",
				Key = "km.generalcounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[0] & 1) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "IsKmPrintCounterEnabled",
				Key = "km.counters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty) return Task.FromResult(DetectedValue.Invalid);
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[0] & 2) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "IsKmScanCounterEnabled",
				Key = "km.scancounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty) return Task.FromResult(DetectedValue.Invalid);
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[0] & 4) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "IsKmPaperSizeCounterEnabled",
				Key = "km.papersizecounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty) return Task.FromResult(DetectedValue.Invalid);
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[0] & 8) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "IsKmTonerLifeCounterEnabled",
				Key = "km.tonerlifecounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty) return Task.FromResult(DetectedValue.Invalid);
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[0] & 32) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "IsKmServiceGeneralCounterEnabled",
				Key = "km.servicegeneralcounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty) return Task.FromResult(DetectedValue.Invalid);
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[0] & 64) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "isJamCounterEnabled",
				Key = "km.jamcounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty) return Task.FromResult(DetectedValue.Invalid);
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[0] & 128) != 0));
				}
			};

			// The byte 1 rules give false instead of Invalid when the mask has only one byte. The
			// byte 1 bits are 1 trouble, 2 unit life, 4 os and 8 resolution. For example, bytes
			// {0x03, 0x05} make trouble and os true, and unit life and resolution false.
			yield return new MonitoringRule
			{
				Id = "IsTroubleCounterEnabled",
				Key = "km.troublecounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty) return Task.FromResult(DetectedValue.Invalid);
					return Task.FromResult(DetectedValue.MakeGoodValue(counterConfig.SupportedCounters.Count > 1 && (counterConfig.SupportedCounters[1] & 1) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "IsUnitLifeCounterEnabled",
				Key = "km.unitlifecounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}
					if (counterConfig.SupportedCounters.Count == 1)
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(false));
					}
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[1] & 2) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "isOsCounterEnabled",
				Key = "km.oscounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}
					if (counterConfig.SupportedCounters.Count == 1)
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(false));
					}
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[1] & 4) != 0));
				}
			};

			yield return new MonitoringRule
			{
				Id = "IsResolutionCounterEnabled",
				Key = "km.resolutioncounters.enabled",
				Prerequisites = Prerequisite.Exists("km.lifecycle.counters.config"),
				Reliability = 1,
				Execution = (JsonObject param, HostContext ctx, CancellationToken ct) =>
				{
					var counterConfig = param.Get<KmCountersConfig>("km.lifecycle.counters.config", required: true);
					if (counterConfig.SupportedCounters.IsNullOrEmpty)
					{
						return Task.FromResult(DetectedValue.Invalid);
					}
					if (counterConfig.SupportedCounters.Count == 1)
					{
						return Task.FromResult(DetectedValue.MakeGoodValue(false));
					}
					return Task.FromResult(DetectedValue.MakeGoodValue((counterConfig.SupportedCounters[1] & 0x8) != 0));
				}
			};

			// This rule and the four after it fill typed KM models (config, general, print/copy,
			// scan/fax and size) by walking subtrees, and they are gated on
			// temp.counters.totalcnt.haschanged. A null walk result gives Invalid.
			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaCountersConfig",
				Key = "temp.konicaminolta.counters.config",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
                    Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Execution = async (param, ctx, ct) =>
				{
					var kmCountersConfig = await ctx.Snmp.WalkObjectAsync<CounterConfig>(KnownOids.KonicaMinolta.CountersConfig, CounterConfig.GetPropertyFromPdu, ct, ctx.Encodings);
					if (kmCountersConfig == null) return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(kmCountersConfig);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaGeneralCounters",
				Key = "temp.konicaminolta.counters.general",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
                    Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Execution = async (param, ctx, ct) =>
				{
					var kmGeneralCounter = await ctx.Snmp.WalkObjectAsync<GeneralCounter>(KnownOids.KonicaMinolta.GeneralCounters, GeneralCounter.GetPropertyFromPdu, ct, ctx.Encodings);
					if (kmGeneralCounter == null) return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(kmGeneralCounter);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaPrintAndCopyCounters",
				Key = "temp.konicaminolta.counters.printandcopy",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
                    Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Execution = async (param, ctx, ct) =>
				{
					var printCounter = await ctx.Snmp.WalkTableAsync<PrintCounter>(KnownOids.KonicaMinolta.PrintAndCopyCounters, PrintCounter.GetPropertyFromPdu, ct, ctx.Encodings);
					// The filter only decides validity. A table with no row that has a positive
					// total and both a function and a color set is Invalid; when such a row
					// exists, the whole unfiltered table is stored.
					if (printCounter == null || printCounter.Count == 0) return DetectedValue.Invalid;
					var list = printCounter.Where(c => c.TotalCount > 0 &&
						c.FunctionType.HasValue &&
						c.ColorType.HasValue).ToList();
					if (list.Count == 0) return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(printCounter);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaScanAndFaxCounters",
				Key = "temp.konicaminolta.counters.scanandfax",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
                    Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Execution = async (param, ctx, ct) =>
				{
					var scanCounter = await ctx.Snmp.WalkTableAsync<ScanCounter>(KnownOids.KonicaMinolta.ScanAndFaxCounters, ScanCounter.GetPropertyFromPdu, ct, ctx.Encodings);
					if (scanCounter == null || scanCounter.Count == 0) return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(scanCounter);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKonicaMinoltaSizeCounters",
				Key = "temp.konicaminolta.counters.size",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "km", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					var sizeCounter = await ctx.Snmp.WalkTableAsync<SizeCounter>(KnownOids.KonicaMinolta.SizeCounters, SizeCounter.GetPropertyFromPdu, ct, ctx.Encodings);
					if (sizeCounter == null || sizeCounter.Count == 0) return DetectedValue.Invalid;
					// Unlike the print table, what is stored here is the filtered list: rows with
					// a zero count or an undefined media size are dropped.
					var list = sizeCounter.Where(c => c.Count > 0 &&
						c.MediaSize != kmSysSizeType.undefined).ToList();

					if (list.Count == 0) return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(list);
				}
			};

			// Waits for the Printer MIB life count and all five KM tables. It converts print rows
			// with a defined color, and size rows other than other, through KonicaMinoltaHelpers,
			// and the value written under its key is a pretty good true.
			yield return new MonitoringRule
			{
				Id = "ComputeKonicaMinoltaCounters",
				Key = "temp.konicaminolta.counters.computing",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
                    Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false),
                    Prerequisite.Completed("printmib.prtmarkerlifecount"),
                    Prerequisite.Completed("temp.konicaminolta.counters.config"),
					Prerequisite.Completed("temp.konicaminolta.counters.general"),
					Prerequisite.Completed("temp.konicaminolta.counters.printandcopy"),
					Prerequisite.Completed("temp.konicaminolta.counters.scanandfax"),
					Prerequisite.Completed("temp.konicaminolta.counters.size")
				),
				Execution = (param, ctx, ct) =>
				{
					var printMibLifeCount = param.Get<Counter>("printmib.prtmarkerlifecount");
					var kmConfigCounter = param.Get<CounterConfig>("temp.konicaminolta.counters.config");
					var kmGeneralCounter = param.Get<GeneralCounter>("temp.konicaminolta.counters.general");
					var kmPrintCounter = param.Get<List<PrintCounter>>("temp.konicaminolta.counters.printandcopy");
					var kmScanCounter = param.Get<List<ScanCounter>>("temp.konicaminolta.counters.scanandfax");
					var kmSizeCounter = param.Get<List<SizeCounter>>("temp.konicaminolta.counters.size");

					var counterList = new List<Counter>();

					if (kmPrintCounter != null && kmPrintCounter.Count > 0)
					{
						foreach (var countersPrint in kmPrintCounter.Where(x => x.ColorType != kmSysPrintFunctionColorType.undefined).ToList())
						{
							counterList.AddRange(KonicaMinoltaHelpers.HandleFunctionCounter(countersPrint));
						}
					}
					if (kmSizeCounter != null && kmSizeCounter.Count > 0)
					{
						var validSizeCounters = kmSizeCounter.Where(x => x.MediaSize != null &&
							x.MediaSize != kmSysSizeType.other).ToList();
						foreach (var countersSize in validSizeCounters)
						{
							counterList.Add(KonicaMinoltaHelpers.HandleSizeCounter(countersSize));
						}

						var someCounter = validSizeCounters.Sum(x => x.Count);
					}


					return Task.FromResult(DetectedValue.MakePrettyGoodValue(true));
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKmGeneralCounters",
				Key = "temp.counters.km",
				Reliability = 1,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "km", true),
					Prerequisite.True("snmp", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Execution = async (param, ctx, ct) =>
				{
					// Reads five scalar totals under the print info root in one request. The array
					// position i chooses the counter key, so the OID order must match the switch
					// below.
					var printInfoOidRoot = Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.1");
					var packets = await ctx.Snmp.GetSnmpDataBlocks(new[]
					{
						printInfoOidRoot.Add(1, 0),
						printInfoOidRoot.Add(2, 0),
						printInfoOidRoot.Add(3, 0),
						printInfoOidRoot.Add(4, 0),
						printInfoOidRoot.Add(5, 0),
					}, ct);
					var counters = new List<Counter>();
					for (int i = 0; i < packets.Length; i++)
					{
						if (!packets[i].IsNull && packets[i].IsNumerical)
						{
							var counterValue = packets[i].IntData;
							// Negative values are dropped; zero is kept as a valid count.
							if (counterValue >= 0)
							{
								var duplexMode = DuplexMode.both;
								PaperSizeCategory paperSizeCategory;
								FunctionType functionType;
								CounterUnit unit;
								// Position 0 gives total clicks, 1 large-size pages, 2 duplex
								// sheets, 3 large duplex sheets, and 4 (the default case) scan
								// clicks. Every key uses PageSize.None and ColorType.all, and the
								// duplex mode stays both unless a case changes it.
								switch (i)
								{
									case 0:
										paperSizeCategory = PaperSizeCategory.irrelevant;
										functionType = FunctionType.total;
										unit = CounterUnit.click;
										break;
									case 1:
										functionType = FunctionType.total;
										paperSizeCategory = PaperSizeCategory.bigSize;
										unit = CounterUnit.page;
										break;
									case 2:
										functionType = FunctionType.total;
										duplexMode = DuplexMode.duplex;
										paperSizeCategory = PaperSizeCategory.irrelevant;
										unit = CounterUnit.sheet;
										break;
									case 3:
										functionType = FunctionType.total;
										paperSizeCategory = PaperSizeCategory.bigSize;
										duplexMode = DuplexMode.duplex;
										unit = CounterUnit.sheet;
										break;
									default:
										functionType = FunctionType.scan;
										paperSizeCategory = PaperSizeCategory.irrelevant;
										unit = CounterUnit.click;
										break;
								}
								var key = new CounterKey(functionType, paperSizeCategory, PageSize.None, ColorType.all, duplexMode, Coverage.unknown, unit);
								counters.Add(Counter.Make(key, counterValue, ValueFiability.fromDevice));
							}
						}
					}
					return DetectedValue.MakeGoodValue(counters);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKMCounterTableSpecs",
				Key = "ignore.km.lifecycle.counterspecs",
				Prerequisites = Prerequisite.And(
                    Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("snmp", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					// Walks column 3 of the print counter table, where each value is a color type
					// and the last two index nodes identify the row. For each usable row it lists
					// four OIDs (columns 5 to 8, same index) together with the counter key each
					// one fills. GetKmSysPrintCounterTable consumes the list under this
					// ignore.-prefixed key.
					var basePrintCounterOid = Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.3");
					var pdus = await ctx.Snmp.Walk(basePrintCounterOid, ct);
					if (pdus.Count == 0) return DetectedValue.Invalid;
					var resultList = new List<(string baseOid, CounterKey referenceKey)>(pdus.Count * 4);
					foreach (var pdu in pdus)
					{
						var idxOid = pdu[0].Oid;
						ColorType colorType;
						switch (pdu[0].GetValueAsEnum<KmColorType>())
						{
							case KmColorType.bw:
								colorType = ColorType.bw;
								break;
							case KmColorType.fourColor:
								colorType = ColorType.fourColors;
								break;
							case KmColorType.monoColor:
								colorType = ColorType.monoColor;
								break;
							case KmColorType.twoColor:
								colorType = ColorType.twoColors;
								break;
							default:
								// continue inside this switch moves to the next PDU, so rows whose
								// color is unknown, paperPath or unlisted produce no specs. The
								// function switch below works the same way.
								continue;
						}
						var functionPrint = idxOid.Last;
						FunctionType functionType;
						switch ((KmPrintFctType)functionPrint)
						{
							case KmPrintFctType.copy:
								functionType = FunctionType.copy;
								break;
							case KmPrintFctType.print:
								functionType = FunctionType.print;
								break;
							case KmPrintFctType.report:
								functionType = FunctionType.report;
								break;
							case KmPrintFctType.total:
								functionType = FunctionType.total;
								break;
							default:
								continue;
						}
						// For example, a row at ...2.2.1.3.1.2 with value 2 gives idx "1.2", color
						// fourColors and function print. Column 5 at ...2.2.1.5.1.2 then becomes
						// print clicks in four colors.
						var idx = idxOid.NextToLast + "." + functionPrint;

						// Column mapping, all with the row's function and color: 5 clicks, 6
						// duplex sheets, 7 large pages, 8 large duplex sheets.
						resultList.Add(("1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5." + idx,
							CounterKey.Clicks.OfType(functionType).In(colorType)));
						resultList.Add(("1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.6." + idx,
							CounterKey.Sheets.OfType(functionType).InDuplex().In(colorType)));
						resultList.Add(("1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7." + idx,
							CounterKey.Pages.OfType(functionType).Large().In(colorType)));
						resultList.Add(("1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.8." + idx,
							CounterKey.Sheets.OfType(functionType).Large().InDuplex().In(colorType)));
					}
					return DetectedValue.MakeGoodValue(resultList);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKmSysPrintCounterTable",
				Key = "temp.km.print.counters.table",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists("ignore.km.lifecycle.counterspecs", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					var specs = param.Get<List<(string baseOid, CounterKey referenceKey)>>("ignore.km.lifecycle.counterspecs");
					if (specs == null || specs.Count == 0) return DetectedValue.Invalid;
					// Zip pairs results with specs by position, so the request array must be built
					// from specs in the same order. Null, non-numeric and negative values are
					// dropped, while zeros are kept.
					var pdus = await ctx.Snmp.GetSnmpDataBlocks(specs.ToArray(x => Oid.FromOid(x.baseOid)), ct);
					var subResult = pdus
						.Zip(specs, (packet, spec) => KeyValuePair.Create(spec, packet))
						.Where(kvp => kvp.Value != null && !kvp.Value.IsNull && kvp.Value.IsNumerical)
						.Select(kvp => KeyValuePair.Create(kvp.Key, kvp.Value.IntData))
						.Where(kvp => kvp.Value >= 0)
						.ToList(kvp => Counter.Make(kvp.Key.referenceKey, kvp.Value, ValueFiability.fromDevice));

					return DetectedValue.MakeGoodValue(subResult);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKmScanCounterSpecs",
				Key = "ignore.km.lifecycle.scancounters.specs",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					// Walks the scan counter spec column and maps each row's last index node to
					// its scan function type. An unreadable value becomes other (0), which
					// GetKmScanCounters treats like scanner.
					var pdus = await ctx.Snmp.Walk(KnownOids.KonicaMinolta.ScanCounterSpecsBase, ct);
					if (pdus.Count == 0) return DetectedValue.Invalid;
					var resultList = new Dictionary<int, KmScanFunctionType>();
					foreach (var pdu in pdus)
					{
						if (pdu == null || !pdu.IsValid || pdu.IsEmpty) continue;
						var scanFunctionType = pdu[0].GetValueAsEnum<KmScanFunctionType>().GetValueOrDefault();
						resultList.Add(pdu.GetOid(0).Last, scanFunctionType);
					}
					return DetectedValue.MakeGoodValue(resultList);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKmScanCounters",
				Key = "temp.km.scan.counters.table",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists("ignore.km.lifecycle.scancounters.specs", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					var specs = param.Get<Dictionary<int, KmScanFunctionType>>("ignore.km.lifecycle.scancounters.specs", required: true);
					if (specs.Count == 0) return DetectedValue.Invalid;
					// Eight columns per index, 5 to 8 and 11 to 14; the capacity is sized for
					// that.
					var baseKeysOid = new List<Oid>(specs.Count * 8);
					foreach (var kvp in specs)
					{
						var scanFunctionCounterIdx = kvp.Key;
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.5." + scanFunctionCounterIdx));
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.6." + scanFunctionCounterIdx));
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.7." + scanFunctionCounterIdx));
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.8." + scanFunctionCounterIdx));
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.11." + scanFunctionCounterIdx));
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.12." + scanFunctionCounterIdx));
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.13." + scanFunctionCounterIdx));
						baseKeysOid.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.3.1.14." + scanFunctionCounterIdx));
					}
					var pdus = await ctx.Snmp.GetSnmpDataBlocks(baseKeysOid, ct);
					var resultList = new List<Counter>();
					// Each result is decoded from its own OID, taking the column from the
					// next-to-last node and the index from the last, so the response order doesn't
					// matter here. Values of zero or less are skipped.
					foreach (var result in pdus)
					{
						if (result == null || result.IsNull || !result.IsNumerical) continue;
						var value = result.IntData;
						if (value <= 0) continue;
						var oid = result.Oid;
						if (!oid.IsValid) continue;
						var idx = oid.Last;
						var column = oid.NextToLast;
						var specValue = specs[idx];
						Counter counter = null;
						// For a fax index, columns 5 and 6 become fax-out and 7 to 14 become
						// fax-in. For any other index, 5 and 6 become scan and 7 to 14 become
						// copy. For example, ...2.3.1.11.4 with value 120 on a scanner index gives
						// 120 color copy clicks; on a fax index it gives 120 color fax-in clicks.
						switch (column)
						{
							case 5:
								counter = Counter.Make(CounterKey.Clicks
									.OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxOut : FunctionType.scan), value, ValueFiability.fromDevice);
								break;
							case 6:
								counter = Counter.Make(CounterKey.Clicks.Large().OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxOut : FunctionType.scan), value, ValueFiability.fromDevice);
								break;
							case 7:
								counter = Counter.Make(CounterKey.Clicks.OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxIn : FunctionType.copy), value, ValueFiability.fromDevice);
								break;
							case 8:
								counter = Counter.Make(CounterKey.Clicks.OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxIn : FunctionType.copy).Large(), value, ValueFiability.fromDevice);
								break;
							case 11:
								counter = Counter.Make(CounterKey.Clicks.OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxIn : FunctionType.copy).InColor(), value, ValueFiability.fromDevice);
								break;
							case 12:
								counter = Counter.Make(CounterKey.Clicks.OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxIn : FunctionType.copy).InMonochrome(), value, ValueFiability.fromDevice);
								break;
							case 13:
								counter = Counter.Make(CounterKey.Clicks.OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxIn : FunctionType.copy).Large().InColor(), value, ValueFiability.fromDevice);
								break;
							case 14:
								counter = Counter.Make(CounterKey.Clicks.OfType(specValue == KmScanFunctionType.fax ? FunctionType.faxIn : FunctionType.copy).Large().InMonochrome(), value, ValueFiability.fromDevice);
								break;
						}

						if (counter != null)
						{
							resultList.Add(counter);
						}
					}

					return DetectedValue.MakeGoodValue(resultList);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKmSizeCounterSpecs",
				Key = "ignore.km.lifecycle.sizecounters.specs",
				Prerequisites = Prerequisite.And(
                    Prerequisite.EqualTo("result_vendor", "km", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					// Maps each row of the size spec walk to a page size, keyed by the
					// next-to-last and last nodes of its index. For example, an index ending .1.3
					// with value 260 (a4) gives "1.3" mapped to A4.
					var pdus = await ctx.Snmp.Walk(KnownOids.KonicaMinolta.SizeCounterSpecsBase, ct);
					if (pdus.Count == 0) return DetectedValue.Invalid;
					var specs = new Dictionary<string, PageSize>(pdus.Count, StringComparer.Ordinal);
					foreach (var pdu in pdus)
					{
						var paperSizeValue = pdu[0].IntData;
						// The value unknown (2), and any number not defined in KmPaperSize, is
						// skipped before it reaches GetKmPageSize.
						if (paperSizeValue == (int) KmPaperSize.unknown) continue;
						if (!Enum.IsDefined(typeof(KmPaperSize), paperSizeValue)) continue;
						var idxOid = pdu.GetOid(0);
						specs.Add(idxOid.NextToLast + "." + idxOid.Last, GetKmPageSize((KmPaperSize)paperSizeValue));
					}
					return DetectedValue.MakeGoodValue(specs);
				}
			};


			yield return new MonitoringRule
			{
				Id = "GetKmSizeCounters",
				Key = "temp.km.size.counters.table",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists("ignore.km.lifecycle.sizecounters.specs", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					// For each spec suffix, requests column 3 (function type) and then column 5
					// (count). The loop below reads results as consecutive pairs, so these two
					// Adds must stay together and in this order.
					var indexes = param.Get<Dictionary<string, PageSize>>("ignore.km.lifecycle.sizecounters.specs",required: true);
					var oids = new List<Oid>();
					foreach (var kvp in indexes)
					{
						var suffix = kvp.Key;
						oids.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.3." + suffix));
						oids.Add(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5." + suffix));
					}
					var pdus = await ctx.Snmp.GetSnmpDataBlocks(oids, ct);
					var duplicateAvoider = new Dictionary<CounterKey, Counter>(CounterKey.Comparer.Default);
					// The condition pairIdx*2+1 < Length stops before a trailing block that has no
					// partner.
					for (int pairIdx = 0; pairIdx * 2 + 1 < pdus.Length; pairIdx++)
					{
						var enumPdu = pdus[2 * pairIdx];
						var sizePdu = pdus[2 * pairIdx + 1];
						if (enumPdu == null || enumPdu.IsNull || !enumPdu.IsNumerical) continue;
						if (sizePdu == null || sizePdu.IsNull || !sizePdu.IsNumerical) continue;
						var ftype = (KmFunctionType)enumPdu.IntData;
						// Zero counts are skipped, and the switch passes only the five known
						// function types.
						if (sizePdu.IntData == 0) continue;
						switch (ftype)
						{
							case KmFunctionType.copyFunction:
							case KmFunctionType.faxReceiveFunction:
							case KmFunctionType.iFaxReceiveFunction:
							case KmFunctionType.printFunction:
							case KmFunctionType.total:
								break;
							default:
								continue;
						}
						// The page size is recovered from the count OID's last two nodes, in the
						// same "a.b" form used as the spec key. A suffix that isn't in the specs
						// drops the row.
						var oidSuffix = sizePdu.Oid.GetNodes();
						if (oidSuffix == null || oidSuffix.Length < 2) continue;
						var refSuffix = oidSuffix[oidSuffix.Length - 2].ToString() + "." +
							oidSuffix[oidSuffix.Length - 1].ToString();
						if (!indexes.TryGetValue(refSuffix, out var refSize)) continue;
						// beware the order, otherwise it will override some
						var counter = Counter.Make(CounterKey.Pages
							.OfType(GetKmFunctionType(ftype))
							.In(refSize), sizePdu.IntData, ValueFiability.fromDevice);
						// Rows that map to the same key keep only the last one written. For
						// example, a4 and a4Index both give A4 pages, and fax and iFax receive
						// both give faxIn.
						duplicateAvoider[counter.Key] = counter;
					}

					// Only counters with a positive value are published.
					return DetectedValue.MakeGoodValue(duplicateAvoider.Values.Where(c => c.Value > 0 && c.Key.Type != FunctionType.other).ToList());
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKmCounters",
				Key = "temp.counters.device",
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("temp.km.print.counters.table"),
					Prerequisite.Completed("temp.counters.km"),
					Prerequisite.Completed("temp.km.size.counters.table"),
					Prerequisite.Completed("temp.km.scan.counters.table"),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					// Concatenates the print table, physical size, scan table and general counters
					// into temp.counters.device; any of the four may be null.
					var generalCounters = param.Get<List<Counter>>("temp.counters.km");
					var printCounters = param.Get<List<Counter>>("temp.km.print.counters.table");
					var physicalSizeCounters = param.Get<List<Counter>>("temp.km.size.counters.table");
					var scanCounters = param.Get<List<Counter>>("temp.km.scan.counters.table");
					HashSet<CounterKey> scanCountersSet = null;
					var filteredCounters = new List<Counter>();
					if (printCounters != null)
					{
						filteredCounters.AddRange(printCounters);
					}
					if (physicalSizeCounters != null)
					{
						filteredCounters.AddRange(physicalSizeCounters);
					}
					if (scanCounters != null)
					{
						filteredCounters.AddRange(scanCounters);
						scanCountersSet = new HashSet<CounterKey>(scanCounters.Select(c => c.Key), CounterKey.Comparer.Default);
					}
					if (generalCounters != null)
					{
						if (scanCountersSet != null)
						{
							// General counters of type scan are dropped when the scan table
							// already holds a counter with an equal key, so the same scan total
							// isn't listed twice. General counters of other types are always kept.
							generalCounters = generalCounters.Where(c => c.Key.Type != FunctionType.scan || !scanCountersSet.Contains(c.Key)).ToList();
						}
						filteredCounters.AddRange(generalCounters);
					}
					// An empty merge gives Invalid. KmFallbackCounter is gated on this key having
					// failed.
					return filteredCounters.Count > 0 ? Task.FromResult(DetectedValue.MakeGoodValue(filteredCounters)) : Task.FromResult(DetectedValue.Invalid);
				}
			};
			yield return new MonitoringRule
			{
				Id = "CorrectKMCounters",
				Key = "counters.values",
				Prerequisites = Prerequisite.And(
					Prerequisite.Exists("temp.counters.device"),
                    Prerequisite.EqualTo("result_oem", "km", true),
					Prerequisite.Exists("result_is_color_capable"),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					// Walks the merged device counters once and sums subsets into derived values.
					// It then offers those values to a CounterMap built from the same counters and
					// publishes the map's counters as counters.values. KmFallbackCounter writes
					// the same key with reliability 0.8.
					var isColorCapable = param.Get<bool>("result_is_color_capable");
					var counters = param.Get<IList<Counter>>("temp.counters.device", true);
					var nbTwoColorPrints = 0.0;
					var nbTwoColorBwPrints = 0.0;
					CounterValue twoColorDuplexPages = CounterValue.None,
						twoColorDuplexCopies = CounterValue.None,
						twoColorCopies = CounterValue.None,
						twoColorPrints = CounterValue.None,
						specialPagesTotal = CounterValue.None,
						specialPagesMm2Total = CounterValue.None,
						specialPagesCopies = CounterValue.None,
						specialPagesPrints = CounterValue.None,
						specialPagesMm2Copies = CounterValue.None,
						specialPagesMm2Prints = CounterValue.None,
						specialPagesFaxIn = CounterValue.None,
						specialPagesMm2FaxIn = CounterValue.None;

					// Starts at 0 and takes the value of the device counter whose key equals total
					// clicks, if there is one. It supplies the monochrome count when no color
					// split is used.
					Counter kmGeneralTotal = Counter.Make(CounterKey.Clicks.Total(), 0, ValueFiability.fromDevice);
					var hasColorPrint = false;

					foreach (var counter in counters)
					{
						// Counters without a page size feed the click sums. Counters with a page
						// size, which come from the size table, feed the page and area sums in the
						// else branch.
						if (counter.Key.PageSize == PageSize.None)
						{
							// Print counters of irrelevant size and duplex mode both, in any
							// color, sum into twoColorDuplexPages; copy counters sum the same way
							// into twoColorDuplexCopies.
							if (counter.Key.Type == FunctionType.print)
							{
								if (counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Duplex == DuplexMode.both)
								{
									twoColorDuplexPages += counter.Value;
								}
							}
							if (counter.Key.Type == FunctionType.copy)
							{
								if (counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Duplex == DuplexMode.both)
								{
									twoColorDuplexCopies += counter.Value;
								}
							}

							// Any color other than all and bw marks color output as seen. Such
							// counters of irrelevant size and duplex mode both sum into
							// nbTwoColorPrints; for example, fourColors print 500 plus fourColors
							// copy 200 gives 700.
							if(counter.Key.Color != ColorType.all && counter.Key.Color != ColorType.bw)
							{
								hasColorPrint = true;
								if(counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Duplex == DuplexMode.both)
								{
									nbTwoColorPrints += counter.Value;
								}
							}

							// bw counters of irrelevant size and duplex mode both sum into
							// nbTwoColorBwPrints.
							if(counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Color == ColorType.bw && counter.Key.Duplex == DuplexMode.both)
							{
								nbTwoColorBwPrints += counter.Value;
							}

							// This block and the next split the same colored counters by function:
							// copies go into twoColorCopies and prints into twoColorPrints.
							if (counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Color != ColorType.bw && counter.Key.Color != ColorType.all)
							{
								if (counter.Key.Type == FunctionType.copy)
								{
									if (counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Duplex == DuplexMode.both)
									{
										twoColorCopies += counter.Value;
									}
								}
								
							}

							if (counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Color != ColorType.bw && counter.Key.Color != ColorType.all)
							{
								if (counter.Key.Type == FunctionType.print)
								{
									if (counter.Key.Size == PaperSizeCategory.irrelevant && counter.Key.Duplex == DuplexMode.both)
									{
										twoColorPrints += counter.Value;
									}
								}
								
							}

							if(counter.Key.Equals(kmGeneralTotal.Key))
							{
								kmGeneralTotal.Value = counter.Value;
							}
						}
						else
						{
							// count pages with a known size, large formats count twice
							double pages = counter.Value * (RulesDataInit.IsLargeFormat(counter.Key) ? 2 : 1);
							// A page size with no entry or a null surface falls back to a fixed
							// surface. Area uses the raw count, not the doubled one: 10 large
							// pages add 20 pages but 10 times the surface.
							if (!PageSurfaces.TryGetValue(counter.Key.PageSize, out var surface) || !surface.HasValue)
							{
								surface = 623.6999999999999;
							}
							double area = surface.Value * counter.Value;
							// Only the total, print, copy and faxIn types accumulate here; sized
							// counters of any other type add nothing.
							switch (counter.Key.Type)
							{
								case FunctionType.total:
									specialPagesTotal += pages;
									specialPagesMm2Total += area;
									break;
								case FunctionType.print:
									specialPagesPrints += pages;
									specialPagesMm2Prints += area;
									break;
								case FunctionType.copy:
									specialPagesCopies += pages;
									specialPagesMm2Copies += area;
									break;
								case FunctionType.faxIn:
									specialPagesFaxIn += pages;
									specialPagesMm2FaxIn += area;
									break;
							}
						}
					}

					// Clicks.Print and Clicks.Copy are offered twice: first from the click sums
					// just below, and again from the sized page sums at the end.
					var panels = new CounterMap(counters);
					panels.TrySet(CounterKey.Clicks.Print(), twoColorDuplexPages, ValueFiability.calculated);
					panels.TrySet(CounterKey.Clicks.Copy(), twoColorDuplexCopies, ValueFiability.calculated);

					//set monochrome count to be sure. if device doesn't support color then we should have the same value as total
					if (isColorCapable && hasColorPrint == true)
					{
						panels.TrySet(CounterKey.Clicks.InMonochrome(), nbTwoColorBwPrints, ValueFiability.calculated);
						panels.TrySet(CounterKey.Clicks.InColor(), nbTwoColorPrints, ValueFiability.calculated);
					} else
					{
						panels.TrySet(CounterKey.Clicks.InMonochrome(), kmGeneralTotal.Value, ValueFiability.calculated);
					}

					panels.TrySet(CounterKey.Clicks.Copy().InColor(), twoColorCopies, ValueFiability.calculated);
					panels.TrySet(CounterKey.Clicks.Print().InColor(), twoColorPrints, ValueFiability.calculated);
					// Area sums go under cm2-unit keys for total, print, copy and fax-in.
					panels.TrySet(CounterKey.In(CounterUnit.cm2).Total(), specialPagesMm2Total, ValueFiability.calculated);
					panels.TrySet(CounterKey.In(CounterUnit.cm2).Print(), specialPagesMm2Prints, ValueFiability.calculated);
					panels.TrySet(CounterKey.In(CounterUnit.cm2).Copy(), specialPagesMm2Copies, ValueFiability.calculated);
					panels.TrySet(CounterKey.In(CounterUnit.cm2).FaxIn(), specialPagesMm2FaxIn, ValueFiability.calculated);
					panels.TrySet(CounterKey.Clicks.Total(), specialPagesTotal, ValueFiability.calculated);
					panels.TrySet(CounterKey.Clicks.FaxIn(), specialPagesFaxIn, ValueFiability.calculated);
					panels.TrySet(CounterKey.Clicks.Copy(), specialPagesCopies, ValueFiability.calculated);
					panels.TrySet(CounterKey.Clicks.Print(), specialPagesPrints, ValueFiability.calculated);

					return Task.FromResult(DetectedValue.MakeGoodValue(panels.GetCounters()));
				}
			};
			yield return new MonitoringRule
			{
				Id = "CanUseLifeCount",
				Key = "km.lifecycle.ignore.canuselifecount",
				Prerequisites = Prerequisite.True("temp.counters.totalcnt.haschanged", false),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					// Compares the Printer MIB marker life count with the KM total scalar, the
					// same .7.2.1.1.0 value that GetKmGeneralCounters reads at position 0. GetNext
					// can return a value past the subtree, so a result outside it gives Invalid.
					var lifeCounterPdu = await ctx.Snmp.GetNext(KnownOids.PrintMib.PrtMarkerLifeCountRoot, ct);
					if (!lifeCounterPdu.IsValid || lifeCounterPdu.IsEmpty || !lifeCounterPdu.GetOid(0).IsChildOf(KnownOids.PrintMib.PrtMarkerLifeCountRoot))
						return DetectedValue.Invalid;
					var lifeCounter = lifeCounterPdu[0].IntData;
					var totalCounterPdu = await ctx.Snmp.Get(Oid.FromOid("1.3.6.1.4.1.18334.1.1.1.5.7.2.1.1.0"), ct);
					// If the KM total can't be read, the life count is taken as usable, but with
					// lower confidence.
					if (!totalCounterPdu.IsValid || totalCounterPdu.IsEmpty) return DetectedValue.MakePrettyGoodValue(true);

					var totalCounter = totalCounterPdu[0].IntData;
					var delta = totalCounter - lifeCounter;
					// A gap of at most 2 in either direction passes. For example, 1002 against
					// 1000 gives delta 2 and true, while 1003 against 1000 gives delta 3 and
					// false.
					if (-3 < delta && delta < 3)
					{
						return DetectedValue.MakeGoodValue(true);
					}

					return DetectedValue.MakeGoodValue(false);
				}
			};
			yield return new MonitoringRule
			{
				Id = "KmFallbackCounter",
				Key = "counters.values",
				Prerequisites = Prerequisite.And(
					Prerequisite.Failed("temp.counters.device"),
                    Prerequisite.True("km.lifecycle.ignore.canuselifecount", true),
                    Prerequisite.True("temp.counters.totalcnt.haschanged", false)
                ),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					// Used when the merged device counters are unavailable and the life-count
					// check passed. It publishes a single total clicks counter taken from the
					// first marker life count entry.
					var lifeCounterPdu = await ctx.Snmp.GetFirstChild(KnownOids.PrintMib.PrtMarkerLifeCountRoot, ct);
					if (lifeCounterPdu == null) return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(new List<Counter>(1) {
						Counter.Make(CounterKey.Clicks.Total(), lifeCounterPdu[0].IntData,
						ValueFiability.fromDevice) });
				}
			};

			#endregion

			/* KM - Supplies */
			#region KM Supplies

			yield return new MonitoringRule
			{
				Id = "CheckHasQmsMib",
				Key = "temp.konicaminolta.qms.enabled",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "km", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true)
				),
				Execution = async (param, ctx, ct) =>
				{
					// Any valid first child under the QMS root means the QMS MIB is present. This
					// key gates the name, serial and QMS supply rules.
					var qmsRoot = await ctx.Snmp.GetFirstChild(KnownOids.Qms.Root, ct);
					if (qmsRoot != null && qmsRoot.IsValid)
					{
						return DetectedValue.MakeGoodValue(true);
					}
					return DetectedValue.MakeGoodValue(false);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GetKonicaQmsSupplies",
				Key = "temp.konicaminolta.qms.supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "km", true),
					Prerequisite.Completed("temp.bravevo.generatedecoder", true),
					Prerequisite.True("temp.konicaminolta.qms.enabled", true)
				),
				Execution = async (param, ctx, ct) =>
				{
					// Eight separate table walks, one per QMS column, merged below by Index.
					var nameTable = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeNameTable>(KnownOids.Qms.ConsumableName, QmsEngineConsumeNameTable.GetPropertyFromPdu, ct, ctx.Encodings);
					var levelTable = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeLevelTable>(KnownOids.Qms.ConsumableLevel, QmsEngineConsumeLevelTable.GetPropertyFromPdu, ct, ctx.Encodings);
					var maxLevelTable = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeMaximumLevelTable>(KnownOids.Qms.ConsumableMaxLevel, QmsEngineConsumeMaximumLevelTable.GetPropertyFromPdu, ct, ctx.Encodings);
					var unitTable = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeUnitTable>(KnownOids.Qms.ConsumableUnit, QmsEngineConsumeUnitTable.GetPropertyFromPdu, ct, ctx.Encodings);
					var typeTable = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeTypeTable>(KnownOids.Qms.ConsumableType, QmsEngineConsumeTypeTable.GetPropertyFromPdu, ct, ctx.Encodings);
					var note1Table = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeNote1Table>(KnownOids.Qms.ConsumableNote1, QmsEngineConsumeNote1Table.GetPropertyFromPdu, ct, ctx.Encodings);
					var note2Table = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeNote2Table>(KnownOids.Qms.ConsumableNote2, QmsEngineConsumeNote2Table.GetPropertyFromPdu, ct, ctx.Encodings);
					var indexTable = await ctx.Snmp.WalkTableAsync<QmsEngineConsumeIndexTable>(KnownOids.Qms.ConsumableIndex, QmsEngineConsumeIndexTable.GetPropertyFromPdu, ct, ctx.Encodings);


					var tableMerged = new List<QmsConsumableMerged>();
					// The name table drives the merge. Rows found only in other tables are
					// dropped, and a column with no row for an index leaves that field null.
					foreach (var nameEntry in nameTable)
					{
						tableMerged.Add(new QmsConsumableMerged
						{
							Index = nameEntry.Index,
							Name = nameEntry.Name,
							Level = levelTable.FirstOrDefault(x => x.Index == nameEntry.Index)?.Level,
							MaximumLevel = maxLevelTable.FirstOrDefault(x => x.Index == nameEntry.Index)?.MaximumLevel,
							Unit = unitTable.FirstOrDefault(x => x.Index == nameEntry.Index)?.Unit,
							Type = typeTable.FirstOrDefault(x => x.Index == nameEntry.Index)?.Type,
							Note1 = note1Table.FirstOrDefault(x => x.Index == nameEntry.Index)?.Note1,
							Note2 = note2Table.FirstOrDefault(x => x.Index == nameEntry.Index)?.Note2,
							PrintMibSupplyIndex = indexTable.FirstOrDefault(x => x.Index == nameEntry.Index)?.PrintMibSupplyIndex
						});
					}

					if (tableMerged.Count == 0) return DetectedValue.Invalid;
					var filteredMerged = new List<QmsConsumableMerged>(tableMerged.Count);
					// Only tonerK, tonerC, tonerM, tonerY, intermediateIBT and developer
					// consumables are kept; rows of any other type, or of null type, are dropped.
					foreach (var supply in tableMerged)
					{
						switch (supply.Type)
						{
							case QmsConsumableType.tonerK:
							case QmsConsumableType.tonerC:
							case QmsConsumableType.tonerM:
							case QmsConsumableType.tonerY:
							case QmsConsumableType.intermediateIBT:
							case QmsConsumableType.developer:
								filteredMerged.Add(supply);
								break;
						}
					}
					return DetectedValue.MakePrettyGoodValue(filteredMerged);
				}
			};

			yield return new MonitoringRule
			{
				Id = "GenerateKonicaSupplies",
				Key = "temp_result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.And(
					Prerequisite.Completed("temp.bravevo.checksupplies"),
					Prerequisite.Completed("temp.konicaminolta.qms.supplies"),
					Prerequisite.EqualTo("result_oem", "km", true)
				),
				Execution = (param, ctx, ct) =>
				{
					// An empty Printer MIB supply list gives Invalid even when QMS data exists.
					// Without QMS data, each Printer MIB supply is converted on its own; with it,
					// KonicaSuppliesHelpers merges both lists. reverseWaste is passed through on
					// both paths.
					var reverseWaste = param.Get<bool>("ignore.lifecycle.reversewaste");
					var bravevoSupplies = param.Get<List<PrintMibSupply>>("temp.bravevo.checksupplies");
					if (bravevoSupplies == null || bravevoSupplies.Count == 0) return Task.FromResult(DetectedValue.Invalid);
					var supplies = new List<DetectedSupply>(bravevoSupplies.Count);
					var qmsSupplies = param.Get<List<QmsConsumableMerged>>("temp.konicaminolta.qms.supplies");
					if (qmsSupplies == null || qmsSupplies.Count == 0)
					{
						//fallback normal bravevo supplies
						foreach (var focSupply in bravevoSupplies)
						{
							var bravevoSupply = BravevoSuppliesHelpers.CreateBravevoSupply(focSupply, reverseWaste);
							supplies.Add(bravevoSupply);
						}
						return Task.FromResult(DetectedValue.MakePrettyGoodValue(supplies));
					}
					supplies = KonicaSuppliesHelpers.MergePrintMibAndQmsSupplies(bravevoSupplies, qmsSupplies, reverseWaste);
					return Task.FromResult(DetectedValue.MakePrettyGoodValue(supplies));
				}
			};

			yield return new MonitoringRule
			{
				Id = "PublishKonicaSupplies",
				Key = "result_supplies",
				Reliability = 0.6,
				Prerequisites = Prerequisite.Completed("temp_result_supplies"),
				Execution = (param, ctx, ct) =>
				{
					// Runs CheckSupplyCoherence on each supply before publishing the same list as
					// a sure value.
					var supplies = param.Get<List<DetectedSupply>>("temp_result_supplies");
					if (supplies == null || supplies.Count == 0) return Task.FromResult(DetectedValue.Invalid);
					foreach (var supply in supplies)
					{
						BravevoSuppliesHelpers.CheckSupplyCoherence(supply);
					}
					return Task.FromResult(DetectedValue.MakeSureValue(supplies));
				}
			};

			#endregion

			#region Debug Km

			yield return new MonitoringRule
			{
				Id = "DebugKmStaticCounters",
				Key = "debug.konicaminolta.counters",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "km", true),
                    Prerequisite.Completed("temp.counters.totalcnt.facts"),
                    Prerequisite.Completed("temp.konicaminolta.counters.config"),
					Prerequisite.Completed("temp.konicaminolta.counters.general")
				),
				Execution = (param, ctx, ct) =>
				{
					// Bundles raw inputs under debug keys for inspection; the config and general
					// models are converted through JsonObject.FromObject.
					var printMib = param.Get<JsonObject>("temp.counters.totalcnt.facts");
					var konicaConfig = param.Get<CounterConfig>("temp.konicaminolta.counters.config");
					var konica = param.Get<GeneralCounter>("temp.konicaminolta.counters.general");

					return Task.FromResult(DetectedValue.MakePrettyGoodValue(new Dictionary<string, JsonObject>
							{
								{ "PrtMarkerLifeCount", printMib },
								{ "Config", JsonObject.FromObject(konicaConfig) },
								{ "General", JsonObject.FromObject(konica) }
							}));
				}
			};


			yield return new MonitoringRule
			{
				Id = "DebugKmCounters",
				Key = "debug.konicaminolta.counters2",
				Prerequisites = Prerequisite.And(
					Prerequisite.EqualTo("result_oem", "km", true),
					Prerequisite.Completed("temp.konicaminolta.counters.printandcopy"),
					Prerequisite.Completed("temp.konicaminolta.counters.scanandfax"),
					Prerequisite.Completed("temp.konicaminolta.counters.size")
				),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					var konicaPrint = param.Get<List<PrintCounter>>("temp.konicaminolta.counters.printandcopy");
					var konicaScan = param.Get<List<ScanCounter>>("temp.konicaminolta.counters.scanandfax");
					var konicaSize = param.Get<List<SizeCounter>>("temp.konicaminolta.counters.size");

					// Only tables that are present get an entry, so an absent table has no key at
					// all rather than a null value.
					var konicaCounters = new Dictionary<string, JsonArray>();
					if (konicaPrint != null)
					{
						konicaCounters.Add("PrintAndCopy", JsonArray.FromValues(konicaPrint));

					}
					if (konicaScan != null)
					{
						konicaCounters.Add("ScanAndFax", JsonArray.FromValues(konicaScan));
					}
					if (konicaSize != null)
					{
						konicaCounters.Add("Size", JsonArray.FromValues(konicaSize));
					}

					return Task.FromResult((DetectedValue.MakePrettyGoodValue(konicaCounters)));
				}
			};
			#endregion
		}

		/// <summary>
		/// Maps KM paper codes to shared page sizes, and several codes collapse onto one size.
		/// isoB4, isoB5 and isoB6 map to the JIS B sizes. metric220x330, na8Halfx13Half,
		/// na8Halfx13, na8Quarterx13, na8Eighthx13Quarterx and na8x13 map to Foolscap. The Index
		/// and Index15mm variants map to their base size, and na11x17Wide maps to Ledger. Unlisted
		/// values give Unknown.
		/// </summary>
		private static PageSize GetKmPageSize(KmPaperSize size)
		{
			switch (size)
			{
				case KmPaperSize.other: return PageSize.Other;
				case KmPaperSize.unknown: return PageSize.Unknown;
				case KmPaperSize.a3: return PageSize.A3;
				case KmPaperSize.a4: return PageSize.A4;
				case KmPaperSize.a5: return PageSize.A5;
				case KmPaperSize.a6: return PageSize.A6;
				case KmPaperSize.b4: return PageSize.B4JIS;
				case KmPaperSize.b5: return PageSize.B5JIS;
				case KmPaperSize.b6: return PageSize.B6JIS;
				case KmPaperSize.isoB4: return PageSize.B4JIS;
				case KmPaperSize.isoB5: return PageSize.B5JIS;
				case KmPaperSize.isoB6: return PageSize.B6JIS;
				case KmPaperSize.c5: return PageSize.C5;
				case KmPaperSize.metric220x330: return PageSize.Foolscap;
				case KmPaperSize.na13x19: return PageSize.na13x19;
				case KmPaperSize.na12x18: return PageSize.na12x18;
				case KmPaperSize.na11x17: return PageSize.Ledger;
				case KmPaperSize.na11x15: return PageSize.na11x15;
				case KmPaperSize.na11x14: return PageSize.na11x14;
				case KmPaperSize.na10x14: return PageSize.na10x14;
				case KmPaperSize.na8Halfx14: return PageSize.Legal;
				case KmPaperSize.na8Halfx13Half: return PageSize.Foolscap;
				case KmPaperSize.na8Halfx13: return PageSize.Foolscap;
				case KmPaperSize.na8Halfx11: return PageSize.Letter;
				case KmPaperSize.na8Quarterx13: return PageSize.Foolscap;
				case KmPaperSize.na8Eighthx13Quarterx: return PageSize.Foolscap;
				case KmPaperSize.na8x13: return PageSize.Foolscap;
				case KmPaperSize.na8x10Half: return PageSize.na8x10Half;
				case KmPaperSize.na8x10: return PageSize.na8x10;
				case KmPaperSize.na7Quarterx10Half: return PageSize.Executive;
				case KmPaperSize.na5Halfx8Half: return PageSize.Invoice;
				case KmPaperSize.na12Quarterx18: return PageSize.na12Quarterx18;
				case KmPaperSize.letterPlus: return PageSize.LetterP;
				case KmPaperSize.kai8: return PageSize.Kai8;
				case KmPaperSize.kai16: return PageSize.Kai16;
				case KmPaperSize.kai32: return PageSize.Kai32;
				case KmPaperSize.kai8P: return PageSize.Kai8P;
				case KmPaperSize.kai16P: return PageSize.Kai16P;
				case KmPaperSize.kai32P: return PageSize.Kai32P;
				case KmPaperSize.ra0: return PageSize.RA0;
				case KmPaperSize.ra1: return PageSize.RA1;
				case KmPaperSize.ra2: return PageSize.RA2;
				case KmPaperSize.ra3: return PageSize.RA3;
				case KmPaperSize.ra4: return PageSize.RA4;
				case KmPaperSize.sra0: return PageSize.SRA0;
				case KmPaperSize.sra1: return PageSize.SRA1;
				case KmPaperSize.sra2: return PageSize.SRA2;
				case KmPaperSize.sra3: return PageSize.SRA3;
				case KmPaperSize.sra4: return PageSize.SRA4;
				case KmPaperSize.choukei3: return PageSize.Choukei3;
				case KmPaperSize.choukei4: return PageSize.Choukei4;
				case KmPaperSize.kakukei2: return PageSize.Kakukei2;
				case KmPaperSize.youkei1: return PageSize.Youkei1;
				case KmPaperSize.youkei2: return PageSize.Youkei2;
				case KmPaperSize.youkei4: return PageSize.Youkei4;
				case KmPaperSize.youkei6: return PageSize.Youkei6;
				case KmPaperSize.dl: return PageSize.DL;
				case KmPaperSize.envMonarch: return PageSize.Monarch;
				case KmPaperSize.envCom10: return PageSize.Com10;
				case KmPaperSize.envPersonal: return PageSize.Envelopes;
				case KmPaperSize.na9x11: return PageSize.na9x11;
				case KmPaperSize.japaneseDoublePostCard: return PageSize.JapanesePostcardDble;
				case KmPaperSize.japanesePostCard: return PageSize.JapanesePostcardSngl;
				case KmPaperSize.postCard4x6: return PageSize.IndexCard4x6;
				case KmPaperSize.postCard3x5: return PageSize.IndexCard3x5;
				case KmPaperSize.na2Quarterx3Quarter: return PageSize.na2Quarterx3Quarter;
				case KmPaperSize.lSize: return PageSize.Large;
				case KmPaperSize.eSize: return PageSize.ESize;
				case KmPaperSize.dscSize: return PageSize.DSize;
				case KmPaperSize.metric13x18: return PageSize.metric13x18;
				case KmPaperSize.metric10x15: return PageSize.metric10x15;
				case KmPaperSize.metric9x13: return PageSize.metric9x13;
				case KmPaperSize.a3Wide: return PageSize.A3Plus;
				case KmPaperSize.a4Wide: return PageSize.A4Plus;
				case KmPaperSize.a5Wide: return PageSize.A5Plus;
				case KmPaperSize.b4Wide: return PageSize.B4Wide;
				case KmPaperSize.b5Wide: return PageSize.B5Wide;
				case KmPaperSize.na11x17Wide: return PageSize.Ledger;
				case KmPaperSize.na8Halfx14Wide: return PageSize.LegalA4L;
				case KmPaperSize.na8Halfx11Wide: return PageSize.LetterP;
				case KmPaperSize.na5Halfx8HalfWide: return PageSize.na5Halfx8HalfWide;
				case KmPaperSize.a3Index: return PageSize.A3;
				case KmPaperSize.a4Index: return PageSize.A4;
				case KmPaperSize.b4Index: return PageSize.B4JIS;
				case KmPaperSize.b5Index: return PageSize.B5JIS;
				case KmPaperSize.na8Halfx14Index: return PageSize.Legal;
				case KmPaperSize.na8Halfx11Index: return PageSize.Letter;
				case KmPaperSize.a3Index15mm: return PageSize.A3;
				case KmPaperSize.a4Index15mm: return PageSize.A4;
				case KmPaperSize.b4Index15mm: return PageSize.B4JIS;
				case KmPaperSize.b5Index15mm: return PageSize.B5JIS;
				case KmPaperSize.na8Halfx14Index15mm: return PageSize.Legal;
				case KmPaperSize.na8Halfx11Index15mm: return PageSize.Letter;
				default: return PageSize.Unknown;
			}
		}

		/// <summary>
		/// Both fax receive types map to faxIn. Any other value becomes other, which
		/// GetKmSizeCounters filters out.
		/// </summary>
		private static FunctionType GetKmFunctionType(KmFunctionType type)
		{
			switch (type)
			{
				case KmFunctionType.copyFunction: return FunctionType.copy;
				case KmFunctionType.faxReceiveFunction: return FunctionType.faxIn;
				case KmFunctionType.iFaxReceiveFunction: return FunctionType.faxIn;
				case KmFunctionType.printFunction: return FunctionType.print;
				case KmFunctionType.total: return FunctionType.total;
				default: return FunctionType.other;
			}
		}

		#endregion
	}
}
