/*
 * Java-based instance that serves Lexmark eSF devices, and also Toshiba and Sharp eSF devices
 * depending on its Type. CreateSessionHandler builds the matching session handler for each queue.
 * Scan default values and scan profiles are parsed from JSON files in the ScanProfilesData folder
 * under the data path. They are read again on every access, with no caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.WES.Java;
using Renvolia.WES.Scan;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.OpenPlatform;

namespace Renvolia.WES.Lexmark.eSF
{
	public sealed class EsfWesInstance : WesJavaInstance
	{
		public static readonly string DoxDefaultScanProfilesFile = "LexmarkDoxScanProfiles.json";
		public static readonly string DoxDefaultScanValuesFile = "LexmarkDoxDefaultValues.json";

		public EsfWesInstance(WatchdocContext context, string id) : base(context, id)
		{
		}

		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			// Any type other than Toshiba or Sharp eSF falls through to the Lexmark handler.
			if (this.Type == InstanceType.WesToshibaESF)
				return ToshibaEsfSessionHandler.CreateFromQueue(queue, this);
			else if (this.Type == InstanceType.WesSharpESF)
				return SharpEsfSessionHandler.CreateFromQueue(queue, this);
			else
				return LexmarkSessionHandler.CreateFromQueue(queue, this);
		}
		
		public override JsonObject DefaultScanValues
		{
			get
			{
				var fileName = Path.Combine(PathEnv.MapPath(@"%data%"), "ScanProfilesData", DoxDefaultScanValuesFile);

				return CrystalJson.ParseObjectFrom(fileName);
			}
		}

		public static List<ScanProfile> GetRenvoliaScanProfiles(string overridePath)
		{
			// A null override selects the default profiles file. A missing file raises
			// FileNotFoundException before any parsing, and the result is the "Profiles" array of
			// the parsed object.
			var fileName = overridePath
				?? Path.Combine(PathEnv.MapPath(@"%data%"), "ScanProfilesData", DoxDefaultScanProfilesFile);

			if (!File.Exists(fileName))
				throw new FileNotFoundException("The file " + fileName + " does not exist.");

			var jsonObj = CrystalJson.ParseObjectFrom(fileName);
			return jsonObj.Get<List<ScanProfile>>("Profiles");
		}
	}
}
