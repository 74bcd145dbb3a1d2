/*
 * Adds a driver package to the local driver store, both on disk and in the in-memory category
 * cache. When the request carries no bytes, the package is downloaded from the master in parts,
 * and its catalog is checked for a WHQL signature in a temporary unzip folder before anything is
 * kept. The same protocol, a JSON POST answered with an "isSucces" flag and an optional "reason",
 * sends a new driver or the model config to another server. A master-only delete removes the
 * driver locally and then reaches the slaves either through mailbox enqueueing or through direct
 * calls, writing each step to the operation log. Cache is shared and read or replaced only under
 * ThreadMaster read or write locks on Lock.
 */
using Renvolia.Diagnostics;
using Renvolia.IO.Compression;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using System;
using OperationType = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const.OperationType;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public partial class DriverStore : IDriverStore, IDisposable
	{
		/// <summary>
		/// Returns (infos, null) on success and (null, message) on failure. Exceptions raised
		/// inside the try are turned into a message after rolling back the variant folder, and the
		/// category folder too if it is left without subfolders.
		/// </summary>
		public async Task<(DriverInfos driverInfos, string errorMessage)> AddDriverOnThisServer(DriverViewModel driverViewModel, CancellationToken ct)
		{
			var categoryPath = Path.Combine(DriverStorePath, driverViewModel.Category);
			var underCategoryPath = Path.Combine(categoryPath, driverViewModel.UnderCategory);

			// Stamped before any check, so the timestamp moves even when the add is rejected or
			// rolled back.
			LastModifiedUTC = DateTime.UtcNow;

			DriverInfos result;
            try
            {
				DriverCategory existingCategoryCache;

				using (var rl = ThreadMaster.GetReadLock(Lock))
				{
					existingCategoryCache = Cache.FirstOrDefault(c => c.Category == driverViewModel.Category);
				}

				// The category is missing from the cache but its folder exists, so the folder is
				// deleted recursively and the category is rebuilt from scratch. Both branches
				// delete; only the non-empty case logs a warning. GetFiles counts top-level files
				// only, so a folder holding just subfolders takes the silent branch.
				if (existingCategoryCache == null && Directory.Exists(categoryPath))
				{
					var fileCount = Directory.GetFiles(categoryPath).Length;
					if (fileCount != 0)
					{
						if (Sioux.IsWarning)
							Sioux.Warning($"Absurd DriverStore state. In cache: Category '{driverViewModel.Category}' doesnt exists, but Directory {categoryPath} physically exists on disk and is not empty (found {fileCount} files). Trying recursive delete on file to create category from scratch.");

						Directory.Delete(categoryPath, true);
					}
					else
					{
						Directory.Delete(categoryPath, true);
					}
				}

				// For a cached category, a variant with the same UnderCategory is refused. So is a
				// variant folder that exists on disk without being cached. Neither return touches
				// the disk.
				if (existingCategoryCache != null)
				{
					var existingVariantCache = existingCategoryCache.Variants.FirstOrDefault(v => v.Variant == driverViewModel.UnderCategory);

					if (existingVariantCache != null)
					{
						return (null, "Cannot create this driver because a driver already exists with Category: '" + driverViewModel.Category + "', Undercategory: '" + driverViewModel.UnderCategory + "'");
					}

					if (Directory.Exists(underCategoryPath))
					{
						return (null, "Absurd DriverStore state. In cache: Category '" + driverViewModel.Category + "' with Undercategory '" + driverViewModel.UnderCategory + "' does not exists, but Directory " + underCategoryPath + " physically exists on disk.");
					}
				}


				// CreateDirectory also creates the category folder when it is missing. From here
				// on, every early return deletes the variant folder it just made.
				Directory.CreateDirectory(underCategoryPath);

				var packagePath = Path.Combine(underCategoryPath, driverViewModel.Package.Name);

				// With no bytes in the request, the package is fetched from the master by Id, and
				// a null Id fails at once. The downloaded bytes are stored back on the view model,
				// so the unzip and the write below see them.
				if (driverViewModel.Package.FileBytes == null)
				{
					if (driverViewModel.Package.Id == null)
					{
						Directory.Delete(underCategoryPath, true);
						return (null, "Cannot add this driver because no package data bytes received and its Id is unknown.");
					}

					var (packageData, errorGetPackage) = await GetPackageFromMaster(driverViewModel.Package.Id, ct);

					if (errorGetPackage != null)
					{
						Directory.Delete(underCategoryPath, true);
						return (null, errorGetPackage);
					}

					if (packageData == null)
					{
						Directory.Delete(underCategoryPath, true);
						return (null, "Unexpected response from GetPackageFromMaster: no error but no package either.");
					}

					driverViewModel.Package.FileBytes = packageData;
				}

				// The integrity check runs in a GUID-named folder under the system temp path. The
				// finally removes that folder whether the check passes, fails or throws.
				var tempId = Guid.NewGuid().ToString();
				if (Sioux.IsInfo)
					Sioux.Info($"Will check driver integrity, using temp id={tempId}");

				var tempDir = Path.Combine(Path.GetTempPath(), tempId);
				Directory.CreateDirectory(tempDir);

				try
				{
					using (var ms = new MemoryStream(driverViewModel.Package.FileBytes))
					{
						Renvolia.IO.Compression.ZipHelpers.Unzip(ms, tempDir);
					}

					// CatPath is relative to the package root. A path that leaves tempDir, such as
					// "..\\x.cat", throws, and the outer catch then rolls back the variant folder.
					var catPath = Path.Combine(tempDir, driverViewModel.CatPath);
					if (!IsInsideFolder(tempDir, catPath))
					{
						throw new InvalidOperationException("Cannot add driver, catalog path '" + driverViewModel.CatPath + "' does not designate a file inside the received package.");
					}

					var whqlCheck = WHQLVerifier.CheckDriver(tempId, catPath, true);

					// The package is accepted only when the catalog is both signed and valid;
					// either flag false rejects it.
					if (!whqlCheck.IsSigned || !whqlCheck.IsValid)
					{
						if(Sioux.IsWarning) Sioux.Warning("Driver[" + tempId + "] is not WHQL valid! deleting all files and not inserting...");
						Directory.Delete(underCategoryPath, true);
						return (null, "driver package is not WHQL valid");

					}
				}
				finally
				{
					Directory.Delete(tempDir, true);
				}

				// The package is written under its own Name only after the signature check has
				// passed.
				File.WriteAllBytes(packagePath, driverViewModel.Package.FileBytes);

				// infos.json lists the single InfPath as a one-element infpaths array, beside the
				// driver name, the secure flag and the catalog path.
				var infosJsonFilePath = Path.Combine(underCategoryPath, "infos.json");

				// written under the names that DriverJsonConfig reads back
				var catFileJsonModel = new
				{
					infpaths = new[] { driverViewModel.InfPath },
					driverName = driverViewModel.DriverName,
					isSecure = driverViewModel.IsSecure,
					cat = driverViewModel.CatPath
				};

				File.WriteAllText(infosJsonFilePath, CrystalJson.Serialize(catFileJsonModel));

				if (driverViewModel.Configurations != null)
				{
					// Each configuration becomes a file in the variant folder. A name that already
					// exists there throws, including the package name, infos.json or an earlier
					// configuration, and so does null content. Either throw rolls back the whole
					// variant.
					foreach (var configuration in driverViewModel.Configurations)
					{
						var filePath = Path.Combine(underCategoryPath, configuration.Name);

						if (File.Exists(filePath))
						{
							throw new InvalidOperationException("Cannot add multiple config with the same name. (" + configuration.Name + ")");
						}
						if (configuration.FileBytes == null)
						{
							throw new InvalidOperationException("Cannot write null file...");
						}

						File.WriteAllBytes(filePath, configuration.FileBytes);
					}
				}

				// Get infos we'll need to register the driver
				if (existingCategoryCache == null)
				{
					// A new category is built by scanning the category folder for the new variant.
					var infos = await ScanCategoryAsyncGetInfos(categoryPath, driverViewModel.UnderCategory, ct, true);

					result = infos;
				}
				else
				{
					// For an existing category, infos are read from the new variant folder alone
					// and appended to the cached category's Variants under the write lock. A null
					// result throws, which triggers the rollback.
					var (fromCacheModel, errorGetFromCache) = await GetDriverInfosAsync(underCategoryPath, driverViewModel.Category, ct); ;

					result = fromCacheModel;

					if (result == null)
					{
						throw new InvalidOperationException("Failed to get Driver Informations from Package and .inf file. Errors: " + string.Join(", ", errorGetFromCache));
					}
					
					using (var l = ThreadMaster.GetWriteLock(Lock))
					{
						existingCategoryCache.Variants.Add(result);
					}
				}


				// Cache is replaced by a list sorted by category name, and each category's
				// variants are re-sorted by name. Listings therefore stay alphabetical after the
				// insert.
				using (var l = ThreadMaster.GetWriteLock(Lock))
				{
					Cache = Cache.OrderBy(c => c.Category).ToList();

					foreach (var category in Cache)
					{
						category.Variants = category.Variants.OrderBy(v => v.Variant).ToList();
					}
				}
			}
			catch (Exception ex)
			{
				// Rollback is the recursive delete of the variant folder, then a non-recursive
				// delete of the category folder when it has no subfolders. If files remain there,
				// or the folder does not exist, the second step throws and the message reports a
				// failed rollback.
				try
				{
					if (Directory.Exists(underCategoryPath))
					{
						Directory.Delete(underCategoryPath, true);
					}

					if (Directory.GetDirectories(categoryPath).Length == 0) // We just added an empty catagory
					{
						//force empty directory to rollback changes
						Directory.Delete(categoryPath);
					}
				}
				catch (Exception ex2)
				{
					return (null, "An unexpected exception occured while adding driver: [" + ex.GetType().Name + "] " + ex.Message + ". (!!) And we failed to rollback the work in progress: [" + ex2.GetType().Name + "] " + ex2.Message);

				}


				return (null, "An unexpected exception occured while adding driver: [" + ex.GetType().Name + "] " + ex.Message + ". Successfully rolled back the work in progress.");
			}


			// Reached only when every step above completed without returning.
			return (result, null);
		}

		/// <summary>
		/// Downloads the package in requests of up to PackagePartSize bytes, with a new web client
		/// per part. The offset advances by the bytes actually received, and an empty body ends the
		/// download. For example, an 8,000,000-byte package arrives as 3,750,000, 3,750,000 and
		/// 500,000 bytes, then an empty part, so it takes four requests. A non-success status or
		/// any exception, cancellation included, returns (null, message).
		/// </summary>
		private async Task<(byte[], string)> GetPackageFromMaster(string driverId, CancellationToken ct)
		{
			var master = GetMaster();

			if (master == null)
			{
				return (null, "Could not find master infos from this server.");
			}

			const int PackagePartSize = 3750000;
			int offset = 0;

			var url = GenerateDownloadPackagePartUrl(driverId, offset, PackagePartSize);

			bool jobIsDone = false;

			var result = Array.Empty<byte>();

			try
			{
				while (!jobIsDone)
				{
					using (var client = Watchdoc.QueueInstallerService.CreateWebClient(master.Uri, 300, 300, 300))
					{
						var query = await client.GetAsync(url, ct);

						if (!query.Response.IsSuccessStatusCode)
						{
							return (null, $"Query to '{master.Uri}' - '{url}' failed. Status code: '{query.Response.StatusCode}'");
						}

						var bytes = query.Response.Body.GetBytes();

						if (bytes.Length == 0)
						{
							jobIsDone = true;
							return (result, null);
						}

						offset += bytes.Length;
						// Concat copies every earlier part into a new array on each iteration, so
						// memory grows with the package size.
						result = result.Concat(bytes).ToArray();
					}

					url = GenerateDownloadPackagePartUrl(driverId, offset, PackagePartSize);
				}

				return (result, null);
			}
			catch (Exception ex)
			{
				return (null, "An unexpected exception occured while trying to get package from master. Error was: '" + ex.Message + "'");
			}
		}

		/// <summary>
		/// POSTs the whole ModelInfosLookup as UTF-8 JSON to the target server. Returns null when
		/// the server answers with isSucces true; otherwise returns its reason or a built message.
		/// Serialization happens under the read lock so that a concurrent writer cannot change the
		/// lookup mid-snapshot, while the HTTP call runs outside the lock.
		/// </summary>
		private async Task<string> OverrideConfigOnRemoteServer(Guid operationId, ServerDescription target, CancellationToken ct)
		{
			var remoteAddr = target.Uri;
			try
			{
				using (var client = Watchdoc.QueueInstallerService.CreateWebClient(remoteAddr, 300, 300, 300))
				{
					var url = GenerateOverrideConfigOnTargetServerUrl(operationId);

					if (Sioux.IsInfo)
						Sioux.Info("Sending request to override config on server: '" + target.Id + "' url: '" + url + "' Verb: 'POST'");

					string serializedConfigs;
					using (ThreadMaster.GetReadLock(Lock))
					{
						serializedConfigs = CrystalJson.Serialize(ModelInfosLookup);
					}

					var query = await client.PostAsync(url, Encoding.UTF8.GetBytes(serializedConfigs).AsSlice(), ct);

					if (query.Response.IsSuccessStatusCode)
					{
						var jobj = query.Response.GetBodyAsJson().AsObject();

						var isSucces = jobj.Get<bool>("isSucces");

						if (isSucces)
						{
							return null;
						}
						else
						{
							var reason = jobj.Get<string>("reason");

							// A success status with isSucces false and no reason still counts as a
							// failure, and the fallback text carries the url.
							return reason ?? $"Call was succesfull (Status Code: '{query.Response.StatusCode}') but server did not assert succes, without specifying a reason. (url: '{url}')";
						}
					}
					else
					{
						if (Sioux.IsError)
						{
							Sioux.Error($"An error occurred while contacting server: '{target.Id}' in order to override model config. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}' (url: '{url}')");
						}

						return $"An error occurred while contacting server: '{target.Id}' in order to override model config. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'. (url:'{url}') Make sure the server is up and running.";
					}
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

		/// <summary>
		/// Same request and response protocol as the config override. The body is the serialized
		/// view model, so any package and configuration bytes it holds travel inside the JSON.
		/// </summary>
		private async Task<string> AddDriverOnOtherServer(Guid operationId, ServerDescription target, DriverViewModel driverViewModel, CancellationToken ct)
		{
			var remoteAddr = target.Uri;
			try
			{
				using (var client = Watchdoc.QueueInstallerService.CreateWebClient(remoteAddr, 300, 300, 300))
				{
					var url = GenerateAddDriverOnTargetServerUrl(operationId);

					if (Sioux.IsInfo)
						Sioux.Info("Sending request to add Driver on server: '" + target.Id + "' url: '" + url + "' Verb: 'POST'");
					var query = await client.PostAsync(url, Encoding.UTF8.GetBytes(CrystalJson.Serialize(driverViewModel)).AsSlice(), ct);

					if (query.Response.IsSuccessStatusCode)
					{
						var jobj = query.Response.GetBodyAsJson().AsObject();

						var isSucces = jobj.Get<bool>("isSucces");

						if (isSucces)
						{
							return null;
						}
						else
						{
							var reason = jobj.Get<string>("reason");

							return reason ?? $"Call was succesfull (Status Code: '{query.Response.StatusCode}') but server did not assert succes, without specifying a reason. (url: '{url}')";
						}
					}
					else
					{
						if (Sioux.IsError)
						{
							Sioux.Error($"An error occurred while contacting server: '{target.Id}' in order to add driver. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'");
						}

						return $"An error occurred while contacting server: '{target.Id}' in order to add driver. Status code is: '{query.Response.StatusCode}' error is: '{query.Response.ReasonPhrase}'. (Url: '{url}') Make sure the server is up and running.";
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An error occurred while contacting server: '" + target.Id + "' in order to add driver, error is: '" + ex.Message + "'", ex);
				}

				return "An unexpected exception occurred while contacting server: '" + target.Id + "' in order to add driver, error is: '" + ex.Message + "'";
			}
		}

		/// <summary>
		/// Only the master or a single server may run this. It records the operation, starts the
		/// deletion in the background and returns the operation id at once, so callers follow
		/// progress through the operation log.
		/// </summary>
		public async Task<Guid> DeleteDriverMasterCommand(string driverId, string user, CancellationToken ct)
		{
			if (!IsMasterOrSingle())
			{
				throw new InvalidOperationException("DeleteDriverMasterCommand must be executed exclusively on master.");
			}

			var operationId = Guid.NewGuid();

			await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, (int)OperationType.DeleteDriver, ct, user + ";", null, null, "all", "all", "Master server received Delete Driver of id '" + driverId + "' Master Command.");

			FireAndForgetDeleteDriverMasterCommand(operationId, driverId);

			return operationId;
		}

		private void FireAndForgetDeleteDriverMasterCommand(Guid operationId, string driverId)
		{
			// The task is discarded and runs with CancellationToken.None, so the caller's ct does
			// not stop the deletion once it has started.
			_ = Task.Run(async () =>
			{
				await DeleteDriverOnAllServers(operationId, driverId, CancellationToken.None);
			});
		}

		/// <summary>
		/// Deletes locally first. A local failure is logged and the slaves are never contacted. In
		/// mailbox mode, one enqueue call covers every slave, and all of them count as updated as
		/// soon as it succeeds. Otherwise the slaves are called one after another. A failed slave
		/// is logged but does not clear operationSucces, so with 3 slaves and 2 successes, progress
		/// shows "2/3" marked Failed while the operation status is still Succes.
		/// </summary>
		private async Task DeleteDriverOnAllServers(Guid operationId, string driverId, CancellationToken ct)
		{
			bool operationSucces = false;
			List<ServerDescription> slaves = GetSlaves();

			int slaveCount = slaves.Count;

			int succesfullyUpdatedSlaves = 0; // (!!) does not count master

			try
			{
				var (driverName, driverVersion, selfError) = RemoveDriverOnThisServer(driverId);
				operationSucces = selfError == null;

				if (!operationSucces)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Failed to Delete driver on master '" + Watchdoc.Server.Id + "'. Reason: '" + selfError + "'. Aborting operation.", "DeleteDriverOnAllServers", SiouxEvent.MISSION_FAILURE, ct);

					ProgressDetailsKvp prog = new ProgressDetailsKvp() { Key = "DeleteDriver", Value = driverName, Reason = selfError, Advancement = ItemProgress.Failed };
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, prog, nameof(DeleteDriverOnAllServers), ct);
				}

				if (operationSucces)
				{
					ProgressDetailsKvp driverDeleted = new ProgressDetailsKvp() { Key = "DeleteDriver", Value = driverName, Reason = driverVersion, Advancement = ItemProgress.Success };
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, driverDeleted, nameof(DeleteDriverOnAllServers), ct);

					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Successfully removed driver on server master '{Watchdoc.Server.Id}'. Now pushing the change on all other servers ({slaveCount} servers.)...", "DeleteDriverOnAllServers", SiouxEvent.INFO, ct);

					if (Watchdoc.MailBoxService.IsModeMailbox)
					{
						try
						{
							await Watchdoc.MailBoxService.EnqueueMultiple(operationId.ToString(), slaves.Select(s => s.Id).ToArray(), (int)OperationType.DeleteDriver, null, new JsonObject { { "Id", driverId } } , ct);

							succesfullyUpdatedSlaves = slaveCount;

							ProgressDetailsKvp synchronizeProgress = new ProgressDetailsKvp() { Key = "SynchronizeDeleteDriver", Value = string.Format("{0}/{1}", succesfullyUpdatedSlaves, slaveCount), Reason = "Enqueued Delete Driver Operations for other servers. Will be executed later.", Advancement = ItemProgress.Success };
							await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, nameof(DeleteDriverOnAllServers), ct);
						}
						catch (Exception ex)
						{
							operationSucces = false;
							ProgressDetailsKvp synchronizeProgress = new ProgressDetailsKvp() { Key = "SynchronizeDeleteDriver", Value = string.Format("0/{0}", slaveCount), Reason = "An unexpected exception occured while enqueueing Delete Driver Operation for other servers. Error was: '" + ex.Message + "'", Advancement = ItemProgress.Failed };
							await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, synchronizeProgress, nameof(DeleteDriverOnAllServers), ct);
						}

					}
					else
					{
						foreach (var slave in slaves)
						{
							// Each slave gets a fresh two-minute token, so one slow server cannot
							// use up the others' time.
							var syncError = await DeleteDriverOnOtherServer(operationId, slave, driverId, new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);

							if (syncError == null)
							{
								succesfullyUpdatedSlaves++;
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Successfully removed driver on server '{slave.Id}'.", "DeleteDriverOnAllServers", SiouxEvent.INFO, ct);
							}
							else
							{
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Failed to remove driver on server '{slave.Id}'. Reason: '{syncError}'", "DeleteDriverOnAllServers", SiouxEvent.MISSION_FAILURE, ct);
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Server '{slave.Id}' driver store will be desynch! Manual intervention required. Copy DriverStore folder from '{Watchdoc.Server.Id}' and totally replace the one in server '{slave.Id}'. Then run reload DriverStore for this server and check synchronisation to make sure it is correctly synched.", "DeleteDriverOnAllServers", SiouxEvent.MISSION_FAILURE, ct);
							}
						}
					}

				}
			}
			catch (Exception ex)
			{
				operationSucces = false;
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured while removing driver. Error was: '" + ex.Message + "'. Please check synchronisation above all servers before doing anything else.", "DeleteDriverOnAllServers", SiouxEvent.MISSION_FAILURE, ct);
			}

			finally
			{
				// Mailbox mode already wrote its SynchronizeDeleteDriver progress inside the try,
				// so this summary is written only for direct calls after a successful local
				// delete.
				if (operationSucces && Watchdoc.MailBoxService.IsModeMailbox == false )
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Driver successfully removed on master. out of {slaves.Count} slave servers, {succesfullyUpdatedSlaves} have been correctly updated.", "DeleteDriverOnAllServers", SiouxEvent.INFO, ct);

					ProgressDetailsKvp driverDelivered = new ProgressDetailsKvp() { Key = "SynchronizeDeleteDriver", Value = string.Format("{0}/{1}", succesfullyUpdatedSlaves, slaveCount), Reason = succesfullyUpdatedSlaves == slaveCount ? null : string.Format("Out of {0} slave servers, failed to synchronize {1} servers. Check log to identify them and fix their issue, then use 'Synchronize Driver' functionnality.", slaveCount, slaveCount - succesfullyUpdatedSlaves), Advancement = succesfullyUpdatedSlaves == slaveCount ? ItemProgress.Success : ItemProgress.Failed };
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, driverDelivered, nameof(DeleteDriverOnAllServers), ct);
				}

				// The operation is marked Completed on every path that reaches the finally, with
				// its status taken from operationSucces.
				await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, (int)(operationSucces ? Const.OperationStatus.Succes : Const.OperationStatus.Failure), ct);
			}

		}
	}

}
