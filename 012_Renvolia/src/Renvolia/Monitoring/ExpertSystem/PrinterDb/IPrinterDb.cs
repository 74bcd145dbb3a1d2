namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using AgentAndBackendCommons.Shared.Alerts;
	using Renvolia.Monitoring.ExpertSystem.IOManagers;

	/// <summary>Store of the expert system: known hosts, rules enabled per step and IO states, by product vendor, vendor and model</summary>
	public interface IPrinterDb : IDisposable
	{
		Task<List<DeviceSnapshot>> GetAllHostsAsync(CancellationToken ct);

		DeviceSnapshot GetHost(Guid id, CancellationToken ct);

		Task DeleteHostAsync(Guid hostId, CancellationToken ct);

		/// <summary>Alerts stored with this host, or null when none is known</summary>
		List<Alert> GetRecentHostAlerts(Guid hostId);

		Task AddOrUpdateHostAsync(DeviceSnapshot dev, CancellationToken ct);

		Task ImportHostsAsync(IEnumerable<DeviceSnapshot> devices, CancellationToken ct);

		/// <summary>Ids of the rules enabled for this step and device</summary>
		string[] GetRulesId(string step, string productVendor, string vendor, string model, CancellationToken ct);

		/// <summary>Ids of the rules enabled for each of these steps and this device</summary>
		Dictionary<string, string[]> GetRulesId(IEnumerable<string> steps, string productVendor, string vendor, string model, CancellationToken ct);

		/// <summary>IO state for this device, or null when none is known</summary>
		IoState GetState(string productVendor, string vendor, string model, CancellationToken ct);
	}
}
