/*
 * Runs the master side of keeping each server's driver store in step with the master, and reports
 * the outcome through one tracked operation per command. In mailbox mode, a synchronize command
 * takes a snapshot of Cache and ModelInfosLookup under a read lock and enqueues it for every
 * target server in one call. Otherwise it asks each remote server in turn through
 * SynchronizeSlaveIfNecessary. A check command creates the operation record, expands "all" into
 * the slave ids and runs the check on a background task, returning the operation id straight away.
 * Each remote check posts the same snapshot to the target's check endpoint and races the reply
 * against a 15-second delay.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Diagnostics;
	using System.IO.Compression;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.InfParser;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Web;
	using PdfSharp.Pdf.Filters;

	[DebuggerDisplay("IsInit:{IsInit}")]
	public partial class DriverStore : IDriverStore, IDisposable
	{

		/// <summary>
		/// One logging sink shared by every DriverStore instance. Calls below test IsError or
		/// IsInfo first, so message strings are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new("Driver", "DriverStore");

		/// <summary>
		/// Reads driver settings from a JSON object: the inf and model path arrays go through
		/// DriverStore.ToPaths, and the other values are read by their exact key strings.
		/// </summary>
		public class DriverJsonConfig
		{
			public string[] InfPaths { get; }
			public string[] ModelPaths { get; }
			public string ArchivePath { get; }
			public bool IsSecure { get; set; }
			public string? Cat { get; set; }
			public string DriverName { get; set; }

			public DriverJsonConfig(JsonObject config)
			{
				this.InfPaths = DriverStore.ToPaths(config.GetArray("infpaths"));
				this.DriverName = config.Get<string>("driverName");
				this.ModelPaths = DriverStore.ToPaths(config.GetArray("modelpaths"));
				this.ArchivePath = config.Get<string>("archivepath");
				this.IsSecure = config.Get<bool>("isSecure");
				this.Cat = config.Get<string>("cat");
			}
		}

		#region Mailbox Synchronize Command

		/// <summary>
		/// Handles both delivery modes for a synchronize request, and marks operationId Completed
		/// in every branch. In mailbox mode, success only means the work was enqueued. Otherwise,
		/// success means no target server failed or threw.
		/// </summary>
		private async Task DoSynchronizeServersMasterCommand(Guid operationId, List<string> serverIds, CancellationToken ct)
		{
			var failedServers = new List<string>();
			var operationsStarted = new List<Guid>();

			if (this.Watchdoc.MailBoxService.IsModeMailbox)
			{
				try
				{
					// Only a MasterServer provides the id, alias, name and URI that are sent to
					// the slaves as the Master entry, so any other server type ends in the failure
					// branch.
					if (!(this.Watchdoc.Server is MasterServer master))
						throw new InvalidOperationException("Could not enqueue Synch operation because this server failed to be cast as a MasterServer.");

					var masterDescription = new ServerDescription
					{
						Id = master.Id,
						DnsAlias = master.DnsAlias,
						Name = master.Name,
						Uri = master.Uri.AbsoluteUri.Replace("dummy", "https")
					};

					JsonObject synchEventParams;
					// The read lock keeps Cache and ModelInfosLookup from changing while they are
					// copied into JSON. The lock is released before the awaits below, so it is
					// never held across network or queue calls.
					using (ThreadMaster.GetReadLock(Lock))
					{
						synchEventParams = new JsonObject
						{
							{"OperationId", JsonValue.FromValue(operationId) },
							{"Cache", JsonArray.FromValues(Cache) },
							{"ModelInfosLookup", JsonArray.FromValues(ModelInfosLookup) },
							{"Master", JsonObject.FromObject(masterDescription) }
						};
					}

					// One call enqueues the same parameters for every id in serverIds, so the
					// operation is recorded as successful once enqueueing succeeds, not once the
					// servers have run it.
					await Watchdoc.MailBoxService.EnqueueMultiple(operationId.ToString(), serverIds.ToArray(), Const.OP_SYNCH_DRV, null, synchEventParams, ct);
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Synch operations enqueued to be executed later locally on {serverIds.Count} servers.", nameof(DoSynchronizeServersMasterCommand), ct: ct);
					await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_SUCCESS, ct);
				}
				catch (Exception e)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured while enqueueing Synch operations to be executed locally. Error was: '" + e.Message + "'", nameof(DoSynchronizeServersMasterCommand), messageType: (int)MessageType.Failure, ct: ct);
					await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
				}
			}
			else
			{
				try
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Checking if servers are synchronized with Master...", nameof(DoSynchronizeServersMasterCommand), ct: ct);

					foreach (var serverId in serverIds)
					{
						// The master's own id is skipped because its store is the source being
						// compared against.
						if (serverId == Watchdoc.ServerId) continue; // Same process

						try
						{
							await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Checking DriverStore synchronisation for server: '{serverId}'...)", nameof(DoSynchronizeServersMasterCommand), ct: ct);

							// Each server gets its own fresh two-minute token, not ct, so one slow
							// server cannot use up the time of the others.
							var (alreadySync, synchOperationScheduled, synchOperationId, reason) = await this.Watchdoc.DriverStore.SynchronizeSlaveIfNecessary(operationId, serverId, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);

							if (Watchdoc.MailBoxService.IsModeMailbox)
							{
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, reason ?? "Synch operation enqueued to be executed later locally.", nameof(DoSynchronizeServersMasterCommand), ct: ct);
							}

							// An already-synced server counts as neither started nor failed. Only
							// ids of scheduled synch operations are collected for the summary.
							if (alreadySync)
							{
								await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server: '{serverId}' was already correctly synched.", nameof(DoSynchronizeServersMasterCommand), ct: ct);
							}
							else if (synchOperationScheduled)
							{
								await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server '{serverId}' is desynch. Reason: '{reason}'. Synch operation started: '{synchOperationId}'", nameof(DoSynchronizeServersMasterCommand), ct: ct);
								operationsStarted.Add(synchOperationId);
							}
							else
							{
								await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server '{serverId}' is either offline, desynch, or server version miss match, because synch operation cannot be started. Reason: '{reason}'", nameof(DoSynchronizeServersMasterCommand), messageType: (int)MessageType.Error, ct: ct);
								failedServers.Add(serverId);
							}
						}
						catch (Exception ex)
						{
							// A failure on one server is recorded and the loop goes on to the next
							// id.
							await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An unexpected exception occured while checking synch for '{serverId}'. . Error was: '" + ex.Message + "'", nameof(DoSynchronizeServersMasterCommand), messageType: (int)MessageType.Error, ct: ct);
							failedServers.Add(serverId);
						}
					}
				}
				catch (Exception e)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An unexpected exception occured while checking synch. Error was: '" + e.Message + "'", nameof(DoSynchronizeServersMasterCommand), messageType: (int)MessageType.Error, ct: ct);
				}
				finally
				{
					// The summary names up to nine failed servers. For example, 3 failures list
					// their ids, while 12 failures only give the count "12 failed to synchronize."
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"All servers have been asked to synchronize themselves if necessary. " +
						(operationsStarted.Count == 0
							? $"No synch operation started."
							: $"{operationsStarted.Count} synch operations started.") + " " +

						(failedServers.Count == 0
							? ""
							: failedServers.Count < 10
								? $"Servers '{String.Join(", ", failedServers)}' failed to synchronize."
								: $"{failedServers.Count} failed to synchronize."), nameof(DoSynchronizeServersMasterCommand), failedServers.Count == 0 ? (int)MessageType.Information : (int)MessageType.Error, ct);

					// Any entry in failedServers turns the whole operation into a failure.
					await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, (failedServers.Count == 0 ? Const.STATUS_OP_SUCCESS : Const.STATUS_OP_FAILURE), ct);
				}
			}
		}

		#endregion

		#region Mailbox CheckDriversStoreSynchro Command

		/// <summary>
		/// Ask to check if DriverStore is synch
		/// </summary>
		public async Task<Guid> CheckDriverStoreSynchroMasterCommand(bool allServers, List<string>? servers, string user, CancellationToken ct)
		{
			// This id is returned to the caller and ties together every log line and the final
			// status of this command.
			var operationId = Guid.NewGuid();

			// The two target arguments are "all", the single server id when exactly one is given,
			// or null when several servers or none are given.
			await Watchdoc.WmpsOperationService.CreateOperationAsync
			(
				operationId,
				66,
				ct,
				$"{user};",
				null,
				null,
				allServers ? "all" : (servers != null && servers.Count == 1) ? servers[0] : null,
				allServers ? "all" : (servers != null && servers.Count == 1) ? servers[0] : null,
				String.Format("Master server received Check DriverStore synchronisation Command. Servers: '{0}'", allServers ? "all" : servers!=null && servers.Count == 1 ? servers[0] : (servers?.Count))
			);

			// When allServers is set, the given list is replaced by the ids of all slaves.
			if (allServers)
			{
				servers = this.GetSlaves().Select(s => s.Id).ToList();
			}

			// Checking without synchronizing is refused in mailbox mode, and the operation is
			// marked failed straight away.
			if (Watchdoc.MailBoxService.IsModeMailbox)
			{
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Check Synchro feature is disabled in mailbox mode. You can directly use 'Synchronize' command. It will check synchronization and start synch operations if necessary.", "CheckDriverStoreSynchro", messageType: (int)MessageType.Failure, ct: ct);
				this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
			}
			else
			{
				// Runs in the background, so the caller gets the id at once and follows progress
				// through the operation service. If servers is null here, the loop in
				// DoCheckSynchroMasterCommand throws, and the error is logged and the operation
				// marked failed.
				FireAndForgetCheckSynchroMasterCommand(operationId, servers);
			}

			return operationId;
		}

		private void FireAndForgetCheckSynchroMasterCommand(Guid operationId, List<string> serverIds)
		{
			// Uses CancellationToken.None, so only the per-server timeouts can stop the work once
			// it has started.
			_ = Task.Run(() => DoCheckSynchroMasterCommand(operationId, serverIds, CancellationToken.None));
		}

		/// <summary>
		/// Checks each server one after another and folds the results into one flag. For example,
		/// results true, false, true give false, and the operation ends as a failure.
		/// </summary>
		private async Task DoCheckSynchroMasterCommand(Guid operationId, List<string> serverIds, CancellationToken ct)
		{
			var allServerSync = true;
			try
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Checking if servers are synchronized with Master...", nameof(DoCheckSynchroMasterCommand), ct: ct);
				foreach (var serverId in serverIds)
				{
					if (serverId == Watchdoc.ServerId) continue; // Same process

					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Checking DriverStore synchronisation for server: '{serverId}'...)", nameof(DoCheckSynchroMasterCommand), ct: ct);
					// Each remote check gets its own two-minute token, separate from ct.
					var result = await CheckDriverStoreSynchroOnOtherServer(operationId, serverId, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
					allServerSync = result && allServerSync;
				}
			}
			catch (Exception e)
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An unexpected exception occured while checking synch. Error was: '" + e.Message + "'", nameof(DoCheckSynchroMasterCommand), messageType: (int)MessageType.Error, ct: ct);
				allServerSync = false;
			}
			finally
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"All servers have been checked.", nameof(DoCheckSynchroMasterCommand), ct: ct);
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, (allServerSync ? Const.STATUS_OP_SUCCESS : Const.STATUS_OP_FAILURE), ct);
			}
		}

		/// <summary>
		/// Returns true only when the server replies with Success true. It returns false when the
		/// server cannot be resolved, gives no reply within 15 seconds, answers with a non-success
		/// status, or throws.
		/// </summary>
		private async Task<bool> CheckDriverStoreSynchroOnOtherServer(Guid operationId, string serverId, CancellationToken ct)
		{
			(ServerDescription Value, string? Error, string? Help) server = await this.Watchdoc.QueueInstallerService.GetServer(serverId);
			var (_, _, error) = server;
			if (error is not null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"An error occurred while trying to get server from its id: '{serverId}'. Error was: '{error}'");
				}

				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An error occurred while trying to get server from its id: '{serverId}' in order to check Driver Store synchronisation. Error was: '{error}'. Impossible to know if DriverStore is correctly synched.", nameof(CheckDriverStoreSynchroOnOtherServer), messageType: (int)MessageType.Failure, ct: ct);
				return false;
			}

			// The base address that the relative check URL below is sent to.
			var uri = server.Value.Uri;

			try
			{

				using var client = Watchdoc.QueueInstallerService.CreateWebClient(uri, 300, 300, 300);
				var url = GenerateCheckSynchroOnTargetServerUrl(operationId);
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Sending request to start driver store maintenance on server: '{serverId}' url: '{url}' Verb: 'POST'");
				}

				// The delay uses ct as well, so cancelling ct completes the delay and ends in this
				// same timeout path.
				var timeout = Task.Delay(TimeSpan.FromSeconds(15), ct);

				string bodyString;

				// Sends the same snapshot as the mailbox path, taken under the read lock. The JSON
				// property names come from the anonymous type members: operationId, Cache and
				// ModelInfosLookup.
				using (ThreadMaster.GetReadLock(Lock))
				{
					bodyString = CrystalJson.Serialize( new
						{
							operationId,
							Cache,
							ModelInfosLookup
						}
					);
				}

				var requestTask = client.PostAsync(url, Encoding.UTF8.GetBytes(bodyString).AsSlice(), null, ct);

				var result = await Task.WhenAny(timeout, requestTask);

				// The reference comparison tells which task finished first. When the delay wins,
				// the method returns false and does not wait for requestTask.
				if (result == timeout)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An error occurred while contacting server: '{serverId}'. Url: '{url}' in order to check DriverStore synch. No response received after 15 seconds.", nameof(CheckDriverStoreSynchroOnOtherServer), messageType: (int)MessageType.Failure, ct: ct);
					return false;
				}

				// requestTask has already finished here, so this await only unwraps its result or
				// rethrows its exception into the catch below.
				var query = await requestTask;
				if (query.Response.IsSuccessStatusCode)
				{
					if (Sioux.IsInfo)
					{
						Sioux.Debug($"server: '{serverId}' successfully called to execute driver store maintenance on itself.");
					}
					// The cast expects a JSON object. Any other body shape throws and is reported
					// by the catch block as a failed check.
					var json = (JsonObject)query.Response.GetBodyAsJson();
					var isSync = json.Get<bool>("Success");
					if (isSync)
					{
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server: '{serverId}' is correctly synched!", nameof(CheckDriverStoreSynchroOnOtherServer), ct: ct);
						return true;
					}

					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server: '{serverId}' is not synched. Reason: '{json.Get<string>("Reason")}'", nameof(CheckDriverStoreSynchroOnOtherServer), messageType: (int)MessageType.Error, ct: ct);
					return false;
				}

				// Reached only on a non-success HTTP status.
				if (Sioux.IsError)
				{
					Sioux.Error($"An error occurred while contacting server: '{serverId}' in order to Execute driver store maintenance. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
				}

				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An error occurred while contacting server: '{serverId}' in order to check DriverStore synch. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'", nameof(CheckDriverStoreSynchroOnOtherServer), messageType: (int)MessageType.Failure, ct: ct);
				return false;
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"An error occurred while contacting server: '{serverId}' in order to execute driver store maintenance, error is: '{ex.Message}'", ex);
				}
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An error occurred while contacting server: '{serverId}' in order to check DriverStore synch, error is: '{ex.Message}'", nameof(CheckDriverStoreSynchroOnOtherServer), messageType: (int)MessageType.Failure, ct: ct);
				return false;
			}
		}

		/// <summary>
		/// Builds the relative URL of the target server's check endpoint from the pnp API path, the
		/// action name and operationId. It is resolved against the web client's base URI.
		/// </summary>
		public string GenerateCheckSynchroOnTargetServerUrl(Guid operationId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", @"driverstore-check-synchro-on-this-server", new
			{
				operationId
			});
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Only StoreWatcher is released, and only when it has been set.
		/// </summary>
		public void Dispose()
		{
			this.StoreWatcher?.Dispose();
		}

		#endregion


		/// <summary>
		/// Scans ModelInfosLookup for the first entry whose ModelName equals model exactly and
		/// fills its null fields with fixed values. For example, a match with a null Group and null
		/// Pool gives "default" and "global".
		/// </summary>
		public DefaultValues GetDefaultValues(string? model)
		{
			if (model != null)
			{
				foreach (var modelInfos in ModelInfosLookup)
				{
					if (modelInfos.Value.ModelName == model)
					{
						return new DefaultValues
						{
							Group = modelInfos.Value.Group ?? "default",
							IsShared = modelInfos.Value.IsShared,
							IsPublished = modelInfos.Value.IsPublished,
							Pool = modelInfos.Value.Pool ?? "global",
							Tags = modelInfos.Value.Tags ?? Array.Empty<string>(),
							InstanceType = modelInfos.Value.InstanceType,
							WesId = modelInfos.Value.WesId
						};
					}
				}
			}
			// Returned when model is null or when no entry matches, using the same fallback values
			// as the matched case.
			return new DefaultValues
			{
				Group = "default",
				IsShared = false,
				IsPublished = false,
				Pool = "global",
				Tags = Array.Empty<string>(),
				InstanceType = null,
				WesId = null
			};
		}
	}
}
