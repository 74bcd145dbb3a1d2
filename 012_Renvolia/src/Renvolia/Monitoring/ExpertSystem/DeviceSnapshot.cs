/*
 * Holds one device's scan results as typed properties and converts them to and from a flat
 * string-keyed map that uses keys such as "result_model" or "printmib.covers". FromDictionary
 * walks every entry and sends each known key to its property through As<T>. Unknown keys go into
 * Values, except "ignore." keys and, unless keepTemp is set, "temp." keys. ToDictionary writes the
 * properties back under the same keys and then adds everything kept in Values, so unknown data
 * survives a read/write cycle. Both non-default constructors create empty lists for most
 * collections but leave Firmware, ConsoleMessages and Lights null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Alerts;
using AgentAndBackendCommons.Shared.Devices;
using AgentAndBackendCommons.Shared.Enums;
using AgentAndBackendCommons.Shared.Supplies;
using AgentAndBackendCommons.Shared.Trays;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.Models.HostMib;
using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.ExpertSystem;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem
{

	/// <summary>DTO representing the result of an inventory scan</summary>
	/// <remarks>
	/// this class is serialized/deserailzed to/from json, which assumes two things
	/// - has a default ctor
	/// - public properties or fields with same name everywhere
	/// </remarks>
	[DebuggerDisplay("Id={" + nameof(DeviceSnapshot.Id) + "}, Ip={" + nameof(DeviceSnapshot.Ip) + "}, Vendor={" + nameof(DeviceSnapshot.Vendor) + "}, Model={" + nameof(DeviceSnapshot.ModelName) + "}")]
	public class DeviceSnapshot
	{

		public Guid Id { get; set; }

		public IPAddress Ip { get; set; }

		public string ModelName { get; set; }

		public string SysName { get; set; }

		public string Vendor { get; set; }

		public string ProductVendor { get; set; }

		public List<FirmwareEntry> Firmware { get; set; }

		/// <summary>
		/// Read from the "ignore.monitoring.flag" key, whose explicit case runs before the default
		/// branch would discard it as an "ignore." key.
		/// </summary>
		public MonitoringState Flag { get; set; }

		/// <summary>Extra values that where not consumes or understood by this version</summary>
		/// <remarks>
		///	Used to preserve unknown information between cycles
		/// </remarks>
		public JsonObject Values { get; set; }

		public List<Alert> Alerts { get; set; }

		public List<Counter> Counters { get; set; }

		public List<OutputTray> OutputTrays { get; set; }

		public List<InputTray> InputTrays { get; set; }

		public List<DetectedSupply> Supplies { get; set; }

		public List<PrtCover> Covers { get; set; }

		public List<HrStorage> Storage { get; set; }

		public List<HrDiskStorage> DiskStorage { get; set; }

		public List<string> ConsoleMessages { get; set; }

		public List<PrtConsoleLights> Lights { get; set; }

		public PrtMarker Marker { get; set; }

		public PrintMibLocale Locales { get; set; }

		public List<string> Tags { get; set; }

		public HALDeviceStatus PrinterStatus { get; set; }

		public List<HrPrinterDetectedErrorState> Errors { get; set; }

		/// <summary>
		/// When the map has no "lastseen" or "lastcheck" entry, FromDictionary fills these from the
		/// clock; LastScanned and FirstSeen stay at the default Instant.
		/// </summary>
		public Instant LastSeen { get; set; }
		public Instant LastCheck { get; set; }
		public Instant LastScanned { get; set; }
		public Instant FirstSeen { get; set; }
		public string LastScanVersion { get; set; }

		/// <summary>
		/// Set only by the constructors and never written by ToDictionary, so it does not survive a
		/// round trip through the map.
		/// </summary>
		public bool? IsOnline { get; set; }

		public IoState IOState { get; set; }

		/// <summary>
		/// The three timings are read from "instrumentation." keys but ToDictionary writes none of
		/// them back.
		/// </summary>
		public TimeSpan? TimeToGetConnection { get; set; }

		public TimeSpan? TimeToBeScheduled { get; set; }

		public TimeSpan? TimeToPerformSnmpRequest { get; set; }

		public Guid? LocationId { get; set; }

		/// <summary>
		/// SubnetDesc, SubnetName and GeoSite are neither read by FromDictionary nor written by
		/// ToDictionary.
		/// </summary>
		public string SubnetDesc { get; set; }

		public string SubnetName { get; set; }

		public string GeoSite { get; set; }

		public Status Status { get; set; }

		/// <summary>
		/// Chains to the nullable-bool constructor with null, giving the parameterless constructor
		/// that JSON deserialization needs and an unknown online state.
		/// </summary>
		public DeviceSnapshot()
			: this(null)
		{ }

		/// <summary>
		/// The identity is dereferenced straight away, so it must not be null. Serial number and
		/// MAC address are seeded into Values under "result_serial" and "checkpoint.macaddress", so
		/// ToDictionary later emits them as extra keys.
		/// </summary>
		public DeviceSnapshot(HostIdentity identity, bool? isOnline)
		{
			Values = new JsonObject()
			{
				{ "result_serial", identity.SerialNb },
				{ "checkpoint.macaddress", identity.MacAddress }
			};
			Vendor = identity.Vendor;
			ProductVendor = identity.ProductVendor;
			ModelName = identity.ModelId;
			Alerts = new List<Alert>();
			Counters = new List<Counter>();
			Covers = new List<PrtCover>();
			Storage = new List<HrStorage>();
			DiskStorage = new List<HrDiskStorage>();
			OutputTrays = new List<OutputTray>();
			InputTrays = new List<InputTray>();
			Supplies = new List<DetectedSupply>();
			Errors = new List<HrPrinterDetectedErrorState>();
			Tags = new List<string>();
			IsOnline = isOnline;
			if (!string.IsNullOrWhiteSpace(identity.IpAddress))
			{
				// If the address text does not parse, TryParse yields null and Ip ends up null; a
				// blank address leaves Ip unset.
				IPAddress.TryParse(identity.IpAddress, out var ip);
				Ip = ip;
			}
		}

		/// <summary>
		/// Leaves Id, Ip, timestamps and the Firmware, ConsoleMessages and Lights lists at their
		/// defaults.
		/// </summary>
		public DeviceSnapshot(bool? isOnline)
		{
			Values = new JsonObject();
			Alerts = new List<Alert>();
			Counters = new List<Counter>();
			Covers = new List<PrtCover>();
			Storage = new List<HrStorage>();
			DiskStorage = new List<HrDiskStorage>();
			OutputTrays = new List<OutputTray>();
			InputTrays = new List<InputTray>();
			Supplies = new List<DetectedSupply>();
			Errors = new List<HrPrinterDetectedErrorState>();
			Tags = new List<string>();
			IsOnline = isOnline;
		}

		public static DeviceSnapshot FromDictionary(DetectedHostValues values, IClock clock, string ip = null, bool? isOnline = null, bool keepTemp = false)
		{
			// Flattens each DetectedValue to its inner Value so that both overloads share the same
			// key mapping.
			return FromDictionary(values.Items.ToJsonObject((kvp) => kvp.Key, (kvp) => kvp.Value.Value), clock, ip, isOnline, keepTemp);
		}

		/// <summary>
		/// Returns null for a null map.
		/// </summary>
		public static DeviceSnapshot FromDictionary(JsonObject dico, IClock clock, string ip = null, bool? isOnline = null, bool keepTemp = false)
		{
			if (dico == null) return null;

			var value = new DeviceSnapshot(isOnline);

			bool hasFixedIp = false;

			// A caller-supplied address wins over the map's "ip" entry. If the string does not
			// parse, hasFixedIp stays false and the map's value is used instead.
			if (!string.IsNullOrEmpty(ip) && IPAddress.TryParse(ip, out var ipAddress))
			{
				hasFixedIp = true;
				value.Ip = ipAddress;
			}

			foreach (var kvp in dico)
			{
				switch (kvp.Key)
				{
					case "id":
						{
							// Uses a direct cast rather than As<T>, unlike the other keys.
							value.Id = (Guid) kvp.Value;
							break;
						}
					case "ip":
					{
						// Continue here moves to the next entry, which has the same effect as
						// break.
						if (hasFixedIp) continue;
						value.Ip = kvp.Value.As<IPAddress>();
						break;
					}
					case "result_name":
					{
						value.SysName = kvp.Value.As<string>();
						break;
					}
					case "ignore.monitoring.flag":
					{
						value.Flag = kvp.Value.As<MonitoringState>();
						break;
					}
					case "result_model":
					{
						value.ModelName = kvp.Value.As<string>();
						break;
					}
					case "result_vendor":
					{
						value.Vendor = kvp.Value.As<string>();
						break;
					}
					case "result_oem":
					{
						value.ProductVendor = kvp.Value.As<string>();
						break;
					}
					case "result_alerts":
						{
							// Each list key replaces the empty list made by the constructor with
							// the converted map value.
							value.Alerts = kvp.Value.As<List<Alert>>();
							break;
						}
						case "counters.values":
						{
							value.Counters = kvp.Value.As<List<Counter>>();
							break;
						}
						case "printmib.covers":
						{
							value.Covers = kvp.Value.As<List<PrtCover>>();
							break;
						}
						case "printmib.storage":
						{
							value.Storage = kvp.Value.As<List<HrStorage>>();
							break;
						}
						case "printmib.diskstorage":
						{
							value.DiskStorage = kvp.Value.As<List<HrDiskStorage>>();
							break;
						}
						case "result_output_trays":
						{
							value.OutputTrays = kvp.Value.As<List<OutputTray>>();
							break;
						}
						case "result_input_trays":
						{
							value.InputTrays = kvp.Value.As<List<InputTray>>();
							break;
						}
						case "result_supplies":
						{
							value.Supplies = kvp.Value.As<List<DetectedSupply>>();
							break;
						}
						case "alerts.status":
						{
							value.PrinterStatus = kvp.Value.As<HALDeviceStatus>();
							break;
						}
						case "alerts.host.error.state":
						{
							value.Errors = kvp.Value.As<List<HrPrinterDetectedErrorState>>();
							break;
						}
						case "subnet.tags":
						{
							value.Tags = kvp.Value.As<List<string>>();
							break;
						}
						case "lastseen":
						{
							value.LastSeen = kvp.Value.As<Instant>();
							break;
						}
						case "lastcheck":
						{
							value.LastCheck = kvp.Value.As<Instant>();
							break;
						}
						case "lastscanned":
						{
							value.LastScanned = kvp.Value.As<Instant>();
							break;
						}
						case "firstseen":
						{
							value.FirstSeen = kvp.Value.As<Instant>();
							break;
						}
						case "lastscanversion":
						{
							value.LastScanVersion = kvp.Value.As<string>();
							break;
						}
						// Keys with an explicit case are always read, whatever keepTemp is;
						// keepTemp only decides the fate of unlisted "temp." keys.
						case "temp.io.state":
						{
							value.IOState = kvp.Value.As<IoState>();
							break;
						}
						case "iprange.locationid":
						{
							value.LocationId = kvp.Value.As<Guid?>();
							break;
						}
						case "instrumentation.taskscheduling":
						{
							// The value is converted as a plain TimeSpan and stored in the
							// nullable property.
							value.TimeToBeScheduled = kvp.Value.As<TimeSpan>();
							break;
						}
						case "instrumentation.connectionpool":
						{
							value.TimeToGetConnection = kvp.Value.As<TimeSpan>();
							break;
						}
						case "instrumentation.snmp.performrequest":
						{
							value.TimeToPerformSnmpRequest = kvp.Value.As<TimeSpan>();
							break;
						}
						case "lifecycle.firmware":
						{
							value.Firmware = kvp.Value.As<List<FirmwareEntry>>();
							break;
						}
						case "temp.bravevo.computelocale":
						{
							value.Locales = kvp.Value.As<PrintMibLocale>();
							break;
						}
						case "printmib.prtmarker":
						{
							value.Marker = kvp.Value.As<PrtMarker>();
							break;
						}
						case "printmib.console":
						{
							value.ConsoleMessages = kvp.Value.As<List<string>>();
							break;
						}
						case "printmib.lights":
						{
							value.Lights = kvp.Value.As<List<PrtConsoleLights>>();
							break;
						}
						case "temp.bravevo.status":
						{
							value.Status = kvp.Value.As<Status>();
							break;
						}
						// For example, with keepTemp false, "temp.foo" is dropped, "ignore.bar" is
						// dropped, and "snmp.sysdescr" is kept in Values. With keepTemp true,
						// "temp.foo" is kept too.
						default:
					{
						if (!keepTemp && kvp.Key.StartsWith("temp.", StringComparison.Ordinal))
						{
							break;
						}
						if (!kvp.Key.StartsWith("ignore.", StringComparison.Ordinal))
						{
							// Values comes from the nullable-bool constructor and starts empty, so
							// keys added here come only from the map being read.
							value.Values.Add(kvp.Key, JsonValue.FromValue<JsonValue>(kvp.Value));
						}
						break;
					}
				}
			}

			// The default Instant counts as missing. The two clock calls are separate, so LastSeen
			// and LastCheck may differ slightly.
			if (value.LastSeen == default(Instant)) value.LastSeen = clock.GetCurrentInstant();
			if (value.LastCheck == default(Instant)) value.LastCheck = clock.GetCurrentInstant();
			return value;
		}

		public static async Task<DeviceSnapshot> FromDictionaryAsync(Task<ImmutableDictionary<string, DetectedValue>> t, IClock clock, bool keepTemp)
		{
			// Awaits the pending scan result, then takes the same path with no fixed address and
			// an unknown online state.
			return FromDictionary(new DetectedHostValues(await t.ConfigureAwait(false)), clock, null, null, keepTemp);
		}

		/// <summary>
		/// Builds fixed keys from the properties first, then copies Values on top. Any extra key
		/// that matches a fixed key overwrites it, except "lifecycle.firmware". Null lists become
		/// null-backed values through the ?. operator.
		/// </summary>
		public Dictionary<string, DetectedValue> ToDictionary()
		{

			var dico = new Dictionary<string, DetectedValue>(StringComparer.Ordinal)
			{
				["id"] = DetectedValue.MakeSureValue(this.Id),
				["ip"] = DetectedValue.MakeSureValue(JsonValue.FromValue(this.Ip)),
				["result_model"] = DetectedValue.MakeSureValue(this.ModelName),
				["result_vendor"] = DetectedValue.MakeSureValue(this.Vendor),
				["result_oem"] = DetectedValue.MakeSureValue(this.ProductVendor),
				["result_name"] = DetectedValue.MakeSureValue(this.SysName),
				["result_alerts"] = DetectedValue.MakeSureValue( this.Alerts?.ToJsonArray()),
				["counters.values"] = DetectedValue.MakeSureValue( this.Counters?.ToJsonArray()),
				["result_output_trays"] = DetectedValue.MakeSureValue( this.OutputTrays?.ToJsonArray()),
				["result_input_trays"] = DetectedValue.MakeSureValue( this.InputTrays?.ToJsonArray()),
				["result_supplies"] = DetectedValue.MakeSureValue( this.Supplies?.ToJsonArray()),
				["alerts.status"] = DetectedValue.MakeSureValue(JsonValue.FromValue(this.PrinterStatus)),
				["alerts.host.error.state"] = DetectedValue.MakeSureValue( this.Errors?.ToJsonArray()),
				["subnet.tags"] = DetectedValue.MakeSureValue( this.Tags?.ToJsonArray()),
				["ignore.monitoring.flag"] = DetectedValue.MakeSureValue(JsonValue.FromValue(this.Flag)),
				["temp.io.state"] = DetectedValue.MakeSureValue(JsonValue.FromValue(this.IOState)),
				["lifecycle.firmware"] = DetectedValue.MakeSureValue(JsonValue.FromValue(this.Firmware)),
				["iprange.locationid"] = DetectedValue.MakeSureValue(this.LocationId),
				["lastcheck"] = DetectedValue.MakeSureValue(this.LastCheck),
				["lastseen"] = DetectedValue.MakeSureValue(this.LastSeen),
				["lastscanned"] = DetectedValue.MakeSureValue(this.LastScanned),
				["lastscanversion"] = DetectedValue.MakeSureValue(this.LastScanVersion),
				["firstseen"] = DetectedValue.MakeSureValue(this.FirstSeen),
				["printmib.covers"] = DetectedValue.MakeSureValue(this.Covers?.ToJsonArray()),
				["printmib.storage"] = DetectedValue.MakeSureValue(this.Storage?.ToJsonArray()),
				["printmib.diskstorage"] = DetectedValue.MakeSureValue(this.DiskStorage?.ToJsonArray()),
				["temp.bravevo.computelocale"] = DetectedValue.MakeSureValue(this.Locales),
				["printmib.prtmarker"] = DetectedValue.MakeSureValue(this.Marker),
				["printmib.console"] = DetectedValue.MakeSureValue(this.ConsoleMessages?.ToJsonArray()),
				["printmib.lights"] = DetectedValue.MakeSureValue(this.Lights?.ToJsonArray()),
				["temp.bravevo.status"] = DetectedValue.MakeSureValue(JsonValue.FromValue(this.Status)),
			};

			// add all the "extra" values
			foreach (var kvp in this.Values)
			{
				// Without this skip, a stale firmware entry kept in Values would overwrite the one
				// just built from the Firmware property.
				if (kvp.Key == "lifecycle.firmware") continue; // already handled above
				dico[kvp.Key] = DetectedValue.MakeSureValue(kvp.Value);
			}

			return dico;

		}

		public List<(Instant Timestamp, string Category, string Message)> GetScanLogs()
		{
			// When "logs.scan" is absent, the fresh empty list returned is not stored in Values,
			// so items added to it are not kept on the snapshot.
			return this.Values.Get<List<(Instant Timestamp, string Category, string Message)>>("logs.scan") ?? new List<(Instant Timestamp, string Category, string Message)>();
		}

		public List<(Instant Timestamp, string Category, string Message)> GetMonitoringLogs()
		{
			// Same as the scan logs, but reads the "logs.last" key.
			return this.Values.Get<List<(Instant Timestamp, string Category, string Message)>>("logs.last") ?? new List<(Instant Timestamp, string Category, string Message)>();
		}

	}
}
