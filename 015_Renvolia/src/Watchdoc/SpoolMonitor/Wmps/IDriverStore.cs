/*
 * Declares a printer driver store with several parts. It keeps cached driver categories and model
 * lookups, and resolves a model or driver name to a description. It hands out streams of package
 * archives, catalogs, backups and model files, and administers drivers and printer models. Several
 * administration steps come in pairs: a ...MasterCommand method that takes a user and returns a
 * Guid, and an ...OnThisServer method that takes the same data. Synchronisation passes another
 * server's cache and model config, of the same types as Cache and ModelInfosLookup, into IsSync,
 * Synchronize and the synchronise commands. The store is IDisposable and has an async InitAsync
 * that takes a path.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using System.Text;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using System.Threading;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Serialization.Json;
	using System.IO;

	/// <summary>
	/// Five kinds of feedback, all about queue creation: information, progress, error, warning and
	/// config update.
	/// </summary>
	public enum FeedbackType
	{
		CreateQueueInformation, CreateQueueProgress, CreateQueueError, CreateQueueWarning, CreateQueueUpdateConfig
	}

	public interface IDriverStore : IDisposable
	{
		DateTime LastModifiedUTC { get; }
		string DriverStorePath { get; }
		bool IsInit { get; }
		List<DriverCategory> Cache { get; }
		Dictionary<string, ModelInfosLookup> ModelInfosLookup { get; }

		/// <summary>
		/// The OS filter defaults to null, as do the os and configFile parameters of the lookups
		/// below.
		/// </summary>
		List<DriverPackageDescriptor> GetDriverPackageDescriptors(string oS = null);


		Task InitAsync(string path, CancellationToken ct);
		/// <summary>
		/// The element names here differ from Synchronize's, whose second and third elements are
		/// MustSynchronize and TaskId.
		/// </summary>
		Task<(bool AlreadySynched, bool WillSynchronize, Guid Operation, string Reason)> SynchronizeSlaveIfNecessary(Guid operationId, string serverId, CancellationToken ct, string user = null);

		/// <summary>
		/// Each returned FileStream keeps its file open until it is disposed.
		/// </summary>
		FileStream GetArchiveFileByPackageId(string packageId);
		FileStream GetCatalogFileByPackageId(string packageId);

		/// <summary>
		/// The StringBuilder is passed as a reference, so any text an implementation appends to log
		/// is visible to the caller after the call.
		/// </summary>
		ModelDescription GetModelDescription(ModelInfos infos, StringBuilder log, string os = null);

		DriverDescription GetDriverLookup(string model, StringBuilder log, string configFile = null, string os = null);
		DriverDescription GetDriverByName(string driverName, string driverVersion, StringBuilder log, string configFile = null, string os = null);

		DefaultValues GetDefaultValues(string model);

		/// <summary>
		/// These follow the Try pattern: the bool reports whether a content type was found, and the
		/// out parameter carries it.
		/// </summary>
		bool TryGetCatalogContentTypeByPackageId(string packageId, out string contentType);
		bool TryGetArchiveContentTypeByPackageId(string packageId, out string contentType);

		bool TryGetModelContentType(string modelId, string type, out string contentType);
		Stream GetModelFile(string modelId, string type);

		// admin stuff
		Task<Guid> ExecuteMaintenanceMasterCommand(bool allServers, List<string> servers, string user, CancellationToken ct);
		List<DriverView> GetDrivers();
		Task<PackageInfos> GetPackageInfos(byte[] package, string packageId, string contentType, string user, CancellationToken ct);
		/// <summary>
		/// AddDriverMasterCommand and AddDriverOnThisServer take the same DriverViewModel; the
		/// latter returns driver infos and an error message as a tuple.
		/// </summary>
		Task<Guid> AddDriverMasterCommand(DriverViewModel driverViewModel, string user, CancellationToken ct);
		Task<(DriverInfos driverInfos, string errorMessage)> AddDriverOnThisServer(DriverViewModel driverViewModel, CancellationToken ct);
		void AddInMemoryDriverOnThisServer(string driverName, string driverVersion, string config = null);
		/// <summary>
		/// OverrideConfigOnThisServer takes a whole model config dictionary keyed by string, the
		/// same type as the ModelInfosLookup property.
		/// </summary>
		Task<string> OverrideConfigOnThisServer(Dictionary<string, ModelInfosLookup> masterConfig, CancellationToken ct);
		List<ServerDescription> GetSlavesOrSingle();
		Task<Guid> DeletePrinterModelMasterCommand(string printerModelId, string user, CancellationToken ct);
		Task<Guid> UpdatePrinterModelMasterCommand(string id, ModelConfig printerModel, string user, CancellationToken ct);
		Task<string> UpdatePrinterModelOnThisServer(string id, ModelConfig printerModel, Guid? operationId, CancellationToken ct);
		Task<string> AddPrinterModelOnThisServer(ModelConfig printerModel, bool failIfAlreadyExists, Guid? operationId, CancellationToken ct);
		Task<Guid> UpdateDriverMasterCommand(string driverId, DriverViewModel driverViewModel, string user, CancellationToken ct);
		Task<Guid> UpdateDriverCatMasterCommand(string driverId, DriverViewModel driverViewModel, string user, CancellationToken ct);
		Task<string> UpdateDriverOnThisServer(string driverId, DriverViewModel driverViewModel, CancellationToken ct);
		(string driverInternalLocation, VerifierResult? mustResend, bool success) ReceiveDriverPart(BigFileUploadViewModel fileUpload, string user);
		Task<string> UpdateDriverCatOnThisServer(string driverId, DriverViewModel driverViewModel, CancellationToken ct);
		Task<Guid> DeleteDriverMasterCommand(string driverId, string user, CancellationToken ct);
		(string driverName, string driverVersion, string error) RemoveDriverOnThisServer(string id);
		Task<Guid> AddPrinterModelMasterCommand(ModelConfig printerModel, string user, bool failIfAlreadyExists, CancellationToken ct);
		DriverStoreExplorer GetDriverStoreExplorer();
		Task<string> DeletePrinterModelOnThisServer(string printerModelId, Guid? operationId, CancellationToken ct);
		DriverStoreConfig GetDriverStoreConfig();
		MemoryStream GetBackupByPackageId(string packageId);

		List<string> GetBrands();
		JsonArray GetModelsJson(string brand);
		List<PrinterModelViewModel> GetModels(string brand);
		JsonArray GetConfigsJson(string brand, string model);
		List<PrinterConfigViewModel> GetConfigs(string brand, string model);
		List<ConfigFileConfig> GetAvailableConfigs(string driverId);
		Task<Guid> CheckDriverStoreSynchroMasterCommand(bool allServers, List<string> servers, string user, CancellationToken ct);

		(bool IsValid, string Reason) IsSync(List<DriverCategory> masterCache, Dictionary<string, ModelInfosLookup> masterConfig);
		Task<Guid> SynchronizeServersMasterCommand(bool allServers, List<string> servers, string user, CancellationToken ct);
		Task<Guid> SynchronizeRemoteSlaveMasterCommand(string slaveServerId, List<DriverCategory> slaveCache, Guid motherOperationId, Dictionary<string, ModelInfosLookup> slaveConfig, string user, CancellationToken ct);
		/// <summary>
		/// This returns void, so unlike ExecuteMaintenanceOnThisServer the caller cannot await it
		/// or observe its completion or exceptions.
		/// </summary>
		void FireAndForgetMaintenanceOnThisServer(Guid operationId);
		List<DriverCategoryViewModel> GetDriversByCategory();
		ModelSupportedInfos GetModelSupportedInfos(string modelId, string os = null);
		Task ExecuteMaintenanceOnThisServer(Guid operationId, CancellationToken ct);

		/// <summary>
		/// Takes the master's cache, config and description, and returns a tuple of AlreadySynched,
		/// MustSynchronize, TaskId and Reason.
		/// </summary>
		Task<(bool AlreadySynched, bool MustSynchronize, Guid TaskId, string Reason)> Synchronize(List<DriverCategory> masterCache, Guid operationId, Dictionary<string, ModelInfosLookup> masterConfig, ServerDescription master, string user, CancellationToken ct);
	}
}
