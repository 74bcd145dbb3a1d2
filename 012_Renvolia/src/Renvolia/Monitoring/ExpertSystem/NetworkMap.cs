/*
 * Records per-address IPv4 scan results (ping answered, SNMP answered, printer found) in large bit
 * vectors, and reads them back, saves them and writes reports from them. Each address is stored in
 * two ways: under its first octet in a dictionary of 2^24-entry vectors, and as a flag for its
 * /24, /16 and /8 prefix. PingOk, SnmpOk and PrinterFound write under m_lock, and GetIpStatus,
 * GetRangeStatus and the report methods read the results back. StoreBinAsync and AddPartialBinFile
 * share one binary layout and must stay in step. Persist runs StoreBinAsync in the background and
 * lets only one save run at a time.
 */
using Renvolia.Collections.Vectors;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.IO.Compression;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Tools;

namespace Renvolia.Monitoring.ExpertSystem
{
	public class NetworkMap
	{

		/// <summary>
		/// Separator used to cut an address's dotted text into octets when building the prefix
		/// labels in the text reports.
		/// </summary>
		private static readonly char[] s_dotSplit = {'.'};
		/// <summary>
		/// Positions of one address in each vector, filled by ComputeIndexes: A is the first octet,
		/// B the last three octets, C the first three and D the first two.
		/// </summary>
		public struct AddressIndexes
		{
			public int A;

			public int B;

			public int C;

			public int D;
		}

		/// <summary>
		/// Byte sizes of the serialized vectors: the nullable network vectors take a quarter of
		/// their entry count and the printer vectors an eighth, so a 2^24-entry network vector is
		/// 4,194,304 bytes and a printer one 2,097,152.
		/// </summary>
		private const int s_24NetDevByteCount = (1<<24)/4;
		private const int s_16NetDevByteCount = (1<<16)/4;
		private const int s_8NetDevByteCount = (1<<8)/4;
		private const int s_24PrtDevByteCount = (1<<24)/8;
		private const int s_16PrtDevByteCount = (1<<16)/8;
		private const int s_8PrtDevByteCount = (1<<8)/8;

		/// <summary>
		/// Guards the dictionaries and vectors during updates and snapshots.
		/// </summary>
		private readonly object m_lock = new object();
		/// <summary>
		/// Count of Persist calls in progress; Persist only starts a save when this goes from 0 to
		/// 1.
		/// </summary>
		private int m_isPersisting;
		/// <summary>
		/// Last save task started by Persist, swapped in with Interlocked.Exchange.
		/// </summary>
		private Task m_persistingTask;

		public string TempBinFile { get; }
		public Task PersistingTask => m_persistingTask;
		/// <summary>
		/// Keyed by first octet; each vector has 2^24 entries indexed by AddressIndexes.B. An entry
		/// of null means nothing was recorded, false means ping only and true means SNMP.
		/// </summary>
		public Dictionary<byte, NullableBitVector> NetworkDevicesPerIp { get; private set; }
		public Dictionary<byte, BitVector> PrintingDevicesPerIp { get; private set; }

		/// <summary>
		/// Prefix-level flags indexed by AddressIndexes.C, D and A. Each holds the value from the
		/// last address recorded in that prefix.
		/// </summary>
		public NullableBitVector NetworkDevicesPer24 { get; private set; }
		public BitVector PrintingDevicesPer24 { get; private set; }

		public NullableBitVector NetworkDevicesPer16 { get; private set; }
		public BitVector PrintingDevicesPer16 { get; private set; }

		public NullableBitVector NetworkDevicesPer8 { get; private set; }
		public BitVector PrintingDevicesPer8 { get; private set; }

