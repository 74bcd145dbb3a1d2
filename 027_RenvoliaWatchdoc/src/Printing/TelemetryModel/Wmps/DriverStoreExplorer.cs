/*
 * Plain mutable records form a driver-store tree: categories hold named variants, and each variant
 * has an optional package and config files.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	public sealed record DriverStoreExplorer
	{
		/// <summary>
		/// Starts null despite its non-nullable type, so whoever builds the record must assign it.
		/// </summary>
		public List<CategoryExplorer> Categories { get; set; } = null!;
	}

	public sealed record CategoryExplorer
	{
		public string Name { get; set; } = null!;
		public List<VariantExplorer> Variants { get; set; } = null!;
	}

	public sealed record VariantExplorer
	{
		public string Name { get; set; } = null!;
		public PackageExplorer? Package { get; set; }
		public List<ConfigFileExplorer> ConfigFiles { get; set; } = null!;
	}
}
