/*
 * Adds a printer driver on the local master server, then spreads it to the slave servers and
 * builds a default model and an optional universal queue for it. The master add runs first, and
 * the version is read from the first inf entry it reports. The driver then goes to the slaves,
 * either as one mailbox enqueue or as a sequential call to each server. The model and queue steps
 * run in nested finally blocks, gated on the shared local success flag. Each stage writes a
 * progress entry under its own key, and the last block always marks the operation Completed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Printing;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	[DebuggerDisplay("IsInit:{IsInit}")]
	public partial class DriverStore : IDriverStore, IDisposable
	{
		/// <summary>
		/// Returns nothing; the outcome is reported only through WmpsOperationService progress
		/// entries, logs and the final UpdateOperationAsync call. Slave synchronization results
		/// never change the success flag, so a driver added on the master but missing on some
		/// slaves still ends as Success when the model sub-operation succeeds.
		/// </summary>
		public async Task AddDriverOnAllServers(Guid operationId, DriverViewModel driverViewModel, CancellationToken ct)
		{
			const string LoggerDomain = "AddDriverOnAllServers";
			// This flag is true while the operation is succeeding. It starts
			// false and is set to errorMessage == null once the master add returns. Every later
			// step is gated on it, and its final value decides Success or Failure.
			bool operationSucces = false;
			// Slaves are read once, before any work; their count is the denominator of every
			// "SynchronizeAddDriver" progress value, and the list is reused for both the mailbox
			// and direct paths.
			var slaves = GetSlaves();
			int synchronizedCount = 0;
			string driverName = null;
			string version = null;
			DriverInfos driverInfos = null;
			string errorMessage = null;
			try
			{
				try
				{
					#region Try Add driver on this server.

					// ReSharper disable once PossibleNullReferenceException.
					if (driverViewModel.Category.IndexOf("Xerox", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						#region Configurations

						// Only categories containing "Xerox" in any letter case reach here, e.g.
						// "Xerox Phaser" or "xerox". A null list is replaced, and a default
						// "CommonConfiguration.xml" is added only when the list is empty and
						// GetDefaultXeroxConfig returns bytes; existing configurations are left
						// untouched.
						if (driverViewModel.Configurations == null)
							driverViewModel.Configurations = new List<FileViewModel>();
						if (driverViewModel.Configurations.Count == 0)
						{
							var newXeroxConfig = GetDefaultXeroxConfig();
							if (newXeroxConfig != null)
							{
								driverViewModel.Configurations.Add(new FileViewModel
								{
									Id = null,
									CheckSum = null,
									FileBytes = newXeroxConfig,
									Name = "CommonConfiguration.xml"
								});
							}
						}

						#endregion
					}
					// The master add returns a tuple; a null errorMessage is the sole success
					// signal, and the returned driverInfos feeds the name, version, package id and
					// models used later.
					var output = await AddDriverOnThisServer(driverViewModel, ct).ConfigureAwait(false);
					driverInfos = output.driverInfos;
					errorMessage = output.errorMessage;
					operationSucces = errorMessage == null;
					#endregion

					#region Infos from infs

					// ReSharper disable PossibleNullReferenceException.
					var infInfos = operationSucces ? driverInfos.InfInfos.FirstOrDefault() : null;
					// Only the first inf entry is consulted, and its Version becomes the driver
					// version. A successful add with no inf entries is turned into a failure here,
					// which skips slave sync and, through the finally gates, the model and queue
					// steps.
					if (operationSucces && infInfos == null)
					{
						operationSucces = false;
						errorMessage = "Despite Adding driver on master successfully, unable to find .inf infos in order to extract driver name and driver version.";
					}
					#endregion

					#region Update operation progress.

					// Null-conditional reads keep the failure path working when driverInfos or
					// infInfos are null; the "AddDriver" entry then has a null Value.
					driverName = driverInfos?.DriverName;
					version = infInfos?.Version;

					// Reason doubles as payload: on success it carries the version, on failure the
					// error message.
					ProgressDetailsKvp progressDetailsKvp = new ProgressDetailsKvp
					{
						Key = "AddDriver",
						Value = driverName,
						Reason = operationSucces ? version : errorMessage,
						Advancement = operationSucces ? ItemProgress.Success : ItemProgress.Failed,
					};
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
					#endregion

					#region Log on Failure

					// After this log nothing else runs in the try block; the finally block sees a
					// false flag and records the operation as Failure.
					if (!operationSucces)
					{
						// ReSharper disable once PossibleNullReferenceException.
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Failed to add driver on master '" + Watchdoc.Server.Id + "'. Reason: '" + errorMessage + "'. Aborting operation.", LoggerDomain, (int)MessageType.Error, ct).ConfigureAwait(false);

					}
					#endregion

					#region Synchronize driver on slaves.

					if (operationSucces)
					{
						int nbSlaves = slaves.Count;
						// The view model is rewritten before sending so that slaves receive the
						// package id assigned on the master and no package bytes; both the mailbox
						// payload and the direct calls serialize this modified object.
						driverViewModel.Package.Id = driverInfos.Id;
						// ReSharper disable once PossibleNullReferenceException.
						driverViewModel.Package.FileBytes = null;

						#region Logging

						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Successfully added driver on server master '{Watchdoc.Server.Id}'. Now pushing the change on all other servers ({nbSlaves} servers.)...", LoggerDomain, (int)MessageType.Debug, ct).ConfigureAwait(false);
						#endregion

						#region Synchronize server driver on other ROD slaves

						// In MailBoxMode, send a generic AddDriver command to the Operation Management.
						if (Watchdoc.MailBoxService.IsModeMailbox)
						{
							try
							{
								// A single enqueue covers every slave id, with the whole view
								// model as JSON under the OP_ADD_DRV command; the slaves process
								// it later, outside this method.
								await Watchdoc.MailBoxService.EnqueueMultiple(operationId.ToString(),
									slaves.Select(s => s.Id).ToArray(),
									Const.OP_ADD_DRV, null, JsonObject.FromObject(driverViewModel), ct).ConfigureAwait(false);
								// The count is set to the full slave count as soon as the enqueue
								// returns, so with 3 slaves the entry reads "3/3" and Success
								// although no slave has run yet; with zero slaves it reads "0/0"
								// and Success.
								synchronizedCount = nbSlaves;
								// Push an update for the operation progress.
								var synchronizeProgress = new ProgressDetailsKvp
								{
									Key = "SynchronizeAddDriver",
									Value = $"{synchronizedCount}/{nbSlaves}",
									Reason = "All synchronize operations have been enqueued, and will start shortly.",
									Advancement = synchronizedCount == nbSlaves ? ItemProgress.Success : ItemProgress.Processing
								};
								await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, LoggerDomain, ct).ConfigureAwait(false);
							}
							catch (Exception ex)
							{
								// Push an update for the progress.
								synchronizedCount = 0;
								// An enqueue failure is reported as Processing, not Invalid.
								// operationSucces is left true, so the default model and universal
								// queue are still created on the master.
								var synchronizeProgress = new ProgressDetailsKvp
								{
									Key = "SynchronizeAddDriver",
									Value = $"{synchronizedCount}/{nbSlaves}",
									Reason = $"An unexpected exception occured while trying to enqueue Synchronize operations. Error was: '{ex.Message}'",
									Advancement = ItemProgress.Processing,
								};
								await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, LoggerDomain, ct).ConfigureAwait(false);
							}
						}
						// In direct mode, ask each slave server to execute the same operation.
						else
						{
							// Slaves are processed one after another. Each call gets its own
							// two-minute token that is not linked to ct, so caller cancellation
							// does not abort a slave call in progress, while the log writes around
							// it still use ct.
							foreach (ServerDescription server in slaves)
							{
								// Send request to slave server.
								var err = await AddDriverOnOtherServer(operationId, server, driverViewModel, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token).ConfigureAwait(false);
								// A null return from AddDriverOnOtherServer means that slave
								// accepted the driver; any string is treated as its failure reason
								// and only logged.
								if (err == null)
								{
									++synchronizedCount;
									// Log success.
									// ReSharper disable once PossibleNullReferenceException.
									await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Successfully added driver on server '" + server.Id + "'.", LoggerDomain, (int)MessageType.Debug, ct).ConfigureAwait(false);
								}
								else
								{
									// Log failure.
									// ReSharper disable once PossibleNullReferenceException.
									await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Failed to add driver on server '" + server.Id + "'. Reason: '" + err + "'", LoggerDomain, (int)MessageType.Error, ct).ConfigureAwait(false);
									// ReSharper disable once PossibleNullReferenceException.
									await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Server '" + server.Id + "' driver store will be desynch! Manual intervention required. Copy DriverStore folder from '" + Watchdoc.Server.Id + "' and totally replace the one in server '" + server.Id + "'. Then run reload DriverStore for this server and check synchronisation to make sure it is correctly synched.", LoggerDomain, (int)MessageType.Error, ct).ConfigureAwait(false);
								}
							}
							#region Operation progress needs a UPDATE on slaves.

							// Example: with 5 slaves of which 3 succeed, Value is "3/5", Reason
							// says 2 servers failed, and Advancement is Processing; with all 5 it
							// is "5/5", null Reason and Success.
							var synchronizeProgress = new ProgressDetailsKvp
							{
								Key = "SynchronizeAddDriver",
								Value = $"{synchronizedCount}/{nbSlaves}",
								Reason = synchronizedCount == nbSlaves ? null : $"Out of {nbSlaves} slave servers, failed to synchronize {nbSlaves - synchronizedCount} servers. Check log to identify them and fix their issue, then use 'Synchronize Driver' functionnality.",
								Advancement = synchronizedCount == nbSlaves ? ItemProgress.Success : ItemProgress.Processing,
							};
							await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, LoggerDomain, ct).ConfigureAwait(false);
							#endregion
						}
						#endregion
					}
					#endregion
				}
				catch (Exception ex)
				{

					// ReSharper disable once PossibleNullReferenceException.
					errorMessage = "An unexpected exception occured while adding driver. Error was: '" + ex.Message + "'.";
					#region Record in progress.

					// Clearing these values and the flag makes every gate in the finally block
					// skip, so no model or queue is created after an unexpected exception.
					driverName = null;
					version = null;
					driverInfos = null;
					operationSucces = false;
					var progressDetailsKvp = new ProgressDetailsKvp
					{
						Key = "AddDriver",
						Value = null,
						Reason = errorMessage,
						Advancement = ItemProgress.Failed,
					};
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
					#endregion
				}
			}
			finally
			{
				// The model and universal queue steps run in the finally block. Because they are
				// gated on operationSucces, they only act after a successful master add.
				try
				{
					try
					{
						if (operationSucces)
						{
							#region Add model for this driver.

							if (driverInfos != null)
							{
								// GetDefaultValues(null) supplies the group, sharing, publication,
								// pool, tags, instance type and WesId applied to the default
								// model.
								var datasDefaultValues = GetDefaultValues(null);

								// Names are built from the driver name and version, e.g. "DrvA"
								// and "6.1" give ModelName "DrvA 6.1" and Name "DrvA default"; the
								// brand is guessed from the inf entries.
								var defaultModel = new ModelConfig
								{
									Brand = GuessBrand(driverInfos.InfInfos),
									Configs = new List<ConfigFileConfig>(),
									Description = "Default model",
									DriverName = driverName,
									DriverVersion = version,
									Group = datasDefaultValues.Group,
									Id = null,
									IsShared = datasDefaultValues.IsShared,
									IsPublished = datasDefaultValues.IsPublished,
									ModelName = driverName + " " + version,
									Name = driverName + " default",
									Pool = datasDefaultValues.Pool,
									Tags = datasDefaultValues.Tags.ToList(),
									InstanceType = datasDefaultValues.InstanceType,
									WesId = datasDefaultValues.WesId,
								};

								// Each driver model becomes a config entry whose Id and Name are
								// the model name and whose CompleteId is the model id; a relative
								// path ending in ".xml" in any case, e.g. "cfg/Default.XML", gives
								// "config_xml", and any other path gives "config_dat".
								foreach (DataModel model in driverInfos.Models)
									defaultModel.Configs.Add(new ConfigFileConfig
									{
										Id = model.Name,
										CompleteId = model.Id,
										Name = model.Name,
										Type = model.RelativePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "config_xml" : "config_dat"
									});
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Starting operation to add default model for driver '" + defaultModel.DriverName + "'. Guessed brand: '" + defaultModel.Brand + "'...", LoggerDomain, (int)MessageType.Debug, ct).ConfigureAwait(false);
								#region Launch subOperation AddModel

								// The model is added through a separate operation rather than
								// inline; its id is logged and then awaited, so this method blocks
								// until that sub-operation reaches a final status.
								var modelOpId = await AddPrinterModelMasterCommand(defaultModel, "AddDriver", false, ct).ConfigureAwait(false);
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Sub-operation \"AddPrinterModel\" ({modelOpId}) started. Monitoring external operation...", LoggerDomain, (int)MessageType.Debug,ct).ConfigureAwait(false);

								// The flag is overwritten with the sub-operation result, so a
								// failed model add both skips the universal queue and makes the
								// final status Failure.
								var status = await Watchdoc.WmpsOperationService.AwaitForOperation(operationId, modelOpId, ct).ConfigureAwait(false);
								// ReSharper disable once PossibleNullReferenceException.
								operationSucces = status == (int)Const.OperationStatus.Succes;
								#endregion

							}
							#endregion

							#region Create Universal queue.

							if (operationSucces)
							{
								// Both values come from a successful master add with an inf entry,
								// which is the only way to reach this point with the flag still
								// true.
								Contract.Assert(driverName != null && version != null);

								// Problems with the universal queue are reported as Processing and
								// never change operationSucces. The driver and model stay added.
								if (!driverViewModel.CreateUniversalQueue)
								{
									#region Logging

									var progressDetailsKvp = new ProgressDetailsKvp
									{
										Key = "AddUniversalQueue",
										Value = null,
										Reason = "The operation was configured to not create an universal queue associated to this print driver.",
										Advancement = ItemProgress.Success,
									};
									await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
									#endregion

								}
								else if (String.IsNullOrEmpty(driverViewModel.UniversalQueueName))
								{
									#region Logging

									var progressDetailsKvp = new ProgressDetailsKvp()
									{
										Key = "AddUniversalQueue",
										Value = null,
										Advancement = ItemProgress.Processing,
										Reason = "The operation was configured to create an universal queue associated to this print driver but the universal queue name is empty.",
									};
									await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
									#endregion
								}
								else
								{
									// The queue id is the "UNIVERSAL." prefix plus
									// ConstructQueueId of the requested name; an XPath lookup on
									// ConfigQueues checks for that id, and an existing queue is
									// reported and left unchanged.
									var w = DriverHelper.ConstructQueueId(driverViewModel.UniversalQueueName);
									var queueId = "UNIVERSAL." + w;
									try
									{


										if (!Watchdoc.ConfigQueues.NodeExists("queue[@id=\"" + queueId + "\"]"))
										{
											// The freshly added driver is looked up again by name
											// and version; a queue is built only when that lookup
											// yields a model description with a package id, and
											// both miss cases report the same "Could not find
											// driver" reason.
											var drivers = GetDriverByName(driverName, version, null);
											if (drivers != null)
											{


												if (drivers.ModelDescription?.PackageId != null)
												{
													#region Logging



													// The queue is built as a universal queue tagged for
													// the WIN32 platform, bound to the package id,
													// driver name, version and model name, using the
													// "global" job ticket pool.
													var queueBuilder = ConfigBuilders.Queues.Universal(queueId, driverViewModel.UniversalQueueName, "universal").WithPlatformTags("WIN32").WithPlatformWin32(drivers.ModelDescription.PackageId, driverName, version, drivers.ModelInfos?.ModelName).WithJobTicketPool("global");
													var newguid = Guid.NewGuid();
													// Replication data gets a new guid and this server's
													// id, and the queue is marked global before being
													// built into a config node.
													XmlNode queueNode = queueBuilder.WithReplication(newguid.ToString(), true, 1L, null, null, null, Watchdoc.ServerId).IsGlobal().BuildXmlNode();
													// Add to physically the config file.
													XmlNode xmlNode = Watchdoc.ConfigQueues.AppendChild(queueNode);
													// The queue instance is created from the same node
													// that was just appended, so its state and the
													// config entry match.
													var newQ = PrinterQueue.CreateInstance(Watchdoc, queueNode, lockedNoLicense: false);
													
													try
													{


														// If registration throws, the appended node is
														// removed and the queue unregistered before
														// rethrowing, so the config is not left with a queue
														// that was never registered; the rethrow lands in
														// the catch below and is reported as Processing.
														Watchdoc.AddPrinterQueue(newQ);
													}
													catch
													{
														xmlNode.ParentNode?.RemoveChild(xmlNode);
														Watchdoc.RemovePrinterQueue(newQ);
														throw;
													}
													// The queue is started only after registration
													// succeeded, and the config is saved, audited and
													// announced only after start-up, so a failure in
													// warm boot or resume leaves the change unsaved.
													newQ.WarmBoot(init: true, forceInline: false);
													newQ.Resume();
													Config.Save();
													Watchdoc.AuditConfigChanged("New queue '" + w + "' ('" + newQ.Name + "') created");
													// ReSharper disable once PossibleNullReferenceException.
													Watchdoc.Server.ConfigHasChanged("queues");
													// ReSharper disable once PossibleNullReferenceException.
													Watchdoc.Notifications.SendQueueAddedEvent(newQ);
													#endregion


													var progressDetailsKvp = new ProgressDetailsKvp()
													{
														Key = "AddUniversalQueue",
														Value = queueId,
														Reason = null,
														Advancement = ItemProgress.Success,
													};
													await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
												}
												else
												{
													var progressDetailsKvp = new ProgressDetailsKvp()
													{
														Key = "AddUniversalQueue",
														Value = queueId,
														Reason = $"Could not find driver {driverName} in version {version}",
														Advancement = ItemProgress.Processing,
													};
													await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
												}
											}
											else
											{
												var progressDetailsKvp = new ProgressDetailsKvp()
												{
													Key = "AddUniversalQueue",
													Value = queueId,
													Reason = $"Could not find driver {driverName} in version {version}",
													Advancement = ItemProgress.Processing,
												};
												await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
											}
										}
										else
										{
											var progressDetailsKvp = new ProgressDetailsKvp()
											{
												Key = "AddUniversalQueue",
												Value = queueId,
												Reason = "Universal queue of id '" + queueId + "' already exists. No action were taken.",
												Advancement = ItemProgress.Processing,
											};
											await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
										}


									}
									catch (Exception ex)
									{

										var progressDetailsKvp = new ProgressDetailsKvp()
										{
											Key = "AddUniversalQueue",
											Value = queueId,
											Advancement = ItemProgress.Processing,
											Reason = $"An unexpected exception occured while trying to add universal queue. Error was: '{ex.Message}'",
										};
										await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
									}
								}
							}
							#endregion
						}
					}
					catch (Exception ex)
					{
						// Any exception from the model step, or from queue code outside its own
						// try, ends here; the step is marked Failed under the "AddModel" key and
						// the stack trace is logged as a warning.
						operationSucces = false;
						// ReSharper disable once PossibleNullReferenceException.
						errorMessage = "An unexpected exception occured while trying to add a default model associated to this driver. Error was: '" + ex.Message + "'.";
						#region Update progress.

						var progressDetailsKvp = new ProgressDetailsKvp
						{
							Key = "AddModel",
							Value = null,
							Reason = errorMessage,
							Advancement = ItemProgress.Failed,
						};
						await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressDetailsKvp, LoggerDomain, ct).ConfigureAwait(false);
						#endregion

						// ReSharper disable once PossibleNullReferenceException.
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Unexpected exception StackTrace: '" + ex.StackTrace + "'", LoggerDomain, (int)MessageType.Warning, ct).ConfigureAwait(false);
					}
				}
				finally
				{
					#region Push The success/failed status

					// This runs on every path, including after exceptions above. The status is
					// always Completed, with Success or Failure taken from operationSucces.
					await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, (int)(operationSucces ? Const.OperationStatus.Succes : Const.OperationStatus.Failure), ct).ConfigureAwait(false);
					#endregion
				}
			}
		}

	}
}
