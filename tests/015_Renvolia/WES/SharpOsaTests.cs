/*
 * Builds an OSA scan job with scanner settings, a next-scan-dialog flag, delivery details and both
 * an HTTP and an email destination. It serializes the job through a SOAP message builder into a
 * SOAP 1.1 envelope and parses that back as XML. It then reads each value by the sys-name of its
 * complex and property, checking that the JSON settings land under the scanner complex and that
 * the email destination is left out.
 */
using System.Collections.Generic;
using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.WES.Sharp;
using Renvolia.Web.Soap;
using Xunit;

namespace Renvolia.Tests.WES.Sharp
{
	/// <summary>The scan job that the server sets on a Sharp OSA device before it starts the scan</summary>
	public class SharpOsaTests
	{
		[Fact]
		public void Scan_Job_Sends_The_Settings_And_One_Destination_To_The_Device()
		{
			var job = new OsaScanSettings
			{
				Settings = new JsonObject { ["color-mode"] = "MONOCHROME", ["resolution"] = 300 },
				CustomizeNextScanDialog = true,
				TransfertProtocol = OsaTransfert.HTTP,
				FileName = "ticket-1",
				HttpDestination = new HttpDestinationSettings { Url = "http://127.0.0.1/scan", Method = "POST" },
				EmailDestinationSettings = new EmailDestinationSettings { To = new List<string> { "a@b.c" }, Cc = new List<string>(), Bcc = new List<string>() },
			};
			var builder = new SoapMessageBuilder();
			job.SerializeTo(builder);

			var xml = new XmlDocument();
			xml.LoadXml(builder.ToSoap11Envelope());
			// Matching on local-name() ignores whatever namespace prefixes the envelope uses; a
			// missing node yields null, so that assertion fails on the value instead of throwing.
			string Property(string complex, string name) => xml.SelectSingleNode($"//*[local-name()='complex'][@sys-name='{complex}']/*[local-name()='property'][@sys-name='{name}']")?.InnerText;

			Assert.Equal("MONOCHROME", Property("scanner", "color-mode"));
			// The integer setting 300 comes back as the text "300", since InnerText reads every
			// property as a string.
			Assert.Equal("300", Property("scanner", "resolution"));
			// The boolean flag is written in lowercase, as "true".
			Assert.Equal("true", Property("message", "next-scan-dialog"));
			Assert.Equal("HTTP", Property("delivery-info", "transfer-protocol"));
			Assert.Equal("ticket-1", Property("delivery-info", "file-name"));
			Assert.Equal("http://127.0.0.1/scan", Property("http-destination", "url"));
			// The HTTP destination wins: no mail is sent as well
			Assert.Null(xml.SelectSingleNode("//*[@sys-name='email-destination']"));
		}
	}
}
