/*
 * Builds the JSON attribute object for a license. It writes top-level product, version and family,
 * plus an optional upgrade end date. Counters, variables and features each go into a nested object
 * keyed by name, holding each entry's raw value.
 */
using System;
using System.Collections.Generic;
using Renvolia.IO.Compression;
using Renvolia.Licensing;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	public static class WatchdocLicenseRecipy
	{

		/// <summary>Construit l'objet de configuration d'une licence WatchDoc en tant que JSON</summary>
		public static JsonObject CreateAttributes(string product, string version, string family, IDictionary<string, LicenseCounter> counters, IDictionary<string, LicenseVariable> variables, IDictionary<string, LicenseFlag> features, DateTime? upgradeEndDate)
		{
			var attribs = JsonObject.Empty;
			attribs["Product"] = product;
			attribs["Version"] = version;
			attribs["Family"] = family;
			if (upgradeEndDate != null)
			{ 
				attribs["UpgradeEndDate"] = upgradeEndDate.Value;
			}

			// add counters
			var countersAttribs = JsonObject.Empty;
			// Counters without a value are left out entirely rather than written as null.
			foreach (var counter in counters)
			{
				if (counter.Value.HasValue)
				{
					countersAttribs[counter.Key] = counter.Value.Value;
				}
			}
			attribs["Counters"] = countersAttribs;

			// add variables
			var variablesAttribs = JsonObject.Empty;
			foreach (var variable in variables)
			{
				// Variables and features are written unconditionally, with no HasValue filter as
				// counters have.
				variablesAttribs[variable.Key] = variable.Value.Value;
			}
			attribs["Variables"] = variablesAttribs;

			// add features
			var featuresAttribs = JsonObject.Empty;
			foreach (var feature in features)
			{
				featuresAttribs[feature.Key] = feature.Value.Value;
			}
			attribs["Features"] = featuresAttribs;

			return attribs;
		}
	}

}
