namespace Renvolia.Watchdoc.Printing.Win32
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.CompilerServices;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Networking;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization;
	using Renvolia.Time;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Monitoring.NetMon;
	using Renvolia.Watchdoc.Printing.Win32.API;

#if NET8_0_OR_GREATER
	using System.Buffers.Text;
#else
	using Renvolia.Memory;
#endif

	public sealed class Win32Spool : IHALSpool
	{
		#region Private Members...

		private static readonly SiouxSink Sioux = new SiouxSink("WINSPL", nameof(Win32Spool));

		private static readonly int s_dispatchersCount = 64;
		private static readonly Win32EventDispatcher[] s_dispatchers = new Win32EventDispatcher[s_dispatchersCount];

		/// <summary>
		/// Local cache of the "brand" of each driver, to speedup later calls.
		/// </summary>
		private static readonly ConcurrentDictionary<string, string> s_cacheBrands = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		#endregion

		#region Internal Members...

		internal static SHDManager SHDManager;

		internal ConfigNode m_configRoot;

		#endregion

		#region Public Properties...

		public string Id => "WIN32";

		public Version Version => KTL.GetAssemblyVersion(typeof(Win32Spool));

		#endregion

		#region Debug...

		#region Printer

		public static bool IsDebugSpoolerEvents = false;
		public static bool IsDebugSpoolerPath = false;

		#endregion

		#region Sniffer

		public static bool IsDebugSniffEvents = false;
		public static string SniffEventsPath;

		#endregion

		#endregion

		#region Constructor & Config...

		private readonly bool m_clusterAllowed;

		private string m_spoolServerName;

		public Win32Spool(ConfigNode configRoot, bool clusterAllowed)
		{
			m_configRoot = configRoot;
			m_clusterAllowed = clusterAllowed;
			RefreshOptions();
		}

		public void RefreshOptions()
		{
			if (Config.IsValid)
			{
				IsDebugSpoolerEvents = Config.GetBoolean("spool/win32/debug-spooler-events", IsDebugSpoolerEvents);
				IsDebugSpoolerPath = Config.GetBoolean("spool/win32/debug-spooler-path", IsDebugSpoolerPath);
				IsDebugSniffEvents = Config.GetBoolean("spool/win32/sniff-spooler-events", IsDebugSniffEvents);
				SniffEventsPath = Config.GetString("spool/win32/sniff-spooler-path");
			}

			if (IsDebugSniffEvents)
			{
				if (SniffEventsPath == null) SniffEventsPath = Path.Combine(Path.GetDirectoryName(SiouxTrace.Instance.Path), "Spooler");
				SniffEventsPath = PathEnv.MapPath(SniffEventsPath);
				if (!Directory.Exists(SniffEventsPath))
				{
					try { Directory.CreateDirectory(SniffEventsPath); }
					catch { }
				}
			}
		}

		#endregion

		#region Public Methods...

		public void PrepareForReboot()
		{
			s_cacheBrands.Clear();
			Win32Printer.ClearCaches();
		}

		public void Init()
		{
			if (!HardwareInfo.IsWin32)
			{
				throw new NotSupportedException("WinSpool is only available on Windows! You are currently running " + HardwareInfo.GetPlatformType() + " with " + HardwareInfo.GetRuntimeCliType());
			}

			RefreshOptions();

			m_spoolServerName = SpoolServerName;

			if (!string.IsNullOrEmpty(m_spoolServerName))
			{
				if (!m_clusterAllowed)
				{
					Sioux.Fatal("Your license does not allow the cluster mode! Watchdoc will only be able to control the physical node's printers. Please upgrade your license to a Watchdoc Cluster Server!!! ** WATCHDOC WILL REVERT TO THE NODE'S LOCAL PRINTERS **");
					m_spoolServerName = null;
					API.Spool32API.ClusterName = null;
				}
				else
				{
					if (Sioux.IsInfo) Sioux.Info("Connecting to remote print spooler on \\\\" + m_spoolServerName);
					API.Spool32API.ClusterName = "\\\\" + m_spoolServerName;
				}
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info("Using local print spooler");
				API.Spool32API.ClusterName = null;
			}

			if (Spool32API.IsServerFilePoolingEnabled())
			{
				if (IsFilePoolingAllowed)
				{
					Sioux.Warning("Server File Pooling seems to be enabled! It could lead to various printing problems. Set spool/win32/allow-file-pooling to false in case of problem!");
				}
				else
				{
					Sioux.Warning("Server File Pooling seems to be enabled! " + Oem.Watchdoc.Name + " will try to disable it");
					Spool32API.DisableServerFilePooling();
					Sioux.Fatal("SERVER FILE POOLING HAS BEEN DISABLED. YOU *MUST* RESTART 'SPOOLER' SERVICE !!!");
				}
			}

			if (Spool32API.HasSpoolerPriorityKey())
			{
				// important! this will prevent watchdoc from working properly! 
				// .. if the system is in a bad state, it will cause ERROR_INVALID_PARAM/EventID 10 to be fired when called with EVENT_CONFIG_REFRESH! 
				// .. if the system is in a good state, the WritePrinter will crawl to a stop after a few jobs queued! (the system concurrency limit will be reached and never released!)
				Sioux.Fatal("The Windows Print Spooler is misconfigured and WILL NOT work properly! You must *remove* the 'SpoolerPriority' value under 'HKLM/System\\CurrentControlSet\\Control\\Print', and restart the Print Spooler service. The presence of the 'SpoolerPriority' value (even if empty) will completely break the Spooler Event Notification subsytem, making it impossible to track with any accuracy the state of printing queues and jobs.");
			}

			if (IsSHDManagerEnabled)
			{
				SHDManager = new SHDManager();
				SHDManager.AddPath(API.Spool32API.GetPrinterSpoolPath(null));
				SHDManager.Start();
			}

			//Register the lists
			try
			{
				string fileName = PathEnv.ExpandPath(Config.GetString("general/lists-path", "%data%/lists.xml"));

				if (File.Exists(fileName)) ListManager.Load(fileName);
				else Sioux.Warning("Could not load color and black lists from '" + fileName + "'! Will revert to the default values. Please check the configuration");
			}
			catch (Exception x)
			{
				Sioux.Fatal("Could not load color and black lists! Will revert to the default values. Please check the configuration", x);
			}
		}

		public bool GetMetrics(out int deviceCount, out int jobCount, out long spoolDiskFree, out long spoolDiskTotal, out string spoolPath, out string errorMessage)
		{
			deviceCount = 0;
			jobCount = 0;
			spoolPath = null;
			spoolDiskFree = 0;
			spoolDiskTotal = 0;
			errorMessage = null;

			try
			{
				spoolPath = Spool32API.GetPrinterSpoolPath(null);
				Spool32API.GetDiskSpace(spoolPath, out spoolDiskFree, out spoolDiskTotal);

				foreach (PRINTER_DESC_2 pdesc in Spool32API.EnumPrinters(false))
				{
					if (!pdesc.PI2.pPrinterName.EndsWith(" Shadow", StringComparison.Ordinal))
					{
						++deviceCount;
					}
					jobCount += (int)pdesc.PI2.cJobs;
				}
				return true;
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				Sioux.Warning("Failed to enumerate printers: [" + x.GetType().Name + "] " + x.Message);
				errorMessage = x.Message;
				return false;
			}
		}

		public IHALDevice[] EnumDevices()
		{
			PRINTER_DESC_2[] pdescs = Spool32API.EnumPrinters(false);
			DRIVER_INFO_6[] drivers = Spool32API.EnumPrinterDrivers6("all");
			Dictionary<string, DRIVER_INFO_6> driversByName = new Dictionary<string, DRIVER_INFO_6>(StringComparer.Ordinal);
			for (int i = 0; i < drivers.Length; i++)
			{
				driversByName[drivers[i].pName] = drivers[i];
			}
			IHALDevice[] devices = new IHALDevice[pdescs.Length];
			for (int i = 0; i < pdescs.Length; i++)
			{
				Win32Printer printer = new Win32Printer(this, pdescs[i]);
				DRIVER_INFO_6 driver;
				if (printer.Driver != null && driversByName.TryGetValue(printer.Driver, out driver))
				{
					printer.SetPrinterDriver(ref driver);
				}
				devices[i] = printer;
			}
			return devices;
		}

		public IHALDevice GetDevice(string id)
		{
			if (id == "$DUMMY") return new Win32Printer(this, "DUMMY", true);
			if (id.StartsWith("$FAKE:", StringComparison.Ordinal))
			{
				return new Win32Printer(this, id, true);
			}
			else
			{
				return new Win32Printer(this, id, false);
			}
		}

		public IHALDevice CloneDevice(IHALDevice printer, string name, bool keepEmf)
		{
			Spool32API.ClonePrinter(printer.Id, name, true, keepEmf);
			IHALDevice newPrinter = GetDevice(name);
			if (newPrinter == null)
			{
				throw new InvalidOperationException("Could not find newly created printer '" + name + "'!");
			}
			return newPrinter;
		}

		public void ShareDevice(IHALDevice printer, string name)
		{
			Spool32API.SharePrinter(printer.Id, name);
		}

		public void DeleteDevice(string id)
		{
			Spool32API.PurgePrinter(id);
			Spool32API.DeletePrinter(id);
		}

		public void Shutdown()
		{
			if (IsSHDManagerEnabled)
			{
				if (SHDManager != null)
				{
					SHDManager.Stop();
					SHDManager.Dispose();
				}
			}
			Spool32API.ReleaseEnumPrintersBuffer();
			KillDispatchers();
			SaveNetMonProfiles();
		}

		internal static void SaveNetMonProfiles()
		{
			try
			{
				SnmpNetmonProfiles.SavePendingChanges();
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsDebug) Sioux.Warning("Failed to save the netmon-profiles.xml file: " + x.Message);
			}

		}

		/// <summary>
		/// Make sure that the local spooler is still responding to requests
		/// </summary>
		public bool Ping()
		{
			SaveNetMonProfiles();
			try
			{
				PRINTER_DESC_2[] pdescs = Spool32API.EnumPrinters(false);
				if (Sioux.IsDebug && IsDebugSpoolerEvents)
				{ // don't do this is normal mode: could slow down the pings a lot!
					Sioux.Debug($"Spooler ping successful: {pdescs.Length} printer(s) detected");
				}
				if (Config.GetBoolean("spool/win32/check-zombie-spools", true))
				{
					foreach (PRINTER_DESC_2 pdesc in pdescs)
					{
						if (pdesc != null && pdesc.PI2.cJobs != 0 && pdesc.PI2.pPrinterName.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase))
						{
							// other jobs than the shadow printer would only be generic "restart" jobs, ignore them
							JOB_DESC_2[] jdescs;
							IntPtr handle = IntPtr.Zero;
							try
							{
								handle = Spool32API.OpenPrinterHandle(pdesc.PI2.pPrinterName, IntPtr.Zero, Spool32API.PRINTER_ALL_ACCESS);
								jdescs = Spool32API.EnumJobs(handle, 0, (int)pdesc.PI2.cJobs);
								foreach (JOB_DESC_2 jdesc in jdescs)
								{
									if (Win32Job.MapStatus(jdesc.JI2.Status) == HALJobStatus.Printed)
									{
										if (Sioux.IsInfo) Sioux.Info($"Deleting 'zombie' printed Job[{jdesc.JI2.JobId}]\"{jdesc.JI2.pDocument}\" on '{pdesc.PI2.pPrinterName}'");
										Spool32API.SetJob(handle, jdesc.JI2.JobId, JOB_CONTROL.DELETE);
									}
								}
							}
							finally
							{
								if (handle != IntPtr.Zero)
								{
									Win32Printer.CloseHandle(handle);
								}
							}
						}
					}
				}
			}
			catch (OutOfMemoryException x)
			{
				Sioux.Fatal("ALERT! The system or the spooler ran out of memory !!!!", x);
				return false;
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				Sioux.Fatal("The Windows Spooler Service has failed to respond and may be crashed. You may have a problem with one of the drivers! YOU DO NOT NEED TO RESTART THE WATCHDOC SERVICE! It will reconnect to the spooler as soon as it is back online.", x);
				return false;
			}
			return true;
		}

		#endregion

		public string SpoolerDNS => SpoolServerDNS;

		public long SpoolerDiskFree
		{
			get
			{
				Spool32API.GetDiskSpace(Spool32API.GetPrinterSpoolPath(null), out long free, out long _);
				return free;
			}
		}

		public long SpoolerDiskTotal
		{
			get
			{
				Spool32API.GetDiskSpace(Spool32API.GetPrinterSpoolPath(null), out long _, out long total);
				return total;
			}
		}

		public PortInfo GetPortInfo(string port)
		{
			return GetPortInfosInternal(port);
		}

		/// <summary>For a specified port, get its catalog entry, ie: address, protocol, configuration...</summary>
		/// <param name="port"></param>
		/// <returns></returns>
		internal static PortInfo GetPortInfosInternal(string port)
		{
			if (string.IsNullOrEmpty(port)) return null;
			if (string.Equals(port, "NUL", StringComparison.OrdinalIgnoreCase) || string.Equals(port, "NUL:", StringComparison.OrdinalIgnoreCase))
			{ // used wenn an XPS printer does not have any driver...
				return null;
			}
			if (port == "DUMMY:")
			{ // used for dummy printers when the user does not care about where the print job is really routed to
				return null;
			}

			PortInfo info = Spool32API.GetWindowsPortInfos(port);
			if (info != null)
			{
				return info;
			}

			int pos;

			// watch out for port starting with the prefix "IP_", which happens quite often with standard port!
			if (port.StartsWith("IP_", StringComparison.Ordinal))
			{
				string ip = port.Substring(3);
				if (IPAddressHelpers.IsValidIP(ip) && ip != "0.0.0.0")
				{
					return new PortInfo() { PrinterIP = ip };
				}
			}

			if (IPAddressHelpers.IsValidIP(port) && port != "0.0.0.0")
			{ // the port is the IP
				return new PortInfo() { PrinterIP = port };
			}

			if ((pos = port.IndexOf("http://", StringComparison.OrdinalIgnoreCase)) >= 0
				|| (pos = port.IndexOf("ipp://", StringComparison.OrdinalIgnoreCase)) >= 0
				|| (pos = port.IndexOf("ipps://", StringComparison.OrdinalIgnoreCase)) >= 0
				|| (pos = port.IndexOf("https://", StringComparison.OrdinalIgnoreCase)) >= 0
			   )
			{
				int next = port.IndexOf('\\');
				if (next < 0) next = port.Length;
				var ippUriStr = port.Substring(pos, next - pos);

				string host = null;
				if (Uri.TryCreate(ippUriStr, UriKind.RelativeOrAbsolute, out Uri uri))
				{
					host = uri.Host;
				}

				return new PortInfo()
				{
					PrinterIP = host, 
					IppUri = ippUriStr, 
				};
			}

			// custom port, not implemented
			if (Sioux.IsDebug) Sioux.Debug("Port '" + port + "' not found or not supported!");

			return null;
		}

		#region Dispatchers...

		/// <summary>Get an existing AsyncEventDispatcher, or create a new one starting it if needed</summary>
		internal static Win32EventDispatcher GetDispatcher(string printerName)
		{
			string name = printerName.ToLowerInvariant();
			if (name.EndsWith(" shadow", StringComparison.Ordinal))
			{
				name = name.Substring(0, name.Length - 7);
			}
			int hash = name.GetHashCode();
			int index = (hash / 13) & (s_dispatchersCount - 1);

			Win32EventDispatcher dispatcher;
			lock (s_dispatchers)
			{
				dispatcher = s_dispatchers[index];
				if (dispatcher != null) return dispatcher;

				dispatcher = new Win32EventDispatcher("DISPATCH#" + index);
				s_dispatchers[index] = dispatcher;
			}
			try
			{
				dispatcher.Start();
			}
			catch (Exception x)
			{
				Sioux.Fatal("Failed to start new dispatcher " + dispatcher.Name + " for printer '" + name + "'", x);
				throw;
			}
			return dispatcher;
		}

		internal static void KillDispatchers()
		{
			if (s_dispatchers == null || s_dispatchers.Length == 0) return;
			if (Sioux.IsDebug) Sioux.Debug("Stopping WinSpool event dispatchers...");
			lock (s_dispatchers)
			{
				for (int i = 0; i < s_dispatchers.Length; i++)
				{
					Win32EventDispatcher dispatcher = s_dispatchers[i];
					if (dispatcher != null)
						dispatcher.Abort();
				}
				for (int i = 0; i < s_dispatchers.Length; i++)
				{
					Win32EventDispatcher dispatcher = s_dispatchers[i];
					if (dispatcher != null)
					{
						dispatcher.Join();
						dispatcher.Dispose();
					}
				}
				Array.Clear(s_dispatchers, 0, s_dispatchers.Length);
			}
			if (Sioux.IsVerbose) Sioux.Verbose("WinSpool event dispatchers stopped");
		}

		#endregion

		#region Helper Methods...

		/// <summary>Guess the Brand of a Printer based on its driver name</summary>
		public static string GuessPrinterBrand(string driver)
		{
			if (string.IsNullOrEmpty(driver)) return "generic";

			if (!s_cacheBrands.TryGetValue(driver, out var brand))
			{
				brand = GuessPrinterBrandCore(driver);
				s_cacheBrands[driver] = brand;
			}

			return brand;
		}

		private static string GuessPrinterBrandCore(string driver)
		{
			driver = driver.ToLowerInvariant();
			if (driver.StartsWith("ricoh", StringComparison.Ordinal)) return "ricoh";
			if (driver.StartsWith("hp ", StringComparison.Ordinal)) return "hp";
			if (driver.StartsWith("xerox", StringComparison.Ordinal)) return "xerox";
			if (driver.StartsWith("lexmark", StringComparison.Ordinal)) return "lexmark";
			if (driver.StartsWith("kyocera", StringComparison.Ordinal)) return "kyocera";
			if (driver.StartsWith("oce ", StringComparison.Ordinal)) return "oce";
			if (driver.StartsWith("generic ", StringComparison.Ordinal)) return "oce"; // special case for Generic /Oce PostScript
			if (driver.StartsWith("epson", StringComparison.Ordinal)) return "epson";
			if (driver.StartsWith("konica minolta", StringComparison.Ordinal)) return "km";
			if (driver.StartsWith("canon", StringComparison.Ordinal)) return "canon";
			if (driver.IndexOf("minolta", StringComparison.Ordinal) >= 0) return "minolta";
			if (driver.StartsWith("toshiba", StringComparison.Ordinal)) return "toshiba";
			if (driver.StartsWith("oki ", StringComparison.Ordinal)) return "oki";
			if (driver.StartsWith("brother", StringComparison.Ordinal)) return "brother";
			if (driver.IndexOf("adobepsbrthr", StringComparison.Ordinal) >= 0) return "brother";
			if (driver.StartsWith("samsung", StringComparison.Ordinal)) return "samsung";
			if (driver.StartsWith("sharp ", StringComparison.Ordinal)) return "sharp";
			if (driver.StartsWith("dell ", StringComparison.Ordinal)) return "dell";
			if (driver.IndexOf("nrg ", StringComparison.Ordinal) == 0) return "ricoh"; // nrg pcl -> ricoh
			if (driver.StartsWith("ibm ", StringComparison.Ordinal)) return "ibm";
			if (driver.IndexOf("kodak", StringComparison.Ordinal) >= 0) return "kodak";
			if (driver.IndexOf("nexpress", StringComparison.Ordinal) >= 0) return "kodak";
			if (driver.IndexOf("microsoft ", StringComparison.Ordinal) >= 0) return "microsoft";
			if (driver.IndexOf("sagem ", StringComparison.Ordinal) >= 0) return "sagem";
			if (driver.IndexOf("adobe ", StringComparison.Ordinal) >= 0) return "adobe";
			if (driver.IndexOf("activetouch ", StringComparison.Ordinal) >= 0) return "webex";
			if (driver.IndexOf("hewlett", StringComparison.Ordinal) >= 0) return "hp";
			if (driver.StartsWith("pantum ", StringComparison.Ordinal)) return "pantum";
			if (driver.StartsWith("acme ", StringComparison.Ordinal)) return "acme";

			// special cases for OEM names (konica minolta) replaced
			if (driver.IndexOf("magicolor", StringComparison.Ordinal) >= 0) return "minolta";
			if (driver.IndexOf("colorpass", StringComparison.Ordinal) >= 0) return "canon";
			if (driver.IndexOf("infoprint", StringComparison.Ordinal) >= 0) return "ibm";
			if (driver.IndexOf("varioprint", StringComparison.Ordinal) >= 0) return "oce";
			if (driver.IndexOf("variostream", StringComparison.Ordinal) >= 0) return "oce";
			if (driver.IndexOf("e-studio", StringComparison.Ordinal) >= 0) return "toshiba";
			if (driver.IndexOf("kyoeasyprint", StringComparison.Ordinal) >= 0) return "kyocera";
			if (driver.IndexOf("splash ", StringComparison.Ordinal) >= 0) return "xerox";

			// Universal Print
			if (driver.StartsWith("pcl6 driver for universal print", StringComparison.Ordinal)) return "ricoh"; // PCL6 (v3)
			if (driver.StartsWith("kx driver for universal printing", StringComparison.Ordinal)) return "kyocera"; // PCL6 (v4)

			return "generic";
		}

		public static bool? GetAutoPropertyValue(string value, bool? missing)
		{
			if (string.IsNullOrEmpty(value) || "auto".Equals(value, StringComparison.OrdinalIgnoreCase)) return missing;
			if ("keep".Equals(value, StringComparison.OrdinalIgnoreCase)) return null;
			return value.ToBoolean();
		}



		[Obsolete("Use DefaultEmfDesiredMode() instead")]
		public static bool IsEMFByDefault => DefaultEmfDesiredMode() == true;

		/// <summary>By default, tells whether EMF mode is forced, prohibited, or default (keep)</summary>
		public static bool? DefaultEmfDesiredMode()
		{
			return GetAutoPropertyValue(Config.GetString("spool/win32/allow-emf"), null);
		}

		/// <summary>CSR (Client-Side-Rendering) is supported out-of-the-box on Windows Vista and above (Major version >= 6)</summary>
		internal static readonly bool IsCSRSupported = HardwareInfo.IsWin32 && Environment.OSVersion.Version.Major >= 6;

		[Obsolete("Use DefaultEmfDesiredMode() instead")]
		public static bool IsCSREnabledByDefault => DefaultCsrDesiredMode() != false;

		/// <summary>By default, tells whether CSR mode is forced, prohibited, or default (keep)</summary>
		public static bool? DefaultCsrDesiredMode()
		{
			return GetAutoPropertyValue(Config.GetString("spool/win32/allow-csr"), null);
		}

		/// <summary>Indicates if Server-side File Pooling can be left enabled, or not</summary>
		public static bool IsFilePoolingAllowed => Config.GetBoolean("spool/win32/allow-file-pooling", false);

		public static bool IsSHDManagerEnabled => Config.GetBoolean("spool/win32/use-shd-manager", false);

		public static string SpoolServerName => Config.GetString("spool/spool-server");

		public static string SpoolServerDNS => Config.GetString("spool/spool-server-dns", "spool/spool-server", HardwareInfo.MachineName);

		public static bool IsForcePrinterSpoolDirectory => Config.GetBoolean("spool/win32/force-printer-spool", false);

		#endregion
	}

	internal sealed class Win32EventDispatcher : Renvolia.Threading.Scheduling.AsyncEventDispatcher<Win32Printer, System.EventArgs>
	{
		public Win32EventDispatcher(string name) : base(name)
		{ }

		protected override void Dispatch(Win32Printer sender, System.EventArgs eventArgs, object state)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(sender, nameof(sender));
			Renvolia.Diagnostics.Contracts.Contract.NotNull(eventArgs, nameof(eventArgs));

			if (!sender.IsRunning) return;

			if (eventArgs is JobEventArgs jobArgs)
			{
				if (jobArgs.Property == "Status")
					sender.JobStatusChanged?.Invoke(sender, jobArgs);
				else
					sender.JobPropertyChanged?.Invoke(sender, jobArgs);
			}
			else if (eventArgs is PrinterEventArgs printerArgs)
			{
				sender.PrinterStatusChanged?.Invoke(sender, printerArgs);
			}
			else if (eventArgs is PrinterSuppliesEventArgs suppliesArgs)
			{
				sender.PrinterSuppliesChanged?.Invoke(sender, suppliesArgs);
			}
			else if (eventArgs is PrinterConfigurationEventArgs configArgs)
			{
				sender.PrinterConfigurationChanged?.Invoke(sender, configArgs);
			}
			else
			{
				throw new ArgumentException("Unsupported EventArgs type '" + eventArgs.GetType().FullName, nameof(eventArgs));
			}
		}

	}
}
