/*
 * Parses a last-user report holding one copy job and one scan-and-send job, using a resolver that
 * maps the report's user alias to an account and a domain. The test then checks that both entries
 * carry the resolved user and that each job's log items become its type, medium, page counts,
 * colour and duplex flags.
 */
using System.Linq;
using System.Xml;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Brother;
using Xunit;

namespace Renvolia.Tests.WES.Brother
{
	/// <summary>The report of the last user's jobs that a Brother device sends when the user leaves, recorded as the queue's external jobs</summary>
	public class BrotherTests
	{
		[Fact]
		public void Job_Report_Gives_One_Entry_Per_Job_Booked_To_The_Decoded_User()
		{
			var doc = new XmlDocument();
			doc.LoadXml(
				"<SerioEvent><LastUserLog><UserId>##K7P2</UserId><JobLogs>"
				+ "<JobLog func='Copy'><LogItem attr='DuplexPrintEnable'>true</LogItem><LogItem attr='PaperSize'>A3</LogItem><LogItem attr='NumColorPages'>2</LogItem><LogItem attr='NumMonoPages'>3</LogItem></JobLog>"
				+ "<JobLog func='ScanAndSend'><LogItem attr='ScanTo'>Smtp</LogItem><LogItem attr='ColorMode'>Mono</LogItem><LogItem attr='NumSendPages'>4</LogItem><LogItem attr='DocSize'>Unsupported</LogItem></JobLog>"
				+ "</JobLogs></LastUserLog></SerioEvent>");

			// The resolver maps only the report's alias to an account and domain; any other alias
			// would stay as it is under the given source.
			var entries = BrotherHelper.ParseAccounting(doc, "keyboard", alias => alias == "##K7P2" ? ("jdoe", "corp") : (alias, "keyboard")).ToList();

			Assert.Equal(2, entries.Count);
			Assert.All(entries, e => Assert.Equal(("jdoe", "corp"), (e.User, e.Domain)));

			var copy = entries[0];
			Assert.Equal("copy", copy.Type);
			// Two colour and three mono pages sum to five logical pages, while Pages holds the
			// mono count, three.
			Assert.Equal(("A3", 5, 2, 3), (copy.Media, copy.LogicalPages, copy.ColorPages, copy.Pages));
			Assert.True(copy.IsColor && copy.IsDuplex);

			var scan = entries[1];
			Assert.Equal("scan", scan.Type);
			Assert.Equal(DocumentStatusCode.Routed, scan.Status);
			// The unsupported document size reads as A4, NumSendPages gives the four logical
			// pages, and Mono gives no colour pages.
			Assert.Equal(("A4", 4, 0), (scan.Media, scan.LogicalPages, scan.ColorPages));
			Assert.False(scan.IsColor);
		}
	}
}
