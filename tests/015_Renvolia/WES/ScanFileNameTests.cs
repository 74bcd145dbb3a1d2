using System;
using System.IO;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class ScanFileNameTests
	{
		[Fact]
		public void A_Scan_File_Is_Named_From_Its_Destination_Template()
		{
			// A token reads its lease from the configuration
			var config = Path.Combine(Path.GetTempPath(), "scan-names-" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(config, "<config/>");
			Config.Load(config);
			File.Delete(config);
			var token = Token.Create();
			token.Account = @"CORP\jdoe";
			token.FullName = "John Doe";

			// Keywords ignore case, the longer name before its prefix, the account without its domain; the file keeps its extension
			Assert.Equal("John Doe-jdoe-Q1.pdf", ScanFileSender.GetCustomFileName("$user_name-$ACCOUNT-$QueueId", "page1.pdf", "Q1", token));
			// No template: the name the device gave
			Assert.Equal("page1.pdf", ScanFileSender.GetCustomFileName(" ", "page1.pdf", "Q1", token));

			// A home keyword stays until the user has a home folder
			Assert.Equal("$HOMEFOLDER/scans", ScanFileSender.ApplyKeywords("$HOMEFOLDER/scans", "Q1", token));
			token.HomeFolder = "/home/jdoe";
			Assert.Equal("/home/jdoe/scans", ScanFileSender.ApplyKeywords("$HOMEFOLDER/scans", "Q1", token));
		}
	}
}
