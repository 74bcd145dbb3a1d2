/*
 * Reads driver packages and updates driver catalogs across servers. For packages, it checks
 * catalog files with WHQLVerifier and parses .inf files for their version and driver names. Zip
 * entries are parsed through a temporary file. It also looks up model descriptions in the cached
 * store under a read lock. For catalog updates, a master command first records an operation. A
 * background task then applies the change on this server and, only if that succeeds, pushes it to
 * every slave. Applying it locally rewrites the variant's config file and reinitializes the whole
 * store.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using CliWrap;
using CliWrap.EventStream;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Compression;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing.TelemetryModel;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;
using Renvolia.Threading;
using Renvolia.InfParser;
using Renvolia.InfParser.Models;
using System.Diagnostics;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
    [DebuggerDisplay("IsInit:{IsInit}")]
    public partial class DriverStore : IDriverStore, IDisposable
    {
        #region Private Processing methods

        /// <summary>
        /// Process a given cat file from a driver and returns the resulting list of inf infos.
        /// </summary>
        /// <param name="catFile"></param>
        /// <param name="drvPath"></param>
        /// <returns></returns>
        private List<InfInfosDriverName> ProcessCatFile(string actionId, string catFile, string drvPath)
        {
            // Collects one entry per .inf listed in the catalog that declares at least one driver
            // name; an .inf with no driver names is dropped without a warning.
            var result = new List<InfInfosDriverName>();
            // Verification runs once for the whole catalog, so its signature and content outcome
            // is shared by every .inf entry built below.
            var verifierResult = WHQLVerifier.CheckDriver(actionId, catFile, false);
            string errorCode = null;
            JsonObject errorDetails = null;
            // A signature failure takes precedence: when the catalog is unsigned, content
            // mismatches are not reported even if present. Processing still continues, and the
            // entries come out with IsValid false and this error code.
            if (!verifierResult.IsSigned)
            {
                errorCode = "invalid_signature";
                errorDetails = JsonObject.FromObject(new {WinVerifyTrustResult = verifierResult.WinVerifyTrustResult });
                if (Sioux.IsWarning)
                    Sioux.Warning($"Driver[{actionId}] signature check failed, winVerifyTrust returned : {verifierResult.WinVerifyTrustResult}");
            }
            else if (!verifierResult.IsValid)
            {
                // Reached only for a signed catalog whose file list or hashes do not match the
                // folder contents.
                errorCode = "cat_check_failed";
                errorDetails = JsonObject.FromObject(new
                {
                    MissingFiles = verifierResult.MissingFiles,
                    AddedFiles = verifierResult.AddedFiles,
                    InvalidFiles = verifierResult.InvalidFiles
                });
                if (Sioux.IsWarning)
                    Sioux.Warning($"Driver[{actionId}] CAT check failed, missing files were [{string.Join(", ", verifierResult.MissingFiles)}], added files were [{string.Join(", ", verifierResult.AddedFiles)}] invalid files were [{string.Join(", ",verifierResult.InvalidFiles)}]");
            }
            // Returns null, not an empty list, when the catalog names no .inf. Callers therefore
            // see null here but an empty list when .inf files exist and none declare driver names.
            if (verifierResult.InfFiles == null || verifierResult.InfFiles.Count == 0)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("could not find inf file in cat[" + catFile + "], skipping it...");
                }
                return null;
            }

            // The verifier reports .inf names relative to the catalog, so they are resolved
            // against the catalog's own folder.
            var containingFolder = Path.GetDirectoryName(catFile);

            foreach (var infFile in verifierResult.InfFiles)
            {
                string infFilePath = Path.Combine(containingFolder, infFile);

                InfParsingResult infParseResult = DriverInfParser.GetVersionAndDriverNames(infFilePath);
                // Strips drvPath plus one separator, which assumes infFilePath starts with drvPath
                // given without a trailing separator. Example: drvPath "C:\pkg" and
                // "C:\pkg\x64\a.inf" give "x64\a.inf".
                var relativeInfPath = infFilePath.Substring(drvPath.Length + 1);

                var infInfos =
                    new InfInfos
                    {
                        RelativePathToArchive = relativeInfPath,
                        Version = infParseResult.Version,
                        DriverNames = infParseResult.DriverNames,
                    };

                if (infInfos.DriverNames.Count > 0)
                {
                    // One name is chosen from all the declared names; that name alone decides
                    // IsUniversal for the entry.
                    string driverName = GetBestDriverName(infInfos.DriverNames, null);
                    bool isUniversalDriver = IsUniversalDriver(driverName);
                    // IsValid is true only when both the signature and the content checks passed;
                    // ErrorCode and ErrorDetails are the catalog-wide values set above.
                    var infInfosDriverName = new InfInfosDriverName
                    {
                        IsValid = verifierResult.IsValid && verifierResult.IsSigned,
                        ErrorCode = errorCode,
                        ErrorDetails = errorDetails,
                        RelativePathToArchive = infInfos.RelativePathToArchive,
                        DriverName = driverName,
                        DriverNames = infInfos.DriverNames,
                        Version = infInfos.Version,
                        IsUniversal = isUniversalDriver,
                        RelativePathToCat = catFile.Substring(drvPath.Length + 1)
                    };
                    result.Add(infInfosDriverName);

                }
            }

            return result;
        }
        /// <summary>
        /// Opens the zip on disk read-only, with shared read, and looks up each requested .inf
        /// path. Each entry found is parsed into an InfInfos. A path with no matching entry adds a
        /// message to Errors, while a null or empty path is only logged.
        /// </summary>
        private async Task<(List<InfInfos> InfInfos, List<string> Errors)> GetInfInfosFromZip(string zipPath, string[] infPaths, CancellationToken ct)
        {
            Contract.NotNull(zipPath, nameof(zipPath));
            Contract.NotNull(infPaths, nameof(infPaths));
            ct.ThrowIfCancellationRequested();

            var result = new List<InfInfos>();
            var errors = new List<string>();
            using (FileStream zipToOpen = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                {
                    foreach (var infPath in infPaths)
                    {
                        // For some reason, zip files encoded in /x-zip-compressed content/ type always have the full path preceded by '/'.
                        // Of course it is ignored client side in Edge, Chrome, but it is not ignored server side by ZipArchive.GetEntry...
                        // For this specific reason, we need to sanitize this string...
                        string sanitized = infPath;
                        // Example of sanitizing: "/drv\x64\a.inf" becomes "drv/x64/a.inf". Only
                        // one leading '/' is removed.
                        if (!string.IsNullOrEmpty(sanitized))
                        {
                            // INF path should NOT begin with '/' but if it does, we can try to sanitize it and still find a chance to get all ok.
                            if (sanitized[0] == '/')
                            {
                                sanitized = sanitized.Substring(1);
                            }
                            // INF path, if received from "/" side are written with URI format using '/' separator, but on some client they are composed using ".NET Path.Combine" function, so on Windows they require sanitization.
                            if (infPath.Contains(@"\"))
                            {
                                sanitized = sanitized.Replace('\\', '/');
                            }
                        }
                        // Catches null and empty input as well as a lone "/", which becomes empty
                        // after stripping; such paths are skipped without adding an error.
                        if (string.IsNullOrEmpty(sanitized))
                        {
                            if (Sioux.IsWarning)
                            {
                                Sioux.Warning($"Given path for .inf file is null or empty. Was: '{infPath}' before sanitization.");
                            }
                            continue;
                        }
                        if (Sioux.IsDebug)
                        {
                            Sioux.Debug($"Searching archive: {zipPath} for the .inf file with path: {sanitized}.");
                        }
                        // GetEntry compares against the entry's full stored name, which is why the
                        // leading slash and backslashes are normalized first.
                        ZipArchiveEntry entry = archive.GetEntry(sanitized);
                        if (entry == null)
                        {
                            var errorString = $"Wrong path to .inf: Failed to find entry in zip file with path '{sanitized}'.)";
                            if (Sioux.IsWarning)
                            {
                                Sioux.Warning(errorString);
                            }
                            errors.Add(errorString);
                            continue;
                        }

                        if (Sioux.IsInfo)
                        {
                            Sioux.Info($"Successfully found .inf file '{entry.FullName}'. Extracting version and driver names...");
                        }

                        // The entry stream stays open only while its content is copied out;
                        // parsing then happens on a temporary file.
                        using (var infStream = entry.Open())
                        {
                            result.Add(await GetInfInfosAsync(infStream, entry.FullName, ct));
                        }
                    }
                }
            }
            // This warning also fires when infPaths is empty, or when every path was skipped or
            // not found.
            if (result.Count == 0 && Sioux.IsWarning)
            {
                Sioux.Warning($"Could not find .inf file: '{String.Join(";", infPaths)}'. Make sure this relative path from zip to inf file is correct, and written with '/' separator.");
            }
            // Both lists can come back empty together when every path was null or empty.
            return (result, errors);
        }

        /// <summary>
        /// Get PackageInfos from zip request by the client.
        /// </summary>
        /// <param name="contentType"></param>
        /// <param name="user">currently unused</param>
        /// <returns></returns>
        public async Task<PackageInfos> GetPackageInfos(byte[] package, string packageId, string contentType, string user, CancellationToken ct)
        {
            Contract.NotNull(contentType, nameof(contentType));
            var errors = new List<string>();
            // packageId is used as a file path when no bytes are given. This read happens before
            // the try block, so a missing or unreadable file throws to the caller instead of
            // becoming an error entry.
            if (packageId != null && package == null)
            {
                package = File.ReadAllBytes(packageId);
            }
            try
            {
                if (contentType == "application/x-zip-compressed" || contentType == "application/zip") // Mono's MimeMapping names a .zip application/zip
                {
                    (List<InfInfosDriverName> infFiles, InfInfosDriverName favorite, List<string> errors2) = await GetInfInfosFromZip(package, contentType, ct);
                    return new PackageInfos
                    {
                        InfFiles = infFiles,
                        Favorite = favorite,
                        Errors = errors2 ?? new List<string>()
                    };
                }
                // Thrown inside the try so the catch below turns an unsupported type into an error
                // entry rather than an exception for the caller.
                throw new NotSupportedException($"Driver archive content type '{contentType}' is not supported.");
            }
            catch (Exception e)
            {
                var errorMessage = $"An unexpected exception ocurred while trying to get infos from archive. Error was: '{e.Message}'";
                errors.Add(errorMessage);
                if (Sioux.IsError)
                {
                    Sioux.Error(errorMessage);
                }
            }
            return new PackageInfos
            {
                Errors = errors
            };
        }
        /// <summary>
        /// content is the path of the zip file on disk. Any exception, including cancellation from
        /// ct, is caught and returned as (null, errors). A failure therefore yields a null InfInfos
        /// list, whereas a zip in which nothing is found yields an empty one.
        /// </summary>
        private async Task<(List<InfInfos> InfInfos, List<string> Errors)> GetInfInfosFromArchive(string content, string contentType, string[] infPaths, CancellationToken ct)
        {
            Contract.NotNull(content, nameof(content));
            Contract.NotNull(infPaths, nameof(infPaths));
            var errors = new List<string>();
            try
            {
                if (contentType == "application/x-zip-compressed" || contentType == "application/zip") // Mono's MimeMapping names a .zip application/zip
                {
                    return await GetInfInfosFromZip(content, infPaths, ct);
                }
                // The message includes the archive path so the failing file can be identified from
                // the error list.
                throw new NotSupportedException($"Driver archive content type '{contentType}' is not supported. (archive was: '{content}')");
            }
            catch (Exception e)
            {
                var errorMessage = $"An unexpected exception ocurred while trying to get infos from archive '{content}'. Error was: '{e.Message}'";
                errors.Add(errorMessage);
                if (Sioux.IsError)
                {
                    Sioux.Error(errorMessage);
                }
            }
            return (null, errors);
        }
        /// <summary>
        /// The .inf parser reads from a file path, so the stream is first copied to a file from
        /// Path.GetTempFileName. That file is deleted in the finally; a failed delete is only
        /// logged. RelativePathToArchive is set to the path passed in, which callers give as the
        /// zip entry's full name.
        /// </summary>
        private async Task<InfInfos> GetInfInfosAsync(Stream stream, string infPath, CancellationToken ct)
        {
            Contract.NotNull(stream, nameof(stream));
            Contract.NotNull(infPath, nameof(infPath));
            ct.ThrowIfCancellationRequested();

            //Copy it to temp location
            var tempPath = Path.GetTempFileName();
            try
            {
                using (var file = File.Create(tempPath))
                {
                    // Cancellation is checked only once, at the start of the method; the copy
                    // itself is given no token.
                    await stream.CopyToAsync(file);
                }
                InfParsingResult infParsingResult = DriverInfParser.GetVersionAndDriverNames(tempPath);

                return new InfInfos
                {
                    RelativePathToArchive = infPath,
                    Version = infParsingResult.Version,
                    DriverNames = infParsingResult.DriverNames,
                };
            }
            finally
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (Exception e)
                {
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning($"Exception caught while deleting {tempPath}, {e.Message}");
                    }
                }
            }
        }
        #endregion

        #region public processing methods

        /// <summary>
        /// Requires IsInit and scans Cache under a read lock: categories, then variants, then
        /// models. The first model whose id matches (case-insensitively) and whose type matches
        /// returns the result; a null type accepts any type.
        /// </summary>
        private CompleteModelDescription GetCompleteModelDescription(string modelId, string type, string os = null)
        {
            if (!IsInit)
                throw new InvalidOperationException($"{nameof(GetCompleteModelDescription)}('{modelId}') called before Init done");
            using (ThreadMaster.GetReadLock(Lock))
            {
                foreach (var driverCategory in Cache)
                {
                    foreach (var driverInfo in driverCategory.Variants)
                    {
                        foreach (var modelDescription in driverInfo.Models)
                        {
                            if (string.Equals(modelDescription.Id, modelId, StringComparison.OrdinalIgnoreCase)
                                && (type == null || type == modelDescription.Type()))
                            {
                                InfInfos infInfo = null;
                                // With an os, the first .inf is taken whose driver names list that
                                // os among their environments, compared case-insensitively.
                                if (!string.IsNullOrEmpty(os))
                                {
                                    foreach (var candidate in driverInfo.InfInfos)
                                    {
                                        if (candidate.DriverNames.Any(kvp => kvp.Value.Any(environment => string.Equals(environment, os, StringComparison.OrdinalIgnoreCase))))
                                        {
                                            infInfo = candidate;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Without an os, the first .inf declaring any driver name is
                                    // taken.
                                    infInfo = driverInfo.InfInfos.FirstOrDefault(i => i.DriverNames.Any());
                                }
                                // Returning null here ends the whole search, so later variants
                                // that may hold the same model id are not examined.
                                if (infInfo == null)
                                {
                                    if (Sioux.IsWarning)
                                        Sioux.Warning($"Could not find Model Description for model of id '{modelId}' because .inf file '{driverInfo.ArchiveRelativePath}' dont contains any driver names that match os '{os}'!");
                                    return null;
                                }
                                var compatibleDriverName = new ModelSupportedInfos()
                                {
                                    DriverNames = infInfo.DriverNames,
                                    DriverVersion = infInfo.Version,
                                    ModelName = modelDescription.Name
                                };
                                // Model and archive paths are stored relative to the variant and
                                // become absolute by combining them with its BasePath.
                                return new CompleteModelDescription()
                                {
                                    Id = modelDescription.Id,
                                    PackageId = driverInfo.Id,
                                    ModelFileCheckSum = modelDescription.Checksum,
                                    ArchiveChecksum = driverInfo.Package.Checksum,
                                    PathToInf = infInfo.RelativePathToArchive,
                                    ModelFilePath = Path.Combine(driverInfo.BasePath, modelDescription.RelativePath),
                                    ArchiveFilePath = Path.Combine(driverInfo.BasePath, driverInfo.ArchiveRelativePath),
                                    ModelSupportedInfos = compatibleDriverName,
                                    ConfigType = modelDescription.Type(),
                                };
                            }
                        }
                    }
                }
            }
            return null;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Example: ("My Driver", "V2") is joined to "My Driver_V2", spaces become dashes, giving
        /// "My-Driver_V2", then lowercased to "my-driver_v2".
        /// </summary>
        static string ConstructId(params string[] idParts)
        {
            return string.Join("_", idParts).Replace(" ", "-").ToLower();
        }
        #endregion

        /// <summary>
        /// True when this server is not a MemberServer, which is standalone mode, or when it is the
        /// domain master.
        /// </summary>
        private bool IsMasterOrSingle()
        {
            if (!(Watchdoc.Server is MemberServer server))
            {
                //No server => Single => Both Slave & Master
                return true;
            }
            if (server.IsDomainMaster)
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// The task is started and not awaited, and it gets CancellationToken.None. The update
		/// therefore runs to completion regardless of the caller's token, and exceptions escaping
		/// the task are not observed here.
		/// </summary>
		private void FireAndForgetUpdateDriverCatMasterCommand(Guid operationId, string driverId, DriverViewModel driverViewModel)
		{
			Task.Run(async () =>
			{
                await UpdateDriverCatOnAllServers(operationId, driverId, driverViewModel, CancellationToken.None);
            });
		}
        /// <summary>
        /// The master update runs first, and slaves are touched only if it returns no error. In
        /// mailbox mode every slave is counted as updated once the messages are enqueued. In direct
        /// mode each slave is called in turn. Slave failures are logged but do not change
        /// operationSucces, so the operation succeeds whenever the master update succeeded.
        /// </summary>
        private async Task UpdateDriverCatOnAllServers(Guid operationId, string driverId, DriverViewModel driverViewModel, CancellationToken ct)
        {
            var operationSucces = false;
            // GetSlaves is called outside the try, so an exception here leaves the task without
            // reaching the finally, and the operation is never marked Completed.
            var slaves = GetSlaves();
            var slaveCount = slaves.Count;
            var succesfullyUpdatedSlaves = 0;
            try
            {
                // A null string means success; any other value is the reason for failure.
                var selfError = await UpdateDriverCatOnThisServer(driverId, driverViewModel, ct);
                operationSucces = (selfError == null);
                if (!operationSucces)
                {
                    await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Failed to update driver (Security requested:{driverViewModel.IsSecure})  cat on master '{Watchdoc.Server.Id}'. Reason: '{selfError}'. Aborting operation.", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
                    var progress = new ProgressDetailsKvp { Key = "ModifyDriver", Value = null, Reason = selfError, Advancement = ItemProgress.Failed };
                    await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progress, nameof(UpdateDriverOnAllServers), ct);
                }
                if (operationSucces)
                {
                    var progress = new ProgressDetailsKvp { Key = "ModifyDriver", Value = null, Reason = null, Advancement = ItemProgress.Success };
                    await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progress, nameof(UpdateDriverOnAllServers), ct);
                    await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Successfully update driver (Security requested:{driverViewModel.IsSecure}) on server master '{Watchdoc.Server.Id}'. Now pushing the change on all other servers ({slaves.Count} servers.)...", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
                    //mailbox
                    if (Watchdoc.MailBoxService.IsModeMailbox)
                    {
                        await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Mode mailbox: Enqueueing modification for all servers...", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
                        // The id is filled in before serialization so that slaves receive driverId
                        // when the view model carried none.
                        driverViewModel.Id ??= driverId;
                        var encodedData = JsonObject.FromObject(driverViewModel);
                        await Watchdoc.MailBoxService.EnqueueMultiple(operationId.ToString(), slaves.Select(s => s.Id).ToArray(), Const.OP_UPDATE_CAT_DRV, null, encodedData, ct);
                        await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Mode mailbox: Successfully enqueued all operations. Will be executed later...", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
                        // Returning inside the try still runs the finally block, which then
                        // reports n/n with the mailbox reason.
                        succesfullyUpdatedSlaves = slaveCount;
                        return;
                    }

                    foreach (var slave in slaves)
                    {
                        // Each slave gets a fresh two-minute timeout that is independent of ct.
                        var updateError = await UpdateDriverCatOnOtherServer(operationId, driverId, slave, driverViewModel, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
                        if (updateError == null)
                        {
                            ++succesfullyUpdatedSlaves;
                            await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Successfully update driver cat on server '{slave.Id}'.", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
                            continue;
                        }
                        await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Failed to update driver cat on server '{slave.Id}'. Reason: '{updateError}'", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
                        await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server '{slave.Id}' driver store will be desynch! Manual intervention required. Copy DriverStore folder from '{Watchdoc.Server.Id}' and totally replace the one in server '{slave.Id}'. Then run reload DriverStore for this server and check synchronisation to make sure it is correctly synched.", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception after a successful master update, for example during the slave
                // loop, still fails the whole operation and skips the summary entry.
                operationSucces = false;
                await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An unexpected exception occured while updating driver cat. Error was: '{e.Message}'. Please check synchronisation above all servers before doing anything else.", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
                // Note: We wont update driver on slaves in any case if upper exception failed on master.
            }
            finally
            {
                if (operationSucces)
                {
                    await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Driver cat successfully updated on master. out of {slaves.Count} slave servers, {succesfullyUpdatedSlaves} have been correctly updated.", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
                    var synchronizeProgress = new ProgressDetailsKvp
                    {
                        Key = "SynchronizeModifyDriver",
                        Value = $"{succesfullyUpdatedSlaves}/{slaveCount}",
                        Reason = Watchdoc.MailBoxService.IsModeMailbox ? "All synch operations have been enqueued." : succesfullyUpdatedSlaves == slaveCount ? null : $"Out of {slaveCount} slave servers, failed to synchronize {slaveCount - succesfullyUpdatedSlaves} servers. Check log to identify them and fix their issue, then use 'Synchronize Driver' functionnality.",
                        Advancement = succesfullyUpdatedSlaves == slaveCount ? ItemProgress.Success : ItemProgress.PartialSuccess
                    };
                    await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, nameof(UpdateDriverOnAllServers), ct);
                }
                // Runs on every path through the try, so the operation is always closed as
                // Completed with Success or Failure.
                await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, operationSucces ? (int)Const.OperationStatus.Succes : (int)Const.OperationStatus.Failure, ct);
            }
        }

        /// <summary>
        /// The operation record is created before the background work starts, so that work can
        /// write logs against it. The id is returned immediately, while the update is still
        /// running.
        /// </summary>
        public async Task<Guid> UpdateDriverMasterCommand(string driverId, DriverViewModel driverViewModel, string user, CancellationToken ct)
        {
            if (!IsMasterOrSingle())
            {
                throw new InvalidOperationException($"{nameof(UpdateDriverMasterCommand)} must be executed exclusively on master.");
            }
            var operationId = Guid.NewGuid();
            await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, Const.OP_UPDATE_DRV, ct, $"{user};", null, null, "all", "all", $"Master server received Update Driver of id '{driverId}' Master Command.");
            FireAndForgetUpdateDriverMasterCommand(operationId, driverId, driverViewModel);
            return operationId;
        }
        /// <summary>
        /// Same shape as the full driver update: a master-only guard, the operation record, then
        /// background work whose progress is tracked through the returned id.
        /// </summary>
        public async Task<Guid> UpdateDriverCatMasterCommand(string driverId, DriverViewModel driverViewModel, string user, CancellationToken ct)
        {
            if (!IsMasterOrSingle())
            {
                throw new InvalidOperationException($"{nameof(UpdateDriverCatMasterCommand)} must be executed exclusively on master.");
            }
            var operationId = Guid.NewGuid();
            await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, Const.OP_UPDATE_CAT_DRV, ct, $"{user};", null, null, "all", "all", $"Master server received Update Driver Cat of id '{driverId}' Master Command.");
            FireAndForgetUpdateDriverCatMasterCommand(operationId, driverId, driverViewModel);
            return operationId;
        }

        /// <summary>
        /// Points the driver's config at the catalog driverViewModel.CatPath and sets its security flag, then reloads the store.
        /// A secure driver's catalog must be signed and match the package. Returns null on success, else the reason.
        /// </summary>
        public async Task<string> UpdateDriverCatOnThisServer(string driverId, DriverViewModel driverViewModel, CancellationToken ct)
        {
            // The IsInsideFolder check rejects category values such as ".." that would resolve
            // outside the store. The folder must also already exist.
            var variantPath = Path.Combine(this.DriverStorePath, driverViewModel.Category, driverViewModel.UnderCategory);
            if (!IsInsideFolder(this.DriverStorePath, variantPath) || !Directory.Exists(variantPath))
            {
                return $"Cannot update driver cat, driver '{driverId}' ('{driverViewModel.Category}' / '{driverViewModel.UnderCategory}') is not in the DriverStore.";
            }
            // Both the config file path and its parsed content must be found, otherwise nothing is
            // changed.
            var configPath = this.TryGetConfig(Directory.GetFiles(variantPath), driverViewModel.Category, driverViewModel.UnderCategory, out var config);
            if (configPath == null || config == null)
            {
                return $"Cannot update driver cat, no config found for driver '{driverId}'.";
            }
            // A null CatPath keeps the catalog already recorded in the config.
            var catPath = driverViewModel.CatPath ?? config.Cat;
            if (driverViewModel.IsSecure)
            {
                // Uses the archive named in the config, or else the first .zip found in the
                // variant folder.
                var archivePath = config.ArchivePath != null ? Path.Combine(variantPath, config.ArchivePath) : Directory.GetFiles(variantPath, "*.zip").FirstOrDefault();
                if (archivePath == null || catPath == null)
                {
                    return $"Cannot update driver cat, driver '{driverId}' has no package or no cat to check.";
                }
                // Unzipping into a fresh GUID-named folder keeps concurrent checks from sharing
                // files.
                var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                try
                {
                    using (var fs = File.OpenRead(archivePath))
                    {
                        ZipHelpers.Unzip(fs, tempPath);
                    }
                    var fullCatPath = Path.Combine(tempPath, catPath);
                    // Rejects catalog paths such as "..\x.cat" that would resolve outside the
                    // unpacked package.
                    if (!IsInsideFolder(tempPath, fullCatPath))
                    {
                        return $"Cannot update driver cat, catalog path '{catPath}' does not designate a file inside the package.";
                    }
                    var verifierResult = WHQLVerifier.CheckDriver(driverId, fullCatPath, true);
                    if (!verifierResult.IsSigned || !verifierResult.IsValid)
                    {
                        // Both flags are reported so the message states exactly which check
                        // failed.
                        return $"Cannot update driver cat, '{catPath}' {(verifierResult.IsSigned ? "is certified by Microsoft" : "is not certified by Microsoft")} and {(verifierResult.IsValid ? "is valid" : "is not valid")}.";
                    }
                }
                finally
                {
                    // Removes the unpacked copy on every exit from the try, including the early
                    // returns above.
                    if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true);
                }
            }
            // Reached either after a passed check or directly when security is not requested; a
            // non-secure update is written without any verification.
            config.Cat = catPath;
            config.IsSecure = driverViewModel.IsSecure;
            // Only infpaths, isSecure and cat are written, so any other settings held in the
            // config object are not persisted to the file.
            File.WriteAllText(configPath, CrystalJson.Serialize(new { infpaths = config.InfPaths, isSecure = config.IsSecure, cat = config.Cat }));
            // Clearing both flags lets InitAsync reload the whole store from disk. Until it
            // finishes, GetCompleteModelDescription throws because IsInit is false.
            IsInit = false;
            IsInitCalled = false;
            await InitAsync(this.DriverStorePath, ct);
            return null;
        }

		/// <summary>
		/// Same fire-and-forget pattern as the catalog update: no await and CancellationToken.None.
		/// The operation's outcome is reported only through the operation service.
		/// </summary>
		private void FireAndForgetUpdateDriverMasterCommand(Guid operationId, string driverId, DriverViewModel driverViewModel)
		{
			Task.Run(async () =>
			{
				await UpdateDriverOnAllServers(operationId, driverId, driverViewModel, CancellationToken.None);
			});
		}
    }

}
