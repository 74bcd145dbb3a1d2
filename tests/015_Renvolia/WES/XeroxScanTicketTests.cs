/*
 * Tests of how chosen scan settings become a Xerox scan job ticket, and of how a device's
 * capability XML becomes the values a user may choose. The ticket test builds its settings as a
 * JsonObject, serializes the ticket from ToScanJobTicket or ToScanJobTicketAlta under the root
 * name ScanJobTicket, and queries the result by XPath through Read. The capabilities test loads a
 * document that holds general input capabilities plus per-service ones, and checks what
 * ParseSupportedValues keeps and which list wins.
 */
using System.Linq;
using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Xerox;
using Renvolia.WES.Xerox.EIP;
using Renvolia.WES.Xerox.Scan.Models;
using Xunit;

namespace Renvolia.Tests.WES.Xerox
{
	/// <summary>A Xerox EIP scan: the settings a user may choose from the device's capabilities, and the ticket the device runs from those chosen</summary>
	public class XeroxScanTicketTests
	{
		/// <summary>
		/// Loads the ticket and returns a namespace manager that binds the prefix "j" to the job
		/// model namespace. XPath 1.0 cannot match default-namespace elements without a prefix, so
		/// every query below spells out "j:".
		/// </summary>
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
			// Darkness is a number and the rest are enum names as strings. Resolution goes in as
			// "R300X300" and comes back as "300x300", so the ticket writes the resolution in its
			// own form rather than copying the setting string.
			var settings = JsonObject.FromObject(new { ColorMode = "Auto", Sides = "TwoSidedLongEdge", Resolution = "R300X300", DocumentFormat = "Pdf", Darkness = 2 });

