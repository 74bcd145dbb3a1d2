/*
 * Describes one host found by a network scan and derives a printer score, display texts and
 * identifiers from its probe results, so that a later scan can recognise the same device. Nested
 * detail classes hold the model, ping and SNMP results. Has turns these results and the Ports map
 * into feature checks, and the scoring and naming methods call it before they read a nested
 * object. GetIdForHost builds a stable id from the MAC, the serial or the device fields.
 * FindExistingIdForHost scores a new host against earlier ones with GetHostLikeliness and reuses
 * the best id when that score passes 6.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Text;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Monitoring
{
	[DebuggerDisplay("Id={Id}, IP={Address}, DNS={DnsName}, MAC={MacAddress}")]
	public sealed class NetworkDetectedHost
	{

		public sealed class ModelDetails
		{
			public string Vendor { get; set; }

			public string VendorName { get; set; }

			public string Model { get; set; }

			public string ModelName { get; set; }
			
			public string Category { get; set; }

			public bool? Color { get; set; }

			public bool? Large { get; set; }

			public bool? Duplex { get; set; }
		}

		public sealed class PingDetails
		{
			public TimeSpan? Delay { get; set; }

			public int? Ttl { get; set; }

			public string Error { get; set; }
		}

		public sealed class SnmpDetails
		{

			private string m_sysLocation;

			public bool Supported { get; set; }
			public string Community { get; set; }
			public TimeSpan? Delay { get; set; }
			public string SysDesc { get; set; }
			public string SysOid { get; set; }
			public string SysName { get; set; }

			public string SysLocation
			{
				get { return m_sysLocation; }
				// Every assigned value goes through EncodingHelper.CorrectStringEncoding, so the
				// getter returns the corrected text, not the raw SNMP value.
				set { m_sysLocation = EncodingHelper.CorrectStringEncoding(value); }
			}

			public string Vendor { get; set; }

			public string PhysAddress { get; set; }

			public HostMIBDetails Host { get; set; }
			public PrintMIBDetails Print { get; set; }
		}

		public sealed class HostMIBDetails
		{
			public bool Supported { get; set; }
			public string Type { get; set; }
			public string Description { get; set; }
			public string ProductId { get; set; }
			public Oid SystemOid { get; set; }
			public string ProductVendor { get; set; }
		}

		public sealed class PrintMIBDetails
		{
			public bool Supported { get; set; }
			public string PrinterName { get; set; }
			public string SerialNumber { get; set; }
			public int? LifeCount { get; set; }
			public int? CurrentLocalization { get; set; }
			public int? ConsoleLocalization { get; set; }
		}


		public string Id { get; set; }

		public IPAddress Address { get; set; }

		public string Subnet { get; set; }

		public string SortKey { get; set; }

		public string DnsName { get; set; } = null;

		public string MacAddress { get; set; } = null;

		public string MacVendorName { get; set; } = null;

		public string MacVendor { get; set; } = null;

		public ModelDetails Model { get; set; }

		public PingDetails Ping { get; set; }

		public IList<IPAddress> RouteToHost { get; set; } = null;

		public SnmpDetails Snmp { get; set; }

		/// <summary>
		/// Maps a TCP port number to whether it was found listening; it stays null until something
		/// fills it.
		/// </summary>
		public IDictionary<int, bool> Ports { get; set; } = null;

		/// <summary>Returns <see langword="true"/> if the specified TCP port was detected (and is listening)</summary>
		public bool GetTcpPortStatus(int port)
		{
			bool status;
			// Returns false when there is no port map, when the port was never probed, or when it
			// was probed and found closed.
			return (Ports != null && Ports.TryGetValue(port, out status)) && status;
		}


		internal long StartTimeTicks { get; set; }

		public DateTime StartTime { get; set; }

		public TimeSpan ProcessingTime { get; set; }

		public FilterResult FilterResult { get; set; }
		
		/// <summary>
		/// Returns a score where 1.0 means surely a printer and negative values mean surely not,
		/// and 0 for a null host. The first strong clue returns at once, so the order of the checks
		/// sets their priority: Printer MIB, then Host MIB type, then the vendor table, then
		/// sysDesc keywords, then the JetDirect port.
		/// </summary>
		public static double ComputePrinterLikeliness(NetworkDetectedHost host, bool noCache = false)
		{
			if (host == null) return 0;
			if (!noCache)
			{
				// With noCache false, a value already stored in PrinterLikeliness skips the whole
				// computation.
				if (host.PrinterLikeliness.HasValue) return host.PrinterLikeliness.Value;
			}

			double likeliness = 0.0;
			if (host.Has(NetworkHostFeature.Snmp))
			{
				var snmp = host.Snmp;
				if (snmp != null)
				{
					string sysDesc;
					if (host.Has(NetworkHostFeature.SnmpPrintMIB) && snmp.Print != null)
					{
						// A Printer MIB answer with a positive page count gives 1.0; any other
						// Printer MIB answer still gives 0.95.
						if (snmp.Print.LifeCount != null && snmp.Print.LifeCount.Value > 0) return 1.0;
						return 0.95;
					}
					if (host.Has(NetworkHostFeature.SnmpHostMIB) && snmp.Host.Type == "printer")
					{
						return 0.9;
					}

					double v;
					// Vendor scores of 0.5 or more end the search. Lower ones, such as -1.0 for
					// "cisco", become the running result. A sysDesc keyword below still returns
					// its own value, and otherwise only the JetDirect check can raise the result.
					if (!string.IsNullOrEmpty(snmp.Vendor) && VendorLikeliness.TryGetValue(snmp.Vendor, out v))
					{
						if (v >= 0.5) return v;
						likeliness = v;
					}

					sysDesc = snmp.SysDesc;
					if (!string.IsNullOrEmpty(sysDesc))
					{
						// Keywords are tested in this order and matched case-insensitively
						// anywhere in the text, so a description holding both "Phaser" and
						// "Printer" scores 0.8.
						if (sysDesc.IndexOf("LaserJet", StringComparison.OrdinalIgnoreCase) >= 0) return 0.9;
						if (sysDesc.IndexOf("Printer", StringComparison.OrdinalIgnoreCase) >= 0) return 0.8;
						if (sysDesc.IndexOf("Aficio", StringComparison.OrdinalIgnoreCase) >= 0) return 0.7;
						if (sysDesc.IndexOf("WorkCentre", StringComparison.OrdinalIgnoreCase) >= 0) return 0.7;
						if (sysDesc.IndexOf("Phaser", StringComparison.OrdinalIgnoreCase) >= 0) return 0.6;
						if (sysDesc.IndexOf("VarioPrint", StringComparison.OrdinalIgnoreCase) >= 0) return 0.6;
					}
				}
			}

			// An open port 9100 lifts the score to at least 0.7. For example, a "cisco" vendor at
			// -1.0 with no keyword ends at Math.Max(-1.0, 0.7) = 0.7.
			if (host.Has(NetworkHostFeature.JetDirect)) likeliness = Math.Max(likeliness, 0.7);

			return likeliness;
		}

		/// <summary>Probability that device is a printer</summary>
		public double? PrinterLikeliness { get; set; }

		public bool CouldBeAPrinter
		{
			// Reads the cache or recomputes on every access. A host at exactly 0.3 counts as a
			// possible printer, while a "dell" or "hp" vendor with no other clue (0.0) does not.
			get { return ComputePrinterLikeliness(this) >= 0.3; }
		}

		/// <summary>
		/// Vendor scores, looked up case-insensitively. Entries at 0.0 add no printer evidence.
		/// Entries at -1.0 score the device as a non-printer unless a sysDesc keyword or the
		/// JetDirect port says otherwise.
		/// </summary>
		private static readonly Dictionary<string, double> VendorLikeliness = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
		{
			{ "xerox", 0.8 },
			{ "lexmark", 0.8 },
			{ "ricoh", 0.8 },
			{ "oce", 0.8 },
			{ "microsoft", -1.0 },
			{ "cisco", -1.0 },
			{ "lanbit", -1.0 },
			{ "dell", 0.0 }, 
			{ "hp", 0.0 } 
		};

		public string GuessFriendlyName()
		{
			// The SNMP system name is used only when the host answered both ping and SNMP.
			// Otherwise the method falls back to the DNS name, then the address text, then an
			// empty string.
			if (this.Has(NetworkHostFeature.Ping) && this.Has(NetworkHostFeature.Snmp) && !String.IsNullOrEmpty(this.Snmp.SysName)) return this.Snmp.SysName;
			return this.DnsName ?? (this.Address?.ToString() ?? string.Empty);
		}

		public string GuessFriendlyDescription()
		{
			// Preference order is the model name, then the Host MIB description, then the Printer
			// MIB name, then the SNMP sysDesc. The SNMP sources are read only when ping and SNMP
			// both succeeded, and an empty string comes back when none of them has text.
			if (this.Has(NetworkHostFeature.Model) && !String.IsNullOrEmpty(this.Model.ModelName)) return this.Model.ModelName;
			if (this.Has(NetworkHostFeature.Ping) && this.Has(NetworkHostFeature.Snmp))
			{
				if (this.Has(NetworkHostFeature.SnmpHostMIB) && !String.IsNullOrEmpty(this.Snmp.Host.Description)) return this.Snmp.Host.Description;
				if (this.Has(NetworkHostFeature.SnmpPrintMIB) && !String.IsNullOrEmpty(this.Snmp.Print.PrinterName)) return this.Snmp.Print.PrinterName;
				if (!String.IsNullOrEmpty(this.Snmp.SysDesc)) return this.Snmp.SysDesc;
			}
			return String.Empty;
		}

		/// <summary>Returns a number that identifies this host</summary>
		public long GetIdenticode()
		{
			// Returns 0 when there is no address. IPv4 yields the numeric IPAddress.Address value,
			// and any other family yields a 32-bit hash of the address bytes, so two IPv6 hosts
			// can share a code.
			if (this.Address == null) return 0L;
			if (this.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return this.Address.Address;
			return Fnv1Hash32.FromBytes(this.Address.GetAddressBytes());
		}

		private NetworkDetectedHost()
		{ }

		public NetworkDetectedHost(IPAddress address, string subnet)
		{
			// Each construction draws a new GUID, so two scans of the same device get different
			// Ids unless Id is set afterwards.
			this.Id = Guid.NewGuid().ToString();
			this.Address = address;
			this.Subnet = subnet;
			this.SortKey = address.ToSortableAddress();
		}

		public bool Has(NetworkHostFeature feature)
		{
			// Maps each feature to the data that proves it. Ping needs a measured delay, Model
			// needs a model name, the SNMP features need their Supported flags, and the port
			// features need an open TCP port (80, 443, 139, 9100 or 631). None is always false,
			// and any other value throws ArgumentOutOfRangeException.
			switch (feature)
			{
				case NetworkHostFeature.None:
					return false;
				case NetworkHostFeature.Model:
					return this.Model != null && this.Model.ModelName != null;
				case NetworkHostFeature.Ping:
					return this.Ping != null && this.Ping.Delay != null;
				case NetworkHostFeature.Mac:
					return this.MacAddress != null;
				case NetworkHostFeature.DnsName:
					return this.DnsName != null;
				case NetworkHostFeature.Snmp:
					return this.Snmp != null && this.Snmp.Supported;
				case NetworkHostFeature.SnmpHostMIB:
					return this.Snmp != null && this.Snmp.Host != null && this.Snmp.Host.Supported;
				case NetworkHostFeature.SnmpPrintMIB:
					return this.Snmp != null && this.Snmp.Print != null && this.Snmp.Print.Supported;
				case NetworkHostFeature.Http:
					return this.GetTcpPortStatus(80);
				case NetworkHostFeature.HttpSecure:
					return this.GetTcpPortStatus(443);
				case NetworkHostFeature.NetBios:
					return this.GetTcpPortStatus(139);
				case NetworkHostFeature.JetDirect:
					return this.GetTcpPortStatus(9100);
				case NetworkHostFeature.IPP:
					return this.GetTcpPortStatus(631);
				default:
					throw new ArgumentOutOfRangeException("feature", feature, "Unsupported value");
			}
		}


		public bool UpdateMacAddress([CanBeNull] string mac)
		{
			// Null, empty and all-zero MACs are refused with false and leave the host unchanged.
			if (string.IsNullOrEmpty(mac) || mac == "00-00-00-00-00-00") return false;

			this.MacAddress = mac;
			this.MacVendorName = MacAddressHelper.GetMacAddressVendor(mac);
			// When no vendor name is found, MacVendor keeps whatever it held before. A known
			// vendor with no canonical id becomes "other".
			if (!string.IsNullOrEmpty(this.MacVendorName))
			{
				this.MacVendor = MacAddressHelper.GetCanonicalVendorId(this.MacVendorName) ?? "other";
			}
			return true;
		}

		/// <summary>
		/// Returns, in order of preference: the MAC without separators when one is usable; a
		/// 16-digit hex FNV-1a 64 hash of a proper Printer MIB serial; the same hash of the model
		/// and SNMP fields joined together, with spaces removed and upper-cased; or null when
		/// nothing is known.
		/// </summary>
		public static string GetIdForHost(NetworkDetectedHost host)
		{
			if (host == null) throw new ArgumentNullException("host");
			//tant qu'il n'a pas de MAC address, on essaie de se base sur un identifiant stable.
			//a savoir pour les imprimantes; le model et quelques parametres stables (nom, serial, ...)

			if (host.Has(NetworkHostFeature.Mac))
			{
				// CleanMacAddress returns either 12 characters or null. A null result sends the
				// host on to the serial and field checks.
				string mac = CleanMacAddress(host.MacAddress);
				if (mac != null && mac.Length == 17)
				{
					string newMac = string.Empty;
					for (int i = 0; i < 17; i++)
					{
						newMac += mac[i].ToString();
						if (i % 3 == 1) i++;
					}
					mac = newMac;
				}
				if (mac != null) return mac;
			}

			if (host.Has(NetworkHostFeature.SnmpPrintMIB))
			{
				string serial = host.Snmp.Print.SerialNumber.Trim();
				if (IsProperSerial(serial))
				{
					return Fnv1aHash64.FromString(serial).ToString("X16");
				}
			}

			// Fields are appended with no separator and null values append nothing, so the same
			// fields must be appended in the same order on every scan for the hash to match.
			StringBuilder id = new StringBuilder();

			if (host.Has(NetworkHostFeature.Model))
			{
				var m = host.Model;
				id.Append(m.Category).Append(m.Vendor ?? m.VendorName).Append(m.Model ?? m.ModelName);
			}
			if (host.Has(NetworkHostFeature.Snmp))
			{
				var snmp = host.Snmp;
				id.Append(snmp.SysOid).Append(snmp.SysName).Append(snmp.Vendor).Append(snmp.SysDesc).Append(snmp.PhysAddress);
				if (host.Has(NetworkHostFeature.SnmpPrintMIB))
				{
					id.Append(snmp.Print.PrinterName);
				}
				if (host.Has(NetworkHostFeature.SnmpHostMIB))
				{
					id.Append(snmp.Host.ProductId).Append(snmp.Host.ProductVendor).Append(snmp.Host.Type);
				}
			}

			string s = id.ToString();
			if (string.IsNullOrEmpty(s))
			{ //pas de chance, on ne peut pas identifier l'appareil de manière stable !! du coup, ca sera un nouvel host a chaque scan.
				return null;
			}
			else
			{
				// Removing spaces and upper-casing make the hash ignore spacing and letter case,
				// so "Model X1" and "modelx1" give the same id.
				s = s.Replace(" ", "").ToUpperInvariant();
				return Fnv1aHash64.FromString(s).ToString("X16");
			}
		}

		private static bool IsProperSerial(string serial)
		{
			// A serial needs more than 5 characters and at least two distinct characters, ignoring
			// case. So "000000" and "aAaAaA" are rejected, while "AB1234" passes.
			return !string.IsNullOrEmpty(serial) && serial.Length > 5 && serial.ToLowerInvariant().Distinct().Count() > 1;
		}

		private static string CleanMacAddress(string mac)
		{
			mac = mac.Trim();
			// For "AA-BB-CC-DD-EE-FF" (17 characters), each index where i % 3 == 1 gets an extra
			// i++ that skips the separator after it, giving "AABBCCDDEEFF". Any separator
			// character works. A string that is not 12 characters after this step returns null,
			// and letter case is kept, so the same MAC in different case compares as different.
			if (mac.Length == 17)
			{
				string newMac = string.Empty;
				for (int i = 0; i < 17; i++)
				{
					newMac += mac[i].ToString();
					if (i % 3 == 1) i++;
				}
				mac = newMac;
			}
			if (mac.Length != 12) return null;
			return mac; // accepte minuscules et majuscules avec ou sans '-'
		}


		/// <summary>
		/// Scores how likely host and reference are the same device. A MAC on both, or a proper
		/// serial on both, decides on its own with 10 or -1. Otherwise points come from printer
		/// names (±3), model number and vendor (±2 each), model size (+1), address (±2) and MAC
		/// vendor (±1), and differing printer guesses return -1.
		/// </summary>
		public static float GetHostLikeliness(NetworkDetectedHost host, NetworkDetectedHost reference)
		{
			if (host == null) throw new ArgumentNullException("host");
			if (reference == null) throw new ArgumentNullException("reference");

			float likeliness = 0f;

			if (reference.Has(NetworkHostFeature.Mac) && host.Has(NetworkHostFeature.Mac))
			{
				if (CleanMacAddress(reference.MacAddress) != CleanMacAddress(host.MacAddress)) return -1F;
				return 10F;
			}

			if (reference.Has(NetworkHostFeature.SnmpPrintMIB) && host.Has(NetworkHostFeature.SnmpPrintMIB))
			{ //2 printer, compare serial numbers;
				var serialReference = reference.Snmp.Print;
				var serialTarget = host.Snmp.Print;

				string serialA = serialReference.SerialNumber != null ? serialReference.SerialNumber.Trim().Replace(" ", "").ToUpperInvariant() : null;
				string serialB = serialTarget.SerialNumber != null ? serialTarget.SerialNumber.Trim().Replace(" ", "").ToUpperInvariant() : null;
				if (IsProperSerial(serialA) && IsProperSerial(serialB))
				{ //we have a serial number on both, compare them
					if (serialA == serialB) return 10F; //match.. pretty high score
					return -1F;
				}

				//nope, so compare the printer names..
				string nameA = serialReference.PrinterName != null ? serialReference.PrinterName.Trim().Replace(" ", "").ToUpperInvariant() : null;
				string nameB = serialTarget.PrinterName != null ? serialTarget.PrinterName.Trim().Replace(" ", "").ToUpperInvariant() : null;
				// Two null printer names count as equal and score +3.
				if (nameA == nameB)
				{
					likeliness += 3;
				}
				else
				{
					likeliness -= 3;
				}
			}

			if (reference.Has(NetworkHostFeature.Model) && host.Has(NetworkHostFeature.Model))
			{
				var refModel = reference.Model;
				var thisModel = host.Model;

				//HOST: Model family/model number
				string refModelNumber = refModel.Model ?? (refModel.ModelName != null ? refModel.ModelName.Trim().Replace(" ", "").ToUpperInvariant() : null);
				string thisModelNumber = thisModel.Model ?? (thisModel.ModelName != null ? thisModel.ModelName.Trim().Replace(" ", "").ToUpperInvariant() : null);
				// An empty or missing reference model number always scores -2, even when both
				// sides lack it.
				if (!string.IsNullOrEmpty(refModelNumber) && refModelNumber == thisModelNumber)
				{
					likeliness += 2;
				}
				else
				{
					likeliness -= 2;
				}

				//HOST: Model vendor
				string refModelVendor = refModel.Vendor ?? (refModel.VendorName != null ? refModel.VendorName.Trim().Replace(" ", "").ToUpperInvariant() : null);
				string thisModelVendor = thisModel.Vendor ?? (thisModel.VendorName != null ? thisModel.VendorName.Trim().Replace(" ", "").ToUpperInvariant() : null);
				if (!string.IsNullOrEmpty(refModelVendor) && refModelVendor == thisModelVendor)
				{
					likeliness += 2; //ceci est important!
				}
				else
				{
					likeliness -= 2; //ceci est important!
				}

				if (refModel.Large == thisModel.Large)
				{
					likeliness += 1;
				}
				else
				{
					likeliness += 1;
				}
			}

			// Equals accepts null addresses, so two hosts without an address gain 2.
			if (Equals(reference.Address, host.Address))
			{
				likeliness += 2;
			}
			else
			{
				likeliness -= 2;
			}

			//identified as a printer as well
			if (reference.CouldBeAPrinter == host.CouldBeAPrinter)
			{
				likeliness += 0.5F;
			}
			else
			{
				// A disagreement on CouldBeAPrinter overrides every point gathered so far.
				return -1F;
			}

			//mac vendor
			string refMacVendor = reference.MacVendor ?? (reference.MacVendorName != null ? reference.MacVendorName.Trim().Replace(" ", "").ToUpperInvariant() : null);
			string thisMacVendor = host.MacVendor != null ? host.MacVendor : (host.MacVendorName != null ? host.MacVendorName.Trim().Replace(" ", "").ToUpperInvariant() : null);
			// Both vendor strings must be non-empty to gain the point; a missing one costs 1.
			if (!string.IsNullOrEmpty(refMacVendor) && !string.IsNullOrEmpty(thisMacVendor) && refMacVendor == thisMacVendor)
			{
				likeliness += 1F;
			}
			else
			{
				likeliness -= 1;
			}

			return likeliness;
		}

		/// <summary>
		/// Returns the Id of the previous host with the highest score when that score exceeds 6,
		/// and the given id otherwise. An empty list leaves the default pair with score 0, so id is
		/// returned. For example, same address 2 + model number 2 + vendor 2 + size 1 + printer
		/// guess 0.5 + no MAC vendor -1 = 6.5, which reuses the old Id, while a host known only by
		/// its address reaches at most 3.5.
		/// </summary>
		public static string FindExistingIdForHost(NetworkDetectedHost host, List<NetworkDetectedHost> previous, string id)
		{
			if (host == null) throw new ArgumentNullException("host");
			if (previous == null) throw new ArgumentNullException("previous");

			var likeliness = new Dictionary<NetworkDetectedHost, float>();
			foreach (var oldHost in previous)
			{
				// The old host is passed as host and the new one as reference. Dictionary.Add
				// throws if previous holds the same instance twice.
				likeliness.Add(oldHost, GetHostLikeliness(oldHost, host));
			}
			var candidate = likeliness.OrderByDescending(kvp => kvp.Value).FirstOrDefault();
			if (candidate.Value > 6) return candidate.Key.Id;
			return id;
		}
	}
}
