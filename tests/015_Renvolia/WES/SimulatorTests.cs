using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Renvolia.Tests.WES;
using Xunit;

namespace Renvolia.Tests.WES.Simulator
{
	/// <summary>The WES simulators (2.0 and 3.0) of the server's web server, playing a terminal on a queue as a device calls their RPC entries</summary>
	[Collection(WesServer.Collection)]
	public class SimulatorTests
	{
		private readonly WesServer m_server;

		public SimulatorTests(WesServer server) => m_server = server;

		[Fact]
		public async Task Simulator_Logs_A_User_In_And_Sends_It_To_Its_Jobs()
		{
			var (status, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}");

			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal("Success", body.Get<string>("Success"));
			Assert.Equal("/dsp/Simulator/2.0/Web/Jobs?queueId=lab1", body.Get<string>("Url"));
		}

		[Fact]
		public async Task Simulator_Refuses_A_Wrong_Password_An_Unknown_Mode_And_A_Missing_Password()
		{
			var (status, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"guess\",\"Domain\":null}");
			Assert.Equal("InvalidUserCredentials", body.GetObject("Error").Get<string>("Reason"));

			(status, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"retina\",\"Login\":\"jdoe\"}");
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("InvalidArgument", "Mode"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));

			(status, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":null,\"Domain\":null}");
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("MissingArgument", "password"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}

		[Fact]
		public async Task Simulator30_Refuses_A_Release_Before_Login_And_Logs_A_User_In_With_Its_Cookie()
		{
			var (status, body, _) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Print?deviceId=lab1", "{\"Jobs\":{\"j1\":{}}}");
			// no release before the user logged in
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal("InvalidSessionId", body.GetObject("Error").Get<string>("Reason"));

			(status, body, var cookie) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"pa55\"}");
			Assert.True(body.Get<string>("Result") == "Success", body.ToJson());
			Assert.Equal(("Success", "Redirect", "/dsp/WES30/Simulator/Jobs?deviceId=lab1"), (body.Get<string>("Result"), body.Get<string>("Action"), body.Get<string>("ActionParam")));
			Assert.StartsWith("WESAuth=", cookie);
		}

		[Fact]
		public async Task Simulator30_Refuses_A_Login_Mode_That_The_Profile_Turns_Off()
		{
			var (_, body, _) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab1", "{\"Mode\":\"card\",\"Login\":\"04A1B2C3\"}");

			Assert.Equal("Error", body.Get<string>("Result"));
			Assert.Equal(("InvalidArgument", "LoginMode"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}

		[Fact]
		public async Task Simulator30_A_Badge_Shows_Its_User_The_Jobs_Held_For_Him_Releases_One_Deletes_The_Other_Until_The_Login_Page_Ends_The_Session()
		{
			// printed on the device's queue by an IPP client; held there for its user
			string title = "Report " + Guid.NewGuid().ToString("N"), other = title + " bis";
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("lab2", "asmith", title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("lab2", "asmith", other));

			var (_, body, cookie) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab2", "{\"Mode\":\"card\",\"Login\":\"04A1B2C3\"}");
			Assert.True(body.Get<string>("Result") == "Success", body.ToJson());
			// the held jobs of the badge's user, read with the session's cookie (the list reads its messages from the wes_v3 language pack), once the server has analysed them
			JsonObject held = null, kept = null;
			for (int i = 0; i < 100 && (held == null || kept == null); i++, await Task.Delay(100)) (held, kept) = (await HeldJob("lab2", cookie, title), await HeldJob("lab2", cookie, other));
			Assert.NotNull(held);
			Assert.NotNull(kept);
			Assert.Equal((1, "OK"), (held.Get<int>("Pages"), held.Get<string>("Status")));

			// a gateway queue has no printer of its own: the release goes through its custom output to the device, and the job leaves the held list
			var (status, release, _) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Print?deviceId=lab2", "{\"Jobs\":{\"" + held.Get<string>("Id") + "\":{}}}", cookie);
			Assert.True(status == HttpStatusCode.OK, release.ToJson());
			Assert.Equal((false, 1, "Success"), (release.GetObject("Result").Get<bool>("HasErrors"), release.GetObject("Result").Get<int>("UnblockedJobsCount"), release.GetObject("Result").GetArray("Jobs").GetObject(0).Get<string>("Status")));
			var accept = m_server.Device.AcceptTcpClientAsync();
			Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(20000)));
			using (var device = await accept)
			using (var spool = new StreamReader(device.GetStream()))
			{
				Assert.Contains("showpage", await spool.ReadToEndAsync());
			}
			JsonObject after = held;
			for (int i = 0; i < 50 && after != null; i++, await Task.Delay(200)) after = await HeldJob("lab2", cookie, title);
			Assert.True(after == null, after?.ToJson());
			// released once: a second release finds no held job and prints nothing
			(_, release, _) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Print?deviceId=lab2", "{\"Jobs\":{\"" + held.Get<string>("Id") + "\":{}}}", cookie);
			Assert.Equal(0, release.GetObject("Result").Get<int>("UnblockedJobsCount"));
			Assert.False(m_server.Device.Pending());
			// the user deletes the other one (the server keeps its jobs from one start to the next)
			(_, body, _) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Delete?deviceId=lab2", "{\"Ids\":[\"" + kept.Get<string>("Id") + "\"]}", cookie);
			Assert.Equal("Success", body.GetObject("Result").GetArray("Deleted").GetObject(0).Get<string>("Status"));

			// the device back on its login page ends the session: its cookie no longer reads the jobs
			await m_server.Get("/dsp/WES30/Simulator/ClassicalLogin?deviceId=lab2", cookie);
			var (_, jobs) = await m_server.Get("/dsp/WES30/Simulator/Rpc/Jobs?deviceId=lab2", cookie);
			Assert.Equal("InvalidSessionId", CrystalJson.ParseObject(jobs).GetObject("Error").Get<string>("Reason"));
		}