		/// <summary>
		/// With initVectors false, every collection stays null until AddPartialBinFile creates it,
		/// so such an instance is only usable after loading a file.
		/// </summary>
		public NetworkMap(string tempBinFile, bool initVectors)
		{
			if (initVectors)
			{
				this.NetworkDevicesPerIp = new Dictionary<byte, NullableBitVector>();
				this.PrintingDevicesPerIp= new Dictionary<byte,BitVector>();

				this.NetworkDevicesPer24 = new NullableBitVector(1 << 24);
				this.PrintingDevicesPer24 = new BitVector(1 << 24);

				this.NetworkDevicesPer16 = new NullableBitVector(1 << 16);
				this.PrintingDevicesPer16 = new BitVector(1 << 16);

				this.NetworkDevicesPer8 = new NullableBitVector(1 << 8);
				this.PrintingDevicesPer8 = new BitVector(1 << 8);
			}
			this.TempBinFile = tempBinFile;
		}

		/// <summary>
		/// Loads a map from the binary layout written by StoreBinAsync and keeps path as
		/// TempBinFile, so later Persist calls overwrite the same file.
		/// </summary>
		public static async Task<NetworkMap> FromBinaryFileAsync(string path, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(path);

			// A missing file is not an error; it produces an empty map that will be saved to this
			// path.
			if (!File.Exists(path))
			{
				return new NetworkMap(path, true);
			}

			var nm = new NetworkMap(path, false);
			await nm.AddPartialBinFile(path, ct);
			return nm;
		}

