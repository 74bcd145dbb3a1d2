/*
 * Creates IPP clients for spooling queues. The printer URI comes from the queue's stored IPP or
 * IPPS config; when none is stored, it is guessed over SNMP from the detected vendor, the PWG port
 * table, the HP discovery XML or per-vendor default URIs, and the guess is saved back through the
 * save callback. A client is returned only after a Get-Printer-Attributes probe succeeds.
 * Attribute reads requested by callers are queued and served by a pool of worker loops that
 * complete each caller's task. Cached attribute models live in a JsonDatabase that must be
 * supplied through Init first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory.Text;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP.Models;
using Renvolia.Spooling.IPP.Serialisation;
using Renvolia.Spooling.SpoolSenders;
using Renvolia.Tools;
using Renvolia.Web.Client;
using NodaTime;
using System.Diagnostics;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.Monitoring;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.IPP.Transport
{

    public class IppClientFactory
    {

		/// <summary>
		/// Per-queue storage key shared by GetIppModel, SaveIppModel and ClearModelCache; queue
		/// "q1" gives "q1:IppAttrModel".
		/// </summary>
		private static readonly string MODEL_KEY = "{0}:IppAttrModel";
		/// <summary>
		/// Set up in the static constructor; the dd and ledm prefixes are the ones used by the
		/// XPath queries in GetHpUri.
		/// </summary>
		private static readonly XmlNamespaceManager HpDiscoveryTreeNamespaces;
		private static readonly SiouxSink Sioux = new SiouxSink("IPP", nameof(IppClientFactory));

		/// <summary>
		/// Fallback candidates per vendor id, with a placeholder host. Only scheme, port and path
		/// are reused, because GuessPrinterUri rebuilds each URI with the device address. Each
		/// vendor has one plain and one secure entry, so either security choice can find a match.
		/// Lookups ignore case.
		/// </summary>
		public static readonly Dictionary<string, List<Uri>> DefaultPrinterUris = new Dictionary<string, List<Uri>>(StringComparer.OrdinalIgnoreCase)
		{
			{ "km", new List<Uri> {new Uri("http://host:631/ipp"), new Uri("https://host/ipp")} },
			{ "sharp", new List<Uri> {new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
			{ "lexmark", new List<Uri> {new Uri("http://host:631"), new Uri("https://host:443") } },
			{ "epson", new List<Uri> {new Uri("http://host:631/ipp/print"), new Uri("https://host:631/ipp/print") } },
			{ "hp", new List<Uri> {new Uri("http://host/ipp"), new Uri("https://host/ipp") } },
			{ "canon", new List<Uri> {new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
			{ "xerox", new List<Uri> {new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
			{ "ricoh", new List<Uri> {new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } }
		};

		/// <summary>
		/// Maps lowercase substrings searched in SNMP descriptions to vendor ids; "konica minolta"
		/// is the only key whose id differs ("km"). The comparer is the default case-sensitive one,
		/// which works because descriptions are lowercased first.
		/// </summary>
		public static readonly Dictionary<string, string> Vendors = new Dictionary<string, string>
            {
                {"brother", "brother"},
                {"canon", "canon"},
                {"datacard", "datacard"},
                {"dell", "dell"},
                {"epson", "epson"},
                {"hp", "hp"},
                {"ibm", "ibm"},
                {"intermec", "intermec"},
                {"konica minolta", "km"},
                {"kyocera", "kyocera"},
                {"lexmark", "lexmark"},
                {"oki", "oki"},
                {"ricoh", "ricoh"},
                {"riso", "riso"},
                {"samsung", "samsung"},
                {"sharp", "sharp"},
                {"toshiba", "toshiba"},
                {"xerox", "xerox"},
                {"zebra", "zebra"}
            };


		/// <summary>
		/// Vendor ids that GuessDeviceVendor drops in its final step when choosing a single
		/// remaining candidate; only the keys are looked up.
		/// </summary>
		public static readonly Dictionary<string, int> KnownRebranders = new Dictionary<string, int>
            {
                {"brother", 5},
                {"dell", 10},
                {"ibm", 8},
                {"km", 5},
                {"toshiba", 5},
                {"oki", 9},
                {"xerox", 4}
            };

		/// <summary>
		/// GuessPrinterUri walks the port-name column and then reads the server-name-or-URI entries
		/// built from the same last two index components.
		/// </summary>
		private static readonly Oid PwgPortServerNameOrUri = Oid.FromOid("1.3.6.1.4.1.2699.1.2.1.3.1.1.4");
		private static readonly Oid PwgPortName = Oid.FromOid("1.3.6.1.4.1.2699.1.2.1.3.1.1.3");

		static IppClientFactory()
		{
			HpDiscoveryTreeNamespaces = new XmlNamespaceManager(new NameTable());
			HpDiscoveryTreeNamespaces.AddNamespace("dd", "http://www.hp.com/schemas/imaging/con/dictionaries/1.0/");
			HpDiscoveryTreeNamespaces.AddNamespace("ledm", "http://www.hp.com/schemas/imaging/con/ledm/2007/09/21");
		}

		/// <summary>
		/// Used to take the current instant after a Get-Printer-Attributes response; defaults to
		/// the system clock.
		/// </summary>
		public IClock Clock { get; }


		/// <summary>
		/// Stays null until Init is called; the model methods check it before use.
		/// </summary>
		public JsonDatabase JsonDb { get; private set; }

		public Func<string, CancellationToken, Task<SpoolingQueueConfig>> GetSpoolingQueueConfig { get; }

		public Action<string, SpoolingQueueConfig> SaveSpoolingQueueConfig { get; }

		public Func<string, SnmpConnection> GetSnmpConnection { get; }

		/// <summary>
		/// Pending attribute reads, filled by ScheduleReadPrinterAttribute and drained concurrently
		/// by every worker loop of the current pool.
		/// </summary>
		private ConcurrentQueue<ReadPrinterAttributeParams> m_queues { get; set; } = new ConcurrentQueue<ReadPrinterAttributeParams>();

		/// <summary>
		/// Number of worker loops started each time a pool is launched.
		/// </summary>
		private int m_maxWorkers = 10;

		/// <summary>
		/// The config load and save callbacks are required. Without an SNMP factory, a new
		/// connection is created for each address asked for.
		/// </summary>
		public IppClientFactory(
			Func<string, CancellationToken, Task<SpoolingQueueConfig>> getConfig,
			Action<string, SpoolingQueueConfig> saveConfig,
			IClock? clock = null,
			Func<string, SnmpConnection>? getSnmpConnection = null)
		{
			Contract.NotNull(getConfig);
			Contract.NotNull(saveConfig);
			this.Clock = clock ?? SystemClock.Instance;

			GetSpoolingQueueConfig = getConfig;
			SaveSpoolingQueueConfig = saveConfig;
			GetSnmpConnection = getSnmpConnection ?? (addr => SnmpConnection.Create(addr));
		}

		/// <summary>
		/// Must run before the model cache methods can reach storage; until then they return null
		/// tasks.
		/// </summary>
		public void Init(JsonDatabase jsDb)
		{
			JsonDb = jsDb;
		}

		/// <summary>
		/// Builds the client, then probes the device directly with Get-Printer-Attributes,
		/// bypassing the worker queue. The client is returned only when the response status is
		/// numerically at or below SuccessfulOkConflictingAttributes. A null response, including
		/// one caused by a send exception, or any higher status yields null.
		/// </summary>
		public async Task<IppClient?> GetIppClient(SpoolingQueueConfig config, bool secure, CancellationToken ct)
		{

			ct.ThrowIfCancellationRequested();

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Generating ippClient for {config.Id} (secure={secure})");
			}

			var cli = await GetIppClientInternal(config, secure, ct);
			if (cli == null)
			{
				return null;
			}
			if (Sioux.IsDebug)
			{
				Sioux.Debug("Queue[" + config.Id + "] found ippClient, trying to getPrinterAttributes");
			}

			var getPrtAttr = await GetPrinterAttributesInternal(config.Id, cli, ct).ConfigureAwait(false);
			if (getPrtAttr != null && getPrtAttr.StatusCode <= IppStatusCode.SuccessfulOkConflictingAttributes)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{config}] successfully retrieved printerAttributes, client is OK");
				}

				return cli;
			}
			else
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Could not retrieve IPP Client response was {(getPrtAttr == null ? "null" : "error")} and its status was {getPrtAttr?.StatusCode}");
				}
				return null;
			}
		}

		/// <summary>
		/// Same probe as the config overload, but the config is first loaded through the
		/// GetSpoolingQueueConfig callback.
		/// </summary>
		public async Task<IppClient?> GetIppClient(string queueId, bool secure, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Generating ippClient for {queueId} (secure={secure})");
			}
			var cli = await GetIppClientInternal(queueId, secure, ct).ConfigureAwait(false);
			if (cli == null)
			{
				return null;
			}
			var getPrtAttr = await GetPrinterAttributesInternal(queueId, cli, ct).ConfigureAwait(false);
			if (getPrtAttr != null && getPrtAttr.StatusCode <= IppStatusCode.SuccessfulOkConflictingAttributes)
			{
				return cli;
			}
			else
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Could not retrieve IPP Client response was {(getPrtAttr == null ? "null" : "error")} and its status was {getPrtAttr?.StatusCode}");
				}
				return null;
			}
		}

		/// <summary>
		/// Returns null when the callback yields no config; otherwise it defers to the config
		/// overload.
		/// </summary>
		private async Task<IppClient?> GetIppClientInternal(string queueId, bool secure, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			var config = await this.GetSpoolingQueueConfig(queueId, ct).ConfigureAwait(false);

			if (config == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + queueId + "] could not retrieve spoolingQueueConfig, cannot init ippClient");
				}
				return null;
			}

			return await GetIppClientInternal(config, secure, ct);
		}

		/// <summary>
		/// Picks the IPPS or IPP protocol config. A stored PrinterUri is used as-is. Otherwise the
		/// URI is guessed over SNMP from PrinterAddress, written into the config and persisted, so
		/// later calls skip the guess. Null is returned when the protocol is disabled, the address
		/// is blank or the guess fails.
		/// </summary>
		private async Task<IppClient?> GetIppClientInternal(SpoolingQueueConfig config, bool secure, CancellationToken ct)
		{
			Contract.NotNull(config);

			var ippConfig = config.GetConfigForProtocol<IppConfig>(secure ? SendSpoolProtocol.Ipps : SendSpoolProtocol.Ipp);

			if (ippConfig == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + config.Id + "] " + (secure ? "ipps" : "ipp") + " is disabled for this queue, cannot retrieve client");
				}
				return null;
			}

			if (!string.IsNullOrEmpty(ippConfig.PrinterUri))
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug("Queue[" + config.Id + "] got printerUri, will use " + ippConfig.PrinterUri + " for the client");
				}
				return new IppClient(ippConfig.PrinterUri, config.SecureProtocols, supportsChunked: false);
			}
			else
			{
				if (string.IsNullOrWhiteSpace(config.PrinterAddress))
				{

					if (Sioux.IsWarning)
					{
						Sioux.Warning("Queue[" + config.Id + "] cannot determine " + (secure ? "IPPS" : "IPP") + " printerUri because the PrinterAddress is not known.");
					}
					return null;
				}

				if (Sioux.IsDebug)
				{
					Sioux.Debug("Queue[" + config.Id + "] trying to guess printerUri");
				}

				string? uri = await GuessPrinterUri(config.Id, config.PrinterAddress, secure, this.GetSnmpConnection, ct).ConfigureAwait(false);

				if (string.IsNullOrEmpty(uri))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Queue[" + config.Id + "] Could not find " + (secure ? "IPPS" : "IPP") + " printerUri");
					}
					return null;
				}

				// Mutates the loaded config object in place, so the save below persists the
				// guessed URI.
				ippConfig.PrinterUri = uri;

				if (Sioux.IsDebug)
				{
					Sioux.Debug("Queue[" + config.Id + "] found printerUri=" + uri + " saving new config");
				}

				SaveSpoolingQueueConfig(config.Id, config);

				return new IppClient(uri, config.SecureProtocols, supportsChunked: false);
			}
		}

		/// <summary>
		/// Returns a null task, not a task of null, when JsonDb is not initialized, so callers must
		/// check both the task and its result.
		/// </summary>
		public Task<JsonObject?>? GetIppModel(string queueId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			return this.JsonDb == null ? null : this.JsonDb.GetAsync<JsonObject>(string.Format(MODEL_KEY, queueId), null, ct);
		}

		/// <summary>
		/// Writes under the same MODEL_KEY that GetIppModel reads. Like the other cache methods, it
		/// returns null when JsonDb is absent.
		/// </summary>
		public Task SaveIppModel(string queueId, JsonObject model, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);
			Contract.NotNull(model);

			if (this.JsonDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Cannot save IPP model for " + queueId + " because JsonDB is not initialized.");
				}
				return null!;
			}

			return this.JsonDb.SetAsync(string.Format(MODEL_KEY, queueId), model, ct);
		}

		/// <summary>
		/// Removes the cached model. When JsonDb is missing it returns before the queue id is
		/// validated.
		/// </summary>
		public Task ClearModelCache(string queueId, CancellationToken ct)
		{
			if (this.JsonDb == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Cannot delete IPP model for " + queueId + " because JsonDB is not initialized.");
				}
				return null!;
			}

			Contract.NotNullOrEmpty(queueId);
			return this.JsonDb.DeleteAsync(string.Format(MODEL_KEY, queueId), ct);
		}

		/// <summary>
		/// Goes through the worker queue rather than contacting the device inline.
		/// </summary>
		public Task<IppMessage?> GetPrinterAttributes(string queueId, bool secure, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId);

			if (Sioux.IsProfile)
			{
				Sioux.Profile("Queue[" + queueId + "] trying to Get-Printer-Attributes from device...");
			}

			return ScheduleReadPrinterAttribute(queueId, secure, ct);
		}

		/// <summary>
		/// One queued read. It carries the caller's token separately from the worker token used for
		/// the device calls.
		/// </summary>
		private struct ReadPrinterAttributeParams
		{
			public string QueueId { get; set; }
			public bool Secure { get; set; }
			public TaskCompletionSource<IppMessage?> CompletionSource { get; set; }
			public CancellationToken CancellationToken { get; set; }
		}

		/// <summary>
		/// Worker loop. It drains the shared queue and returns once the queue is empty, which lets
		/// the pool finish when idle. Each dequeued request completes its task exactly once:
		/// canceled, null for a missing client, the response, or the thrown exception. The caller's
		/// token is checked only at dequeue time; device calls use the worker's token.
		/// </summary>
		public async Task ReadPrinterAttributeFromDevice(CancellationToken ct)
		{
			while (m_queues.TryDequeue(out ReadPrinterAttributeParams readAttrParams))
			{
				if (readAttrParams.CancellationToken.IsCancellationRequested)
				{
					readAttrParams.CompletionSource.SetCanceled();
					continue;
				}

				try
				{
					// A fresh client is resolved per request and disposed when the iteration ends.
					using var cli = await GetIppClientInternal(readAttrParams.QueueId!, readAttrParams.Secure, ct).ConfigureAwait(false);
					if (cli == null)
					{

						if (Sioux.IsWarning)
						{
							Sioux.Warning("Queue[" + readAttrParams.QueueId + "] could not retrieve IPP Client, cancelling Get-Printer-Attributes...");
						}

						readAttrParams.CompletionSource.SetResult(null);
						continue;
					}

					if (Sioux.IsDebug)
					{
						Sioux.Debug("Queue[" + readAttrParams.QueueId + "] fetching Get-Printer-Attributes from device at " + cli.PrinterUri + "...");
					}


					var getPrtAttr = await GetPrinterAttributesInternal(readAttrParams.QueueId, cli, ct).ConfigureAwait(false);
					readAttrParams.CompletionSource.SetResult(getPrtAttr);

				}
				catch (TaskCanceledException)
				{
					readAttrParams.CompletionSource.SetCanceled();
				}
				catch (Exception e)
				{
					readAttrParams.CompletionSource.SetException(e);
				}
			}
		}

		/// <summary>
		/// The request is enqueued before the pool is checked, so a pool started here finds the
		/// item. The returned task completes when a worker handles it.
		/// </summary>
		public Task<IppMessage?> ScheduleReadPrinterAttribute(string queueId, bool secure, CancellationToken ct)
		{
			var s = new TaskCompletionSource<IppMessage?>();
			var readAttrParams = new ReadPrinterAttributeParams
			{
				QueueId = queueId,
				Secure = secure,
				CompletionSource = s,
				CancellationToken = ct
			};

			m_queues.Enqueue(readAttrParams);

			EnsureWorkerIsRunning(ct);

			return s.Task;
		}

		/// <summary>
		/// Starts a new pool when none has been started yet or the previous pool task has finished.
		/// </summary>
		public void EnsureWorkerIsRunning(CancellationToken ct)
		{
			if (this.ReadPrintersAttributeTask?.IsCompleted ?? true)
			{
				StartReadPrintersAttributeWorker(ct);
			}
		}

		/// <summary>
		/// The outer Task.Run receives a function returning Task.WhenAll, so
		/// ReadPrintersAttributeTask completes only when all worker loops have returned. The
		/// continuation closes the gap where an item is enqueued just as the last loop exits.
		/// </summary>
		private void StartReadPrintersAttributeWorker(CancellationToken ct)
		{
			this.ReadPrintersAttributeTask = Task.Run(() =>
			{
				var l = new List<Task>();
				for (int i = 0; i < m_maxWorkers; i++)
				{
					l.Add(Task.Run(() => ReadPrinterAttributeFromDevice(ct), ct));
				}
				return Task.WhenAll(l);
			}, ct);
			this.ReadPrintersAttributeTask.ContinueWith(_ =>
			{
				// Requests queued while the last workers were exiting still get a pool.
				if (!ct.IsCancellationRequested && !m_queues.IsEmpty)
				{
					EnsureWorkerIsRunning(ct);
				}
			}, TaskScheduler.Default);
		}

		private Task? ReadPrintersAttributeTask { get; set; }

		/// <summary>
		/// Opens the SNMP connection through the supplied factory and disposes it once the guess
		/// finishes.
		/// </summary>
		public static async Task<string?> GuessPrinterUri(string queueId, string deviceAddress, bool isSecure, Func<string, SnmpConnection> getSnmpConnection, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(deviceAddress);
			Contract.NotNull(getSnmpConnection);

			using var cnx = getSnmpConnection(deviceAddress);

			return await GuessPrinterUri(queueId, cnx, isSecure, ct);
		}

		public static async Task<string?> GetHpUri(IPAddress host, bool isSecure, CancellationToken ct)
		{
			using var cli = DspWebClient.Create(host, port: 80, false, null);
			var q = await cli.GetAsync("/DevMgmt/DiscoveryTree.xml", new DspSettings.Get { Accept = "text/xml" }, ct);
			if (q.Response.HasFailed || !q.Response.HasBody || !q.Response.IsXmlBody)
			{
				return null;
			}

			var node = q.Response.GetBodyAsXml().SelectSingleNode("/ledm:DiscoveryTree/ledm:SupportedFeature[dd:ResourceType=\"pwg:hpIPPPrint\"]", HpDiscoveryTreeNamespaces);
			if (node == null)
			{
				return null;
			}
			var r = node.SelectSingleNode("dd:ResourceURI", HpDiscoveryTreeNamespaces);
			if (r == null)
			{
				return null;
			}

			return isSecure
				? $"https://{host}{r.InnerText}"
				: $"http://{host}{r.InnerText}";
		}

		/// <summary>
		/// Steps in order: detect the vendor, return a fixed Sharp URI, collect IPP URIs from the
		/// device's PWG port table, add vendor fallbacks when at most one was found, then pick the
		/// first URI whose security matches isSecure.
		/// </summary>
		public static async Task<string?> GuessPrinterUri(string queueId, SnmpConnection cnx, bool isSecure, CancellationToken ct)
		{
			Contract.NotNull(cnx);

			var vendor = await GuessDeviceVendor(cnx, ct);
			if (Sioux.IsDebug)
			{
				Sioux.Debug("Queue[" + queueId + "] device vendor seems to be : " + vendor);
			}

			// retrieve the portName (containing URL) of all print ports

			// Sharp
			if (vendor == "sharp")
			{
				return $"{(isSecure ? "https://" : "http://")}{cnx.Address}{(isSecure ? "" : ":631")}/ipp/print";
			}
			// other, we make educated guesses

			var addresses = new List<Uri>();

			var walk = await cnx.WalkAsync(PwgPortName, ct);

			var baseline = PwgPortServerNameOrUri;
			var obis = new List<Oid>();

			// => we search for an oid named PwgPortServerNameOrUri that contains a str with "ipp"

			foreach (var p in walk)
			{
				if (p.IsValid && !p.IsEmpty)
				{
					// Only ports whose name contains "ipp", in any case, are kept. The URI OID for
					// each is built from PwgPortServerNameOrUri plus the last two components of
					// the port-name OID, addressing the same table row.
					string portName = p[0].GetValueAsString() ?? string.Empty;
					if (!string.IsNullOrEmpty(portName) && portName.ToLowerInvariant().Contains("ipp"))
					{
						var oid = p[0].Oid;
						obis.Add(baseline.Add(oid.NextToLast, oid.Last));
					}
				}
			}


			// => if we found one or more oids, we'll get them
			if (obis.Count > 0)
			{
				// All collected OIDs are fetched in a single GET.
				var cid = await cnx.GetAsync(obis, ct);
				if (cid.IsValid && !cid.IsEmpty)
				{
					foreach (var result in cid.DataBlocks)
					{
						// Keeps only absolute URIs with an http, https, ipp or ipps scheme;
						// anything else reported by the device is ignored.
						if (!result.IsNull
							&& Uri.TryCreate(result.GetValueAsString() ?? string.Empty, UriKind.Absolute, out var uri)
							&& (uri.Scheme == "http" || uri.Scheme == "https" || uri.Scheme == "ipp" || uri.Scheme == "ipps"))
						{
							// => we add it if it is a valid uri with an http(s) or ipp(s) scheme
							addresses.Add(uri);
						}
					}
				}
			}

			// With two or more device-reported URIs the vendor fallbacks are skipped and the
			// device list is used as-is.
			if (addresses.Count == 0 || addresses.Count == 1)
			{ // either nothing or just one generic

				// => we determine if the device has a specific vendor uri and we add it at the end of our list
				if (vendor == "hp")
				{
					// A usable HP discovery URI is returned directly, bypassing the scheme
					// selection below.
					var uri = await GetHpUri(cnx.Address, isSecure, ct);
					if (!string.IsNullOrEmpty(uri))
					{
						return uri;
					}
				}

				if (!string.IsNullOrEmpty(vendor) && DefaultPrinterUris.TryGetValue(vendor, out List<Uri>? defaultUris))
				{
					foreach (var uri in defaultUris)
					{
						// we add the possibilities only if the device isn't aware of them
						if (!addresses.Contains(uri))
						{
							addresses.Add(uri);
						}
					}
				}
			}

			if (addresses.Count == 0)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Device[{cnx.Address}] could not determine IPP printerUri, IppSender will be disabled");
				}
				return null;
			}

			// ensure we get the right uri (depending on http:// @ https:// origin)
			string? uriResult = null;
			foreach (var a in addresses)
			{
				bool secureProto = a.Scheme == "https" || a.Scheme == "ipps";
				if (!secureProto && !isSecure)
				{
					uriResult = $"{a.Scheme}://{cnx.Address}{(a.Port > 0 ? $":{a.Port}" : null)}{a.PathAndQuery}";
					break;
				}

				if (isSecure && secureProto)
				{
					uriResult = $"{a.Scheme}://{cnx.Address}{(a.Port > 0 ? $":{a.Port}" : null)}{a.PathAndQuery}";
					break;
				}
			}

			// Reached when no candidate matched the requested security, for example only http URIs
			// found while isSecure is set.
			if (string.IsNullOrEmpty(uriResult))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Device[{cnx.Address}] could not determine ipp printerUri, IppSender disabled");
				}

				return null;
			}

			return uriResult;
		}

		/// <summary>
		/// Fixed OIDs read by GuessDeviceVendor.
		/// </summary>
		private static class CachedOids
		{
			public static readonly Oid HostSysDesc = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1");
			public static readonly Oid SysDesc = Oid.FromOid("1.3.6.1.2.1.1.1.0");
			public static readonly Oid SysOid = Oid.FromOid("1.3.6.1.2.1.1.2.0");
			public static readonly Oid HostOid = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.4.1");
			public static readonly Oid IfPhysAddress = Oid.FromOid("1.3.6.1.2.1.2.2.1.6");
			public static readonly Oid RisoRoot = Oid.FromOid("1.3.6.1.4.1.24807");
			public static readonly Oid OkiRoot = Oid.FromOid("1.3.6.1.4.1.2001.1.3.1.1.11.1");
			public static readonly Oid LxkRoot = Oid.FromOid("1.3.6.1.4.1.641");
		}

		/// <summary>
		/// Gathers candidate vendor ids from the description strings, from the enterprise names of
		/// two OID values and from the MAC address prefix. It then narrows them with targeted
		/// probes. Null is returned when the candidates stay ambiguous.
		/// </summary>
		public static async Task<string?> GuessDeviceVendor(SnmpConnection cnx, CancellationToken ct)
		{
			// DataBlocks are indexed 0 to 3 below in the same order as this request: two
			// descriptions, then two OID values.
			var hostvendor = await cnx.GetAsync(new Oid[] { CachedOids.HostSysDesc, CachedOids.SysDesc, CachedOids.SysOid, CachedOids.HostOid }, ct);

			var vendors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (hostvendor.IsValid && !hostvendor.IsEmpty)
			{
				// Null descriptions become empty and the rest are lowercased before substring
				// matching; "konica minolta bizhub" adds "km".
				var desc = new[] { hostvendor.DataBlocks[0].GetValueAsString(), hostvendor.DataBlocks[1].GetValueAsString() }
					.Select(x => string.IsNullOrEmpty(x) ? string.Empty : x!.ToLowerInvariant())
					.ToArray();

				foreach (var kvp in Vendors.Where(kvp => desc[0]!.IndexOf(kvp.Key, StringComparison.Ordinal) >= 0 || desc[1]!.IndexOf(kvp.Key, StringComparison.Ordinal) >= 0))
				{
					vendors.Add(kvp.Value);
				}

				desc = new[] { hostvendor.DataBlocks[2].GetValueAsString(), hostvendor.DataBlocks[3].GetValueAsString() };
				if (string.IsNullOrEmpty(desc[0]))
				{
					desc[0] = string.Empty;
				}

				if (string.IsNullOrEmpty(desc[1]))
				{
					desc[1] = string.Empty;
				}

				// Brackets are stripped so the text parses as an OID before the enterprise-name
				// lookup.
				desc[0] = desc[0]!.Replace("[", "").Replace("]", "");
				desc[1] = desc[1]!.Replace("[", "").Replace("]", "");

				var s = SnmpOids.GetEnterpriseName(Oid.FromOid(desc[0]!));
				if (!string.IsNullOrEmpty(s))
				{
					vendors.Add(s!);
				}

				s = SnmpOids.GetEnterpriseName(Oid.FromOid(desc[1]!));
				if (!string.IsNullOrEmpty(s))
				{
					vendors.Add(s!);
				}
			}

			// Takes the first interface physical address that is 6 bytes long and not all zero,
			// then maps its prefix to a canonical vendor id.
			var mac = await cnx.WalkFirstOrDefault(CachedOids.IfPhysAddress, p => p.RawData is { IsNull: false, Count: 6 } v && (v[0] | v[1] | v[2] | v[3] | v[4] | v[5]) != 0, ct).ConfigureAwait(false);

			if (mac != null && !mac.IsNull && SnmpHelpers.IsValidMacAddress(mac.RawData))
			{
				var strAddress = IPAddressHelpers.MACAddressToString(mac.RawData);
				if (!string.IsNullOrEmpty(strAddress))
				{
					var vendor = MacAddressHelper.GetMacAddressVendor(strAddress!);
					vendor = MacAddressHelper.GetCanonicalVendorId(vendor);
					if (!string.IsNullOrEmpty(vendor))
					{
						vendors.Add(vendor!);
					}
				}
			}

			// Only a single candidate gets the probes below: "xerox" becomes "lexmark" when the
			// next OID after the Lexmark root lies under it, and "unix" becomes "riso" the same
			// way.
			string? detectedVendor = null;
			if (vendors.Count == 1)
			{
				detectedVendor = vendors.First();

				if (detectedVendor == "xerox")
				{
					var lk = await cnx.GetNextAsync(CachedOids.LxkRoot, ct);
					if (lk.IsValid)
					{
						var oid = lk.GetOid();
						if (oid.IsChildOf(CachedOids.LxkRoot))
						{ // found a lexmark deep in this xerox
							return "lexmark";
						}
					}
				}
				else if (detectedVendor == "unix")
				{
					// scan riso
					var oid = CachedOids.RisoRoot;
					var lk = await cnx.GetNextAsync(oid, ct);
					if (lk.IsValid && !lk.IsEmpty)
					{
						oid = lk[0].Oid;
						if (oid.IsChildOf(CachedOids.RisoRoot))
						{
							return "riso";
						}
					}
				}
			}

			// For the oki and toshiba pair, the first value under the OKI root decides; when it
			// contains both words, "oki" wins because it is checked last. Non-fatal probe errors
			// are swallowed and leave the result unset.
			if (vendors.Count == 2 && vendors.Contains("oki") && vendors.Contains("toshiba"))
			{

				var oid = CachedOids.OkiRoot;
				try
				{
					var lk = await cnx.GetNextAsync(oid, ct);
					if (lk.IsValid && !lk.IsEmpty)
					{
						oid = lk[0].Oid;
						if (oid.IsChildOf(CachedOids.OkiRoot))
						{
							var val = lk.DataBlocks[0].GetValueAsString()?.ToLowerInvariant();
							if (val?.Contains("toshiba") == true)
							{
								detectedVendor = "toshiba";
							}

							if (val?.Contains("oki") == true)
							{
								detectedVendor = "oki";
							}
						}
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
				}
			}

			// When exactly one candidate is not a known rebrander, it overrides any earlier
			// choice: {"dell","lexmark"} gives "lexmark". A lone "xerox" leaves an empty list and
			// keeps the earlier result.
			var lst = vendors.Where(x => !KnownRebranders.ContainsKey(x)).ToList();
			if (lst.Count == 1)
			{
				detectedVendor = lst[0];
			}

			return detectedVendor;
		}

		/// <summary>
		/// Sends Get-Printer-Attributes for all attributes as user "admin". A send exception is
		/// logged and turned into null; a non-OK response is returned so callers can judge its
		/// status.
		/// </summary>
		private async Task<IppMessage?> GetPrinterAttributesInternal(string queueId, IppClient cli, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

#pragma warning disable 618
			// 1 * 256 + 1 = 257 packs major version 1 and minor version 1 into the high and low
			// bytes, as IPP 1.1 requires.
			var msg = new IppMessage(IppMessageType.Request)
			{
				VersionNumber = 1 * 256 + 1,
				RequestId = IppSender.GetNextRequestId(),
				StatusOrOperationId = (ushort)IppOperationId.GetPrinterAttributes,
				Charset = "utf-8",
				LangCode = "en-us",
				OperationAttributes = new Dictionary<AsciiString, IIppValue>(AsciiString.Comparer.Ordinal)
						{
                        {
                            IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName),
                            IppValue.FromValue("admin", IppValueTags.NameWithoutLang)
						},
                        {
                            IppKeywords.AsAsciiString(OperationAttributes.RequestedAttributes),
                            IppValue.FromValues(IppValue.FromKeyword(PrinterAttributes.All))
						}
					}
			};

#pragma warning restore 618

			// Times only the send, for the debug log.
			Stopwatch? sw = null;
			IppMessage? ippResponse;
			try
			{
				sw = Stopwatch.StartNew();
				ippResponse = await cli.SendIppMessage(msg, ct).ConfigureAwait(false);
				sw.Stop();

				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{queueId}] getPrinterAttributes has returned, request took {sw.Elapsed}");
				}
			}
			catch (Exception e)
			{
				sw?.Stop();
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + queueId + "] could not Get-Printer-Attributes from device at '" + cli.PrinterUri + "': [" + e.GetType().Name + "] " + e.Message);
				}

				return null;
			}

			if (ippResponse != null)
			{
				var now = this.Clock.GetCurrentInstant();

				if (ippResponse.StatusCode == IppStatusCode.SuccessfulOk)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile($"Queue[{queueId}] Get-Printer-Attributes from device at '{cli.PrinterUri}' returned {ippResponse.PrinterAttributes?.Count} attributes(s): {ippResponse.Dump()}");
					}
					else if (Sioux.IsInfo)
					{
						Sioux.Info($"Queue[{queueId}] Get-Printer-Attributes from device at '{cli.PrinterUri}' returned {ippResponse.PrinterAttributes?.Count} attribute(s).");
					}
				}
				else
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Queue[{queueId}] Get-Printer-Attributes from device at '{cli.PrinterUri}' failed with status {ippResponse.StatusCode}.");
					}
				}

			}

			return ippResponse;
		}

	}


}
