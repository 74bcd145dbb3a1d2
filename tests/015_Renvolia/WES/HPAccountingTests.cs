/*
 * Builds a SOAP job accounting table with one scan-to-email job and checks the single entry the
 * parser returns. It checks the entry's type, user, recipients, completion and page counts, which
 * come from the sheet and image counters. The same XML with a failed done status is parsed again
 * to check the error status.
 */
using System.Linq;
using System.Xml;
using Renvolia.Watchdoc.HAL;
using Renvolia.Web.Soap;
using Renvolia.WES.HP;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class HPAccountingTests
	{
		/// <summary>
		/// With exponent 0 the counter reads as its significand, so Counter("TotalSheets", 2)
		/// stands for 2.
		/// </summary>
		private static string Counter(string name, int value) => "<Counter><CounterName>" + name + "</CounterName><FixedPointNumber><Significand>" + value + "</Significand><Exponent>0</Exponent></FixedPointNumber></Counter>";

		[Fact]
		public void An_HP_Scan_To_Email_Is_Logged_With_Its_Recipients_And_Counted_Sides()
		{
			var doc = new XmlDocument();
			var xml = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><JobAccountingTable><JobAccountingData>"
				+ "<JobInfo><UUID>5f0c</UUID><Ordinal>12</Ordinal><JobStartedTimestamp>2024-03-01T10:00:00</JobStartedTimestamp><JobDoneTimestamp>2024-03-01T10:01:00</JobDoneTimestamp>"
				+ "<JobDoneStatus>Success</JobDoneStatus><JobCategory>Scan</JobCategory><DataSource>Scanner</DataSource><Destinations><Destination>Email</Destination></Destinations></JobInfo>"
				+ "<UserInfo><UserName>jdoe</UserName></UserInfo>"
				+ "<EmailInfo><ToAddresses><ToAddress><EmailAddress>a@corp</EmailAddress></ToAddress><ToAddress><EmailAddress>b@corp</EmailAddress></ToAddress></ToAddresses>"
				+ "<DeliveredFilesInfo><FileSummaries><TotalDataSize>2048</TotalDataSize><FilenameBase>scan</FilenameBase><FilenameExtension>.pdf</FilenameExtension></FileSummaries></DeliveredFilesInfo></EmailInfo>"
				+ "<ScanInfo>" + Counter("TotalSheets", 2) + Counter("TotalImages", 4) + "<FirstScannedSheet><MediaSizeID>Custom</MediaSizeID></FirstScannedSheet></ScanInfo>"
				+ "</JobAccountingData></JobAccountingTable></s:Body></s:Envelope>";
			doc.LoadXml(xml);

			// Single also asserts that the table yields exactly one entry.
			var entry = HPAccountingLogParser.ParseJobAccountingTable(null, new SoapMessage(doc)).Single();

			Assert.Equal("scan", entry.Type);
			Assert.Equal("jdoe", entry.User);
			// The two recipient addresses are joined with a semicolon in document order.
			Assert.Equal("a@corp;b@corp", entry.Destination);
			Assert.True(entry.IsCompleted);
			Assert.False(entry.IsPrinted);
			// Two sheets, four images: a duplex scan
			Assert.Equal(2, entry.Pages);
			Assert.Equal(4, entry.LogicalPages);
			Assert.True(entry.IsDuplex);

			// A scan that failed keeps its error status
			doc.LoadXml(xml.Replace("<JobDoneStatus>Success<", "<JobDoneStatus>Failed<"));
			// The replacement matches only the done-status element, so everything else in the job
			// stays as in the successful case.
			Assert.Equal(DocumentStatusCode.Error, HPAccountingLogParser.ParseJobAccountingTable(null, new SoapMessage(doc)).Single().Status);
		}
	}
}
