using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Web.Soap;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.WES.Scan.HP;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class HPScanTests
	{
		private static string Field(XmlNode node, string xpath) => node.SelectSingleNode(xpath, HPSoapMessageBuilder.OXPdNamespaces)?.InnerText;

		[Fact]
		public void An_HP_Scan_Ticket_Carries_The_User_Settings_And_Defaults_The_Others()
		{
			// The settings the scan page sends, as the scan controller hands them on
			var settings = new JsonObject { ["FileType"] = "Tiff", ["DarknessAdjustment"] = 3, ["SharpnessAdjustment"] = 6, ["EnablePreview"] = "On" };
			var ticket = ScanTicket.FromSelectedValues(settings, null, "http://127.0.0.1:5753/1.0/Scan/T1/Receive");

			var doc = new XmlDocument();
			doc.LoadXml(HPSoapMessageBuilder.ValidateScanTicket(ticket).SoapMessageBuilder.ToSoap12Envelope());
			var xml = doc.SelectSingleNode("//scan:ValidateScanTicket2/scan:scanTicket", HPSoapMessageBuilder.OXPdNamespaces);
			Assert.NotNull(xml);

			Assert.Equal("Tiff", Field(xml, "scan:basicOptions/scan:fileType"));
			Assert.Equal("Value3", Field(xml, "scan:basicOptions/scan:darknessAdjustment"));
			// Sharpness goes up to 8, as the other adjustments
			Assert.Equal("Value6", Field(xml, "scan:basicOptions/scan:sharpnessAdjustment"));
			Assert.Equal("On", Field(xml, "scan:basicOptions/scan:previewMode"));
			// The progress dialog is always on; unset settings take the defaults
			Assert.Equal("On", Field(xml, "scan:basicOptions/scan:progressDialogMode"));
			Assert.Equal("Auto", Field(xml, "scan:basicOptions/scan:colorMode"));
			Assert.Equal("Off", Field(xml, "scan:basicOptions/scan:blankImageRemovalMode"));
			Assert.Null(Field(xml, "scan:basicOptions/scan:customLength"));
			Assert.Null(Field(xml, "scan:fileOptions/scan:tiffCompressionMode"));
			// The files go to the receiver, in one job; no callback was asked
			Assert.Equal("http://127.0.0.1:5753/1.0/Scan/T1/Receive", Field(xml, "scan:destination/common:uri"));
			Assert.Null(xml.SelectSingleNode("scan:callback", HPSoapMessageBuilder.OXPdNamespaces));
			Assert.Equal("Job", Field(xml, "scan:transmissionMode"));
		}

		[Fact]
		public void An_HP_Scan_Event_Reads_The_Job_Result_That_Triggers_The_Send()
		{
			const string scan = "http://www.hp.com/schemas/imaging/OXPd/service/scan/2010/04/14";
			var doc = new XmlDocument();
			doc.LoadXml("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><ScanJobEvent xmlns=\"" + scan + "\"><scanJobEventData>"
				+ "<eventCodesWithTimestamps><ScanJobEventCodeWithTimestamp><eventCode>JobCompleted</eventCode></ScanJobEventCodeWithTimestamp></eventCodesWithTimestamps>"
				+ "<status><resultCode>Succeeded</resultCode><isCancelable>false</isCancelable><totalImagesScanned>2</totalImagesScanned><totalImagesTransmitted>2</totalImagesTransmitted></status>"
				+ "</scanJobEventData></ScanJobEvent></s:Body></s:Envelope>");

			var evt = ScanJobEvent.ParseFrom(new SoapMessage(doc));
			Assert.Equal("JobCompleted", evt.EventCode);
			Assert.Equal(ScanJobResult.Succeeded, evt.ResultCode);
			Assert.Equal(2, evt.TotalImagesTransmitted);
			// States the device leaves out read as not started
			Assert.Equal(ScanStatus.NotStarted, evt.ScanningState);

			// An event without its status block gives nothing to act on
			doc.LoadXml("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><ScanJobEvent xmlns=\"" + scan + "\" /></s:Body></s:Envelope>");
			Assert.Null(ScanJobEvent.ParseFrom(new SoapMessage(doc)));
		}
	}
}