		/// <summary>
		/// Reads a file in StoreBinAsync's layout and ORs every vector into whatever is already in
		/// memory, so loading onto existing data merges it rather than replacing it. Any short read
		/// throws InvalidOperationException.
		/// </summary>
		private async Task AddPartialBinFile(string path, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// Creates any collection the constructor left null, so the merges below always have a
			// buffer to OR with.
			if (NetworkDevicesPerIp == null) NetworkDevicesPerIp = new Dictionary<byte, NullableBitVector>();
			if (PrintingDevicesPerIp == null) PrintingDevicesPerIp = new Dictionary<byte, BitVector>();
			if (NetworkDevicesPer24 == null) NetworkDevicesPer24 = new NullableBitVector(1 << 24);
			if (PrintingDevicesPer24 == null) PrintingDevicesPer24 = new BitVector(1 << 24);
			if (NetworkDevicesPer16 == null) NetworkDevicesPer16 = new NullableBitVector(1 << 16);
			if (PrintingDevicesPer16 == null) PrintingDevicesPer16 = new BitVector(1 << 16);
			if (NetworkDevicesPer8 == null) NetworkDevicesPer8 = new NullableBitVector(1 << 8);
			if (PrintingDevicesPer8 == null) PrintingDevicesPer8 = new BitVector(1 << 8);

			// Read order mirrors StoreBinAsync: count byte, then (key byte + network vector) per
			// entry; count byte, then (key byte + printer vector) per entry; then the /24, /16 and
			// /8 network and printer vectors in that order.
			using (var str = File.OpenRead(path))
			{
				var arr1 = new byte[1];
				if (await str.ReadAsync(arr1, 0, 1, ct) != 1)
				{
					throw new InvalidOperationException("file format does not match");
				}
				// The count is a single byte, and the loop below runs exactly that many times.
				var count = arr1[0];
				byte i = 0;

				while (i < count)
				{
					arr1 = new byte[1];
					if (await str.ReadAsync(arr1, 0, 1, ct) != 1)
					{
						throw new InvalidOperationException("file format does not match");
					}
					var index = arr1[0];

					var arr = new byte[s_24NetDevByteCount];
					if ((await str.ReadAsync(arr, 0, s_24NetDevByteCount, ct)) != s_24NetDevByteCount)
					{
						throw new InvalidOperationException("file format does not match");
					}

					// When this first octet is already loaded, the new bytes are ORed with the
					// existing buffer byte by byte before the vector is rebuilt around the merged
					// array.
					if (NetworkDevicesPerIp.TryGetValue(index, out var netDev24))
					{
						var b = netDev24.GetBuffer().Array;
						for (int j = 0; j < arr.Length; j++)
						{
							arr[j] = (byte)(arr[j] | b[j]);
						}
					}
					NetworkDevicesPerIp[index] = new NullableBitVector(new ArraySegment<byte>(arr), 1 << 24);
					i++;
				}

				// Second section: printer vectors per first octet, laid out like the network
				// section but with the smaller per-vector size.
				arr1 = new byte[1];
				if (await str.ReadAsync(arr1, 0, 1, ct) != 1)
				{
					throw new InvalidOperationException("file format does not match");
				}
				count = arr1[0];
				i = 0;
				while (i < count)
				{
					arr1 = new byte[1];
					if (await str.ReadAsync(arr1, 0, 1, ct) != 1)
					{
						throw new InvalidOperationException("file format does not match");
					}
					var index = arr1[0];

					var arr = new byte[s_24PrtDevByteCount];
					if ((await str.ReadAsync(arr, 0, s_24PrtDevByteCount, ct)) != s_24PrtDevByteCount)
					{
						throw new InvalidOperationException("file format does not match");
					}
					if (PrintingDevicesPerIp.TryGetValue(index, out var vector))
					{
						var b = vector.GetBuffer().Array;
						for (int j = 0; j < arr.Length; j++)
						{
							arr[j] = (byte)(arr[j] | b[j]);
						}
					}
					PrintingDevicesPerIp[index] = new BitVector(new ArraySegment<byte>(arr), 1 << 24);
					i++;
				}

                // Fixed-size tail: six prefix vectors, each merged by OR into the current one and
                // then replaced.
                var bytes = new byte[s_24NetDevByteCount];

				if ((await str.ReadAsync(bytes, 0, s_24NetDevByteCount, ct)) != s_24NetDevByteCount)
				{
					throw new InvalidOperationException("file format does not match");
				}

                {
                    var b = NetworkDevicesPer24.GetBuffer().Array;
                    for (int j = 0; j < bytes.Length; j++)
                    {
                        bytes[j] = (byte)(bytes[j] | b[j]);
                    }
                }
                NetworkDevicesPer24 = new NullableBitVector(new ArraySegment<byte>(bytes), 1 << 24);

				bytes = new byte[s_24PrtDevByteCount];
				if ((await str.ReadAsync(bytes, 0, s_24PrtDevByteCount, ct)) != s_24PrtDevByteCount)
				{
					throw new InvalidOperationException("file format does not match");
				}
				{
					var b = PrintingDevicesPer24.GetBuffer().Array;
					for (int j = 0; j < bytes.Length; j++)
					{
						bytes[j] = (byte)(bytes[j] | b[j]);
					}
				}
                PrintingDevicesPer24 = new BitVector(new ArraySegment<byte>(bytes), 1 << 24);



				bytes = new byte[s_16NetDevByteCount];
				if ((await str.ReadAsync(bytes, 0, s_16NetDevByteCount, ct)) != s_16NetDevByteCount)
				{
					throw new InvalidOperationException("file format does not match");
				}

				{
					var b = NetworkDevicesPer16.GetBuffer().Array;
					for (int j = 0; j < bytes.Length; j++)
					{
						bytes[j] = (byte)(bytes[j] | b[j]);
					}
				}
                NetworkDevicesPer16 = new NullableBitVector(new ArraySegment<byte>(bytes), 1 << 16);




				bytes = new byte[s_16PrtDevByteCount];
				if ((await str.ReadAsync(bytes, 0, s_16PrtDevByteCount, ct)) != s_16PrtDevByteCount)
				{
					throw new InvalidOperationException("file format does not match");
				}

				{
					var b = PrintingDevicesPer16.GetBuffer().Array;
					for (int j = 0; j < bytes.Length; j++)
					{
						bytes[j] = (byte)(bytes[j] | b[j]);
					}
				}
                PrintingDevicesPer16 = new BitVector(new ArraySegment<byte>(bytes), 1 << 16);


				bytes = new byte[s_8NetDevByteCount];
				if ((await str.ReadAsync(bytes, 0, s_8NetDevByteCount, ct)) != s_8NetDevByteCount)
				{
					throw new InvalidOperationException("file format does not match");
				}

				{
					var b = NetworkDevicesPer8.GetBuffer().Array;
					for (int j = 0; j < bytes.Length; j++)
					{
						bytes[j] = (byte)(bytes[j] | b[j]);
					}
				}
                NetworkDevicesPer8 = new NullableBitVector(new ArraySegment<byte>(bytes), 1 << 8);

				bytes = new byte[s_8PrtDevByteCount];
				if ((await str.ReadAsync(bytes, 0, s_8PrtDevByteCount, ct)) != s_8PrtDevByteCount)
				{
					throw new InvalidOperationException("file format does not match");
				}
				{
					var b = PrintingDevicesPer8.GetBuffer().Array;
					for (int j = 0; j < bytes.Length; j++)
					{
						bytes[j] = (byte)(bytes[j] | b[j]);
					}
				}
				PrintingDevicesPer8 = new BitVector(new ArraySegment<byte>(bytes), 1 << 8);
            }
		}

