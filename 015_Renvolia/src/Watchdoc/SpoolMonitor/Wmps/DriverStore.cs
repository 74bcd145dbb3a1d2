/*
 * Keeps an in-memory index of printer driver packages found under a store folder and answers
 * driver, model, configuration and file queries from it. InitAsync resolves the folder, resets the
 * category cache and the model lookup, then scans packages and model lookup data to fill them. The
 * query methods walk the cache under a shared read/write lock to build descriptions, descriptors
 * and view models. The file methods turn package or model ids into paths and open them as streams
 * that the caller owns and must dispose. InitAsync must succeed before GetDriversByCategory will
 * answer.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.InfParser;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Logging;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using WmpsProtocol10 = Renvolia.Watchdoc.Abstractions.PrintApi.V10;

	[DebuggerDisplay("IsInit:{IsInit}")]
	public partial class DriverStore : IDriverStore, IDisposable
	{
		public const string CAT_OVERRIDE_FILENAME = "__CatOverride.cat";
		private const string ALGO_XXH64 = "XXH64";
		private const string ALGO_SHA256 = "SHA256";

		/// <summary>
		/// Defaults to the XXH64 name, one of the two algorithm names declared above.
		/// </summary>
		public string DefaultHashAlgorithm { get; set; } = ALGO_XXH64;

		public WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Guards Cache and the replacement of ModelInfosLookup. Readers take it through
		/// ThreadMaster.GetReadLock, and InitAsync takes it through GetWriteLock.
		/// </summary>
		private readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();

		public string DriverStorePath { get; private set; }

		public List<DriverCategory> Cache { get; private set; } = new List<DriverCategory>();

		public DriverStore(WatchdocContext watchdoc)
		{
			this.Watchdoc = watchdoc;
			this.DriverInfParser = new DriverInfParser();
		}

		DriverInfParser DriverInfParser { get; }
		public StoreWatcher StoreWatcher { get; private set; }

		public DateTime LastModifiedUTC { get; private set; }

		public bool IsInit { get; private set; }

		private bool IsInitCalled { get; set; }

		/// <summary>
		/// Returns at once if the store is already initialised or another init is running.
		/// IsInitCalled is cleared in the finally block, so a failed init can be retried, while a
		/// successful one blocks later calls through IsInit.
		/// </summary>
		public async Task InitAsync(string path, CancellationToken ct)
		{
			if (this.IsInit || this.IsInitCalled)
			{
				return;
			}
			this.IsInitCalled = true;

			// A null path falls back to "%data%/DriverStore". PathEnv expands the placeholders,
			// then the result becomes absolute, so DriverStorePath is always a full path.
			path = Path.GetFullPath(PathEnv.MapPath(path ?? "%data%/DriverStore"));

			// clean up... the previous store...
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				// Both collections are swapped for empty ones under the write lock before
				// scanning, so readers see an empty store rather than a mix of old and new
				// entries.
				this.Cache = new List<DriverCategory>();
				this.ModelInfosLookup = new Dictionary<string, ModelInfosLookup>();
			}

			try
			{
				this.DriverStorePath = path;

				if (Sioux.IsInfo)
				{
					Sioux.Info("Initiating Driver Store... Looking in '" + this.DriverStorePath + "'");
				}

				// first time init?
				if (!Directory.Exists(this.DriverStorePath))
				{
					// On the fly, generate a missing directory
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Driver Store path not found. Creating folder: '" + this.DriverStorePath + "'. Insert drivers here to register them to the store.");
					}
					// A missing folder is created rather than treated as an error, so the scan
					// below then runs on an empty directory.
					Directory.CreateDirectory(this.DriverStorePath);
				}

				// Scan packages
				await this.ScanDriverStorePathAsync(ct);

				// Injects lookup informations
				this.ScanModelConfigLookup(ct);

				// IsInit and LastModifiedUTC are set only after both scans finish without
				// throwing.
				this.IsInit = true;

				this.LastModifiedUTC = DateTime.UtcNow;
			}
			catch (Exception ex)
			{
				// Any failure is logged and swallowed, leaving IsInit false. The method completes
				// normally, so callers must check IsInit.
				if (Sioux.IsError)
				{
					Sioux.Error("Fatal error occured while initiating driver store. Error was: '" + ex.Message + "'");
				}
				this.IsInit = false;
			}
			finally
			{
				this.IsInitCalled = false;
			}
		}

		#region IDriverStore member

		/// <summary>
		/// Returns null when no variant matches the name and version, or when the first variant has
		/// no INF entry. It throws only if GetModelDescription finds nothing.
		/// </summary>
		public DriverDescription GetDriverByName(string driverName, string driverVersion, StringBuilder log, string configFile = null, string os = null)
		{
			var driverInfos = this.GetMatchVariant(driverName, driverVersion);
			var driverInfo = driverInfos.FirstOrDefault();
			if (driverInfo == null)
			{
				return null;
			}
			InfInfos infInfo = driverInfo.InfInfos.FirstOrDefault();
			if (infInfo == null)
			{
				return null;
			}
			ModelDescription modelDescription = this.GetModelDescription(new ModelInfos()
			{
				ConfigFile = configFile,
				DriverName = driverName,
				DriverVersion = driverVersion,
				ModelName = null
			}, log, os);
			if (modelDescription == null)
				throw new InvalidOperationException("Could not retrieve modelDescription");
			return new DriverDescription
			{
				ModelDescription = modelDescription,
				ModelInfos = new ModelInfos
				{
					DriverName = this.GetBestDriverName(infInfo.DriverNames, null),
					DriverVersion = infInfo.Version,
					ModelName = null,
					ConfigFile = (modelDescription.Id != null) ? modelDescription.Id.Split('_').Last() : null
				}
			};
		}

		/// <summary>
		/// Resolves a printer model through the lookup table, then passes the resulting ModelInfos
		/// to GetModelDescription. ModelDescription may be null if that lookup fails.
		/// </summary>
		public DriverDescription GetDriverLookup(string model, StringBuilder log, string configFile = null, string os = null)
		{
			var modelInfoLookup = this.GetModelInfoLookup(model, configFile);
			if (modelInfoLookup == null)
			{
				log?.Append("No match in lookup.");
				return null;
			}


			var modelInfo = this.ToModelInfos(modelInfoLookup, configFile);
			return new DriverDescription
			{
				ModelInfos = modelInfo,
				ModelDescription = this.GetModelDescription(modelInfo, log, os)
			};
		}

		/// <summary>
		/// Tries three matches in order. First an exact ConfigFile match against a model's relative
		/// path, then a match on ModelName, then a default model. It returns null only when no
		/// variant matches the driver name and version, or when an OS is given but no INF lists it.
		/// </summary>
		public ModelDescription GetModelDescription(ModelInfos infos, StringBuilder log, string os = null)
		{
			Contract.NotNull(infos, "infos");

			var infosList = this.GetMatchVariant(infos.DriverName, infos.DriverVersion);

			if (infosList.Count == 0)
			{
				if (log != null)
				{
					log.Append($"No model found corresponding to '{infos}'. No match for fields: {nameof(infos.DriverName)} and {nameof(infos.DriverVersion)}");
				}
				return null;
			}

			// If we can, use ConfigFile as a key (new method from WMPS Cloud!)
			if (!string.IsNullOrEmpty(infos.ConfigFile))
			{
				foreach (var driverInfo in infosList)
				{
					if (driverInfo.Models.Count == 0 && Sioux.IsWarning)
					{
						Sioux.Warning("Suspicious Driver variant found with 0 models defined. Please inspect: Category: '" + driverInfo.Category + "', Variant: '" + driverInfo.Variant + "'");
					}

					foreach (var dataModel in driverInfo.Models)
					{
						string replacePath;
						// A ".dat" or ".xml" suffix is cut off, compared case-insensitively, so
						// "Cfg/Office.DAT" matches ConfigFile "Cfg/Office".
						if (dataModel.RelativePath.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) ||
							dataModel.RelativePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
						{
							replacePath = dataModel.RelativePath.Substring(0, dataModel.RelativePath.Length - 4);
						}
						else
						{
							replacePath = dataModel.RelativePath;
						}

						if (string.Equals(replacePath, infos.ConfigFile, StringComparison.OrdinalIgnoreCase))
						{
							// We're lucky, we know the exact file

							// Try to find the matching model (if we can/need to)
							if (Sioux.IsInfo)
							{
								Sioux.Info("Found a matching model: '" + dataModel.Id + "' for " + infos + ". All fields are matching.");
							}

							if (log != null)
								log.Append("Successfully found exact match " + infos.ConfigFile);

							return this.GetModelDescription(driverInfo, dataModel, infos.DriverName, os);
						}
					}
				}

				if (log != null)
					log.Append("Failed to find the exact match specified in lookup: '" + infos.ConfigFile + "'. ");
			}


			foreach (var driverInfo in infosList)
			{
				if (driverInfo.Models.Count == 0 && Sioux.IsInfo)
				{
					Sioux.Info("No config file for driver: Category: '" + driverInfo.Category + "', Variant: '" + driverInfo.Variant + "'");
				}
				foreach (var dataModel in driverInfo.Models)
				{
					// Reached when ConfigFile is empty or had no exact match. A null ModelName
					// matches only a model whose Name is also null.
					if (String.Equals(dataModel.Name, infos.ModelName, StringComparison.OrdinalIgnoreCase))
					{
						if (Sioux.IsInfo)
						{
							Sioux.Info("Found a matching model: '" + dataModel.Id + "' for " + infos + ". All fields are matching.");
						}
						if (log != null)
							log.Append("Successfully found a match by printer model name: printer model name is '" + infos.ModelName + "' and we found corresponding file: '" + dataModel.RelativePath + "'.");
						return this.GetModelDescription(driverInfo, dataModel, infos.DriverName, os);
					}
				}
			}


			// Well, impossible to find the exact version: String comparison(s) failed.
			// Fall back on the default model.

			if (log != null)
				log.Append($" Found a matching model for {infos} for fields: {nameof(infos.DriverName)} and {nameof(infos.DriverVersion)} BUT no matching model were found for parameter '{nameof(infos.ModelName)}'. Fallback on default model... ");
			if (Sioux.IsWarning)
			{
				Sioux.Warning($"Found a matching model for {infos} for fields: {nameof(infos.DriverName)} and {nameof(infos.DriverVersion)} BUT no matching model were found for parameter '{nameof(infos.ModelName)}'. Fallback on default model...");
			}


			// After the checks above, infosList is known to be non-empty here, so this null check
			// acts only as a guard.
			var driverInfoFallback = infosList.FirstOrDefault();

			if (driverInfoFallback == null)
			{
				return null;
			}

			//Oh, non! no match found?
			if (!string.IsNullOrEmpty(os))
			{
				foreach (var driverInfo in infosList)
				{
					if (driverInfo.Models.Count > 0)
					{
						foreach (var fallbackDataModel in driverInfo.InfInfos)
						{
							if (fallbackDataModel.DriverNames[infos.DriverName].Any(environment => string.Equals(environment, os, StringComparison.OrdinalIgnoreCase)))
							{
								if (log != null)
								{
									log.Append("Using default model for this driver (no match!) -> '" + driverInfo.Models[0].RelativePath + "'");
								}

								// Variants with models use their first model as the default
								// configuration.
								return new ModelDescription
								{
									Id = driverInfo.Models[0].Id,
									//The actual config or default model configuration since config is needed before pull model
									PackageId = driverInfo.Id,
									ModelFileCheckSum = driverInfo.Models[0].Checksum,
									PathToInf = fallbackDataModel.RelativePathToArchive,
									ArchiveChecksum = driverInfo.Package.Checksum,
									ConfigType = driverInfo.Models[0].Type(),
									PackageSize = driverInfo.Package.Size,
									IsSecure = driverInfo.IsSecure,
									ModelFileSize = driverInfo.Models[0].Size,
									CatPath = driverInfo.CatPath
								};
							}
						}
					}
					else
					{
						foreach (var fallbackDataModel in driverInfo.InfInfos)
						{
							if (fallbackDataModel.DriverNames[infos.DriverName].Any(environment => string.Equals(environment, os, StringComparison.OrdinalIgnoreCase)))
							{
								if (log != null)
								{
									log.Append("Using default model for this driver (no match!) -> 'No config.dat | .xml'");
								}

								// Variants without models still return the package and INF, with
								// ConfigType "none" and ModelFileSize -1 marking that no config
								// file exists.
								return new ModelDescription
								{
									Id = null,
									//The actual config or default model configuration since config is needed before pull model
									PackageId = driverInfo.Id,
									ModelFileCheckSum = null,
									PathToInf = fallbackDataModel.RelativePathToArchive,
									ArchiveChecksum = driverInfo.Package.Checksum,
									ConfigType = "none",
									IsSecure = driverInfo.IsSecure,
									ModelFileSize = -1L,
									CatPath = driverInfo.CatPath
								};
							}
						}
					}
				}
				return null;
			}
			else
			{
				// Without an OS, the first matching variant is used as-is, with its first model if
				// it has one.
				if (log != null)
					log.Append("Using default model for this driver (no match!) -> '" + (driverInfoFallback.Models.Any() ? driverInfoFallback.Models[0].RelativePath : "No config.dat | .xml") + "'");

				if (driverInfoFallback.Models.Any())
				{
					return GetModelDescription(driverInfoFallback, driverInfoFallback.Models[0], infos.DriverName, os);
				}
				else
				{
					return new ModelDescription
					{
						Id = null,
						//The actual config or default model configuration since config is needed before pull model
						PackageId = driverInfoFallback.Id,
						ModelFileCheckSum = null,
						PathToInf = driverInfoFallback.InfInfos.FirstOrDefault()?.RelativePathToArchive,
						ArchiveChecksum = driverInfoFallback.Package.Checksum,
						ConfigType = "none",
						IsSecure = driverInfoFallback.IsSecure,
						ModelFileSize = -1L,
						CatPath = driverInfoFallback.CatPath
					};
				}
			}
		}

		/// <summary>
		/// Matches the variant id case-insensitively and stops at the first hit. CompleteId and Id
		/// both carry the model id. An unknown id gives an empty list rather than null.
		/// </summary>
		public List<ConfigFileConfig> GetAvailableConfigs(string driverId)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				foreach (var category in this.Cache)
				{
					foreach (var variant in category.Variants)
					{
						if (string.Equals(driverId, variant.Id, StringComparison.OrdinalIgnoreCase))
						{
							return variant.Models.Select(m =>
							new ConfigFileConfig
							{
								CompleteId = m.Id,
								Id = m.Id,
								Name = m.Name,
								Type = m.Type()
							}).ToList();
						}
					}
				}
				return new List<ConfigFileConfig>();
			}
		}

		/// <summary>
		/// Returns null when no complete description is found for the model id.
		/// </summary>
		public ModelSupportedInfos GetModelSupportedInfos(string modelId, string os = null)
		{
			var modelDescription = GetCompleteModelDescription(modelId, null, os);
			return modelDescription?.ModelSupportedInfos;
		}

		#endregion IDriverStore member

		#region "Store file management"

		/// <summary>
		/// The catalog path may be null for an unknown package and is passed on unchecked, so
		/// TryGetContentType decides the result.
		/// </summary>
		public bool TryGetCatalogContentTypeByPackageId(string packageId, out string contentType)
		{
			Contract.NotNull(packageId, nameof(packageId));

			var file = GetCatalogFullPathByPackageId(packageId);
			return TryGetContentType(file, out contentType);
		}

		public bool TryGetArchiveContentTypeByPackageId(string packageId, out string contentType)
		{
			Contract.NotNull(packageId, nameof(packageId));

			var file = GetArchiveFullPathByPackageId(packageId);
			return TryGetContentType(file, out contentType);
		}

		/// <summary>
		/// Throws InvalidOperationException for an unknown package. The returned stream belongs to
		/// the caller.
		/// </summary>
		public FileStream GetArchiveFileByPackageId(string packageId)
		{
			var file = this.GetArchiveFullPathByPackageId(packageId);
			if (file == null)
				throw new InvalidOperationException($"Could not find archive file corresponding to packageId '{packageId}'");
			return File.OpenRead(file);
		}

		public FileStream GetCatalogFileByPackageId(string packageId)
		{
			var file = this.GetCatalogFullPathByPackageId(packageId);
			if (file == null)
				throw new InvalidOperationException($"Could not find Catalog file corresponding to packageId '{packageId}'");
			return File.OpenRead(file);
		}

		/// <summary>
		/// Zips every file directly in the archive's folder, not subfolders, into memory, using
		/// each file name as the entry name.
		/// </summary>
		public MemoryStream GetBackupByPackageId(string packageId)
		{
			var archiveFile = GetArchiveFullPathByPackageId(packageId);
			if (archiveFile == null)
				throw new InvalidOperationException($"Could not find archive file corresponding to packageId '{packageId}'");

			MemoryStream memoryStream = new MemoryStream();
			// leaveOpen is true, so disposing the ZipArchive writes the central directory without
			// closing memoryStream.
			using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
			{
				// add all files in the directory
				foreach (var fileToAdd in Directory.GetFiles(Path.GetDirectoryName(archiveFile)))
				{
					string fileToAddName = Path.GetFileName(fileToAdd);
					ZipArchiveEntry entry = archive.CreateEntry(fileToAddName);
					using (var entryStream = entry.Open())
					using (var fdest = File.OpenRead(fileToAdd))
						fdest.CopyTo(entryStream);
				}
			}
			// Rewinds so the caller reads the zip from its first byte. The caller disposes the
			// stream.
			memoryStream.Seek(0, SeekOrigin.Begin);
			return memoryStream;
		}

		/// <summary>
		/// Resolves the model id to its full description just to get the archive path, and throws
		/// if no path exists.
		/// </summary>
		public Stream GetArchiveFile(string modelId)
		{
			var file = GetCompleteModelDescription(modelId, null, null)?.ArchiveFilePath;
			if (file == null)
				throw new InvalidOperationException($"Could not find archive file corresponding to driverId '{modelId}'");
			return File.OpenRead(file);
		}

		public bool TryGetArchiveContentType(string modelId, out string contentType)
		{
			Contract.NotNull(modelId, nameof(modelId));

			var file = GetCompleteModelDescription(modelId, null, null)?.ArchiveFilePath;
			return TryGetContentType(file, out contentType);
		}

		/// <summary>
		/// type selects which model file is resolved. A null path is passed on as-is to
		/// TryGetContentType.
		/// </summary>
		public bool TryGetModelContentType(string modelId, string type, out string contentType)
		{
			Contract.NotNull(modelId, nameof(modelId));

			var file = GetCompleteModelDescription(modelId, type, null)?.ModelFilePath;
			return TryGetContentType(file, out contentType);
		}

		/// <summary>
		/// Opens the model file picked by id and type, and throws InvalidOperationException when no
		/// path resolves.
		/// </summary>
		public Stream GetModelFile(string modelId, string type)
		{
			var file = GetCompleteModelDescription(modelId, type, null)?.ModelFilePath;
			if (file == null)
				throw new InvalidOperationException($"Could not find model corresponding to model id '{modelId}'");
			return File.OpenRead(file);
		}

		#endregion

		#region ManagerPrinting member

		public List<DriverCategoryViewModel> GetDriversByCategory()
		{
			// Only this query checks IsInit. It fails fast before init, while the others work on
			// whatever the cache holds.
			if (!this.IsInit)
				throw new InvalidOperationException("GetDrivers called before Init done");

			var list = new List<DriverCategoryViewModel>();
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				foreach (var category in this.Cache)
				{
					list.Add(new DriverCategoryViewModel(category));
				}
			}
			return list;
		}

		/// <summary>
		/// Emits one descriptor per INF of every variant, so a variant with two INFs yields two
		/// entries. The config fields stay null.
		/// </summary>
		public List<DriverPackageDescriptor> GetDriverPackageDescriptors(string os = null)
		{
			var list = new List<DriverPackageDescriptor>();
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				foreach (var category in this.Cache)
				{
					foreach (var variant in category.Variants)
					{
						//Since we've got list of infs, we must loop through them
						foreach (var infInfo in variant.InfInfos)
						{
							try
							{
								var descriptor = new DriverPackageDescriptor
								{
									Id = variant.Id,
									ConfigChecksum = null,
									ConfigPath = null,
									DownloadProtocolVersion = null,
									DriverChecksum = variant.Package.Checksum,
									DriverName = this.GetBestDriverName(infInfo.DriverNames, os),
									DriverPath = variant.ArchiveRelativePath,
									DriverVersion = infInfo.Version,
									PathToInf = infInfo.RelativePathToArchive
								};
								list.Add(descriptor);
							}
							catch (Exception ex)
							{
								if (Sioux.IsWarning)
								{
									Sioux.Warning("An unexpected exception occured while trying to get driver package descriptior. Error was: '" + ex.Message + "'. Variant '" + variant.Id + "' will be ignored.");
								}
							}
						}
					}
				}
				return list;
			}
		}

		public List<string> GetBrands()
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				// Ordinal comparison keeps brands that differ only in case as separate entries.
				// Empty or null brands are left out.
				var brands = new HashSet<string>(StringComparer.Ordinal);
				foreach (var model in this.ModelInfosLookup.Values)
				{
					if (!String.IsNullOrEmpty(model.Brand))
					{
						brands.Add(model.Brand);
					}
				}
				return brands.OrderBy(b => b).ToList();
			}
		}

		/// <summary>
		/// A null or empty brand returns every model. Otherwise the brand is matched
		/// case-insensitively, and results are sorted by Name.
		/// </summary>
		public List<PrinterModelViewModel> GetModels(string brand)
		{
			var list = new List<PrinterModelViewModel>();
			foreach (var model in this.ModelInfosLookup.Values)
			{
				if (String.IsNullOrEmpty(brand) || String.Equals(model.Brand, brand, StringComparison.OrdinalIgnoreCase))
				{
					list.Add(new PrinterModelViewModel
					{
						Name = model.Name,
						Description = model.Description,
						DriverName = model.DriverName,
						DriverVersion = model.DriverVersion,
						ModelName = model.ModelName
					});
				}
			}

			return list.OrderBy(m => m.Name).ToList();
		}

		/// <summary>
		/// Uses the same brand filter as GetModels, but adds pool, group, sharing, tags and
		/// instance type, then sorts by the "name" value.
		/// </summary>
		public JsonArray GetModelsJson(string brand)
		{
			var list = new JsonArray();

			foreach (var model in this.ModelInfosLookup.Values)
			{
				if (string.IsNullOrEmpty(brand) || string.Equals(model.Brand, brand, StringComparison.OrdinalIgnoreCase))
				{
					list.Add(new JsonObject
					{
						{ "name", model.Name },
						{ "description", model.Description },
						{ "modelName", model.ModelName },
						{ "driverName", model.DriverName },
						{ "driverVersion", model.DriverVersion },
						{ "pool", model.Pool },
						{ "group", model.Group },
						{ "isShared", model.IsShared },
						{ "isPublished", model.IsPublished },
						{ "tags", model.Tags },
						{ "wesId", model.WesId },
						{ "InstanceType", JsonValue.FromValue( model.InstanceType ) }
					});
				}
			}
			return list
				.OrderBy(m => (m as JsonObject)?.Get<string>("name"))
				.ToJsonArray();
		}

		public JsonArray GetConfigsJson(string brand, string model)
		{
			Contract.NotNull(model, nameof(model));

			var list = new JsonArray();

			// Find the model(s)...
			var infos = this.ModelInfosLookup.Values.FirstOrDefault(v => (String.IsNullOrEmpty(brand) || String.Equals(v.Brand, brand, StringComparison.OrdinalIgnoreCase))
				&& string.Equals(v.ModelName, model, StringComparison.OrdinalIgnoreCase));
			if (infos == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"GetConfigs: Could not a find a matching model for brand '{brand}' and model '{model}'");
				}
				// An unknown model gives an empty array, not null, after a warning.
				return list;
			}

			foreach (var variant in infos.Variants)
			{
				list.Add(new JsonObject
				{
					{ "completeId", variant.CompleteId },
					{ "id", variant.Id },
					{ "name", variant.Name },
					{ "type", variant.Type }
				});
			}
			return list
				.OrderBy(c => (c as JsonObject)?.Get<string>("name"))
				.ToJsonArray();
		}

		#endregion
	}
}
