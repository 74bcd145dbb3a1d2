/*
 * Shopping cart record whose ToXml writes a shoppingcart/total document holding totalQuantity,
 * which defaults to 1. A value above 99 is reported through Contract.Fail before building, while
 * zero or negative values pass unchecked.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Quotas
{
	public sealed record class PayBoxShoppingCartInfos
	{
		public int TotalQuantity { get; init; } = 1;

		public CrystalXmlBuilder ToXml()
		{
			// Length
			if (TotalQuantity > 99) Contract.Fail("Property TotalQuantity cannot exceed 99.");

			// Build XML
			var xml = new CrystalXmlBuilder();
			xml.WriteLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>")
			   .BeginElement("shoppingcart")
			   .BeginElement("total");

			xml.WriteField("totalQuantity", TotalQuantity);

			xml.EndElement("total")
				.EndElement("shoppingcart");

			return xml;
		}
	}
}