		/// <summary>
		/// Marks the address as answering ping but not SNMP (false). This overwrites an earlier
		/// SnmpOk for the same address, so the last call wins.
		/// </summary>
		public void PingOk(IPAddress ip)
		{
            ComputeIndexes(ip, out AddressIndexes idx);
			byte index = (byte) idx.A;
			lock (this.m_lock)
			{
				// The 2^24-entry vector for a first octet is created only when the first address
				// with that octet is recorded.
				if (!this.NetworkDevicesPerIp.TryGetValue(index, out var vector))
				{
					vector = new NullableBitVector(1 << 24);
					this.NetworkDevicesPerIp[index] = vector;
				}
				// The same value goes to the address entry and to its /24, /16 and /8 flags, so
				// each prefix flag reflects the most recent address recorded in it.
				vector[idx.B] = false;
				this.NetworkDevicesPer24[idx.C] = false;
				this.NetworkDevicesPer16[idx.D] = false;
				this.NetworkDevicesPer8[idx.A] = false;
			}
		}

		/// <summary>
		/// Marks the address as answering SNMP (true), overwriting an earlier PingOk value for it.
		/// </summary>
		public void SnmpOk(IPAddress ip)
		{
			ComputeIndexes(ip, out AddressIndexes idx);
			byte index = (byte) idx.A;
			lock (this.m_lock)
			{
				if (!this.NetworkDevicesPerIp.TryGetValue(index, out var vector))
				{
					vector = new NullableBitVector(1 << 24);
					this.NetworkDevicesPerIp[index] = vector;
				}
				vector[idx.B] = true;
				this.NetworkDevicesPer24[idx.C] = true;
				this.NetworkDevicesPer16[idx.D] = true;
				this.NetworkDevicesPer8[idx.A] = true;
			}
		}

		/// <summary>
		/// Sets the printer bit for the address and its prefixes. This bit is only ever set to true
		/// here, never cleared.
		/// </summary>
		public void PrinterFound(IPAddress ip)
		{
			ComputeIndexes(ip, out AddressIndexes idx);
			byte index = (byte) idx.A;
			lock (this.m_lock)
			{
				if (!this.PrintingDevicesPerIp.TryGetValue(index, out var vector))
				{
					vector = new BitVector(1 << 24);
					this.PrintingDevicesPerIp[index] = vector;
				}
				vector[idx.B] = true;
				this.PrintingDevicesPer24[idx.C] = true;
				this.PrintingDevicesPer16[idx.D] = true;
				this.PrintingDevicesPer8[idx.A] = true;
			}
		}

