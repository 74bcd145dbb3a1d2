/*
 * Keeps the driver store's in-memory catalog of driver categories and the model lookup table in
 * step with what is on disk, and lets callers compare it with a master copy.
 * ScanDriverStorePathAsync treats each top-level directory as a category and hands it to
 * ScanCategoryAsyncGetInfos, which builds the category's variants through GetDriverInfosAsync and
 * then swaps the category into Cache under the write lock. ScanModelConfigLookup loads lookup.json
 * into ModelInfosLookup, which the model lookup helpers and ToModelInfos read from. IsSync checks
 * Cache and ModelInfosLookup against master data under a read lock and reports the first
 * difference it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System.Web;

	public partial class DriverStore : IDriverStore, IDisposable
	{
		#region Validation

		/// <summary>
		/// Checks in a fixed order and stops at the first difference, returning its description; a
		/// null reason comes back only when everything matches. Categories, variants, INF entries
		/// and config files are matched by key (category name, variant name, relative INF path,
		/// config id), and each level's counts are compared before its items are looked up.
		/// </summary>
		public (bool IsValid, string Reason) IsSync(List<DriverCategory> masterCache, Dictionary<string, ModelInfosLookup> masterConfig)
		{
			// The read lock lets scans that take the write lock finish before or after the
			// comparison, never during it.
			using(ThreadMaster.GetReadLock(Lock))
			{
				if (masterCache.Count != Cache.Count)
				{
					return (false, $"Master: {masterCache.Count} categories. Local: {Cache.Count} categories");
				}

				foreach (var masterCategory in masterCache)
				{
					var localCategory = Cache.FirstOrDefault(c => c.Category == masterCategory.Category);
					if (localCategory == null)
					{
						return (false, $"Category on master '{masterCategory.Category}' not found locally.");
					}

					if (masterCategory.Variants.Count != localCategory.Variants.Count)
					{
						return (false, $"Difference in category {masterCategory.Category}. Master: {masterCategory.Variants.Count} under categories. Local: {localCategory.Variants.Count} under categories.");
					}

					foreach (var masterVariant in masterCategory.Variants)
					{
						var undercategory = localCategory.Variants.FirstOrDefault(v => v.Variant == masterVariant.Variant);
						if (undercategory == null)
						{
							return (false, $"Difference in category {masterCategory.Category}: undercategory on master: '{masterVariant.Variant}' not found locally.");
						}

						if (masterVariant.Id != undercategory.Id)
						{
							return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Id on master: '{masterVariant.Id}' but is '{undercategory.Id}' locally");
						}

						if (masterVariant.InfInfos.Count != undercategory.InfInfos.Count)
						{
							return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Inf paths count on master: '{masterVariant.InfInfos.Count}' but is '{undercategory.InfInfos.Count}' locally");
						}

						foreach (var masterInfInfo in masterVariant.InfInfos)
						{
							// INF entries are matched on their relative archive path, then
							// compared on version and on how many driver names they carry, not on
							// the names themselves.
							var localInfInfo = undercategory.InfInfos.FirstOrDefault(ii => ii.RelativePathToArchive == masterInfInfo.RelativePathToArchive);
							if (localInfInfo == null)
							{
								return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Inf path on master: '{masterInfInfo.RelativePathToArchive}' not found locally");
							}

							if (localInfInfo.Version != masterInfInfo.Version)
							{
								return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Driver version from Inf path: '{masterInfInfo.RelativePathToArchive}' is '{masterInfInfo.Version}' on master but is '{localInfInfo.Version}' locally");
							}

							if (localInfInfo.DriverNames.Count != masterInfInfo.DriverNames.Count)
							{
								return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Driver names count from Inf path: '{masterInfInfo.RelativePathToArchive}' is '{masterInfInfo.DriverNames.Count}' on master but is '{localInfInfo.DriverNames.Count}' locally");
							}
						}

						if (masterVariant.ArchiveRelativePath != undercategory.ArchiveRelativePath)
						{
							return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Archive relative path on master: '{masterVariant.ArchiveRelativePath}' but is '{undercategory.ArchiveRelativePath}' locally");
						}

						if (masterVariant.Package.Checksum != undercategory.Package.Checksum)
						{
							return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Packages are differents: Checksum Master: '{masterVariant.Package.Checksum}' but is '{undercategory.Package.Checksum}' locally");
						}

						if (masterVariant.Models.Count != undercategory.Models.Count)
						{
							return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Config files count on master: '{masterVariant.Models.Count}' but is '{undercategory.Models.Count}' locally");
						}

						foreach (var masterConfigFile in masterVariant.Models)
						{
							// Config files are matched by Id, then compared on name, relative path
							// and checksum, so a file renamed or moved on one side counts as a
							// difference.
							var localConfigFile = undercategory.Models.FirstOrDefault(m => m.Id == masterConfigFile.Id);
							if (localConfigFile == null)
							{
								return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Config file of id: '{masterConfigFile.Id}' not found locally");
							}

							if (masterConfigFile.Name != localConfigFile.Name)
							{
								return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Config file name on master: '{masterConfigFile.Name}' but is '{localConfigFile.Name}' locally.");
							}

							if (masterConfigFile.RelativePath != localConfigFile.RelativePath)
							{
								return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Config file of name '{masterConfigFile.Name}' has path '{masterConfigFile.RelativePath}' but is '{localConfigFile.RelativePath}' locally.");
							}

							if (masterConfigFile.Checksum != localConfigFile.Checksum)
							{
								return (false, $"Difference in category {masterCategory.Category}: undercategory: '{masterVariant.Variant}' Config file of name '{masterConfigFile.Name}' are differents (physically, bitwise). Checksum on master is '{masterConfigFile.Checksum}' but is '{localConfigFile.Checksum}' locally.");
							}
						}
					}
				}

				// The two lookup tables are compared as serialized JSON text, so they must
				// serialize to the same string to count as equal.
				var masterModelInfosLookup = CrystalJson.Serialize(masterConfig);
				var localModelInfosLookup = CrystalJson.Serialize(ModelInfosLookup);

				if (masterModelInfosLookup != localModelInfosLookup)
				{
					return (false, $"Drivers are synch, but printer models configuration is different (lookup.json)");
				}
			}

			return (true, null);
		}

		/// <summary>
		/// Picks a driver name among those whose OS list contains os, ignoring case, or among all
		/// of them when os is null or empty. Names with a digit beat names without one, and the
		/// longest name wins within each group. Ties keep the earlier entry. For example, with no
		/// OS given, "HP LaserJet", "HP LaserJet 400" and "HP LaserJet Pro 4000" in that order
		/// yield "HP LaserJet Pro 4000". Throws when the dictionary is empty or no entry fits the
		/// OS.
		/// </summary>
		private string GetBestDriverName(Dictionary<string, List<string>> driverNames, string os = null)
		{
			if (driverNames is null || driverNames.Count is 0)
			{
				throw new InvalidOperationException("No Driver name found.");
			}

			var driverName = default(string);
			// Starts at -1 so the first compatible name is always taken, whatever its length.
			var driverSimilarity = -1;
			var hasDigit = false;

			foreach (var kvp in driverNames)
			{
				var isDriverCompatible = string.IsNullOrEmpty(os);

				if (!isDriverCompatible && kvp.Value.Contains(os, StringComparer.OrdinalIgnoreCase))
				{
					isDriverCompatible = true;
				}

				if (isDriverCompatible)
				{
					var driverNameHasDigit = kvp.Key.Any(char.IsDigit);

					if (hasDigit)
					{
						if (driverNameHasDigit
							&& kvp.Key.Length > driverSimilarity)
						{
							driverName = kvp.Key;
							driverSimilarity = kvp.Key.Length;
						}
					}
					else
					{
						// The first name with a digit replaces any digit-free pick regardless of
						// length and switches the search to digit-bearing names only.
						if (driverNameHasDigit)
						{
							driverName = kvp.Key;
							driverSimilarity = kvp.Key.Length;
							hasDigit = true;
						}
						else
						{
							if (kvp.Key.Length > driverSimilarity)
							{
								driverName = kvp.Key;
								driverSimilarity = kvp.Key.Length;
							}
						}
					}
				}
			}

			if (string.IsNullOrEmpty(driverName))
			{
				throw new InvalidOperationException($"Could not find driver for OS={os}");
			}

			return driverName;
		}

		/// <summary>
		///     Check if driver name specifies that the driver is an universal driver
		/// </summary>
		private static bool IsUniversalDriver(string driverName)
		{
			if (string.IsNullOrEmpty(driverName))
			{
				return false;
			}

			// The fragments are matched anywhere in the name, ignoring case, so "Generic PCL"
			// matches through "generi".
			return driverName.IndexOf("univers", StringComparison.OrdinalIgnoreCase) >= 0
				   || driverName.IndexOf("global", StringComparison.OrdinalIgnoreCase) >= 0
				   || driverName.IndexOf("generi", StringComparison.OrdinalIgnoreCase) >= 0
				   || driverName.IndexOf("family", StringComparison.OrdinalIgnoreCase) >= 0;
		}


		#endregion

		#region GetPathById

		/// <summary>
		/// Returns the base directory of the first variant whose Id equals packageId, ignoring
		/// case, or null when no variant has that Id. Unlike the archive lookup below, it does not
		/// append the archive path.
		/// </summary>
		private string GetBackupFullPathByPackageId(string packageId)
		{
			using(ThreadMaster.GetReadLock(Lock))
			{
				foreach (var category in Cache)
				{
					foreach (var variant in category.Variants)
					{
						if (string.Equals(variant.Id, packageId, StringComparison.OrdinalIgnoreCase))
						{
							// A matched variant is required to have a base path; a match without
							// one fails the contract instead of returning null.
							Contract.NotNull(variant.BasePath, "variant.BasePath");

							return variant.BasePath;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		///     Get an archive absolute path from its package Id
		/// </summary>
		/// <param name="packageId">Package Id to find the archive</param>
		/// <returns>The path of the archive if the package is known, else null</returns>
		private string GetArchiveFullPathByPackageId(string packageId)
		{
			using(ThreadMaster.GetReadLock(Lock))
			{
				foreach (var category in Cache)
				{
					foreach (var variant in category.Variants)
					{
						if (string.Equals(variant.Id, packageId, StringComparison.OrdinalIgnoreCase))
						{
							Contract.NotNull(variant.BasePath, "variant.BasePath");
							Contract.NotNull(variant.ArchiveRelativePath, "variant.ArchiveRelativePath");

							// The result is the variant's base directory joined with its archive
							// path relative to that directory.
							return Path.Combine(variant.BasePath, variant.ArchiveRelativePath);
						}
					}
				}
			}

			return null;
		}

		private string GetCatalogFullPathByPackageId(string packageId)
		{
			// CAT signing is obsoleted as WHQL Driver verification are used.
			throw new NotImplementedException("CAT signing is obsoleted by WHQL verification");
		}

		#endregion

		#region GetByName

		/// <summary>
		/// The MIME type is taken from the path's extension even when the file does not exist, so
		/// contentType can be set while the method returns false.
		/// </summary>
		private bool TryGetContentType(string path, out string contentType)
		{
			if (string.IsNullOrEmpty(path))
			{
				contentType = null;
				return false;
			}

			contentType = MimeMapping.GetMimeMapping(path);
			return File.Exists(path);
		}

		#endregion

		#region ModelInfos and ModelInfosLookup

		/// <summary>
		/// Builds the result from the lookup entry's driver name, driver version and model name,
		/// plus the chosen variant's Id as ConfigFile. A variant is looked up by Id ignoring case,
		/// then by exact name, then by name plus ".dat" or ".xml". For example, "Office.xml"
		/// matches a variant named "Office". When nothing matches, or no id is given, the first
		/// variant is used.
		/// </summary>
		private ModelInfos ToModelInfos(ModelInfosLookup modelInfosLookup, string variantId = null)
		{
			Contract.NotNull(modelInfosLookup, nameof(modelInfosLookup));
			Contract.NotNull(modelInfosLookup.Variants, "modelInfosLookup.Variants");

			VariantInfos variant = null;

			// For this one fixed id no variant is chosen at all, so ConfigFile comes back null.
			if (variantId != "be1a8cb6-2053-4b22-8eec-f7514a3057ce")
			{
				if (variantId != null)
				{
					variant = modelInfosLookup.Variants.FirstOrDefault(v => string.Equals(v.Id, variantId, StringComparison.OrdinalIgnoreCase)
																		|| v.Name == variantId
																		|| v.Name + ".dat" == variantId
																		|| v.Name + ".xml" == variantId);
				}

				if (variant == null)
				{
					// This is still null when the entry has no variants, which also leaves
					// ConfigFile null.
					variant = modelInfosLookup.Variants.FirstOrDefault();
				}
			}

			return new ModelInfos
			{
				ConfigFile = variant?.Id,
				DriverName = modelInfosLookup.DriverName,
				DriverVersion = modelInfosLookup.DriverVersion,
				ModelName = modelInfosLookup.ModelName
			};
		}

		/// <summary>
		/// Filled by ScanModelConfigLookup with keys lowercased on load, so the fallback entry is
		/// found under the lowercase key "default".
		/// </summary>
		public Dictionary<string, ModelInfosLookup> ModelInfosLookup { get; private set; }

		/// <summary>
		/// Matches on each entry's ModelName value, ignoring case, not on the dictionary key, and
		/// returns the first match in enumeration order. With no match it logs a warning and falls
		/// back to the "default" entry, or null when that entry is absent.
		/// </summary>
		private ModelInfosLookup GetModelInfoLookup(string model, string configFile = null)
		{
			var kvp = ModelInfosLookup.Where(kvp => string.Equals(kvp.Value.ModelName, model, StringComparison.OrdinalIgnoreCase)).ToList();

			if (kvp.Count > 0)
			{
				return kvp[0].Value;
			}

			if (Sioux.IsWarning)
			{
				Sioux.Warning($"Did not find matching entry to get lookup infos from model '{model}'");
			}

			if (ModelInfosLookup.ContainsKey("default"))
			{
				return ModelInfosLookup["default"];
			}

			return null;
		}

		/// <summary>
		/// Returns true only for a direct ModelName match. When only the "default" entry is
		/// available, it hands that entry back and still returns false, so callers can tell a
		/// fallback from a real match.
		/// </summary>
		private bool TryGetModelInfosLookup(string model, out ModelInfosLookup modelInfos)
		{
			var kvp = ModelInfosLookup.Where(kvp => string.Equals(kvp.Value.ModelName, model, StringComparison.OrdinalIgnoreCase)).ToList();

			if (kvp.Count > 0)
			{
				modelInfos = kvp[0].Value;
				return true;
			}

			if (Sioux.IsWarning)
			{
				Sioux.Warning($"Did not find matching entry to get lookup infos from model '{model}'");
			}

			if (ModelInfosLookup.ContainsKey("default"))
			{
				modelInfos = ModelInfosLookup["default"];
				return false;
			}

			modelInfos = null;
			return false;
		}

		/// <summary>
		/// Cancellation is checked only once, on entry. When lookup.json is missing, the method
		/// returns before touching ModelInfosLookup, so whatever was loaded earlier stays in place.
		/// </summary>
		private void ScanModelConfigLookup(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			const string LOOKUP_FILE_NAME = "lookup.json";

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Scanning Model Config lookup... Looking for file '{LOOKUP_FILE_NAME}' in directory '{DriverStorePath}'.");
			}

			var lookupFile = Path.Combine(DriverStorePath, LOOKUP_FILE_NAME);

			if (!File.Exists(lookupFile))
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"No config file found. We were looking for: '{lookupFile}'. Install printer from Discovery will not be operational.");
				}
				return;
			}

			// The upgradable read lock is held through the whole reload so that no other writer
			// can act between clearing the table and filling it again. The nested write locks are
			// taken only for the moments the table is replaced or filled.
			using (ThreadMaster.GetUpgradableReadLock(Lock))
			{
				using (ThreadMaster.GetWriteLock(Lock))
				{
					ModelInfosLookup = new Dictionary<string, ModelInfosLookup>();
				}

				try
				{
					var fileContent = File.ReadAllText(lookupFile);

					var jObj = CrystalJson.Deserialize<JsonObject>(fileContent);

					                  // Les vieux fichiers lookup.json contenaient parfois des metadonnées inutiles qu'on ne 
					                  // chargera plus
					var modelsLookup = jObj?.As<Dictionary<string, ModelInfosLookup>>();

					if (modelsLookup is null)
					{
						if (Sioux.IsError)
						{
							Sioux.Error($"Json deserialization error while trying to read '{lookupFile}' to get lookup [Model] -> (Driver, Config)");
						}
						// Returning here leaves the empty dictionary created above, so a file that
						// cannot be deserialized clears any earlier lookup.
						return;
					}

					using (ThreadMaster.GetWriteLock(Lock))
					{
						foreach (var kvp in modelsLookup)
						{
							// Keys are lowercased, and only the first key is kept when several
							// differ only by case; the later ones are silently skipped.
							if (!ModelInfosLookup.ContainsKey(kvp.Key.ToLower()))
							{
								ModelInfosLookup.Add(kvp.Key.ToLower(), kvp.Value);
							}
						}
					}
				}
				catch (Exception ex)
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"Unexpected exception occured while trying to read '{lookupFile}' to get lookup [Model] -> (Driver, Config). Error was: {ex.Message}");
					}

					// Any read or parse failure also leaves an empty table, not a partly filled
					// one.
					using (ThreadMaster.GetWriteLock(Lock))
					{
						ModelInfosLookup = new Dictionary<string, ModelInfosLookup>();
					}
				}
			}
		}

		#endregion


		#region Scan

		/// <summary>
		/// A failure in one category is logged as a warning and the loop moves on to the next one,
		/// but a failure to list DriverStorePath itself reaches the caller.
		/// </summary>
		private async Task ScanDriverStorePathAsync(CancellationToken ct)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Scanning Driver Store path '{DriverStorePath}'...");
			}

			var driverStorePathCategoryDirectories = Directory.GetDirectories(DriverStorePath);

			foreach (var categoryFullPath in driverStorePathCategoryDirectories)
			{
				try
				{
					await ScanCategoryAsync(categoryFullPath, ct);
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"An unexpected error occured while scanning DriverStore category '{categoryFullPath}'. Error was: '{ex.Message}'. If this path does not contains anything, this is just noise that will not break any functionnality. To avoid this warning message, you may remove those folders.");
					}
				}
			}
		}

		/// <summary>
		/// Scans every variant subdirectory of one category, replaces that category in Cache when
		/// at least one variant is valid, and returns a copy of the last valid variant whose
		/// Variant equals underCategory, or null if none does. The returned copy is a new object,
		/// but its InfInfos, Models and Package point to the same instances as the cached variant.
		/// </summary>
		private async Task<DriverInfos> ScanCategoryAsyncGetInfos(string categoryFullPath, string underCategory, CancellationToken ct, bool throwIfInvalid = false)
		{
			var category = Path.GetFileName(categoryFullPath);

			// The ".reserved" directory is not a category; it is logged and left out of Cache.
			if (category is ".reserved")
			{
				if (Sioux.IsError)
				{
					Sioux.Error("ScanCategoryAsync called with category = .reserved");
				}

				return null;
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Found category '{category}'");
			}

			var driverStoreModel = new DriverCategory
			{
				Category = category,
				Variants = new List<DriverInfos>()
			};

			var driverStoreCategoryVariantDirectories = Directory.GetDirectories(categoryFullPath);
			DriverInfos driverInfos = null;

			foreach (var variant in driverStoreCategoryVariantDirectories)
			{
				if (!string.IsNullOrEmpty(variant))
				{
					// We get current driver informations (from the catalog, driver inf & model config)
					var (currentDriverInfo, reasons) = await GetDriverInfosAsync(variant, driverStoreModel.Category, ct);
					if (currentDriverInfo is null)
					{
						string reason;

						if (reasons != null && reasons.Count > 0)
						{
							reason = $"Reasons: {string.Join(", ", reasons)}";
						}
						else
						{
							reason = "No reasons given by 'GetDriverInfos'";
						}

						var msg = $"Could not get driver informations for category {driverStoreModel.Category}, variant {variant}. {reason}";

						// With throwIfInvalid set, one bad variant aborts the whole category
						// before Cache is touched; otherwise the variant is skipped.
						if (throwIfInvalid)
						{
							throw new InvalidOperationException(msg);
						}
						else
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning(msg);
							}
						}

						continue;
					}

					if (currentDriverInfo.Variant == underCategory)
					{
						driverInfos = new DriverInfos
						{
							ArchiveRelativePath = currentDriverInfo.ArchiveRelativePath,
							BasePath = currentDriverInfo.BasePath,
							Category = currentDriverInfo.Category,
							Id = currentDriverInfo.Id,
							InfInfos = currentDriverInfo.InfInfos,
							Models = currentDriverInfo.Models,
							Package = currentDriverInfo.Package,
							Variant = currentDriverInfo.Variant,
							CatPath = currentDriverInfo.CatPath,
							IsSecure = currentDriverInfo.IsSecure,
							DriverName = currentDriverInfo.DriverName,
						};
					}

					// Variants are made unique by Id, ignoring case: a later directory with the
					// same Id replaces the earlier one, so the last one scanned wins.
					var existingDriverInfos = driverStoreModel.Variants.FirstOrDefault(v => string.Equals(v.Id, currentDriverInfo.Id, StringComparison.OrdinalIgnoreCase));

					if (existingDriverInfos != null)
					{
						// In the case that an updated driver is scanned, we have to remove the old driver from the list
						driverStoreModel.Variants.Remove(existingDriverInfos);
					}

					driverStoreModel.Variants.Add(currentDriverInfo);
				}
			}

			// A category with no valid variant returns here, and any version of it already in
			// Cache stays as it was.
			if (!driverStoreModel.Variants.Any())
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Not a single Variant was valid for category '{category}'. The category will be ignored.");
				}
				return null;
			}

			// The existing entry is looked up under the upgradable read lock and swapped under the
			// write lock, so readers never see the category missing or listed twice.
			using (ThreadMaster.GetUpgradableReadLock(Lock))
			{
				var existingDriverCategory = Cache.FirstOrDefault(d => d.Category == category);

				using(ThreadMaster.GetWriteLock(Lock))
				{
					if (existingDriverCategory != null)
					{
						Cache.Remove(existingDriverCategory);
					}

					Cache.Add(driverStoreModel);
				}
			}

			return driverInfos;
		}

		/// <summary>
		/// Rescans a category only for its effect on Cache; passing a null underCategory means no
		/// variant copy is wanted, and the result is discarded.
		/// </summary>
		private async Task ScanCategoryAsync(string categoryFullPath, CancellationToken ct, bool throwIfInvalid = false)
		{
			var _ = await ScanCategoryAsyncGetInfos(categoryFullPath, null, ct, throwIfInvalid);
		}

		#endregion
	}
}
