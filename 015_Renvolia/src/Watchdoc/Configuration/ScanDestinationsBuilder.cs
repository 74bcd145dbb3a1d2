/*
 * Collects scan destination builders keyed by each item's Id. They are written inside one
 * scan-destinations element, which is preceded by a Scan Destinations comment. Each destination
 * writes its own XML, in the order Items.Values yields them.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Handling the scan destinations for the new HDCaptureNT concept</summary>
	public sealed class ScanDestinationsBuilder : CollectionBuilderBase<ScanDestinationBuilder>
	{
		public const string TypeName = "scan-destinations";

		public override string GetTypeName()
		{
			return ScanDestinationsBuilder.TypeName;
		}

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Scan Destinations");

			builder.BeginElement(ScanDestinationsBuilder.TypeName);
			foreach (var x in this.Items.Values)
			{
				x.AppendXml(builder);
			}
			builder.EndElement(ScanDestinationsBuilder.TypeName);
		}

		protected override string GetItemKey(ScanDestinationBuilder item)
		{
			// The Id is the key under which the base collection stores each destination.
			return item.Id;
		}

		#region Serialization...

		protected override void Serialize(JsonObject obj)
		{
		}

		protected override void Deserialize(JsonObject obj)
		{
		}

		#endregion

	}
}