		/// <summary>
		/// Reads without taking m_lock. A printer bit takes priority over the network status.
		/// Otherwise null gives none, true gives snmpOK and false gives pingOK, and an octet with
		/// no vector also gives none.
		/// </summary>
		public AddressStatus GetIpStatus(IPAddress ip)
		{
			ComputeIndexes(ip, out AddressIndexes idx);
			if (this.PrintingDevicesPerIp.TryGetValue((byte)idx.A, out BitVector bv_24Print))
			{
				if (bv_24Print[idx.B])
				{
					return AddressStatus.printer;
				}
			}
			if (this.NetworkDevicesPerIp.TryGetValue((byte)idx.A, out NullableBitVector bv_24Ping))
			{
				var f = bv_24Ping[idx.B];
				if (!f.HasValue)
					return AddressStatus.none;
				return f.Value ? AddressStatus.snmpOK : AddressStatus.pingOK;
			}
			return AddressStatus.none;
		}


		/// <summary>
		/// Classifies every address in the range with GetIpStatus. Addresses with status none are
		/// counted only in NbAddresses, and each address lands in at most one of the other
		/// counters.
		/// </summary>
		public RangeStatus GetRangeStatus(IpRange range)
		{
			Contract.NotNull(range);

			var ret = new RangeStatus
			{
				NbPingOk = 0,
				NbAddresses = range.AddressesCount,
				NbPrinters = 0,
				NbSnmpOk = 0,
			};
			for (int i = 0; i < range.AddressesCount; i++)
			{
				var addr = range.GetIpFromIndex(i);
				switch (this.GetIpStatus(addr.Ip))
				{
					case AddressStatus.pingOK:
						ret.NbPingOk++;
						break;
					case AddressStatus.printer:
						ret.NbPrinters++;
						break;
					case AddressStatus.snmpOK:
						ret.NbSnmpOk++;
						break;
				}
			}
			return ret;
		}