		[Fact]
		public async Task Simulator30_Screens_Show_A_Badge_User_Both_His_Held_Jobs_Which_He_Releases_One_After_The_Other_Then_Logs_Out()
		{
			string title = "Memo " + Guid.NewGuid().ToString("N"), other = title + " bis";
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("lab2", "asmith", title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("lab2", "asmith", other));

			// the device opens its login screen: Login sends it to the classical one, for the same device, whose forms post to the RPC controller
			var (status, page) = await m_server.Get("/dsp/WES30/Simulator/Login?deviceId=lab2");
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("<form onsubmit=\"return rpc('Login', { Mode: 'card'", page);
			Assert.Contains("var rpcUrl = '/dsp/WES30/Simulator/Rpc/', deviceId = 'lab2';", page);
			// its banner, a blank image
			Assert.Equal(HttpStatusCode.OK, (await m_server.Get(Regex.Match(page, "<img src=\"([^\"]*)\"").Groups[1].Value)).Status);
			var (_, body, cookie) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab2", "{\"Mode\":\"card\",\"Login\":\"04A1B2C3\",\"Password\":null,\"CardId\":\"\"}");
			Assert.True(body.Get<string>("Result") == "Success", body.ToJson());

			// the jobs screen that the login leads to lists, by its script, the jobs that the RPC controller reads for the user
			(status, page) = await m_server.Get(body.Get<string>("ActionParam"));
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("return rpc(\"Jobs\", null, function (r) {", page);
			JsonObject held = null, kept = null;
			for (int i = 0; i < 100 && (held == null || kept == null); i++, await Task.Delay(100)) (held, kept) = (await HeldJob("lab2", cookie, title), await HeldJob("lab2", cookie, other));
			Assert.NotNull(held);
			Assert.NotNull(kept);

			// released one after the other, as the screen's Print posts them: both reach the device
			foreach (var job in new[] { held, kept })
			{
				var (_, release, _) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Print?deviceId=lab2", "{\"Jobs\":{\"" + job.Get<string>("Id") + "\":{}}}", cookie);
				Assert.Equal(1, release.GetObject("Result").Get<int>("UnblockedJobsCount"));
				Assert.Contains("showpage", await m_server.Sent());
			}

			// the screen's link back to the login screen logs the user out
			Assert.Contains("<a href=\"/dsp/WES30/Simulator/Login?deviceId=lab2\">", page);
			await m_server.Get("/dsp/WES30/Simulator/Login?deviceId=lab2");
			var (_, jobs) = await m_server.Get("/dsp/WES30/Simulator/Rpc/Jobs?deviceId=lab2", cookie);
			Assert.Equal("InvalidSessionId", CrystalJson.ParseObject(jobs).GetObject("Error").Get<string>("Reason"));
		}

