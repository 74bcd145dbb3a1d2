/*
 * Builds read-only views of the in-memory driver cache (driver list, category/variant explorer
 * tree, brand and driver configuration lists, per-model configurations) and runs the driver-store
 * synchronization exchange between a master server and its slaves over REST. Views that walk Cache
 * take the read lock on Lock while doing so and return newly built objects, so callers can use
 * them without holding the lock. In the exchange, the master posts its cache to a slave with
 * SynchronizeSlaveIfNecessary. Synchronize compares a received master cache with IsSync and, when
 * they differ, calls AskSynch to post this server's cache back to the master. On the master,
 * SynchronizeRemoteSlaveMasterCommand opens an operation and runs the synchronization in the
 * background until that operation is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Diagnostics;
using static Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller.DriverHelper;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public partial class DriverStore : IDriverStore, IDisposable
	{

		/// <summary>
		/// Returns the variants of the first model in ModelInfosLookup whose ModelName matches,
		/// sorted by Name, or an empty list when no model matches. A null or empty brand matches
		/// any brand; both comparisons ignore case.
		/// </summary>
		public List<PrinterConfigViewModel> GetConfigs(string brand, string model)
		{
			Contract.NotNull(model, nameof(model));

			var list = new List<PrinterConfigViewModel>();
			// For example, brand null and model "abc" select the first entry whose ModelName
			// equals "ABC" ignoring case, in whatever order Values enumerates, even if several
			// brands share that model name.
			var matchingModel = ModelInfosLookup.Values.FirstOrDefault(v => (string.IsNullOrEmpty(brand) || string.Equals(v.Brand, brand, StringComparison.OrdinalIgnoreCase)) && string.Equals(v.ModelName, model, StringComparison.OrdinalIgnoreCase));
			if (matchingModel == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"GetConfigs: Could not a find a matching model for brand '{brand}' and model '{model}'");
				return list; // no model find
			}

			foreach (var variant in matchingModel.Variants)
			{
				list.Add(new PrinterConfigViewModel { CompleteId = variant.CompleteId, Id = variant.Id, Name = variant.Name, Type = variant.Type });
			}

			// Sorting happens after the loop, so the result order does not depend on the order of
			// the Variants collection.
			return list.OrderBy(c => c.Name).ToList();
		}

        /// <summary>
        /// Caller must already hold Lock, at least for reading, because Cache is enumerated
        /// directly; GetDrivers takes the read lock before calling this. Only variants with at
        /// least one INF entry are listed, and version, INF path and the fallback driver name come
        /// from the first entry.
        /// </summary>
        private List<DriverView> GetDriversNoLock()
        {
            var drivers = new List<DriverView>();
            foreach (var cat in Cache)
                foreach (var variant in cat.Variants)
                {
                    // Required because InfInfos[0] is read below; such variants still appear in
                    // GetDriverStoreExplorer.
                    if (!variant.InfInfos.Any()) continue;
                    // A failure while building one view is logged and only that variant is left
                    // out; the other variants are still listed.
                    try
                    {
                        // DriverName falls back to GetBestDriverName over the first INF's names
                        // when the variant has none. IsSecureCheck is copied from IsSecure and
                        // IsSecureAlert starts as null.
                        drivers.Add(
                            new DriverView
                            {
                                Id = variant.Id,
                                Category = cat.Category,
                                Checksum = variant.Package.Checksum,
                                PackageName = variant.Package.Name,
                                DriverName = variant.DriverName ?? GetBestDriverName(variant.InfInfos[0].DriverNames)!,
                                DriverVersion = variant.InfInfos[0].Version,
                                PathToInf = variant.InfInfos[0].RelativePathToArchive,
                                Variant = variant.Variant,
                                Configs =
                                    variant.Models.Select(
                                            m => new ConfigView
                                            {
                                                Id = m.Id,
                                                FileName = m.Name,
                                                Checksum = m.Checksum,
                                                Type = m.Type()
                                            })
                                        .ToList(),
                                IsSecure = variant.IsSecure,
                                CatPath = variant.CatPath,
                                IsSecureCheck = variant.IsSecure,
                                IsSecureAlert = null
                            });
                    }
                    catch (Exception e)
                    {
                        if (Sioux.IsError)
                        {
                            Sioux.Error($"An unexpected error occured while trying to list driver '{variant.Id}'. Error was: '{e.Message}'. Stacktrace: '{e.StackTrace}'");
                        }
                    }
                }
            return drivers;
        }

        public List<DriverView> GetDrivers()
        {
            List<DriverView> drivers;
            // The read lock covers only the building of the list; the returned list holds new view
            // objects.
            using (ThreadMaster.GetReadLock(Lock))
            {
                drivers = GetDriversNoLock();
            }

            return drivers;
        }

        /// <summary>
        /// Builds the whole driver list, then matches Id with ordinal equality; throws instead of
        /// returning null when nothing matches.
        /// </summary>
        public DriverView GetDriver(string id) => GetDrivers().FirstOrDefault(d => d.Id == id) ?? throw new InvalidOperationException($"Could not find driver by its id '{id}'");

        /// <summary>
        /// Produces a category, variant, config-file tree carrying only metadata: the Package and
        /// ConfigFile contents are left null. Unlike GetDriversNoLock, variants without INF entries
        /// are included, and their PathToInf is null.
        /// </summary>
        public DriverStoreExplorer GetDriverStoreExplorer()
        {
            var explorer = new DriverStoreExplorer();
            explorer.Categories = new List<CategoryExplorer>();
            using (ThreadMaster.GetReadLock(Lock))
            {
                foreach (var cat in Cache)
                {
                    var catExplorer = new CategoryExplorer {Variants = new List<VariantExplorer>(), Name = cat.Category};
                    foreach (var variant in cat.Variants)
                    {
                        var variantExplorer = new VariantExplorer
                        {
                            Name = variant.Variant,
                            Package = new PackageExplorer
                            {
                                Checksum = variant.Package.Checksum,
                                FileName = Path.GetFileName(variant.ArchiveRelativePath),
                                PathToInf = variant.InfInfos.FirstOrDefault()?.RelativePathToArchive,
                                Package = null
                            },
                            ConfigFiles = new List<ConfigFileExplorer>()
                        };
                        foreach (var model in variant.Models)
                        {
                            variantExplorer.ConfigFiles.Add(
                                new ConfigFileExplorer
                                {
                                    Id = model.Id,
                                    FileName = model.Name,
                                    Checksum = model.Checksum,
                                    ConfigFile = null
                                });
                        }
                        catExplorer.Variants.Add(variantExplorer);
                    }
                    explorer.Categories.Add(catExplorer);
                }
            }

            return explorer;
        }

        public DriverStoreConfig GetDriverStoreConfig()
        {
            // The brand list is a fixed literal and does not depend on the cache contents.
            var config = new DriverStoreConfig(ModelInfosLookup);
            config.AvailableBrands = new List<string> {"dell", "brother", "canon", "dell", "epson", "generic", "hp", "ibm", "km", "kodak", "kyocera", "lexmark", "minolta", "oce", "oki", "pantum", "ricoh", "sagem", "samsung", "sharp", "toshiba", "webex", "xerox"
            };
            // Holds one entry per distinct pair of driver name (ignoring case) and version
            // (compared with AreEqual) across every INF entry of every variant.
            config.AvailableDrivers = new List<DriverConfig>();
            using (ThreadMaster.GetReadLock(Lock))
            {
                foreach (var cat in Cache)
                {
                    foreach (var variant in cat.Variants)
                    {
                        // Config names of the variant, sorted with the default string comparer;
                        // the same list instance is shared by every DriverConfig built from this
                        // variant.
                        var configs = variant.Models.Select(m=>m.Name).OrderBy(m => m).Select(m=>m).ToList();
                        foreach (var info in variant.InfInfos)
                        {
                            var d = new DriverConfig() { DriverName = variant.DriverName ?? GetBestDriverName(info.DriverNames)!, DriverVersion = info.Version, AvailableConfigs = configs };
                            // The first pair seen wins. For example, if two variants both carry
                            // driver "Driver A" at the same version, only the entry from the first
                            // variant in Cache is kept, with that variant's configs.
                            if (!config.AvailableDrivers.Any(
                                        da =>
                                            string.Equals(da.DriverName, d.DriverName, StringComparison.OrdinalIgnoreCase) &&
                                            AreEqual(da.DriverVersion, d.DriverVersion)))
                            {
                                config.AvailableDrivers.Add(d);
                            }
                        }
                    }
                }
            }
            // Final sort by name is done after deduplication, so the order in Cache only decides
            // which duplicate survives.
            config.AvailableDrivers = config.AvailableDrivers.OrderBy(d => d.DriverName).ToList();
            return config;
        }

        /// <summary>
        /// Returns AlreadySynched true with no call to the master when IsSync finds the received
        /// master cache and config equal to the local ones. Otherwise asks the master to
        /// synchronize: MustSynchronize is true only when AskSynch reports no error, and TaskId is
        /// the operation id the master returned.
        /// </summary>
        public async Task<(bool AlreadySynched, bool MustSynchronize, Guid TaskId, string Reason)> Synchronize(
            List<DriverCategory> masterCache,
            Guid operationId,
            Dictionary<string, ModelInfosLookup> masterConfig,
            ServerDescription master,
            string user,
            CancellationToken ct)
        {
            var isSync = IsSync(masterCache, masterConfig);
            if (isSync.IsValid)
            {
                return (true, false, Guid.Empty, isSync.Reason);
            }

            var (synchOperationId, error) = await AskSynch(master, operationId, user, ct);
            // The extended reason with the error text is used only in the error branch; the
            // success result carries IsSync.Reason alone.
            var reason = isSync.Reason + (error != null
                ? (" and an error occured while trying to ask for synch to master server: " + error)
                : "");
            if (error != null)
            {
                return (false, false, synchOperationId, reason);
            }

            return (false, true, synchOperationId, isSync.Reason);
        }

        public async Task<Guid> SynchronizeRemoteSlaveMasterCommand(
            string slaveServerId,
            List<DriverCategory> slaveCache,
            Guid motherOperationId,
            Dictionary<string, ModelInfosLookup> slaveConfig,
            string user,
            CancellationToken ct)
        {

            // this method is overriden in master server to create an operation
            var operationId = Guid.NewGuid();
            // An unknown slave id throws before any operation is created.
            var slaveServer = GetSlaves().FirstOrDefault(s => s.Id == slaveServerId);
            if (slaveServer == null)
            {
                throw new InvalidOperationException("Could not retrieve slave with id " + slaveServerId);
            }

            // The operation record is created and awaited before the background work starts, so
            // the returned id already refers to an existing operation that callers can follow.
            await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, Const.OP_MAINTENANCE_DRV, ct, user + ";", null, null, slaveServer.DnsAlias, slaveServerId, "Master server received Synchronize server command. Checking DriverStore cache from server '" + slaveServerId + "' against '" + Watchdoc.ServerId + "'.");
            // The work runs detached with CancellationToken.None, so cancelling ct does not stop
            // it; its task is discarded and its outcome is reported only through the operation log
            // and status.
            _ = Task.Run(async () => await DoSynchronizeRemoteSlaveMasterCommandAndCloseOperation(slaveServer, slaveCache, operationId, slaveConfig, user, CancellationToken.None));

            // Returns as soon as the background work is scheduled, not when it finishes.
            return operationId;
        }

        /// <summary>
        /// Ensures the operation is always closed: whatever SynchronizeFromOtherServerAsync returns
        /// or throws, the finally block logs completion and sets the step to Completed with a
        /// success or failure status.
        /// </summary>
        internal async Task DoSynchronizeRemoteSlaveMasterCommandAndCloseOperation(ServerDescription slaveServer, List<DriverCategory> slaveCache, Guid operationId, Dictionary<string, ModelInfosLookup> slaveConfig, string user, CancellationToken ct)
        {
            var isSuccess = false;
            try
            {
                isSuccess = await SynchronizeFromOtherServerAsync(operationId, slaveServer, slaveConfig, user, slaveCache, ct);
            }
            catch (Exception e)
            {
                isSuccess = false;
                // The exception is recorded in the operation log instead of being rethrown, so it
                // never reaches the detached task.
                await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An unexpected error occured while trying to synchronize remote server Driver Store. Error was: '" + e.Message + "'", nameof(DoSynchronizeRemoteSlaveMasterCommandAndCloseOperation), (int)MessageType.Error, ct);
            }
            finally
            {
                await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Operation completed " + (isSuccess ? "successfully" : "with error"), nameof(DoSynchronizeRemoteSlaveMasterCommandAndCloseOperation), isSuccess ? (int)MessageType.Information : (int)MessageType.Error, ct);
                await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, isSuccess ? Const.STATUS_OP_SUCCESS : Const.STATUS_OP_FAILURE, ct);
            }
        }

        /// <summary>
        /// 2) Master server does the connection to the slave & detects that a synch is necessary
        /// </summary>
        /// <param name="operationId"></param>
        /// <param name="serverId"></param>
        /// <param name="ct"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<(bool AlreadySynched, bool WillSynchronize, Guid Operation, string Reason)> SynchronizeSlaveIfNecessary(
            Guid operationId,
            string serverId,
            CancellationToken ct,
            string? user = null)
        {
            // The slave lookup runs first, but the master check below throws before a missing
            // slave is reported.
            var slaves = GetSlaves();
            var slave = slaves.FirstOrDefault(s => s.Id == serverId);

            // mandatory elements
            var master = Watchdoc.Server as MasterServer;

            if (master == null)
            {
                throw new InvalidOperationException("Cannot execute SynchronizeSlave if not on master server...");
            }

            // Describes this master, with its REST API URL, so the slave can call it back through
            // AskSynch.
            var myUri = new ServerDescription
            {
                Id = master.Id,
                Uri = Watchdoc.GenerateRestServerApiUrl(),
                DnsAlias = master.DnsAlias,
                Name = master.Name
            };

            // An unknown server id gives a failure result listing the known slave ids rather than
            // throwing.
            if (slave == null)
            {
                return (false, false, Guid.Empty, "Could not call server '" + serverId + "' because it was not found in list of known servers: " + string.Join(",", slaves.Select(s => s.Id)));

            }

            var host = slave.Uri;
            try
            {
                using (var client = Watchdoc.QueueInstallerService.CreateWebClient(host, 300, 300, 300))
                {
                    // A null user is sent as "pnp".
                    var queryUrl = GenerateSynchronizeServerUrl(operationId, user ?? "pnp");
                    if (Sioux.IsInfo) Sioux.Info($"Asking slave (Id:'{slave.Id}';Uri:'{slave.Uri}') for DriverStore resynchro if necessary. Url: '{queryUrl}' Verb: 'POST'");
                    string requestJson;
                    // Cache and ModelInfosLookup are serialized under the read lock so the payload
                    // is one consistent snapshot; the POST happens after the lock is released, so
                    // the lock is not held during network I/O.
                    using (ThreadMaster.GetReadLock(Lock))
                    {
                        var requestBody = new
                        {
                            OperationId = operationId,
                            Cache,
                            ModelInfosLookup,
                            Server = myUri
                        };
                        requestJson = CrystalJson.Serialize(requestBody);
                    }
                    var query = await client.PostAsync(queryUrl, Encoding.UTF8.GetBytes(requestJson).AsSlice(), null, ct);
                    if (query.Response.IsSuccessStatusCode)
                    {
                        // These keys must match the property names in the slave's response
                        // exactly; Get reads each of them into the returned tuple.
                        const string alreadySynched = "AlreadySynced";
                        const string synchOperationScheduled = "SynchOperationScheduled";
                        const string synchOperationId = "SynchOperationId";
                        const string reason = "Reason";
                        if (Sioux.IsInfo) Sioux.Debug($"server slave (Id:'{slave.Id}';Uri:'{slave.Uri}') successfully called to ask for synchro");
                        var res = query.Response.GetBodyAsJson()
                            .AsObject();
                        var tuple = (
                            Already: res.Get<bool>(alreadySynched),
                            Started: res.Get<bool>(synchOperationScheduled),
                            OpId: res.Get<Guid>(synchOperationId),
                            reason: res.Get<string>(reason));
                        return tuple;
                    }
                    // A non-success status gives a failure tuple with the status and reason phrase
                    // instead of an exception.
                    if (Sioux.IsError) Sioux.Error($"An error occurred while contacting server slave (Id:'{slave.Id}';Uri:'{slave.Uri}') in order to synchronize driver store. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
                    return (false, false, Guid.Empty, $"An error occurred while contacting server slave (Id:'{slave.Id}';Uri:'{slave.Uri}') in order to synchronize driver store. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
                }
            }
            catch (Exception e)
            {
                if (Sioux.IsError) Sioux.Error($"An error occurred while contacting server slave (Id:'{slave.Id}';Uri:'{slave.Uri}') in order to synchronize driver store, error is: '{e.Message}'", e);
                return (false, false, Guid.Empty, $"An error occurred while contacting server slave (Id:'{slave.Id}';Uri:'{slave.Uri}') in order to synchronize driver store, error is: '{e.Message}'");
            }
        }

        /// <summary>
        /// 3) Slave server asks master server to synch
        /// </summary>
        /// <param name="master"></param>
        /// <param name="operationId"></param>
        /// <param name="user"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<(Guid SynchOperationId, string error)> AskSynch(ServerDescription master, Guid operationId, string? user, CancellationToken ct)
        {
            var uri = master.Uri;
            try
            {
                using (var client = Watchdoc.QueueInstallerService.CreateWebClient(uri, 300, 300, 300))
                {
                    // Sends this server's id in the URL; a null user is sent as "pnp".
                    var url = GenerateAskSynchUrl(operationId, Watchdoc.ServerId, user ?? "pnp");
                    if (Sioux.IsInfo) Sioux.Info($"Asking master (Id:'{master.Id}';Uri:'{master.Uri}') for DriverStore resynchro. Url: '{url}' Verb: 'POST'");
                    string requestJson;
                    using (ThreadMaster.GetReadLock(Lock))
                    {
                        // Serialized under the read lock for a consistent snapshot; the anonymous
                        // member Watchdoc.Server.Id is written under the property name Id.
                        var requestBody = new { OperationId = operationId, Cache, ModelInfosLookup, Watchdoc.Server.Id };
                        requestJson = CrystalJson.Serialize(requestBody);
                    }
                    var query = await client.PostAsync(url, Encoding.UTF8.GetBytes(requestJson).AsSlice(), null, ct);
                    if (query.Response.IsSuccessStatusCode)
                    {
                        const string taskId = "TaskId";
                        if (Sioux.IsInfo) Sioux.Debug($"server master (Id:'{master.Id}';Uri:'{master.Uri}') successfully called to ask for synchro");
                        var stuff = query.Response.GetBodyAsJson()
                            .AsObject();
                        // A response without a TaskId value, or with an empty Guid, yields
                        // default(Guid).
                        var stuffTuple = stuff.Get<Guid>(taskId);
                        // The empty Guid is treated as an error even though the HTTP call
                        // succeeded; otherwise the error is null.
                        return (stuffTuple, stuffTuple == default ? "Successfully called '" + url + "' but could not retrieve Synch operation Id." : null!);
                    }
                    if (Sioux.IsError) Sioux.Error($"An error occurred while contacting server master (Id:'{master.Id}';Uri:'{master.Uri}') in order to synchronize driver store. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
                    return (default(Guid), $"An error occurred while contacting server master (Id:'{master.Id}';Uri:'{master.Uri}') in order to synchronize driver store. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
                }
            }
            catch (Exception e)
            {
                if (Sioux.IsError) Sioux.Error($"An error occurred while contacting server master (Id:'{master.Id}';Uri:'{master.Uri}') in order to synchronize driver store, error is: '{e.Message}'", e);
                return (default(Guid), "An error occurred while contacting server master (Id:'" + master.Id + "';Uri:'" + master.Uri + "') in order to synchronize driver store, error is: '" + e.Message + "'");
            }
        }
    }
}
