/*
 * Holds the async steps of creating a print queue on this server and in Watchdoc. ApplyDat copies
 * a model's config.dat into a per-call temp folder and runs printui.exe on it. CheckPrinter
 * verifies the installed printer and may print a test page. InstallQueueInWatchdoc and
 * LightModifyQueueInWatchdoc declare or change the queue and relay the service's messages. Every
 * step reports through SendFeedback and SendProgressFeedback with the operation id and the
 * caller's feedbackCounter. UpdateQueue runs a delete operation and then a create operation,
 * awaiting each, and GetUpdatePrinterViewModelOnOtherServer fetches a printer view model from
 * another server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Telemetry.Models;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
    public partial class QueueInstallerService
    {

        /// <summary>
        /// Reports the outcome as an "ApplyConfig" progress item. A missing model id yields a
        /// failed item and a normal return. An already existing GUID folder yields a failed item
        /// and an exception. A printui failure yields a failed item but no exception, and execution
        /// continues to cleanup.
        /// </summary>
        private async Task ApplyDat(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
        {
            await SendFeedback("Applying config file... of type pnp util (.dat)", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
            // The null-conditional covers both a null ModelDescription and a null Id. Either way
            // nothing is created on disk, and the method returns rather than throws, so the step
            // is marked failed without aborting the caller.
            if(createQueueParameters.Driver.ModelDescription?.Id == null)
            {
                await SendProgressFeedback(
                    new ProgressDetailsKvp
                    {
                        Key = "ApplyConfig",
                        Advancement = ItemProgress.Failed,
                        Value = $"Config dat",
                        Reason = $"Could not find the Config file to apply. (ModelDescription Id is null.)"
                    }
                    , 0, createQueueParameters.OperationId, feedbackCounter, ct);
                await SendFeedback($"No config file to apply. Model Description: (Id(of config.dat)= null);PackageId='{createQueueParameters.Driver.ModelDescription?.PackageId}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                return;
            }

            await SendFeedback("Looking for temporary folder to store config file... Looking for Config parameter driver-store-path...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

            var basePath = GetDriverStorePath();
            // A fresh GUID per call gives each run its own folder name under ".reserved". Two
            // calls therefore never write to the same config.dat path unless the GUIDs collide,
            // which the check below handles.
            var id = Guid.NewGuid().ToString();

            // Directory.CreateDirectory creates any missing parents too, so only the shared
            // ".reserved" folder needs this existence check; it is created on first use and reused
            // afterwards.
            basePath = Path.Combine(basePath, ".reserved");
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            basePath = Path.Combine(basePath, id);
            // A GUID folder that already exists is treated as unexpected. The step reports failure
            // and throws before creating or touching anything, so a folder that belongs to another
            // run is left alone.
            if(Directory.Exists(basePath)) 
            {
                await SendProgressFeedback(
                    new ProgressDetailsKvp
                    {
                        Key = "ApplyConfig",
                        Advancement = ItemProgress.Failed,
                        Value = $"{createQueueParameters.Driver.ModelDescription.Id} (Config .dat)",
                        Reason = $"Unexpected error while preparing target directory to apply .dat config: The directory '{basePath}' already exists."
                    }
                    , 0, createQueueParameters.OperationId, feedbackCounter, ct);
                throw new InvalidOperationException($"Unexpected error while preparing target directory to apply .dat config: The directory '{basePath}' already exists.");
            }

            Directory.CreateDirectory(basePath);
            await SendFeedback($"Temporary folder to store config file set to '{basePath}'. Asking driver store for config file with id '{createQueueParameters.Driver.ModelDescription.Id}'...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

            var tempFile = Path.Combine(basePath, "config.dat");
            // The driver store is asked for the model's "config_dat" file. The stream is rewound
            // to offset 0 before copying, so the whole file is written even if the returned stream
            // was not positioned at its start. Both using blocks close the handles before
            // printui.exe opens the file.
            using (var configStream = Watchdoc.DriverStore.GetModelFile(createQueueParameters.Driver.ModelDescription.Id, "config_dat"))
            using (var fileStream = File.Create(tempFile))
            {
                configStream.Seek(0, SeekOrigin.Begin);
                await configStream.CopyToAsync(fileStream);
            }

            // Both CliWrap pipes fill these buffers. After the run, their contents decide success
            // and are forwarded as feedback, stdout as information and stderr as error.
            var stdOutBuffer = new StringBuilder();
            var stdErrBuffer = new StringBuilder();
            // Falls back to ModelName when Printer.PrinterName is null, so printui always gets a
            // name argument.
            var printerName = createQueueParameters.Printer.PrinterName ?? createQueueParameters.ModelName;
            bool isSuccess;
            string error;
            try
            { 
                // /Sr with /n and /a asks printui to restore the settings stored in tempFile onto
                // the named printer. The trailing d, g and r are the option flags for that restore
                // and must follow the other arguments. The cancellation token is passed to
                // ExecuteAsync.
                await Cli.Wrap("printui.exe")
                .WithArguments(args => args
                    .Add("/G")
                    .Add("w")
                    .Add("/Sr")
                    .Add("/n")
                    .Add(printerName)
                    .Add("/a")
                    .Add(tempFile)
                    .Add("d")
                    .Add("g")
                    .Add("r")
                )
                .WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdOutBuffer))
                .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stdErrBuffer))
                .ExecuteAsync(ct);
                
                // Success is judged only by stderr being empty. For example, a run that writes
                // text to stdout and nothing to stderr gives isSuccess true and error null, and
                // that text is still forwarded as information below.
                isSuccess = stdErrBuffer.Length == 0;
                error = isSuccess ? null : stdErrBuffer.ToString();

                if (stdOutBuffer.Length > 0)
                {
                    await SendFeedback($"{stdOutBuffer}", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                }

                if(stdErrBuffer.Length > 0)
                {
                    await SendFeedback($"{stdErrBuffer}", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
                }
            }
            catch(Exception e)
            {
                // Any exception is turned into a failed result instead of being rethrown. This
                // includes the exception CliWrap's default validation raises for a non-zero exit
                // code. Execution therefore still reaches the progress report and the cleanup.
                error = e.Message;
                isSuccess = false;
                await SendFeedback($"{e.Message}", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
            }
            

            // This is the single final progress item for a run that reached printui. Reason
            // carries the stderr text or the exception message on failure and is null on success.
            await SendProgressFeedback(
                    new ProgressDetailsKvp
                    {
                        Key = "ApplyConfig",
                        Advancement = isSuccess ? ItemProgress.Success : ItemProgress.Failed,
                        Value = $"{createQueueParameters.Driver.ModelDescription.Id} (Config .dat)",
                        Reason = error
                    }
                    , 0, createQueueParameters.OperationId, feedbackCounter, ct);

            await SendFeedback($"Cleaning up temp directory and file '{tempFile}'... ", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

            // The file is deleted first because Directory.Delete without the recursive flag only
            // removes an empty directory.
            File.Delete(tempFile);
            Directory.Delete(basePath);

            await SendFeedback("Successfully removed temp directory and file.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
        }

        /// <summary>
        /// A missing printer is the only case that throws: it reports a failed "CreateCheck" item
        /// first. Port and driver mismatches are reported as errors, and a differing print
        /// processor only as information; none of these stop the method. Once the printer exists,
        /// the method always ends with a "CreateCheck" success item.
        /// </summary>
        private async Task CheckPrinter(CreateQueueParams createQueueParameters, string queueId, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
        {
            // The lookup uses Printer.PrinterName only, without the ModelName fallback that
            // ApplyDat uses.
            var printer = WinApi.GetPrinter(createQueueParameters.Printer.PrinterName);
            if (printer == null)
            {
                await SendProgressFeedback(
                    new ProgressDetailsKvp
                    {
                        Key = "CreateCheck",
                        Advancement = ItemProgress.Failed,
                        Value = $"{createQueueParameters.Printer.PrinterName}",
                        Reason = $"No printer installed with name {createQueueParameters.Printer.PrinterName}"
                    }
                    , 0, createQueueParameters.OperationId, feedbackCounter, ct);

                throw new InvalidOperationException($"Check Printer: No printer installed with name {createQueueParameters.Printer.PrinterName}");
            }

            await SendFeedback($"Check printer: A printer with name '{createQueueParameters.Printer.PrinterName}' has been created successfully.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

            // The comparison is ordinal and case-insensitive, so "PORT1" and "port1" match. A
            // mismatch is logged as an error but does not change the final progress item.
            if (!String.Equals(printer.PortName, createQueueParameters.Printer.PortName, StringComparison.OrdinalIgnoreCase))
            {
                await SendFeedback($"Check printer: Port name missmatch. Target: '{createQueueParameters.Printer.PortName}' but is in fact: '{printer.PortName}'", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
            }

            if (!String.Equals(printer.PrintProcessor, createQueueParameters.Printer.PrintProcessor, StringComparison.OrdinalIgnoreCase))
            {
                await SendFeedback($"Check printer: Print processor is: '{printer.PrintProcessor}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
            }

            // The driver name check is skipped for light queue modifications. Only full creations
            // compare the installed driver with ModelInfos.DriverName.
            if (!createQueueParameters.IsLightQueueModification && !string.Equals(printer.DriverName, createQueueParameters.Driver.ModelInfos.DriverName, StringComparison.OrdinalIgnoreCase))
            {
                await SendFeedback($"Check printer: Driver name missmatch. Target: '{createQueueParameters.Driver.ModelInfos.DriverName}' but is in fact: '{printer.DriverName}'", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
            }

            // The try covers only the test page step. A failure while printing is reported as an
            // error and swallowed, so the success item below is still sent.
            try
            {
                switch (createQueueParameters.PrintTestPageMode)
                {
                    case PrintTestPageMode.None:
                        await SendFeedback($"Print Test Page mode configured to NOT print a test page.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                        break;
                    case PrintTestPageMode.TestPage:
                        await SendFeedback("Printing test page...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                        WinApi.PrintTestPage(createQueueParameters.Printer.PrinterName);
                        await SendFeedback("Print test page command sent successfully.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                        break;
                    // queueId is used only in this message. This mode sends an error feedback and
                    // prints nothing.
                    case PrintTestPageMode.QrCodePage:
                        await SendFeedback($"Printing QR Code page correponsing to Watchdoc queue id '{queueId}'...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                        await SendFeedback($"Error: Print QR Code is not implemented.", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
                        break;
                    // An unrecognised mode value, such as a cast integer outside the enum, is
                    // reported and skipped without throwing.
                    default:
                        await SendFeedback($"Error: Unknown Print Test page mode: '{createQueueParameters.PrintTestPageMode}'. Skipping this part.", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
                        break;
                }
            }
            catch (Exception ex)
            {
                await SendFeedback($"Check printer: An error occured while trying to print a test page. Error was: '{ex.Message}'", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
            }

            // Sent without a Reason, even when mismatches or a test page error were reported
            // above. Those show up only in the feedback lines.
            await SendProgressFeedback(
            new ProgressDetailsKvp
            {
                Key = "CreateCheck",
                Advancement = ItemProgress.Success,
                Value = $"{createQueueParameters.Printer.PrinterName}",
            }
            , 0, createQueueParameters.OperationId, feedbackCounter, ct);
        }

        /// <summary>
        /// Passes the printer, model and device fields to DeclareQueueInWatchdocService.CreateQueue
        /// and relays every returned message before checking the result. It returns the new
        /// Watchdoc queue id, or throws when none was produced.
        /// </summary>
        private async Task<string> InstallQueueInWatchdoc(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
        {
            await SendFeedback($"Creating queue '{createQueueParameters.Printer.PrinterName}' in Watchdoc...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
            // Virtual printers are declared with a null FQDN. The tenth argument is always passed
            // as false here.
            var (queueId, parseResultInformation) = await DeclareQueueInWatchdocService.CreateQueue(
                createQueueParameters.Printer.Id,
                createQueueParameters.Printer.PrinterName,
                createQueueParameters.Printer.Protocol,
                createQueueParameters.Printer.LprName,
                createQueueParameters.Printer.DataType,
                createQueueParameters.Printer.ClientSideRendering,
                createQueueParameters.Printer.Group,
                createQueueParameters.Printer.Pool,
                createQueueParameters.Printer.IsPublished,
                false,
                createQueueParameters.Printer.Tags,
                createQueueParameters.Printer.IsVirtual ? null : createQueueParameters.Printer.Fqdn,
                createQueueParameters.Printer.InstanceType,
                createQueueParameters.Printer.WesId,
                createQueueParameters.Printer.DisableWesPush,
                createQueueParameters.Printer.WesNeedsConfig,
                createQueueParameters.Printer.Location,
                createQueueParameters.ModelName,
                createQueueParameters.Vendor,
                createQueueParameters.MacAddress,
                createQueueParameters.SerialNumber
                );

            // A null message list is tolerated, and null or empty entries within it are skipped.
            if (parseResultInformation != null)
            {
                foreach (var information in parseResultInformation)
                {
                    if (!String.IsNullOrEmpty(information))
                    {
                        // The match is ordinal and case-sensitive, so only lines beginning exactly
                        // with "Progress:" are parsed. For example, "Progress:{...}" minus its
                        // first 9 characters, the length of "Progress:", leaves "{...}", which is
                        // parsed as JSON and converted to a ProgressDetailsKvp.
                        if (information.StartsWith("Progress:", StringComparison.Ordinal))
                        {
                            await SendProgressFeedback(CrystalJson.Parse(information.Substring(9)).As<ProgressDetailsKvp>(), 0, createQueueParameters.OperationId, feedbackCounter, ct);
                        }
                        else
                        {
                            await SendFeedback($"{information}", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                        }
                    }
                }
            }

            // Messages are relayed before this check, so the service's explanation of a failure
            // reaches the feedback channel before the exception is thrown.
            if (queueId == null)
                throw new Exception("Failed to declare queue in Watchdoc");

            await SendFeedback($"Successfully created queue '{createQueueParameters.Printer.PrinterName}' in Watchdoc. Id: '{queueId}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

            return queueId;
        }


        /// <summary>
        /// Mirrors InstallQueueInWatchdoc, including the "Progress:" relay and the throw on a null
        /// id. The call goes to LightModifyQueue, which receives the modification kind and its
        /// values plus the fields it needs to place the queue, and the FQDN is passed whatever
        /// IsVirtual is.
        /// </summary>
        private async Task<string> LightModifyQueueInWatchdoc(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
        {
            await SendFeedback($"Light modifying queue '{createQueueParameters.Printer.PrinterName}' in Watchdoc...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
            var (queueId, parseResultInformation) = await DeclareQueueInWatchdocService.LightModifyQueue(
                createQueueParameters.Printer.Id,
                createQueueParameters.LightQueueModification,
                createQueueParameters.LightQueueModificationValues,
                createQueueParameters.Printer.IsVirtual,
                createQueueParameters.Printer.LprName,
                createQueueParameters.Printer.Fqdn,
                createQueueParameters.Printer.InstanceType,
                createQueueParameters.Printer.WesNeedsConfig,
                createQueueParameters.Printer.DisableWesPush
            );

            if (parseResultInformation != null)
            {
                foreach (var information in parseResultInformation)
                {
                    if (!String.IsNullOrEmpty(information))
                    {
                        if (information.StartsWith("Progress:", StringComparison.Ordinal))
                        {
                            await SendProgressFeedback(CrystalJson.Parse(information.Substring(9)).As<ProgressDetailsKvp>(), 0, createQueueParameters.OperationId, feedbackCounter, ct);
                        }
                        else
                        {
                            await SendFeedback($"{information}", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
                        }
                    }
                }
            }

            if (queueId == null)
                throw new Exception("Failed to declare queue in Watchdoc");

            await SendFeedback($"Successfully created queue '{createQueueParameters.Printer.PrinterName}' in Watchdoc. Id: '{queueId}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

            return queueId;
        }

        /// <summary>
        /// Runs as delete then create. The new queue is only attempted once the old one's delete
        /// operation reports success. Either failure finishes the parent operation with the
        /// failing status.
        /// </summary>
        public async Task UpdateQueue(CreateQueueParams createQueueParams, string id, string originServerId, int mode, string user, CancellationToken ct)
        {
            // The parent operation is set to running at the processing step before anything else.
            // A light modification therefore leaves the parent in that state when it returns.
            await Watchdoc.WmpsOperationService.UpdateOperationAsync(
                createQueueParams.OperationId,
                Const.STEP_PROC,
                Const.STATUS_OP_RUNNING,
                ct);

            // Light modifications return here, with no delete or recreate after the running
            // update.
            if(createQueueParams.IsLightQueueModification)
            {
                return;
            }

            // The mode is used only to label log entries: Const.OP_ADD_UNIT gives "UpdateQueue"
            // and any other value gives "TransfertQueue".
            await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, @$"Starting operation... Removing queue '{id}' on server '{originServerId}' and then create queue '{createQueueParams.Printer.PrinterName}' on server '{createQueueParams.Server.Id}'...", mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue", (int)MessageType.Information, ct);

            // DeleteQueueMasterCommand returns the id of the spawned delete operation.
            // AwaitForOperation waits on that child under the parent's id and returns its final
            // status.
            var deleteOperation = await DeleteQueueMasterCommand(id, originServerId, user, ct);
            await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Step 1: Removing queue '{id}' on server '{originServerId}' following operation '{deleteOperation}'", mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue", (int)MessageType.Information, ct);
            var operationStatus = await Watchdoc.WmpsOperationService.AwaitForOperation(createQueueParams.OperationId, deleteOperation, ct);

            // Any status other than success ends the update here, with the parent completed and
            // carrying the delete's status. No create operation is registered in that case.
            if (operationStatus != Const.STATUS_OP_SUCCESS)
            {
                await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Failed to remove queue '{id}' on server '{originServerId}'  following operation '{deleteOperation}'. (Error Status:{operationStatus})", mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue", (int)MessageType.Error, ct);
                await Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParams.OperationId, (int)OperationStep.Completed, operationStatus, ct);
                return;
            }

            await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Successfully removed queue '{id}' on server '{originServerId}'  following operation '{deleteOperation}'", mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue", (int)MessageType.Information, ct);
            // The parent moves to the post-processing step with the delete's success status before
            // the create phase starts.
            await Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParams.OperationId, Const.STEP_POST_PROC, operationStatus, ct);

            // The create operation's id is chosen here so that the operation can be registered,
            // with "user;id" as its tag and a message linking it to the parent, before the create
            // command runs under that id.
            var createQueueOperation = Guid.NewGuid();

            await Watchdoc.WmpsOperationService.CreateOperationAsync(
                createQueueOperation, 
                Const.OP_ADD_UNIT,
                ct, 
                $"{user};{id}",
                serverId: createQueueParams.Server.Id,
                serverFqdn: createQueueParams.Server.Id,
                firstMessage: $"Operation '{createQueueOperation}': Create queue command spawned by UpdateQueue operation '{createQueueParams.OperationId}'"
            );

            // Only the listed fields are carried over, and any others keep the defaults of a new
            // CreateQueueParams. The new OperationId sends the child's feedback to the child
            // operation, and Printer is assigned rather than rebuilt.
            var createQueueParamsCopy = new CreateQueueParams
            {
                OperationId = createQueueOperation,
                MacAddress = createQueueParams.MacAddress,
                Driver = createQueueParams.Driver,
                ModelName = createQueueParams.ModelName,
                Printer = createQueueParams.Printer,
                PrintTestPageMode = createQueueParams.PrintTestPageMode,
                SerialNumber = createQueueParams.SerialNumber,
                Server = createQueueParams.Server,
                Vendor = createQueueParams.Vendor,
                OwnConfig = createQueueParams.OwnConfig
            };
            // The recreated queue is given the id of the queue that was just removed.
            createQueueParamsCopy.Printer.Id = id;

            var createOperation = await CreateQueueMasterCommand(createQueueParamsCopy, ct);
            // CreateQueueMasterCommand is expected to run under the OperationId in its parameters
            // and return it. The assert checks this, so the wait below targets the operation
            // registered above.
            Contract.Assert(createOperation == createQueueOperation);
            await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Step 2: Creating queue '{createQueueParams.Printer.PrinterName}' on server '{createQueueParams.Server.Id}' following operation '{createOperation}'", mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue", (int)MessageType.Information, ct);
            var createOperationStatus = await Watchdoc.WmpsOperationService.AwaitForOperation(createQueueParams.OperationId, createQueueOperation, ct);

            // A failed create completes the parent with the create's status. The old queue has
            // already been removed at this point.
            if (createOperationStatus != Const.STATUS_OP_SUCCESS)
            {
                await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Failed to create queue '{createQueueParams.Printer.PrinterName}' on server '{createQueueParams.Server.Id}' following operation '{createOperation}'. (Error Status:{createOperationStatus})", mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue", (int)MessageType.Error, ct);
                await Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParams.OperationId, (int)OperationStep.Completed, createOperationStatus, ct);
                return;
            }

            await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Successfully created queue '{createQueueParams.Printer.PrinterName}' on server '{createQueueParams.Server.Id}' following operation '{createOperation}'. {(mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue")} successfull.", mode == Const.OP_ADD_UNIT ? "UpdateQueue" : "TransfertQueue", (int)MessageType.Information, ct);
            // Reached only when the create succeeded, so the parent is completed with a success
            // status.
            await Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParams.OperationId, (int)OperationStep.Completed, createOperationStatus, ct);
        }

        /// <summary>
        /// Delegates to MaintenanceService with the same arguments and adds no logic of its own.
        /// </summary>
        public async Task ExecuteMaintenance(SynchronizeMasterWithSlavesConfig syncConfig, MaintenanceModel maintenanceConfig, CancellationToken ct)
        {
            await MaintenanceService.ExecuteMaintenance(syncConfig, maintenanceConfig, ct);
        }

        /// <summary>
        /// Never throws for expected failures: every failure path adds one message to Errors and
        /// returns the view model. In mailbox mode the request goes through MailBoxService.
        /// Otherwise this server must be master or single, must resolve the target server, and must
        /// fetch the model over HTTP from that server's URI.
        /// </summary>
        private async Task<Watchdoc.Printing.TelemetryModel.Wmps.ManualTriggerAutoInstallPopupViewModel> GetUpdatePrinterViewModelOnOtherServer(string id, string serverId, CancellationToken ct)
        {
            if(Watchdoc.MailBoxService.IsModeMailbox)
            {
                // The mailbox request gets a fresh GUID as its id and carries the printer id as
                // {"Id": id}. Its result is converted and returned as it is, without the Errors
                // initialisation done on the HTTP path.
                var mailboxResult = await Watchdoc.MailBoxService.IndirectGet(Guid.NewGuid().ToString(), serverId, Const.OP_GET_PRINTER_VM, null, new JsonObject() { { "Id", id } }, ct);
                return mailboxResult.As<Watchdoc.Printing.TelemetryModel.Wmps.ManualTriggerAutoInstallPopupViewModel>();
            }

            // Errors starts as an empty list so that each failure path below can add its message
            // without a null check.
            var getPrinterViewModelResult = new Watchdoc.Printing.TelemetryModel.Wmps.ManualTriggerAutoInstallPopupViewModel() { Errors = new List<string>() };

            // Only a master or single server may handle this request. Any other server returns at
            // once with one error and makes no network call.
            var (isMasterOrSingle, masterOrSingleError) = IsServerValidTarget();
            if (!isMasterOrSingle)
            {
                var error = $"This server '{Watchdoc.ServerId}' is not master or single. Cannot handle GetPrinter request on printer '{id}' server '{serverId}'";
                if (Sioux.IsError) Sioux.Error(error);
                getPrinterViewModelResult.Errors.Add(error);
                return getPrinterViewModelResult;
            }

            // A non-null error from GetServer means serverTarget cannot be used, so the method
            // returns before reading its Uri.
            var (serverTarget, errorCode, getServerError) = await GetServer(serverId);
            if (getServerError != null)
            {
                var error = $"An error occurred while trying to get server from its id: '{serverId}' in order to get queue (id:'{id}';serverId:'{serverId}'), Error was: '{getServerError}'";
                if (Sioux.IsError) Sioux.Error(error);
                getPrinterViewModelResult.Errors.Add(error);
                return getPrinterViewModelResult;
            }

            var targetUri = serverTarget.Uri;
            String result = null;
            try
            {
                using (var client = CreateWebClient(targetUri, 300, 300, 300))
                {
                    var url = GenerateGetPrinterViewModelOnTargetServerUrl(id, serverId);
                    if (Sioux.IsInfo) Sioux.Info($"Sending request to Get queue on server target '{serverId}' url: '{url}' Verb: 'GET'");
                    var queryResult = await client.GetJsonAsync(url, ct);
                    // A non-success HTTP status is turned into a message with the status code and
                    // reason phrase rather than an exception.
                    if (queryResult.Response.IsSuccessStatusCode)
                    {
                        if (Sioux.IsInfo) Sioux.Debug($"server: '{serverId}' successfully called to create Get printer on this server.");
                        var getResult = queryResult.Response.GetBodyAsJson() as JsonObject;
                        // The body is cast to JsonObject and converted. A null result is treated
                        // as a missing body and falls through to the error message below instead
                        // of being returned.
                        var getResultValue = getResult.As<Watchdoc.Printing.TelemetryModel.Wmps.ManualTriggerAutoInstallPopupViewModel>();
                        if (getResultValue != null)
                        {
                            getPrinterViewModelResult = getResultValue;
                            // A remote body that carries no Errors list gets an empty one, so the
                            // result's Errors is never null on this path.
                            getPrinterViewModelResult.Errors ??= new List<string>();
                            result = null;
                            return getPrinterViewModelResult;
                        }
                        else
                        {
                            result = $"Query ({url}' was successfull on server '{serverId}' but body is missing in query response.";
                        }
                    }
                    else
                    {
                        result = $"An error occurred while contacting server: '{serverId}' in order to get queue (id:'{id}'serverId:'{serverId}'). Status code is: '{queryResult.Response.StatusCode}' error is: '{queryResult.Response.ReasonPhrase}'";
                        if (Sioux.IsError) Sioux.Error(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and cancellation exceptions all end up as one error message, so
                // the caller always receives a view model.
                result = $"An error occurred while contacting server: '{serverId}' in order to get queue (id:'{id}'serverId:'{serverId}'), error is: '{ex.Message}'";
                if (Sioux.IsError) Sioux.Error(result, ex);
            }

            // result is non-null only when a failure happened, because the successful path
            // returned earlier. At most one message is added here.
            if (result != null)
            {
                getPrinterViewModelResult.Errors.Add(result);
            }

            return getPrinterViewModelResult;
        }
    }
}
