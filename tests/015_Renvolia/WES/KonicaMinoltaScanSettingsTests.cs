using System.Linq;
using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.WES.KonicaMinolta;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.Scan.Models;
using Xunit;

namespace Renvolia.Tests.WES.KonicaMinolta
{
	/// <summary>A KM device's scan capabilities read as the settings a user may choose, and the chosen settings sent back as a start-job request</summary>
	public class KonicaMinoltaScanSettingsTests
	{
		private static XmlNode Capabilities(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml("<ScanFunctionInformation>" + xml + "</ScanFunctionInformation>");
			return doc.DocumentElement;
		}

		[Fact]
		public void Device_Lists_Read_As_The_Values_A_User_May_Choose()
		{
			var values = KmScanSettings.ParseDeviceSupportedValues(Capabilities(
				"<FileTypeList><FileType>1</FileType><FileType>3</FileType><FileType>99</FileType></FileTypeList>" +
				"<PdfEncryptionList><EnableList><Enable>1</Enable><Enable>2</Enable></EnableList></PdfEncryptionList>" +
				"<SignatureList><EnableList><Enable>1</Enable></EnableList></SignatureList>" +
				"<DespeckleList><Despeckle>2</Despeckle></DespeckleList>"));

			// a file type the device lists but that has no name is left out
			Assert.Equal(new JsonValue[] { JsonValue.FromValue(FileTypeValue.PDF), JsonValue.FromValue(FileTypeValue.Jpeg), JsonNull.Null }, values[KmScanSettings.Tokens.OutFileType].AvailableValues);
			// encryption is on at 2 (as the request sends it), a signature and despeckle at 1
			Assert.Equal(new JsonValue[] { false, true, JsonNull.Null }, values[KmScanSettings.Tokens.OutPdfEncryptionEnabled].AvailableValues);
			Assert.Equal(new JsonValue[] { true, JsonNull.Null }, values[KmScanSettings.Tokens.OutSignatureEnabled].AvailableValues);
			Assert.Equal(new JsonValue[] { false, JsonNull.Null }, values[KmScanSettings.Tokens.DespeckleEnabled].AvailableValues);
			// a list the device leaves out is not reported, rather than reported as allowing nothing
			Assert.False(values.ContainsKey(KmScanSettings.Tokens.ScanResolution));
		}
			[Fact]
		public void Chosen_Settings_Start_The_Scan_Toward_The_Servers_WebDav_Folder()
		{
			var chosen = new JsonObject
			{
				[KmScanSettings.Tokens.TicketId] = "t1",
				[KmScanSettings.Tokens.OutFileType] = JsonValue.FromValue(FileTypeValue.PDF),
				[KmScanSettings.Tokens.OutPageSettings] = JsonValue.FromValue(PageSettingsValue.MultiPage),
				[KmScanSettings.Tokens.OutPdfEncryptionEnabled] = true,
				[KmScanSettings.Tokens.ScanResolution] = JsonValue.FromValue(KmScanResolution.Res300x300),
			};
			var webDav = new WebDavConfiguration { Address = "127.0.0.1", Port = 443, Folder = "/km/Q1/t1", EnableSsl = true };

			var request = KmScanSettings.ToStartJobRequest(chosen, "WatchdocScan", 3, "17", KmFunctionVersion.ScanWeb_4_10, webDav, "jdoe", "Report", "h4sh");
			var doc = new XmlDocument();
			doc.LoadXml(request.Serialize(null).GetBody());
			var body = doc.DocumentElement;

			Assert.Equal("AppReqExtStartJob", body.LocalName);
			Assert.Equal("17", body.SelectSingleNode("Session/ID").InnerText);
			Assert.Equal("1", body.SelectSingleNode("ScanSetting/FileTypeSetting/Value").InnerText);
			Assert.Equal("2", body.SelectSingleNode("ScanSetting/FileTypeSetting/PdfEncryption/Value").InnerText);
			Assert.Equal("Report", body.SelectSingleNode("ScanSetting/FileTypeSetting/PDFDocumentProperties/Title").InnerText);
			Assert.Equal("jdoe", body.SelectSingleNode("ScanSetting/FileTypeSetting/PDFDocumentProperties/CreatedBy").InnerText);
			Assert.Equal("3", body.SelectSingleNode("ScanSetting/ResolutionSetting/Value").InnerText);
			// the ticket and the hash token come back with the scanned files
			Assert.Equal("t1", body.SelectSingleNode("ControlFileSetting/JobTicket/ID").InnerText);
			Assert.Equal("h4sh", body.SelectSingleNode("ControlFileSetting/CustomValue/ValueListList/ValueList[ID='hashtoken']/Value").InnerText);
			Assert.Equal("/km/Q1/t1", body.SelectSingleNode("ImageTransferProtocolSetting/WebDavConfiguration/Folder").InnerText);
		}
	}
}
