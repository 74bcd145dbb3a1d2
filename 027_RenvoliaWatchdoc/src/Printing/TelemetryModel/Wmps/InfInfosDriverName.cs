#pragma warning disable 1591
// ReSharper disable InconsistentNaming
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using Renvolia.Serialization.Json;

	#endregion

	/// <summary>Class that represents the serialized driver name collected from INFINFOS.dat files from the driver folders</summary>
	public sealed record InfInfosDriverName
	{
#pragma warning restore 1591
		public bool IsValid { get; set; }

		public string Version { get; set; }

		public string DriverName { get; set; }

		public bool IsUniversal { get; set; }

		public string ErrorCode { get; set; }

		public JsonObject ErrorDetails { get; set; }

		/// <summary>
		/// Record equality compares this dictionary and ErrorDetails by reference, so two instances
		/// with identical contents are unequal unless they share the same objects.
		/// </summary>
		public Dictionary<string, List<string>> DriverNames { get; set; }

		public string RelativePathToArchive { get; set; }

		public string RelativePathToCat { get; set; }
	}
}
