/*
 * Flat mutable records carry driver data with no logic of their own: one view per driver with its
 * configs and catalog details, plus package contents and catalog signature results.
 */
using System.Collections.Generic;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{

	public sealed record DriverView
	{
		public string Id { get; set; } = null!;
		public string Category { get; set; } = null!;
		public string Variant { get; set; } = null!;
		public string DriverName { get; set; } = null!;
		public string DriverVersion { get; set; } = null!;
		public string PathToInf { get; set; } = null!;
		public string? PackageName { get; set; }
		public string Checksum { get; set; } = null!;
		/// <summary>
		/// Record equality compares property values, but this list compares by reference, so two
		/// views holding separate lists with equal contents are unequal.
		/// </summary>
		public List<ConfigView> Configs { get; set; } = null!;
		public string? CatPath { get; set; }
		public bool HasCat { get; set; }
		public bool IsSecure { get; set; }
		public string CatName { get; set; } = null!;
		public string CatChecksum { get; set; } = null!;

		public bool IsSecureCheck { get; set; }
		public string? IsSecureAlert { get; set; }
	}

	public sealed record PackageInfos
	{
		public List<string> CatFiles { get; set; } = null!;

		public List<InfInfosDriverName> InfFiles { get; set; } = null!;

		/// <summary>
		/// Like the other null! properties, it stays null until assigned.
		/// </summary>
		public InfInfosDriverName Favorite { get; set; } = null!;

		public List<string> Errors { get; set; } = null!;
	}

	public sealed record CatInfos
	{
		public bool IsCertificateValid { get; set; }
		public string? SignToolVerbose { get; set; }
		public string? SignToolError { get; set; }
		public List<string> Errors { get; set; } = null!;
	}
	
	public sealed record ConfigView
	{
		public string Id { get; set; } = null!;
		public string FileName { get; set; } = null!;
		public string Checksum { get; set; } = null!;
		public string? Type { get; set; }
	}
}
