/*
 * Stands in for an expert system by loading device snapshots from a JSON file, padding them to a
 * requested host count, and serving them back with counter lists sometimes altered on each read.
 * The constructor fills the device map once, InitFromPreviousResultsAsync replays every stored
 * device through the new-host callback, and the host getters return copies built by
 * GetRndPrintingDevice. The stored snapshots keep the file's counters because RandomizeCounters
 * builds a new list. Scanning, monitoring, publishing and dump members do nothing or return fixed
 * values.
 */
namespace Renvolia.Monitoring.ExpertSystem.Testing
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.CoreTypes;
	using Renvolia.Monitoring.ExpertSystem.PrinterDb;
	using Renvolia.Monitoring.ExpertSystem.Traces;
	using Renvolia.Serialization.Json;

	public class FakeExpertSystem : IExpertSystem
	{
		/// <summary>
		/// Keyed by device Id and filled only in the constructor. A repeated Id in the JSON makes
		/// Dictionary.Add throw.
		/// </summary>
		private readonly Dictionary<Guid, DeviceSnapshot> m_devices;

		public ScanExpertSystem ScanSystem { get; set; }

		public MonitoringExpertSystem MonitoringSystem
		{
			get { return null; }
			set { }
		}

		public int CurrentScanIpCount { get { return 0; } }

		public int CurrentScanIpScanned { get { return 0; } }

		public int CurrentScanRemainingIps { get { return 0; } }

		public Task<NetworkMap> CurrentScan { get { return Task.FromResult(new NetworkMap(null, true)); } }

		public void SetDumpRulesExec(DumpParams dumpParams)
		{
		}

		public void AddNewHostCallback(Action<DeviceSnapshot> callback)
		{
			var previous = this.NewHostFoundCallback;
			// The newest callback runs first, synchronously, then the previous chain's task is
			// returned, or a completed task if there was none. Adding A and then B over a
			// constructor callback C runs B, A, C.
			this.NewHostFoundCallback = (dev) =>
			{
				callback(dev);
				return previous?.Invoke(dev) ?? Task.CompletedTask;
			};
		}

		public Func<DeviceSnapshot, Task> NewHostFoundCallback { get; set; }

		public IPrinterDb PrinterDb { get; set; }

		public FakeExpertSystem(int nbHosts, string jsonHostsPath, Func<DeviceSnapshot, Task> callback, IPrinterDb printerDb)
		{
			var jsonDevs = CrystalJson.LoadFrom<List<DeviceSnapshot>>(jsonHostsPath);
			m_devices = new Dictionary<Guid, DeviceSnapshot>();
			// Hosts past the file's device count reuse entries cyclically. With 3 devices and
			// nbHosts 5, hosts 3 and 4 copy entries 0 and 1 under fresh Guids. An empty file with
			// nbHosts above zero makes the modulo throw.
			for (int i = 0; i < nbHosts; i++)
			{
				if (i < jsonDevs.Count)
				{
					m_devices.Add(jsonDevs[i].Id, jsonDevs[i]);
					continue;
				}

				int indexOfDevs = i % jsonDevs.Count;
				var dev = GetRndPrintingDevice(jsonDevs[indexOfDevs]);
				// Each reuse is a copy of its own that keeps the file's counters, as only reads
				// randomize them.
				dev.Counters = jsonDevs[indexOfDevs].Counters;
				dev.Id = Guid.NewGuid();
				m_devices.Add(dev.Id, dev);
			}

			this.NewHostFoundCallback = callback;
			this.PrinterDb = printerDb;
		}

		public async Task InitFromPreviousResultsAsync(bool withDelay)
		{
			foreach (var dev in m_devices.Values)
			{
				// Each callback is awaited before the next, so devices are announced one at a
				// time.
				await this.NewHostFoundCallback(dev);
			}
		}

		public Task StartScanningAsync(Subnet subnet, string storeCurrentIpFile = null, Func<string, DetectedHostValues, string, Task> callback = null)
		{
			return Task.CompletedTask;
		}

		public DeviceSnapshot GetHostResults(Guid id)
		{
			if (m_devices.TryGetValue(id, out var dev))
			{
				// Every call builds a new copy, so two reads of the same Id may return different
				// counters. An unknown Id gives null.
				return GetRndPrintingDevice(dev);
			}

			return null;
		}

		public Dictionary<Guid, DeviceSnapshot> GetHostsResults(IEnumerable<Guid> ids)
		{
			return ids.Select((id) => GetHostResults(id)).ToDictionary((dev) => dev.Id);
		}

		public Dictionary<Guid, DeviceSnapshot> GetAllResults()
		{
			return m_devices.Keys.Select((k) => GetHostResults(k)).ToDictionary((dev) => dev.Id);
		}

		public Dictionary<Guid, DetectedHostValues> GetAllDicoResults()
		{
			// Unlike the other getters, this reads the stored snapshots directly, with no
			// randomization.
			return m_devices.ToDictionary((kv) => kv.Key, (kv) => new DetectedHostValues(kv.Value.ToDictionary()));
		}

		public Task<DeviceSnapshot> GetHostRefreshedResults(Guid id)
		{
			return Task.FromResult(GetHostResults(id));
		}

		public Dictionary<Guid, Task<DeviceSnapshot>> GetAllRefreshedResults()
		{
			return m_devices.Keys.ToDictionary((id) => id, (id) => Task.FromResult(GetHostResults(id)));
		}

		public Dictionary<Guid, Task<DeviceSnapshot>> GetHostsRefreshedResults(IEnumerable<Guid> ids)
		{
			return ids.ToDictionary((id) => id, (id) => Task.FromResult(GetHostResults(id)));
		}

		public bool TrySetPublishResultCallback(Guid hostId, Action<Guid, DetectedHostValues> callback)
		{
			return false;
		}

		private DeviceSnapshot GetRndPrintingDevice(DeviceSnapshot dev)
		{
			// A new Random on each call. An even draw, about half the time, swaps in a randomized
			// counter list. Every other property is assigned straight from the source.
			var rnd = new Random();
			int i = rnd.Next();
			return new DeviceSnapshot()
			{
				Alerts = dev.Alerts,
				Counters = (i % 2 == 0) ? RandomizeCounters(dev.Counters) : dev.Counters,
				Errors = dev.Errors,
				Firmware = dev.Firmware,
				Flag = dev.Flag,
				Id = dev.Id,
				InputTrays = dev.InputTrays,
				IOState = dev.IOState,
				Ip = dev.Ip,
				IsOnline = dev.IsOnline,
				LastCheck = dev.LastCheck,
				LastSeen = dev.LastSeen,
				ModelName = dev.ModelName,
				OutputTrays = dev.OutputTrays,
				PrinterStatus = dev.PrinterStatus,
				ProductVendor = dev.ProductVendor,
				Supplies = dev.Supplies,
				SysName = dev.SysName,
				Tags = dev.Tags,
				TimeToBeScheduled = dev.TimeToBeScheduled,
				TimeToGetConnection = dev.TimeToGetConnection,
				TimeToPerformSnmpRequest = dev.TimeToPerformSnmpRequest,
				Values = dev.Values,
				Vendor = dev.Vendor,
			};
		}

		private List<Counter> RandomizeCounters(List<Counter> counters)
		{
			Random rnd = new Random();
			int len = counters.Count;
			// The upper bound of Next is exclusive, so for 9 counters nbToAlter is 0 to 2. For
			// fewer than 3 counters it is always 0.
			int nbToAlter = rnd.Next(0, len / 3); // random entre 0 et len / 3
			HashSet<int> ids = new HashSet<int>();
			for (int i = 0; i < nbToAlter; i++)
			{
				int cnt = rnd.Next(0, len);
				// Repeated draws collapse in the set, so fewer counters than nbToAlter may be
				// altered.
				ids.Add(cnt);
			}

			var newCounters = new List<Counter>();

			for (int i = 0; i < len; i++)
			{
				if (!ids.Contains(i))
				{
					newCounters.Add(counters[i]);
					continue;
				}

				// For a chosen counter, case 0 drops it. Case 1 replaces it with a counter whose
				// key gets a random ColorType from 0 to 9. Case 2 keeps it and adds one whose key
				// gets a random CounterUnit from 0 to 3. Both new counters take a random value, so
				// the list can shrink or grow.
				int type = rnd.Next() % 3;
				switch (type)
				{
					case 0:
						{
							continue; // nothing
						}
					case 1:
						{
							var cnt = counters[i];
							newCounters.Add(Counter.Make(cnt.Key.In((Renvolia.Monitoring.Common.ColorType)rnd.Next(0, 10)), rnd.Next(), cnt.Fiability)); // new faked colorType
							continue;
						}
					case 2:
						{
							var cnt = counters[i];
							newCounters.Add(cnt);
							newCounters.Add(Counter.Make(cnt.Key.As((Renvolia.Monitoring.Common.CounterUnit)rnd.Next(0, 4)), rnd.Next(), cnt.Fiability)); // new faked impressions
							continue;
						}
				}
			}

			return newCounters;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			//nop
		}
	}
}
