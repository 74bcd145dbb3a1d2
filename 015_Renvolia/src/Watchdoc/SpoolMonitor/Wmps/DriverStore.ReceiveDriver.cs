/*
 * Receives chunked driver-package uploads into a reserved folder under DriverStorePath, then, on
 * the master, validates and rebuilds a package before handing it to a background
 * add-on-all-servers run. ReceiveDriverPart writes the parts to disk. AddDriverMasterCommand reads
 * that file back from a location checked to be inside the same reserved folder, deletes it, checks
 * its cat file and starts the background task. Other members guess a brand from INF driver names,
 * describe the master or slave servers, replace the model lookup (in memory and in lookup.json)
 * with rollback, and register placeholder drivers in the cached store under its lock.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System;
	using OperationType = Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const.OperationType;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Security;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization;
	using Renvolia.IO;
	using Renvolia.IO.Compression;
	using Renvolia.Serialization.Json;
	using Renvolia.Spooling;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Servers;

	public partial class DriverStore
		: IDriverStore, IDisposable
	{

		/// <summary>
		/// Appends one upload chunk to a file and returns the upload directory, which later parts
		/// must send back as fileUpload.Directory. The second tuple value is always default. Any
		/// exception, including the path checks below, is logged and turned into success = false
		/// rather than thrown.
		/// </summary>
		public (string driverInternalLocation, VerifierResult? mustResend, bool success ) ReceiveDriverPart(
			BigFileUploadViewModel fileUpload,
			string user)
		{
			try
			{
				string path;
				if (fileUpload.Part == 0)
				{
					DateTime now = DateTime.Now;
					// The folder name has one-second resolution, so two uploads whose first parts
					// arrive in the same second get the same name; the second one hits the
					// existence check below and fails.
					string timeStamp = now.ToString("yyyy_MM_dd_hh_mm_ss");
					var basePath = Path.Combine(DriverStorePath, ".reserved");
					if (!Directory.Exists(basePath))
					{
						Directory.CreateDirectory(basePath);
					}
					fileUpload.Directory = Path.Combine(basePath, "upload" + timeStamp);
					if (Directory.Exists(fileUpload.Directory))
					{
						throw new System.Security.SecurityException();
					}
					Directory.CreateDirectory(fileUpload.Directory);
				}
				// For parts after the first, Directory comes from the caller, and Path.Combine
				// returns FileName unchanged if it is rooted, so the checks below are what keep
				// the write inside the reserved folder.
				path = Path.Combine(fileUpload.Directory, fileUpload.FileName);
				// Path Traversal check path should begin by the root directory
				if (!Directory.Exists(fileUpload.Directory))
				{
					throw new System.Security.SecurityException();
				}
				// IsInsideReservedFolder compares resolved full paths, and any literal ".." in the
				// combined path is also refused.
				if (!IsInsideReservedFolder(path) || path.Contains(".."))
				{
					throw new System.Security.SecurityException();
				}
				// The first chunk writes the whole UploadPart array, while later chunks append
				// only the first Size bytes of it.
				if (!File.Exists(path))
				{
					File.WriteAllBytes(path, fileUpload.UploadPart);
				}
				else
				{
					using (var fs = new FileStream(path, FileMode.Append))
					{
						fs.Write(fileUpload.UploadPart, 0, fileUpload.Size);
					}
				}
				bool isLast = fileUpload.IsLast;
				return (fileUpload.Directory, default, true);
			}
			catch (Exception exc)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Unexpected exception occured while receiving package part", exc);
				return (fileUpload.Directory, default, false);
			}
		}

		/// <summary>
		/// Runs only on a master or single server. It returns the operation id either after
		/// recording a failed verification or after scheduling the background distribution, and
		/// does not wait for that distribution to finish.
		/// </summary>
		public async Task<Guid> AddDriverMasterCommand(DriverViewModel driverViewModel, string user, CancellationToken ct)
		{
			if (!IsMasterOrSingle())
			{
				throw new InvalidOperationException("AddDriverMasterCommand must be executed exclusively on master.");
			}
			if (driverViewModel.Package.Name is null)
			{
				throw new InvalidOperationException("No package name provided");
			}

			// The uploaded archive is expected at Package.Id/Package.Name, and both that file path
			// and the Package.Id folder must resolve strictly inside the reserved folder.
			var architecture = Path.Combine(driverViewModel.Package.Id, driverViewModel.Package.Name);
			if (!IsInsideReservedFolder(architecture) || !IsInsideReservedFolder(driverViewModel.Package.Id))
			{
				throw new System.Security.SecurityException();
			}
			// The file is read only when no bytes were supplied; if it is then missing,
			// ReadAllBytes throws before anything is deleted. Directory.Delete here is
			// non-recursive, so it throws if the folder still holds other files.
			driverViewModel.Package.FileBytes ??= File.ReadAllBytes(architecture);
			if (File.Exists(architecture)) {
				File.Delete(architecture);
			}
			if (Directory.Exists(driverViewModel.Package.Id))
			{
				Directory.Delete(driverViewModel.Package.Id);
			}

			if (driverViewModel.Package.FileBytes is null)
			{
				throw new ArgumentException("No driver package provided!");
			}
			if (string.IsNullOrEmpty(driverViewModel.CatPath))
			{
				throw new ArgumentException("No cat file path provided!");
			}

			// The operation is created before verification so that a rejected cat file can be
			// logged against it and the id returned to the caller.
			var operationId = System.Guid.NewGuid();
			await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, (int)OperationType.AddDriver, ct, user + ";", null, null, "all", "all", "Master server received Add Driver Master Command.");
			// A fresh GUID-named temp folder per call keeps concurrent commands from sharing
			// extraction space, and the finally block removes it recursively on every path.
			var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			try
			{
				using (var packageHandle = new MemoryStream(driverViewModel.Package.FileBytes))
				{
					Renvolia.IO.Compression.ZipHelpers.Unzip(packageHandle, tempPath);
				}
				var catPath = Path.Combine(tempPath, driverViewModel.CatPath);
				// CatPath comes from the caller, so the joined path must stay inside the extracted
				// package.
				if (!IsInsideFolder(tempPath, catPath))
				{
					throw new ArgumentException("Cat file path must designate a file inside the package!");
				}
				var verifierMaster = WHQLVerifier.CheckDriver(operationId.ToString(), catPath, false);
				if (!verifierMaster.IsSigned || !verifierMaster.IsValid)
				{
					var progressItem = new ProgressDetailsKvp()
					{
						Key = "AddDriver",
						Value = driverViewModel.Id,
						Reason = "Invalid cat file",
						Advancement = ItemProgress.Failed,
					};
					await Watchdoc.WmpsOperationService.WriteProgressLogAsync(operationId, progressItem, "AddDriverOnAllServers", ct);
					await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
					return operationId;
				}

				// The verifier's rebuilt archive replaces the uploaded bytes, and the checksum is
				// computed from these new bytes, not the uploaded ones.
				driverViewModel.Package.FileBytes = verifierMaster.BuildNewArchive(catPath, tempPath);
				driverViewModel.Package.CheckSum = this.GetCheckSum(DefaultHashAlgorithm, driverViewModel.Package.FileBytes);	
			}
			finally
			{
				Directory.Delete(tempPath, true);
			}
			// Every '/' becomes '_', e.g. "HP/Color" becomes "HP_Color". A null Category or
			// UnderCategory throws here, after the package has already been verified.
			driverViewModel.Category = driverViewModel.Category.Replace('/', '_');
			driverViewModel.UnderCategory = driverViewModel.UnderCategory.Replace('/', '_');

			// The returned task is discarded, so failures in AddDriverOnAllServers never reach
			// this caller.
			FireAndForgetAddDriverMasterCommand(operationId, driverViewModel);
			return operationId;
		}
		/// <summary>
		/// Appending the separator stops a sibling such as ".reserved2" from matching the
		/// ".reserved" prefix. The strict length check rejects the reserved folder itself. The
		/// comparison ignores case.
		/// </summary>
		private bool IsInsideReservedFolder(string path)
		{
			var basePath = Path.GetFullPath(Path.Combine(DriverStorePath, ".reserved"));
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
			{
				basePath += Path.DirectorySeparatorChar;
			}
			var fullPath = Path.GetFullPath(path);
			return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		private void FireAndForgetAddDriverMasterCommand(Guid operationId, DriverViewModel driverViewModel)
		{
			// Runs with CancellationToken.None, so the caller's token does not stop distribution
			// once it has started.
			_ = Task.Run(async () =>
			{
				await this.AddDriverOnAllServers(operationId, driverViewModel, CancellationToken.None);
			});
		}

		/// <summary>
		/// Returns null, after a warning, when the file is missing or cannot be read; otherwise
		/// returns its raw bytes.
		/// </summary>
		private byte[] GetDefaultXeroxConfig()
		{
			var xeroxConfigFilePath = Path.GetFullPath(PathEnv.MapPath("%data%/CommonConfiguration.xml"));
			byte[] bytes;
			if (File.Exists(xeroxConfigFilePath))
			{
				try
				{
					bytes = File.ReadAllBytes(xeroxConfigFilePath);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"An unexpected exception occured while trying to read file '{xeroxConfigFilePath}'", e);
					}
					bytes = null;
				}
			}
			else
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Could not find default Xerox config. '{xeroxConfigFilePath}' is missing.");
				}
				return null;
			}
			return bytes;
		}

		/// <summary>
		/// Only the first InfInfos entry is scored. Each driver name adds one point to every brand
		/// it contains as a case-insensitive substring. For example, "HP LaserJet" and "HP
		/// Universal" give hp = 2 and return "hp", and no match at all returns "generic".
		/// </summary>
		public string GuessBrand(List<InfInfos> infInfos)
		{
			if (infInfos is null || infInfos.Count == 0)
			{
				return 
					"generic";
			}
			var infInfo = infInfos[0];
			var brands = new Dictionary<string, int> {
				{ "adobe", 0 },
				{ "brother", 0 },
				{ "canon", 0 },
				{ "dell", 0 },
				{ "epson", 0 },
				{ "hp", 0 },
				{ "ibm", 0 },
				{ "km", 0 },
				{ "kodak", 0 },
				{ "kyocera", 0 },
				{ "lexmark", 0 },
				{ "microsoft", 0 },
				{ "oce", 0 },
				{ "oki", 0 },
				{ "pantum", 0 },
				{ "ricoh", 0 },
				{ "sagem", 0 },
				{ "samsung", 0 },
				{ "sharp", 0 },
				{ "toshiba", 0 },
				{ "webex", 0 },
				{ "xerox", 0 }
			};
			// "km" is scored only through the word "minolta", so "Konica Minolta C300" adds one
			// point to km.
			foreach (var driverName in infInfo.DriverNames.Keys) {
				if (driverName.IndexOf("minolta", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					brands["km"]++;
				}
				// The keys are copied to a list so the dictionary is not being enumerated while
				// its counts are updated.
				foreach(var brand in brands.Keys.Where(k => k != "km").ToList()) {
					if (driverName.IndexOf(brand, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						brands[brand]++;
					}
				}
			}
			var maximumBrand = "generic";
			var maximum = 0;
			// Only a strictly greater count replaces the leader, so on a tie the entry met first
			// during enumeration is kept.
			foreach (var kvp in brands)
			{
				if (kvp.Value > maximum)
				{
					maximum = kvp.Value;
					maximumBrand = kvp.Key;
				}
			}
			if (Sioux.IsInfo)
				Sioux.Info($"Guessed brand: '{maximumBrand}' with {maximum} points.");
			return maximumBrand;
		}

		// Accessible from slave
		private ServerDescription GetMaster()
		{
			// Returns default when this server is not a MemberServer or knows no master; otherwise
			// it describes the first master listed.
			var server = this.Watchdoc.Server as MemberServer;
			if (server is null || server.DomainController.Masters.Count == 0)
			{
				return default;
			}

			var master = server.DomainController.Masters[0];
			return new ServerDescription()
			{
				Id = master.Id,
				Name = master.Name,
				Uri = master.Uri.AbsoluteUri,
				DnsAlias = master.DnsAlias,
				GeoSite = master.GeoSite,
			};
		}

		// Accessible from master
		private List<ServerDescription> GetSlaves()
		{
			// Single and non-member servers get an empty list, a member that is not domain master
			// throws, and a master lists its slaves.
			if (this.Watchdoc.Server.Type == WatchdocServerType.Single || !(this.Watchdoc.Server is MemberServer))
			{
				return new();
			}

			if (!this.Watchdoc.Server.IsDomainMaster)
			{
				throw new InvalidOperationException("This server is not Single and not Master. Only master is able to see slaves");
			}
			var server = this.Watchdoc.Server as MasterServer;
			if (server is null)
			{
				throw new InvalidOperationException("This server: '" + this.Watchdoc.ServerId + "' is domain master but unable to cast Server as MasterServer");
			}
			var slaves = server.MasterDomainController.Slaves;
			return slaves
				.Select(s => new ServerDescription()
				{
					Id = s.Id,
					DnsAlias = s.DnsAlias, //Warning: may be null
					Uri = s.Uri.AbsoluteUri,
					GeoSite = s.GeoSite
				})
				.ToList();
		}

		/// <summary>
		/// A master with slaves gets those slaves. A single server gets a one-item list describing
		/// itself with only Id and GeoSite. A master without slaves gets an empty list.
		/// </summary>
		public List<ServerDescription> GetSlavesOrSingle()
		{
			var slaves = GetSlaves();
			if (slaves.Count > 0)
			{
				return slaves;
			}
			if (this.Watchdoc.Server.Type == WatchdocServerType.Single)
			{
				var localOnly = new List<ServerDescription>
				{
					new ServerDescription()
					{
						Id = this.Watchdoc.Server.Id,
						GeoSite = this.Watchdoc.Server.GeoSite,
					}
				};
				return localOnly;
			}
			return slaves;
		}

		/// <summary>
		/// Returns null on success or an error message. On failure the previous lookup is restored
		/// and lookup.json is rewritten from it, and the message says whether that rollback also
		/// failed.
		/// </summary>
		public async Task<string> OverrideConfigOnThisServer(Dictionary<string, ModelInfosLookup> masterConfig, CancellationToken ct)
		{
			string tempFile = Path.Combine(DriverStorePath, "lookup.json");

			// A shallow copy of the current lookup, taken before any change, is the rollback
			// source.
			var justInCase = new Dictionary<string, ModelInfosLookup>(ModelInfosLookup);
			try
			{
				// The master's dictionary is installed by reference, and memory is switched before
				// the file is rewritten.
				ModelInfosLookup = masterConfig;
				File.Delete(tempFile);
				using (var fs = File.Create(tempFile))
				using (var writer = new CrystalJsonStreamWriter(fs, CrystalJsonSettings.Json, null, true))
				{
					// Each lookup entry becomes one field of a single JSON object, keyed by its
					// dictionary key.
					using (var obj = writer.BeginObjectFragment(ct))
					{
						foreach (var kvp in ModelInfosLookup)
						{
							obj.WriteField(kvp.Key, kvp.Value);
						}
					}
					await writer.FlushAsync(ct);
				}
			}
			catch (Exception e)
			{
				try
				{
					ModelInfosLookup = justInCase;
					File.Delete(tempFile);
					using (var fs = File.Create(tempFile))
					using (var writer = new CrystalJsonStreamWriter(fs, CrystalJsonSettings.Json, null, true))
					{
						using (var obj = writer.BeginObjectFragment(ct))
						{
							foreach (var kvp in ModelInfosLookup)
							{
								obj.WriteField(kvp.Key, kvp.Value);
							}
						}

						await writer.FlushAsync(ct);
					}
				}
				catch (Exception e2)
				{
					return $"An unexpected exception occured while trying to override Model config with model config from master ({masterConfig.Count} models configured). Error was: '{e.Message}'. And an exception occured while trying to rollback. Error was: '{e2.Message}'.";
				}
				return $"An unexpected exception occured while trying to override Model config with model config from master ({masterConfig.Count} models configured). (Successfully rolled back any modifications) Error was: '{e.Message}'.";
			}

			return null;
		}

		/// <summary>
		/// Add a driver into the driver store in memory
		/// this will let the WMPS believe the driver is already added there
		/// </summary>
		/// <param name="driverName">Driver Name</param>
		/// <param name="driverVersion">Driver Version</param>
		/// <param name="config">Name of the config file</param>
		public void AddInMemoryDriverOnThisServer(string driverName, string driverVersion, string config = null)
		{
			// Marks the store as modified even when the variant turns out to exist already and
			// nothing is added.
			this.LastModifiedUTC = DateTime.Now;
			DriverCategory driverCategory;
			using (var lRead = ThreadMaster.GetReadLock(this.Lock))
			{
				// The read lock covers only this lookup; a new category built below is not cached
				// until the write-locked step.
				driverCategory = this.Cache.FirstOrDefault(c => c.Category == driverName);
			}
			if (driverCategory is null)
				driverCategory = new()
				{
					Category = driverName,
					Variants = new(),
				};

			// Adding an existing category/version pair does nothing.
			if (driverCategory.Variants.FirstOrDefault(v => v.Variant == driverVersion) != default(DriverInfos))
			{
				return;
			}

			if (driverCategory.Variants.FirstOrDefault(v => v.Variant == driverVersion) is not null)
			{
				return;
			}
			
			var driverInfos = new DriverInfos()
			{
				Id = ConstructId(new[] { driverName, driverVersion }),
				ArchiveRelativePath = driverName + ".zip",
				BasePath = "memory://",
				Category = driverName,
				Variant = driverVersion,
				Package = new()
				{
					Id = ConstructId(new[] { driverName, driverVersion }),
					Checksum = "MEMORY:NOFILE",
					Name = driverName + ".zip",
					RelativePath = driverName + ".zip"
				},
				Models = new()
				{
					new()
					{
						// With no config name given, the model is named "config" and points to
						// "config.dat".
						Id = ConstructId(new[] { driverName, driverVersion, config ?? "config" }),
						Name = config ?? "config",
						RelativePath = config != null ? config + ".dat" : "config.dat",
						Checksum = "MEMORY:NOFILE"
					}
				},
				InfInfos = new()
				{
					new()
					{
						RelativePathToArchive = "fake/path/to.inf",
						DriverNames = new(),
						Version = driverVersion,
					}
				},
				IsSecure = true,
				CatPath = null,
			};
			// The driver name is mapped to the two architecture strings "ntamd64" and "ntx86.6.0".
			driverInfos.InfInfos[0].DriverNames.Add(driverName, new() {"ntamd64", "ntx86.6.0"});

			using (var lRead = ThreadMaster.GetWriteLock(this.Lock))
			{
				// The category is looked up again under the write lock, because another thread may
				// have cached it after the read-locked check; the variant then goes into the
				// cached instance.
				var cacheCategory = this.Cache.FirstOrDefault(c => c.Category == driverName);
				if (cacheCategory is null) { 
					driverCategory.Variants.Add(driverInfos);
					this.Cache.Add(driverCategory);
					return;
				}
				cacheCategory.Variants.Add(driverInfos);
			}
		}
	}
}
