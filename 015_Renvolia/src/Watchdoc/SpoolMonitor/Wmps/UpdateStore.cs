/*
 * Keeps update packages (one .zip and an optional .ini per update folder) on disk and spreads them
 * across servers. A master receives an upload as a sequence of parts, then either enqueues
 * propagate/apply messages to a mailbox service or calls each target's HTTP API one by one in a
 * background task. A target that must apply an update compares MD5 hashes of its local files with
 * the expected ones and downloads what differs from the first domain master: the .ini in one
 * request and the package in chunks, served by GetIni and GetPackagePart. It then extracts the
 * package into a reserved temp folder and starts the updater executable, recording the operation
 * in configuration. A static semaphore lets only one download from the master run at a time per
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Update;
using Renvolia.Web;
using Renvolia.Web.Client;
using static Renvolia.Oem;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
    /// <summary>
    /// Not thread-aware beyond the static download lock: concurrent uploads to the same folder or
    /// concurrent applies share the same files on disk.
    /// </summary>
    public class UpdateStore
    {
        public WatchdocContext Context { get; }
        /// <summary>Size of an update file part to upload</summary>
        private const int MAX_SIZE = 1048576;
        /// <summary>
        /// Numeric levels passed unchanged to WriteLogAsync and UpdateOperationAsync; their meaning
        /// is defined by those services.
        /// </summary>
        private const int LOG_LEVEL_INFORMATION = 1;
        private const int LOG_LEVEL_ERROR = 2;
        private const int LOG_LEVEL_MEDIUM = 4;
        /// <summary>
        /// Status codes given to UpdateOperationAsync as the final result of an operation.
        /// </summary>
        private const int OPERATION_SUCCESS = 19;
        private const int OPERATION_FAILURE = 20;
        /// <summary>
        /// Message types for MailBoxService.EnqueueMultiple, one per kind of master command.
        /// </summary>
        private const int MAILBOX_PROPAGATE_UPDATE = 81;
        private const int MAILBOX_APPLY_UPDATE = 82;
        /// <summary>
        /// Passed for all three timeout arguments of CreateWebClient on every outgoing call.
        /// </summary>
        private const int WEB_CLIENT_TIMEOUT = 300;
        /// <summary>
        /// Count of 1 and always taken with WaitAsync(0), so a second GetUpdateFromMaster returns
        /// at once instead of queueing behind the first.
        /// </summary>
        private static readonly SemaphoreSlim _updateFromMasterLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Only read to name the running operation in the "already underway" message; set after the
        /// lock is taken and cleared before it is released.
        /// </summary>
        private static string _currentOperationId = string.Empty;

        static readonly SiouxSink Sioux = new SiouxSink("UpdateStore", "UpdateStore");

        /// <summary>
        /// Absolute root in which each update is a direct subfolder named by its update id.
        /// </summary>
        public string StorragePath { get; }
        public JsonDbOnDiskStore JsonDb { get; set; }

        public UpdateStore(WatchdocContext context)
        {
            Context = context;
            // GetFullPath makes the root absolute, so every path built from it by GetDirectory,
            // GetFilePath and GetPathes is absolute too.
            StorragePath = Path.GetFullPath(PathEnv.MapPath("%data%/UpdateStore"));
            JsonDb = new JsonDbOnDiskStore("update", JsonDbDiskConfiguration.FromPath("%data%/updateCache"));
        }

        /// <summary>
        /// Must run before ReceivePackagePart for the same directory: that method writes into the
        /// folder without creating it, and a missing folder makes its write throw, which it reports
        /// as failure.
        /// </summary>
        public void InitUpload(UpdateViewModel updateViewModel, string user)
        {
            Contract.Assert(updateViewModel != null);
            Contract.Assert(!string.IsNullOrEmpty(updateViewModel.Directory));

            var updateId = updateViewModel.Directory;
            var updatePath = GetDirectory(updateId, user);
            // Re-initialising an existing id deletes the whole folder recursively, discarding any
            // earlier package and .ini before the new upload starts.
            if (Directory.Exists(updatePath))
            {
                if (Sioux.IsWarning) Sioux.Warning("Overriding an existing update at '" + updatePath + "'");
                Directory.Delete(updatePath, true);
            }
            Directory.CreateDirectory(updatePath);

            if (updateViewModel.IniFile != null && !string.IsNullOrEmpty(updateViewModel.IniFileName))
            {
                if (!IsSecure(updateViewModel.IniFile)) throw new SecurityException("Could not add update. Security check failed.");
                File.WriteAllBytes(GetFilePath(updateId, updateViewModel.IniFileName, user), updateViewModel.IniFile);
            }
        }

        /// <summary>
        /// Parts are appended in arrival order with no offset check, so the caller must send them
        /// sequentially. Returns (null, true) for an intermediate part, (verifier result, IsValid)
        /// for the last part, and (null, false) when anything throws.
        /// </summary>
        public (VerifierResult? result, bool isSuccess) ReceivePackagePart(BigFileUploadViewModel fileUpload, string user)
        {
            try
            {
                var filePath = GetFilePath(fileUpload.Directory, fileUpload.FileName, user);
                // The first part is written with WriteAllBytes, which stores the whole UploadPart
                // array whatever Size says; later parts append only the first Size bytes.
                if (!File.Exists(filePath))
                {
                    File.WriteAllBytes(filePath, fileUpload.UploadPart);
                }
                else
                {
                    using (var fs = new FileStream(filePath, FileMode.Append))
                    {
                        // Size larger than the array length makes Write throw, which the catch
                        // below turns into a failure result.
                        fs.Write(fileUpload.UploadPart, 0, fileUpload.Size);
                    }
                }

                // The package is verified only once its last part is on disk, because the check
                // reads the complete file.
                if (fileUpload.IsLast)
                {
                    var result = UpdateVerifier.CheckUpdate(filePath);
                    if (!result.IsValid || !result.IsSigned)
                    {
                        if (Sioux.IsWarning) Sioux.Warning("Invalid update package received (" + fileUpload.Directory + "/" + fileUpload.FileName + ") from user '" + user + "'! Removing it...");
                        // The whole update folder is removed, .ini included, when the package is
                        // either invalid or unsigned; the returned flag still reflects IsValid
                        // alone, so callers must read result.IsSigned as well.
                        Directory.Delete(GetDirectory(fileUpload.Directory, user), true);
                        return (result, result.IsValid);
                    }
                    return (result, result.IsValid);
                }
                else
                    return (default, true);
            }
            catch (Exception ex)
            {
                if (Sioux.IsWarning) Sioux.Warning("Unexpected exception occured while receiving package part", ex);
                return (default, false);
            }
        }

        /// <summary>
        /// Lists folder names only, without checking their content; Directory.EnumerateDirectories
        /// throws if the root folder does not exist.
        /// </summary>
        public List<UpdateFolder> GetUpdates()
        {
            var directories = Directory.EnumerateDirectories(StorragePath);
            return directories.Select(s => new UpdateFolder()
            {
                FolderName = Path.GetFileName(s)
            }).ToList();
        }

        /// <summary>
        /// Hashes are computed once here and sent with every command. In mailbox mode one enqueue
        /// covers all servers and the operation is closed as successful immediately; otherwise the
        /// work is started in the background and this method returns before any server has been
        /// contacted.
        /// </summary>
        public async Task PropagateUpdateMasterCommand(Guid operationId, ServerDescription[] serverDescriptions, string updateId, string user, CancellationToken ct)
        {
            await Context.WmpsOperationService.WriteLogAsync(operationId, "Propagating update '" + updateId + "' on " + serverDescriptions.Length + " server(s)", nameof(PropagateUpdateMasterCommand), LOG_LEVEL_MEDIUM, ct);

            string packageHash;
            string iniHash;
            try
            {
                (packageHash, iniHash) = GetHashesStr(updateId);
            }
            catch (Exception ex)
            {
                await Context.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured when getting hashes. Error was: '" + ex.Message + "'", nameof(PropagateUpdateMasterCommand), LOG_LEVEL_ERROR, ct);
                Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, OPERATION_FAILURE, ct);
                return;
            }

            if (Sioux.IsInfo) Sioux.Info("Update[" + updateId + "].Package = '" + packageHash + "'; .Ini = '" + iniHash + "'");

            if (Context.MailBoxService.IsModeMailbox)
            {
                try
                {
                    var data = new JsonObject()
                    {
                        ["UpdateId"] = JsonValue.FromValue(updateId),
                        ["PackageHash"] = JsonValue.FromValue(packageHash),
                        ["IniHash"] = JsonValue.FromValue(iniHash),
                        ["User"] = JsonValue.FromValue(user)
                    };

                    await Context.WmpsOperationService.WriteLogAsync(operationId, "[MailBox] Enqueueing Watchdoc update '" + updateId + "' propagation to " + serverDescriptions.Length + " server(s)", nameof(PropagateUpdateMasterCommand), LOG_LEVEL_MEDIUM, ct);
                    // A null user is replaced by the literal "pnp" as the sender of the mailbox
                    // messages.
                    await Context.MailBoxService.EnqueueMultiple(operationId.ToString(), serverDescriptions.Select(s => s.Id).ToArray(), MAILBOX_PROPAGATE_UPDATE, user ?? "pnp", data, ct);
                    await Context.WmpsOperationService.WriteLogAsync(operationId, "[MailBox] Watchdoc update '" + updateId + "' propagation has been enqueued to " + serverDescriptions.Length + " server(s). Closing operation, you may stay for more informations on the propagation.", nameof(PropagateUpdateMasterCommand), LOG_LEVEL_INFORMATION, ct);
                    Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, OPERATION_SUCCESS, ct);
                    return;
                }
                catch (Exception ex)
                {
                    await Context.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured when enqueueing operation to be executed later on target server. Error was: '" + ex.Message + "'", nameof(PropagateUpdateMasterCommand), LOG_LEVEL_ERROR, ct);
                    Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, OPERATION_FAILURE, ct);
                    return;
                }
            }

            // Not awaited: the background task writes its own log lines and final operation status
            // when the loop ends.
            FireAndForgetPropagateUpdates(operationId, serverDescriptions, updateId, packageHash, iniHash, user);
        }

        /// <summary>
        /// Same flow as PropagateUpdateMasterCommand, differing only in the mailbox message type
        /// and in the target command that the HTTP calls invoke.
        /// </summary>
        public async Task ApplyUpdateMasterCommand(Guid operationId, ServerDescription[] serverDescriptions, string updateId, string user, CancellationToken ct)
        {
            await Context.WmpsOperationService.WriteLogAsync(operationId, "Applying update '" + updateId + "' on " + serverDescriptions.Length + " server(s)", nameof(ApplyUpdateMasterCommand), LOG_LEVEL_MEDIUM, ct);

            string packageHash;
            string iniHash;
            try
            {
                (packageHash, iniHash) = GetHashesStr(updateId);
            }
            catch (Exception ex)
            {
                await Context.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured when getting hashes. Error was: '" + ex.Message + "'", nameof(ApplyUpdateMasterCommand), LOG_LEVEL_ERROR, ct);
                Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, OPERATION_FAILURE, ct);
                return;
            }

            if (Sioux.IsInfo) Sioux.Info("Update[" + updateId + "].Package = '" + packageHash + "'; .Ini = '" + iniHash + "'");

            if (Context.MailBoxService.IsModeMailbox)
            {
                try
                {
                    var data = new JsonObject()
                    {
                        ["UpdateId"] = JsonValue.FromValue(updateId),
                        ["PackageHash"] = JsonValue.FromValue(packageHash),
                        ["IniHash"] = JsonValue.FromValue(iniHash),
                        ["User"] = JsonValue.FromValue(user)
                    };

                    await Context.WmpsOperationService.WriteLogAsync(operationId, "[MailBox] Enqueueing Watchdoc update '" + updateId + "' application to " + serverDescriptions.Length + " server(s)", nameof(ApplyUpdateMasterCommand), LOG_LEVEL_MEDIUM, ct);
                    await Context.MailBoxService.EnqueueMultiple(operationId.ToString(), serverDescriptions.Select(s => s.Id).ToArray(), MAILBOX_APPLY_UPDATE, user ?? "pnp", data, ct);
                    await Context.WmpsOperationService.WriteLogAsync(operationId, "[MailBox] Watchdoc update '" + updateId + "' application has been enqueued to " + serverDescriptions.Length + " server(s). Closing operation, you may stay for more informations on the propagation.", nameof(PropagateUpdateMasterCommand), LOG_LEVEL_INFORMATION, ct);
                    Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, OPERATION_SUCCESS, ct);
                    return;
                }
                catch (Exception ex)
                {
                    await Context.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured when enqueueing operation to be executed later on target server. Error was: '" + ex.Message + "'", nameof(ApplyUpdateMasterCommand), LOG_LEVEL_ERROR, ct);
                    Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, OPERATION_FAILURE, ct);
                    return;
                }
            }

            FireAndForgetApplyUpdates(operationId, serverDescriptions, updateId, packageHash, iniHash, user);
        }
        /// <summary>
        /// Runs with CancellationToken.None so the loop outlives the request that started it;
        /// exceptions thrown inside the task are not observed by any caller.
        /// </summary>
        private void FireAndForgetApplyUpdates(Guid operationId, ServerDescription[] serverDescriptions, string updateId, string packageHash, string iniHash, string user)
        {
            Task.Run(async () =>
            {
                await ApplyUpdates(operationId, serverDescriptions, updateId, packageHash, iniHash, user, CancellationToken.None);
            });
        }
        private void FireAndForgetPropagateUpdates(Guid operationId, ServerDescription[] serverDescriptions, string updateId, string packageHash, string iniHash, string user)
        {
            Task.Run(async () =>
            {
                await PropagateUpdates(operationId, serverDescriptions, updateId, packageHash, iniHash, user, CancellationToken.None);
            });
        }

        /// <summary>
        /// Contacts servers strictly one after another and waits one minute after each successful
        /// call unless every server has been counted. With three servers where the second fails:
        /// after server 1 count is 1 and it waits; server 2 throws, so count stays 1 and there is
        /// no wait; after server 3 count is 2, which is less than 3, so it waits once more before
        /// finishing.
        /// </summary>
        private async Task PropagateUpdates(Guid operationId, ServerDescription[] serverDescriptions, string updateId, string packageHash, string iniHash, string user, CancellationToken ct)
        {
            bool isSuccess = true;
            int count = 0;
            foreach (var serverDescription in serverDescriptions)
            {
                try
                {
                    await PropagateUpdate(operationId, serverDescription, updateId, packageHash, iniHash, user, ct);
                    count++;
                    if (serverDescriptions.Length > count)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(1), ct);
                    }
                }
                catch (Exception ex)
                {
                    // One failing server is logged and skipped; the loop continues with the next
                    // and the overall result becomes failure.
                    await Context.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured while propagating update '" + updateId + "' for server '" + serverDescription.Id + "'. Error was: '" + ex.Message + "'", nameof(PropagateUpdates), LOG_LEVEL_ERROR, ct);
                    isSuccess = false;
                }
            }
            // Final log and status are written even when some servers failed; isSuccess picks the
            // status code.
            await Context.WmpsOperationService.WriteLogAsync(operationId, "All updates have been propagated.", nameof(PropagateUpdates), LOG_LEVEL_MEDIUM, ct);
            await Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, isSuccess ? OPERATION_SUCCESS : OPERATION_FAILURE, ct);
        }
        /// <summary>
        /// Same sequencing as PropagateUpdates. Because ApplyUpdate catches every exception of its
        /// HTTP call, a target that does not answer still counts as started here; only a failing
        /// log write or delay reaches this catch.
        /// </summary>
        private async Task ApplyUpdates(Guid operationId, ServerDescription[] serverDescriptions, string updateId, string packageHash, string iniHash, string user, CancellationToken ct)
        {
            bool isSuccess = true;
            int count = 0;
            foreach (var serverDescription in serverDescriptions)
            {
                try
                {
                    await ApplyUpdate(operationId, serverDescription, updateId, packageHash, iniHash, user, ct);
                    await Context.WmpsOperationService.WriteLogAsync(operationId, "Server '" + serverDescription.Id + "' has been called to apply update locally.", nameof(ApplyUpdates), LOG_LEVEL_MEDIUM, ct);
                    count++;
                    if (serverDescriptions.Length > count)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(1), ct);
                    }
                }
                catch (Exception ex)
                {
                    await Context.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured while applying update '" + updateId + "' for server '" + serverDescription.Id + "'. Error was: '" + ex.Message + "'", nameof(ApplyUpdates), LOG_LEVEL_ERROR, ct);
                    isSuccess = false;
                }
            }
            await Context.WmpsOperationService.WriteLogAsync(operationId, "All updates have been started. You may stay for more feedbacks.", nameof(ApplyUpdates), LOG_LEVEL_MEDIUM, ct);
            await Context.WmpsOperationService.UpdateOperationAsync(operationId, LOG_LEVEL_MEDIUM, isSuccess ? OPERATION_SUCCESS : OPERATION_FAILURE, ct);
        }
        /// <summary>
        /// The response body is ignored; only an exception from the call itself is treated as a
        /// failure by PropagateUpdates.
        /// </summary>
        private async Task PropagateUpdate(Guid operationId, ServerDescription server, string updateId, string packageHash, string iniHash, string user, CancellationToken ct)
        {
            using (var client = Context.WmpsQueueService.CreateWebClient(server.Uri, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT))
            {
                var url = GeneratePropagateUpdateUrl(operationId, updateId, packageHash, iniHash, user);
                await client.GetAsync(url, ct);
            }
        }
        /// <summary>
        /// The target may restart while handling the call and drop the connection, so any exception
        /// is logged at info level and swallowed instead of failing the operation.
        /// </summary>
        private async Task ApplyUpdate(Guid operationId, ServerDescription server, string updateId, string packageHash, string iniHash, string user, CancellationToken ct)
        {
            try
            {
                using (var client = Context.WmpsQueueService.CreateWebClient(server.Uri, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT))
                {
                    var url = GenerateApplyUpdateUrl(operationId, updateId, packageHash, iniHash, user);
                    await client.GetAsync(url, ct);
                }
            }
            catch (Exception ex)
            {
                if (Sioux.IsInfo) Sioux.Info("Server " + server.Id + " has been called to apply update locally. A possibly expected exception occured (Server will reboot). '" + ex.Message + "'");
            }
        }

        /// <summary>
        /// Empty hash strings become null so they compare equal to the null hashes GetHashesStr
        /// returns for an absent file. At most one download is attempted: with force false any
        /// missing folder or hash mismatch aborts; with force true a missing folder is fetched
        /// without force, an existing mismatched one is fetched with force, and either way the
        /// hashes are then checked again.
        /// </summary>
        public async Task CheckApplyUpdateLocally(string operationId, string updateId, string packageHash, string iniHash, bool force, string user, CancellationToken ct)
        {
            if (iniHash == string.Empty)
                iniHash = null;
            if (packageHash == string.Empty)
                packageHash = null;

            try
            {
                await Context.OperationStarterService.LogInfo(operationId, "Applying update '" + updateId + "' locally...", ct);

                var updatePath = GetDirectory(updateId, user);
                // fallback turns true once a download has been tried, so a second mismatch aborts
                // instead of downloading again.
                var fallback = !force;
                if (!Directory.Exists(updatePath))
                {
                    if (fallback)
                    {
                        await Context.OperationStarterService.LogFailure(operationId, "Update '" + updateId + "' is invalid locally. Aborting update application.", ct);
                        return;
                    }
                    await Context.OperationStarterService.LogInfo(operationId, "Update '" + updateId + "' is not here locally. Downloading on the fly...", ct);
                    // GetUpdateFromMaster logs and returns without throwing when the lock is busy
                    // or the download fails, so the hash checks below are what detect an
                    // incomplete update.
                    await GetUpdateFromMaster(operationId, updateId, packageHash, iniHash, false, user, ct);
                    fallback = true;
                }

                // If the folder is still missing, GetHashesStr throws and the outer catch reports
                // the failure.
                var hashes = GetHashesStr(updateId);
                if (hashes.packageHash != packageHash || hashes.iniHash != iniHash)
                {
                    if (fallback)
                    {
                        await Context.OperationStarterService.LogFailure(operationId, "Update '" + updateId + "' is invalid locally. Aborting update application.", ct);
                        return;
                    }
                    await Context.OperationStarterService.LogInfo(operationId, "Update '" + updateId + "' already exists locally but is not what we expected. Redownloading on the fly...", ct);
                    await GetUpdateFromMaster(operationId, updateId, packageHash, iniHash, true, user, ct);
                }

                // Hashes are re-read from disk after any redownload; this is the final gate before
                // anything is executed.
                hashes = GetHashesStr(updateId);
                if (hashes.packageHash != packageHash || hashes.iniHash != iniHash)
                {
                    await Context.OperationStarterService.LogFailure(operationId, "Update '" + updateId + "' is invalid locally. Aborting update application.", ct);
                    return;
                }

                // ApplyUpdateLocally requires at least one of these two paths to be non-null.
                var (updatePackagePath, iniPath) = GetPathes(updateId);
                await ApplyUpdateLocally(operationId, updateId, updatePackagePath, iniPath, user, ct);
            }
            catch (Exception ex)
            {
                await Context.OperationStarterService.LogFailure(operationId, "An unexpected exception occured while applying update. Error was: '" + ex.Message + "'", ct);
            }
        }

        private async Task ApplyUpdateLocally(string operationId, string updateId, string updatePath, string iniPath, string user, CancellationToken ct)
        {
            // Dots are stripped from the update id ("1.2.3" becomes "123") and the operation id is
            // appended as is; the resulting path must still start with the mapped backup root or
            // the apply is aborted.
            var backupsPath = PathEnv.MapPath("%data%/updates-backup/" + updateId.Replace(".", "") + "/" + operationId);
            if (!backupsPath.StartsWith(PathEnv.MapPath("%data%/updates-backup"), StringComparison.OrdinalIgnoreCase))
            {
                var sex = new SecurityException("Directory Traversal attack detected...");
                if (Sioux.IsError) Sioux.Error("Aborting current update '" + updateId + "' operation [" + operationId + "] because a Directory Traversal attack has been detected...", sex);
                throw sex;
            }

            // Only fails when both are missing; an update with just an .ini skips extraction
            // below.
            if (string.IsNullOrEmpty(updatePath) && string.IsNullOrEmpty(iniPath))
            {
                throw new ArgumentNullException(nameof(updatePath));
            }

            await Context.OperationStarterService.LogInfo(operationId, "Applying update '" + updateId + "' with package: '" + updatePath + "'", ct);

            // Each apply gets its own folder under %data%/.reserved, which is created on first
            // use.
            var tempRootPath = Path.Combine(PathEnv.MapPath("%data%"), ".reserved");
            if (!Directory.Exists(tempRootPath))
                Directory.CreateDirectory(tempRootPath);

            // The name is the current local time formatted yyyyMMddHHmmss; on a collision _1, _2
            // and so on are appended, and after 10,000 collisions a GUID name is used instead.
            var basePath = Path.Combine(Path.Combine(tempRootPath, DateTime.Now.ToString("yyyyMMddHHmmss")));
            var tempPath = basePath;
            int counter = 0;
            while (Directory.Exists(tempPath))
            {
                counter++;
                tempPath = $"{basePath}_{counter}";

                if (counter > 10_000)
                {
                    tempPath = Path.Combine(Path.Combine(tempRootPath, Guid.NewGuid().ToString()));
                    break;
                }
            }

            // The loop only exits on an existing folder through the GUID branch, so this delete
            // only clears a reused GUID folder.
            if (Directory.Exists(tempPath))
                Directory.Delete(tempPath, true);
            Directory.CreateDirectory(tempPath);
            // Entries are extracted by file name only, so folders inside the archive are flattened
            // into the temp root and a later entry with the same name overwrites an earlier one.
            if (!string.IsNullOrEmpty(updatePath))
            {
                using (var zipToOpen = new FileStream(updatePath, FileMode.Open))
                using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        using (var fs = entry.Open())
                        {
                            var destinationFile = Path.Combine(tempPath, entry.Name);
                            using (var file = File.Create(destinationFile))
                            {
                                await fs.CopyToAsync(file);
                            }
                        }
                    }
                }
            }
            // The updater executable is expected among the extracted files; if it is absent,
            // Process.Start throws and the catch below reports it.
            try
            {
                // The whole operation is recorded under the current-update-operation node; it is
                // saved only after the process id is added, and the catch removes the node again.
                Context.ConfigGeneral.SetString("current-update-operation/operation-id", operationId);
                Context.ConfigGeneral.SetString("current-update-operation/temp-folder", tempPath);
                Context.ConfigGeneral.SetString("current-update-operation/backup-folder", backupsPath);
                Context.ConfigGeneral.SetDate("current-update-operation/start-date", DateTime.Now);
                Context.ConfigGeneral.SetString("current-update-operation/initial-version", Context.Server.Version);

                await Context.OperationStarterService.LogInfo(operationId, "Starting " + WatchdocUpdater.ExecutableName + ".exe and storing backups locally at '" + backupsPath + "'... (Service may restart during this process)", ct);
                // Runs the updater with /quiet /force and a quoted /backup folder argument.
                var processStartInfo = new ProcessStartInfo(Path.Combine(tempPath, WatchdocUpdater.ExecutableName + ".exe"), "/quiet /force /backup \"" + backupsPath + "\"");
                var process = Process.Start(processStartInfo);
                Context.ConfigGeneral.SetInt("current-update-operation/process-id", process.Id);
                Config.Save();

                // Blocks this thread until the updater exits. The throw after it is unconditional,
                // so any exit, including code 0, goes to the failure path; there is no success log
                // in this method.
                process.WaitForExit();
                throw new InvalidOperationException("Process exited prematurely with code " + process.ExitCode);
            }
            catch (Exception ex)
            {
                Sioux.Error("Failed to apply the update locally", ex);

                // Removing the node and saving undoes the state recorded above, so the
                // configuration no longer shows an update in progress.
                Context.ConfigGeneral.RemoveNode("current-update-operation");
                Config.Save();
                await Context.OperationStarterService.LogFailure(operationId, "Failed to apply the update locally : " + ex.Message, ct);
            }
        }

        /// <summary>
        /// Downloads whatever the master has for this update into the local folder. When the folder
        /// exists with different hashes, force deletes and refetches only the file whose hash
        /// differs, and a null remote hash only deletes the local file. Without force the local
        /// copy is kept as is. Failures are logged, not thrown.
        /// </summary>
        public async Task GetUpdateFromMaster(string operationId, string updateId, string packageHash, string iniHash, bool force, string user, CancellationToken ct)
        {
            // A zero timeout makes this a try-lock: a concurrent call logs the running operation
            // and returns without touching the files.
            var lockAcquired = await _updateFromMasterLock.WaitAsync(0);
            if (!lockAcquired)
            {
                await Context.OperationStarterService.LogInfo(operationId, "A propagation operation is already underway. operationID = " + _currentOperationId, ct);
                return;
            }
            _currentOperationId = operationId;

            // Empty strings are normalised to null, as in CheckApplyUpdateLocally, so a remote "no
            // file" matches a local absent file.
            if (iniHash == string.Empty) iniHash = null;
            if (packageHash == string.Empty) packageHash = null;

            try
            {
                await Context.OperationStarterService.LogInfo(operationId, "Downloading update '" + updateId + "'...", ct);

                var updatePath = GetDirectory(updateId, user);
                if (Directory.Exists(updatePath))
                {
                    await Context.OperationStarterService.LogInfo(operationId, "Update directory for update '" + updateId + "' already exists.", ct);
                    var hashes = GetHashesStr(updateId);
                    if (hashes.packageHash == packageHash && hashes.iniHash == iniHash)
                    {
                        await Context.OperationStarterService.LogInfo(operationId, "Update '" + updateId + "' already exists and is the same.", ct);
                    }
                    else if (force)
                    {
                        // Local paths are read before any deletion, so both files can still be
                        // found here.
                        var pathes = GetPathes(updateId);
                        if (hashes.iniHash != iniHash)
                        {
                            await Context.OperationStarterService.LogInfo(operationId, "Updating local update. ini: local='" + hashes.iniHash + "'; remote='" + iniHash + "'", ct);
                            // The old .ini is deleted before the download because GetPathes
                            // refuses a folder that holds two .ini files, and the new one may have
                            // another name.
                            if (File.Exists(pathes.iniPath)) File.Delete(pathes.iniPath);
                            if (iniHash != null) await GetIniFromMaster(operationId, updateId, user, ct);
                        }
                        if (hashes.packageHash != packageHash)
                        {
                            await Context.OperationStarterService.LogInfo(operationId, "Updating local update. package: local='" + hashes.packageHash + "'; remote='" + packageHash + "'", ct);
                            if (File.Exists(pathes.packagePath)) File.Delete(pathes.packagePath);
                            // This branch passes CancellationToken.None, so ct cannot cancel the
                            // chunked package download started here.
                            if (packageHash != null) await GetPackageFromMaster(operationId, updateId, 0, MAX_SIZE, user, CancellationToken.None);
                        }
                    }
                    else
                    {
                        await Context.OperationStarterService.LogInfo(operationId, "Keeping local update (force = false)." +
                                                                                        "Package: local='" + hashes.packageHash + "'; remote= '" + packageHash + "' -- " +
                                                                                        "ini: local='" + hashes.iniHash + "'; remote='" + iniHash + "'", ct);
                    }
                }
                else
                {
                    // The folder is created up front so the first file write has a target; if both
                    // hashes are null it stays empty.
                    Directory.CreateDirectory(updatePath);

                    if (iniHash != null) await GetIniFromMaster(operationId, updateId, user, ct);
                    if (packageHash != null) await GetPackageFromMaster(operationId, updateId, 0, MAX_SIZE, user, ct);
                }
            }
            catch (Exception ex)
            {
                await Context.OperationStarterService.LogFailure(operationId, "An unexpected exception occured. Error was: '" + ex.Message + "'", ct);
            }
            finally
            {
                // The id is cleared before the lock is released so the next holder never sees a
                // stale value.
                _currentOperationId = string.Empty;
                _updateFromMasterLock.Release();
            }
        }

        /// <summary>
        /// Returns true when the caller should stop (the master has no .ini and the local one was
        /// handled) and false when the response carries content to verify. Throws if the response
        /// is null, has no id or names another update.
        /// </summary>
        private async Task<bool> CheckFileResponse(string operationId, string updateId, FileViewModel iniFile, CancellationToken ct)
        {
            if (iniFile == null) throw new InvalidOperationException("No content");
            if (iniFile.Id == null) throw new InvalidOperationException("Invalid response: ini file Id is missing.");
            if (iniFile.Id != updateId) throw new InvalidOperationException("Invalid response from: ini file Id = '" + iniFile.Id + "'. Expected: '" + updateId + "'");
            // A null checksum is what GetIni returns when the master has no .ini, and it is read
            // as an order to remove the local one.
            if (iniFile.CheckSum == null)
            {
                // GetPathes throws here if the local update folder does not exist.
                var pathes = GetPathes(updateId);
                if (pathes.iniPath != null)
                {
                    await Context.OperationStarterService.LogFailure(operationId, "Removing current .ini. This should have already been done before.", ct);
                    File.Delete(pathes.iniPath);
                    return true;
                }
                await Context.OperationStarterService.LogInfo(operationId, "Received order tu remove .ini but didnt have one in the first place.", ct);
                return true;
            }
            if (iniFile.Name == null) throw new InvalidOperationException("Could not download .ini file because no name were given. Missing property: 'Name')");
            if (iniFile.FileBytes == null) throw new InvalidOperationException("Could not download .ini file because no file content were given. Missing property: 'FileBytes')");
            return false;
        }
        /// <summary>
        /// Fetches the .ini in a single request and checks its MD5 against the checksum sent with
        /// it. A mismatch is retried once; a second mismatch throws. The retried response is
        /// checked again because it may be a removal order.
        /// </summary>
        private async Task GetIniFromMaster(string operationId, string updateId, string user, CancellationToken ct)
        {
            await Context.OperationStarterService.LogInfo(operationId, "Downloading .ini file...", ct);

            var url = GenerateGetIniFromMasterUri(operationId, updateId, user);
            var uri = GetMasterUri();

            FileViewModel iniFile;
            using (var client = Context.WmpsQueueService.CreateWebClient(uri, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT))
            {
                var query = await client.GetAsync(url, ct);
                iniFile = query.ResultAs<FileViewModel>();
            }

            var shouldReturn = await CheckFileResponse(operationId, updateId, iniFile, ct);
            if (shouldReturn) return;

            // Equals is case-sensitive, so the checksum must be lower-case hex as ComputeHashStr
            // produces, which GetIni on the master does.
            var hash = ComputeHashStr(iniFile.FileBytes);
            if (!(hash.Equals(iniFile.CheckSum)))
            {
                await Context.OperationStarterService.LogInfo(operationId, "Invalid Hash: Received:'" + hash + "'. Expected: '" + iniFile.CheckSum + "' Retrying...", ct);
                using (var client = Context.WmpsQueueService.CreateWebClient(GetMasterUri(), WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT))
                {
                    var query = await client.GetAsync(url, ct);
                    iniFile = query.ResultAs<FileViewModel>();
                }
            }

            shouldReturn = await CheckFileResponse(operationId, updateId, iniFile, ct);
            if (shouldReturn) return;

            hash = ComputeHashStr(iniFile.FileBytes);
            if (!(hash.Equals(iniFile.CheckSum)))
            {
                throw new InvalidOperationException("Invalid Hash: Received:'" + hash + "'. Expected: '" + iniFile.CheckSum + "'. Abort downloading .ini file " + iniFile.Id + ".");
            }

            var updatePath = GetDirectory(updateId, user);
            if (!Directory.Exists(updatePath))
                Directory.CreateDirectory(updatePath);

            // An existing file with the same name is replaced; one with another name must already
            // have been deleted, otherwise GetPathes later throws on two .ini files.
            var iniPath = GetFilePath(updateId, iniFile.Name, user);
            if (File.Exists(iniPath))
                File.Delete(iniPath);
            File.WriteAllBytes(iniPath, iniFile.FileBytes);
            await Context.OperationStarterService.LogInfo(operationId, "Successfully downloaded '" + iniFile.Name + "'", ct);
        }

        /// <summary>
        /// Master side of GetIniFromMaster. When there is no .ini, the response carries the id with
        /// null name, bytes and checksum, which CheckFileResponse treats as a removal order. The
        /// file is hashed and read in two separate passes.
        /// </summary>
        public async Task<FileViewModel> GetIni(string operationid, string updateId, string user, CancellationToken ct)
        {
            var iniPath = GetPathes(updateId).iniPath;
            if (iniPath == null) return new FileViewModel() { Id = updateId, Name = null, FileBytes = null, CheckSum = null };
            var iniHash = GetIniHash(updateId);
            if (iniHash == null) return new FileViewModel() { Id = updateId, Name = null, FileBytes = null, CheckSum = null };
            return new FileViewModel()
            {
                Id = updateId,
                Name = Path.GetFileName(iniPath),
                FileBytes = File.ReadAllBytes(iniPath),
                CheckSum = iniHash
            };
        }

        /// <summary>
        /// Master side of GetPackageFromMaster: returns up to maxSize bytes starting at offset. A
        /// missing package is reported as an empty last part with no file name. IsLast is true when
        /// the read reaches the end of the file, and only then is the whole-file hash computed and
        /// sent.
        /// </summary>
        public async Task<BigFileUploadViewModel> GetPackagePart(string operationId, string updateId, int offset, int maxSize, string user, CancellationToken ct)
        {
            var filePath = GetPathes(updateId).packagePath;
            if (filePath == null) return new BigFileUploadViewModel() { Id = updateId, UploadPart = null, Part = 0, Size = 0, IsLast = true, Directory = updateId, FileName = null, Hash = null, TotalSize = 0, TotalHash = null };

            var buffer = new byte[maxSize];
            Slice part;
            int count;
            bool isEndReached;
            long totalSize;
            using (var source = File.OpenRead(filePath))
            {
                // An offset past the end reads 0 bytes and leaves Position beyond Length, so
                // IsLast comes back false.
                source.Position = offset;
                count = await source.ReadAsync(buffer, 0, maxSize, ct);
                // With a 2.5 MiB file and a 1 MiB maxSize, the reads at 0 and 1 MiB fill the
                // buffer and send it whole; the read at 2 MiB returns 524,288 bytes, which are
                // sent as a Slice of that count. With an exact 2 MiB file the second read fills
                // the buffer and is also the last part.
                if (count < maxSize)
                    part = Slice.Copy(buffer, 0, count);
                else
                    part = Slice.Empty;
                isEndReached = source.Position == source.Length;
                totalSize = source.Length;
            }

            // Computing the whole-file MD5 only for the final part avoids rehashing the package
            // for every chunk.
            var totalHash = isEndReached ? ComputeHashStr(filePath) : null;

            return new BigFileUploadViewModel()
            {
                Id = updateId,
                UploadPart = part != Slice.Empty ? part.Array : buffer,
                Part = offset,
                Size = count,
                IsLast = isEndReached,
                Directory = updateId,
                FileName = Path.GetFileName(filePath),
                Hash = ComputeHashStr(part != Slice.Empty ? part.Array : buffer),
                TotalSize = totalSize,
                TotalHash = totalHash
            };
        }

        /// <summary>
        /// One X per full ten percent, then underscores up to ten cells: 37 gives three X, seven
        /// underscores and "(37%)". Values above 100 give more than ten X and no underscores.
        /// </summary>
        private string DrawProgressBar(int percent)
        {
            var tmp = percent / 10;

            var result = new StringBuilder("[");
            int i = 1;
            for (; i <= tmp; i++)
            {
                result.Append("X");
            }
            for (; i <= 10; i++)
            {
                result.Append("_");
            }

            result.Append($"] ({percent}%)");

            return result.ToString();
        }
        /// <summary>
        /// Downloads the package one chunk per call and recurses for the next chunk, so nesting
        /// depth equals the number of chunks. lastChance marks a retry: a retry that fails again
        /// throws, while a successful chunk calls the next one with lastChance back to false.
        /// </summary>
        private async Task GetPackageFromMaster(string operationId, string updateId, int offset, int maxSize, string user, CancellationToken ct, bool lastChance = false)
        {
            // The 0% bar is logged only when a download starts at the first byte.
            if (offset == 0)
            {
                await Context.OperationStarterService.LogInfo(operationId, "Package download: " + DrawProgressBar(0), ct);
            }

            BigFileUploadViewModel filePart;
            using (var client = Context.WmpsQueueService.CreateWebClient(GetMasterUri(), WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT, WEB_CLIENT_TIMEOUT))
            {
                var url = GenerateGetPackageFromMasterUri(operationId, updateId, offset, maxSize, user);
                var query = await client.GetAsync(url, ct);
                filePart = query.ResultAs<BigFileUploadViewModel>();
            }

            // A null response is retried once at the same offset.
            if (filePart == null)
            {
                if (lastChance)
                {
                    throw new InvalidOperationException("Received no data after multiple tries.");
                }
                await Context.OperationStarterService.LogFailure(operationId, "Received no data for update package '" + updateId + "' at offset " + offset + ". Retrying...", ct);
                await GetPackageFromMaster(operationId, updateId, offset, maxSize, user, ct, true);
                return;
            }

            // The local file name comes from the master's response and is checked by GetFilePath
            // against separators and "..".
            var fullPath = GetFilePath(updateId, filePart.FileName, user);
            var actualHash = ComputeHashStr(filePart.UploadPart);
            if (!File.Exists(fullPath))
            {
                // Without a local file only the chunk at offset 0 can be written, so a later chunk
                // restarts the whole download from the beginning.
                if (filePart.Part > 0)
                {
                    if (lastChance)
                    {
                        throw new InvalidOperationException("File doesnt exists, but we receive file at offset " + filePart.Part + " after multiple tries.");
                    }
                    await Context.OperationStarterService.LogFailure(operationId, "File doesnt exists, but we receive file at offset " + filePart.Part + ". Retrying...", ct);
                    await GetPackageFromMaster(operationId, updateId, 0, MAX_SIZE, user, ct, true);
                    return;
                }
                else if (filePart.Size != filePart.UploadPart.Length || actualHash != filePart.Hash)
                {
                    if (lastChance)
                    {
                        throw new InvalidOperationException("Received wrong Package part: Expected Size: " + filePart.Size + ", Actual: " + filePart.UploadPart.Length + ", Expected hash: " + filePart.Hash + ", Actual: " + actualHash + " after multiple tries.");
                    }
                    await Context.OperationStarterService.LogFailure(operationId, "Received wrong Package part: Expected Size: " + filePart.Size + ", Actual: " + filePart.UploadPart.Length + ", Expected hash: " + filePart.Hash + ", Actual: " + actualHash + ". Retrying...", ct);
                    await GetPackageFromMaster(operationId, updateId, 0, MAX_SIZE, user, ct, true);
                    return;
                }
                File.WriteAllBytes(fullPath, filePart.UploadPart);
            }
            else
            {
                // With a local file, a bad chunk is refetched at the same offset only if the file
                // length equals the chunk's offset; otherwise the file is deleted and the download
                // restarts at 0.
                if (filePart.Size != filePart.UploadPart.Length || actualHash != filePart.Hash)
                {
                    if (lastChance)
                    {
                        throw new InvalidOperationException("Received wrong Package part: Expected Size: " + filePart.Size + ", Actual: " + filePart.UploadPart.Length + ", Expected hash: " + filePart.Hash + ", Actual: " + actualHash + " after multiple tries.");
                    }
                    await Context.OperationStarterService.LogFailure(operationId, "Received wrong Package part: Expected Size: " + filePart.Size + ", Actual: " + filePart.UploadPart.Length + ", Expected hash: " + filePart.Hash + ", Actual: " + actualHash + ". Retrying...", ct);

                    if (filePart.Part == new FileInfo(fullPath).Length)
                    {
                        await Context.OperationStarterService.LogFailure(operationId, "Expected hash: " + filePart.Hash + ", Actual: " + actualHash + ". Retrying download from " + filePart.Part + "...", ct);
                        await GetPackageFromMaster(operationId, updateId, offset, maxSize, user, ct, true);
                    }
                    else
                    {
                        File.Delete(fullPath);
                        await GetPackageFromMaster(operationId, updateId, 0, MAX_SIZE, user, ct, true);
                    }
                    return;
                }
                // Exactly Size bytes are appended; a valid chunk is appended without comparing its
                // offset with the file length.
                using (var stream = new FileStream(fullPath, FileMode.Append))
                {
                    await stream.WriteAsync(filePart.UploadPart, 0, filePart.Size, ct);
                }
            }

            if (!filePart.IsLast)
            {
                // Progress uses the chunk's starting offset and is logged when it lands on a new
                // multiple of ten. With a 20 MiB total and 1 MiB chunks, the chunk at 2 MiB gives
                // 10% against 5% for the one before, so the 10% bar is logged.
                if (filePart.TotalSize != 0)
                {
                    var percent = (int)(100.0 * (filePart.Part / (double)filePart.TotalSize));
                    var percentLast = (int)(100.0 * ((filePart.Part - maxSize) / (double)filePart.TotalSize));
                    if (percentLast != percent && percent % 10 == 0)
                    {
                        await Context.OperationStarterService.LogInfo(operationId, "Package download: " + DrawProgressBar(percent), ct);
                    }
                }
                // Every part except the last must be exactly maxSize, which keeps the next offset
                // equal to offset plus maxSize.
                if (filePart.Size != maxSize) throw new InvalidOperationException("File part is not the last part, yet server does not give max size Size: " + filePart.Size + ", expected: " + maxSize);
                // Later chunks use CancellationToken.None and always request MAX_SIZE, whatever
                // maxSize was passed.
                await GetPackageFromMaster(operationId, updateId, offset + filePart.Size, MAX_SIZE, user, CancellationToken.None);
            }
            else
            {
                // At the end the whole file must match the master's TotalHash and then pass the
                // verifier; any failure deletes the file and returns without throwing, leaving
                // later hash checks to detect it.
                if (string.IsNullOrEmpty(filePart.TotalHash))
                {
                    await Context.OperationStarterService.LogFailure(operationId, "Package file downloaded but no checksum received. Could not validate download. Removing file.", ct);
                    File.Delete(fullPath);
                    return;
                }

                var localTotalHash = ComputeHashStr(fullPath);
                if (localTotalHash != filePart.TotalHash)
                {
                    await Context.OperationStarterService.LogFailure(operationId, "Unexpected checksum after downloading package. Expected (Remote): '" + filePart.TotalHash + "' but was (local): '" + localTotalHash + "'. Removing package.", ct);
                    File.Delete(fullPath);
                    return;
                }

                if (!IsSecure(fullPath))
                {
                    await Context.OperationStarterService.LogFailure(operationId, "Security check failed. Removing package.", ct);
                    File.Delete(fullPath);
                    return;
                }

                await Context.OperationStarterService.LogInfo(operationId, "Package download: " + DrawProgressBar(100) + " [Local('" + localTotalHash + "')] = [Remote('" + filePart.TotalHash + "')]", ct);
            }
        }

        /// <summary>
        /// Hashes are recomputed from disk on every call; nothing is cached between calls.
        /// </summary>
        private (string packageHash, string iniHash) GetHashesStr(string updateId)
        {
            return ComputeHashesStr(updateId);
        }
        private (string packageHash, string iniHash) ComputeHashesStr(string updateId)
        {
            var pathes = GetPathes(updateId);
            // A null entry means that kind of file is absent, so comparisons treat a missing file
            // on both sides as equal.
            return (packageHash: pathes.packagePath != null ? ComputeHashStr(pathes.packagePath) : null, iniHash: pathes.iniPath != null ? ComputeHashStr(pathes.iniPath) : null);
        }
        private string GetPackageHash(string updateId)
        {
            var pathes = GetPathes(updateId);
            if (pathes.packagePath == null) return null;
            return ComputeHashStr(pathes.packagePath);
        }
        private string GetIniHash(string updateId)
        {
            var pathes = GetPathes(updateId);
            if (pathes.iniPath == null) return null;
            return ComputeHashStr(pathes.iniPath);
        }
        /// <summary>
        /// Lower-case hex of the MD5 without dashes, 32 characters: bytes 0xAB 0x01 become "AB-01"
        /// and then "ab01".
        /// </summary>
        private string ComputeHashStr(byte[] bytes)
        {
            return BitConverter.ToString(ComputeHash(bytes)).Replace("-", "").ToLower();
        }
        private string ComputeHashStr(string path)
        {
            return BitConverter.ToString(ComputeHash(path)).Replace("-", "").ToLower();
        }
        private byte[] ComputeHash(string path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return md5.ComputeHash(stream);
            }
        }
        private byte[] ComputeHash(byte[] bytes)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return md5.ComputeHash(bytes);
            }
        }

        /// <summary>
        /// Rejects ids containing "..", "/" or "\", then scans only the top level of the folder. At
        /// most one .zip and one .ini may be present (extensions matched case-insensitively), other
        /// files are ignored, and an absent kind is null. Directory.EnumerateFiles throws when the
        /// folder does not exist.
        /// </summary>
        private (string packagePath, string iniPath) GetPathes(string updateId)
        {
            Contract.NotNull(updateId, nameof(updateId));
            if (updateId.Contains("..") || updateId.Contains("/") || updateId.Contains("\\"))
            {
                if (Sioux.IsWarning) Sioux.Warning("Invalid update containing '" + updateId + "'. Potential malicious intent detected.");
                throw new InvalidOperationException("Update disabled.");
            }
            var path = Path.Combine(StorragePath, updateId);
            var files = Directory.EnumerateFiles(path);
            string packagePath = null;
            string iniPath = null;
            foreach (var file in files)
            {
                if (file.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (packagePath != null)
                    {
                        if (Sioux.IsWarning) Sioux.Warning("Invalid update '" + updateId + "' with more than one potential update package. Potential malicious intent detected.");
                        throw new InvalidOperationException("Invalid update directory containing more than one potential update package.");
                    }
                    packagePath = file;
                }
                if (file.EndsWith(".ini", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (iniPath != null)
                    {
                        if (Sioux.IsWarning) Sioux.Warning("Invalid update '" + updateId + "' with more than one potential .ini file. Potential malicious intent detected.");
                        throw new InvalidOperationException("Invalid update directory containing more than one potential .ini file.");
                    }
                    iniPath = file;
                }
            }
            return (packagePath, iniPath);
        }

        /// <summary>
        /// Same separator and ".." rule as GetPathes, but throws ArgumentException naming the user
        /// instead of logging a warning.
        /// </summary>
        private string GetDirectory(string updateId, string user)
        {
            if (IsPathPartDangerous(updateId)) throw new ArgumentException("updateId = '" + updateId + "'. User: '" + user + "'");
            return Path.Combine(StorragePath, updateId);
        }
        private string GetFilePath(string updateId, string fileName, string user)
        {
            if (IsPathPartDangerous(fileName)) throw new ArgumentException("file name = '" + fileName + "'. User: '" + user + "'");
            return Path.Combine(GetDirectory(updateId, user), fileName);
        }
        /// <summary>
        /// A plain substring test, so a name like "a..b" is rejected as well as real parent
        /// references.
        /// </summary>
        private bool IsPathPartDangerous(string pathPart)
        {
            return pathPart.Contains("..") || pathPart.Contains("/") || pathPart.Contains("\\");
        }
        /// <summary>
        /// A package passes only when the verifier reports it both valid and signed.
        /// </summary>
        private bool IsSecure(string path)
        {
            var result = UpdateVerifier.CheckUpdate(path);
            return result.IsValid && result.IsSigned;
        }
        private bool IsSecure(byte[] package)
        {
            return true;
        }

        /// <summary>
        /// Only a member server that is not itself master and knows at least one master can
        /// download; the first master in the list is used. Scheme, host and port are kept, and any
        /// text "dummy" in that string is replaced with "https".
        /// </summary>
        private string GetMasterUri()
        {
            var member = Context.Server as MemberServer;
            if (member == null) throw new InvalidOperationException("Trying to get master URI but this server is single.");
            if (member.IsDomainMaster) throw new InvalidOperationException("Trying to get master uri but this server is already the master");
            if (member.DomainController.Masters.Count == 0) throw new InvalidOperationException("Trying to get master uri but No master found on domain.");

            return member.DomainController.Masters[0].Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped).Replace("dummy", "https");
        }

        /// <summary>
        /// Each URL names a command under /api/2.0/pnp and carries its arguments as the properties
        /// of an anonymous object.
        /// </summary>
        private string GeneratePropagateUpdateUrl(Guid operationId, string updateId, string packageHash, string iniHash, string user)
        {
            return UrlUtility.GenerateUrl("/api/2.0/pnp", "propagate-update-command", new { OperationID = operationId, UpdateID = updateId, PackageHash = packageHash, IniHash = iniHash, User = user });
        }
        private string GenerateApplyUpdateUrl(Guid operationId, string updateId, string packageHash, string iniHash, string user)
        {
            return UrlUtility.GenerateUrl("/api/2.0/pnp", "apply-update-command", new { OperationID = operationId, UpdateID = updateId, PackageHash = packageHash, IniHash = iniHash, User = user });
        }
        private string GenerateGetIniFromMasterUri(string operationId, string updateId, string user)
        {
            return UrlUtility.GenerateUrl("/api/2.0/pnp", "get-update-ini", new { OperationID = operationId, UpdateID = updateId, User = user });
        }
        /// <summary>
        /// Offset and MaxSize select the chunk that GetPackagePart returns on the master.
        /// </summary>
        private string GenerateGetPackageFromMasterUri(string operationId, string updateId, int offset, int maxSize, string user)
        {
            return UrlUtility.GenerateUrl("/api/2.0/pnp", "get-update-package", new { OperationID = operationId, UpdateID = updateId, Offset = offset, MaxSize = maxSize, User = user });
        }
    }
}
