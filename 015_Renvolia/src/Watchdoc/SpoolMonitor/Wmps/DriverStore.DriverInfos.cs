/*
 * Builds driver records for each variant folder of a driver store and answers lookups against the
 * cached records. GetDriverInfosAsync reads a variant's JSON config through TryGetConfig and
 * locates its zip package. An old-format package is first rebuilt from its signed cat by
 * RemakeDriver, and RemakeJsonInfo then rewrites the config. The method then hashes and measures
 * the package and its model files with GetChecksum and GetSize. GetMatchVariant and
 * GetModelDescription search the shared Cache under its read lock to pick variants and describe
 * one model. GetInfInfosFromZip splits an uploaded package's inf entries into one 64-bit entry and
 * the rest.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Compression;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

#pragma warning disable CS8632

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public partial class DriverStore: IDriverStore
	{
		#region Private Methods

		/// <summary>Return the Infos of a Diver extract from the path of the Variant</summary>
		/// <param name="variantFullPath">Local path on the server of the Variant</param>
		/// <param name="category">Category of the Driver</param>
		/// <param name="ct"></param>
		/// <returns>DriverInfos and error when failed to get Build infos</returns>
		private async Task<(DriverInfos? Infos, List<string> Errors)> GetDriverInfosAsync(string variantFullPath, string category, CancellationToken ct)
		{
			// Both arguments are required; the last segment of the variant path becomes the
			// variant label used in ids and messages.
			Contract.NotNull(variantFullPath);
			Contract.NotNull(category);

			// Either of the two final checks can set this, so both warnings are logged before the
			// method gives up and returns null.
			bool abort = false;

			string variantLabel = Path.GetFileName(variantFullPath);
			string? checksum = null;
			long packageSize = 0;
			string? archiveRelativePath = null;

			var infsInfos = new List<InfInfos>();
			var errors = new List<string>();
			var dataModels = new List<DataModel>();

			// This listing is taken once, before any rebuild, and is reused by TryGetConfig and
			// the old-format loop below; it holds top-level files only.
			var variantContent = Directory.GetFiles(variantFullPath);
			// TryGetConfig returns a path only when it also produced a config, so config is
			// non-null past this check.
			var configPath = this.TryGetConfig(variantContent, category, variantLabel, out var config);
			if (configPath == null)
			{
				var error = $"Failed to retrieve config Json file for driver '{category}' variant' {variantLabel}'.";
				if (Sioux.IsWarning) Sioux.Warning(error);
				errors.Add(error);
				return (null, errors);
			}
			if (config.InfPaths == null
				|| config.InfPaths.Length == 0)
			{
				var error = $"Failed to retrieve inf paths from json config for driver '{category}' variant' {variantLabel}'.";
				if (Sioux.IsWarning) Sioux.Warning(error);
				errors.Add(error);
				return (null, errors);
			}

			// ToPath only normalizes separators to '/', so a config value of "pkg\\drv.zip" gives
			// "<variant>/pkg/drv.zip".
			var archiveFullPath = config.ArchivePath != null ? ToPath(Path.Combine(variantFullPath, config.ArchivePath)) : null;

			#region Test arch
			// With no ArchivePath in the config, exactly one .zip in the folder is accepted; a
			// folder holding a.zip and b.zip stops this variant with an error.
			if (archiveFullPath == null)
			{
				foreach (var path in Directory.EnumerateFiles(variantFullPath))
				{
					if (path.ToLower().EndsWith(".zip"))
					{
						if (archiveFullPath != null)
						{
							errors.Add($"Multiple zip found in '{variantFullPath}'");
							return (null, errors);
						}
						else
							archiveFullPath = path;
					}
				}
			}
			#endregion

			#region Test cat
			// A config with no cat, or one whose cat still sits as a loose file in the variant
			// folder, counts as old format; only a named cat that is absent from the folder skips
			// the rebuild.
			if (config.Cat == null
				|| File.Exists(Path.Combine(variantFullPath, config.Cat)))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Old driver detected for driver '{category}' variant' {variantLabel}'. Transforming driver in new format...");

				if (archiveFullPath == null)
				{
					errors.Add($"Could not transform driver in new format. Package path not found.");
					return (null, errors);
				}
				try
				{
					// The first inf path picks the cat. RemakeDriver overwrites the package file
					// in place and throws when the cat is unsigned or invalid.
					var cat = await RemakeDriver(archiveFullPath, config.InfPaths[0], ct);
					if (cat == null)
					{
						errors.Add($"Could not Remake Driver '{archiveFullPath}'. No valid Cat found");
						return (null, errors);
					}
					// The JSON is rewritten before the loose cat file is deleted, so the config
					// always names a cat once that file is gone. A config that named no cat has
					// no loose file to delete.
					RemakeJsonInfo(configPath, cat);
					if (config.Cat != null) File.Delete(Path.Combine(variantFullPath, config.Cat));
				}
				catch (Exception e)
				{
					// Any failure of the rebuild or the config rewrite ends the variant with the
					// exception message as the only added error.
					errors.Add(e.Message);
					return (null, errors);
				}
			}
			#endregion

			#region Get Data From Archive


			// This runs after the rebuild, so the checksum and size describe the rewritten archive
			// rather than the old package. An archive found without ArchivePath is read by the loop
			// below.
			if (!string.IsNullOrEmpty(config.ArchivePath))
			{
				// archiveFullPath is non-null here: ArchivePath is set, and ToPath returns null
				// only for null input.
				archiveRelativePath = config.ArchivePath;
				packageSize = GetSize(archiveFullPath!);
				checksum = GetChecksum(DefaultHashAlgorithm, archiveFullPath!);

				(var infsInfos2, var errors2) = await GetInfInfosFromArchive(archiveFullPath, MimeMapping.GetMimeMapping(archiveFullPath), config.InfPaths, ct);

				// A failed archive read can give null infs; its errors are merged either way.
				if (infsInfos2 != null)
					infsInfos.AddRange(infsInfos2);
				errors.AddRange(errors2);
			}

			// An explicit model list in the config takes precedence, and the old-format loop below
			// then skips its .dat/.xml discovery.
			if (config.ModelPaths.Length > 0)
			{
				foreach (var modelPath in config.ModelPaths)
				{
					var modelFullPath = Path.Combine(variantFullPath, modelPath);
					// A missing model file is logged and skipped; the rest of the variant is still
					// kept.
					if (!File.Exists(modelFullPath))
					{
						var error = $"Could not find data file '{modelFullPath}' specified in json config.";
						if (Sioux.IsWarning) Sioux.Warning(error);
						errors.Add(error);
						continue;
					}

					string modelChecksum = GetChecksum(DefaultHashAlgorithm, modelFullPath);
					long modelSize = GetSize(modelFullPath);
					string modelName = Path.GetFileNameWithoutExtension(modelFullPath);

					// Models use the three-part ConstructId, while the package and the variant
					// below use the two-part form.
					dataModels.Add(new DataModel() { Id = ConstructId(category, variantLabel, modelName), Name = modelName, RelativePath = modelPath, Checksum = modelChecksum, Size = modelSize });
				}
			}
			#endregion
			#region Old Driver Formats
			// Handles configs that name no archive or no model files, by scanning the file listing
			// taken at the start.
			foreach (var entryPath in variantContent)
			{
				var extension = Path.GetExtension(entryPath);

				// This branch runs only when the config has no ArchivePath; otherwise zips here
				// are ignored, because the archive was already read above.
				if (string.IsNullOrEmpty(config.ArchivePath) && string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
				{
					archiveRelativePath = Path.GetFileName(entryPath);
					// A non-null checksum means an earlier zip was already hashed, so each later
					// zip is reported and skipped.
					if (checksum != null)
					{
						var error = $"Unexpected use of Driver Store. Driver '{category}' variant'{variantLabel}' has more than one archive file! Ignoring '{entryPath}'";
						errors.Add(error);
						if (Sioux.IsWarning) Sioux.Warning(error);
						continue;
					}

					checksum = GetChecksum(DefaultHashAlgorithm, entryPath);
					packageSize = GetSize(entryPath);

					(var infsInfos2, var errors2) = await GetInfInfosFromArchive(entryPath, MimeMapping.GetMimeMapping(entryPath), config.InfPaths, ct);

					if (infsInfos2 != null)
						infsInfos.AddRange(infsInfos2);
					errors.AddRange(errors2);
					continue;
				}
				// Model files are discovered by extension only when the config lists none.
				// RelativePath is the bare file name because the listing is top-level only.
				if (config.ModelPaths.Length == 0)
				{
					if (string.Equals(extension, ".dat", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase))
					{
						string modelChecksum = GetChecksum(DefaultHashAlgorithm, entryPath);
						long modelSize = GetSize(entryPath);
						string modelName = Path.GetFileNameWithoutExtension(entryPath);

						dataModels.Add(new DataModel() { Id = ConstructId(category, variantLabel, modelName), Name = modelName, RelativePath = Path.GetFileName(entryPath), Checksum = modelChecksum, Size = modelSize });
						continue;
					}
				}
			}
			#endregion

			// These two checks only log and never add to errors, so a variant dropped by them
			// alone returns null with an empty error list.
			if (checksum == null
				|| string.IsNullOrEmpty(archiveRelativePath))
			{
				abort = true;

				if (Sioux.IsWarning) Sioux.Warning($"Could not locate archive containing driver for driver of category '{category}', variant: '{variantLabel}'. This driver will be ignored. " + (archiveFullPath != null ? $"Tryed to find archive in '{archiveFullPath}' but with no succes." : $"Could not locate any zip file in folder '{variantFullPath}'"));
			}

			// Without any inf data the variant is dropped, even when its archive was found.
			if (!infsInfos.Any())
			{
				abort = true;

				if (Sioux.IsWarning) Sioux.Warning($"Could not extract informations from .inf file for Driver of category: '{category}', variant: '{variantLabel}'. This driver will be ignored.");
			}

			if (!abort)
			{
				if (Sioux.IsInfo)
				{
					// The log line shows only the first inf's version. Up to three driver names
					// are joined; with five names it prints "5 driver name(s)." instead.
					Sioux.Info(string.Format("Add Driver: Id: '{0}', Category: '{1}', Variant: '{2}', Models: {3}, {4}", ConstructId(category, variantLabel), category, variantLabel, dataModels.Count, infsInfos.Any() ? $"Version: '{infsInfos[0].Version}', Names: {(infsInfos[0].DriverNames.Count > 3 ? infsInfos[0].DriverNames.Count + " driver name(s)." : string.Join(",", infsInfos[0].DriverNames.Keys))}" : ""));
				}

				// The package record reuses the variant id, and both its Name and RelativePath
				// hold the archive's relative path.
				return (new DriverInfos()
				{
					Id = ConstructId(category, variantLabel),
					InfInfos = infsInfos,
					Category = category,
					Variant = variantLabel,
					Package = new DataModel() { Id = ConstructId(category, variantLabel), Checksum = checksum, Name = archiveRelativePath, RelativePath = archiveRelativePath, Size = packageSize },
					Models = dataModels,
					BasePath = variantFullPath,
					ArchiveRelativePath = archiveRelativePath,
					IsSecure = config.IsSecure,
					CatPath = config.Cat,
					DriverName = config.DriverName,
				}, errors);
			}
			// Errors collected along the way are returned on success as well as on failure.
			return (null, errors);
		}

		/// <summary>Find all variants declaring the given driver name, for the given version when one matches.</summary>
		/// <param name="driverName">Name of the Driver to find</param>
		/// <param name="driverVersion">Version of the Driver to find, can be null.</param>
		/// <returns>List of all matching DriverInfos.</returns>
		private List<DriverInfos> GetMatchVariant(string driverName, string? driverVersion)
		{
			// The read lock is held across both passes, so both see the same Cache contents.
			var res = new List<DriverInfos>();
			using (ThreadMaster.GetReadLock(Lock))
			{
				foreach (var category in Cache)
				{
					foreach (var variant in category.Variants)//Must be sorted from best to worst compatibility
					{
						foreach (var infInfo in variant.InfInfos)
						{
							// A null version matches every inf; otherwise DriverHelper.AreEqual
							// decides whether the versions match.
							if (driverVersion == null || DriverHelper.AreEqual(infInfo.Version, driverVersion))
							{
								// Driver names are compared case-insensitively. The break stops
								// after the first matching inf, so each variant is added at most
								// once per pass.
								if (infInfo.DriverNames.Keys.Any((infDriverName) => string.Equals(infDriverName, driverName, StringComparison.OrdinalIgnoreCase)))
								{
									res.Add(variant);

									break;
								}
							}
						}
					}
				}
				// This fallback ignores the version and runs only when a version was asked for and
				// nothing matched. For example, asking for version 2.0 when only 1.0 variants
				// carry the name returns those 1.0 variants.
				if (res.Count == 0 && driverVersion != null)
				{
					foreach (var category in Cache)
					{
						foreach (var variant in category.Variants)
						{
							foreach (var infInfo in variant.InfInfos)
							{
								if (infInfo.DriverNames.Keys.Any((infDriverName) => string.Equals(infDriverName, driverName, StringComparison.OrdinalIgnoreCase)))
								{
									res.Add(variant);

									break;
								}
							}
						}
					}
				}
			}
			// Results follow the cache order of categories, then variants.
			return res;
		}

		/// <summary>Create a model description by using the driverinfos parent.</summary>
		private ModelDescription? GetModelDescription(DriverInfos variant, DataModel model, string driverName, string? os)
		{
			// A variant without inf data cannot give an inf path, so no description is built.
			if (variant.InfInfos.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Variant '{variant.Id}' does not contains any InfInfos. This is not a normal state.");

				return null;
			}

			// With an OS, the first inf whose environment list for driverName contains that OS,
			// ignoring case, is used, and null is returned if none does. Without an OS, the first
			// inf is used.
			if (!string.IsNullOrEmpty(os))
			{
				foreach (var infInfo in variant.InfInfos)
				{
					// Each inf visited is looked up by driverName, so that name is expected as a
					// key in its DriverNames.
					if (infInfo.DriverNames[driverName]!.Any((string environnement) => string.Equals(environnement, os, StringComparison.OrdinalIgnoreCase)))
					{
						return new ModelDescription()
						{
							Id = model.Id,
							PackageId = variant.Id,
							ModelFileCheckSum = model.Checksum,
							ArchiveChecksum = variant.Package.Checksum,
							PathToInf = infInfo.RelativePathToArchive!, //can be null for instances created by deserialization
							ConfigType = model.Type(),
							IsSecure = variant.IsSecure,
							ModelFileSize = model.Size,
							CatPath = variant.CatPath!, //can be null for old driver format
						};
					}
				}
				return null;
			}
			else
				return new ModelDescription()
				{
					Id = model.Id,
					PackageId = variant.Id,
					ModelFileCheckSum = model.Checksum,
					ArchiveChecksum = variant.Package.Checksum,
					PathToInf = variant.InfInfos[0].RelativePathToArchive!, //can be null for instances created by deserialization
					ConfigType = model.Type(),
					IsSecure = variant.IsSecure,
					ModelFileSize = model.Size,
					CatPath = variant.CatPath!, //can be null for old driver format
				};
		}

		/// <summary>
		/// Reads the variant's JSON config and returns its path together with the parsed config, or
		/// null for both when none can be read.
		/// </summary>
		private string? TryGetConfig(string[] variantContent, string category, string variantLabel, out DriverJsonConfig? config)
		{
			try
			{
				// The extension match ignores case, so "CONFIG.JSON" counts.
				var jsons = variantContent.Where(path => string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)).ToList();
				if (jsons.Count == 0)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not find any json file for Driver category '{category}', Variant: '{variantLabel}'. This Variant will be ignored.");
					config = null;
					return null;
				}

				// Only the first JSON file in the listing's order is used; any others are just
				// reported.
				string jsonPath = jsons[0];
				if (jsons.Count > 1 && Sioux.IsWarning) Sioux.Warning($"Multiple json file found for Driver category '{category}', Variant: '{variantLabel}'. Only one file taken into account: '{jsonPath}' and others have been ignored.");

				string content = File.ReadAllText(jsonPath);
				var obj = CrystalJson.Deserialize<JsonObject>(content);
				// If the content deserializes to null, both the config and the returned path are
				// null.
				config = obj != null ? new DriverJsonConfig(obj) : null;
				return config != null ? jsonPath : null;
			}
			catch (Exception e)
			{
				// Read and parse failures are logged and end as a null result rather than an
				// exception.
				if (Sioux.IsError) Sioux.Error($"A fatal error occured while parsing json file for Driver Category: '{category}', Variant: '{variantLabel}'. Error was: '{e.Message}'");
				config = null;
				return null;
			}
		}

		/// <summary>
		/// Same file lookup as TryGetConfig, but it returns only the "infpaths" array, or null on
		/// any failure.
		/// </summary>
		private JsonArray? GetInfPathsFromJson(string[] variantContent, string category, string variantLabel)
		{
			try
			{
				var jsons = variantContent.Where(path => System.IO.Path.GetExtension(path).ToLower() == ".json").ToList();
				if (jsons.Count == 0)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Could not find any json file for Driver category '{category}', Variant: '{variantLabel}'. This Variant will be ignored.");
					return null;
				}

				string jsonPath = jsons[0];
				if (jsons.Count > 1 && Sioux.IsWarning) Sioux.Warning($"Multiple json file found for Driver category '{category}', Variant: '{variantLabel}'. Only one file taken into account: '{jsonPath}' and others have been ignored.");

				string content = File.ReadAllText(jsonPath);

				var obj = CrystalJson.Deserialize<JsonObject>(content);

				// "infpaths" is also the key RemakeJsonInfo writes.
				return obj.GetArray("infpaths");
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error($"A fatal error occured while parsing json file for Driver Category: '{category}', Variant: '{variantLabel}'. Error was: '{e.Message}'");
				return null;
			}
		}

		/// <summary>
		/// Null input gives an empty array. Each entry is converted to its string and its
		/// backslashes become '/', so "x64\\a.inf" turns into "x64/a.inf".
		/// </summary>
		private static string[] ToPaths(JsonArray paths)
		{
			if (paths == null)
				return Array.Empty<string>();

			var res = new string[paths.Count];

			for (int i = 0; i < paths.Count; i++)
			{
				// Combining with an empty second part leaves the first part unchanged, so only the
				// separator swap has an effect.
				res[i] = Path.Combine(paths[i].ToString(), "").Replace('\\', '/');
			}
			return res;
		}

		/// <summary>
		/// This is the single-path form of ToPaths; null passes through as null.
		/// </summary>
		private static string? ToPath(string path)
		{
			if (path == null)
				return null;
			return Path.Combine(path, "").Replace('\\', '/');
		}

		/// <summary>
		/// The content argument is a file path. The result is the algorithm constant, a colon and
		/// the digest; any other algorithm name throws.
		/// </summary>
		private string GetChecksum(string algo, string content)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(content);

			switch (algo)
			{
				case ALGO_XXH64:
				{
					// The file is read in 128 KiB chunks into a pooled buffer, each chunk
					// continues the hash from the fixed seed, and the buffer is cleared when
					// returned.
					var buf = ArrayPool<byte>.Shared.Rent(128 * 1024);
					ulong res = 17241709254077376921UL;
					// Opening with FileMode.Open throws when the file does not exist.
					using (var stream = new FileStream(content, FileMode.Open))
					{
						while (true)
						{
							int cnt = stream.Read(buf, 0, buf.Length);
							if (cnt == 0) break;

							res = XxHash64.Continue(res, buf.AsSlice(0, cnt));
						}
					}
					ArrayPool<byte>.Shared.Return(buf, clearArray: true);
					// "X016" writes 16 uppercase hex digits with leading zeros.
					return $"{ALGO_XXH64}:{res.ToString("X016", CultureInfo.InvariantCulture)}";
				}
				case ALGO_SHA256:
				{
					using (var alog = SHA256.Create())
					using (var stream = new FileStream(content, FileMode.Open))
					{
						var res = alog.ComputeHash(stream);
						// The 32-byte digest becomes 64 lowercase hex characters with no dashes.
						return $"{ALGO_SHA256}:{BitConverter.ToString(res).Replace("-", "").ToLowerInvariant()}";
					}
				}
				default:
					throw new InvalidOperationException("Unsupported checksum algorithm");
			}
		}

		/// <summary>
		/// A failure is logged and returns -1, which callers store as the size unchanged.
		/// </summary>
		private long GetSize(string path)
		{
			try
			{
				var info = new FileInfo(path);
				return info.Length;
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Failed to get size of file {path}. Error was: '{e.Message}'");
				return -1;
			}
		}

		/// <summary>
		/// In-memory form of GetChecksum with the same output format; for SHA-256 the result
		/// matches the file form for identical bytes.
		/// </summary>
		private string GetCheckSum(string algo, byte[] content)
		{
			Contract.NotNull(content);

			switch (algo)
			{
				case ALGO_XXH64:
				{
					var buf = ArrayPool<byte>.Shared.Rent(128 * 1024);
					ulong res = 17241709254077376921UL;
					using (var stream = new MemoryStream(content))
					{
						while (true)
						{
							int cnt = stream.Read(buf, 0, buf.Length);
							if (cnt == 0) break;

							res = XxHash64.Continue(res, buf.AsSlice(0, cnt));
						}
					}
					ArrayPool<byte>.Shared.Return(buf, clearArray: true);
					return $"{ALGO_XXH64}:{res.ToString("X016", CultureInfo.InvariantCulture)}";
				}
				case ALGO_SHA256:
				{
					using (var alog = SHA256.Create())
					{
						var res = alog.ComputeHash(content);
						return $"{ALGO_SHA256}:{BitConverter.ToString(res).Replace("-", "").ToLowerInvariant()}";
					}
				}
				default:
					throw new InvalidOperationException("Unsupported checksum algorithm");
			}
		}
		#endregion
		#region Old Driver Formats

		/// <summary>
		/// Returns true when any OS entry for the inf's own driver name contains "64", such as
		/// "NTamd64".
		/// </summary>
		private bool IsBase64OS(InfInfosDriverName infInfoDriver)
		{
			foreach (var os in infInfoDriver.DriverNames![infInfoDriver.DriverName!]!)
			{
				if (os.Contains("64"))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the cat path of the matching inf after the package has been rebuilt, or null
		/// when no valid inf matches infPath.
		/// </summary>
		private async Task<string?> RemakeDriver(string packagePath, string infPath, CancellationToken ct)
		{
			// The package is read as a zip of Plug and Play drivers, with no user.
			var infs = (await Watchdoc.DriverStore.GetPackageInfos(File.ReadAllBytes(packagePath), null, "application/x-zip-compressed", "pnp", ct)).InfFiles;

			string? catPath = null;

			foreach (var inf in infs)
			{
				// Both paths have '/' turned into '\\' and leading '\\' trimmed, and are compared
				// ignoring case, so "/X64/a.inf" matches "x64\\A.INF".
				if (!inf.IsValid
					|| string.Compare(inf.RelativePathToArchive!.Replace('/', '\\').TrimStart('\\'), infPath.Replace('/', '\\').TrimStart('\\'), StringComparison.InvariantCultureIgnoreCase) != 0)
					continue;
				catPath = inf.RelativePathToCat;

				// Each match gets a fresh temp folder, which the finally block deletes even when
				// verification throws.
				string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
				try
				{
					using (var stream = new MemoryStream(File.ReadAllBytes(packagePath)))
						ZipHelpers.Unzip(stream, tempDir);

					string fullCatPath = Path.Combine(tempDir, catPath!);

					var verifierResult = WHQLVerifier.CheckDriver("REMAKE_DRIVER", fullCatPath, false);

					// The cat must be both signed and valid; otherwise the exception message
					// states which condition failed.
					if (!verifierResult.IsSigned || !verifierResult.IsValid)
					{
						throw new InvalidOperationException($"REMAKE_DRIVER: " +
							$"'{catPath}' " +
							$"{(verifierResult.IsSigned ? "is certified by Microsoft" : "is not certified by Microsoft")} and " +
							$"{(verifierResult.IsValid ? "is valid" : "is not valid")}");
					}

					// The rebuilt archive bytes replace the original package file at the same
					// path.
					var archiveResult = verifierResult.BuildNewArchive(fullCatPath, tempDir);

					File.Delete(packagePath);
					File.WriteAllBytes(packagePath, archiveResult);
				}
				finally
				{
					Directory.Delete(tempDir, true);
				}
			}

			return catPath;
		}

		/// <summary>
		/// Rewrites the config file with the given cat, and throws when the file cannot be read as
		/// a config.
		/// </summary>
		private void RemakeJsonInfo(string jsonPath, string catPath)
		{
			string content = File.ReadAllText(jsonPath);

			var obj = CrystalJson.Deserialize<JsonObject>(content);

			var driverJsonConfig = obj != null ? new DriverJsonConfig(obj) : null;
			if (driverJsonConfig == null)
			{
				throw new InvalidOperationException($"Could not read '{jsonPath}'");
			}

			driverJsonConfig.Cat = catPath; //Update cat path

			// The rewritten JSON holds only the infpaths, isSecure and cat keys.
			var newJson = CrystalJson.Serialize(new { infpaths = driverJsonConfig.InfPaths, isSecure = driverJsonConfig.IsSecure, cat = driverJsonConfig.Cat });

			File.WriteAllText(jsonPath, newJson);
		}

		/// <summary>
		/// Splits a package's valid inf entries into one 64-bit entry and the remaining ones;
		/// errors hold the codes of invalid entries.
		/// </summary>
		public async Task<(List<InfInfosDriverName>? InfsInfosDriverName, InfInfosDriverName? InfsInfoDriverNameBase64, List<string> Errors)> GetInfInfosFromZip(byte[] package, string? user, CancellationToken ct)
		{
			List<string> errors = new List<string>();
			InfInfosDriverName? infInfoBase64 = null;
			List<InfInfosDriverName>? infsInfoDriverName;
			try
			{
				infsInfoDriverName = (await this.CheckDriverAsync(package, user, ct)).Drivers;
			}
			catch (Exception e)
			{
				// A failed check returns a localized message and no inf data at all.
				errors.Add(Lang.Format("WMPS_GENERAL_FAILED_TO_INSTALL_INF_MSG", e.Message));
				return (null, null, errors);
			}

			DriverHelper.GetSimplifiedInformation(infsInfoDriverName!, out string? archChecksum, out long archSize);

			// Error codes of invalid entries are kept before those entries are filtered out.
			errors.AddRange(infsInfoDriverName!.Where(infInfo => !infInfo.IsValid).Select(infInfo => infInfo.ErrorCode!));
			infsInfoDriverName = infsInfoDriverName!.Where(infInfo => infInfo.IsValid).ToList();

			// A single valid entry is returned as the 64-bit entry whatever its OS, and the list
			// is then null.
			if (infsInfoDriverName!.Count == 1)
			{
				infInfoBase64 = infsInfoDriverName[0];
				infsInfoDriverName = null;
			}
			else
			{
				// The first entry targeting a 64-bit OS is moved out of the list. The break is
				// needed because the list is modified inside its own foreach. With no valid
				// entries, an empty list and a null entry are returned.
				foreach (var infInfo in infsInfoDriverName!)
				{
					if (IsBase64OS(infInfo))
					{
						infInfoBase64 = infInfo;
						infsInfoDriverName.Remove(infInfo);
						break;
					}
				}
			}

			return (infsInfoDriverName, infInfoBase64, errors);
		}

		#endregion
	}
}
