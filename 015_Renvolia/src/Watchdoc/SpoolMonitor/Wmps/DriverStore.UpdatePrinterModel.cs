/*
 * Removes driver packages from the local store, asks other servers to delete a driver over HTTP,
 * and pushes printer model (configuration) changes from this master to its slave servers. Master
 * commands record an operation, start the real work on a background task and return the operation
 * id before that work ends. The background work updates this server first, then each slave,
 * writing progress to the operation log and finally marking the operation completed. Reads and
 * edits of the shared Cache go through ThreadMaster locks on Lock, and local model changes rewrite
 * lookup.json from the in-memory ModelInfosLookup. Remote helpers return null on success and an
 * error text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Web.Client;
using ConfigFileConfig = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.ConfigFileConfig;
using Const = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const;
using DataModel = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel;
using DriverCategory = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory;
using DriverInfos = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos;
using InfInfos = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.InfInfos;
using ModelConfig = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.ModelConfig;
using ModelInfosLookup = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.ModelInfosLookup;
using OperationType = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const.OperationType;
using ServerDescription = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.ServerDescription;
using VariantInfos = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.VariantInfos;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public partial class DriverStore : IDriverStore, IDisposable
	{
		#region Packs ( Ajout / Modif / Suppresion de packs de drivers )

		/// <summary>
		/// Finds the variant whose Id matches id, ignoring case, deletes its folder, and drops it
		/// from Cache. If its category folder has no subfolder left, the whole category is dropped
		/// instead. The result carries the driver name and version, with error null on success.
		/// </summary>
		public (string driverName, string driverVersion, string error) RemoveDriverOnThisServer(string id)
		{
			// Stamped before any lookup, so even a call for an unknown id counts as a
			// modification.
			LastModifiedUTC = DateTime.UtcNow;
			DriverCategory driverCategoryToRemove = null;
			DriverInfos driverInfosToRemove = null;
			string driverName = null;
			string driverVersion = null;
			var driverFound = false;
			try
			{
				// The upgradable read lock lets the scan run beside other readers; the write lock
				// is taken only around the actual list removals below.
				using (var writeLock = ThreadMaster.GetUpgradableReadLock(Lock))
				{
					foreach (var driverCategory in Cache)
					{
						foreach (var driverInfos in driverCategory.Variants)
						{
							if (!string.Equals(driverInfos.Id, id, StringComparison.OrdinalIgnoreCase))
							{
								continue;
							}

							driverFound = true;
							// A match with no inf info still sets driverFound but is skipped and
							// nothing is deleted, so the call reports success with a null name and
							// version.
							var firstInfInfo = driverInfos.InfInfos.FirstOrDefault();
							if (firstInfInfo is null)
							{
								continue;
							}

							// An explicit DriverName on the variant wins over the name derived
							// from the first inf file.
							driverName = driverInfos.DriverName ?? GetBestDriverName(firstInfInfo.DriverNames);
							driverVersion = firstInfInfo.Version;

							Directory.Delete(driverInfos.BasePath, true);
							var parentPath = Path.Combine(DriverStorePath, driverCategory.Category);
							// The category folder is DriverStorePath plus the category name; once
							// it has no subfolders it is deleted from disk and marked so the
							// category is dropped from Cache after the loop.
							if (Directory.GetDirectories(parentPath).Length == 0) //si on a plus de version, tuer le parent.
							{
								Directory.Delete(parentPath);
								driverCategoryToRemove = driverCategory;
								break; //pas de "driver infos" à supprimer puisqu'on a supprimer toute la catégorie
							}

							driverInfosToRemove = driverInfos;
							break;
						}

						// Only the category's own Variants list is changed here, not Cache, which
						// is still being enumerated; the break then ends that enumeration.
						if (driverInfosToRemove != null)
						{
							using (ThreadMaster.GetWriteLock(Lock))
							{
								driverCategory.Variants.Remove(driverInfosToRemove);
								break; //a ce stade on a supprimé le bon élément, on a pas besoin d'aller plus loin.
							}
						}

						if (driverCategoryToRemove != null)
							break; //on a choisi d'effacer la catégory parent, pas besoin d'aller plus loin
					}

					// The category is taken out of Cache only after the foreach over Cache has
					// ended, since a list cannot be changed while it is enumerated.
					if (driverCategoryToRemove != null)
					{
						using (ThreadMaster.GetWriteLock(Lock))
						{
							Cache.Remove(driverCategoryToRemove);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the name and version gathered so far are still returned with the
				// error, and the finally block below still runs.
				return (driverName, driverVersion, $"Unexpected exception while removing driver of id '{id}'. Error was: '{ex}'");
			}
			finally
			{
				// Runs on every exit, including not found and exceptions, and drops every category
				// whose Variants list is empty, whichever call emptied it.
				var toRemove = new List<int>();
				using (var writeLock = ThreadMaster.GetUpgradableReadLock(Lock))
				{
					for (var i = 0; i < Cache.Count; i++)
					{
						if (Cache[i].Variants.Count == 0)
						{
							toRemove.Add(i);
						}
					}

					if (toRemove.Count > 0)
					{
						using (ThreadMaster.GetWriteLock(Lock)) //a ce stade on a le lock exclusif
						{
							// Indices are removed from highest to lowest so each removal leaves
							// the lower indices valid; with toRemove [1, 3], index 3 goes first,
							// then 1.
							foreach (var removeIndex in Enumerable.Reverse(toRemove))
								Cache.RemoveAt(removeIndex);
						}
					}
				}
			}

			// An unknown id yields (null, null, message); otherwise error is null, even when an
			// exception text was returned above.
			return !driverFound ? (null, null, "Could not find driver '" + id + "'") : (driverName, driverVersion, null);
		}

		/// <summary>
		/// Posts a JSON body {"id": driverId} to the target, at a URL built from the operation id.
		/// Returns null only when the status is a success code and the body's "isSucces" flag is
		/// true; any other outcome yields a readable reason.
		/// </summary>
		private async Task<string> DeleteDriverOnOtherServer(
			Guid operationId,
			ServerDescription target,
			string driverId,
			CancellationToken ct)
		{
			var targetUri = target.Uri;
			try
			{
				using (var client = Watchdoc.QueueInstallerService.CreateWebClient(targetUri, 300, 300, 300))
				{
					var url = GenerateDeleteDriverOnTargetServerUrl(operationId);
					if (Sioux.IsInfo)
						Sioux.Info($"Sending request to delete Driver '{driverId}' on server: '{target.Id}' url: '{url}' Verb: 'POST'");
					var query = await client.PostAsync(url, Encoding.UTF8.GetBytes(CrystalJson.Serialize(new { id = driverId })).AsSlice(), ct);
					if (query.Response.IsSuccessStatusCode)
					{
						var body = query.Response.GetBodyAsJson().AsObject();
						var res = body.Get<bool>("isSucces");
						if (res)
						{
							return null;
						}

						var reason = body.Get<string>("reason");
						// A success status with a false flag and no reason still counts as a
						// failure, with this generic text.
						return reason ?? $"Call was successfull (Status Code: '{query.Response.StatusCode}') but server did not assert succes, without specifying a reason.";
					}

					if (Sioux.IsError)
					{
						Sioux.Error($"An error occurred while contacting server: '{target.Id}' in order to delete driver. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
					}
					return $"An error occurred while contacting server: '{target.Id}' in order to delete driver. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'. Make sure the server is up and running.";
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An error occurred while contacting server: '" + target.Id + "' in order to add driver, error is: '" + ex.Message + "'", ex);
				}
				return "An error occurred while contacting server: '" + target.Id + "' in order to add driver, error is: '" + ex.Message + "'";
			}
		}

		#endregion

		#region Configuration ( Ajout / Modif / Suppresion de configuration )

		/// <summary>
		/// Records the operation, starts the update across all servers in the background, and
		/// returns the operation id while the update is still running.
		/// </summary>
		public async Task<Guid> UpdatePrinterModelMasterCommand(string id, ModelConfig printerModel, string user, CancellationToken ct)
		{
			var operationId = await CreateOperation(id, user, (int)OperationType.UpdatePrinterModel, ct);
			FireAndForgetUpdatePrinterModelMasterCommand(operationId, id, printerModel);
			return operationId;
		}

		private void FireAndForgetUpdatePrinterModelMasterCommand(Guid operationId, string id, ModelConfig printerModel)
		{
			// The task is discarded and runs with CancellationToken.None, so cancelling the
			// caller's token does not stop the propagation once started.
			_ = Task.Run(async () => await UpdatePrinterModelOnAllServers(operationId, id, printerModel, CancellationToken.None));
		}

		/// <summary>
		/// Applies the change on this master, then on every slave, either through the mailbox queue
		/// or by direct HTTP calls, and always ends by setting the operation to Completed with a
		/// success or failure status.
		/// </summary>
		private async Task UpdatePrinterModelOnAllServers(Guid operationId, string id, ModelConfig printerModel, CancellationToken ct)
		{
			var operationSucces = false;
			// Slaves are read once up front; their count is reused in the log messages.
			var slaves = GetSlaves();

			var succesfullyUpdatedSlaves = 0;
			try
			{
				var reason = await UpdatePrinterModelOnThisServer(id, printerModel, operationId, ct);
				operationSucces = reason == null;
				// A local failure skips every slave, so the finally block records Failure without
				// touching other servers.
				if (!operationSucces)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Failed to Update Printer Model on master '" + Watchdoc.Server.Id + "'. Reason: '" + reason + "'. Aborting operation.", "UpdatePrinterModelOnAllServers", (int)MessageType.Error, ct);
				}

				if (operationSucces)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"Successfully Update Printer Model on server master '{Watchdoc.Server.Id}'. Now pushing the change on all other servers ({slaves.Count} servers.)...",
						"UpdatePrinterModelOnAllServers",
						(int)MessageType.Information,
						ct);

					// In mailbox mode one enqueue call covers all slaves, and every slave is
					// counted as updated even though delivery happens later.
					if (Watchdoc.MailBoxService.IsModeMailbox)
					{
						try
						{
							// Fills the model's Id from id when missing, so the queued payload
							// carries the id.
							printerModel.Id ??= id;
							await Watchdoc.MailBoxService.EnqueueMultiple(operationId.ToString(), slaves.Select(s => s.Id).ToArray(), (int)OperationType.UpdatePrinterModel, null, JsonObject.FromObject(printerModel), ct);
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Operations to update printer template enqueued for all {slaves.Count} servers.", "UpdatePrinterModelOnAllServers", (int)MessageType.Information, ct);
							succesfullyUpdatedSlaves = slaves.Count; //ignoré ici car mode machin
						}
						catch (Exception ex)
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
								"An unexpected exception occured while enqueueing update printer operations for other servers. Error was: '" + ex.Message + "'",
								"UpdatePrinterModelOnAllServers", (int)MessageType.Error, ct);
							operationSucces = false;
						}
					}
					else
					foreach (var slave in slaves)
					{
						// Slaves are updated one at a time, each with its own two-minute timeout.
						// A slave failure is only logged and does not clear operationSucces: with
						// 3 slaves and 1 failing, the summary reads "out of 3 slave servers, 2
						// have been correctly updated" and the status is still Succes.
						var otherServerReason = await UpdatePrinterModelOnOtherServer(id, printerModel, operationId, slave, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
						if (otherServerReason == null)
						{
							++succesfullyUpdatedSlaves;
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
								"Successfully Update Printer Template on server '" + slave.Id + "'.",
								"UpdatePrinterModelOnAllServers", (int)MessageType.Information, ct);
						}
						else
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
								"Failed to Update Printer Template on server '" + slave.Id + "'. Reason: '" + otherServerReason + "'",
								"UpdatePrinterModelOnAllServers",
								(int)MessageType.Error,
								ct);
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
								"Server '" + slave.Id + "' driver store will be desynch! Manual intervention required. Copy DriverStore folder from '" + Watchdoc.Server.Id +
								"' and totally replace the one in server '" +
								slave.Id + "'. Then run reload DriverStore for this server and check synchronisation to make sure it is correctly synched.",
								"UpdatePrinterModelOnAllServers",
								(int)MessageType.Error,
								ct);
						}
					}
				}
			}
			catch (Exception ex)
			{
				operationSucces = false;
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					"An unexpected exception occured while Updating Printer Template. Error was: '" + ex.Message + "'. Please check synchronisation above all servers before doing anything else.",
					"UpdatePrinterModelOnAllServers",
					(int)MessageType.Error,
					ct);
			}
			finally
			{
				if (operationSucces)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"Update Printer Template successfull on master. out of {slaves.Count} slave servers, {succesfullyUpdatedSlaves} have been correctly updated.",
						"UpdatePrinterModelOnAllServers",
						(int)MessageType.Information,
						ct);
				}
				// Runs on every path, so the operation never stays open even after an exception.
				await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, (int)(operationSucces ? Const.OperationStatus.Succes : Const.OperationStatus.Failure), ct);
			}
		}

		/// <summary>
		/// Validates the model, stores a summary entry under id in ModelInfosLookup, and rewrites
		/// the whole lookup.json from memory. Returns null on success or a reason text; Brand must
		/// be non-null, while DriverName and Name must also be non-empty.
		/// </summary>
		public async Task<string> UpdatePrinterModelOnThisServer(string id, ModelConfig printerModel,
			Guid? operationId, CancellationToken ct)
		{
			LastModifiedUTC = DateTime.UtcNow;
			try
			{
				if (printerModel.Brand == null)
				{
					return "Invalid PrinterModel, missing property Brand";
				}

				if (printerModel.Configs == null)
				{
					// A null Configs is replaced with an empty list so the Variants projection
					// below has something to enumerate.
					printerModel.Configs = new List<ConfigFileConfig>();
				}

				if (string.IsNullOrEmpty(printerModel.DriverName))
				{
					return "Invalid PrinterModel, missing property DriverName.";
				}

				if (string.IsNullOrEmpty(printerModel.Name))
				{
					return "Invalid PrinterModel, missing property Name";
				}

				// The entry is rebuilt from the model each time, so any field not copied here is
				// not kept from a previous entry. Each config keeps only its ids, name and type.
				var modelInfosLookup = new ModelInfosLookup
				{
					Brand = printerModel.Brand,
					Description = printerModel.Description,
					DriverName = printerModel.DriverName,
					DriverVersion = printerModel.DriverVersion,
					ModelName = printerModel.ModelName,
					Name = printerModel.Name,
					Variants = printerModel.Configs.Select(c => new VariantInfos()
					{
						CompleteId = c.CompleteId,
						Id = c.Id,
						Name = c.Name,
						Type = c.Type
					}).ToList(),
					Group = printerModel.Group,
					IsShared = printerModel.IsShared,
					IsPublished = printerModel.IsPublished,
					Pool = printerModel.Pool,
					Tags = printerModel.Tags?.ToArray() ?? Array.Empty<string>(),
					InstanceType = printerModel.InstanceType,
					WesId = printerModel.WesId,
				};

				// An id unknown on this server is created rather than rejected, with a warning, so
				// a missing entry does not block the update.
				if (!ModelInfosLookup.ContainsKey(id))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Detected DriverStore desynch. Received command to update printerModel of id '" + id + "'. But it does not exists on this server ==> CREATING this printer model instead.");
					}

					ModelInfosLookup.Add(id, modelInfosLookup);
				}
				else
				{
					ModelInfosLookup[id] = modelInfosLookup;
				}

				var lookupPath = Path.Combine(DriverStorePath, "lookup.json");
				// The file is deleted and recreated, then written as one JSON object with a field
				// per model id, holding every entry in ModelInfosLookup.
				File.Delete(lookupPath);
				using (var fs = File.Create(lookupPath))
				using (var writer = new CrystalJsonStreamWriter(fs, CrystalJsonSettings.Json, null, true))
				{
					using (var obj = writer.BeginObjectFragment(ct))
					{
						foreach (var modelInfos in ModelInfosLookup)
						{
							obj.WriteField(modelInfos.Key, modelInfos.Value);
						}
					}

					// Flushed explicitly before the writer and stream are disposed.
					await writer.FlushAsync(ct);
				}
			}
			catch (Exception ex)
			{
				return "An unexpected exception occured while updating printer Model of id '" + id + "'. Error was: '" + ex.Message + "'";
			}

			return null;
		}

		/// <summary>
		/// Posts the serialized model to the target at a URL built from the model id. It uses the
		/// same result convention as the delete call: null only when the status is a success code
		/// and "isSucces" is true.
		/// </summary>
		private async Task<string> UpdatePrinterModelOnOtherServer(string id, ModelConfig printerModel,
			Guid operationId, ServerDescription target, CancellationToken ct)
		{
			var targetUri = target.Uri;
			try
			{
				using (var client = Watchdoc.QueueInstallerService.CreateWebClient(targetUri, 300, 300, 300))
				{
					var url = GenerateUpdatePrinterModelOnTargetServerUrl(id);
					if (Sioux.IsInfo) Sioux.Info("Sending request to update PrinterModel if id '" + id + "' on server: '" + target.Id + "' url: '" + url + "' Verb: 'POST'");
					var query = await client.PostAsync(url, Encoding.UTF8.GetBytes(CrystalJson.Serialize(printerModel)).AsSlice(), ct);
					if (query.Response.IsSuccessStatusCode)
					{
						var body = query.Response.GetBodyAsJson().AsObject();
						var res = body.Get<bool>("isSucces");
						if (!res)
						{
							var reason = body.Get<string>("reason");
							return reason ?? $"Call was succesfull (Status Code: '{query.Response.StatusCode}') but server did not assert succes, without specifying a reason.";
						}

						return null;
					}
					else
					{
						if (Sioux.IsError)
						{
							Sioux.Error($"An error occurred while contacting server: '{target.Id}' in order to update PrinterModel. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
						}
						return $"An error occurred while contacting server: '{target.Id}' in order to update PrinterModel. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'. Make sure the server is up and running.";
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An error occurred while contacting server: '" + target.Id + "' in order to add PrinterModel, error is: '" + ex.Message + "'", ex);
				}
				return "An error occurred while contacting server: '" + target.Id + "' in order to add PrinterModel, error is: '" + ex.Message + "'";
			}
		}

		/// <summary>Records a new operation of this type on the printer model <paramref name="id"/>, for all servers, and returns its id</summary>
		private async Task<Guid> CreateOperation(string id, string user, int operationType, CancellationToken ct)
		{
			var operationId = Guid.NewGuid();
			// The user is stored with a trailing semicolon, and the description names the numeric
			// operation type and the model id.
			await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, operationType, ct, user + ";", null, null, "all", "all", $"Master server received operation {operationType} on printer model '{id}'.");
			return operationId;
		}

		/// <summary>
		/// Same pattern as the update command: the operation is keyed on printerModel.Id, and the
		/// caller gets its id while the add still runs in the background.
		/// </summary>
		public async Task<Guid> AddPrinterModelMasterCommand(ModelConfig printerModel, string user, bool failIfAlreadyExists, CancellationToken ct)
		{
			var operationId = await CreateOperation(printerModel.Id, user, (int)OperationType.AddPrinterModel, ct);

			FireAndForgetAddPrinterModelMasterCommand(operationId, printerModel, failIfAlreadyExists);

			return operationId;
		}

		private void FireAndForgetAddPrinterModelMasterCommand(Guid operationId, ModelConfig printerModel, bool failIfAlreadyExists)
		{
			_ = Task.Run(async () => await AddPrinterModelOnAllServers(operationId, printerModel, failIfAlreadyExists, CancellationToken.None));
		}

		#endregion

		#region Outils

		/// <summary>
		/// Under a read lock, flattens every variant's Models into tuples of driver name, driver
		/// version and a copy of the config file's checksum, id, name and relative path. The name
		/// and version come from the variant's first inf file, and variants without inf info are
		/// skipped.
		/// </summary>
		private List<(string driverName, string driverVersion, DataModel file)> GetAllConfigs()
		{
			var toReturn = new List<(string driverName, string driverVersion, DataModel infin)>();

			using (ThreadMaster.GetReadLock(Lock))
			{
				foreach (var driverCategory in Cache)
				{
					foreach (var driverInfos in driverCategory.Variants)
					{
						var names = driverInfos.InfInfos.FirstOrDefault()?.DriverNames;
						var version = driverInfos.InfInfos.FirstOrDefault()?.Version;
						if (names is null)
						{
							continue;
						}

						var bestDriverName = driverInfos.DriverName ?? GetBestDriverName(names);

						foreach (var configFile in driverInfos.Models)
						{
							toReturn.Add((bestDriverName, version, new DataModel
							{
								Checksum = configFile.Checksum,
								Id = configFile.Id,
								Name = configFile.Name,
								RelativePath = configFile.RelativePath
							}));
						}
					}
				}
			}

			return toReturn;
		}

		#endregion
	}
}