		[Fact]
		public async Task Simulator_Screens_Show_A_User_His_Held_Jobs_And_Release_One_From_Its_Details_Then_Open_The_Details_Of_The_Last()
		{
			string title = "Note " + Guid.NewGuid().ToString("N"), other = title + " bis";
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("lab1", "jdoe", title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("lab1", "jdoe", other));

			// the login screen offers the keyboard mode of the profile (PUK); a mistyped code is refused, the right one leads to the jobs screen
			var (status, page) = await m_server.Get("/dsp/Simulator/2.0/Web/Login?queueId=lab1");
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("return rpc('Login', { Mode: 'puk', Login: this.Login.value, Password: this.Password.value || null, Domain: 'corp' })", page);
			var (_, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"puk\",\"Login\":\"778890\",\"Password\":null,\"Domain\":\"corp\"}");
			Assert.Equal("InvalidUserCredentials", body.GetObject("Error").Get<string>("Reason"));
			(_, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"puk\",\"Login\":\"778899\",\"Password\":null,\"Domain\":\"corp\"}");
			string jobs = body.Get<string>("Url");

			// both held jobs are listed, once the server has analysed them, each opening its details
			for (int i = 0; i < 100 && !(page.Contains(">" + title + "<") && page.Contains(">" + other + "<")); i++, await Task.Delay(100)) (status, page) = await m_server.Get(jobs);
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains(">" + other + "<", page);
			string details = WebUtility.HtmlDecode(Regex.Match(page, "<a href=\"([^\"]*)\">" + title + "<").Groups[1].Value);
			(_, page) = await m_server.Get(details);
			string id = Regex.Match(page, "return rpc\\('Print', \\{ Ids: \\['([^']*)'\\] \\}").Groups[1].Value;
			Assert.Contains("<dd>" + title + "</dd>", page);

			// released from its details: it reaches the device
			(_, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Print?queueId=lab1", "{\"Ids\":[\"" + id + "\"]}");
			Assert.Equal("Success", body.GetObject("Data").GetArray("Results").GetObject(0).Get<string>("Result"));
			Assert.Contains("showpage", await m_server.Sent());

			// with one job left, the jobs screen opens its details
			for (int i = 0; i < 50 && !page.Contains("<dd>" + other + "</dd>"); i++, await Task.Delay(200)) (status, page) = await m_server.Get(jobs);
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("<dd>" + other + "</dd>", page);
			id = Regex.Match(page, "return rpc\\('Delete', \\{ Ids: \\['([^']*)'\\] \\}").Groups[1].Value;
			(_, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Delete?queueId=lab1", "{\"Ids\":[\"" + id + "\"]}");
			Assert.Equal("Success", body.GetObject("Data").GetArray("Results").GetObject(0).Get<string>("Result"));
		}

		[Fact]
		public async Task Simulator_Edit_Screen_Takes_The_Pages_To_Delete_Of_A_Held_Job_As_Far_As_The_Rewriting_Of_Its_Spool()
		{
			string title = "Draft " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("lab1", "jdoe", title, 2));
			var (_, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}");
			string jobs = body.Get<string>("Url"), page = "";
			for (int i = 0; i < 100 && !page.Contains(title); i++, await Task.Delay(100)) (_, page) = await m_server.Get(jobs);
			string edit = await MakerScreensTests.EditOf(m_server, page, title, "/dsp/Simulator/2.0/Rpc/") + "queueId=lab1";

			// the job found (its own user's) and the page valid, the edit stops where its spool is rewritten, which only a job of the Windows spooler allows (README)
			(_, body, _) = await m_server.Post(edit, "{\"Ids\":[1]}");
			Assert.Equal("Job transformation failed", body.GetObject("Error").Get<string>("Message"));

			// still held: deleted, for the user's other tests
			string id = Uri.UnescapeDataString(Regex.Match(edit, "id=([^&]*)").Groups[1].Value);
			(_, body, _) = await m_server.Post("/dsp/Simulator/2.0/Rpc/Delete?queueId=lab1", "{\"Ids\":[\"" + id + "\"]}");
			Assert.Equal("Success", body.GetObject("Data").GetArray("Results").GetObject(0).Get<string>("Result"));
		}

		/// <summary>The job of that title in the list of held jobs that the device's session reads</summary>
		private async Task<JsonObject> HeldJob(string device, string cookie, string title)
		{
			var (status, jobs) = await m_server.Get("/dsp/WES30/Simulator/Rpc/Jobs?deviceId=" + device, cookie);
			Assert.True(status == HttpStatusCode.OK, jobs);
			return CrystalJson.ParseObject(jobs).GetArray("Data").Select(job => job.AsObject()).FirstOrDefault(job => job.Get<string>("Title") == title);
		}

		[Fact]
		public async Task Simulator30_Logs_A_User_In_By_Pin_And_Refuses_A_Wrong_Pin_A_User_Without_Pin_An_Unknown_Badge_And_A_Missing_Pin()
		{
			var (_, body, cookie) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab1", "{\"Mode\":\"loginpin\",\"Login\":\"asmith\",\"Password\":\"4321\"}");
			Assert.True(body.Get<string>("Result") == "Success", body.ToJson());
			Assert.StartsWith("WESAuth=", cookie);

			foreach (var (device, login) in new[] { ("lab1", "{\"Mode\":\"loginpin\",\"Login\":\"asmith\",\"Password\":\"1234\"}"), ("lab1", "{\"Mode\":\"loginpin\",\"Login\":\"jdoe\",\"Password\":\"4321\"}"), ("lab2", "{\"Mode\":\"card\",\"Login\":\"FFFF0000\"}") })
			{
				(_, body, cookie) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=" + device, login);
				Assert.Equal(("Error", "InvalidUserCredentials", null), (body.Get<string>("Result"), body.GetObject("Error").Get<string>("Reason"), cookie));
			}

			// the PIN left out
			(_, body, _) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab1", "{\"Mode\":\"loginpin\",\"Login\":\"asmith\"}");
			Assert.Equal(("InvalidArgument", "Password"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}
	}
}
