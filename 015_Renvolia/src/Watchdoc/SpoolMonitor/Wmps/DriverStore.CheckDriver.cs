/*
 * Validates an uploaded driver package and records printer-model updates. CheckDriverAsync unpacks
 * the zip bytes into a fresh temp folder. It builds the driver list from the override catalog when
 * that catalog yields results, and otherwise from every other catalog. It then picks one driver,
 * deletes the folder, and returns the list, the pick and any problem messages.
 * UpdatePrinterModelAsync first registers an operation through the Watchdoc operation service,
 * then launches the master command under the same action id and returns that id.
 */
using System;
using OperationType = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const.OperationType;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Compression;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
    public partial class DriverStore : IDriverStore, IDisposable
    {
        /// <summary>
        /// Drivers is never null on return, while driverName is null when no driver qualified.
        /// Problems collects cleanup failures and the empty-package message instead of throwing,
        /// but unzip and enumeration errors still propagate.
        /// </summary>
        public async Task<(List<InfInfosDriverName> Drivers, InfInfosDriverName driverName, List<string> Problems)> CheckDriverAsync(byte[] package, string user, CancellationToken ct)
        {
            Contract.NotNull(package, "package");
            ct.ThrowIfCancellationRequested();
            List<InfInfosDriverName> drivers = null;
            var problems = new List<string>();
            InfInfosDriverName foundDriver = null;
            var foundDriverCertified = false;

            // One id per call, used in every log line and every ProcessCatFile call, so the steps
            // of one check can be correlated.
            var driverActionId = Guid.NewGuid().ToString();
            // A random folder name keeps concurrent checks from unpacking into each other's files.
            // The zip goes into the drv subfolder, and the parent is what gets deleted.
            var tempDirectory = Path.Combine(Path.GetTempPath(), $"tmp{Guid.NewGuid()}");
            var pathToZip = Path.Combine(tempDirectory, "drv");
            Directory.CreateDirectory(pathToZip);

            if (Sioux.IsInfo) Sioux.Info($"Checking driver[{driverActionId}], path to unzip: {pathToZip}");
            using (var msDriverPackage = new MemoryStream(package))
            {
                ZipHelpers.Unzip(msDriverPackage, pathToZip);
            }

            var catFiles = Directory.EnumerateFiles(pathToZip, "*.cat", SearchOption.AllDirectories)
                .ToList();
            // The override catalog takes precedence. When it is present and yields at least one
            // driver, the other catalogs are never processed.
            var catOverrideFilePath = catFiles.FirstOrDefault(c => c.EndsWith(CAT_OVERRIDE_FILENAME, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(catOverrideFilePath))
            {
                drivers = ProcessCatFile(driverActionId, catOverrideFilePath, pathToZip);
            }

            // Fallback when there is no override or it produced nothing: every other catalog is
            // processed, and their drivers are concatenated with null results skipped.
            if (drivers == null || drivers.Count == 0)
            {
                drivers = new List<InfInfosDriverName>();
                foreach (var catFilePath in catFiles)
                {
                    if (catFilePath?.EndsWith(CAT_OVERRIDE_FILENAME) == true) continue;
                    var processedDrivers = ProcessCatFile(driverActionId, catFilePath, pathToZip);
                    if (processedDrivers != null) drivers.AddRange(processedDrivers);
                }
            }

            if (drivers != null)
            {
                // The first driver with IsBase64OS is taken even if it is not universal, and the
                // pick is then marked certified. Otherwise only universal drivers compete: a newer
                // version wins only while the pick is uncertified, and an equal version wins when
                // it has IsBase64OS. Example: A (universal 1.0), then B (universal 2.0), then C
                // (not universal, IsBase64OS). A is picked, B replaces it since 2.0 > 1.0, and C
                // replaces B and locks the pick against newer versions.
                foreach (var driver in drivers)
                {
                    var isUniversal = IsUniversalDriver(driver.DriverName);
                    var isBase64Os = this.IsBase64OS(driver);
                    if (isBase64Os && !foundDriverCertified)
                    {
                        foundDriver = driver;
                        foundDriverCertified = true;
                        continue;
                    }
                    if (!isUniversal) continue;
                    if (foundDriver == null)
                    {
                        foundDriver = driver;
                        foundDriverCertified = isBase64Os;
                        continue;
                    }
                    // If either version string does not parse, a warning is logged and the current
                    // pick stays.
                    try
                    {
                        var foundDriverCoul = new Version(foundDriver.Version);
                        var driverCoul = new Version(driver.Version);
                        if (foundDriverCoul < driverCoul && !foundDriverCertified)
                        {
                            foundDriver = driver;
                            foundDriverCertified = isBase64Os;
                        }
                        else if (foundDriverCoul == driverCoul && isBase64Os)
                        {
                            foundDriver = driver;
                            foundDriverCertified = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Sioux.IsWarning) Sioux.Warning($"An unexpected exception occured while comparing versions '{foundDriver.Version}' and '{driver.Version}'. Error was: '{ex.Message}'");
                    }
                }
            }
            
            // The temp tree is removed before returning; a failure here becomes a problem entry
            // rather than an exception.
            try
            {
                Directory.Delete(tempDirectory, true);
            }
            catch (Exception ex)
            {
                if (Sioux.IsWarning) Sioux.Warning($"An error occured while trying to delete directory '{tempDirectory}'. Error was: '{ex.Message}'");
                problems.Add($"An error occured while trying to delete '{tempDirectory}'. Error was: '{ex.Message}'");
            }
            
            // Only an empty list is reported. A non-empty list where no driver qualified returns a
            // null driverName with no problem added.
            if (drivers == null || drivers.Count == 0)
            {
                problems.Add("No certified .inf file found. Make sure to only upload signed Driver package archive.");
                if (Sioux.IsWarning) Sioux.Warning($"No certified .inf file found. Make sure to only upload signed Driver package archive. User: '{user}'");
            }

            return (Drivers: drivers, driverName: foundDriver, Problems: problems);
        }

        public async Task<Guid> UpdatePrinterModelAsync(string user, string id, ModelConfig printerModel, CancellationToken ct)
        {
            Contract.NotNull(printerModel, "printerModel");
            Contract.NotNullOrWhiteSpace(id, "id");
            ct.ThrowIfCancellationRequested();
            var actionId = Guid.NewGuid();
            // The user is stored with a trailing semicolon, both targets are "all", and the
            // message embeds the first config id, or nothing when Configs is empty.
            await this.Watchdoc.WmpsOperationService.CreateOperationAsync(
                actionId,
                (int)OperationType.UpdatePrinterModel,
                ct,
                user + ";",
                null,
                null,
                "all",
                "all",
                $"Master server received Update Printer Model (id: '{id}'; Friendly name: '{printerModel.Name}'; Technical Printer Model Name: '{printerModel.ModelName}' targetting Driver '{printerModel.DriverName}' in version '{printerModel.DriverVersion}' with default configuration '{printerModel.Configs.FirstOrDefault()?.Id}'");
            // Not awaited, so the action id is returned without waiting for the command; the
            // operation record already exists at this point.
            FireAndForgetUpdatePrinterModelMasterCommand(actionId, id, printerModel);
            return actionId;
        }
    }

}
