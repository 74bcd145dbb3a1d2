/*
 * Defines the printer-database tags: a fact pairs a product vendor, vendor and model tag plus a
 * key with a JSON value, and a tag is those three strings alone. Both convert to and from tuples
 * of their string parts and print null parts as "*".
 */
using System.Diagnostics;
using Renvolia.Collections.Tuples;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class PrinterDbFact
	{
		public string ProductVendor { get; set; }
		public string Vendor { get; set; }
		public string Model { get; set; }
		public string Key { get; set; }
		public JsonValue Value { get; set; }

		public override string ToString()
		{
			// For example, vendor "V" with every other part null prints as *:V:*:*.
			return (ProductVendor ?? "*") + ":" + (Vendor ?? "*") + ":" + (Model ?? "*") + ":" + (Key ?? "*");
		}

		/// <summary>
		/// Fills only the tag and key strings; Value is not part of the tuple and stays unchanged.
		/// </summary>
		public void FromTuple(IVarTuple tuple)
		{
			tuple.OfSize(4);
			ProductVendor = tuple.Get<string>(0);
			Vendor = tuple.Get<string>(1);
			Model = tuple.Get<string>(2);
			Key = tuple.Get<string>(3);
		}

		public IVarTuple ToTuple()
		{
			return STuple.Create<string, string, string, string>(ProductVendor, Vendor, Model, Key);
		}
	}

	[DebuggerDisplay("{ToString(),nq}")]
	public struct PrinterDbTag
	{
		public string ProductVendor;
		public string Vendor;
		public string Model;

		/// <summary>
		/// All three parts null, the same tag as the catch-all candidate that the MemoryPrinterDb
		/// lookups always try first.
		/// </summary>
		public static PrinterDbTag All { get; } = default(PrinterDbTag);

		public override string ToString()
		{
			return (ProductVendor ?? "*") + ":" + (Vendor ?? "*") + ":" + (Model ?? "*");
		}

		public PrinterDbTag(string productVendor = null, string vendor = null, string model = null)
		{
			ProductVendor = productVendor;
			Vendor = vendor;
			Model = model;
		}

		public PrinterDbTag(STuple<string, string, string> tuple)
		{
			ProductVendor = tuple.Item1;
			Vendor = tuple.Item2;
			Model = tuple.Item3;
		}

		public PrinterDbTag(IVarTuple tuple)
		{
			tuple.OfSize(3);
			ProductVendor = tuple.Get<string>(0);
			Vendor = tuple.Get<string>(1);
			Model = tuple.Get<string>(2);
		}

		public STuple<string, string, string> Pack()
		{
			return STuple.Create(ProductVendor, Vendor, Model);
		}
	}
}
