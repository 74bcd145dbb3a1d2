using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Xerox;
using Xunit;

namespace Renvolia.Tests.WES.Xerox
{
	/// <summary>The scan ticket that a Xerox EIP device runs, built from the settings the user chose</summary>
	public class XeroxScanTicketTests
	{
		private static XmlNamespaceManager Read(string ticket, out XmlDocument doc)
		{
			doc = new XmlDocument();
			doc.LoadXml(ticket);
			var ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("j", "http://schemas.xerox.com/enterprise/eipjobmodel/1");
			return ns;
		}

		[Fact]
		public void Ticket_Carries_The_Chosen_Settings_In_The_Standard_And_The_AltaLink_Format()
		{
			var settings = JsonObject.FromObject(new { ColorMode = "Auto", Sides = "TwoSidedLongEdge", Resolution = "R300X300", DocumentFormat = "Pdf", Darkness = 2 });

			var ns = Read(XeroxScanSettings.ToScanJobTicket(settings).Serialize("ScanJobTicket"), out var doc);
			Assert.Equal("Auto", doc.SelectSingleNode("/j:ScanJobTicket/j:JobProcessing/j:Input/j:ColorMode", ns).InnerText);
			Assert.Equal("TwoSidedLongEdge", doc.SelectSingleNode("//j:Input/j:Sides", ns).InnerText);
			Assert.Equal("2", doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Darkness", ns).InnerText);
			Assert.Equal("300x300", doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Resolution", ns).InnerText);
			Assert.Equal("XrxScanWebService", doc.SelectSingleNode("//j:Output/j:Destination/j:DestinationType", ns).InnerText);
			Assert.Equal("Pdf", doc.SelectSingleNode("//j:Destination/j:ManualValue/j:DocumentFormat", ns).InnerText);
			// settings left unset are not sent
			Assert.Null(doc.SelectSingleNode("//j:Input/j:OriginalType", ns));
			Assert.Null(doc.SelectSingleNode("//j:ManualValue/j:DocumentSecurity", ns));

			// an AltaLink device takes the resolution with the output
			ns = Read(XeroxScanSettings.ToScanJobTicketAlta(settings).Serialize("ScanJobTicket"), out doc);
			Assert.Null(doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Resolution", ns));
			Assert.Equal("300x300", doc.SelectSingleNode("//j:Output/j:ImageOptions/j:Resolution", ns).InnerText);
			Assert.Equal("2", doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Darkness", ns).InnerText);
		}
	}
}