			// This first query takes the full path from the root to pin where ColorMode sits in
			// the ticket. Later queries use // shortcuts.
			var ns = Read(XeroxScanSettings.ToScanJobTicket(settings).Serialize("ScanJobTicket"), out var doc);
			Assert.Equal("Auto", doc.SelectSingleNode("/j:ScanJobTicket/j:JobProcessing/j:Input/j:ColorMode", ns).InnerText);
			Assert.Equal("TwoSidedLongEdge", doc.SelectSingleNode("//j:Input/j:Sides", ns).InnerText);
			Assert.Equal("2", doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Darkness", ns).InnerText);
			Assert.Equal("300x300", doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Resolution", ns).InnerText);
			// No setting names the destination, yet the ticket always carries this destination
			// type.
			Assert.Equal("XrxScanWebService", doc.SelectSingleNode("//j:Output/j:Destination/j:DestinationType", ns).InnerText);
			Assert.Equal("Pdf", doc.SelectSingleNode("//j:Destination/j:ManualValue/j:DocumentFormat", ns).InnerText);
			// settings left unset are not sent
			Assert.Null(doc.SelectSingleNode("//j:Input/j:OriginalType", ns));
			// The first settings hold no edge erase, so neither side of InputEdgeErase is written.
			Assert.Null(doc.SelectSingleNode("//j:ManualValue/j:DocumentSecurity", ns));
			Assert.Null(doc.SelectSingleNode("//j:InputEdgeErase/j:Side1", ns));

			// an edge erase the user chose is sent for both sides
			settings["EdgeEraseTop"] = 5;
			// The same settings object, now with EdgeEraseTop = 5, is serialized again; both ns
			// and doc are rebound to the new ticket.
			ns = Read(XeroxScanSettings.ToScanJobTicket(settings).Serialize("ScanJobTicket"), out doc);
			// The Top value lands under LayoutAdjustment/InputEdgeErase/Side2/ManualValue.
			Assert.Equal("5", doc.SelectSingleNode("//j:Input/j:LayoutAdjustment/j:InputEdgeErase/j:Side2/j:ManualValue/j:Top", ns).InnerText);

			// an AltaLink device takes the resolution with the output
			ns = Read(XeroxScanSettings.ToScanJobTicketAlta(settings).Serialize("ScanJobTicket"), out doc);
			// Besides being absent here, the resolution keeps its "300x300" form under the output.
			Assert.Null(doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Resolution", ns));
			Assert.Equal("300x300", doc.SelectSingleNode("//j:Output/j:ImageOptions/j:Resolution", ns).InnerText);
			// Darkness does not move with the resolution and stays under the input's image
			// options.
			Assert.Equal("2", doc.SelectSingleNode("//j:Input/j:ImageOptions/j:Darkness", ns).InnerText);
		}
			[Fact]
		public void Device_Capabilities_Give_The_Values_A_User_May_Choose_The_Scan_Service_Winning()
		{
			// General capabilities: three Sides values including Folded, three colour modes, and
			// edge erase ranges per side (Top 0 to 50, Bottom 1 to 20).
			const string Input = "<c:Input><c:SidesCapabilities><c:SidesSupported><c:AllowedValue>OneSided</c:AllowedValue><c:AllowedValue>TwoSidedLongEdge</c:AllowedValue><c:AllowedValue>Folded</c:AllowedValue></c:SidesSupported></c:SidesCapabilities>"
				+ "<c:ScannerColorModeCapabilities><c:ScannerColorModeSupported><c:AllowedValue>FullColor</c:AllowedValue><c:AllowedValue>GrayScale</c:AllowedValue><c:AllowedValue>BlackAndWhite</c:AllowedValue></c:ScannerColorModeSupported></c:ScannerColorModeCapabilities>"
				+ "<c:EdgeEraseCapabilities><c:ManualValueCapabilities><c:EdgeEraseValuesSupported><c:MinimumAllowedValue><c:Top>0</c:Top><c:Bottom>1</c:Bottom></c:MinimumAllowedValue><c:MaximumAllowedValue><c:Top>50</c:Top><c:Bottom>20</c:Bottom></c:MaximumAllowedValue></c:EdgeEraseValuesSupported></c:ManualValueCapabilities></c:EdgeEraseCapabilities></c:Input>";
			// Template for one service entry: {0} is the service type and {1} the single colour
			// mode it allows. It is filled as Copy/FullColor and WorkflowScanning/BlackAndWhite.
			const string Service = "<c:CapabilitiesByService><c:ServiceType>{0}</c:ServiceType><c:DeviceJobProcessingCapabilities><c:Input><c:ScannerColorModeCapabilities><c:ScannerColorModeSupported><c:AllowedValue>{1}</c:AllowedValue></c:ScannerColorModeSupported></c:ScannerColorModeCapabilities></c:Input></c:DeviceJobProcessingCapabilities></c:CapabilitiesByService>";
			var doc = new XmlDocument();
			doc.LoadXml("<c:DeviceJobProcessingCapabilities xmlns:c=\"http://schemas.xerox.com/enterprise/eipjobcap/1\">" + Input
				+ "<c:DeviceJobProcessingCapabilitiesByServices>" + string.Format(Service, "Copy", "FullColor") + string.Format(Service, "WorkflowScanning", "BlackAndWhite") + "</c:DeviceJobProcessingCapabilitiesByServices></c:DeviceJobProcessingCapabilities>");

			// SettingValues is keyed by the Tokens names. The assertions drop null entries from
			// AvailableValues, so they hold whether or not a null choice is listed.
			var values = XeroxEIPDevice.ParseSupportedValues(doc.DocumentElement).SettingValues;

			// a value the ticket cannot name is left out
			Assert.Equal(new[] { JsonValue.FromValue(Sides.OneSided), JsonValue.FromValue(Sides.TwoSidedLongEdge) }, values[Tokens.Sides].AvailableValues.Where(v => !v.IsNull));
			// the scan service's own list replaces the general one; the copy service's is not read
			Assert.Equal(new[] { JsonValue.FromValue(ColorMode.BlackAndWhite) }, values[Tokens.ColorMode].AvailableValues.Where(v => !v.IsNull));
			// each side's edge erase range stands under its own name
			Assert.Equal(50, values[Tokens.EdgeEraseTop].Max.ToInt32());
			// Bottom's maximum of 20 comes from the general Input, since neither service entry
			// declares edge erase.
			Assert.Equal(20, values[Tokens.EdgeEraseBottom].Max.ToInt32());
		}
	}
}
