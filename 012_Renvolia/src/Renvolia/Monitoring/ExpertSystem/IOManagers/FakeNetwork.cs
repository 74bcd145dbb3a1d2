/*
 * Simulates a network of devices from recorded files, answering ping and SNMP requests without
 * contacting real hosts. A network comes either from a folder whose subfolders are named by IP
 * address or from a zip archive whose config.json maps each host to a directory. Loading fills
 * Files with raw bytes keyed "directory/file", builds SnmpGhostImage objects for walk files in
 * GhostImageCache, and sets Config last. Ping, HasHost, GetSnmpConnection and HasWalk each resolve
 * a host through Config to a directory, then look up that directory's ping or walk entry. A null
 * Config is treated as disposed, so queries throw after Dispose or after a load that failed
 * partway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Compression;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using Renvolia.Tools;

namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	[System.Diagnostics.DebuggerDisplay("Path={CurrentPath}")]
	public class FakeNetwork : IDisposable
	{
		/// <summary>
		/// Logging sink for debug and warning messages written while walks are preloaded and while
		/// SNMP connections are handed out.
		/// </summary>
		private static readonly SiouxSink Sioux = new("EXPERTSYSTEM", "FakeNetwork");

		public static readonly string ConfigFileName = "config.json";
		public static readonly string WalkFile = "walk.bin";
		public static readonly string WalkFileLZ4 = "walk.bin.lz4";
		public static readonly string PingDataFile = "ping.json";

		/// <summary>
		/// Maps a host string to the directory prefix used in Files and GhostImageCache. For
		/// folders each IP maps to itself; for archives the map comes from config.json. Null means
		/// not loaded or disposed.
		/// </summary>
		public Dictionary<string, string> Config { get; set; } = null;

		public bool NetworkLoaded { get; private set; } = false;
		
		public string[] NetworkPaths { get; }

		public string CurrentPath { get; private set; }

		/// <summary>
		/// Keys are case-insensitive. Folder loading lowercases the file name part; archive loading
		/// keeps the entry path with backslashes turned into slashes.
		/// </summary>
		public Dictionary<string, byte[]> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Keys always end in walk.bin, even for LZ4 sources, so GetSnmpGhost can look up directory
		/// + "/walk.bin". Unlike Files, these keys are case-sensitive.
		/// </summary>
		private readonly Dictionary<string, SnmpGhostImage> GhostImageCache = new(StringComparer.Ordinal);

		public FakeNetwork(string[] networkPaths)
		{
			Contract.NotNullOrEmpty(networkPaths);
			NetworkPaths = networkPaths;

			// The first path is loaded eagerly, so the instance can answer queries as soon as
			// construction succeeds.
			LoadNetwork(networkPaths[0]);
		}

		public void SwitchNetwork(int index)
		{
			// An index past the end throws; a successful switch discards everything loaded from
			// the previous path.
			if (NetworkPaths.Length <= index)
			{
				throw new ArgumentException("index is too high");
			}

			LoadNetwork(NetworkPaths[index]);
		}

		[return: System.Diagnostics.CodeAnalysis.MaybeNull]
		private TModel? GetFileAs<TModel>(params string[] path)
		{
			var p = string.Join("/", path);
			if (!Files.TryGetValue(p, out var buffer))
			{
				return default(TModel);
			}

			return CrystalJson.Deserialize<TModel>(System.Text.Encoding.UTF8.GetString(buffer));
		}

		public Task<PingResponse?> Ping(IPAddress host, CancellationToken ct)
		{
			return Ping(host.ToString(), ct);
		}

		public async Task<PingResponse?> Ping(string host, CancellationToken ct)
		{
			if (Config == null) throw ThrowHelper.ObjectDisposedException(this);

			// nous utilisons des fichiers spécifiques pour venir triturer nos résultats de ping
			var pingReply = GetPingResponseForHost(host);

			// Unreachable hosts return at once, without any simulated delay.
			if (pingReply.Status == IPStatus.DestinationHostUnreachable)
			{
				return pingReply; 
			}

			//simulate Delay
			if (pingReply.RoundTripTime > 0)
			{
				// Waits the recorded round-trip time in milliseconds; cancelling ct ends the wait
				// with an exception instead of returning a reply.
				await Task.Delay((int)pingReply.RoundTripTime, ct).ConfigureAwait(false);
			}

			return pingReply;
		}

		private PingResponse GetPingResponseForHost(string host)
		{
			if (Config == null) throw ThrowHelper.ObjectDisposedException(this);

			// Hosts absent from Config are reported as unreachable instead of raising an error.
			if (!Config.TryGetValue(host, out var directory))
			{
				return new PingResponse { Host = host, Status = IPStatus.DestinationHostUnreachable };
			}

			var reply = GetFileAs<PingResponse>(directory, PingDataFile);

			// A known host without ping.json counts as reachable.
			if (reply == null)
			{
				return new PingResponse { Host = host, Status = IPStatus.Success };
			}

			return reply;
		}

		public bool HasHost(string host)
		{
			// True only for Success, so a host whose ping.json records any other status is treated
			// as absent.
			return GetPingResponseForHost(host).Status == IPStatus.Success;
		}

		public SnmpConnection GetSnmpConnection(IPAddress host, int port, string community, TimeSpan timeout, int retries)
		{
			return GetSnmpConnection(host.ToString(), port, community, timeout, retries);
		}

		public SnmpConnection GetSnmpConnection(string host, int port, string community, TimeSpan timeout, int retries)
		{
			Contract.NotNull(host);

			var context = GetSnmpGhost(host);
			// An unknown host gets a placeholder image with ErrorRatio int.MaxValue, marked failed
			// with "HostNotFound". Callers therefore always receive a connection object, and the
			// failure travels inside its image.
			if (context == null)
			{
				context = new SnmpGhostImage()
				{
					Path = "memory://missing,"+host,
					ErrorRatio = int.MaxValue,
					Roundtrip = TimeSpan.FromMilliseconds(15),
				};
				context.Fail("HostNotFound");
			}
			else if (Sioux.IsDebug)
			{
				Sioux.Debug($"Using cached SNMP walk for host {host}");
			}

			var conn = new SnmpConnection(context, community, timeout, retries);

			return conn;
		}

		public SnmpGhostImage? GetSnmpGhost(string host)
		{
			if (Config == null) throw ThrowHelper.ObjectDisposedException(this);

			SnmpGhostImage? context = null;
			if (Config.TryGetValue(host, out var directory))
			{
				// Always builds the walk.bin key; LZ4 walks were stored under this same name
				// during load.
				var path = directory + "/" + WalkFile;
				GhostImageCache.TryGetValue(path, out context);
			}

			return context;
		}

		public bool HasWalk(string host)
		{
			Contract.NotNull(host);
			return GetSnmpGhost(host) != null;
		}

		private void LoadNetwork(string path)
		{
			if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
			{
				LoadNetworkFromArchive(path);
			}
			else
			{
				LoadNetworkFromFolder(path);
			}
		}

		private void LoadNetworkFromFolder(string basePath)
		{
			Contract.NotNullOrEmpty(basePath);

			var rootDir = new DirectoryInfo(basePath);
			if (!rootDir.Exists)
			{
				throw new FileNotFoundException("FakeNetwork folder was not found", basePath);
			}

			// State is reset before the empty-folder check, so an empty folder leaves Config null
			// and the instance unusable until a later load succeeds.
			this.NetworkLoaded = false;
			this.Files.Clear();
			this.GhostImageCache.Clear();
			this.Config = null;
			this.CurrentPath = basePath;

			var deviceDirs = Directory.GetDirectories(basePath);
			if (deviceDirs.Length == 0)
			{
				throw new FileNotFoundException("The folder $" + basePath + " is empty !");
			}

			var config = new Dictionary<string, string>();

			// chaque sous-dossier contient les fichiers pour 1 imprimante
			foreach (var deviceDir in deviceDirs)
			{
				// The folder name becomes the host. Subfolders whose names are not valid IPs are
				// skipped entirely.
				var hostname = Path.GetFileName(deviceDir);

				// le folder représente une adresse IP
				if (IPAddressHelpers.IsValidIP(hostname))
				{
					config[hostname] = hostname;

					// Files are read in the order ping, LZ4 walk, plain walk. If both walk forms
					// exist, walk.bin is processed last and replaces the cache entry built from
					// the LZ4 copy.
					foreach (var file in new string[] { PingDataFile, WalkFileLZ4, WalkFile })
					{
						var filePath = Path.Combine(deviceDir, file);
						if (File.Exists(filePath))
						{
							var data = File.ReadAllBytes(filePath);
							var p = hostname + "/" + file.ToLowerInvariant();
							this.Files.Add(p, data);

							try
							{
								// "walk.bin.lz4" does not end with "walk.bin", so the two branches
								// never both match.
								if (p.EndsWith(WalkFile, StringComparison.Ordinal))
								{
									this.GhostImageCache[p] = new SnmpGhostImage(new MemoryStream(data), filePath, TimeSpan.Zero);

									if (Sioux.IsDebug) Sioux.Debug($"Preloaded SNMP walk for {hostname}");
								}
								else if (p.EndsWith(WalkFileLZ4, StringComparison.Ordinal))
								{
									p = p.Replace(".lz4", "");
									var unzip = new MemoryStream(LZ4.DecompressUnknownOutputSize(data));
									this.GhostImageCache[p] = new SnmpGhostImage(unzip, filePath, TimeSpan.Zero);

									if (Sioux.IsDebug) Sioux.Debug($"Preloaded SNMP walk for {hostname}");
								}
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								// A walk that fails to parse is logged and skipped; its raw bytes
								// stay in Files.
								if (Sioux.IsWarning) Sioux.Warning($"Failed to load SNMP walk for {filePath}", e);
							}
						}
					}
				}
			}

			// Config is assigned only after every device folder is processed, so a load that fails
			// partway leaves it null.
			this.Config = config;
			NetworkLoaded = true;
		}

		private void LoadNetworkFromArchive(string path)
		{
			Contract.NotNullOrEmpty(path);

			var di = new FileInfo(path);
			if (!di.Exists)
			{
				throw new FileNotFoundException("FakeNetwork archive was not found", path);
			}

			this.NetworkLoaded = false;

			this.Files.Clear();
			this.GhostImageCache.Clear();
			this.Config = null;

			this.CurrentPath = path;

			using (var ms = new MemoryStream(File.ReadAllBytes(path)))
			using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
			{
				foreach (var entry in archive.Entries)
				{
					// Zero-length entries are skipped; these include directory entries and empty
					// files.
					if (entry.Length == 0) continue; // on skip les folders

					// The checked cast throws OverflowException for an entry larger than
					// int.MaxValue bytes.
					using (var temp = new MemoryStream(checked((int)(entry.Length))))
					{
						using (var src = entry.Open())
						{
							src.CopyTo(temp);
						}

						var p = entry.FullName.Replace('\\', '/');
						// Add throws on a duplicate key. Because Files is case-insensitive, two
						// entries whose paths differ only in case count as duplicates.
						this.Files.Add(p, temp.ToArray());

						try
						{
							if (p.EndsWith(WalkFile, StringComparison.Ordinal))
							{
								// CopyTo left the position at the end, so the stream is rewound
								// before the image reads it.
								temp.Seek(0, SeekOrigin.Begin);
								this.GhostImageCache[p] = new SnmpGhostImage(temp, entry.FullName, TimeSpan.Zero);

								if (Sioux.IsDebug) Sioux.Debug($"Preloaded SNMP walk for {p}");
							}
							else if (p.EndsWith(WalkFile + ".lz4", StringComparison.Ordinal))
							{
								// Stripping ".lz4" stores the decompressed walk under the walk.bin
								// key.
								p = p.Replace(".lz4", "");
								var unzip = new MemoryStream(LZ4.DecompressUnknownOutputSize(temp.ToArray()));
								this.GhostImageCache[p] = new SnmpGhostImage(unzip, entry.FullName, TimeSpan.Zero);

								if (Sioux.IsDebug) Sioux.Debug($"Preloaded SNMP walk for {p}");
							}
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							if (Sioux.IsWarning) Sioux.Warning($"Failed to load SNMP walk for {entry.FullName}", e);
						}
					}
				}
			}

			//HACK: pour ne pas avoir d'énumérateur, on prend le "hostname" => "folder" mapping de config.json
			this.Config = this.GetFileAs<Dictionary<string, string>>(ConfigFileName);

			// config.json at the archive root supplies the host-to-directory map; without it the
			// load throws and Config stays null.
			if (this.Config == null)
			{
				throw new InvalidOperationException("Config.json file is missing");
			}
			NetworkLoaded = true;
		}

		public void Dispose()
		{
			// Nulling Config is what makes later queries throw ObjectDisposedException.
			this.Config = null;
			this.Files.Clear();
		}
	}
}
