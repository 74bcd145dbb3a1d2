/*
 * Collects facts about the host machine, the runtime and the current process in one static class,
 * and caches most answers in static fields after the first lookup. The static constructor runs the
 * runtime and platform probes once and turns their results into read-only flags. The Windows-only
 * lookups (registry, environment variables, kernel32 calls) consult those flags through IsWin32
 * and return defaults or null elsewhere. GetPlatformType must run before GetOsPlatform can answer,
 * because it also fills the OS description string. GetProcessorNameString falls back on
 * GetProcessorIdentifier when the registry has no usable CPU name. No locks guard the caches, so
 * concurrent first calls may each compute and store the same value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Renvolia.IO.Hashing;
using Renvolia.Networking;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Win32;

namespace Renvolia.Diagnostics
{
	public static class HardwareInfo
	{

		#region Platform ...

		/// <summary>
		/// Runtime families reported by GetRuntimeCliType; no code path selects NetCore, and only
		/// MsNet and Mono set a flag in the static constructor.
		/// </summary>
		public enum RuntimeCliType
		{
			Unknown = 0,
			MsNet = 1,
			NetCore = 2,
			Mono = 3,
			DotGnu = 4,
		}

		/// <summary>
		/// Unknown doubles as the not-yet-probed marker, and stays the value when a Unix uname
		/// output matches none of the known prefixes.
		/// </summary>
		public enum PlatformType
		{
			Unknown = 0,
			Win32 = 1,
			Linux = 2,
			BSD = 3,
			OSX = 4,
		}

		/// <summary>
		/// Unknown here means not yet probed; the getters cache their answer in these two fields.
		/// </summary>
		private static RuntimeCliType s_runtimeCli = RuntimeCliType.Unknown;
		private static PlatformType s_platformType = PlatformType.Unknown;
		/// <summary>
		/// OS description text (uname output or Windows product name), written only by
		/// GetPlatformType and read by GetOsPlatform.
		/// </summary>
		private static string s_architecture;

		/// <summary>
		/// Assigned only in the static constructor; if a step there throws, the flags after it keep
		/// false.
		/// </summary>
		private static readonly bool s_is64Process;
		private static readonly bool s_is64System;
		private static readonly bool s_isMsNet;
		private static readonly bool s_isMono;
		private static readonly bool s_isWin32;
		private static readonly bool s_isLinux;
		private static readonly bool s_isBSD;
		private static readonly bool s_isOSX;
		private static string s_processorString;
		/// <summary>
		/// Zero means GetWorkstationUniqueId has not computed it yet.
		/// </summary>
		private static long s_workstationUniqueId;
		private static string s_machineFqdns;
		private static string s_machineDescription;
		/// <summary>
		/// Zero means not yet read; ForceCpuCount can replace it with any positive value.
		/// </summary>
		private static int s_cpuCount;
		private static string s_processorArchitecture;
		private static string s_processorIdentifier;
		private static Process s_currentProcess;
		private static bool s_computerShutdownStarted;
		/// <summary>
		/// These match values Windows stores in PROCESSOR_ARCHITECTURE; x86 is also the fallback
		/// for every unknown or non-Windows case.
		/// </summary>
		public const string CpuArchitectureX86 = "x86";
		public const string CpuArchitectureX64 = "AMD64";

		/// <summary>
		/// Snapshot of GlobalMemoryStatusEx in bytes, except MemoryLoad, which is the percentage of
		/// physical memory in use.
		/// </summary>
		public class MemoryReport
		{
			public long MemoryLoad;
			public long TotalPhys;
			public long AvailPhys;
			public long TotalVirtual;
			public long AvailVirtual;
		}

		static HardwareInfo()
		{
			MachineName = System.Environment.MachineName;

			// TickCount is milliseconds since system start as a signed int; the uint cast keeps a
			// value that has wrapped negative usable, e.g. -1 becomes 4294967295 ms, about 49.7
			// days.
			s_systemBootTime = DateTime.Now.Subtract(TimeSpan.FromMilliseconds((uint) Environment.TickCount));

			try
			{
				// DotGnu sets no flag here, so both IsMsNet and IsMono read false for it.
				switch (HardwareInfo.GetRuntimeCliType())
				{
					//note: we don't support DotNET's CoreCLR yet!

					case RuntimeCliType.MsNet:
						s_isMsNet = true;
						break;

					case RuntimeCliType.Mono:
						s_isMono = true;
						break;
				}

				// An Unknown platform sets no flag, so every platform property reads false.
				switch (HardwareInfo.GetPlatformType())
				{
					case PlatformType.Win32:
						s_isWin32 = true;
						break;

					case PlatformType.Linux:
						s_isLinux = true;
						break;

					case PlatformType.BSD:
						s_isBSD = true;
						break;

					case PlatformType.OSX:
						s_isOSX = true;
						break;
				}

				s_is64Process = Environment.Is64BitProcess;
				s_is64System = Environment.Is64BitOperatingSystem;

				// Called only to fill s_processorString early; it depends on IsWin32, so it must
				// run after the platform switch above.
				HardwareInfo.GetProcessorNameString();

				//note: avoid calling anything that could cause Tracing, as it will bootstrap too early for IPerformanceCounterSink !
				s_currentProcess = HardwareInfo.CurrentProcess;
			}
			catch { }
		}

		/// <summary>
		/// Bitness of this process; it is false for a 32-bit process even on a 64-bit OS, which
		/// OsSupports64Bits reports separately.
		/// </summary>
		public static bool Is64
		{
			get { return s_is64Process; }
		}

		public static bool Is32
		{
			get { return !s_is64Process; }
		}

		public static bool OsSupports64Bits
		{
			get { return s_is64System; }
		}

		public static bool IsMono
		{
			get { return s_isMono; }
		}

		public static bool IsMsNet
		{
			get { return s_isMsNet; }
		}

		public static bool IsWin32
		{
			get { return s_isWin32; }
		}

		public static bool IsLinux
		{
			get { return s_isLinux; }
		}

		public static bool IsBSD
		{
			get { return s_isBSD; }
		}

		public static bool IsOSX
		{
			get { return s_isOSX; }
		}

		/// <summary>
		/// Cached after the first success; if Process.GetCurrentProcess throws, null is returned
		/// and the next read tries again.
		/// </summary>
		public static Process CurrentProcess
		{
			get
			{
				if (s_currentProcess != null) return s_currentProcess;

				try
				{
					return s_currentProcess = Process.GetCurrentProcess();
				}
				catch { return null; }
			}
		}

		/// <summary>
		/// -1 when no Process object could be obtained.
		/// </summary>
		public static int CurrentProcessId
		{
			get
			{
				var proc = CurrentProcess;
				return proc != null ? proc.Id : -1;
			}
		}

		/// <summary>
		/// Without a Process object, falls back to the file name of the assembly that contains this
		/// class, which need not be the entry executable.
		/// </summary>
		public static String CurrentProcessName
		{
			get
			{
				var proc = CurrentProcess;
				if (proc == null)
				{
					return Path.GetFileName(Assembly.GetExecutingAssembly().Location);
				}

				return proc.ProcessName;
			}
		}

		/// <summary>
		/// Identifies the runtime by the class name of the Type object itself; any unrecognized
		/// name is treated as MsNet and cached.
		/// </summary>
		public static RuntimeCliType GetRuntimeCliType()
		{
			if (s_runtimeCli != RuntimeCliType.Unknown) return s_runtimeCli;

			switch (typeof(object).GetType().FullName)
			{
				case "System.RuntimeType":
				{
					s_runtimeCli = RuntimeCliType.MsNet;
					break;
				}
				case "System.MonoType":
				{
					s_runtimeCli = RuntimeCliType.Mono;
					break;
				}
				case "System.Reflection.ClrType":
				{
					s_runtimeCli = RuntimeCliType.DotGnu;
					break;
				}
				default:
					s_runtimeCli = RuntimeCliType.MsNet;
					break;
			}
			return s_runtimeCli;
		}

		public static Version GetRuntimeCliVersion()
		{
			return Environment.Version;
		}

		public static string GetOsPlatform()
		{
			if (s_architecture == null)
			{
				HardwareInfo.GetPlatformType();
			}
			return s_architecture;
		}

		/// <summary>
		/// On Unix-like systems the type comes from uname -sr; on everything else it is Win32, and
		/// the product name from the registry, or a name mapped from Environment.OSVersion, goes
		/// into s_architecture.
		/// </summary>
		public static PlatformType GetPlatformType()
		{
			if (s_platformType != PlatformType.Unknown) return s_platformType;

			if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
			{ // Define platform type based on uname -sr result
				// Newlines are removed so the output can be matched by prefix; e.g. output
				// starting with 'Darwin' maps to OSX and output starting with 'Linux' maps to
				// Linux.
				string uname = KTL32.ShellExecute("uname", "-sr").Replace(Environment.NewLine, "");
				s_architecture = uname;
				if (uname.StartsWith("Linux"))
				{
					s_platformType = PlatformType.Linux;
				}
				else
				{
					if (uname.StartsWith("FreeBSD") || uname.StartsWith("NetBSD") || uname.StartsWith("OpenBSD"))
					{
						s_platformType = PlatformType.BSD;
					}
					else
					{
						if (uname.StartsWith("Darwin"))
						{
							s_platformType = PlatformType.OSX;
						}
					}
				}
			}
			else
			{

				// Set before the registry probe so the type is known even if every lookup below
				// fails.
				s_platformType = PlatformType.Win32;
				string osVersion = null;

				try
				{

					// On Windows get Product name from registry
					var osProductName = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null) as string;

					if (osProductName != null)
					{
						// Strips the '(R) ' marker from the product name.
						osProductName = osProductName.Replace("(R) ", ""); // Replace char for futur use

						// On Windows get Service Packs name from registry
						var osProductCSDVersion = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CSDVersion", null) as string;

						// A non-empty service-pack string is appended in parentheses after the
						// product name.
						if (!String.IsNullOrEmpty(osProductCSDVersion))
						{ // if Service Packs version isn't empty return data with Product&&Service Packs
							osVersion = osProductName + " (" + osProductCSDVersion + ")";
						}
						else
						{ // Otherwise return data with Product only
							osVersion = osProductName;
						}
					}
				}
				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
				}

				// Reached when the registry had no ProductName or could not be read.
				if (String.IsNullOrEmpty(osVersion))
				{
					// Define Windows Platform by version
					osVersion = Environment.OSVersion.ToString();
					// Exact matches only: a version string that differs in any digit goes to the
					// default branch, which only drops the leading 'Microsoft '.
					switch (osVersion)
					{
						case "Microsoft Windows NT 5.0.2195.0":
							{
								osVersion = "Windows 2000 Server";
								break;
							}
						case "Microsoft Windows NT 5.1.2600.0":
							{
								osVersion = "Windows XP";
								break;
							}
						case "Microsoft Windows NT 5.2.3790.0":
							{
								osVersion = "Windows Server 2003";
								break;
							}
						case "Microsoft Windows NT 6.0.6000.0":
							{
								osVersion = "Windows Server 2008 (RTM)";
								break;
							}
						case "Microsoft Windows NT 6.0.6001.0":
							{
								osVersion = "Windows Server 2008 (SP1)";
								break;
							}
						case "Microsoft Windows NT 6.0.6002.0":
							{
								osVersion = "Windows Server 2008 (SP2)";
								break;
							}
						case "Microsoft Windows NT 6.1.7600.0":
							{
								osVersion = "Windows Server 2008 R2";
								break;
							}
						case "Microsoft Windows NT 6.1.7601.0":
							{
								osVersion = "Windows Server 2008 R2 (SP1)";
								break;
							}
						case "Microsoft Windows NT 6.1.7602.0":
							{
								osVersion = "Windows Server 2008 R2 (SP2)";
								break;
							}
						default:
							{
								osVersion = osVersion.Replace("Microsoft ", "");
								break;
							}
					}
				}
				// E.g. 'Windows 7 Professional (Service Pack 1)' becomes 'Windows 7 Professional
				// (SP1)'.
				s_architecture = osVersion.Replace("Service Pack ", "SP");
			}
			return s_platformType;
		}

		/// <summary>
		/// Reads Environment.ProcessorCount once unless ForceCpuCount has already stored a value.
		/// </summary>
		public static int GetCpuCount()
		{
			if (s_cpuCount > 0) return s_cpuCount;

			s_cpuCount = Environment.ProcessorCount;
			return s_cpuCount;
		}

		/// <summary>
		/// Zero and negatives are rejected because zero is the not-yet-read marker; a forced value
		/// replaces Environment.ProcessorCount from then on.
		/// </summary>
		public static void ForceCpuCount(int count)
		{
			if (count <= 0) throw new ArgumentOutOfRangeException("count", count, "Number of CPU must be 1 or more");
			s_cpuCount = count;
		}

		/// <summary>
		/// Windows only: reads PROCESSOR_ARCHITECTURE, defaulting to x86 when it is missing, empty
		/// or unreadable; on other platforms x86 is returned without being cached.
		/// </summary>
		public static string GetProcessorArchitecture()
		{
			if (s_processorArchitecture != null) return s_processorArchitecture;

			if (IsWin32)
			{
				try
				{
					string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
					if (arch == null || arch.Length == 0) arch = CpuArchitectureX86;
					s_processorArchitecture = arch;
				}
				catch (Exception)
				{
					s_processorArchitecture = CpuArchitectureX86;
				}
				return s_processorArchitecture;
			}
			return CpuArchitectureX86;
		}

		/// <summary>
		/// Tries the registry CPU name first, then decodes PROCESSOR_IDENTIFIER into a model name,
		/// and finally returns the raw identifier; whichever answer is reached is cached. Off
		/// Windows the result is whatever GetProcessorIdentifier returns, which there is 'Unknown'.
		/// </summary>
		public static string GetProcessorNameString()
		{
			if (s_processorString != null) return s_processorString;

			if (IsWin32)
			{
				string cpuName = null;
				try
				{
					using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0"))
					{
						//get processor name:
						cpuName = key.GetValue("ProcessorNameString", null) as string;

						//try to get processor speed, and add it to processor name
						object cpuMhz = key.GetValue("~MHz", 0);
						// A missing ~MHz value reads as 0; a value of another type makes the cast
						// throw, and the catch below then sends control to the identifier
						// fallback.
						int freq = cpuMhz == null ? 0 : (int)cpuMhz;

						if (!String.IsNullOrEmpty(cpuName))
						{
							// Double spaces are collapsed and the frequency is appended only when
							// the name lacks 'GHz', e.g. a name without it and 1200 gives '...
							// (1200 Mhz)'.
							s_processorString = cpuName.Replace("  ", " ").Trim() + ((freq > 0 && !cpuName.Contains("GHz")) ? " (" + freq.ToString() + " Mhz)" : "");
							return s_processorString;
						}

					}
				}
				catch (ThreadAbortException) { throw; }
				catch { }

				// The processor was not stored in the registry so now we try to guess what processor this is...

				string pid = GetProcessorIdentifier();

				// The general processor type we are looking at is going to start with this string so just check if it Contains it
				if (pid.StartsWith("x86 Family "))
				{
					// Split out the pieces of the identifier
					var pidInfo = pid.Trim().Split(new char[] { ' ' });

					// pidInfo[2] = Family
					// pidInfo[4] = Model
					int family = StringConverters.ToInt32(pidInfo[2], 0);
					// For 'x86 Family 6 Model 15 Stepping 11, GenuineIntel' the space split gives
					// family '6' at index 2 and model '15' at index 4, which the Intel branch maps
					// to 'Intel(R) Core 2 Quad (Kentsfield)'. Identifiers not starting with 'x86
					// Family ' skip all decoding.
					int model = StringConverters.ToInt32(pidInfo[4], 0);

					// The vendor comes from the end of the identifier; a family with no case here
					// leaves cpuName null, so the raw identifier is used.
					if (pid.EndsWith("AuthenticAMD"))
					{
						switch (family)
						{
							case 5:
								{
									// K6, K5 or K6-*
									if (model < 8)
									{
										cpuName = "K6";
									}
									else
									{
										if (model == 8)
										{
											cpuName = "K6-2";
										}
										else
										{
											if (model == 9)
											{
												cpuName = "K6-3";
											}
											else
											{
												cpuName = "K5 or K6";
											}
										}
									}
									break;
								}
							case 6:
								{
									switch (model)
									{
										case 0:
										case 1:
										case 2:
											cpuName = "Athlon";
											break;

										case 3:
											cpuName = "Duron";
											break;

										case 4:
											cpuName = "Athlon (Thunderbird)";
											break;

										case 6:
											cpuName = "Athlon (Palomino)";
											break;

										case 7:
											cpuName = "Duron (Morgan)";
											break;

										case 8:
											cpuName = "Athlon/Sempron (Thoroughbred)";
											break;

										case 10:
											cpuName = "Athlon (Barton)";
											break;

										default:
											cpuName = "K7 (Athlon)";
											break;
									}
									break;
								}
							case 15:
								{
									switch (model)
									{
										case 4:
										case 12:
											{
												cpuName = "Athlon 64";
												break;
											}
										case 5:
											{
												cpuName = "Opteron";
												break;
											}
										default:
											cpuName = "Unknown K7 (Athlon)";
											break;
									}
									break;
								}
						}
						// The vendor prefix is added only when a family case produced a name.
						if (cpuName != null)
						{
							cpuName = "AMD " + cpuName;
						}
					}
					else if (pid.EndsWith("GenuineIntel"))
					{
						switch (family)
						{
							case 4:
								cpuName = "486";
								break;

							case 5:
								cpuName = "Pentium";
								break;

							case 6:
								{
									switch (model)
									{
										case 0:
										case 1:
										case 4:
											cpuName = "Pentium Pro";
											break;

										case 3:
											cpuName = "Pentium II (Klamath)";
											break;

										case 5:
											cpuName = "Pentium II/Celeron (Deschutes)";
											break;

										case 6:
											cpuName = "Celeron (Mendocino)";
											break;

										case 7:
											cpuName = "Pentium III/Pentium III Xeon (Katmai)";
											break;

										case 8:
											cpuName = "Pentium III/Celeron (Coppermine)";
											break;

										case 9:
											cpuName = "Penitum M (Banias)";
											break;

										case 10:
											cpuName = "Pentium III Xeon (Cascades)";
											break;

										case 11:
											cpuName = "Pentium III (Tualatin)";
											break;

										case 13:
											cpuName = "Celeron M";
											break;

										case 15:
											cpuName = "Core 2 Quad (Kentsfield)";
											break;

										case 23:
											cpuName = "Core 2 Quad (Yorkfield)";
											break;

										case 26:
											cpuName = "Core i7";
											break;

										default:
											cpuName = "Pentium/6x86";
											break;
									}
									break;
								}

							case 7:
								cpuName = "Itanium (IA-64)";
								break;

							case 15:
								{
									if (model == 2)
									{
										cpuName = "Celeron/Pentium 4/P4-M";
									}
									else
									{
										cpuName = "Pentium 4";
									}
									break;
								}
						}
						if (cpuName != null)
						{
							cpuName = "Intel(R) " + cpuName;
						}
					}
					else if (pid.EndsWith("CentaurHauls"))
					{
						switch (family)
						{
							case 4:
								cpuName = "486 compatible";
								break;

							case 5:
								cpuName = "WinChip";
								break;

							case 6:
								{
									switch (model)
									{
										case 6:
											cpuName = "C3 (Samuel)";
											break;

										case 7:
											cpuName = "C3-2 (Ezra)";
											break;

										case 8:
											cpuName = "C3 (Ezra-T)";
											break;

										case 9:
											cpuName = "C3 (Nehemiah)";
											break;

										default:
											cpuName = "C3 (Unknown)";
											break;
									}

									// The VIA prefix is added only inside family 6; family 4 and 5
									// names stay unprefixed.
									if (cpuName != null)
									{
										cpuName = "VIA " + cpuName;
									}
									break;
								}
						}
					}
					else if (pid.EndsWith("Geode by NSC"))
					{
						cpuName = "NSC Geode";
					}
				}

				// A null cpuName means decoding found nothing, so the identifier text is cached
				// instead.
				s_processorString = cpuName != null ? cpuName.Trim() : pid;
				return s_processorString;
			}
			// Off Windows this caches the identifier, which is 'Unknown' there.
			s_processorString = GetProcessorIdentifier();
			return s_processorString;
		}

		/// <summary>
		/// Windows only: reads PROCESSOR_IDENTIFIER, collapsing double spaces and trimming. A
		/// missing or empty variable returns 'Unknown' without caching it; off Windows 'Unknown' is
		/// returned on every call.
		/// </summary>
		public static string GetProcessorIdentifier()
		{
			if (s_processorIdentifier != null) return s_processorIdentifier;

			if (IsWin32)
			{
				try
				{
					string parameters = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
					if (parameters == null || parameters.Length == 0) return "Unknown";
					s_processorIdentifier = parameters.Replace("  ", " ").Trim();
				}
				catch (Exception)
				{
					s_processorIdentifier = "Unknown";
				}
				return s_processorIdentifier;
			}
			return "Unknown";
		}

		/// <summary>
		/// Returns product id, registered owner and organisation in that order; the last two may be
		/// null. The result is null off Windows, when the key cannot be read or when there is no
		/// ProductId.
		/// </summary>
		public static string[] GetOsSerialInfo()
		{
			// This only works for Win32 based OSs
			if (IsWin32)
			{

				try
				{
					using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
					{
						// Get the ProductId, along with the registered owner and organization
						string productId = key.GetValue("ProductId", null) as string;
						if (productId == null) return null;

						string productOwner = key.GetValue("RegisteredOwner", null) as string;
						string productOrganisation = key.GetValue("RegisteredOrganization", null) as string;
						return new[] { productId, productOwner, productOrganisation };
					}
				}
				catch
				{
					return null;
				}

			}

			return null;
		}

		/// <summary>
		/// Hashes machine name, OS version text and, on Windows, the three serial fields into one
		/// cached number.
		/// </summary>
		public static long GetWorkstationUniqueId()
		{
			if (s_workstationUniqueId != 0) return s_workstationUniqueId;

			string data = Environment.MachineName + Environment.OSVersion.ToString();

			if (IsWin32)
			{
				var osInfo = HardwareInfo.GetOsSerialInfo();
				if (osInfo != null && osInfo.Length >= 3)
				{
					data += osInfo[0] + osInfo[1] + osInfo[2];
				}
			}

			// Null serial entries add nothing to the string; a hash result of 0 looks uncached and
			// is recomputed on each call.
			s_workstationUniqueId = Fnv1Hash32.FromString(data, true, null);
			return s_workstationUniqueId;
		}

		public static string MachineName { get; }

		/// <summary>
		/// Windows only: the lanmanserver 'srvcomment' value. A null value or a failed read is not
		/// cached, so the registry is read again on the next access.
		/// </summary>
		public static string MachineDescription
		{
			get
			{
				if (s_machineDescription != null) return s_machineDescription;

				if (IsWin32)
				{
					try
					{
						using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\lanmanserver\parameters"))
						{
							var name = key.GetValue("srvcomment", null) as string;
							s_machineDescription = name;
							return name;
						}
					}
					catch
					{ }

					return null;
				}
				else
				{
					s_machineDescription = null;
					return null;
				}
			}
		}

		#endregion

		#region System Actions...

		/// <summary>
		/// Fixed in the static constructor; uptime is then measured against it with the wall clock,
		/// so a change to the local clock changes the reported uptime.
		/// </summary>
		private static readonly DateTime s_systemBootTime;

		public static TimeSpan GetSystemUptime()
		{
			// TickCount == number of milliseconds from system start
			// (we don't want to use Environment.TickCount64, as the DLL might not be present on older platforms !)
			return DateTime.Now.Subtract(s_systemBootTime);
		}

		/// <summary>
		/// Plain flag for other code to set and read; nothing in this class acts on it.
		/// </summary>
		public static bool ComputerShutdownStarted
		{
			get { return s_computerShutdownStarted; }
			set { s_computerShutdownStarted = value; }
		}

		#endregion

		#region Memory...

		/// <summary>
		/// Returns null when the kernel32 call fails; the unsigned native sizes are cast to long.
		/// </summary>
		public static MemoryReport GetMemoryReport()
		{
			var status = new SafeNativeMethods.MEMORYSTATUSEX();
			if (SafeNativeMethods.GlobalMemoryStatusEx(status))
			{
				return new MemoryReport()
				{
					MemoryLoad = status.memoryLoad,
					TotalPhys = (long) status.totalPhys,
					AvailPhys = (long) status.availPhys,
					TotalVirtual = (long) status.totalVirtual,
					AvailVirtual = (long) status.availVirtual
				};
			}
			return null;
		}

		/// <summary>
		/// -1 signals that the call failed.
		/// </summary>
		public static long GetAvailableMemory()
		{
			var status = new SafeNativeMethods.MEMORYSTATUSEX();
			if (SafeNativeMethods.GlobalMemoryStatusEx(status))
				return (long)status.availPhys;

			return -1;
		}

		public static long GetTotalMemory()
		{
			var status = new SafeNativeMethods.MEMORYSTATUSEX();
			if (SafeNativeMethods.GlobalMemoryStatusEx(status))
				return (long)status.totalPhys;

			return -1;
		}

		#endregion

		#region Computer Name...

		/// <summary>
		/// Requests one name format into a 1024-character buffer; the call's result flag is not
		/// checked, so on failure whatever the builder holds is returned.
		/// </summary>
		private static string GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT field)
		{
			// <CAUTION>! Seems to be buggy if we specify a size smaller than 256 !!

			var s = new StringBuilder(SafeNativeMethods.MAX_COMPUTERNAME_LENGTH);
			uint l = SafeNativeMethods.MAX_COMPUTERNAME_LENGTH;

			SafeNativeMethods.GetComputerNameEx(field, s, ref l);

			return s.ToString();
		}

		public static string GetComputerNameDnsHostname()
		{
			return GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNameDnsHostname);
		}

		/// <summary>
		/// The only name format that is cached.
		/// </summary>
		public static string GetComputerNameDnsFullyQualified()
		{
			if (s_machineFqdns == null)
			{
				s_machineFqdns = GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified);
			}
			return s_machineFqdns;
		}

		public static string GetComputerNameDnsDomain()
		{
			return GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNameDnsDomain);
		}

		public static string GetComputerNameNetBIOS()
		{
			return GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNameNetBIOS);
		}

		public static string GetComputerNamePhysicalNetBIOS()
		{
			// return the REAL machine name, whereas Environment.MachineName will return the name of the cluster node

			return GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNamePhysicalNetBIOS);
		}

		public static string GetComputerNamePhysicalDnsHostname()
		{
			// return the REAL machine name, whereas Dns.GetHostName() will return the name of the cluster node

			return GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname);
		}

		public static string GetComputerNamePhysicalDnsDomain()
		{
			// return the REAL machine domain, whereas IPGlobalProperties.DomainName will return the domain of the cluster node

			return GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsDomain);
		}

		public static string GetComputerNamePhysicalDnsFullyQualified()
		{
			return GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsFullyQualified);
		}

		/// <summary>
		/// True when the physical FQDN is known and differs, ignoring case, from the FQDN of the
		/// current name, e.g. physical 'node1.corp.local' against 'cluster.corp.local'; an empty
		/// physical name gives false.
		/// </summary>
		public static bool IsRunningOnACluster
		{
			get
			{
				var hostnameReal = GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsFullyQualified);
				if (string.IsNullOrEmpty(hostnameReal)) return false;
				var hostnameFake = GetComputerNameEx(SafeNativeMethods.COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified);
				return !string.Equals(hostnameFake, hostnameReal, StringComparison.OrdinalIgnoreCase);
			}
		}

		#endregion

		#region Hardware...

		/// <summary>
		/// null off Windows.
		/// </summary>
		public static HardDiskInfo[] EnumHardDisks()
		{
			if (HardwareInfo.IsWin32)
			{
				return KTL32.EnumHardDisksWin32();
			}
			return null;
		}

		public static NetworkAdapterInfo[] EnumNetworkAdapters()
		{
			return Networking.NetworkAPI.ListAdapters();
		}

		#endregion

		/// <summary>
		/// SuppressUnmanagedCodeSecurity skips the code-access security stack walk on each call
		/// into these kernel32 imports.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		internal static class SafeNativeMethods
		{
			internal const int MAX_COMPUTERNAME_LENGTH = 1024;

			[DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
			internal static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

			[DllImport("kernel32.dll", EntryPoint = "GetComputerNameEx", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
			internal static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, [Out] StringBuilder lpBuffer, ref uint lpnSize);

			/// <summary>
			/// Values are passed to GetComputerNameEx as integers, so the member order must stay
			/// aligned with the native COMPUTER_NAME_FORMAT enumeration.
			/// </summary>
			internal enum COMPUTER_NAME_FORMAT
			{
				ComputerNameNetBIOS,
				ComputerNameDnsHostname,
				ComputerNameDnsDomain,
				ComputerNameDnsFullyQualified,
				ComputerNamePhysicalNetBIOS,
				ComputerNamePhysicalDnsHostname,
				ComputerNamePhysicalDnsDomain,
				ComputerNamePhysicalDnsFullyQualified,
				ComputerNameMax
			}

			/// <summary>
			/// A class rather than a struct so [In, Out] passes it by reference; the field order
			/// and sizes must follow the native MEMORYSTATUSEX layout.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			internal class MEMORYSTATUSEX
			{
				internal int length;
				internal int memoryLoad;

				internal ulong totalPhys;
				internal ulong availPhys;
				internal ulong totalPageFile;
				internal ulong availPageFile;

				internal ulong totalVirtual;
				internal ulong availVirtual;
				internal ulong availExtendedVirtual;

				internal MEMORYSTATUSEX()
				{
					// The native call expects the structure size in this first field before it
					// fills in the rest.
					length = Marshal.SizeOf(this);
				}

				void Clear()
				{
					memoryLoad = 0;
					totalPhys = availPhys = totalPageFile = availPageFile = totalVirtual = availVirtual = availExtendedVirtual = 0;
				}
			}
		}

	}

}
