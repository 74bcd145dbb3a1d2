/*
 * Applies a driver change on this master server, then spreads it to the other servers, either by
 * enqueuing mailbox operations or by calling each server over HTTP. UpdateDriverOnAllServers runs
 * UpdateDriverOnThisServer first and fans out only when that call returns null. The local update
 * writes the package archive, infos.json and config files under
 * DriverStorePath/Category/UnderCategory. Each file it replaces is first renamed to ".backup", so
 * a failure can restore the old files and a success can delete them. It then refreshes the shared
 * Cache under this.Lock. The helper methods return an error string, or null on success.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.IO.Compression;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Time;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Renvolia.Web.Client;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public partial class DriverStore : IDriverStore, IDisposable
	{

		/// <summary>Updates a Driver on all servers (assuming this server is Master).</summary>
		async Task UpdateDriverOnAllServers(Guid operationId, string driverId, DriverViewModel driverViewModel, CancellationToken ct)
		{

			// These counters live outside the try so the finally block can still report on them
			// after an exception.
			bool operationSucces = false;
			List<ServerDescription> slaves = GetSlaves();
			int slaveCount = slaves.Count;
			int succesfullyUpdatedSlaves = 0;
			try
			{
				// The master is updated before any other server, so a rejected package never
				// reaches them; a non-null string is the error.
				var selfError = await UpdateDriverOnThisServer(driverId, driverViewModel, ct);
				operationSucces = selfError == null;

				if (!operationSucces)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Failed to update driver on master '{this.Watchdoc.Server.Id}'. Reason: '{selfError}'. Aborting operation.", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
					await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, new ProgressDetailsKvp { Key = "ModifyDriver", Value = null, Reason = selfError, Advancement = ItemProgress.Failed }, nameof(UpdateDriverOnAllServers), ct);
				}

				if (operationSucces)
				{
					// Not very important, but might give a better idea of progress:
					await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, new ProgressDetailsKvp { Key = "ModifyDriver", Value = null, Reason = null, Advancement = ItemProgress.Success }, nameof(UpdateDriverOnAllServers), ct);
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Successfully update driver on server master '{this.Watchdoc.Server.Id}'. Now pushing the change on all other servers ({slaves.Count} servers.)...", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
					// The Id is filled in before fan-out so the receiving servers can tell which
					// driver to update.
					if (driverViewModel.Id == null)
					{
						driverViewModel.Id = driverId;
					}
					if (this.Watchdoc.MailBoxService.IsModeMailbox)
					{
						//Mailbox Mode: we enqueue an "UpdateDriver" operation all other servers.
						try
						{
							// All slaves get one enqueue call, keyed by the operation id as a
							// string and carrying the view model as JSON. Each server runs the
							// update later.
							await this.Watchdoc.MailBoxService.EnqueueMultiple(operationId.ToString(), slaves.Select(s => s.Id).ToArray(), Const.OP_UPDATE_DRV, null, JsonObject.FromObject(driverViewModel), ct);
							// The enqueue call returned without throwing, so every slave counts as
							// handled, e.g. 3 slaves gives "3/3".
							succesfullyUpdatedSlaves = slaves.Count;
							await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, new ProgressDetailsKvp { Key = "SynchronizeModifyDriver", Value = string.Format("{0}/{1}", succesfullyUpdatedSlaves, slaveCount), Reason = $"Enqueued update driver operations to be executed later.", Advancement = succesfullyUpdatedSlaves == slaveCount ? ItemProgress.Success : ItemProgress.Warning }, "ModifyDriverOnAllServers", ct);
						}
						catch (Exception ex)
						{
							// A failed enqueue is logged as a warning at 0/N. It does not clear
							// operationSucces, so the operation can still end as a success.
							await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, new ProgressDetailsKvp { Key = "SynchronizeModifyDriver", Value = string.Format("0/{0}", slaveCount), Reason = "An unexpected exception occured while enqueuing Update Driver operations. Error was: '" + ex.Message + "'", Advancement = ItemProgress.Warning }, "ModifyDriverOnAllServers", ct);
						}
					}
					else
					{
						// On Server Mode: we directly ask these servers to update their driver.
						foreach (ServerDescription slave in slaves)
						{
							// Slaves are updated one at a time. Each call gets its own two-minute
							// token, which does not depend on ct.
							string error = await this.UpdateDriverOnOtherServer(operationId, driverId, slave, driverViewModel, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);

							if (error == null)
							{
								++succesfullyUpdatedSlaves;
								await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Successfully update driver on server '{slave.Id}'.", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
							}
							else
							{
								await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Failed to update driver on server '{slave.Id}'. Reason: '{error}'", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
								// The loop keeps going after a failed slave and does not retry it;
								// the log gives the manual steps to resync that server.
								await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server '{slave.Id}' driver store will be desynch! Manual intervention required. Copy DriverStore folder from '{this.Watchdoc.Server.Id}' and totally replace the one in server '{slave.Id}'. Then run reload DriverStore for this server and check synchronisation to make sure it is correctly synched.", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception marks the operation failed, including one thrown by logging after
				// the master update already worked.
				operationSucces = false;
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured while updating driver. Error was: '" + ex.Message + "'. Please check synchronisation above all servers before doing anything else.", nameof(UpdateDriverOnAllServers), (int)MessageType.Error, ct);
			}
			finally
			{
				// The summary is written only in server mode, because mailbox mode already wrote
				// its SynchronizeModifyDriver entry. Example: 4 slaves with 3 updated gives "3/4",
				// a warning, and a reason naming 1 failure.
				if (operationSucces && !this.Watchdoc.MailBoxService.IsModeMailbox)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Driver successfully updated on master. out of {slaves.Count} slave servers, {succesfullyUpdatedSlaves} have been correctly updated.", nameof(UpdateDriverOnAllServers), (int)MessageType.Information, ct);
					await this.Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, new ProgressDetailsKvp { Key = "SynchronizeModifyDriver", Value = string.Format("{0}/{1}", succesfullyUpdatedSlaves, slaveCount), Reason = succesfullyUpdatedSlaves == slaveCount ? null : $"Out of {slaveCount} slave servers, failed to synchronize {slaveCount - succesfullyUpdatedSlaves} servers. Check log to identify them and fix their issue, then use 'Synchronize Driver' functionnality.", Advancement = succesfullyUpdatedSlaves == slaveCount ? ItemProgress.Success : ItemProgress.Warning }, "ModifyDriverOnAllServers", ct);
				}
				// The operation is always marked Completed; operationSucces only picks the success
				// or failure status.
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, operationSucces ? Const.STATUS_OP_SUCCESS : Const.STATUS_OP_FAILURE, ct);
			}
		}

		/// <summary>Updates a Driver on this server (assuming this is a save)</summary>
		public async Task<string> UpdateDriverOnThisServer(string driverId, DriverViewModel driverViewModel, CancellationToken ct)
		{

			// The timestamp is set on entry, so it changes even when the update then fails.
			this.LastModifiedUTC = DateTime.UtcNow;
			var categoryPath = Path.Combine(this.DriverStorePath, driverViewModel.Category);
			var underCategoryPath = Path.Combine(categoryPath, driverViewModel.UnderCategory);
			// isUpdate picks the rollback strategy in the catch and decides whether the finally
			// deletes .backup files.
			bool isUpdate = false;
			// Every file this call writes is listed here so a rollback can delete it.
			var createdFiles = new List<string>();

			try
			{
				// Category and UnderCategory come from the request. A value such as "..\\other"
				// resolves outside the store and is refused before anything is written.
				if (!IsInsideFolder(this.DriverStorePath, categoryPath) || !IsInsideFolder(categoryPath, underCategoryPath))
				{
					return "Cannot update driver, category '" + driverViewModel.Category + "' with undercategory '" + driverViewModel.UnderCategory + "' does not designate a folder inside the DriverStore.";
				}

				DriverCategory existingCategoryCache;
				// The read lock is held only for the lookup. Categories match case-insensitively.
				using (var _ = ThreadMaster.GetReadLock(this.Lock))
				{
					existingCategoryCache = this.Cache.FirstOrDefault(c => string.Equals(c.Category, driverViewModel.Category, StringComparison.OrdinalIgnoreCase));
				}
				if (existingCategoryCache == null)
				{
					// A category missing from the cache must not have files on disk; a missing
					// folder or one with no files is accepted.
					if (Directory.Exists(categoryPath) && Directory.GetFiles(categoryPath).Length != 0)
					{
						return "Absurd DriverStore state. In cache: Category '" + driverViewModel.Category + "' doesnt exists, but Directory " + categoryPath + " physically exists on disk.";
					}
					Directory.CreateDirectory(categoryPath);
				}

				DriverInfos existingUnderCategory;
				if (existingCategoryCache != null)
				{
					// isUpdate is true whenever the category exists, even if the under-category is
					// new. A failure then deletes created files and restores backups instead of
					// removing folders.
					isUpdate = true;
					// Variant names are compared with ==, which is case-sensitive, unlike the
					// category lookup.
					existingUnderCategory = existingCategoryCache.Variants.FirstOrDefault(v => v.Variant == driverViewModel.UnderCategory);
					if (existingUnderCategory != null)
					{
						if (!Directory.Exists(underCategoryPath))
						{
							return "Absurd DriverStore state. In cache: Category '" + driverViewModel.Category + "' with Undercategory '" + driverViewModel.UnderCategory + "' does exists, but Directory " + underCategoryPath + " physically doesnt exists on disk.";
						}
					}
					else
					{
						Directory.CreateDirectory(underCategoryPath);
					}
				}
				else
				{
					existingUnderCategory = null;
					Directory.CreateDirectory(underCategoryPath);
				}

				// Update package archive if needed.
				bool needToUpdatePackage = true;
				// A matching checksum means the package bytes are unchanged, so the archive at
				// most needs a new name.
				if (existingUnderCategory != null && driverViewModel.Package.CheckSum == existingUnderCategory.Package.Checksum)
				{
					needToUpdatePackage = false;
					if (existingUnderCategory.ArchiveRelativePath != driverViewModel.Package.Name) // only rename if needed
					{
						var currentPackagePath = Path.Combine(underCategoryPath, existingUnderCategory.ArchiveRelativePath);
						var toPath = Path.Combine(underCategoryPath, driverViewModel.Package.Name);
						if (!IsInsideFolder(underCategoryPath, toPath))
						{
							return "Cannot update driver, package name '" + driverViewModel.Package.Name + "' does not designate a file inside the driver folder.";
						}
						// If the cached archive is gone from disk, the code falls back to writing
						// the full package.
						if (!File.Exists(currentPackagePath))
						{
							needToUpdatePackage = true;
						}
						else
						{
							if (File.Exists(currentPackagePath + ".backup"))
							{
								File.Delete(currentPackagePath + ".backup");
							}
							// The old archive is kept as ".backup" and copied to the new name. A
							// rollback can then restore it, and cleanup removes it.
							File.Move(currentPackagePath, currentPackagePath + ".backup");
							File.Copy(currentPackagePath + ".backup", toPath);
							createdFiles.Add(toPath);
						}
					}
				}
				if (needToUpdatePackage)
				{
					if (!IsInsideFolder(underCategoryPath, Path.Combine(underCategoryPath, driverViewModel.Package.Name)))
					{
						return "Cannot update driver, package name '" + driverViewModel.Package.Name + "' does not designate a file inside the driver folder.";
					}
					// Without bytes, the package has to be downloaded from the master by its Id.
					if (driverViewModel.Package.FileBytes == null)
					{
						// Package of driver unknown to this server. We need to download it from server (if we have the Id to do so.)
						if (driverViewModel.Package.Id == null)
						{
							return "Cannot update this driver because no package data bytes received and its Id is unknown.";
						}
						// The call returns the bytes and an error string; exactly one of them is
						// expected to be set.
						var (fileBytesFromMaster, errorFetchingFileBytesFromMaster) = await GetPackageFromMaster(driverViewModel.Package.Id, ct);
						if (errorFetchingFileBytesFromMaster != null)
						{
							return errorFetchingFileBytesFromMaster;
						}
						if (fileBytesFromMaster == null)
						{
							return "Unexpected response from GetPackageFromMaster: no error but no package either.";
						}
						driverViewModel.Package.FileBytes = fileBytesFromMaster;
					}
					var newGuid = Guid.NewGuid().ToString();
					if (Sioux.IsInfo) Sioux.Info($"Checking driver integrity using id={newGuid}");
					// A fresh GUID folder under the temp path keeps each integrity check apart
					// from the others.
					var tempPath = Path.Combine(Path.GetTempPath(), newGuid);
					try
					{
						using (MemoryStream ms = new MemoryStream(driverViewModel.Package.FileBytes))
						{
							ZipHelpers.Unzip(ms, tempPath);
						}
						var tmpDriverNamePath = Path.Combine(tempPath, driverViewModel.CatPath);
						// CatPath comes from the request and must point inside the unzipped
						// package.
						if (!IsInsideFolder(tempPath, tmpDriverNamePath))
						{
							return "Cannot update driver, catalog path '" + driverViewModel.CatPath + "' does not designate a file inside the received package.";
						}
						// The package passes only if it is both signed and valid.
						var integrityTest = WHQLVerifier.CheckDriver(newGuid, tmpDriverNamePath, true);
						if (!integrityTest.IsSigned || !integrityTest.IsValid)
						{
							return "Cannot update driver, received package did not pass WHQL validation...";
						}
					}
					finally
					{
						// The temp folder is deleted whether the check passes, returns early, or
						// throws.
						Directory.Delete(tempPath, true);
					}

					// For a new under-category, the target name is backed up if a file with that
					// name is already there.
					var oldArchive = existingUnderCategory != null
						? Path.Combine(underCategoryPath, existingUnderCategory.ArchiveRelativePath)
						: Path.Combine(underCategoryPath, driverViewModel.Package.Name);
					if (File.Exists(oldArchive))
					{
						if (File.Exists(oldArchive + ".backup"))
						{
							File.Delete(oldArchive + ".backup");
						}
						File.Move(oldArchive, oldArchive + ".backup");
					}
					string newArchivePath = Path.Combine(underCategoryPath, driverViewModel.Package.Name);
					// The path is recorded before writing, so a partly written file is still
					// deleted on rollback.
					createdFiles.Add(newArchivePath);
					File.WriteAllBytes(newArchivePath, driverViewModel.Package.FileBytes);
				}

				// Create / Update the infos.json file
				var infosPath = Path.Combine(underCategoryPath, "infos.json");
				// infos.json follows the same backup rule as the archive, so a failure can restore
				// the previous one.
				if (File.Exists(infosPath))
				{
					if (File.Exists(infosPath + ".backup"))
					{
						File.Delete(infosPath + ".backup");
					}
					File.Move(infosPath, infosPath + ".backup");
				}
				createdFiles.Add(infosPath);
				// infos.json stores a single-element infpaths array, plus the driver name, the
				// secure flag and the catalog path.
				File.WriteAllText(infosPath, CrystalJson.Serialize(new { infpaths = new[] { driverViewModel.InfPath }, driverName = driverViewModel.DriverName, isSecure = driverViewModel.IsSecure, cat = driverViewModel.CatPath }));

				// update config / models
				List<string> usedModels = new List<string>();
				// With no Configurations, usedModels stays empty and every existing model file is
				// backed up, so cleanup removes it.
				if (driverViewModel.Configurations != null)
				{
					foreach (var file in driverViewModel.Configurations)
					{
						// Problems found from here on throw instead of returning. The catch then
						// rolls back the files already written.
						if (!IsInsideFolder(underCategoryPath, Path.Combine(underCategoryPath, file.Name)))
						{
							throw new InvalidOperationException("Impossible to update driver of id '" + driverId + "' because config file name '" + file.Name + "' does not designate a file inside the driver folder.");
						}
						// A config with no bytes must reuse an existing file, matched by both Id
						// and checksum.
						if (file.FileBytes == null)
						{
							if (string.IsNullOrEmpty(file.CheckSum))
							{
								throw new InvalidOperationException("Impossible to update driver of id '" + driverId + "' because no bytes received for Config file '" + file.Id + "', and no checksum from old config file.");
							}
							if (existingUnderCategory == null)
							{
								throw new InvalidOperationException("Impossible to update driver of id '" + driverId + "' because it does not exists on this server, and Config file '" + file.Id + "' was not reupload.");
							}
							// If no existing model matches both Id and checksum, no file is
							// written for this entry and its Id is not kept.
							foreach (DataModel d in existingUnderCategory.Models)
							{
								if (file.Id == d.Id && file.CheckSum == d.Checksum)
								{
									// Same name, ignoring case: the file is kept as it is.
									if (string.Equals(file.Name, d.RelativePath, StringComparison.OrdinalIgnoreCase))
									{
										usedModels.Add(d.Id);
										break;
									}
									else
									{
										// Renamed config: the old file becomes ".backup" and a
										// copy is made under the new name, as was done for the
										// archive.
										var oldConfigPath = Path.Combine(underCategoryPath, d.RelativePath);
										if (!File.Exists(oldConfigPath))
										{
											throw new InvalidOperationException("Invalid DriverStore State. In cache, existing config: Id: '" + d.Id + "'; Name: '" + d.Name + "'; Checksum: '" + d.Checksum + "' BUT File '" + oldConfigPath + "' does not exist.");
										}
										usedModels.Add(d.Id);
										if (File.Exists(oldConfigPath + ".backup"))
										{
											File.Delete(oldConfigPath + ".backup");
										}
										File.Move(oldConfigPath, oldConfigPath + ".backup");
										File.Copy(oldConfigPath + ".backup", Path.Combine(underCategoryPath, file.Name));
										createdFiles.Add(Path.Combine(underCategoryPath, file.Name));
									}
									break;
								}
							}
						}
						else
						{
							// New bytes: the existing file with the same Id is moved to ".backup"
							// under its old name, which frees that name for the new file.
							foreach (DataModel d in existingUnderCategory?.Models ?? Enumerable.Empty<DataModel>())
							{
								if (file.Id == d.Id)
								{
									var configPath = Path.Combine(underCategoryPath, d.RelativePath);
									usedModels.Add(file.Id);

									if (File.Exists(configPath))
									{
										if (File.Exists(configPath + ".backup"))
										{
											File.Delete(configPath + ".backup");
										}
										File.Move(configPath, configPath + ".backup");
									}
									break;
								}
							}
							var newModelPath = Path.Combine(underCategoryPath, file.Name);
							// A name already on disk is refused. Examples are two entries with one
							// name, or a name held by another model that is kept.
							if (File.Exists(newModelPath))
							{
								throw new InvalidOperationException("Cannot add multiple config with the same name. (" + file.Name + ")");
							}
							createdFiles.Add(newModelPath);
							File.WriteAllBytes(newModelPath, file.FileBytes);
						}
					}
				}

				// Models no longer referenced are moved to .backup; on success the finally deletes
				// them.
				if (existingUnderCategory != null)
				{
					foreach (var g in existingUnderCategory.Models)
					{
						var modelPath = Path.Combine(underCategoryPath, g.RelativePath);
						if (!usedModels.Contains(g.Id) && File.Exists(modelPath))
						{
							if (File.Exists(modelPath + ".backup"))
							{
								File.Delete(modelPath + ".backup");
							}
							File.Move(modelPath, modelPath + ".backup");
						}
					}
				}

				// Now, we scan again to have a full cache of the current directory.
				if (existingCategoryCache == null)
				{
					// A new category is rescanned in full to build its cache entry.
					await this.ScanCategoryAsync(categoryPath, ct, true);
				}
				else
				{
					// Item1 is null on failure, and Item2 then holds the error messages.
					var driverInfos = await this.GetDriverInfosAsync(underCategoryPath, driverViewModel.Category, ct);
					if (driverInfos.Item1 == null)
					{
						throw new InvalidOperationException("Failed to get Driver Informations from Package and .inf file. See Watchdoc logs of this server for more info. Errors: " + String.Join(", ", driverInfos.Item2));
					}
					using (var aux = ThreadMaster.GetWriteLock(this.Lock))
					{
						// The variant is replaced by Id under the write lock, so the cache keeps
						// no duplicate of this driver.
						var shouldBeNull = existingCategoryCache.Variants.FirstOrDefault(v => v.Id == driverInfos.Item1.Id);
						if (shouldBeNull != null)
						{
							existingCategoryCache.Variants.Remove(shouldBeNull);
						}
						existingCategoryCache.Variants.Add(driverInfos.Item1);
					}
				}
				using (var _ = ThreadMaster.GetWriteLock(this.Lock))
				{
					// The Cache list is replaced by a sorted one, and the variants of each
					// category are re-sorted by name.
					Cache = Cache.OrderBy(c => c.Category).ToList();
					foreach (var category in Cache)
					{
						category.Variants = category.Variants.OrderBy(v => v.Variant).ToList();
					}
				}
			}
			catch (Exception ex)
			{
				// The catch runs before the finally. Backups are moved back here first, so the
				// later .backup cleanup finds nothing left to delete. For an update, every file
				// this update wrote is deleted, and each backup is restored under its original
				// name.
				try
				{
					if (isUpdate)
					{
						// Rollback previously updated file with new one:
						foreach (var createdFile in createdFiles)
						{
							// Files written by this call are deleted first, so each backup can
							// take back its original name.
							if (File.Exists(createdFile))
							{
								File.Delete(createdFile);
							}
						}
						var allFiles = Directory.GetFiles(underCategoryPath);
						foreach (var f in allFiles)
						{
							if (f.EndsWith(".backup", StringComparison.OrdinalIgnoreCase))
							{
								// Dropping the 7 characters of ".backup" gives the original name,
								// e.g. "pkg.zip.backup" becomes "pkg.zip".
								var restoredPath = f.Substring(0, f.Length - 7);
								if (File.Exists(restoredPath))
								{
									File.Delete(restoredPath);
								}
								File.Move(f, restoredPath);
							}
						}
					}
					else
					{
						// For a new category, the under-category folder is removed, and the
						// category folder too when it has no other subfolders.
						if (Directory.Exists(underCategoryPath))
						{
							Directory.Delete(underCategoryPath, true);
						}
						if (Directory.GetDirectories(categoryPath).Length == 0)
						{
							Directory.Delete(categoryPath);
						}
					}
				}
				catch (Exception rollbackEx)
				{
					// Both messages are returned, so the caller can see that the store may be left
					// half updated.
					return "An unexpected exception occured while adding driver. Error was: '" + ex.Message + "'. (!!) And we failed to rollback the work in progress. Error was: '" + rollbackEx.Message + "'";
				}
				return "An unexpected exception occured while adding driver. Error was: '" + ex.Message + "'. Successfully rolled back the work in progress.";
			}
			finally
			{
				// Runs after success, early returns and rollback alike. After a rollback the
				// backups have already been moved back, so only leftovers are deleted.
				if (isUpdate)
				{

					// Cleanup .backup files
					try
					{
						var allFiles = Directory.GetFiles(underCategoryPath);
						foreach (var f in allFiles)
						{
							if (f.EndsWith(".backup", StringComparison.OrdinalIgnoreCase))
							{
								File.Delete(f);
							}
						}
					}
					catch (Exception ex)
					{
						// A cleanup failure is only logged; the method still returns its earlier
						// result.
						if (Sioux.IsError)
						{
							Sioux.Error("Unable to cleanup .backup files after updating driver of id '" + driverId + "'. Error was: '" + ex.Message + "'");
						}
					}
				}
			}
			// Null tells the caller the update succeeded.
			return null;
		}

		private static bool IsInsideFolder(string baseFolder, string path)
		{
			// The base is normalized to end with exactly one separator. Example: base "C:\\Store",
			// path "C:\\Store2\\x" does not start with "C:\\Store\\" and is refused. A path equal
			// to the base itself also returns false.
			var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// GetFullPath resolves ".." segments, so "C:\\Store\\..\\x" becomes "C:\\x" and is
			// refused.
			var fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}


		/// <summary>
		/// Posts the view model as UTF-8 JSON to the target's driver-cat update URL. It returns
		/// null on success, or a reason string; exceptions are caught and turned into that string.
		/// </summary>
		async Task<string> UpdateDriverCatOnOtherServer(Guid operationId, string driverId, ServerDescription target, DriverViewModel driverViewModel, CancellationToken ct)
		{
			var uri = target.Uri;
			try
			{
				using (var webClient = this.Watchdoc.QueueInstallerService.CreateWebClient(uri, 300, 300, 300))
				{
					string uriPath = GenerateUpdateDriverCatOnTargetServerUrl(operationId, driverId);
					if (Sioux.IsInfo) Sioux.Info($"Sending request to update Driver cat on server: '{target.Id}' url: '{uriPath}' Verb: 'POST'");
					var response = await webClient.PostAsync(uriPath, Encoding.UTF8.GetBytes(CrystalJson.Serialize(driverViewModel)).AsSlice(), ct);
					// A success status code is not enough; the JSON body must also have isSucces
					// set to true.
					if (response.Response.IsSuccessStatusCode)
					{
						var result = response.Response.GetBodyAsJson().AsObject();
						var isSucces = result.Get<bool>("isSucces");
						if (isSucces) return null; // success
						var reason = result.Get<string>("reason");
						// The server's own reason is returned when it gives one, otherwise a
						// generic message with the status code.
						return reason ?? $"Call was successfull (Status Code: '{response.Response.StatusCode}') but server did not assert succes, without specifying a reason.";
					}

					if (Sioux.IsError) Sioux.Error($"An error occurred while contacting server: '{target.Id}' in order to update driver cat. Status code is: '{response.Response.StatusCode}' error is: '{response.Response.ReasonPhrase}'");
					// A non-success status is logged and returned as an error; no exception is
					// thrown.
					return $"An error occurred while contacting server: '{target.Id}' in order to update driver cat. Status code is: '{response.Response.StatusCode}' error is: '{response.Response.ReasonPhrase}'. Make sure the server is up and running.";
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("An error occurred while contacting server: '" + target.Id + "' in order to update driver cat, error is: '" + ex.Message + "'", ex);
				return "An error occurred while contacting server: '" + target.Id + "' in order to update driver cat, error is: '" + ex.Message + "'";
			}
		}

		/// <summary>
		/// Posts the view model to the target's driver update URL. It has the same success rules
		/// and error strings as the cat update, and is used for each slave in server mode.
		/// </summary>
		async Task<string> UpdateDriverOnOtherServer(Guid operationId, string driverId, ServerDescription target, DriverViewModel driverViewModel, CancellationToken ct)
		{
			var uri = target.Uri;
			try
			{
				using (var webClient = this.Watchdoc.QueueInstallerService.CreateWebClient(uri, 300, 300, 300))
				{
					string uriPath = GenerateUpdateDriverOnTargetServerUrl(operationId, driverId);
					if (Sioux.IsInfo) Sioux.Info($"Sending request to update Driver on server: '{target.Id}' url: '{uriPath}' Verb: 'POST'");
					var response = await webClient.PostAsync(uriPath, Encoding.UTF8.GetBytes(CrystalJson.Serialize(driverViewModel)).AsSlice(), ct);

					if (response.Response.IsSuccessStatusCode)
					{
						var result = response.Response.GetBodyAsJson().AsObject();
						// Only an explicit true in isSucces counts as success. Otherwise the
						// server's reason, or a fallback message, is passed back.
						var isSucces = result.Get<bool>("isSucces");
						if (isSucces) return null; // success
						var reason = result.Get<string>("reason");
						return reason ?? $"Call was successfull (Status Code: '{response.Response.StatusCode}') but server did not assert succes, without specifying a reason.";
					}

					if (Sioux.IsError) Sioux.Error($"An error occurred while contacting server: '{target.Id}' in order to update driver. Status code is: '{response.Response.StatusCode}' error is: '{response.Response.ReasonPhrase}'");
					return $"An error occurred while contacting server: '{target.Id}' in order to update driver. Status code is: '{response.Response.StatusCode}' error is: '{response.Response.ReasonPhrase}'. Make sure the server is up and running.";
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("An error occurred while contacting server: '" + target.Id + "' in order to update driver, error is: '" + ex.Message + "'", ex);
				return "An error occurred while contacting server: '" + target.Id + "' in order to update driver, error is: '" + ex.Message + "'";
			}
		}
	}
}
