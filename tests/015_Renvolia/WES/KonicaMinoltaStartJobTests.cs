/*
 * Builds start-job requests for a scan on a KM device, then reads the serialized body with XPath
 * to check the code each setting goes out as. Scan wraps the file-type settings a test passes in a
 * request whose other values are fixed. Body serializes that request with an auth key and parses
 * the XML, so each test calls Scan, then Body, then asserts on the elements. The last test adds
 * print or box settings to the same request and expects serialization to throw.
 */
using System;
using System.Xml;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.Scan.Models;
using Xunit;

namespace Renvolia.Tests.WES.KonicaMinolta
{
	/// <summary>The start-job request that a KM device gets when a user starts a scan from the panel</summary>
	public class KonicaMinoltaStartJobTests
	{
		/// <summary>
		/// Only the file-type settings vary between tests: session 17, application WatchdocScan
		/// number 3, resolution, originals, despeckle, separate scan and the WebDav folder are
		/// fixed here, and the asserts read these same values back.
		/// </summary>
		private static StartJobRequest Scan(FileTypeSettings fileType)
		{
			return new StartJobRequest
			{
				FunctionVersion = KmFunctionVersion.ScanWeb_4_10,
				ApplicationRegistration = new KmApplicationRegistration { AppId = "WatchdocScan", AppNo = 3 },
				SessionId = "17",
				ScanSettings = new ScanSettings
				{
					FileTypeSettings = fileType,
					Resolution = KmScanResolution.Res300x300,
					OriginalsSettings = new SettingDetails { ThinPaperOriginal = true, LongOriginal = false },
					DespeckleEnabled = true,
					SeparateScan = true,
				},
				ImageTransferProtocolSettings = new ImageTransferProtocolSettings
				{
					Protocol = ImgTransfertProtocol.WebDav,
					WebDavConfiguration = new WebDavConfiguration { Address = "127.0.0.1", Port = 443, Folder = "/km/Q1/t1", EnableSsl = true },
				},
			};
		}

		private static XmlElement Body(StartJobRequest request)
		{
			var doc = new XmlDocument();
			// The key given to Serialize comes back under OperatorInfo/AuthKey, and the root
			// element of the parsed body is the request itself.
			doc.LoadXml(request.Serialize("key").GetBody());
			return doc.DocumentElement;
		}

		[Fact]
		public void Scan_Settings_Go_Out_In_The_Codes_Of_Each_Element()
		{
			// A PDF with page separation every 2 pages and high encryption, so every optional part
			// of FileTypeSetting is written.
			var body = Body(Scan(new FileTypeSettings
			{
				FileType = FileTypeValue.PDF,
				PageSettings = new PageSettings { Value = PageSettingsValue.PageSeparation, SeparationNumber = 2 },
				PdfEncryption = new PdfEncryption { Enabled = true, Level = EncryptionLevel.High2 },
			}));

			Assert.Equal("AppReqExtStartJob", body.LocalName);
			Assert.Equal("key", body.SelectSingleNode("OperatorInfo/AuthKey").InnerText);
			Assert.Equal("WatchdocScan", body.SelectSingleNode("ApplicationRegistration/ID").InnerText);
			Assert.Equal("3", body.SelectSingleNode("ApplicationRegistration/No").InnerText);
			Assert.Equal("17", body.SelectSingleNode("Session/ID").InnerText);

			var scan = body.SelectSingleNode("ScanSetting");
			// PDF goes out as 1, SeparationNumber keeps its 2, EncryptionLevel.High2 goes out as 3
			// and Res300x300 as 3.
			Assert.Equal("1", scan.SelectSingleNode("FileTypeSetting/Value").InnerText);
			Assert.Equal("2", scan.SelectSingleNode("FileTypeSetting/PageSetting/SeparationNumber").InnerText);
			// encryption on is 2, and the extraction right, left unset, is sent as allowed (2)
			Assert.Equal("2", scan.SelectSingleNode("FileTypeSetting/PdfEncryption/Value").InnerText);
			Assert.Equal("3", scan.SelectSingleNode("FileTypeSetting/PdfEncryption/EncryptionLevelSetting/Value").InnerText);
			Assert.Equal("2", scan.SelectSingleNode("FileTypeSetting/PdfEncryption/Extraction/Value").InnerText);
			Assert.Equal("3", scan.SelectSingleNode("ResolutionSetting/Value").InnerText);
			// Flags go out in each element's own codes: ThinPaperOriginal true is 1 and
			// LongOriginal false is 2, Despeckle true is 1 but SeparateScan true is 2, and
			// ZFoldedOriginal, left unset, is not written at all.
			Assert.Equal("1", scan.SelectSingleNode("OriginalSetting/SettingDetails/ThinPaperOriginal").InnerText);
			Assert.Equal("2", scan.SelectSingleNode("OriginalSetting/SettingDetails/LongOriginal").InnerText);
			Assert.Null(scan.SelectSingleNode("OriginalSetting/SettingDetails/ZFoldedOriginal"));
			Assert.Equal("1", scan.SelectSingleNode("Despeckle/Value").InnerText);
			Assert.Equal("2", scan.SelectSingleNode("SeparateScan/Value").InnerText);

			var transfer = body.SelectSingleNode("ImageTransferProtocolSetting");
			// WebDav goes out as type 2, and with EnableSsl true both the transfer's encryption
			// and the WebDav SSL setting are sent as 2.
			Assert.Equal("2", transfer.SelectSingleNode("Type").InnerText);
			Assert.Equal("2", transfer.SelectSingleNode("ImageTransfert/Security/Encription/Enable").InnerText);
			Assert.Equal("/km/Q1/t1", transfer.SelectSingleNode("WebDavConfiguration/Folder").InnerText);
			Assert.Equal("2", transfer.SelectSingleNode("WebDavConfiguration/SslSetting/Enable").InnerText);
		}

		[Fact]
		public void Unencrypted_Multi_Page_Scan_Sends_No_Encryption_Or_Separation_Details()
		{
			// SeparationNumber 2 and level High2 are still set here, so the nulls below show that
			// these details are dropped for MultiPage and for encryption off, not only when they
			// are unset.
			var body = Body(Scan(new FileTypeSettings
			{
				FileType = FileTypeValue.Jpeg,
				PageSettings = new PageSettings { Value = PageSettingsValue.MultiPage, SeparationNumber = 2 },
				PdfEncryption = new PdfEncryption { Enabled = false, Level = EncryptionLevel.High2 },
			}));

			var fileType = body.SelectSingleNode("ScanSetting/FileTypeSetting");
			Assert.Null(fileType.SelectSingleNode("PageSetting/SeparationNumber"));
			// With encryption off, PdfEncryption/Value is still sent, as 1, even for a Jpeg file
			// type.
			Assert.Equal("1", fileType.SelectSingleNode("PdfEncryption/Value").InnerText);
			Assert.Null(fileType.SelectSingleNode("PdfEncryption/EncryptionLevelSetting"));
			Assert.Null(fileType.SelectSingleNode("PdfEncryption/Extraction"));
		}

		[Fact]
		public void Print_And_Box_Jobs_Are_Not_Started()
		{
			// Scan(null) leaves no file-type settings; adding print or box settings makes
			// Serialize throw NotImplementedException, here with a null auth key.
			var print = Scan(null);
			print.PrintSettings = new PrintSettings();
			Assert.Throws<NotImplementedException>(() => print.Serialize(null));

			var box = Scan(null);
			box.BoxSettings = new BoxSettings { BoxId = 1 };
			Assert.Throws<NotImplementedException>(() => box.Serialize(null));
		}
	}
}
