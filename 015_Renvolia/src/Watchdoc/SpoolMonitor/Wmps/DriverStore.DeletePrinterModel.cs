/*
 * Deletes printer models across the master and its slave servers, runs driver store maintenance (a
 * reload), builds the server-to-server API URLs and starts synchronization. The master-side
 * commands run their real work as discarded Task.Run tasks, so callers return without waiting
 * while progress goes to WmpsOperationService logs. The maintenance and synchronize commands first
 * create an operation record and return its id; the delete and maintenance background runs end by
 * marking the operation Completed with a Succes or Failure status. Where a method acts on one
 * server, it reports failure as a reason string, and null means success. In mailbox mode, other
 * servers get their work as queued MailBoxService entries instead of direct HTTP calls.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System;
	using OperationType = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const.OperationType;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using System.Text;
	using Renvolia.Serialization;
	using Renvolia.Web;
	using Renvolia.Web.Client;

	public partial class DriverStore : IDriverStore, IDisposable
	{
		#region DeletePrinterModel


		/// <summary>
		/// Runs DeletePrinterModelOnAllServers on the thread pool and discards the task, so the
		/// caller returns at once. CancellationToken.None means nothing can stop the run, and an
		/// exception escaping it is not observed by the caller.
		/// </summary>
		private void FireAndForgetDeletePrinterModelMasterCommand(Guid operationId, string printerModelId)
		{
			_ = Task.Run(async () => await DeletePrinterModelOnAllServers(operationId, printerModelId, CancellationToken.None));
		}

		/// <summary>
		/// Iterate over all servers and tries to delete a printerModel.
		/// </summary>
		private async Task DeletePrinterModelOnAllServers(Guid operationId, string printerModelId, CancellationToken ct)
		{
			// Decides the final operation status in the finally block. It starts false, so an
			// exception before the local delete completes ends the operation as Failure.
			var operationSucces = false;
			// The slave list is read once, and its count appears in every progress value, e.g.
			// "2/3".
			var slaves = this.GetSlaves();
			var slavesCount = slaves.Count;
			var succesfullyUpdatedSlaves = 0;

			try
			{
				// A single-pass do/while(false) block: each break jumps to its end, so the finally
				// block closes the operation from one place whatever path was taken.
				do
				{
					// Step 1. Execute command localy
					var reasonThisServerFail =
						await this.DeletePrinterModelOnThisServer(printerModelId, operationId, ct);

					// DeletePrinterModelOnThisServer returns null on success and a reason string
					// otherwise.
					operationSucces = reasonThisServerFail == null;

					// A local failure stops before any slave is contacted, so slaves are never
					// asked to drop a model the master still has.
					if(!operationSucces)
					{
						// Failed to execute operation on local server. we don't need to go further.
						await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId,
							new ProgressDetailsKvp
							{
								Advancement = ItemProgress.Failed,
								Key = "DeleteModel",
								Reason = $"Failed to remove template on master('{this.Watchdoc.Server.Id}'): '{reasonThisServerFail}'",
								Value = printerModelId
							},
							"DeletePrinterModelOnAllServers", ct);

						// Goto finally and close operation.
						break;
					}

					await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId,
						new ProgressDetailsKvp
						{
							Advancement = ItemProgress.Success,
							Key = "DeleteModel",
							Reason = null,
							Value = printerModelId
						},
						"DeletePrinterModelOnAllServers", ct);

					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"Successfully Delete Printer template on server master '{this.Watchdoc.Server.Id}'." +
						$" Now pushing the change on all other servers ({slavesCount} servers.)...",
						"DeletePrinterModelOnAllServers", (int)MessageType.Information, ct);

					// In mailbox mode, slaves are not called here; one request per slave is queued
					// and executed later, and the loop then breaks.
					if (this.Watchdoc.MailBoxService.IsModeMailbox)
					{
						// Mailbox mode case: write enqueue request in db to make other servers execute DeletePrinterModel.
						try
						{
							// The model id travels as the "Id" field of the payload, and the
							// operation id as a string ties each queued entry to this operation.
							await this.Watchdoc.MailBoxService.EnqueueMultiple(
								operationId.ToString(),
								slaves.Select(s => s.Id).ToArray(),
								(int) OperationType.DeletePrinterModel,
								null,
								new JsonObject
								{
									{"Id", JsonValue.FromValue(printerModelId)},
								},
								ct);

							// Enqueueing counts as done for every slave at once, so Value reads
							// e.g. "3/3" for three slaves.
							await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId,
								new ProgressDetailsKvp
								{
									Advancement = ItemProgress.Success,
									Key = "SynchronizeDeleteModel",
									Reason = $"Enqueued Delete printer template operations to be executed locally later.",
									Value = $"{slavesCount}/{slavesCount}"
								},
								"DeletePrinterModelOnAllServers", ct);

						}
						catch (Exception e)
						{
							// Value "0/N" records that no slave got the request, and
							// operationSucces is then cleared so the operation ends as Failure.
							await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId,
								new ProgressDetailsKvp
								{
									Advancement = ItemProgress.Success,
									Key = "SynchronizeDeleteModel",
									Reason = $"An unexpected exception occured while enqueueing Delete" +
									         $" Printer Template operations." +
									         $" Error was: '{e.Message}'",
									Value = $"0/{slavesCount}"
								},
								"DeletePrinterModelOnAllServers", ct);

							operationSucces = false;
						}

						// Goto finally.
						break;
					}

					// Step2. Execute command on all other Servers.
					foreach (var slave in slaves)
					{
						// Each slave call gets its own two-minute token, independent of ct. A
						// failing slave is only logged, and the loop goes on to the next one.
						var reasonSlaveFail =
							await this.DeletePrinterModelOnOtherServer(
								printerModelId,
								operationId,
								slave,
								new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);

						if (reasonSlaveFail == null)
						{
							// Compared with slavesCount in the finally block to choose Success or
							// Warning.
							succesfullyUpdatedSlaves++;
							await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
								$"Successfully Delete Printer Template on server '{slave.Id}'.",
								"DeletePrinterModelOnAllServers", (int)MessageType.Information, ct);
						}
						else
						{
							await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
								$"Failed to Delete Printer Template on server '{slave.Id}'." +
								$" Reason: '{reasonSlaveFail}'",
								"DeletePrinterModelOnAllServers", (int)MessageType.Error, ct);
							// The second log tells the operator how to recover a slave whose store
							// no longer matches the master's.
							await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
								$"Server '{slave.Id}' driver store will be desynch! Manual intervention required. Copy DriverStore folder from '{this.Watchdoc.Server.Id}'" +
								$" and totally replace the one in server '{slave.Id}'." +
								$" Then run reload DriverStore for this server and check synchronisation to make sure it is correctly synched.",
								"DeletePrinterModelOnAllServers", (int)MessageType.Error, ct);
						}
					}
					// Leaves the single-pass block after every slave has been tried.
					break;
				}
				while (false);
			}
			catch (Exception e)
			{
				// Any exception here, including a failed log write, marks the operation failed.
				// Some slaves may already have deleted the model, hence the advice to check
				// synchronisation.
				operationSucces = false;
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					$"An unexpected exception occured while Deleting Printer Template." +
					$" Error was: '{e.Message}'." +
					$" Please check synchronisation above all servers before doing anything else.",
					"DeletePrinterModelOnAllServers", (int)MessageType.Error, ct);
			}
			finally
			{
				// In mailbox mode the SynchronizeDeleteModel progress was already written inside
				// the block, so only the direct-call path writes its summary here.
				if (!this.Watchdoc.MailBoxService.IsModeMailbox)
				{
					if (operationSucces)
					{
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
							$"Delete Printer Model succesfull on master." +
							$" out of {slavesCount} slave servers, {succesfullyUpdatedSlaves} have been correctly updated.",
							"DeletePrinterModelOnAllServers", (int)MessageType.Information, ct);

						// Example: with 3 slaves of which 2 succeeded, Advancement is Warning, the
						// Reason says 1 server failed, and Value is "2/3". Slave failures never
						// clear operationSucces, so the operation still ends as Succes.
						await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId,
							new ProgressDetailsKvp
							{
								Advancement = succesfullyUpdatedSlaves == slavesCount ? ItemProgress.Success : ItemProgress.Warning,
								Key = "SynchronizeDeleteModel",
								Reason = succesfullyUpdatedSlaves == slavesCount ? null :
									$"Out of {slavesCount} slave servers," +
									$" failed to synchronize {slavesCount - succesfullyUpdatedSlaves} servers." +
									" Check log to identify them" +
									" and fix their issue, then use 'Synchronize Driver' functionnality.",
								Value = $"{succesfullyUpdatedSlaves}/{slavesCount}"
							},
							"DeletePrinterModelOnAllServers", ct);
					}
					else
					{
						// Value shows how many slaves had been updated before the error, e.g.
						// "0/3" when the local delete failed.
						await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId,
							new ProgressDetailsKvp
							{
								Key = "SynchronizeDeleteModel",
								Value = $"{succesfullyUpdatedSlaves}/{slavesCount}",
								Reason = "An error occured before or while synchronizing servers",
								Advancement = ItemProgress.Failed
							},
							"DeletePrinterModelOnAllServers", ct);
					}
				}

				// Runs on every path, so the operation is always marked Completed, with its status
				// taken from operationSucces.
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId,
					(int) OperationStep.Completed,
					operationSucces ? (int) Const.OperationStatus.Succes : (int) Const.OperationStatus.Failure, ct);
			}
		}

		/// <summary>
		/// 1. Delete printerModel to local Store.
		/// 2. Update local Lookup
		/// </summary>
		public async Task<string> DeletePrinterModelOnThisServer(string printerModelId, Guid? operationId, CancellationToken ct)
		{
			// Set before any check, so the timestamp moves even when the id is unknown or the
			// delete fails.
			this.LastModifiedUTC = DateTime.UtcNow;

			try
			{
				// An unknown id gives back a reason rather than throwing, and
				// DeletePrinterModelOnAllServers then logs Failed and stops.
				if (!this.ModelInfosLookup.ContainsKey(printerModelId))
				{
					return $"Cannot delete printerModel of id '{printerModelId}'" +
					       $" because it does not exists.";
				}

				// The entry is removed from memory first, so the file written below is rebuilt
				// from the lookup without it.
				this.ModelInfosLookup.Remove(printerModelId);

				var lookupPath = Path.Combine(this.DriverStorePath, "lookup.json");
				// lookup.json is not edited in place: it is deleted and written again in full from
				// the in-memory lookup.
				File.Delete(lookupPath);

				using (var fs = File.Create(lookupPath))
				{
					using (var writer = new CrystalJsonStreamWriter(fs, CrystalJsonSettings.Json, null, true))
					{
						using (var obj = writer.BeginObjectFragment(ct))
						{
							// Each remaining entry becomes one field of a single JSON object keyed
							// by model id. An empty lookup gives an empty object.
							foreach (var mil in this.ModelInfosLookup)
							{
								obj.WriteField(mil.Key, mil.Value);
							}
						}
						// Flushes the buffered JSON to the file stream before the writer and
						// stream are disposed.
						await writer.FlushAsync(ct);
					}
				}
			}
			catch (Exception e)
			{
				// Every exception is turned into a reason string, so callers handle all failures
				// through the same null check.
				return $"An unexpected exception occured" +
				       $" while removing printer Model of id '{printerModelId}'. Error was: '{e.Message}'";
			}

			// null signals success to DeletePrinterModelOnAllServers.
			return null;
		}
		
		/// <summary>
		/// Calls slave server to delete PrinterModel.
		/// </summary>
		/// <returns>If not null, string is the fail reason.</returns>
		private async Task<string> DeletePrinterModelOnOtherServer(string printerModelId, Guid operationId, ServerDescription target, CancellationToken ct)
		{
			var serverUri = target.Uri;
			try
			{
				using (var client = this.Watchdoc.QueueInstallerService.CreateWebClient(serverUri, 300, 300, 300))
				{
					// The model id goes into the URL values, and it is also sent in the POST body
					// below.
					var url = this.GenerateDeletePrinterModelOnTargetServerUrl(printerModelId);

					if (Sioux.IsInfo)
						Sioux.Info(
							$"Sending request to delete PrinterModel on server: '{target.Id}' url: '{url}' Verb: 'POST'");

					// The body is the UTF-8 bytes of a JSON object {"Id": printerModelId}.
					var resultAdd = await client.PostAsync(url,
						Encoding.UTF8.GetBytes(CrystalJson.Serialize(new {Id = printerModelId})).AsSlice(), ct);

					// A success status code is not enough: the response body must also carry
					// isSucces = true.
					if (resultAdd.Response.IsSuccessStatusCode)
					{
						var data = resultAdd.Response.GetBodyAsJson().AsObject(true);
						var isSucces = data.Get<bool>("isSucces");

						if (isSucces)
						{
							// Everything is fine, return null explaining that there is no reason of failure.
							return null;
						}

						// The target's own reason is returned when present. If it is absent, a
						// generic message naming the status code stands in.
						var reason = data.Get<string>("reason");

						return reason ??
						       $"Call was successfull (Status Code: '{resultAdd.Response.StatusCode}')" +
						       $" but server did not assert succes, without specifying a reason.";
					}

					if (Sioux.IsError)
						Sioux.Error(
							$"An error occurred while contacting server: '{target.Id}' in order to delete PrinterModel." +
							$" Status code is: '{resultAdd.Response.StatusCode}'" +
							$" error is: '{resultAdd.Response.ReasonPhrase}'");

					// For a non-success status, the returned reason includes the status code and
					// ReasonPhrase.
					return
						$"An error occurred while contacting server: '{target.Id}' in order to delete PrinterModel." +
						$" Status code is: '{resultAdd.Response.StatusCode}'" +
						$" error is: '{resultAdd.Response.ReasonPhrase}'." +
						" Make sure the server is up and running.";
				}
			}
			catch (Exception e)
			{
				// Network errors, timeouts from the two-minute token and body parse errors all
				// become a returned reason, never a thrown exception.
				if (Sioux.IsError)
					Sioux.Error(
						$"An error occurred while contacting server: '{target.Id}' in order to add driver, error is: '{e.Message}'", e);

				return $"An error occurred while contacting server: '{target.Id}' in order to add driver, error is: '{e.Message}'";
			}
		}
		#endregion

		#region Maintenance

		/// <summary>
		/// Start a operation to execute Maintenance on one or all servers.
		/// After this method, calling service operations may stop since it has an int mode
		/// where the action is sent through mail and has to be read by other (or self) servers.
		/// </summary>
		public async Task<Guid> ExecuteMaintenanceMasterCommand(bool allServers, List<string> servers, string user, CancellationToken ct)
		{
			// The new id is used in the operation record, the log entries and the mailbox queue,
			// and it is returned so the caller can follow progress.
			var operationId = Guid.NewGuid();

			// Both target fields are "all", the one chosen server id, or null when several or none
			// were given. The description shows a count instead, e.g. three servers give "Server:
			// '3'".
			await this.Watchdoc.WmpsOperationService.CreateOperationAsync(
				operationId,
				(int) OperationType.DriverStoreMaintenance,
				ct,
				$"{user};",
				null,
				null,
				allServers ? "all" : (servers == null ? null : servers.Count == 1 ? servers[0] : null),
				allServers ? "all" : (servers == null ? null : servers.Count == 1 ? servers[0] : null),
				$"Master server received Execute Driver Store Maintenance Command." +
				$" Server: '{(allServers ? "all" : (servers == null ? null : servers.Count == 1 ? servers[0] : String.Format("{0}", servers.Count)))}'");

			// allServers replaces any servers argument. It lists this master first, so its own
			// reload starts before any slave is reached.
			if (allServers)
			{
				// The master is included so it runs its maintenance locally, then every slave.
				servers = new List<string> { this.Watchdoc.ServerId };
				// Slave ids are appended after the master's, in the order GetSlaves returns them.
				servers.AddRange(this.GetSlaves().Select(s => s.Id));
			}

			// user can pass by api sync http request without server transmitting behind a firewall.
			// In such a case, the call must return now but continue to run on the server.
			this.FireAndForgetMaintenancesMasterCommand(operationId, servers, ct);

			// Returns as soon as the background run is started, before any server has done its
			// maintenance.
			return operationId;
		}

		/// <summary>
		/// Call ExecuteMaintenanceMasterCommand sync but ignore results, we just wait for errors if they occurs.
		/// </summary>
		private void FireAndForgetMaintenancesMasterCommand(Guid operationId, List<string> serverIds, CancellationToken ct)
		{
			// Unlike the other fire-and-forget starters here, this one passes the caller's ct on
			// to the background run.
			_ = Task.Run(() => { return this.ExecuteMaintenancesMasterCommand(operationId, serverIds, ct); });
		}

		/// <summary>
		/// Execute Maintenance on every chosen servers. The task can throw exceptions and write them in service operation log.
		/// </summary>
		private async Task ExecuteMaintenancesMasterCommand(Guid operationId, List<string> serverIds, CancellationToken ct)
		{
			// Only a mailbox enqueue failure sets this. HTTP failures inside
			// ExecuteMaintenanceOnOtherServer are logged there but leave the status as Succes.
			var failed = false;

			// Execute command on every chosen servers.
			foreach (var serverId in serverIds)
			{
				// The master's own id starts a local reload without awaiting it, so the loop moves
				// on at once.
				if (serverId == this.Watchdoc.ServerId)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(
						operationId,
						$"Spinning DriverStoreMaintenance (Reload DriverStore) task" +
						$" on server master: '{serverId}' ({this.Watchdoc.Server.Name})",
						"ExecuteMaintenanceMasterCommand", (int)MessageType.Information, ct);

					this.FireAndForgetMaintenanceOnThisServer(operationId);
				}
				else
				{
					// Without mailbox mode, slaves are called one at a time, and each call is
					// awaited before the next.
					if (!this.Watchdoc.MailBoxService.IsModeMailbox)
					{
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(
							operationId,
							$"Spinning DriverStoreMaintenance (Reload DriverStore) task" +
							$" on server slave: '{serverId}')",
							"ExecuteMaintenanceMasterCommand", (int)MessageType.Information, ct);

						await this.ExecuteMaintenanceOnOtherServer(operationId, serverId, ct);
					}

					// Else case, wait for other server operations and don't do anything here, because server is in mailbox mode.
				}
			}

			// Eventualy, send all DriverStoreMaintenance (Reload DriverStore) tasks by mail if possible.
			if (this.Watchdoc.MailBoxService.IsModeMailbox)
			{
				try
				{
					// The master's id is left out because its maintenance was already started
					// locally.
					var targets = serverIds
						.Where(s => s != this.Watchdoc.ServerId)
						.ToArray();

					// Nothing is enqueued when only the master was chosen.
					if (targets.Length != 0)
					{
						// The payload is empty: the queued entry needs nothing beyond its type and
						// the operation id.
						await this.Watchdoc.MailBoxService.EnqueueMultiple(
							operationId.ToString(),
							targets,
							(int) OperationType.DriverStoreMaintenance,
							null,
							JsonObject.Empty, ct);

						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
							$"All maintenance (Reload DriverStore) tasks have been enqueued" +
							$" to be executed later on {targets.Length} servers.",
							"ExecuteMaintenanceMasterCommand", (int)MessageType.Information, ct);
					}
				}
				catch (Exception e)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"An unexpected error occured while enqueueing maintenance (Reload DriverStore) operations to be executed later." +
						$" Error was: '{e.Message}'",
						"ExecuteMaintenanceMasterCommand", (int)MessageType.Error, ct);

					failed = true;
				}
			}

			// Eventualy operation has finished inform opertion.
			if (!failed)
			{
				// Written only when enqueueing did not fail. It means the tasks were started, not
				// that they have finished.
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					$"All maintenance (Reload DriverStore) tasks have been spinned. For more infos, read Watchdoc logs of concerned servers.",
					"ExecuteMaintenanceMasterCommand", (int)MessageType.Information, ct);
			}

			// Marks the operation Completed. The status is Failure only when enqueueing threw.
			await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId,
				(int) OperationStep.Completed,
				!failed ? (int) Const.OperationStatus.Succes : (int) Const.OperationStatus.Failure, ct);
		}

		/// <summary>
		/// Send a request to another server to start its Maintenance.
		/// </summary>
		private async Task ExecuteMaintenanceOnOtherServer(Guid operationId, string serverId, CancellationToken ct)
		{
			// 1. get target location
			var serverDescriptionResult = await this.Watchdoc.QueueInstallerService.GetServer(serverId);
			// GetServer returns a tuple: Item1 is the description and Item3 any lookup error.
			// Item2 is not used here.
			var serverDescription = serverDescriptionResult.Item1;
			var serverException = serverDescriptionResult.Item3;
			// A lookup error is logged and the method returns without throwing, so the caller's
			// loop goes on to the next server.
			if (serverException != null)
			{
				if (Sioux.IsError)
					Sioux.Error(
						$"An error occurred while trying to get server from its id: '{serverId}'." +
						$" Error was: '{serverException}'");
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					$"An error occurred while trying to get server from its id: '{serverId}'" +
					$" in order to execute Driver Store maintenance. Error was: '{serverException}'",
					"ExecuteMaintenanceOnOtherServer", (int)MessageType.Error, ct);
				// Returns before serverDescription is used, since the lookup failed.
				return;
			}

			var serverUri = serverDescription.Uri;

			try
			{
				using (var client = this.Watchdoc.QueueInstallerService.CreateWebClient(serverUri, 300, 300, 300))
				{
					// The operation id goes in both the URL and the body, so the target can log
					// under the same operation.
					var url = this.GenerateExecuteMaintenanceOnTargetServerUrl(operationId);

					if (Sioux.IsInfo)
						Sioux.Info(
							$"Sending request to start driver store maintenance on server: '{serverId}'" +
							$" url: '{url}' Verb: 'POST'");

					var resultAdd = await client.PostAsync(url,
						Encoding.UTF8.GetBytes(CrystalJson.Serialize(new {OperationId = operationId})).AsSlice(), default(DspSettings.Post), ct);

					// Only the status code is checked, and the body is not read. Success means the
					// target accepted the request, not that its reload finished.
					if (resultAdd.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo)
							Sioux.Debug(
								$"server: '{serverId}' successfully called to execute driver store maintenance on itself.");

						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
							$"server: '{serverId}'" +
							$" successfully called to execute driver store maintenance on itself.",
							"ExecuteMaintenanceOnOtherServer", (int)MessageType.Information, ct);

						return;
					}

					if (Sioux.IsError)
						Sioux.Error(
							$"An error occurred while contacting server: '{serverId}'" +
							$" in order to Execute driver store maintenance. Status code is: '{resultAdd.Response.StatusCode}'" +
							$" error is: '{resultAdd.Response.ReasonPhrase}'");

					// A non-success status is logged to the operation, and the method returns
					// normally.
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"An error occurred while contacting server: '{serverId}'" +
						$" in order to execute driver store maintenance. Status code is: '{resultAdd.Response.StatusCode}'" +
						$" error is: '{resultAdd.Response.ReasonPhrase}'",
						"ExecuteMaintenanceOnOtherServer", (int)MessageType.Error, ct);
					return;
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged to both Sioux and the operation, then swallowed, so the
				// maintenance loop continues.
				if (Sioux.IsError)
					Sioux.Error(
						$"An error occurred while contacting server: '{serverId}'" +
						$" in order to execute driver store maintenance, error is: '{e.Message}'", e);

				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					$"An error occurred while contacting server: '{serverId}' in order to execute driver store maintenance, error is: '{e.Message}'",
					"ExecuteMaintenanceOnOtherServer", (int)MessageType.Error, ct);
			}
		}

        /// <summary>
        /// Triggers this server driver store maintenance fire and forget
        /// </summary>
        public void FireAndForgetMaintenanceOnThisServer(Guid operationId)
        {
            // CancellationToken.None: once started, the local reload cannot be cancelled by the
            // request that triggered it.
            _ = Task.Run(() =>
            {
                return this.ExecuteMaintenanceOnThisServer(operationId, CancellationToken.None);
            });
        }

        public async Task ExecuteMaintenanceOnThisServer(Guid operationId, CancellationToken ct)
        {
	        // Notes: this is the only command that does not write in operation monitoring.
	        // This feature is linked with MAINTENANCE status.
	        // Since maintenance is just a "reload driver store" jg job on every server,
	        // we don't need monitoring since there will be logs of reload driverstores.

			// 1. Reload driverstore on this server.
			if (Sioux.IsInfo) Sioux.Info($"Executing DriverStore Maintenance: Reloading DriverStore and printer models configuration");
			// Both init flags are reset before InitAsync runs again. The store path is read fresh
			// from the general configuration's driver-store-path value.
			IsInit = false;
            IsInitCalled = false;
            await InitAsync(this.Watchdoc.ConfigGeneral.GetString("driver-store-path"), ct);
        }

        #endregion

        #region UrlUtils
        /// <summary>
        /// Each URL builder combines the "/api/2.0/pnp" base, an action name and an anonymous
        /// object whose properties become the URL values.
        /// </summary>
        private string GenerateOverrideConfigOnTargetServerUrl(Guid operationId)
		{
			//sends operationId
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-override-model-config", new
			{
				operationId
			});
		}

		private string GenerateAddDriverOnTargetServerUrl(Guid operationId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-add-driver-on-this-server", new
			{
				operationId
			});
		}

		/// <summary>
		/// offset and size go into the URL values, so one part of a driver package can be requested
		/// at a time.
		/// </summary>
		private string GenerateDownloadPackagePartUrl(string driverId, int offset, int size)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-dl-package-part", new
			{
				driverId, offset, size
			});
		}

		private string GenerateDownloadPackageUrl(string driverId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-dl-package", new
			{
				driverId
			});
		}

		private string GenerateUpdateDriverOnTargetServerUrl(Guid operationId, string driverId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-update-driver-on-this-server", new
			{
				driverId, operationId
			});
		}

		private string GenerateUpdateDriverCatOnTargetServerUrl(Guid operationId, string driverId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-update-driver-cat-on-this-server", new
			{
				driverId, operationId
			});
		}

		private string GenerateSynchronizeServerUrl(Guid operationId, string user)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-synchronize-server", new
			{
				operationId, user
			});
		}

		private string GenerateAskSynchUrl(Guid operationId, string serverId, string user)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-ask-for-synch", new
			{
				serverId, operationId, user
			});
		}

		private string GenerateDeleteDriverOnTargetServerUrl(Guid operationId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-delete-driver-on-this-server", new
			{
				operationId
			});
		}

		/// <summary>
		/// The empty anonymous object means this URL carries no values.
		/// </summary>
		private string GenerateAddPrinterModelOnTargetServerUrl()
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-add-printer-model-on-this-server", new
			{
			});
		}

		private string GenerateUpdatePrinterModelOnTargetServerUrl(string id)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-update-printer-model-on-this-server", new
			{
				id
			});
		}
		
		/// <summary>
		/// The Id is placed in the URL values as well, and DeletePrinterModelOnOtherServer also
		/// sends it in the POST body.
		/// </summary>
		private string GenerateDeletePrinterModelOnTargetServerUrl(string printerModelId)
		{
			// sends printerModelId as body
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-delete-printer-model-on-this-server", new
			{
				Id = printerModelId
			});
		}

		private string GenerateExecuteMaintenanceOnTargetServerUrl(Guid operationId)
		{
			//sends operationId
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "driverstore-maintenance-on-this-server", new
			{
				operationId
			});
		}

		#endregion

		#region Synchronize

		/// <summary>
		/// Start a operation to synchronize server(s) to this one.
		/// After this method, calling service operations may stop since it has an int mode
		/// where the action is sent through mail and has to be read by other (or self) servers.
		/// </summary>
		public async Task<Guid> SynchronizeServersMasterCommand(bool allServers, List<string> servers, string user, CancellationToken ct)
		{
			// Follows the same create-operation-then-run-in-background pattern as
			// ExecuteMaintenanceMasterCommand.
			var operationId = Guid.NewGuid();

			await this.Watchdoc.WmpsOperationService.CreateOperationAsync(
				operationId,
				(int) OperationType.SynchronizeDriverStore,
				ct,
				$"{user};",
				null,
				null,
				allServers ? "all" : (servers?.Count == 1 ? servers[0] : null),
				allServers ? "all" : (servers?.Count == 1 ? servers[0] : null),
				$"Master server received DriverStore Synchronize server Command." +
				$" Servers: '{(allServers ? "all" : (servers == null ? null : servers.Count == 1 ? servers[0] : String.Format("{0}", servers.Count)))}'");

			// Unlike maintenance, allServers lists only the slaves here; the master's own id is
			// not added.
			if (allServers)
			{
				servers = this.GetSlaves().Select(s => s.Id).ToList();
			}

			// user can pass by api sync http request without server transmitting behind a firewall.
			// In such a case, the call must return now but continue to run on the server.
			this.FireAndForgetSynchronizeServersMasterCommand(operationId, servers);

			// Returns the operation id while the synchronization keeps running in the background.
			return operationId;
        }

        /// <summary>
        /// Runs DoSynchronizeServersMasterCommand on the thread pool with CancellationToken.None
        /// and discards the task, so the request's token never reaches it.
        /// </summary>
        private void FireAndForgetSynchronizeServersMasterCommand(Guid operationId, List<string> serverIds)
        {
            _ = Task.Run(async () => await this.DoSynchronizeServersMasterCommand(operationId, serverIds, CancellationToken.None));
        }

        #endregion
    }
}
