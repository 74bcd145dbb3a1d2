/*
 * Brings another server's driver store in line with this server's cache and reports whether every
 * direct remote call succeeded. It runs in two phases. First, under a read lock on this.Lock, it
 * compares this.Cache with the other server's category list and sorts driver ids into remove,
 * update and add lists, and it compares the two model configurations as serialized JSON. Then,
 * with the lock released, it performs the removals, updates and additions, in that order, and
 * pushes the model configuration last if it differs. Each change is either enqueued through the
 * mailbox service or sent straight to the other server. Progress is written to the operation log
 * under operationId.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
#region --- DRIVERSTORE ---
	
	using Renvolia.Collections;
	using Renvolia.IO.Compression;
	using Renvolia.Mathematics.Statistics;
	using Renvolia.Monitoring;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Scheduling;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Printing.TelemetryModel;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	
	public partial class DriverStore : IDriverStore, IDisposable
	{
		/// <summary>
		/// Returns true when every direct remote call (delete, update, add and config override)
		/// returns a null error message, and false if any of them reports an error. In mailbox mode
		/// the changes are only enqueued, so enqueueing never sets the result to false. slaveCache
		/// describes the other server's driver store and slaveConfig is its model configuration.
		/// Both are read, never written.
		/// </summary>
		public async Task<bool> SynchronizeFromOtherServerAsync(Guid operationId, ServerDescription slaveServer, Dictionary<string, ModelInfosLookup> slaveConfig, string user, List<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory> slaveCache, CancellationToken ct)
		{
			// Ids of drivers in slaveCache that this.Cache lacks, either because the whole
			// category is missing here or because only that variant id is missing.
			var toRemove = new List<string>();
			// Ids of drivers in this.Cache that the other server lacks. The list is filled from
			// this server's side, so each local variant is added at most once.
			var toAdd = new List<string>();
			// One entry per driver that exists on both sides but differs: the local variant id,
			// the other server's package checksum, and the other server's (model id, model
			// checksum) pairs. The update step later uses those pairs to decide which
			// configuration files need their bytes sent.
			var toUpdate = new List<(string, string, List<(string, string)>)>();
			string serverId = slaveServer.Id;
			// A snapshot of this server's drivers, taken under the read lock. It stays null when
			// nothing needs to be added or updated.
			List<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverView> driversFromCurrentServer;
			// Set inside the lock when the JSON of the two model configurations differs. It is
			// read only after all driver changes are done.
			bool requireFullModelConfigUpdate = false;
			/* Loop on new cache to find what is missing in current cache.
			  Must be loop in new cache to avoid removing element from current catch in this loop */
			
			bool result;
			// The read lock covers only the comparison and the snapshots. Every awaited log and
			// remote call below runs after it is released, so no lock is held across an await.
			using (Renvolia.Threading.ThreadMaster.GetReadLock(this.Lock))
			{
				foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory category in slaveCache)
				{
					// Categories are matched by their Category value. If this.Cache held the same
					// category twice, only the first match would be compared.
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory matchingCategory = Enumerable.FirstOrDefault<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory>(this.Cache, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory c) => c.Category == category.Category);
					if (matchingCategory == null)
					{
						foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos variant in category.Variants)
						{
							// The category does not exist here at all, so every variant the other
							// server has under it is scheduled for deletion.
							toRemove.Add(variant.Id);
						}
					}
					else
					{
						foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos variant in category.Variants)
						{
							// Despite its name, this is true when no local variant in the matching
							// category has this id, meaning the other server holds a driver this
							// server lacks.
							bool hasSameDriver = Enumerable.All<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos>(matchingCategory.Variants, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos v) => v.Id != variant.Id);
							if (hasSameDriver)
							{
								toRemove.Add(variant.Id);
							}
						}
					}
				}
				
				/* Loop on current cache to see difference compared to new cache.
				  Must be loop in current cache to avoid adding twice same elements */
				foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory category in this.Cache)
				{
					// Second pass with the roles reversed: category now comes from this.Cache and
					// matchingCategory from slaveCache.
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory matchingCategory = Enumerable.FirstOrDefault<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory>(slaveCache, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverCategory c) => c.Category == category.Category);
					if (matchingCategory == null)
					{
						foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos variant in category.Variants)
						{
							// The whole category is missing on the other server, so each local
							// variant under it must be added there.
							toAdd.Add(variant.Id);
						}
					}
					else
					{
						foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos variant in category.Variants)
						{
							// matchingDriver is the other server's copy of the same driver id, and
							// variant is the local one.
							Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos matchingDriver = Enumerable.FirstOrDefault<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos>(matchingCategory.Variants, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverInfos v) => v.Id == variant.Id);
							if (matchingDriver == null)
							{
								toAdd.Add(variant.Id);
							}
							else
							{
								// This quick check compares the scalar fields plus the number of
								// INF entries and models. Example: a local package checksum of "A"
								// against the other server's "B" makes this false, and the full
								// comparison below is skipped.
								bool hasSameData = matchingDriver.Variant == variant.Variant && matchingDriver.Package.Id == variant.Package.Id && matchingDriver.Package.Name == variant.Package.Name && matchingDriver.Package.Checksum == variant.Package.Checksum && matchingDriver.InfInfos.Count == variant.InfInfos.Count && matchingDriver.Models.Count == variant.Models.Count && matchingDriver.CatPath == variant.CatPath && matchingDriver.IsSecure == variant.IsSecure;
								if (hasSameData)
								{
									// Every INF path on the other server must exist locally.
									// Together with the equal counts checked above, this treats
									// the two path sets as matching. Example: local {a,b} and
									// remote {a,c} both have a count of 2, but c is not found
									// locally, so the driver is updated.
									foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.InfInfos slaveInfInfo in matchingDriver.InfInfos)
									{
										bool anyInfInfoFromSlaveFoundOnCurrentCache = Enumerable.FirstOrDefault<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.InfInfos>(variant.InfInfos, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.InfInfos i) => i.RelativePathToArchive == slaveInfInfo.RelativePathToArchive) != null;
										hasSameData = anyInfInfoFromSlaveFoundOnCurrentCache;
										if (!hasSameData)
										{
											break;
										}
									}
									if (!hasSameData)
									{
										// Queues the update. The continue below then skips the
										// second enqueue at the end of this block, so an INF
										// mismatch adds the driver to toUpdate only once.
										toUpdate.Add((variant.Id, matchingDriver.Package.Checksum, Enumerable.ToList<(string, string)>(Enumerable.Select<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel, (string, string)>(matchingDriver.Models, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel m) => new ValueTuple<string, string>(m.Id, m.Checksum)))));
										continue;
									}
									else
									{
										// The INF files match, so each of the other server's
										// models is looked up locally by Id. A missing model, or
										// one whose checksum, name or relative path differs, marks
										// the driver for update.
										foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel slaveModel in matchingDriver.Models)
										{
											Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel modelFromCurrentCache = Enumerable.FirstOrDefault<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel>(variant.Models, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel m) => m.Id == slaveModel.Id);
											if (modelFromCurrentCache == null)
											{
												hasSameData = false;
												break;
											}
											// Only the first differing model matters, because the
											// update resends the whole model list anyway.
											hasSameData = modelFromCurrentCache.Checksum == slaveModel.Checksum && modelFromCurrentCache.Name == slaveModel.Name && modelFromCurrentCache.RelativePath == slaveModel.RelativePath;
											if (!hasSameData)
											{
												break;
											}
										}
									}
								}
								// Reached when the quick field check failed or a model differed.
								// The INF-mismatch case has already been queued and continued
								// past.
								if (!hasSameData)
								{
									toUpdate.Add((variant.Id, matchingDriver.Package.Checksum, Enumerable.ToList<(string, string)>(Enumerable.Select<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel, (string, string)>(matchingDriver.Models, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DataModel m) => new ValueTuple<string, string>(m.Id, m.Checksum)))));
								}
							}
						}
					}
				}

				// GetDriversNoLock is called here because the read lock is still held. The
				// snapshot is skipped when only removals or no changes are pending.
				driversFromCurrentServer = toUpdate.Count > 0 || toAdd.Count > 0 ? this.GetDriversNoLock() : null;
				// The configurations are compared as serialized text. Any difference in the JSON,
				// however small, triggers a full override of the other server's configuration, not
				// a partial merge.
				string slaveConfigJson = CrystalJson.Serialize<Dictionary<string, ModelInfosLookup>>(slaveConfig, null, null);
				string masterConfigJson = CrystalJson.Serialize<Dictionary<string, ModelInfosLookup>>(this.ModelInfosLookup, null, null);
				if (masterConfigJson != slaveConfigJson)
				{
					requireFullModelConfigUpdate = true;
				}
			}

			/////// EXECUTE CHANGES ON OTHER SERVER ///////

			await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, Const.STEP_PROC, Const.STATUS_OP_RUNNING, ct);
			result = true;
			// These counts are logged even when they are zero, so the log always shows all three
			// phases.
			await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Removing {0} drivers...", toRemove.Count), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
			if (toRemove.Count > 0)
			{
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
				{
					"Following drivers are missing in '",
					Watchdoc.ServerId,
					"' DriverStore and will be deleted from '",
					serverId,
					"': '",
					string.Join(",", toRemove),
					"'."
				}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
				foreach (string driverIdToBeRemoved in toRemove)
				{
					// In mailbox mode the deletion is only queued for the other server to run
					// later. No remote call is made here and result is left unchanged.
					if (Watchdoc.MailBoxService.IsModeMailbox)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
						{
							"[Mode MailBox] Enqueueing operation to delete driver '",
							driverIdToBeRemoved,
							"' from server ",
							serverId
						}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
						// The delete payload carries only the driver id, under the key "Id".
						await Watchdoc.MailBoxService.Enqueue(operationId.ToString(), serverId, Const.OP_DELETE_DRV, user, new JsonObject
						{
							{
								"Id",
								JsonValue.FromValue<string>(driverIdToBeRemoved)
							}
						}, ct, null);
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
						{
							"[Mode MailBox] Successfully enqueued operation to delete driver '",
							driverIdToBeRemoved,
							"' from server ",
							serverId,
							". Will be executed locally later."
						}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);

					}
					else
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
						{
							"Removing driver '",
							driverIdToBeRemoved,
							"' from server ",
							serverId
						}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
						// A null return means the remote delete succeeded. Any other value is the
						// error text, which is logged as an Error entry.
						string errorMessage = await DeleteDriverOnOtherServer(operationId, slaveServer, driverIdToBeRemoved, ct);
						// result only ever moves from true to false. A later success does not
						// restore it, so a single failure makes the whole method return false.
						result = result && errorMessage == null;
						if (errorMessage != null)
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
							{
								"An error occured while calling server '",
								serverId,
								"' to remove driver '",
								driverIdToBeRemoved,
								"'. Error was: '",
								errorMessage,
								"'"
							}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Error, ct);
						}
						else
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
							{
								"Server '",
								serverId,
								"' called successfully to delete driver '",
								driverIdToBeRemoved,
								"'"
							}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
						}
					}
				}
			}
			await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Updating {0} drivers...", toUpdate.Count), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
			if (toUpdate.Count > 0)
			{
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
				{
					"Following drivers are different in '",
					serverId,
					"' DriverStore and will be updated: '",
					string.Join(",", Enumerable.Select<ValueTuple<string, string, List<(string, string)>>, string>(toUpdate, (ValueTuple<string, string, List<(string, string)>> d) => d.Item1)),
					"'"
				}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
				foreach ((string, string, List<(string, string)>) updateDriver in toUpdate)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Updating driver '" + updateDriver.Item1 + "' on server " + serverId, "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
					// The driver's data is taken from this server's snapshot, not from slaveCache,
					// because the other server must end up with this server's version.
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverView driverView = Enumerable.FirstOrDefault<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverView>(driversFromCurrentServer, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverView d) => d.Id == updateDriver.Item1);
					// The package is described by id, checksum and name only. Its bytes are never
					// attached here.
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel package = new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel
					{
						Id = driverView.Id,
						CheckSum = driverView.Checksum,
						Name = driverView.PackageName,
						FileBytes = null
					};
					List<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel> configurations = new List<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel>();
					// Each local configuration file is compared against the other server's model
					// pairs to decide whether its bytes must travel.
					foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.ConfigView config in driverView.Configs)
					{
						(string, string) tuple = Enumerable.FirstOrDefault<(string, string)>(updateDriver.Item3, ((string, string) c) => c.Item1 == config.Id);
						// FirstOrDefault on a value tuple returns (null, null) when no pair
						// matches. That means the other server does not have this model at all, so
						// the full file is read and sent.
						if (tuple.Item1 == null && tuple.Item2 == null)
						{
							using (Stream modelFile = this.GetModelFile(config.Id, config.Type))
							{
								configurations.Add(new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel
								{
									Id = config.Id,
									CheckSum = config.Checksum,
									Name = config.FileName + ((config.Type == "config_xml") ? ".xml" : ".dat"),
									FileBytes = (await modelFile.ReadAllSliceAsync(ct)).GetBytes()
								});
							}
						}
						else
						{
							// The other server has the model but with a different checksum, so its
							// bytes are resent.
							if (tuple.Item2 != config.Checksum)
							{
								using (Stream modelFile = this.GetModelFile(config.Id, config.Type))
								{
									configurations.Add(new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel
									{
										Id = config.Id,
										CheckSum = config.Checksum,
										Name = config.FileName + ((config.Type == "config_xml") ? ".xml" : ".dat"),
										FileBytes = (await modelFile.ReadAllSliceAsync(ct)).GetBytes()
									});
								}
							}
							else
							{
								// The checksums already match. Only the metadata is sent, with
								// null bytes, so the other server keeps its existing file.
								configurations.Add(new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel
								{
									Id = config.Id,
									CheckSum = config.Checksum,
									Name = config.FileName + ((config.Type == "config_xml") ? ".xml" : ".dat"),
									FileBytes = null
								});
							}
						}
					}
					// The local Variant is sent as UnderCategory and PathToInf as InfPath. The
					// same mapping is used in the add step below.
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverViewModel driverViewModel = new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverViewModel
					{
						Id = driverView.Id,
						Category = driverView.Category,
						UnderCategory = driverView.Variant,
						Package = package,
						InfPath = driverView.PathToInf,
						Configurations = configurations,
						IsSecure = driverView.IsSecure,
						CatPath = driverView.CatPath
					};
					// The model is written to the log through its string formatting, whatever the
					// DriverViewModel type produces for it.
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Sending update driver command with Driver={0}", driverViewModel), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
					if (Watchdoc.MailBoxService.IsModeMailbox)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[Mode MailBox] Enqueueing operation to update driver '" + driverView.Id + "' on server " + serverId, "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
						// The mailbox payload is the whole driver view model converted to a
						// JsonObject, queued under the update operation code.
						await Watchdoc.MailBoxService.Enqueue(operationId.ToString(), serverId, Const.OP_UPDATE_DRV, user, JsonObject.FromObject<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverViewModel>(driverViewModel), ct, null);
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
						{
							"[Mode MailBox] Successfully enqueued operation to update driver '",
							driverView.Id,
							"' on server ",
							serverId,
							". Will be executed locally later."
						}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
					}
					else
					{
						// A direct update call. Its outcome feeds result exactly as the delete
						// step does.
						string errorMessage = await UpdateDriverOnOtherServer(operationId, driverViewModel.Id, slaveServer, driverViewModel, ct);
						result = result && errorMessage == null;
						if (errorMessage != null)
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
							{
								"An error occured while calling server '",
								serverId,
								"' to update driver '",
								updateDriver.Item1,
								"'. Error was: '",
								errorMessage,
								"'"
							}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Error, ct);
						}
						else
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
							{
								"Server '",
								serverId,
								"' called successfully to update driver '",
								driverViewModel.Id,
								"'"
							}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
						}
					}
				}
			}
			await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Adding {0} drivers...", toAdd.Count), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
			if (toAdd.Count > 0)
			{
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
				{
					"Following drivers are missing in '",
					serverId,
					"' DriverStore and will be added: '",
					string.Join(",", toAdd),
					"'"
				}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
				foreach (string addDriver in toAdd)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Adding driver '" + addDriver + "' on server " + serverId, "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
					// As in the update step, the driver being added is described from this
					// server's snapshot.
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverView driverView = Enumerable.FirstOrDefault<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverView>(driversFromCurrentServer, (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverView d) => d.Id == addDriver);
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel package = new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel
					{
						Id = driverView.Id,
						CheckSum = driverView.Checksum,
						Name = driverView.PackageName,
						FileBytes = null
					};
					List<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel> configurations = new List<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel>();
					// The other server does not have this driver, so every configuration file is
					// read and sent with its bytes. No checksum comparison is made.
					foreach (Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.ConfigView config in driverView.Configs)
					{
						using (Stream modelFile = this.GetModelFile(config.Id, config.Type))
						{
							configurations.Add(new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.FileViewModel
							{
								Id = config.Id,
								CheckSum = config.Checksum,
								Name = config.FileName + ((config.Type == "config_xml") ? ".xml" : ".dat"),
								FileBytes = (await modelFile.ReadAllSliceAsync(ct)).GetBytes()
							});
						}
					}
					Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverViewModel driverViewModel = new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverViewModel
					{
						Id = driverView.Id,
						Category = driverView.Category,
						UnderCategory = driverView.Variant,
						Package = package,
						InfPath = driverView.PathToInf,
						Configurations = configurations,
						IsSecure = driverView.IsSecure,
						CatPath = driverView.CatPath
					};
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Format("Sending Add driver command with Driver={0}", driverViewModel), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
					if (Watchdoc.MailBoxService.IsModeMailbox)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[Mode MailBox] Enqueueing operation to add driver '" + driverView.Id + "' on server " + serverId, "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
						// The add request is queued under its own operation code, with the same
						// payload shape as the update request.
						await Watchdoc.MailBoxService.Enqueue(operationId.ToString(), serverId, Const.OP_ADD_DRV, user, JsonObject.FromObject<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.DriverViewModel>(driverViewModel), ct, null);
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
						{
							"[Mode MailBox] Successfully enqueued operation to add driver '",
							driverView.Id,
							"' on server ",
							serverId,
							". Will be executed locally later."
						}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
					}
					else
					{
						// A direct add call. A non-null return is the error text and turns result
						// to false.
						string errorMessage = await AddDriverOnOtherServer(operationId, slaveServer, driverViewModel, ct);
						result = result && errorMessage == null;
						if (errorMessage != null)
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
							{
								"An error occured while calling server '",
								serverId,
								"' to add driver '",
								driverViewModel.Id,
								"'. Error was: '",
								errorMessage,
								"'"
							}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Error, ct);
						}
						else
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
							{
								"Server '",
								serverId,
								"' called successfully to add driver '",
								driverViewModel.Id,
								"'"
							}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
						}
					}
				}
			}

			// The operation moves to the post-processing step only after all removals, updates and
			// additions have been sent or queued.
			await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "All necessary driver synchronization have been processed. Now synchronizing Model config...", "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);

			/////// TELL SYNCHRONIZE CLUSTER GROUP TASK HAS DONE SYNCHRONIZE DRIVER ///////
			await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, Const.STEP_POST_PROC, Const.STATUS_OP_RUNNING, ct);


			// The flag was set during the locked comparison. When the configurations matched,
			// nothing is sent and result is not affected.
			if (!requireFullModelConfigUpdate)
			{
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Printer templates config was already synched.", "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
			}
			else
			{
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Found difference in model configuration. Overriding printer templates config on server '" + serverId + "' with model config on '" + Watchdoc.ServerId + "'...", "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
				
				
				//// PROCESS UPDATE OF MODEL CONFIG ON OTHER SERVER

				if (Watchdoc.MailBoxService.IsModeMailbox)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[Mode MailBox] Enqueueing operation to override printer templates on server " + serverId, "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);

					JsonObject modelInfosLoopkupAsJson;
					// The lock was released after the comparison, so it is taken again just long
					// enough to serialize the current configuration for the mailbox payload.
					using (Renvolia.Threading.ThreadMaster.GetReadLock(this.Lock))
					{
						modelInfosLoopkupAsJson = JsonObject.FromObject<Dictionary<string, ModelInfosLookup>>(this.ModelInfosLookup);
					}
					await Watchdoc.MailBoxService.Enqueue(operationId.ToString(), serverId, Const.OP_OVERRIDE_CONFIG, user, modelInfosLoopkupAsJson, ct, null);
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[Mode MailBox] Successfully enqueued operation to override printer templates on server " + serverId + ". Will be executed locally later.", "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);

				}
				else
				{
					// A direct override call. A null return means success, and any other value is
					// logged as an error.
					string errorMessage = await OverrideConfigOnRemoteServer(operationId, slaveServer, ct);

					if (errorMessage == null)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Successfully pushed printer templates config to remote server '" + serverId + "'.", "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Information, ct);
					}
					else
					{
						// A failed configuration push fails the whole synchronization, even if
						// every driver change succeeded.
						result = false;
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat(new string[]
						{
							"An error occured while pushing printer templates config to remote server '",
							serverId,
							"'. Error was: '",
							errorMessage,
							"'"
						}), "SynchronizeRemoteSlaveMasterCommand", (int)MessageType.Error, ct);
					}
				}
			}
			
			// true only if no direct remote call returned an error. In mailbox mode this is true
			// whenever the method gets this far.
			return result;
		}
	}
	#endregion
}
