/*
 * Keeps printer-monitoring state in process memory: device snapshots and per-device metrics in two
 * dictionaries, plus rule-selection lines, facts and generic I/O states in arrays. The rule, fact
 * and state lookups all expand the caller's product vendor, vendor and model into candidate tags
 * through GetLines, from the catch-all tag up to the full one, and match stored lines against each
 * candidate exactly. The dictionaries are guarded by locking on themselves, while the arrays are
 * only swapped whole by the With methods. The Task-returning methods do their work synchronously.
 */
using AgentAndBackendCommons.Shared.Alerts;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Serialization.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	[Obsolete("Use PoneyDB with memory store instead!")]
	public class MemoryPrinterDb : IPrinterDb
	{
		/// <summary>
		/// Device snapshots by device Id; every access in this class holds a lock on this
		/// dictionary.
		/// </summary>
		public Dictionary<Guid, DeviceSnapshot> Hosts { get; }

		/// <summary>
		/// Read by GetRulesId and replaced as a whole array by WithRules, without locking.
		/// </summary>
		public RuleSelectionLine[] RulesSelection { get; private set; }

		public PrinterDbFact[] Facts { get; private set; }

		public PrinterDbFact[] GenericIoStates { get; private set; }

		/// <summary>
		/// Per-device metrics keyed by device Id, then by string; accessed under a lock on this
		/// dictionary.
		/// </summary>
		public Dictionary<Guid, Dictionary<string, SerializedMetric>> Metrics { get; }

		public MemoryPrinterDb()
			: this(null, null, null, null, null)
		{

		}

		/// <summary>
		/// Class used to serialize/deserialize persistent components of MonitoringCore used for testing or demo purpose.
		/// </summary>
		/// <param name="hostSerialization"></param>
		public MemoryPrinterDb(Dictionary<Guid, DeviceSnapshot> hostSerialization, [CanBeNull] RuleSelectionLine[] rulesSelection, [CanBeNull] PrinterDbFact[] facts, [CanBeNull] PrinterDbFact[] genericIoStates, Dictionary<Guid, Dictionary<string, SerializedMetric>> metrics)
		{
			// Null arguments become empty collections; non-null ones are kept as given, so the
			// caller's dictionaries and arrays are shared with this instance.
			Hosts = hostSerialization ?? new Dictionary<Guid, DeviceSnapshot>();
			RulesSelection = rulesSelection ?? Array.Empty<RuleSelectionLine>();
			Facts = facts ?? Array.Empty<PrinterDbFact>();
			GenericIoStates = genericIoStates ?? Array.Empty<PrinterDbFact>();
			Metrics = metrics ?? new Dictionary<Guid, Dictionary<string, SerializedMetric>>();
		}

		public static MemoryPrinterDb CreateDefault()
		{
			var pdb = PrinterDbInitializer.GetDefault();
			// Hosts and metrics start empty; the default I/O states are turned into facts with
			// null keys by Convert.
			return new MemoryPrinterDb(null, pdb.RuleSelection, pdb.Facts, Convert(pdb.IOStates), null);
		}

		public Task<List<DeviceSnapshot>> GetAllHostsAsync(CancellationToken ct)
		{
			lock (Hosts)
			{
				// ToList copies the values while the lock is held, so later adds or removes do not
				// change the returned list.
				return Task.FromResult(Hosts.Values.ToList());
			}
		}

		public DeviceSnapshot GetHost(Guid id, CancellationToken ct)
		{
			lock (Hosts)
			{
				Hosts.TryGetValue(id, out DeviceSnapshot dev);
				return dev;
			}
		}

		public List<Alert> GetRecentHostAlerts(Guid hostId)
		{
			return GetHost(hostId, default)?.Alerts;
		}

		public Task DeleteHostAsync(Guid hostId, CancellationToken ct)
		{
			//API v1 HostRemove
			lock (Hosts)
			{
				Hosts.Remove(hostId);
			}

			lock (Metrics)
			{
				// The host's metrics are removed too, under their own lock; the two locks are
				// never held at once.
				Metrics.Remove(hostId);
			}

			return Task.CompletedTask;
		}

		public Task AddOrUpdateHostAsync(DeviceSnapshot dev, CancellationToken ct)
		{
			//API v1 HostAdd
			lock (Hosts)
			{
				Hosts[dev.Id] = dev;
			}

			return Task.CompletedTask;
		}

		public Task ImportHostsAsync(IEnumerable<DeviceSnapshot> devices, CancellationToken ct)
		{
			Contract.NotNull(devices, nameof(devices));

			// The lock is taken per device, and when two devices share an Id the later one wins.
			foreach (var device in devices)
			{
				lock (Hosts)
				{
					Hosts[device.Id] = device;
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Use this method to retrieve or calculate all enabled/disabled rules.
		/// </summary>
		/// <param name="step"></param>
		/// <param name="productVendor"></param>
		/// <param name="vendor"></param>
		/// <param name="model"></param>
		/// <returns></returns>
		private string[] GetRulesId(string step, string productVendor, string vendor, string model)
		{

			// Gathers every rule line whose tag equals a candidate tag and whose Step equals the
			// parsed step, then keeps a rule id only if none of its lines has UseRule false. For
			// example, rule R enabled on the catch-all tag and disabled on (productVendor, null,
			// null) is left out. A null step parses to RuleStep.All and so matches only lines
			// stored with that step; an unknown step string throws NotImplementedException once
			// some line's tag matches.
			var result = GetLines(productVendor, vendor, model)
				.Select(l => RulesSelection.Where(line => l.Item1 == line.ProductVendor && l.Item2 == line.Vendor && l.Item3 == line.Model && RuleSelectionLine.StringToRuleStep(step) == line.Step))
				.SelectMany(list => list.Select(pdbl => new KeyValuePair<string, bool>(pdbl.RuleId, pdbl.UseRule)))
				.GroupBy(kvp => kvp.Key).Where(ig => ig.Count(kvp => !kvp.Value) == 0)
				.Select(ig => ig.Key)
				.ToArray();

			return result;
		}

		public string[] GetRulesId(string step, string productVendor, string vendor, string model, CancellationToken ct)
		{
			return GetRulesId(step, productVendor, vendor, model);

		}

		public Dictionary<string, string[]> GetRulesId(IEnumerable<string> steps, string productVendor, string vendor, string model, CancellationToken ct)
		{
			// A step given twice makes ToDictionary throw ArgumentException.
			return steps.Select(step => new KeyValuePair<string, string[]>(step, GetRulesId(step, productVendor, vendor, model))).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
		}

		public Dictionary<string, JsonValue> GetFacts(string productVendor, string vendor, string model, CancellationToken ct)
		{
			var result = GetLines(productVendor, vendor, model)
				.SelectMany(l => Facts.Where(line => l.Item1 == line.ProductVendor && l.Item2 == line.Vendor && l.Item3 == line.Model))
				.GroupBy(pdbf => pdbf.Key)
				.Select(ig =>
				{
					if (ig.Count() == 1)
					{
						return KeyValuePair.Create(ig.Key, ig.First().Value);
					}
					// With several lines for a key, the one with the most non-empty tag fields
					// wins: a key on the catch-all tag (score 0) loses to the same key on
					// (productVendor, vendor, null) (score 2). OrderByDescending is stable, so on
					// a tie the earlier candidate tag wins, e.g. (productVendor, null, null) over
					// (null, vendor, null).
					var v = ig.OrderByDescending(pdbf =>
					{
						int c = 0;
						if (!String.IsNullOrEmpty(pdbf.ProductVendor)) c++;
						if (!String.IsNullOrEmpty(pdbf.Vendor)) c++;
						if (!String.IsNullOrEmpty(pdbf.Model)) c++;
						return c;
					}).First().Value;
					return KeyValuePair.Create(ig.Key, v);

				}).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

			return result;
		}

		public T GetFact<T>(string productVendor, string vendor, string model, string key, CancellationToken ct)
		{
			var lines = GetLines(productVendor, vendor, model)
				.SelectMany(l => Facts.Where(line => l.Item1 == line.ProductVendor && l.Item2 == line.Vendor && l.Item3 == line.Model && line.Key == key))
				.ToList();

			// No match yields default(T), so for a value type a missing fact looks like a stored
			// default.
			if (lines.Count == 0)
			{
				return default(T);
			}
			if (lines.Count == 1)
			{
				return lines[0].Value.As<T>();
			}
			return lines.OrderByDescending(pdbf =>
			{
				int c = 0;
				if (!String.IsNullOrEmpty(pdbf.ProductVendor)) c++;
				if (!String.IsNullOrEmpty(pdbf.Vendor)) c++;
				if (!String.IsNullOrEmpty(pdbf.Model)) c++;
				return c;
			}).First().Value.As<T>();
		}

		/// <summary>
		/// Yields candidate tags from least to most specific: always (null, null, null), then the
		/// productVendor-only, vendor-only and productVendor-plus-vendor tags when those parts are
		/// non-empty. With only vendor "V" and model "M" it yields (null, null, null), (null, "V",
		/// null) and (null, "V", "M").
		/// </summary>
		private static IEnumerable<(string, string, string)> GetLines(string productVendor, string vendor, string model)
		{
			yield return (null, null, null);
			if (!String.IsNullOrEmpty(productVendor))
			{
				yield return (productVendor, null, null);
			}

			if (!String.IsNullOrEmpty(vendor))
			{
				yield return (null, vendor, null);
				if (!String.IsNullOrEmpty(productVendor))
				{
					yield return (productVendor, vendor, null);
				}
			}

			if (!String.IsNullOrEmpty(model))
			{
				// The model tag carries productVendor and vendor exactly as passed, even when null
				// or empty.
				yield return (productVendor, vendor, model);
			}
		}
		public IoState GetState(string productVendor, string vendor, string model, CancellationToken ct)
		{
			var lines = GetLines(productVendor, vendor, model)
					.SelectMany(l => GenericIoStates.Where(line => l.Item1 == line.ProductVendor && l.Item2 == line.Vendor && l.Item3 == line.Model))
					.ToList();

			// I/O-state lines are matched on tag alone; none gives null, and several are resolved
			// by the same most-non-empty-fields rule as GetFacts.
			switch (lines.Count)
			{
				case 0:	return null;
				case 1: 
					return lines[0].Value.As<IoState>();
				default:
					var line = lines.OrderByDescending(pdbl =>
					{
						int c = 0;
						if (!String.IsNullOrEmpty(pdbl.ProductVendor)) c++;
						if (!String.IsNullOrEmpty(pdbl.Vendor)) c++;
						if (!String.IsNullOrEmpty(pdbl.Model)) c++;
						return c;
					}).First();
					return line.Value.As<IoState>();
			}
		}

		public Task HostHasReapeared(Guid hostId, Duration lostDuring, CancellationToken ct)
		{
			lock (Metrics)
			{
				if (Metrics.Count == 0)
				{
					return Task.CompletedTask;
				}

				if (Metrics.TryGetValue(hostId, out var metrics))
				{
					foreach (var item in metrics)
					{
						// Moves each stored metric date of this host forward by lostDuring; an
						// unknown host leaves everything unchanged.
						item.Value.Date += lostDuring;
					}
				}
			}
			return Task.CompletedTask;
		}

		public void Dispose()
		{
		}

		public Task WithRules(IEnumerable<RuleSelectionLine> rules, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			// ct is checked only before the swap; ToArray copies the sequence, so later changes to
			// it do not reach this instance.
			RulesSelection = rules.ToArray();
			return Task.CompletedTask;
		}

		public Task WithFacts(IEnumerable<PrinterDbFact> facts, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			Facts = facts.ToArray();
			return Task.CompletedTask;
		}

		public Task WithStates(IEnumerable<KeyValuePair<PrinterDbTag, IoState>> ioStates, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			GenericIoStates = Convert(ioStates);
			return Task.CompletedTask;
		}

		public static PrinterDbFact[] Convert(IEnumerable<KeyValuePair<PrinterDbTag, IoState>> ioStates) //v1
		{
			return ioStates.Select(x => Convert(x.Key, x.Value)).ToArray();
		}

		public static PrinterDbFact Convert(PrinterDbTag tag, IoState state) //v1
		{

			// Key is null because GetState looks I/O-state lines up by tag alone; the state is
			// kept serialized as a JsonValue.
			return new PrinterDbFact
			{
				ProductVendor = tag.ProductVendor,
				Vendor = tag.Vendor,
				Model = tag.Model,
				Key = null,
				Value = JsonValue.FromValue(state),
			};
		}
	}
}
