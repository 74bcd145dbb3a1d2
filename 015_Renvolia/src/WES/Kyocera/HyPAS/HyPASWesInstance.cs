/*
 * Provides the WES instance for this device family. It hands each job queue a session handler
 * built by KyoceraSessionHandler.CreateFromQueue, and it loads scan settings from JSON files in
 * the %data%\ScanProfilesData folder. DefaultScanValues parses its default-values file.
 * GetRenvoliaScanProfiles reads the "Profiles" array from an override path or from the default
 * profiles file, and it throws FileNotFoundException when the chosen file is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES;
using Renvolia.WES.Java;
using Renvolia.WES.Scan;
using Renvolia.Data;
using Renvolia.WES.Java.Controllers;
using System.Runtime.CompilerServices;

namespace Renvolia.WES.Kyocera.HyPAS
{
	using Renvolia.Monads;
	using System.Collections.Concurrent;
	using Timer = System.Threading.Timer;

	public sealed class HyPASWesInstance : WesJavaInstance
	{
		public static readonly string DoxDefaultScanProfilesFile = "KyoceraDoxScanProfiles.json";
		public static readonly string DoxDefaultScanValuesFile = "KyoceraDoxDefaultValues.json";
		public HyPASWesInstance(WatchdocContext context, string id) : base(context, id) { }

		#region CONFIGURATION ...

		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return KyoceraSessionHandler.CreateFromQueue(queue, this);
		}

		/// <summary>
		/// Nothing is cached: each read resolves %data% again and parses the file again, so edits
		/// to the file show up on the next access.
		/// </summary>
		public override JsonObject? DefaultScanValues
		{
			get
			{
				string filePath = Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanValuesFile);
				return CrystalJson.ParseObjectFrom(filePath);
			}
		}

		public static List<ScanProfile>? GetRenvoliaScanProfiles(string? overridePath)
		{
			// A non-null override replaces the whole path, not only the folder. An empty override
			// is used as it stands, so it fails the existence check below.
			string filePath = overridePath ?? Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanProfilesFile);
			if(!File.Exists(filePath))
			{
				throw new FileNotFoundException($"The file {filePath} does not exist.");
			}
			JsonObject json = CrystalJson.ParseObjectFrom(filePath);
			return json.Get<List<ScanProfile>>("Profiles");
		}
		#endregion
	}
}
