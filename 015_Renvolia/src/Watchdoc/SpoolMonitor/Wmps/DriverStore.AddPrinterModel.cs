/*
 * Adds a printer model (template) on the master server and then spreads it to the other servers.
 * AddPrinterModelOnAllServers runs the whole operation. In copy mode it first builds a .dat config
 * snapshot from an existing queue and attaches it to the matching driver through a driver-modify
 * operation, which it waits for. It then registers the model locally through
 * AddPrinterModelOnThisServer, which rewrites lookup.json. If the model is new, it either enqueues
 * it for all slaves through the mailbox service or posts it to each slave with
 * AddPrinterModelOnOtherServer. DeletePrinterModelMasterCommand creates a delete operation, starts
 * it without awaiting it, and returns the operation id.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System;
	using OperationType = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const.OperationType;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Web.Client;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Queues;

	public partial class DriverStore : IDriverStore, IDisposable
	{

		/// <summary>
		/// Drives the whole operation identified by operationId. Errors are never thrown to the
		/// caller: they are logged, and the finally block always marks the operation Completed,
		/// with Success or Failure taken from operationSucces. The three flags below carry the
		/// outcome from the try body into that finally block.
		/// </summary>
		private async Task AddPrinterModelOnAllServers(Guid operationId, ModelConfig printerModel, bool failIfAlreadyExists, CancellationToken ct)
		{
			var operationSucces = false;
			var modelNameAlreadyExists = false;
			var isUpdateDriverError = false;
			// The slave list is read once, so the progress counts and the push loop all refer to
			// the same set of servers.
			var slaves = GetSlaves();
			var slaveCount = slaves.Count;
			var succesfullyUpdatedSlaves = 0;
			try
			{
				// A non-empty ModelCopyQueueId selects copy mode. Otherwise the model is created
				// from printerModel exactly as given, with its existing Configs.
				if (!string.IsNullOrEmpty(printerModel.ModelCopyQueueId))
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Creating model from queue: '" + printerModel.ModelCopyQueueId + "'. (mode : Copy existing queue) Generating config file...", nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
					var queue = Watchdoc.GetQueue(printerModel.ModelCopyQueueId, false);
					if (queue == null)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Unable to see queue '" + printerModel.ModelCopyQueueId + "'. Impossible to copy its configuration and create the printer Model.", nameof(AddPrinterModelOnAllServers), (int)MessageType.Failure, ct);
						await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, (int)Const.OperationStatus.Failure, ct);
						// This return still runs the finally block, which records Failure again
						// because operationSucces is still false.
						return;
					}

					// The snapshot is taken from the server that hosts the queue, not from this
					// one.
					var datFile = await Watchdoc.QueueInstallerService.GetDatFileFromPrinter(queue.ServerId, queue.Name, ct);

					if (datFile != null && datFile.Length != 0)
					{
						// Size shown in kilobytes with one decimal, e.g. 2560 bytes gives "2.5".
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Successfully generated config file (" + (datFile.Length / 1024f).ToString("0.0") + " kb) from queue '" + printerModel.ModelCopyQueueId + "'", nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
					}
					else
					{
						// The exception is caught by the outer catch, so the operation ends as
						// Failure and no model is created.
						throw new InvalidOperationException("Could not generate config file from queue '" + printerModel.ModelCopyQueueId + "'");
					}

					// The checksum decides below whether an existing config file with the same
					// name already holds this exact data.
					var checksumDat = GetCheckSum(DefaultHashAlgorithm, datFile);
					var lst = GetAllConfigs();
					var toAdd = true;
					var isOverrideExistingDat = false;
					// A config matches only on the same driver name and version and a file name
					// equal to the model Name, ignoring case. The first match ends the loop.
					// Identical data means the existing file is referenced and the driver is left
					// untouched. Different data means the existing file is referenced and its
					// bytes are replaced.
					foreach (var config in lst)
					{
						if (printerModel.DriverName == config.driverName && printerModel.DriverVersion == config.driverVersion && string.Equals(config.file.Name, printerModel.Name, StringComparison.OrdinalIgnoreCase))
						{
							if (config.file.Checksum == checksumDat)
							{
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Driver '{0}' already contains config file '{1}' with exact same data.", printerModel.DriverName, config.file), nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
								toAdd = false;
								printerModel.Configs.Add(new ConfigFileConfig()
								{
									Id = config.file.Name,
									CompleteId = config.file.Id,
									Name = config.file.Name,
									Type = config.file.Type()
								});
								break;
							}
							else
							{
								// If file is different, override the existing
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Driver '{0}' already contains config file '{1}' but the data is not the same. Overriding config '{2}' with new data...", printerModel.DriverName, config.file, config.file), nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
								printerModel.Configs.Add(new ConfigFileConfig()
								{
									Id = config.file.Name,
									CompleteId = config.file.Id,
									Name = config.file.Name,
									Type = config.file.Type()
								});
								toAdd = true;
								isOverrideExistingDat = true;
								break;
							}
						}
					}


					// toAdd stays true when no config matched or when the data differ. In both
					// cases the driver must be modified to hold the new bytes.
					if (toAdd)
					{
						//start drivermodif operation

						var drivers = GetDrivers();
						// Rebuilds the driver's current description with its existing
						// configurations, giving them null bytes and only their checksum. Files of
						// type config_xml get an .xml suffix and all others get .dat.
						var updateDriverViewModel = drivers.Where(d => d.DriverName == printerModel.DriverName && d.DriverVersion == printerModel.DriverVersion).Select(d => new DriverViewModel()
						{
							Id = d.Id,
							Category = d.Category,
							UnderCategory = d.Variant,
							InfPath = d.PathToInf,
							Package = new FileViewModel() { Id = d.Id, CheckSum = d.Checksum, FileBytes = null, Name = d.PackageName },
							CatPath = d.CatPath,
							Configurations = d.Configs.Select(c => new FileViewModel()
							{
								Id = c.Id,
								Name = c.FileName + (c.Type == "config_xml" ? ".xml" : ".dat"),
								CheckSum = c.Checksum,
								FileBytes = null
							}).ToList()
						}).FirstOrDefault();
						// If no driver matches this version, fall back on any version of the same driver
						if (updateDriverViewModel == null)
						{
							// Same projection, with the version constraint dropped. The first
							// driver with this name is taken.
							updateDriverViewModel = drivers.Where(d => d.DriverName == printerModel.DriverName).Select(d => new DriverViewModel()
							{
								Id = d.Id,
								Category = d.Category,
								UnderCategory = d.Variant,
								InfPath = d.PathToInf,
								Package = new FileViewModel() { Id = d.Id, CheckSum = d.Checksum, FileBytes = null, Name = d.PackageName },
								CatPath = d.CatPath,
								Configurations = d.Configs.Select(c => new FileViewModel()
								{
									Id = c.Id,
									Name = c.FileName + (c.Type == "config_xml" ? ".xml" : ".dat"),
									CheckSum = c.Checksum,
									FileBytes = null
								}).ToList()
							}).FirstOrDefault();
						}

						// Without a driver there is nowhere to store the snapshot, so the outer
						// catch turns this into a Failure.
						if (updateDriverViewModel == null)
						{
							throw new InvalidOperationException("Could not find a driver corresponding to '" + printerModel.DriverName + "'");
						}

						if (isOverrideExistingDat)
						{
							// In override mode the existing entry is located by its full file
							// name, the model Name plus ".dat".
							var c = updateDriverViewModel.Configurations?.FirstOrDefault(f => f.Name == printerModel.Name + ".dat");
							if (c == null)
							{
								throw new InvalidOperationException("Could not find $" + printerModel.Name + ".dat");
							}
							// Only this entry carries bytes, and its old checksum is cleared.
							c.FileBytes = datFile;
							c.CheckSum = null;
						}
						else
						{
							if (updateDriverViewModel.Configurations == null)
							{
								updateDriverViewModel.Configurations = new List<FileViewModel>();
							}

							// In add mode the snapshot becomes a new configuration with no Id,
							// named after the model.
							updateDriverViewModel.Configurations.Add(new FileViewModel()
							{
								Id = null,
								FileBytes = datFile,
								CheckSum = null,
								Name = printerModel.Name + ".dat"
							});
						}
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Starting Modify Driver operation in order to reference new config file...", nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
						// Starts a separate modify-driver operation and then waits on it under
						// this operation's id. Any returned status other than Succes counts as a
						// driver error.
						var operationIdDriver = await UpdateDriverMasterCommand(updateDriverViewModel.Id, updateDriverViewModel, "pnp", ct);
						var recep = await Watchdoc.WmpsOperationService.AwaitForOperation(operationId, operationIdDriver, ct);
						isUpdateDriverError = recep != (int)Const.OperationStatus.Succes;
						// In override mode the existing config was already added to Configs inside
						// the loop, so only a new file needs an entry here.
						if (!isOverrideExistingDat)
						{
							// Add new .dat file to Configs, before creating/updating driver.
							printerModel.Configs.Add(new ConfigFileConfig()
							{
								Id = printerModel.Name,
								CompleteId = ConstructId(updateDriverViewModel.Id, printerModel.Name),
								Name = printerModel.Name,
								Type = "config_dat"
							});
						}
					}
				}
				else
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Creating print model (mode: self)", nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
				}

				string selfError;
				// After a failed driver update the local add is skipped. selfError is set instead,
				// so the operation fails.
				if (isUpdateDriverError)
				{
					selfError = "An error occured while trying to add Config snapshot file (.dat) to the drivers available configs. Check driver operation for more infos";
				}
				else
				{
					selfError = await AddPrinterModelOnThisServer(printerModel, failIfAlreadyExists, operationId, ct);
				}

				// Only the two duplicate-name messages of AddPrinterModelOnThisServer end with
				// "already exists."; the duplicate-id message ends differently. For example, if
				// the name exists and failIfAlreadyExists is false, the operation counts as a
				// success but nothing is pushed to the slaves.
				modelNameAlreadyExists = selfError != null && selfError.EndsWith("already exists.", StringComparison.Ordinal);
				operationSucces = selfError == null || (modelNameAlreadyExists && !failIfAlreadyExists);
				if (!operationSucces)
				{
					ProgressDetailsKvp error = new ProgressDetailsKvp
					{
						Key = "AddModel",
						Value = printerModel.ModelName,
						Reason = selfError,
						Advancement = ItemProgress.Failed,
					};
					// The progress entry is tagged with the AddDriverOnAllServers name.
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, error, nameof(AddDriverOnAllServers), ct);
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Failed to Add Printer Template on master '" + Watchdoc.Server.Id + "'. Reason: '" + selfError + "'. Aborting operation.", nameof(AddPrinterModelOnAllServers), (int)MessageType.Failure, ct);

				}

				if (operationSucces)
				{
					ProgressDetailsKvp progress = new ProgressDetailsKvp
					{
						Key = "AddModel",
						Value = printerModel.ModelName,
						Reason = selfError,
						Advancement = ItemProgress.Success,
					};
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progress, nameof(AddDriverOnAllServers), ct);
					// Only a newly created model is pushed. An existing one is reported as nothing
					// to synchronize in the finally block.
					if (!modelNameAlreadyExists)
					{
						// trigger on others servers
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Successfully Add Printer Template '{0}' on server master '{1}'. Now pushing the change on all other servers ({2} servers.)...", printerModel.ModelName, Watchdoc.Server.Id, slaves.Count), nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
						// Mailbox mode sends one enqueue for all slave ids with the serialized
						// model. Execution is deferred, so a successful enqueue is reported as
						// slaveCount/slaveCount.
						if (Watchdoc.MailBoxService.IsModeMailbox)
						{
							try
							{
								await Watchdoc.MailBoxService.EnqueueMultiple(operationId.ToString(), slaves.Select(s => s.Id).ToArray(), (int)OperationType.AddPrinterModel, null, Renvolia.Serialization.Json.JsonObject.FromObject(printerModel), ct);
								ProgressDetailsKvp synchronizeProgress = new ProgressDetailsKvp
								{
									Key = "SynchronizeAddModel",
									Value = string.Format("{0}/{1}", slaveCount, slaveCount),
									Reason = "All operations to create printer template locally have been enqueued and will be executed later.",
									Advancement = ItemProgress.Success,
								};
								await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, nameof(AddPrinterModelOnAllServers), ct);
							}
							catch (Exception ex)
							{
								// A failed enqueue turns the whole operation into a Failure and
								// reports 0 of slaveCount.
								operationSucces = false;
								ProgressDetailsKvp synchronizeProgress = new ProgressDetailsKvp
								{
									Key = "SynchronizeAddModel",
									Value = string.Format("0/{0}", slaveCount),
									Reason = "An unexpected exception occured while enqueueing operations for synchronization. Error was: '" + ex.Message + "'",
									Advancement = ItemProgress.Failed,
								};
								await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, nameof(AddPrinterModelOnAllServers), ct);
							}
						}
						else
						{
							// Direct mode calls the slaves one after another. Each request gets
							// its own two-minute token, independent of ct. A slave failure is
							// logged and counted but neither stops the loop nor clears
							// operationSucces.
							foreach (var slave in slaves)
							{
								var error = await AddPrinterModelOnOtherServer(printerModel, operationId, slave, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token); // timeout for request after 2 minutes
								if (error == null)
								{
									succesfullyUpdatedSlaves++;
									await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Successfully Add Printer Template on server '" + slave.Id + "'.", nameof(AddPrinterModelOnAllServers), (int)MessageType.Information, ct);
								}
								else
								{
									await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Failed to Add Printer Template on server '" + slave.Id + "'. Reason: '" + error + "'", nameof(AddPrinterModelOnAllServers), (int)MessageType.Failure, ct);
									await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Server '" + slave.Id + "' driver store will be desynch! Manual intervention required. Copy DriverStore folder from '" + Watchdoc.Server.Id + "' and totally replace the one in server '" + slave.Id + "'. Then run reload DriverStore for this server and check synchronisation to make sure it is correctly synched.", nameof(AddPrinterModelOnAllServers), (int)MessageType.Failure, ct);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Covers copy-mode exceptions and any failure while logging or pushing. The model
				// may already be registered on the master at this point.
				operationSucces = false;
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured while Adding Printer Template. Error was: '" + ex.Message + "'. Please check synchronisation above all servers before doing anything else.", nameof(AddPrinterModelOnAllServers), (int)MessageType.Failure, ct);
			}
			finally
			{
				// Mailbox mode writes its own synchronization entry above, so this one is written
				// only in direct mode or when nothing was created. For example, with 3 slaves and
				// 2 successes it reports "2/3", Failed, with 1 server failed.
				if (operationSucces && (!Watchdoc.MailBoxService.IsModeMailbox || modelNameAlreadyExists))
				{
					var progressSync = new ProgressDetailsKvp
					{
						Key = "SynchronizeAddModel",
						Value = modelNameAlreadyExists ? "-" : string.Format("{0}/{1}", succesfullyUpdatedSlaves, slaveCount),
						Reason = modelNameAlreadyExists ? "No new Printer Template created, nothing to synchronize." : succesfullyUpdatedSlaves == slaveCount ? null : string.Format("Out of {0} slave servers, failed to synchronize {1} servers. Check log to identify them and fix their issue, then use 'Synchronize Driver' functionnality.", slaveCount, slaveCount - succesfullyUpdatedSlaves),
						Advancement = modelNameAlreadyExists ? ItemProgress.Success : (succesfullyUpdatedSlaves == slaveCount ? ItemProgress.Success : ItemProgress.Failed),
					};
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressSync, nameof(AddPrinterModelOnAllServers), ct);
				}
				await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, (int)(operationSucces ? Const.OperationStatus.Succes : Const.OperationStatus.Failure), ct);
			}
		}

		/// <summary>
		/// Validates the model, adds it to ModelInfosLookup and persists the whole lookup. It
		/// returns null on success and a message otherwise; exceptions become messages too.
		/// LastModifiedUTC is updated even when validation rejects the model.
		/// </summary>
		public async Task<string> AddPrinterModelOnThisServer(ModelConfig printerModel, bool failIfAlreadyExists, Guid? operationId, CancellationToken ct)
		{
			LastModifiedUTC = DateTime.UtcNow;
			try
			{
				// The template Name and the model Name are each checked by a linear scan over all
				// entries. Both messages end with "already exists.", which the caller relies on.
				var modelFound = ModelInfosLookup.Values.FirstOrDefault((v) => v.Name == printerModel.Name);
				if (modelFound != null)
				{
					return "The template Name '" + printerModel.Name + "' already exists.";
				}

				modelFound = ModelInfosLookup.Values.FirstOrDefault((v) => v.ModelName == printerModel.ModelName);
				if (modelFound != null)
				{
					return "The model Name '" + printerModel.ModelName + "' already exists.";
				}

				// The key combines Brand and ModelName and is built before Brand is checked for
				// null below.
				var key = ConstructId(printerModel.Brand, printerModel.ModelName);
				if (ModelInfosLookup.ContainsKey(key))
				{
					return "Cannot add printerModel because id already exists: '" + key + "'. Printer Model: '" + printerModel.ModelName + "'.";
				}

				if (printerModel.Brand == null)
				{
					return "Invalid PrinterModel, missing property Brand";
				}

				// A null Configs is replaced by an empty list, so the Variants projection below
				// always has a source.
				if (printerModel.Configs == null)
				{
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

				// Each ConfigFileConfig becomes a VariantInfos entry. A null Tags becomes an empty
				// array.
				ModelInfosLookup.Add(key, new ModelInfosLookup()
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
				});
				// The file is deleted and recreated from the full in-memory lookup on each add. If
				// writing fails, the error is returned while the entry added above stays in
				// ModelInfosLookup.
				var lookupPath = Path.Combine(DriverStorePath, "lookup.json");
				File.Delete(lookupPath);
				using (var fs = File.Create(lookupPath))
				{
					using (var writer = new CrystalJsonStreamWriter(fs, CrystalJsonSettings.Json, null, true))
					{
						using (var obj = writer.BeginObjectFragment(ct))
						{
							// Each lookup entry becomes one JSON field named by its key.
							foreach (var val in ModelInfosLookup)
							{
								obj.WriteField(val.Key, val.Value);
							}
						}
						await writer.FlushAsync(ct);
					}
				}
			}
			catch (Exception ex)
			{
				return "An unexpected exception occured while adding printer Model. Error was: '" + ex.Message + "'";
			}
			return null;
		}

		/// <summary>
		/// Posts the serialized model to the target server. It returns null only when the response
		/// is successful and its isSucces field is true; otherwise it returns a message, including
		/// for exceptions.
		/// </summary>
		private async Task<string> AddPrinterModelOnOtherServer(ModelConfig printerModel, Guid operationId, ServerDescription target, CancellationToken ct)
		{
			var url = target.Uri;
			try
			{
				using (var client = Watchdoc.QueueInstallerService.CreateWebClient(url, 300, 300, 300))
				{
					var serverUrl = GenerateAddPrinterModelOnTargetServerUrl();
					if (Sioux.IsInfo) Sioux.Info("Sending request to add PrinterModel on server: '" + target.Id + "' url: '" + serverUrl + "' Verb: 'POST'");
					var query = await client.PostAsync(serverUrl, Encoding.UTF8.GetBytes(CrystalJson.Serialize(printerModel)).AsSlice(), ct);
					// A success status code alone is not enough: the body must also assert
					// isSucces. If it does not, its reason is used, or a default message when none
					// is given.
					if (query.Response.IsSuccessStatusCode)
					{
						JsonObject json = query.Response.GetBodyAsJson(null).AsObject(true);
						var succeded = json.Get<bool>("isSucces");
						if (succeded)
						{
							return null;
						}
						else
						{
							var reason = json.Get<string>("reason");
							return reason ?? "Call was succesfull (Status Code: '" + query.Response.StatusCode + "') but server did not assert succes, without specifying a reason.";
						}
					}
					else
					{
						// HTTP failures are logged locally and also returned, so the caller's log
						// names the server and status.
						if (Sioux.IsError) Sioux.Error("An error occurred while contacting server: '" + target.Id + "' in order to add PrinterModel. Status code is: '" + query.Response.StatusCode + "' error is: '" + query.Response.ReasonPhrase + "'");
						return "An error occurred while contacting server: '" + target.Id + "' in order to add PrinterModel. Status code is: '" + query.Response.StatusCode + "' error is: '" + query.Response.ReasonPhrase + "'. Make sure the server is up and running.";
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions from the connection, the request or the body parsing are logged here
				// and returned as a message instead of being thrown.
				if (Sioux.IsError) Sioux.Error("An error occurred while contacting server: '" + target.Id + "' in order to add PrinterModel, error is: '" + ex.Message + "'", ex);
				return "An error occurred while contacting server: '" + target.Id + "' in order to add PrinterModel, error is: '" + ex.Message + "'";
			}
		}

		/// <summary>
		/// Creates the delete operation record, with the user followed by ';' and scope "all",
		/// before starting the work. The work runs without being awaited, so the caller gets the id
		/// at once and follows progress through the operation service.
		/// </summary>
		public async Task<Guid> DeletePrinterModelMasterCommand(string printerModelId, string user, CancellationToken ct)
		{
			var operationId = Guid.NewGuid();
			await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, (int)OperationType.DeletePrinterModel, ct, user + ";", null, null, "all", "all", "Master server received Delete Printer Model master Command (Id: '" + printerModelId + "'");
			FireAndForgetDeletePrinterModelMasterCommand(operationId, printerModelId);
			return operationId;
		}
	}
}
