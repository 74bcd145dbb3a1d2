using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES;
using Renvolia.WES.Samsung.XOA;
using Xunit;

namespace Renvolia.Tests.WES.Samsung
{
	/// <summary>The job logs that a Samsung XOA device sends to be accounted on its queue, and the pages that its browser loads in the session that its application opened</summary>
	[Collection(WesServer.Collection)]
	public class SamsungXoaTests
	{
		private readonly WesServer m_server;

		public SamsungXoaTests(WesServer server) => m_server = server;

		private static JsonObject CopyLog(string subType) => new JsonObject
		{
			["Id"] = 41, ["LoginId"] = "jdoe", ["Copies"] = 1, ["JobSubType"] = subType, ["JobName"] = "copy",
			["MonoSmallImpression"] = 3, ["ColorSmallImpression"] = 2, ["MonoSmallSheet"] = 2, ["ColorSmallSheet"] = 1,
			["JobSheets"] = JsonArray.FromValues(new[] { new JsonObject { ["IsDuplex"] = true, ["UniversalSizeX"] = 2100, ["UniversalSizeY"] = 2970 } }),
		};

		[Fact]
		public async Task Copy_Log_Is_Accounted_With_Its_Pages_And_An_Unknown_Kind_Is_Reported()
		{
			var errors = new List<(WesDeviceSessionHandler.AccountingErrorType, string)>();
			Task<Token> NoLogin(string user, CancellationToken ct) => Task.FromResult<Token>(null);

			var entry = await SamsungSessionHandler.ParseAccountingLog(CopyLog("LOG_SUBTYPE_JOB_COPY_NORMAL"), false, NoLogin, (token, code) => new HALLogEntry(), (type, job, user, kind, reason) => errors.Add((type, kind)), CancellationToken.None);

			Assert.Equal("copy", entry.Type);
			Assert.Equal("jdoe", entry.User);
			Assert.False(entry.LoginTrusted);
			Assert.Equal((5, 2, 3), (entry.LogicalPages, entry.ColorPages, entry.Pages));
			Assert.True(entry.IsColor && entry.IsDuplex && entry.IsPrinted);
			Assert.Empty(errors);

			Assert.Null(await SamsungSessionHandler.ParseAccountingLog(CopyLog("LOG_SUBTYPE_JOB_UNKNOWN"), false, NoLogin, (token, code) => new HALLogEntry(), (type, job, user, kind, reason) => errors.Add((type, kind)), CancellationToken.None));
			Assert.Equal((WesDeviceSessionHandler.AccountingErrorType.JobType, "LOG_SUBTYPE_JOB_UNKNOWN"), Assert.Single(errors));
		}

		[Fact]
		public async Task Browser_Carrying_The_Session_In_Its_Query_Opens_A_Job_From_The_List_Releases_It_From_Its_Page_And_Keeps_The_Session_When_Sent_Back()
		{
			string title = "Slides " + Guid.NewGuid().ToString("N"), other = title + " bis";
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("sam1", "jdoe", title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("sam1", "jdoe", other));

			// the device's application logs the user in; its browser then carries the device and the session in the query, without the headers
			var (_, body, _) = await m_server.Post("/dsp/Samsung/Xoa/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}", deviceId: "SAM01");
			string jobs = "/dsp/Samsung/Xoa/1.0/Web/Jobs?DeviceID=SAM01&UISessionID=" + body.GetObject("Result").Get<string>("SessionId");
			var (status, page) = await m_server.Get(jobs);
			for (int i = 0; i < 100 && !(page.Contains(">" + title + "<") && page.Contains(">" + other + "<")); i++, await Task.Delay(100)) (status, page) = await m_server.Get(jobs);
			Assert.True(page.Contains(">" + other + "<"), page);

			// the list's link opens the job's page, whose script releases it in the session: it reaches the device
			string details = WebUtility.HtmlDecode(Regex.Match(page, "<a href=\"([^\"]*)\">" + title + "<").Groups[1].Value);
			(status, page) = await m_server.Get(details);
			Assert.True(status == HttpStatusCode.OK && page.Contains("<dd>" + title + "</dd>"), page);
			var script = Regex.Match(page, "rpcUrl = '([^']*)', queueId = '([^']*)', deviceId = '([^']*)'(, uiSessionId = '([^']*)')?").Groups;
			string id = Regex.Match(page, "return rpc\\('Print', \\{ Ids: \\['([^']*)'\\] \\}").Groups[1].Value;
			(status, body, _) = await m_server.Post(script[1].Value + "Print?queueId=" + script[2].Value + "&DeviceId=" + script[3].Value + (script[5].Success ? "&UISessionID=" + script[5].Value : ""), "{\"Ids\":[\"" + id + "\"]}");
			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Contains("showpage", await m_server.Sent());

			// with one job left, the list sends the browser to its page in the session; so does the page of the released job, opened again by mistake
			for (int i = 0; i < 50 && !page.Contains("<dd>" + other + "</dd>"); i++, await Task.Delay(200)) (status, page) = await m_server.Get(jobs);
			Assert.True(status == HttpStatusCode.OK && page.Contains("<dd>" + other + "</dd>"), page);
			(status, page) = await m_server.Get(details);
			Assert.True(status == HttpStatusCode.OK && page.Contains("<dd>" + other + "</dd>"), page);
		}
	}
}
