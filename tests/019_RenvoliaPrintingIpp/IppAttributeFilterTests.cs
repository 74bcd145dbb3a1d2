/*
 * Checks how IppAttributeFilter.Return turns the requested-attributes of a Get-Printer-Attributes
 * request into a filter. Filter keeps only the named attributes of a printer's collection and
 * reports each requested name the printer lacks in unsupported, with IppValues.NoValue. No
 * requested-attributes gives null, and "all" gives a filter with no names that includes every
 * attribute.
 */
using Renvolia.Printing.Ipp;
using Xunit;

namespace Renvolia.Tests.Printing.Ipp
{
	/// <summary>The "requested-attributes" of a Get-Printer-Attributes request, as the server filters the printer's attributes with them</summary>
	public class IppAttributeFilterTests
	{
		[Fact]
		public void Requested_Attributes_Select_The_Answer_And_Name_The_Unsupported_Ones()
		{
			var request = new IppGetPrinterAttributesRequest { RequestedAttributes = new[] { "printer-name", "printer-location" } };
			var printer = new IppPrinterAttributes { PrinterName = "lab1", PrinterState = IppPrinterState.Idle };

			// Return gives a nullable value; the ! and .Value rely on the request naming
			// attributes.
			var filter = IppAttributeFilter.Return(request.GetAttribute("requested-attributes"))!.Value;
			var answer = filter.Filter(printer.GetCollection(), out var unsupported);

			Assert.True(answer.ContainsKey("printer-name"));
			Assert.False(answer.ContainsKey("printer-state"));
			// printer-location was requested, but the printer has no value for it.
			Assert.Same(IppValues.NoValue, unsupported!["printer-location"]);
			Assert.False(unsupported.ContainsKey("printer-name"));
		}

		[Fact]
		public void All_Or_Nothing_Requested_Keeps_Every_Attribute()
		{
			Assert.Null(IppAttributeFilter.Return(new IppGetPrinterAttributesRequest().GetAttribute("requested-attributes")));

			var request = new IppGetPrinterAttributesRequest { RequestedAttributes = new[] { "all" } };
			var filter = IppAttributeFilter.Return(request.GetAttribute("requested-attributes"))!.Value;
			// "all" is turned into no name list at all, not a list holding "all".
			Assert.Null(filter.Names);
			Assert.True(filter.ShouldInclude("printer-state"));
		}
	}
}
