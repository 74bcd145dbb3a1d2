/*
 * Routes queue create, light-modify and delete commands to the server that owns the queue, and
 * fetches a printer's configuration .dat bytes from the local or a remote server. For another
 * server, a command is either put in a mailbox for later delivery or sent right away, depending on
 * `MailBoxService.IsModeMailbox`. For this server, the work starts on a background task and the
 * caller gets the operation id at once. Local deletion runs in three steps: checks, removal, then
 * verification. Each step reports through `SendFeedback` calls that share one
 * `PowerShellFeedbackCounter` per run.
 */
using CliWrap;
using CliWrap.Builders;
using Renvolia.Diagnostics;
using Renvolia.Logging.Distributed;
using Renvolia.Serialization.Json;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	public partial class QueueInstallerService
	{
		/// <summary>
		/// Returns `createQueueParams.OperationId` on every path that doesn't throw, so the caller
		/// can follow progress in the operation log. The target is chosen by comparing `Server.Id`
		/// with this server's id. Only the mailbox enqueue is wrapped in try/catch. Exceptions from
		/// `CreateQueueOnOtherServer` reach the caller.
		/// </summary>
		public async Task<Guid> CreateQueueMasterCommand(CreateQueueParams createQueueParams, CancellationToken ct)
		{
			if (createQueueParams.Server.Id != Watchdoc.ServerId)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"[REDIRECT] Received order to run queue creation on server '{createQueueParams.Server.Id}'. Will create queue with params: '{createQueueParams}'");
				}
				// Written before branching so the operation log records whether the command was
				// queued or forwarded at once.
				await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"[REDIRECT] {(Watchdoc.MailBoxService.IsModeMailbox ? "Enqueueing to be executed later" : "Redirecting now")} command : '{createQueueParams}' to {createQueueParams.Server.Id}", nameof(CreateQueueMasterCommand), (int)MessageType.Information, ct);
				if (Watchdoc.MailBoxService.IsModeMailbox)
				{
					try
					{
						// The whole parameter object travels as JSON under `OP_ADD_UNIT`. The
						// target server rebuilds the command from it when it reads the mailbox.
						await Watchdoc.MailBoxService.Enqueue(createQueueParams.OperationId.ToString(), createQueueParams.Server.Id, Const.OP_ADD_UNIT, null, JsonObject.FromObject(createQueueParams), ct);
						return createQueueParams.OperationId;
					}
					catch (Exception ex)
					{
						// An enqueue failure is not rethrown. It is logged as a failure, and the
						// operation is marked completed with failure status, so the returned id
						// points at a closed, failed operation.
						await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, "An unexpected exception occured when enqueueing operation to be executed later on target server. Error was: '" + ex.Message + "'", nameof(CreateQueueMasterCommand), (int)MessageType.Failure, ct);
						Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParams.OperationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
						return createQueueParams.OperationId;
					}
				}
				else
				{
					// Awaited, so in direct mode the caller waits for the remote call, unlike the
					// local path.
					await CreateQueueOnOtherServer(createQueueParams, ct);
				}
				return createQueueParams.OperationId;
			}
			else
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"[NO REDIRECT] Will create queue with params '{createQueueParams}'");
				}
				await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"[NO REDIRECT] The server targeted for queue (ip: {createQueueParams.Printer.Fqdn}) creation is the master (or single) (name: {Watchdoc.Server.Name}). No redirect needed.", nameof(CreateQueueMasterCommand), (int)MessageType.Information, ct);
				await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"[NO REDIRECT] Executing command here: '{createQueueParams}'", nameof(CreateQueueMasterCommand), (int)MessageType.Information, ct);
				// Not awaited and run with `CancellationToken.None`, so cancelling `ct` after this
				// point does not stop the local creation.
				FireAndForgetCreateQueueOnThisServer(createQueueParams);
				return createQueueParams.OperationId;
			}
		}

		/// <summary>
		/// Same routing as `CreateQueueMasterCommand`, but it uses `OP_EDIT_LIGHT_UNIT` and the
		/// light-modify methods. The id returned is again the one carried in the parameters.
		/// </summary>
		public async Task<Guid> ModifyQueueLightMasterCommand(CreateQueueParams createQueueParams, CancellationToken ct)
		{
			if (createQueueParams.Server.Id != Watchdoc.ServerId)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"[REDIRECT] Received order to run light queue modification on server '{createQueueParams.Server.Id}'. Will modify queue with params: '{createQueueParams}'");
				}
				await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"[REDIRECT] {(Watchdoc.MailBoxService.IsModeMailbox ? "Enqueueing to be executed later" : "Redirecting now")} command : '{createQueueParams}' to {createQueueParams.Server.Id}", nameof(ModifyQueueLightMasterCommand), (int)MessageType.Information, ct);
				if (Watchdoc.MailBoxService.IsModeMailbox)
				{
					try
					{
						// The full parameters are serialized, as for creation, so the remote side
						// receives every field it needs to modify the queue.
						await Watchdoc.MailBoxService.Enqueue(createQueueParams.OperationId.ToString(), createQueueParams.Server.Id, Const.OP_EDIT_LIGHT_UNIT, null, JsonObject.FromObject(createQueueParams), ct);
						return createQueueParams.OperationId;
					}
					catch (Exception ex)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, "An unexpected exception occured when enqueueing operation to be executed later on target server. Error was: '" + ex.Message + "'", nameof(ModifyQueueLightMasterCommand), (int)MessageType.Failure, ct);
						Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParams.OperationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
						return createQueueParams.OperationId;
					}
				}
				else
				{
					// Forwarding failures from `ModifyQueueLightOnOtherServer` propagate, because
					// only the mailbox branch catches exceptions.
					await ModifyQueueLightOnOtherServer(createQueueParams, ct);
				}
				return createQueueParams.OperationId;
			}
			else
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"[NO REDIRECT] Will modify queue light with params '{createQueueParams}'");
				}
				await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"[NO REDIRECT] The server targeted for queue (ip: {createQueueParams.Printer.Fqdn}) light modification is the master (or single) (name: {Watchdoc.Server.Name}). No redirect needed.", nameof(ModifyQueueLightMasterCommand), (int)MessageType.Information, ct);
				await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"[NO REDIRECT] Executing command here: '{createQueueParams}'", nameof(ModifyQueueLightMasterCommand), (int)MessageType.Information, ct);
				// Runs in the background with no cancellation. The command returns before the
				// modification finishes.
				FireAndForgetModifyQueueLightOnThisServer(createQueueParams);
				return createQueueParams.OperationId;
			}
		}

		/// <summary>
		/// Unlike create and modify, which receive an existing `OperationId`, delete creates its
		/// own operation here before any log entry is written against it. The user field packs both
		/// values, e.g. user "admin" and id "Q1" give "admin;Q1". `serverId` is also passed as
		/// `serverFqdn`.
		/// </summary>
		internal async Task<Guid> DeleteQueueMasterCommand(string id, string serverId, string userName, CancellationToken ct)
		{
			var operationId = Guid.NewGuid();
			await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, Const.OP_DEL_UNIT, ct, user: $"{userName};{id}", serverFqdn: serverId, serverId: serverId, firstMessage: $"Master server received Delete queue command with params: id:'{id}', serverId:'{serverId}'");
			return await DeleteQueueMasterCommand(id, serverId, userName, operationId, ct);
		}

		/// <summary>
		/// Takes an operation that already exists and applies the same local/mailbox/direct routing
		/// as the other commands.
		/// </summary>
		private async Task<Guid> DeleteQueueMasterCommand(string id, string serverId, string user, Guid operationId, CancellationToken ct)
		{
			if (serverId != Watchdoc.ServerId)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("[REDIRECT] Received order to delete queue on server '" + serverId + "' by '" + user + "'. Will delete queue with params: id: '" + id + "', serverId: '" + serverId + "'");
				}
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[REDIRECT] " + (Watchdoc.MailBoxService.IsModeMailbox ? "Enqueueing to be executed later" : "Redirecting now") + " delete queue command to server: '" + serverId + "'", nameof(DeleteQueueMasterCommand), (int)MessageType.Information, ct);
				if (Watchdoc.MailBoxService.IsModeMailbox)
				{
					try
					{
						// Only the queue id goes into the payload, under "Id". The user is passed
						// as a separate argument of `Enqueue` rather than inside the JSON.
						await Watchdoc.MailBoxService.Enqueue(operationId.ToString(), serverId, Const.OP_DEL_UNIT, user, new JsonObject()
						{
							{"Id", JsonValue.FromValue(id) }
						}, ct);
						return operationId;
					}
					catch (Exception ex)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured when enqueueing operation to be executed later on target server. Error was: '" + ex.Message + "'", nameof(DeleteQueueMasterCommand), (int)MessageType.Failure, ct);
						Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
						return operationId;
					}
				}
				else
				{
					// Forwarding failures from `DeleteQueueOnOtherServer` propagate to the caller.
					await DeleteQueueOnOtherServer(operationId, id, serverId, ct);
				}
				return operationId;
			}
			else
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("[NO REDIRECT] Received order to delete queue '" + id + "' by '" + user + "'");
				}
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[NO REDIRECT] The server targeted (id: '" + serverId + "') for delete queue is the master (or single) (name: " + Watchdoc.Server.Name + "). No redirect needed.", nameof(DeleteQueueMasterCommand), (int)MessageType.Information, ct);
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[NO REDIRECT] Executing command here: Delete queue id: '" + id + "' initiated by '" + user + "'", nameof(DeleteQueueMasterCommand), (int)MessageType.Information, ct);
				// This method takes (operationId, user, id), while `DeleteQueueOnThisServer` takes
				// (operationId, id, user). Keep the order straight when editing either call.
				FireAndForgetDeleteQueueOnThisServer(operationId, user, id);
				return operationId;
			}
		}

		// Non cancellable Fire and forget tasks

		public void FireAndForgetDeleteQueueOnThisServer(Guid operationId, string user, string id)
		{
			// The task is discarded, so nothing observes its result. `DeleteQueueOnThisServer`
			// catches exceptions from the deletion itself and turns them into feedback.
			_ = Task.Run(async () =>
			{
				await DeleteQueueOnThisServer(operationId, id, user, CancellationToken.None);
			});
		}
		/// <summary>
		/// Starts local creation on the thread pool and returns at once. Progress can only be
		/// followed through the operation feedback.
		/// </summary>
		public void FireAndForgetCreateQueueOnThisServer(CreateQueueParams createQueueParams)
		{
			_ = Task.Run(async () =>
			{
				await CreateQueueOnThisServer(createQueueParams, CancellationToken.None);
			});
		}
		/// <summary>
		/// Background counterpart for light modification, also run with `CancellationToken.None`.
		/// </summary>
		public void FireAndForgetModifyQueueLightOnThisServer(CreateQueueParams createQueueParams)
		{
			_ = Task.Run(async () =>
			{
				await ModifyQueueLightOnThisServer(createQueueParams, CancellationToken.None);
			});
		}

		/// <summary>
		/// Runs `UpdateQueue` on a background task, passing all arguments through unchanged, with
		/// no cancellation and no awaited result.
		/// </summary>
		public void FireAndForgetMonitorUpdateQueue(CreateQueueParams createQueueParams, string id, string originServerId, int mode, string user)
		{
			_ = Task.Run(async () =>
			{
				await UpdateQueue(createQueueParams, id, originServerId, mode, user, CancellationToken.None);
			});
		}

		/// <summary>
		/// Not async: it returns the task of whichever helper matches `serverId`. Remote and local
		/// failures surface when the caller awaits it.
		/// </summary>
		public Task<byte[]> GetDatFileFromPrinter(string serverId, string printerName, CancellationToken ct)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"GetDatFileFromPrinter (Name:'{printerName}';ServerId:'{serverId}')");
			}
			if (serverId != Watchdoc.ServerId)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("[Redirect] GetDatFileFromPrinter Target ServerId '" + serverId + "' is an other server. Redirecting command...");
				}
				return GetDatFileFromPrinterOnOtherServer(serverId, printerName, ct);
			}
			return GetDatFileFromLocalPrinter(printerName, ct);
		}

		private async Task<byte[]> GetDatFileFromPrinterOnOtherServer(string serverId, string printerName, CancellationToken ct)
		{
			if (Watchdoc.MailBoxService.IsModeMailbox)
			{
				// In mailbox mode the request gets a fresh Guid as its id and carries the printer
				// name under "Name". `IndirectGet` is awaited for the reply, so the result comes
				// back in this call rather than later.
				var data = await Watchdoc.MailBoxService.IndirectGet(Guid.NewGuid().ToString(), serverId, Const.OP_GET_DAT, null, new JsonObject() { { "Name", JsonValue.FromValue(printerName) } }, ct);
				// A null reply and a reply without "Data" are both treated as failures and thrown.
				// Only the "Data" property is read from the reply.
				var result = data ?? throw new Exception("Unexpected null result from IndirectGet Config.dat file from printer '" + printerName + "' on server '" + serverId + "'");
				if (!result.Has("Data"))
				{
					throw new Exception("Unexpected result from IndirectGet Config.dat file from printer '" + printerName + "' on server '" + serverId + "'. The property Data is missing.");
				}
				return result.Get<byte[]>("Data");
			}
			else
			{
				// Direct mode first resolves the target server. A non-null error is logged and
				// then thrown as `InvalidOperationException`, so `target` is only used once
				// resolution succeeded.
				var (target, _, error) = await GetServer(serverId);
				if (error != null)
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"An error occurred while trying to get server from its id: '{serverId}' in order to GetDatFileFromPrinterOnOtherServer (printer name: '{printerName}'), Error was: '{error}'");
					}
					throw new InvalidOperationException($"An error occurred while trying to get server from its id: '{serverId}' in order to GetDatFileFromPrinterOnOtherServer (printer name: '{printerName}'), Error was: '{error}'");
				}
				string serverUrl = target.Uri;
				// The using declaration disposes the client when the method returns, after the
				// body bytes have been read.
				using var client = CreateWebClient(serverUrl, 300, 300, 300);
				string url = GenerateGetDatFileFromPrinterOnTargetServerUrl(printerName);
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Sending request to Get Dat File from printer '{printerName}' on server target '{serverId}' url: '{url}' Verb: 'GET'");
				}
				// A non-success status is logged and thrown with its status code and reason
				// phrase. On success the raw response body is returned as the .dat content.
				var dspQuery = await client.GetAsync(url, ct);
				if (dspQuery.Response.IsSuccessStatusCode)
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"server: '{serverId}' successfully called to Get Dat file for printer '{printerName}'.");
					}
				}
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"An error occurred while contacting server: '{serverId}' in order to get .dat file for printer '{printerName}'. Status code is: '{dspQuery.Response.StatusCode}' error is: '{dspQuery.Response.ReasonPhrase}'");
					}
					throw new InvalidOperationException($"An error occurred while contacting server: '{serverId}' in order to get .dat file for printer '{printerName}'. Status code is: '{dspQuery.Response.StatusCode}' error is: '{dspQuery.Response.ReasonPhrase}'");
				}

				return dspQuery.Response.Body.GetBytes();
			}
		}

		/// <summary>
		/// Writes the printer's settings to a temporary file with printui.exe, reads the bytes and
		/// deletes the file. The file lives in a ".reserved" folder under the driver store path,
		/// with a 32-hex-digit Guid name in "N" format, e.g.
		/// `&lt;DriverStorePath&gt;\.reserved\3f2a…9c.dat`.
		/// </summary>
		public async Task<byte[]> GetDatFileFromLocalPrinter(string printerName, CancellationToken ct)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"GetDatFileFromLocalPrinter (Name:'{printerName}')");
			}

			var datStorageFolder = Path.Combine(Watchdoc.DriverStore.DriverStorePath, ".reserved");
			// Creates the folder on first use so printui has somewhere to write.
			if (!Directory.Exists(datStorageFolder))
			{
				Directory.CreateDirectory(datStorageFolder);
			}

			var datPath = Path.Combine(datStorageFolder, Guid.NewGuid().ToString("N") + ".dat");
			// Removes any file already at this path, so a file found after the run can only come
			// from this run.
			if (File.Exists(datPath))
			{
				File.Delete(datPath);
			}

			StringBuilder stdOutBuffer = new StringBuilder();
			StringBuilder stdErrBuffer = new StringBuilder();
			// Runs in the system folder, with stdout and stderr captured into builders for logging
			// and for the error message. CliWrap's `ExecuteAsync` throws by default when the
			// process exits with a non-zero code, which skips the file check below.
			await Cli.Wrap("printui.exe")
					.WithWorkingDirectory(Environment.GetFolderPath(Environment.SpecialFolder.System))
					.WithArguments((ArgumentsBuilder args) =>
					{
						// Passes the printer name after "/n" and the output file path after "/a".
						// Each value is added as a separate argument, so names with spaces are
						// kept whole.
						args.Add("/G").Add("w").Add("/Ss").Add("/n").Add(printerName).Add("/a").Add(datPath).Add("m");
					})
					.WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdOutBuffer))
					.WithStandardErrorPipe(PipeTarget.ToStringBuilder(stdErrBuffer))
					.ExecuteAsync(ct);

			// Output is only logged. Success is decided by whether the file exists, not by what
			// printui printed.
			if (Sioux.IsWarning && stdErrBuffer.Length > 0)
			{
				Sioux.Warning(stdErrBuffer.ToString());
			}
			if (Sioux.IsInfo && stdOutBuffer.Length > 0)
			{
				Sioux.Info(stdOutBuffer.ToString());
			}

			// The file is deleted right after reading, so nothing is left in ".reserved" on
			// success.
			if (File.Exists(datPath))
			{
				var data = File.ReadAllBytes(datPath);
				File.Delete(datPath);
				return data;
			}
			else
			{
				// Includes both captured streams so the failure can be diagnosed from the
				// exception alone.
				throw new InvalidOperationException($"Failed to produce a configuration file from printer {printerName}. Path: {datPath}. StdOut: {stdOutBuffer}. StdERR: {stdErrBuffer}");
			}
		}

		/// <summary>
		/// Wraps the deletion so failures in the deletion become operation feedback instead of
		/// faulting the background task. One counter is created per run and shared by every
		/// feedback call, including the ones in the catch block.
		/// </summary>
		public async Task DeleteQueueOnThisServer(Guid operationId, string id, string user, CancellationToken ct)
		{
			var feedbackCounter = new PowerShellFeedbackCounter();
			try
			{
				await DoDeleteQueueOnThisServer(operationId, id, user, feedbackCounter, ct);
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An error occurred while removing queue. Error was: '" + ex.Message + "'", ex);
				}
				// Failure closing sequence: error text, then the status update message, then
				// progress 100 so the operation shows as closed.
				await SendFeedback("An error occurred while removing queue. Error was: '" + ex.Message + "'", 0, FeedbackType.CreateQueueError, operationId, feedbackCounter, ct);
				await SendFeedback("SQL;update;pnp_operation;opeSTATUSID;20", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
				await SendFeedback("Closing operation.", 100, FeedbackType.CreateQueueProgress, operationId, feedbackCounter, ct);
			}
		}

		/// <summary>
		/// Performs the three reported steps at progress 0, 33 and 66, then 100 at the end. Any
		/// thrown exception ends the run and lets the caller's catch close the operation as failed.
		/// </summary>
		private async Task DoDeleteQueueOnThisServer(Guid operationId, string id, string user, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info("Deleting queue (id:'" + id + "') On this server.");
			}
			await SendFeedback("Deleting queue of id '" + id + "' on this server: '" + Watchdoc.ServerId + "'", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);

			// Step 1: Safe checks
			await SendFeedback("Progress: Step 1/3... Running [Pre Processing]: Checking that the queue actually exist...", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			// A missing Watchdoc queue reports "UninstallWes" as successful and
			// "RemoveFromWatchdoc" as failed, then throws, so nothing is removed.
			var watchdocQueue = await GetWatchdocQueue(operationId, id, feedbackCounter, ct);
			if (watchdocQueue == null)
			{
				await SendProgressFeedback(new ProgressDetailsKvp()
				{
					Key = "UninstallWes",
					Advancement = ItemProgress.Success,
					Value = null
				}, 0, operationId, feedbackCounter, ct);
				await SendProgressFeedback(new ProgressDetailsKvp() { Key = "RemoveFromWatchdoc", Advancement = ItemProgress.Failed, Value = id, Reason = "Queue of id '" + id + "' does not exist on server '" + Watchdoc.ServerId + "'" }, 0, operationId, feedbackCounter, ct);
				throw new Exception("Queue of id '" + id + "' does not exist on server '" + Watchdoc.ServerId + "'.");
			}
			var queueName = watchdocQueue.Name;
			// The physical queue is looked up by the Watchdoc queue's name. A missing physical
			// queue is not an error; it only skips the physical removal in step 2.
			var installedQueue = await GetInstalledQueue(operationId, queueName, feedbackCounter, ct);
			// Sends the queue name through the feedback channel in the same SQL-shaped format used
			// for status updates.
			await SendFeedback("SQL;update;pnp_operation;opePRINTERNAME;" + queueName, 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			await SendFeedback("Progress: Step 1/3 complete. Queue '" + watchdocQueue.Name + "' found on watchdoc. " + (installedQueue != null ? "Queue is physically installed and will be removed." : "Queue is not physically installed on this server."), 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);

			// Step 2: Actually remove 
			await SendFeedback("Progress: Step 2/3... Running [Processing]: Removing printer...", 33, FeedbackType.CreateQueueProgress, operationId, feedbackCounter, ct);
			// Watchdoc removal comes first. If it reports false, the method throws before touching
			// the physical printer.
			if (!await UninstallPrinterFromWatchdoc(operationId, id, user, feedbackCounter, ct))
			{
				throw new Exception("Failed to remove queue from Watchdoc. See 'RemoveFromWatchdoc' Progress details in logs for more infos.");
			}
			// Physical removal is attempted only when step 1 found an installed queue. A failure
			// is reported as "RemoveQueue" failed and rethrown, so the verification step never
			// runs.
			if (installedQueue != null)
			{
				try
				{
					await UninstallPrinterPhysically(operationId, queueName, feedbackCounter, ct);
					await SendProgressFeedback(new ProgressDetailsKvp() { Key = "RemoveQueue", Advancement = ItemProgress.Success, Value = watchdocQueue.Name }, 0, operationId, feedbackCounter, ct);
				}
				catch (Exception ex)
				{
					await SendProgressFeedback(new ProgressDetailsKvp() { Key = "RemoveQueue", Advancement = ItemProgress.Failed, Value = watchdocQueue.Name, Reason = "An unexpected exception occured while trying to remove queue '" + watchdocQueue.Name + "'. Error was: '" + ex.Message + "'" }, 0, operationId, feedbackCounter, ct);
					throw;
				}
			}
			await SendFeedback("Progress: Step 2/3 complete. Printer is now uninstalled.", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);

			// Step 3: Safety checks
			await SendFeedback("Progress: Step 3/3... Running [Post Processing]: Checking that printer is correctly uninstalled...", 66, FeedbackType.CreateQueueProgress, operationId, feedbackCounter, ct);

			// Both lookups are repeated after removal. Each queue that still exists gets its own
			// "DeleteCheck" failure, and then a single exception covers both cases.
			var watchdocQueueAfterDelete = await GetWatchdocQueue(operationId, id, feedbackCounter, ct);
			var installedQueueAfterDelete = await GetInstalledQueue(operationId, queueName, feedbackCounter, ct);
			if (watchdocQueueAfterDelete != null)
			{
				await SendProgressFeedback(new ProgressDetailsKvp() { Key = "DeleteCheck", Advancement = ItemProgress.Failed, Value = id, Reason = "Queue of id '" + id + "' still exists on server: '" + Watchdoc.ServerId + "'." }, 0, operationId, feedbackCounter, ct);
			}
			if (installedQueueAfterDelete != null)
			{
				await SendProgressFeedback(new ProgressDetailsKvp() { Key = "DeleteCheck", Advancement = ItemProgress.Failed, Value = id, Reason = "Queue of name '" + watchdocQueue.Name + "' is still installed on server: '" + Watchdoc.ServerId + "'" }, 0, operationId, feedbackCounter, ct);
			}
			if (watchdocQueueAfterDelete != null || installedQueueAfterDelete != null)
			{
				throw new Exception("Failed to delete printer (id:'" + id + "', name:'" + watchdocQueue.Name + "' from server '" + Watchdoc.Server.Id + "'.");
			}
			// Reached only when neither the Watchdoc queue nor the installed queue remains. After
			// this the success status message and final 100% progress are sent.
			await SendProgressFeedback(new ProgressDetailsKvp() { Key = "DeleteCheck", Advancement = ItemProgress.Success, Value = id }, 0, operationId, feedbackCounter, ct);
			await SendFeedback("Progress: Step 3/3 complete. Printer '" + id + "' was removed successfully from server '" + Watchdoc.Server.Id + "'", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			await SendFeedback("SQL;update;pnp_operation;opeSTATUSID;19", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			await SendFeedback("Progress: Operation complete!", 100, FeedbackType.CreateQueueProgress, operationId, feedbackCounter, ct);

		}

		/// <summary>
		/// The "Successfully removed" message is sent only if `WinApi.DeletePrinter` returns
		/// without throwing. Any exception propagates to the caller, which reports "RemoveQueue" as
		/// failed.
		/// </summary>
		private async Task UninstallPrinterPhysically(Guid operationId, string name, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			await SendFeedback("Removing printer '" + name + "'...", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			WinApi.DeletePrinter(name);
			await SendFeedback("Successfully removed printer '" + name + "'.", 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
		}

	}
}
