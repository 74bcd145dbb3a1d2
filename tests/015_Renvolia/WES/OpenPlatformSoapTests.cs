using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.WES.Models;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Xunit;

namespace Renvolia.Tests.WES.OpenPlatform
{
	/// <summary>The SOAP requests that the installer sends to a Toshiba OpenPlatform device, as the device reads them, and its check of the device's configuration through the server</summary>
	[Collection(Renvolia.Tests.WES.WesServer.Collection)]
	public class OpenPlatformSoapTests
	{
		/// <summary>
		/// Base of the namespace URIs the tests register; the suffixes select the
		/// DeviceConfiguration and Common schemas.
		/// </summary>
		private const string NS = "http://www.toshibatec.co.jp/e-STUDIO";

		private readonly Renvolia.Tests.WES.WesServer m_server;

		public OpenPlatformSoapTests(Renvolia.Tests.WES.WesServer server) => m_server = server;

		[Fact]
		public void Network_Settings_Request_Asks_For_Directory_Services_And_Odca_In_The_Session()
		{
			var command = OpenPlatformSoapMessageBuilder.ToshibaV1.GetNetworkSetting("tok-1");

			var xml = new XmlDocument();
			xml.LoadXml(command.SoapMessageBuilder.ToSoap11Envelope());
			var ns = new XmlNamespaceManager(xml.NameTable);
			ns.AddNamespace("dc", NS + "/DeviceService/DeviceConfiguration");
			ns.AddNamespace("c", NS + "/Common");

			Assert.Null(command.SoapMessageBuilder.SoapAction);
			Assert.Equal("tok-1", xml.SelectSingleNode("//c:sessionHeader/c:Token", ns)?.InnerText);
			// Exactly two names are expected, in this order: DirectoryServiceList, then ODCA.
			var items = xml.SelectNodes("//dc:getNetworkSetting/dc:NameList/c:Item", ns);
			Assert.Equal(2, items.Count);
			Assert.Equal("DirectoryServiceList", items[0].InnerText);
			Assert.Equal("ODCA", items[1].InnerText);
		}

		[Fact]
		public void Quota_Setting_Charges_A_Colour_Scan_At_The_Colour_Price_And_A_Black_Scan_At_The_Black_Price()
		{
			// Only the second price is filled in; its SmallColorSimplex 7 and SmallBWSimplex 2 are
			// expected as ColorScan and BlackScan.
			var command = OpenPlatformSoapMessageBuilder.ToshibaV1.SetQuotaManagementSetting("tok-1", new WesPrice(), new WesPrice { SmallBWSimplex = 2, SmallColorSimplex = 7 });

			var xml = new XmlDocument();
			xml.LoadXml(command.SoapMessageBuilder.ToSoap11Envelope());
			var ns = new XmlNamespaceManager(xml.NameTable);
			ns.AddNamespace("c", NS + "/Common");

			Assert.Equal("7", xml.SelectSingleNode("//c:Scan/c:ColorScan", ns)?.InnerText);
			Assert.Equal("2", xml.SelectSingleNode("//c:Scan/c:BlackScan", ns)?.InnerText);
		}

		[Fact]
		public async Task Configuration_Check_Of_A_Device_That_Fails_To_Give_Its_Directory_Services_Reports_A_Wrong_Configuration()
		{
			// the device gives its ODCA version, then fails the read of its settings with their directory services
			int reads = 0;
			// Only getNetworkSetting is scripted: the first call returns an enabled setting with
			// version V3.0, every later call an empty answer, and reads counts the calls.
			m_server.SoapDevice.Answers = name => name != "getNetworkSetting" ? null : ++reads == 1 ? "<NetworkSetting><Enable>true</Enable><SupportVersion>V3.0</SupportVersion></NetworkSetting>" : "";
			try
			{
				var (status, page) = await m_server.Get("/dsp/OpenPlatform/2.0/SoapManager/DeviceConfigurationCheckStatus?queueId=tosh2");
				// reads == 2 shows the server made the second read before reporting; on failure
				// the message gives the count and the page.
				Assert.True(status == HttpStatusCode.OK && page.Contains("Device have wrong configuration") && reads == 2, reads + " " + page);
			}
			finally { m_server.SoapDevice.Answers = null; }
		}
	}
}
