/*
 * Sets up, changes and removes print queues, and reports each step as feedback and progress
 * entries tied to an operation id and a shared feedback counter. Removing a queue first tries to
 * uninstall its WES profile, then deletes the queue from Watchdoc. A delete meant for another
 * server is forwarded there as a JSON POST, and any failure is written to the operation record.
 * Creating a queue runs in three reported steps. It fills in missing values, installs the driver
 * and port, installs the printer, then configures it and declares it in Watchdoc, with a physical
 * rollback if that last step fails. Some feedback strings are semicolon-separated "SQL;update;..."
 * instructions that set columns of the operation row.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using System.Linq;
	using System.Management.Automation;
	using System.Threading;
	using CliWrap;
	using CliWrap.Exceptions;
	using Renvolia.Diagnostics;
	using Renvolia.Text;
	using Renvolia.Web.Client;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.WES;

	public partial class QueueInstallerService
	{
		// =============================================================================
		// === 1) PnP INSTALL PRINTER
		// =============================================================================

		private async Task<bool> UninstallPrinterFromWatchdoc(Guid operationId, string id, string user, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			// The WES uninstall is best effort. Each failure inside the first try, thrown or
			// reported, becomes a Warning entry under "UninstallWes", and control still moves on
			// to the Watchdoc removal. Only a failed DeleteQueue makes this method return false.
			await SendFeedback("Checking if there is a WES profile to uninstall for this queue...", 0, FeedbackType.CreateQueueInformation,
				operationId, feedbackCounter, ct);
			try
			{
				// A missing queue or a queue without a WES profile gives a null wesId. That case
				// takes the else branch and reports Success with a null Value.
				PrinterQueue q = this.Watchdoc.GetQueue(id, false);
				string wesId = q?.GetWesProfile()?.Id;
				if (wesId != null)
				{
					// The uninstall gets its own one-minute token instead of ct. Cancelling the
					// operation therefore does not stop it, but it is cut off after one minute
					// either way.
					var tokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(1));
					var wesActionReport = await this.Watchdoc.WesDeploymentService.UninstallWesAsync(42, id, false, tokenSource.Token);
					// When the report succeeds, each sub-report is logged at level 1 before the
					// single Success progress entry is sent.
					if (wesActionReport.IsSuccess)
					{
						if (wesActionReport.Reports != null && wesActionReport.Reports.Count > 0)
						{
							foreach (var wesTaskReport in wesActionReport.Reports)
							{
								await LogWesTaskReport(wesTaskReport, 1, operationId, feedbackCounter, ct);
							}
						}

						await SendProgressFeedback(new ProgressDetailsKvp()
						{
							Key = "UninstallWes",
							Advancement = ItemProgress.Success,
							Value = wesId
						},
							0, operationId, feedbackCounter, ct);
					}
					else
					{
						string errorMessage;
						// The reason text is chosen in this order: the last failed sub-report,
						// then the report-level Error or ErrorMessage, then a generic text. For
						// example, sub-reports [ok, failA, ok, failB] give a message built from
						// failB's Error and Message.
						if (wesActionReport.Reports != null && wesActionReport.Reports.Any(r => !r.IsSuccess))
						{
							var lastError = wesActionReport.Reports.Last(r => !r.IsSuccess);
							errorMessage = $"Failed to uninstall wes '{wesId}' for queue '{id}'. Last subreport: {(lastError.Error != null ? $"Error: '{lastError.Error}'. " : "")} {(lastError.Message != null ? $"Message: '{lastError.Message}'" : "")}";
						}
						else if (wesActionReport.Error != null || wesActionReport.ErrorMessage != null)
						{
							errorMessage = $"Failed to uninstall wes '{wesId}' for queue '{id}'. Report in error: {(wesActionReport.Error != null ? $"Error: '{wesActionReport.Error}'" : "")} {(wesActionReport.ErrorMessage != null ? $"Message: '{wesActionReport.ErrorMessage}'" : "")}";
						}
						else
						{
							errorMessage = $"Failed to uninstall wes '{wesId}' for queue '{id}'. No subreports in error found.";
						}
						// Sub-reports are logged on the failure path too, so the detail behind the
						// Warning shows up in the feedback.
						if (wesActionReport.Reports != null && wesActionReport.Reports.Count > 0)
						{
							foreach (var wesTaskReport in wesActionReport.Reports)
							{
								await LogWesTaskReport(wesTaskReport, 1, operationId, feedbackCounter, ct);
							}
						}

						await SendProgressFeedback(new ProgressDetailsKvp()
						{
							Key = "UninstallWes",
							Advancement = ItemProgress.Warning,
							Value = wesId,
							Reason = errorMessage
						},
							0, operationId, feedbackCounter, ct);
					}
				}
				else
				{
					await SendProgressFeedback(new ProgressDetailsKvp()
					{
						Key = "UninstallWes",
						Advancement = ItemProgress.Success,
						Value = null
					},
						0, operationId, feedbackCounter, ct);
				}
			}
			catch (NotImplementedException nex)
			{
				// Each catch reads the queue again to get wesId, because the variable from the try
				// block is out of scope here. A NotImplementedException is reported as an
				// unsupported WES type and not as an unexpected error.
				PrinterQueue q = this.Watchdoc.GetQueue(id, false);
				string wesId = q?.GetWesProfile()?.Id;
				await SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "UninstallWes",
					Advancement = ItemProgress.Warning,
					Value = wesId,
					Reason = $"PnP Uninstall is not supported for this type of WES. (Error was: '{nex.Message}')"
				},
					0, operationId, feedbackCounter, ct);
			}
			catch(Exception ex)
			{
				// Any other exception is also downgraded to a Warning. Its message and stack trace
				// go into Reason, and the method still continues to the Watchdoc removal.
				PrinterQueue q = this.Watchdoc.GetQueue(id, false);
				string wesId = q?.GetWesProfile()?.Id;
				await SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "UninstallWes",
					Advancement = ItemProgress.Warning,
					Value = wesId,
					Reason = $"An unexpected exception occured while trying to uninstall WES. Error was: '{ex.Message}'. Stacktrace: '{ex.StackTrace}'"
				},
					0, operationId, feedbackCounter, ct);
			}

			
			// This removal runs whatever the outcome of the WES step above.
			await SendFeedback($"Removing queue of id '{id}' from Watchdoc...", 0, FeedbackType.CreateQueueInformation,
				operationId, feedbackCounter, ct);
			try
			{
				// An exception from DeleteQueue is the only path that returns false. It is
				// reported as Failed, with the message and stack trace.
				this.DeclareQueueInWatchdocService.DeleteQueue(id, user);
				await SendProgressFeedback(new ProgressDetailsKvp()
					{
						Key = "RemoveFromWatchdoc", 
						Advancement = ItemProgress.Success, 
						Value = id
					},
					0, operationId, feedbackCounter, ct);
			}
			catch (Exception e)
			{
				await SendProgressFeedback(new ProgressDetailsKvp()
					{
						Key = "RemoveFromWatchdoc",
						Advancement = ItemProgress.Failed, 
						Value = id, 
						Reason = $"An unexpected exception occured while trying to remove queue {id} from Watchdoc. Error was: '{e.Message}'. Stacktrace: '{e.StackTrace}'"
					},
					0, operationId, feedbackCounter, ct);
				return false;
			}

			return true;
		}

		private async Task DeleteQueueOnOtherServer(Guid operationId, string id, string serverId, CancellationToken ct)
		{
			// The same command object is used in every log line and is sent as the request body,
			// so its ToString output appears in the diagnostics.
			DeleteQueueParams deleteQueueCommand = new DeleteQueueParams()
			{
				OperationId = operationId,
				Id = id,
				ServerId = serverId,
			};

			// Only the first item of the returned tuple is checked. This is the one failure in the
			// method that throws, and it throws before the operation record is updated.
			if (!IsServerValidTarget().Item1)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"This server is not a valid target to receive a delete queue command. The server must be single or master. Delete queue command was: '{deleteQueueCommand}'");
				}
				throw new InvalidOperationException("This server is not a valid target to receive a delete queue command. The server must be single or master.");
			}

			(ServerDescription server, string uri, string error) = await GetServer(serverId);
			// When the server lookup fails, the method writes a Failure log entry and marks the
			// operation Completed with a failure status. It then returns without contacting any
			// server, and the caller sees no exception.
			if (error != null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"An error occurred while trying to get server from its id: '{serverId}' in order to delete queue with params: {deleteQueueCommand}, Error was: '{error}'");
				}

				await this.Watchdoc.WmpsOperationService.WriteLogAsync(deleteQueueCommand.OperationId,
					$"An error occurred while trying to get server from its id: '{serverId}' in order to delete queue with params: {deleteQueueCommand}, Error was: '{error}'",
					nameof(DeleteQueueOnOtherServer), 
					(int)MessageType.Failure, ct);
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(deleteQueueCommand.OperationId,
					(int)OperationStep.Completed,
					Const.STATUS_OP_FAILURE, ct);

				return;
			}

			var uriTarget = server.Uri;
			try
			{
				// The using declaration disposes the client when the try block ends, on success
				// and on failure alike.
				using var client = CreateWebClient(
					uriTarget,
					300,
					300,
					300);

				// The target URL is built from the operation id and the fixed "PnP" segment. The
				// queue id and server id travel only in the JSON body.
				var url = GenerateDeletePrinterOnTargetServerUrl(operationId, "PnP");
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Sending request to create queue on server target '{serverId}' url: '{url}' Verb: 'POST'");
				}
				// A non-success HTTP status does not throw. It is handled in the else branch
				// below, while network errors and cancellation through ct fall into the catch.
				var query = await client.PostJsonAsync(url, deleteQueueCommand, ct);

				// On success this method only logs. Nothing is written to the operation record
				// here.
				if (query.Response.IsSuccessStatusCode)
				{
					if (Sioux.IsInfo)
					{
						Sioux.Debug($"server: '{deleteQueueCommand.ServerId}' successfully called to create printer on this server.");
					}
				}
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"An error occurred while contacting server: '{deleteQueueCommand.ServerId}' in order to delete queue with params: {deleteQueueCommand}, status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
					}

					// Each failure path writes a Failure log entry and then sets the operation to
					// Completed with a failure status, the same pair used for a failed server
					// lookup.
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(deleteQueueCommand.OperationId,
						$"An error occurred while contacting server: '{deleteQueueCommand.ServerId}' in order to delete a queue, status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'",
						nameof(DeleteQueueOnOtherServer), 
						(int)MessageType.Failure, ct);
					await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(deleteQueueCommand.OperationId,
						(int)OperationStep.Completed,
						Const.STATUS_OP_FAILURE, ct);
				}
			}
			catch (Exception e)
			{
				// Any exception from the client, the URL builder or the POST ends here. The method
				// then completes normally, so callers must read the operation status to learn the
				// outcome.
				if (Sioux.IsError)
				{
					Sioux.Error($"An error occurred while contacting server: '{deleteQueueCommand.ServerId}' in order to delete queue '{deleteQueueCommand.Id}', error is: '{e.Message}'", e);
				}

				await this.Watchdoc.WmpsOperationService.WriteLogAsync(deleteQueueCommand.OperationId,
					$"An error occurred while contacting server: '{deleteQueueCommand.ServerId}' in order to delete queue, error is: '{e.Message}'",
					nameof(DeleteQueueOnOtherServer), 
					(int)MessageType.Failure, ct);
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(deleteQueueCommand.OperationId,
					(int)OperationStep.Completed,
					Const.STATUS_OP_FAILURE, ct);
			}
		}
		/// <summary>
		/// Sends progress of 0, 33, 66 and finally 100 percent around the three steps. Any failure
		/// in step 2 or step 3 is rethrown to the caller after its feedback has been sent.
		/// </summary>
		private async Task DoCreateQueueOnThisServer(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Creating new queue on this server. Parameters are: {createQueueParameters}");
			}
			await SendFeedback($"Executing command: '{createQueueParameters}' on this server: '{this.Watchdoc.ServerId}'", 0, FeedbackType.CreateQueueInformation,
				createQueueParameters.OperationId, feedbackCounter, ct);

			//Step 1
			await SendFeedback("Progress: Step 1/3... Running [Pre Processing]: Fill missing inputs, install Driver and Port if necessary, retrieve Print processor...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			
			//Fill missing data with default values
			createQueueParameters = await FillMissingValues(createQueueParameters, feedbackCounter, ct);

			// This runs after FillMissingValues, so the printer name sent to the operation row is
			// the final name that was chosen, not the requested one.
			await SendFeedback($"SQL;update;pnp_operation;opePRINTERNAME;{createQueueParameters.Printer.PrinterName}", 0, FeedbackType.CreateQueueInformation,
				createQueueParameters.OperationId, feedbackCounter, ct);

			// The driver is installed before the port, and both come after FillMissingValues,
			// which may have set the port name from Fqdn.
			await InstallDriverIfNecessary(createQueueParameters, feedbackCounter, ct);
			await InstallPortIfNecessary(createQueueParameters, feedbackCounter, ct);

			await SendFeedback("Progress: Step 1/3 complete. Drivers and port now available.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			//Step 2
			await SendFeedback("Progress: Step 2/3... Running [Processing]: Install printer...", 33, FeedbackType.CreateQueueProgress, createQueueParameters.OperationId, feedbackCounter, ct);
			// A null warning means a clean install. A non-null warning means the install threw but
			// the queue exists anyway.
			string warning = null;
			try
			{
				await InstallPrinter(createQueueParameters, feedbackCounter, ct);
			}
			catch (Exception e)
			{
				// When InstallPrinter throws, the outcome is decided by whether a queue with the
				// chosen name is installed. If it is, the error becomes a warning and creation
				// goes on.
				await SendFeedback($"Install printer failed. Error was: '{e.Message}'. Checking if queue is physically installed nonetheless...", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
				IPrinterInfo testQueue = await GetInstalledQueue(createQueueParameters.OperationId, createQueueParameters.Printer.PrinterName, feedbackCounter, ct);

				if (testQueue == null)
				{
					await SendFeedback("Install printer failed indeed. The queue has not been installed.", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
					await SendProgressFeedback(new ProgressDetailsKvp()
						{
							Key = "CreateQueue",
							Advancement = ItemProgress.Failed,
							Value = createQueueParameters.Printer.PrinterName,
							Reason = "Install queue failed. Error was: " + e.Message
						},
					0, createQueueParameters.OperationId, feedbackCounter, ct);
					// A bare throw rethrows the original exception with its stack trace, after the
					// Failed progress entry has been sent.
					throw;
				}

				warning = e.Message;
				await SendFeedback($"The printer is physically installed although the install threw an error. We keep going. But this behavior is strange.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}
			// Exactly one "CreateQueue" entry is sent on this path, either Success or Warning,
			// carrying the exception message as Reason.
			await SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "CreateQueue",
					Advancement = warning == null ? ItemProgress.Success : ItemProgress.Warning,
					Value = createQueueParameters.Printer.PrinterName,
					Reason = warning
				},
				0, createQueueParameters.OperationId, feedbackCounter, ct);
			await SendFeedback("Progress: Step 2/3 complete. Printer is now installed.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			//Step 3
			await SendFeedback("Progress: Step 3/3... Running [Post Processing]: Applying .dat and health check on printer, declaration in Watchdoc...", 66, FeedbackType.CreateQueueProgress, createQueueParameters.OperationId, feedbackCounter, ct);
			// A failure in any of these four calls rolls back the physical install. This covers
			// the config, color and duplex, the Watchdoc declaration and the printer check.
			try
			{
				await ApplyConfig(createQueueParameters, feedbackCounter, ct);
				// Color and duplex are applied only when at least one of them was given. Both null
				// keeps the printer's current settings.
				if (createQueueParameters.Printer.IsColor != null || createQueueParameters.Printer.IsDuplex != null) await ApplyColorAndDuplex(createQueueParameters, feedbackCounter, ct);

				// The session id returned by the Watchdoc declaration is passed on to
				// CheckPrinter, so the declaration must come before the check.
				string sessionId = await InstallQueueInWatchdoc(createQueueParameters, feedbackCounter, ct);
				await CheckPrinter(createQueueParameters, sessionId, feedbackCounter, ct);
			}
			catch (Exception e)
			{
				await SendFeedback($"Queue declaration in Watchdoc failed. Error was: '{e.Message}'. Rollback physical queue installation...", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);

				// After the rollback, the queue is looked up again to confirm it is gone. If it is
				// still there, a leak message asks for manual removal. Either way the original
				// exception is rethrown.
				await UninstallPrinterPhysically(createQueueParameters.OperationId, createQueueParameters.Printer.PrinterName, feedbackCounter, ct);

				await SendFeedback("Successfully uninstalled printer. Double checking that it doesnt exist anymore...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

				IPrinterInfo testQueue = await GetInstalledQueue(createQueueParameters.OperationId, createQueueParameters.Printer.PrinterName, feedbackCounter, ct);
				if (testQueue == null)
				{
					await SendFeedback("Confirmed: Successfully uninstalled printer. Operation is failed but rollback was successfull.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				}
				else
				{
					await SendFeedback($"Failed to uninstall printer queue '{createQueueParameters.Printer.PrinterName}' on server '{this.Watchdoc.ServerId}'. Installed queue leak detected. Please remove manually this queue from Windows Print Management App.", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
				}

				throw;
			}

			await SendFeedback("Progress: Step 3/3 complete. Printer is configured.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			// The final SQL feedback sets the operation's status column to a fixed value, and only
			// after step 3 has succeeded.
			await SendFeedback("SQL;update;pnp_operation;opeSTATUSID;19", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			await SendFeedback("Progress: Operation complete!", 100, FeedbackType.CreateQueueProgress, createQueueParameters.OperationId, feedbackCounter, ct);
		}

		/// <summary>
		/// The light path skips FillMissingValues, the driver and port install, and the physical
		/// install. It only changes the Watchdoc declaration and reports steps 2 and 3 of 3.
		/// </summary>
		private async Task DoModifyQueueLightOnThisServer(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Light modification started on this server. Parameters are: {createQueueParameters}");
			}

			await SendFeedback($"Executing light modification command: '{createQueueParameters}' on this server: '{this.Watchdoc.ServerId}'", 0, FeedbackType.CreateQueueInformation,
				createQueueParameters.OperationId, feedbackCounter, ct);


			// The printer name is sent exactly as given, since no name resolution happens on this
			// path.
			await SendFeedback($"SQL;update;pnp_operation;opePRINTERNAME;{createQueueParameters.Printer.PrinterName}", 0, FeedbackType.CreateQueueInformation,
				createQueueParameters.OperationId, feedbackCounter, ct);

			//Step 2
			await SendFeedback("Progress: Step 2/3... Running printr light modification...", 33, FeedbackType.CreateQueueProgress, createQueueParameters.OperationId, feedbackCounter, ct);
			
			try
			{
				// On failure nothing is rolled back. The error is reported and rethrown.
				await LightModifyQueueInWatchdoc(createQueueParameters, feedbackCounter, ct);
			}
			catch (Exception e)
			{
				// The physical queue existed before this operation, so it is left installed.
				await SendFeedback($"Queue light modification in Watchdoc failed. Error was: '{e.Message}'. The existing physical queue is kept.", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);

				throw;
			}

			await SendFeedback("Progress: Step 3/3 complete. Printer is configured.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			await SendFeedback("SQL;update;pnp_operation;opeSTATUSID;19", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			await SendFeedback("Progress: Operation complete!", 100, FeedbackType.CreateQueueProgress, createQueueParameters.OperationId, feedbackCounter, ct);
		}

		/// <summary>
		/// Changes the given parameters in place and returns the same object. It resolves the
		/// printer name first, then the port name and the print processor.
		/// </summary>
		private async Task<CreateQueueParams> FillMissingValues(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			// Local printer names are listed once. Every later availability check uses this
			// snapshot, so a printer added meanwhile is not seen.
			List<string> existingPrinters = this.WinApi.EnumPrinters(PrinterTypeFilter.Local);

			await SendFeedback($"Looking for an available printer name. Entries params are: PrinterName:'{createQueueParameters.Printer.PrinterName}';NameCounter:'{createQueueParameters.Printer.NameCounter?.ToString() ?? "NULL"}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			// The requested name is used as is only when it is non-empty, no counter was given and
			// no local printer has that name.
			if (!string.IsNullOrEmpty(createQueueParameters.Printer.PrinterName) && createQueueParameters.Printer.NameCounter == null && !existingPrinters.Contains(createQueueParameters.Printer.PrinterName))
			{
				await SendFeedback($"Mode no counter: Printer Name '{createQueueParameters.Printer.PrinterName}' is available and will be used to create queue.", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				createQueueParameters.Printer.PrinterName = createQueueParameters.Printer.PrinterName;
			}
			else
			{
				// This branch covers an empty name, a given counter or a name that is already
				// taken. The first two are handled the same way, without the "already used"
				// message.
				if (createQueueParameters.Printer.NameCounter == null)
				{
					await SendFeedback($"Unable to use Printer Name '{createQueueParameters.Printer.PrinterName}' as requested because the printer name is already used. Now trying to find available Printer Name within names of type '{createQueueParameters.Printer.PrinterName}######'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				}

				//If the printer name is not given, we add start counting at 1 (or given counter value if any)

				int iteration = (createQueueParameters.Printer.NameCounter ?? 1);
				// The counter is zero-padded to six digits. For example, name "Office" with no
				// counter gives "Office000001", and with counter 7 it gives "Office000007".
				string nameCandidate = $"{createQueueParameters.Printer.PrinterName}{iteration:000000}";

				// The first candidate is checked only against local printers. The candidates tried
				// in the loop are also checked against Watchdoc queues by device name.
				if (existingPrinters.Contains(nameCandidate))
				{
					//The printer name is already used, so we try to create one based on the printer name given and a numbered counter until  we find one that is not taken by existing printers
					await SendFeedback($"Printer Name '{nameCandidate}' is already taken. Trying to find an available name....", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

					bool foundAvailableName = false;
					// The counter is incremented before each test, so the first candidate is never
					// tested again. For example, if "Office000001" is taken and "Office000002" is
					// free locally and unknown to Watchdoc, the name becomes "Office000002". The
					// loop stops once the counter reaches 999999.
					while (iteration < 999999 && !foundAvailableName) //In normal circumstances, the loop will exit instanly because the first test to check if the name is available works
					{
						iteration++;
						nameCandidate = $"{createQueueParameters.Printer.PrinterName}{iteration:000000}";
						if (!existingPrinters.Contains(nameCandidate))
						{
							JobQueue q = this.Watchdoc.GetQueueByDeviceName(nameCandidate);
							if (q == null) //If a queue exists within the same name within Watchdoc but its printer within the printer manager, the new printer queue will reuse this existing one instead of creating a new one. This emulator behavior is not OK for the generation of the queue.
							{
								createQueueParameters.Printer.PrinterName = nameCandidate;
								foundAvailableName = true;
							}
						}
					}

					if (foundAvailableName)
					{
						await SendFeedback($"Available printer name found: We will use: '{createQueueParameters.Printer.PrinterName}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
					}
					else
					{
						// The search is exhausted, so the method throws, and that exception stops
						// queue creation in step 1.
						await SendFeedback($"999999 printer names already exists with name '{createQueueParameters.Printer.PrinterName}######'", 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
						throw new InvalidOperationException("Impossible to create printer because no name are available");
					}
				}
				else
				{
					// The first candidate is free locally, so it is used without the Watchdoc
					// device-name lookup.
					await SendFeedback($"Available printer name found: We will use: '{nameCandidate}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
					createQueueParameters.Printer.PrinterName = nameCandidate;
				}
			}

			// Up to 42 random names from RandomNameGenerator are tried, each checked only against
			// the local printer snapshot. After that the method throws.
			if (string.IsNullOrEmpty(createQueueParameters.Printer.PrinterName))
			{
				int iteration = 0;
				while (string.IsNullOrEmpty(createQueueParameters.Printer.PrinterName) && iteration < 42) //In normal circumstances, the loop will exit instanly because the first test to check if the name is available works
				{
					iteration++;
					string nameCandidate = this.RandomNameGenerator.GetRandomName(null);
					if (!existingPrinters.Contains(nameCandidate))
					{
						createQueueParameters.Printer.PrinterName = nameCandidate;
					}
					else
					{
						await SendFeedback($"Try[{iteration}]: Tryed to use printer name: '{nameCandidate}' but a printer already exists with this name...", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
					}
				}
				if (string.IsNullOrEmpty(createQueueParameters.Printer.PrinterName))
				{
					throw new InvalidOperationException($"Could not find an available Printer name after {42} tries.");
				}
				await SendFeedback($"Printer Name was not specified. We will use: '{createQueueParameters.Printer.PrinterName}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}

			// When no port name is given, the printer's Fqdn is used as the port name.
			if (string.IsNullOrEmpty(createQueueParameters.Printer.PortName))
			{
				createQueueParameters.Printer.PortName = createQueueParameters.Printer.Fqdn;
				await SendFeedback($"Port Name was not specified. We will use: '{createQueueParameters.Printer.PortName}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}

			if (string.IsNullOrEmpty(createQueueParameters.Printer.PrintProcessor))
			{
				// The print processor is looked up with the parameters as filled so far, which
				// include the resolved printer name and port name.
				createQueueParameters.Printer.PrintProcessor = await GetPrintProcessor(createQueueParameters, feedbackCounter, ct);
				await SendFeedback($"Printer Processor was not specified. We will use: '{createQueueParameters.Printer.PrintProcessor}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
			}

			return createQueueParameters;
		}

		/// <summary>
		/// The driver is installed only when IsDriverAlreadyInstalled reports false.
		/// CheckCatAndInstallDriver is never called for a driver that is already present.
		/// </summary>
		private async Task InstallDriverIfNecessary(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			var isAlreadyInstalled = await IsDriverAlreadyInstalled(createQueueParameters, feedbackCounter, ct);
			if (!isAlreadyInstalled)
			{
				await CheckCatAndInstallDriver(createQueueParameters, feedbackCounter, ct);
			}
		}
	}

}
