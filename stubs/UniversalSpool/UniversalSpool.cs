// Stand-in for the Windows print spooler (032, Win32Spool), a host that this machine lacks: the
// print system (IHALSpool) that the server's start hands to WatchdocContext.PrintSystemGenerator
// elsewhere than on Windows. Its printers are the code's own in-memory devices (UniversalDevice),
// made on demand under the name that a queue asks for; they have no port, so a queue finds its
// printer's address in its configuration (queue-config/spool-sending). It is compiled into
// Renvolia.csproj.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Queues
{
	/// <summary>Print system whose printers are in-memory devices (UniversalDevice)</summary>
	public sealed class UniversalSpool : IHALSpool
	{
		private readonly ConcurrentDictionary<string, IHALDevice> m_devices = new ConcurrentDictionary<string, IHALDevice>(StringComparer.Ordinal);

		public string Id => "UNIVERSAL";

		public Version Version => new Version(1, 0);

		public IHALDevice[] EnumDevices() => m_devices.Values.ToArray();

		public IHALDevice GetDevice(string id) => m_devices.GetOrAdd(id, _ => new UniversalDevice(id, id));

		public IHALDevice CloneDevice(IHALDevice printer, string name, bool keepEmf) => GetDevice(name);

		public void ShareDevice(IHALDevice printer, string name)
		{
			if (printer is UniversalDevice device) device.ShareName = name;
		}

		public void DeleteDevice(string id) => m_devices.TryRemove(id, out _);

		public void Init() { }

		public void Shutdown() { }

		public void PrepareForReboot() { }

		public void RefreshOptions() { }

		public bool Ping() => true;

		public string SpoolerDNS => Environment.MachineName;

		/// <summary>Disk of the application folder</summary>
		private static DriveInfo Disk => new DriveInfo(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));

		public long SpoolerDiskFree => Disk.AvailableFreeSpace;

		public long SpoolerDiskTotal => Disk.TotalSize;

		/// <summary>In-memory devices have no port</summary>
		public PortInfo GetPortInfo(string port) => null;

		public bool GetMetrics(out int deviceCount, out int jobCount, out long spoolDiskFree, out long spoolDiskTotal, out string spoolPath, out string errorMessage)
		{
			deviceCount = m_devices.Count;
			jobCount = m_devices.Values.Sum(device => device.Jobs);
			spoolDiskFree = SpoolerDiskFree;
			spoolDiskTotal = SpoolerDiskTotal;
			spoolPath = null;
			errorMessage = null;
			return true;
		}
	}
}
