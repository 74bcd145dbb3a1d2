/*
 * Declares the contract for an expert system object that exposes scan and monitoring subsystems
 * and a printer database as settable properties, starts subnet scans, and hands back per-host
 * DeviceSnapshot results keyed by Guid. Results come either directly or, through the Refreshed
 * methods, as tasks. It extends IDisposable, so whoever holds an instance must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Traces;

namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	public interface IExpertSystem : IDisposable
	{
		ScanExpertSystem ScanSystem { get; set; }
		void SetDumpRulesExec(DumpParams dumpParams);

		IPrinterDb PrinterDb { get; set; }
		Task InitFromPreviousResultsAsync(bool withDelay);
		/// <summary>
		/// storeCurrentIpFile and callback default to null; the callback receives a string, a
		/// DetectedHostValues and a second string and returns a Task.
		/// </summary>
		Task StartScanningAsync(Subnet subnet, string storeCurrentIpFile = null, Func<string, DetectedHostValues, string, Task> callback = null);

		Task<NetworkMap> CurrentScan { get; }
		DeviceSnapshot GetHostResults(Guid id);
		Dictionary<Guid, DeviceSnapshot> GetHostsResults(IEnumerable<Guid> ids);
		Dictionary<Guid, DeviceSnapshot> GetAllResults();
		Dictionary<Guid,DetectedHostValues> GetAllDicoResults();

		Task<DeviceSnapshot> GetHostRefreshedResults(Guid id);
		/// <summary>
		/// Returns one pending Task per Guid instead of finished snapshots, so each entry must be
		/// awaited on its own.
		/// </summary>
		Dictionary<Guid, Task<DeviceSnapshot>> GetAllRefreshedResults();
		Dictionary<Guid, Task<DeviceSnapshot>> GetHostsRefreshedResults(IEnumerable<Guid> ids);
		
		MonitoringExpertSystem MonitoringSystem { get; set; }

		int CurrentScanIpCount { get; }
		int CurrentScanIpScanned { get; }
		int CurrentScanRemainingIps { get; }

		/// <summary>
		/// Returns bool in the Try pattern, so registration for a given hostId can fail and callers
		/// should check the result.
		/// </summary>
		bool TrySetPublishResultCallback(Guid hostId, Action<Guid, DetectedHostValues> callback);
		void AddNewHostCallback(Action<DeviceSnapshot> callback);
	}
}
