/*
 * Collects model, brand and driver configurations; the dictionary constructor fills only Models,
 * leaving brands and drivers null.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record DriverStoreConfig
    {
		public DriverStoreConfig()
		{

		}

		/// <summary>
		/// Adds one ModelConfig per entry, built from its key and lookup, in the dictionary's
		/// enumeration order.
		/// </summary>
		public DriverStoreConfig(Dictionary<string, ModelInfosLookup> modelInfosLookupDictionary)
		{
			Models = new List<ModelConfig>();

			foreach (var modelInfo in modelInfosLookupDictionary)
			{
				Models.Add(new ModelConfig(modelInfo.Key, modelInfo.Value));
			}
		}

		public List<ModelConfig> Models { get; set; } = null!;

		public List<string> AvailableBrands { get; set; } = null!;

		public List<DriverConfig> AvailableDrivers { get; set; } = null!;
	}
}