		public static void ComputeIndexes(IPAddress ip, out AddressIndexes idx)
		{
			Contract.NotNull(ip);

			if (ip.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new NotSupportedException("Only IPv4 addresses are supported");
			}
			long ipAsInt = ip.Address;
			int byte_1 = (int)(ipAsInt & 0xFF);
			int byte_2 = (int)((ipAsInt >> 8) & 0xFF);
			int byte_3 = (int)((ipAsInt >> 16) & 0xFF);
			int byte_4 = (int)((ipAsInt >> 24) & 0xFF);
			idx.A = byte_1;
			idx.B = (byte_2 << 16) | (byte_3 << 8) | (byte_4);
			idx.C = (byte_1 << 16) | (byte_2 << 8) | (byte_3);
			idx.D = (byte_1 << 8) | (byte_2);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static Task WriteToStream(Stream stream, byte[] buffer, CancellationToken ct)
		{
			return stream.WriteAsync(buffer, 0, buffer.Length, ct);
		}

        /// <summary>
        /// Writes fullMap.bin and then the text reports into the folder at path: a gzip per-address
        /// table, one table each for /24, /16 and /8 prefixes, and a totals file. Only addresses
        /// enumerated from subnet appear.
        /// </summary>
        public async Task WriteFullReportAsync(string path, Subnet subnet, CancellationToken ct)
        {
            Contract.NotNullOrEmpty(path);
            Contract.NotNull(subnet);
            ct.ThrowIfCancellationRequested();

            PrinterDbInitializer.EnsureFolderExists(path);
			await StoreBinAsync(System.IO.Path.Combine(path, "fullMap.bin"), ct);

            var netDev32 = new Dictionary<byte, Boolean?[]>();
            var prtDev32 = new Dictionary<byte, Boolean[]>();

			Boolean?[] netDev24, netDev16, netDev8;
            Boolean[] prtDev24, prtDev16, prtDev8;
			// Copies every vector to arrays under the lock, so the slow file writing below runs
			// without blocking scan updates.
			lock (this.m_lock)
			{
				netDev8 = this.NetworkDevicesPer8.ToArray();
				prtDev8 = this.PrintingDevicesPer8.ToArray();
                netDev24 = this.NetworkDevicesPer24.ToArray();
				prtDev24 = this.PrintingDevicesPer24.ToArray();
                netDev16 = this.NetworkDevicesPer16.ToArray();
				prtDev16 = this.PrintingDevicesPer16.ToArray();
				foreach (var kvp in this.NetworkDevicesPerIp)
				{
					netDev32.Add(kvp.Key, kvp.Value.ToArray());
				}
				foreach (var kvp in this.PrintingDevicesPerIp)
				{
					prtDev32.Add(kvp.Key, kvp.Value.ToArray());
				}
			}

			using (var str32 = StreamFilter.OpenFileForWriting(Path.Combine(path, "summary_ip.txt.gz"), CompressionFilters.GzipCompressor))
			using (var str24 = File.Create(Path.Combine(path, "summary_24.txt")))
			using (var str16 = File.Create(Path.Combine(path, "summary_16.txt")))
			using (var str8 = File.Create(Path.Combine(path, "summary_8.txt")))
			using (var strAll = File.Create(Path.Combine(path, "summary.txt")))
			{
				var tableHeader = Encoding.UTF8.GetBytes("-------------------------------------------\r\n|        ip       | ping | snmp | printer |\r\n-------------------------------------------\r\n");

				await WriteToStream(str32, tableHeader, ct);
				await WriteToStream(str24, tableHeader, ct);
				await WriteToStream(str16, tableHeader, ct);
				await WriteToStream(str8, tableHeader, ct);
                // Each prefix row is written once, when the first address in that prefix is
                // enumerated, and later addresses in the same prefix are skipped.
                var savedIps24 = new HashSet<int>();
				var savedIps16 = new HashSet<int>();
				var savedIps8 = new HashSet<int>();

				int nbPing = 0;
				int nbSnmp = 0;
				int nbPrinters = 0;
				int nbIps = 0;
				foreach (var range in subnet.GetOrderedEnumerable())
				{
					nbIps++;
					var ip = range.Key;
					ComputeIndexes(ip, out AddressIndexes idx);

                    bool? isPingable = null;
                    var prt = false;
                    if (netDev32.TryGetValue((byte)idx.A, out var bv_24Ping))
                    {
                        isPingable = bv_24Ping[idx.B];
                    }
                    if (prtDev32.TryGetValue((byte)idx.A, out var bv_24Print))
                    {
                        prt = bv_24Print[idx.B];
                    }

                    // nbPing counts any address with a recorded status (ping or SNMP), while
                    // nbSnmp counts only the true ones.
                    nbPing += (isPingable.HasValue ? 1 : 0);
                    nbSnmp += (isPingable == true ? 1 : 0);
                    nbPrinters += (prt ? 1 : 0);

                    string ipStr = ip.ToString();

                    var allLine = GetReportLine(isPingable, prt, ip.ToString());
                    await WriteToStream(str32, allLine, ct);
                    if (!savedIps24.Contains(idx.C))
                    {
                        string a = string.Join(".", ipStr.Split(s_dotSplit).Take(3)) + ".0/24";
                        var ipLine = GetReportLine(netDev24[idx.C], prtDev24[idx.C], a);
                        await WriteToStream(str24, ipLine, ct);
						savedIps24.Add(idx.C);
					}
					if (!savedIps16.Contains(idx.D))
					{
						string a = string.Join(".", ipStr.Split(s_dotSplit).Take(2)) + ".0.0/16";
                        var ipLine = GetReportLine(netDev16[idx.D], prtDev16[idx.D], a);
						await WriteToStream(str16, ipLine, ct);
						savedIps16.Add(idx.D);
					}
					if (!savedIps8.Contains(idx.A))
					{
                        string a = string.Join(".", ipStr.Split(s_dotSplit).Take(1)) + ".0.0.0/8";
                        var ipLine = GetReportLine(netDev8[idx.A], prtDev8[idx.A], a);
						await WriteToStream(str8, ipLine, ct);
						savedIps8.Add(idx.A);
					}
				}

				// Closes each table with a rule line, written without a trailing line break.
				tableHeader = Encoding.UTF8.GetBytes("-------------------------------------------");
				await WriteToStream(str32, tableHeader, ct);
				await WriteToStream(str24, tableHeader, ct);
				await WriteToStream(str16, tableHeader, ct);
				await WriteToStream(str8, tableHeader, ct);

				tableHeader = Encoding.UTF8.GetBytes($"Ip Scanned : {nbIps} \r\n" +
				                                     $" Hosts responding to ping : {nbPing}\r\n" +
				                                     $" Host responding to SNMP : {nbSnmp}\r\n" +
				                                     $" Printers Found : {nbPrinters}");
				await WriteToStream(strAll, tableHeader, ct);
			}
		}

		/// <summary>Enumerates the hosts of the subnet that responded, with their SNMP and printer status, sorted by IP</summary>
		public IEnumerable<(IPAddress Address, bool IsPingOk, bool IsPrinter)> EnumerateHosts(Subnet subnet)
        {
            // Being an iterator, this neither checks nor snapshots anything until the first
            // MoveNext. Addresses with no recorded status are left out, and the second element is
            // true for SNMP and false for ping only.
            Contract.NotNull(subnet);

            var netDev32 = new Dictionary<byte, bool?[]>();
            var prtDev32 = new Dictionary<byte, bool[]>();

			lock (this.m_lock)
			{
				foreach (var kvp in this.NetworkDevicesPerIp)
				{
					netDev32.Add(kvp.Key, kvp.Value.ToArray());
				}
				foreach (var kvp in this.PrintingDevicesPerIp)
				{
					prtDev32.Add(kvp.Key, kvp.Value.ToArray());
				}
			}

            foreach (var range in subnet.GetOrderedEnumerable())
            {
                var address = range.Key;
                ComputeIndexes(address, out AddressIndexes idx);

                bool? isPingable = null;
                if (netDev32.TryGetValue((byte)idx.A, out var bv_24Ping))
                {
                    isPingable = bv_24Ping[idx.B];
                }

				// The pattern matches only a non-null value and binds it, so unanswered addresses
				// never reach the yield.
				if (isPingable is { } isPing)
				{
					bool isPrinter = false;
					if (prtDev32.TryGetValue((byte)idx.A, out var bv_24Print))
					{
						isPrinter = bv_24Print[idx.B];
					}

					yield return (address, isPing, isPrinter);
                }
            }
        }

        /// <summary>
        /// The ping column shows x for any recorded status and the SNMP column only for true. For
        /// example, an SnmpOk address gives x, x, while a PingOk address gives x and a blank.
        /// </summary>
        private byte[] GetReportLine(bool? netDev, bool printDev, string ipStr)
        {
            string p = netDev == null ? " " : "x";
            string s = netDev == true ? "x" : " ";
            string pr = printDev ? "x" : " ";
            return Encoding.UTF8.GetBytes($"| {ipStr,15} |   {p}  |   {s}   |    {pr}   |\r\n");
        }

        /// <summary>
        /// Does nothing when TempBinFile is null or empty. The Interlocked guard makes a call that
        /// overlaps a running save return at once, without saving, and the new task is published in
        /// PersistingTask.
        /// </summary>
        public void Persist(CancellationToken ct)
		{
			if (string.IsNullOrEmpty(this.TempBinFile)) return;

			ct.ThrowIfCancellationRequested();

			if (Interlocked.Increment(ref m_isPersisting) > 1)
			{
				Interlocked.Decrement(ref m_isPersisting);
				return;
			}

            // The continuation uses CancellationToken.None so it runs whether the save completed,
            // faulted or was cancelled, and so always releases the guard.
            var newTask = StoreBinAsync(this.TempBinFile, ct)
                .ContinueWith((t) =>
                {
                    // Only fatal errors are rethrown, which faults PersistingTask. Other failures
                    // are dropped, and the guard is released for the next call.
                    if (t.IsFaulted && t.Exception.IsFatalError()) throw t.Exception.PreserveStackTrace();
                    Interlocked.Decrement(ref m_isPersisting);
                }, CancellationToken.None);

			Interlocked.Exchange(ref m_persistingTask, newTask);
		}

		/// <summary>
		/// Walks all 2^24 /24 printer flags without taking m_lock and emits one ip-range element
		/// per /24 that has a printer. The caller's xml text is appended verbatim inside each one.
		/// </summary>
		public string GetSubnetsAsXml(string xml = null)
		{
			var sb = new StringBuilder(256);
			sb.AppendLine("<subnet>").AppendLine("<ip-ranges>");
			var prtDev24 = this.PrintingDevicesPer24;
			for (int third = 0; third < prtDev24.Count; third++)
			{
				if (!prtDev24[third])  continue;

				sb.AppendLine("<ip-range>");
				sb.Append("<mask>").Append($"{string.Join(".", BitConverter.GetBytes(third).Take(3).Reverse())}.0/24").AppendLine("</mask>");
				sb.AppendLine(xml);
				sb.AppendLine("</ip-range>");
			}
			sb.AppendLine("</ip-ranges>").AppendLine("</subnet>");
			return sb.ToString();
		}

		/// <summary>
		/// Writes the layout that AddPartialBinFile reads. Any existing file is deleted first, so
		/// the result is a full snapshot rather than a merge.
		/// </summary>
		private async Task StoreBinAsync(string path, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(path);

			ct.ThrowIfCancellationRequested();

			PrinterDbInitializer.EnsureFolderExists(Path.GetDirectoryName(path));
			if (File.Exists(path)) File.Delete(path);

			var netDev32 = new Dictionary<byte, Byte[]>();
			var prtDev32 = new Dictionary<byte, Byte[]>();
			byte[] netDev24, prtDev24, netDev16, prtDev16, netDev8, prtDev8;
			// Copies the vectors to byte arrays under the lock, so the disk writes below run
			// without holding it.
			lock (this.m_lock)
			{
				foreach (var kvp in this.NetworkDevicesPerIp)
				{
					netDev32.Add(kvp.Key, kvp.Value.ToByteArray());
				}
				foreach (var kvp in this.PrintingDevicesPerIp)
				{
					prtDev32.Add(kvp.Key, kvp.Value.ToByteArray());
				}
				
                netDev24 = this.NetworkDevicesPer24.ToByteArray();
				prtDev24 = this.PrintingDevicesPer24.ToByteArray();
                netDev16 = this.NetworkDevicesPer16.ToByteArray();
                prtDev16 = this.PrintingDevicesPer16.ToByteArray();
                netDev8 = this.NetworkDevicesPer8.ToByteArray();
                prtDev8 = this.PrintingDevicesPer8.ToByteArray();
			}

            // Each count is written as a single byte followed by key/vector pairs, and the
            // fixed-size prefix vectors follow in the order AddPartialBinFile expects.
            using (var str = File.OpenWrite(path))
			{
				await str.WriteAsync(new byte[] { (byte)netDev32.Count }, 0, 1, ct);
				foreach (var kvp in netDev32) //IPv4 1st byte 
				{
					await str.WriteAsync(new byte[] { kvp.Key }, 0, 1, ct);
					await str.WriteAsync(kvp.Value, 0, s_24NetDevByteCount, ct);
				}
				await str.WriteAsync(new byte[] { (byte)prtDev32.Count }, 0, 1, ct);
				foreach (var kvp in prtDev32) //IPv4 1st byte 
				{
					await str.WriteAsync(new byte[] { kvp.Key }, 0, 1, ct);
					await str.WriteAsync(kvp.Value, 0, s_24PrtDevByteCount, ct);
				}

				await str.WriteAsync(netDev24, 0, s_24NetDevByteCount, ct);
				await str.WriteAsync(prtDev24, 0, s_24PrtDevByteCount, ct);
				await str.WriteAsync(netDev16, 0, s_16NetDevByteCount, ct);
				await str.WriteAsync(prtDev16, 0, s_16PrtDevByteCount, ct);
				await str.WriteAsync(netDev8, 0, s_8NetDevByteCount, ct);
				await str.WriteAsync(prtDev8, 0, s_8PrtDevByteCount, ct);
			}
		}
    }
}
