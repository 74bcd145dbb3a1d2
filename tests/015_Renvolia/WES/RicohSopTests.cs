/*
 * Posts a device login to the Ricoh SOP entry point, then runs hand-built job log records through
 * RicohSopSessionHandler.ParseAccountingLogs to see which become accounting entries. Job composes
 * one record from its general items and sub-logs, Plot is the duplex colour print sub-log the
 * records share, and Parse joins them into one JSON array while listing each user its login
 * callback is asked for.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Ricoh.Sop;
using Xunit;

namespace Renvolia.Tests.WES.Ricoh
{
	/// <summary>The login that a Ricoh SOP device sends to its entry of the server, and the job log that it uploads, read as the accounting of the jobs released and made there</summary>
	[Collection(WesServer.Collection)]
	public class RicohSopTests
	{
		private readonly WesServer m_server;

		public RicohSopTests(WesServer server) => m_server = server;

		[Fact]
		public async Task Device_Logs_A_User_In_And_A_Request_Without_Body_Is_Refused()
		{
			var (status, body, _) = await m_server.Post("/dsp/Ricoh/Sop/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}", deviceId: "RIC01");

			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal("jdoe", body.GetObject("Result").GetObject("User").Get<string>("Login"));

			(status, body, _) = await m_server.Post("/dsp/Ricoh/Sop/1.0/Auth/Login", "", deviceId: "RIC01");
			// The same entry point with an empty body answers with the error reason MissingBody
			// instead of a result.
			Assert.Equal("MissingBody", body.GetObject("Error").Get<string>("Reason"));
		}

		/// <summary>
		/// logId fills both logId and joblogNumber, and clientName carries the user as user:jdoe,
		/// which the entries give back as plain jdoe.
		/// </summary>
		private static string Job(string logId, string type, string state, params string[] subs)
			=> "{\"logProperty\":{\"logId\":\"" + logId + "\",\"generalLogItem\":["
			+ "{\"logName\":\"clientName\",\"logValue\":\"user:jdoe\"},{\"logName\":\"joblogNumber\",\"logValue\":\"" + logId + "\"},"
			+ "{\"logName\":\"originalType\",\"logValue\":\"" + type + "\"},{\"logName\":\"finishState\",\"logValue\":\"" + state + "\"}]},"
			+ "\"subLogProperty\":[" + string.Join(",", subs) + "]}";

		private const string Plot = "{\"subLogType\":\"destination.plot\",\"logItem\":[{\"logName\":\"plotPrintPages\",\"logValue\":5},{\"logName\":\"plotColorModeCount\",\"logValue\":\"fullcolor:2\"},"
			+ "{\"logName\":\"plotPaperSize\",\"logValue\":\"A4\"},{\"logName\":\"plotOutMode\",\"logValue\":\"duplex\"}]}";

		private static Task<(List<HALLogEntry> Entries, string LastLogId)> Parse(bool wesAccounting, List<string> logins, params string[] jobs)
			=> RicohSopSessionHandler.ParseAccountingLogs(
				CrystalJson.Parse("[" + string.Join(",", jobs) + "]").AsArray(),
				(user, ct) => { logins.Add(user); return Task.FromResult<Token>(null); },
				wesAccounting,
				CancellationToken.None);

		[Fact]
		public async Task Job_Log_Gives_The_Released_Print_With_Its_User_And_Sheets()
		{
			var logins = new List<string>();
			var (entries, lastLogId) = await Parse(true, logins,
				Job("41", "printer.print", "ended-normal", Plot),
				Job("42", "copy", "ended-incomplete", Plot),
				Job("43", "printer.storage", "ended-normal", Plot),
				Job("44", "scanner.deliver", "ended-normal", "{\"subLogType\":\"destination.network\",\"logItem\":[{\"logName\":\"desNetSendKind\",\"logValue\":\"smb\"},{\"logName\":\"desNetAddress\",\"logValue\":\":\\\\\\\\files\\\\scans\"}]}"));

			// an incomplete job and a document only stored are not accounted
			Assert.Equal(2, entries.Count);
			Assert.Equal("44", lastLogId);
			// jdoe is asked for twice, matching the two entries kept, with its user: prefix gone.
			Assert.Equal(new[] { "jdoe", "jdoe" }, logins);

			var print = entries[0];
			// SpoolerId is the job log number 41 read as an integer.
			Assert.Equal(("print", "jdoe", "41", (int?) 41), (print.Type, print.User, print.JobId, print.SpoolerId));
			// LogicalPages is plotPrintPages, 5; ColorPages is the 2 of fullcolor:2; Pages is the
			// 3 left, 5 - 2.
			Assert.Equal((5, 3, 2, "A4"), (print.LogicalPages, print.Pages, print.ColorPages, print.Media));
			Assert.True(print.IsDuplex && print.IsColor && print.IsPrinted);
			Assert.False(print.LoginTrusted);

			var scan = entries[1];
			// The JSON address reads :\\files\scans once unescaped; the entry keeps it without the
			// leading colon.
			Assert.Equal(("scan", @"\\files\scans", DocumentStatusCode.DocumentStored), (scan.Type, scan.Destination, scan.Status));
		}

		[Fact]
		public async Task Prints_Are_Not_Accounted_Without_The_Wes_Accounting_And_An_Unknown_Job_Type_Is_Dropped()
		{
			var logins = new List<string>();
			// The same print record, and one with an unknown original type, both yield nothing
			// when the WES accounting is off.
			var (entries, lastLogId) = await Parse(false, logins, Job("41", "printer.print", "ended-normal", Plot), Job("45", "hologram.print", "ended-normal", Plot));

			Assert.Empty(entries);
			Assert.Null(lastLogId);
			// With nothing accounted, no last log id comes back and the login callback is never
			// called.
			Assert.Empty(logins);
		}
	}
}
