using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>The screens that the makers' devices load from the server, as their browsers ask for them: the login screen, the held jobs of a user who printed two, released or deleted from their details, and the refusal of a wrong password</summary>
	[Collection(WesServer.Collection)]
	public class MakerScreensTests
	{
		private readonly WesServer m_server;

		public MakerScreensTests(WesServer server) => m_server = server;

		/// <summary>Two documents that the user prints on the queue, held there for him</summary>
		private async Task<(string Title, string Other)> PrintTwo(string queue, string user)
		{
			string title = "Report " + Guid.NewGuid().ToString("N"), other = "Memo " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob(queue, user, title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob(queue, user, other));
			return (title, other);
		}

		/// <summary>The screen (or list) once it shows both jobs: the server analyses them first</summary>
		private static async Task<string> Listing(Func<Task<(HttpStatusCode Status, string Body)>> get, string title, string other)
		{
			var (status, body) = await get();
			for (int i = 0; i < 100 && !(body.Contains(title) && body.Contains(other)); i++, await Task.Delay(100)) (status, body) = await get();
			Assert.True(status == HttpStatusCode.OK && body.Contains(title) && body.Contains(other), body);
			return body;
		}

		private const string Credentials = "\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"pa55\",\"Domain\":null";
		private const string Wrong = "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"guess\",\"Domain\":null}";

		[Fact]
		public async Task Content_Roots_Serve_The_Files_That_The_Bundles_And_Apps_Name()
		{
			// a bundle of each maker's own files (their style sheets and scripts), and the icons of Lexmark's app; bundles of the shared roots' files (WES.Web: 2.0 tools, 3.0 common and scan scripts and style sheets) in a maker's and the simulators' applications
			foreach (var path in new[] { "/dsp/HP/Bundles/Jobs.js", "/dsp/HP/Bundles/Jobs_30.js", "/dsp/HP/Bundles/Scan_30.css", "/dsp/Simulator/Bundles/Jobs.js", "/dsp/WES30/Simulator/Bundles/Scan.js", "/dsp/HP/Bundles/wj15/Jobs.css", "/dsp/Sharp/Osa/Bundles/Choice_svga.css", "/dsp/Xerox/EIP/Bundles/10inch_30.css", "/dsp/KonicaMinolta/Bundles/JobDetails_webkit-full.css", "/dsp/Kyocera/HyPAS/Bundles/JobDetails_480x272.css", "/dsp/Lexmark/Esf/Bundles/A10_30.css", "/dsp/Epson/Bundles/ErrorSS.css", "/dsp/OpenPlatform/Bundles/wvga1-Choice.css", "/dsp/Samsung/Xoa/Bundles/JobDetails-svga.css", "/dsp/Brother/Bundles/JobDetails.js", "/dsp/Ricoh/Sop/Bundles/RicohDapi.js", "/dsp/sXP2/Bundles/Choice.css", "/dsp/Lexmark/Esf/3.0/Web/App/LXK01/AppData/IconSDK5", "/dsp/Lexmark/Esf/2.0/Web/App/LXK01/AppData/IconSDK4" })
			{
				var (status, body) = await m_server.Get(path);
				Assert.True(status == HttpStatusCode.OK, path + " " + body);
			}
		}

		/// <summary>A wrong password, refused with its reason in the answer's error field; the directory then holds the user's logins back for a tenth of a second, which is waited out for the tests that log him in next</summary>
		private async Task Refused(string rpc, string error, string deviceId = null)
		{
			var (_, body, _) = await m_server.Post(rpc, Wrong, deviceId: deviceId);
			Assert.Equal("InvalidUserCredentials", body.GetObject(error).Get<string>("Reason"));
			await Task.Delay(200);
		}

		/// <summary>A panel's browser opens the login screen, its form logs the user in through the RPC controller (read from the answer's field), the page that it names lists both jobs, and a wrong password is refused (the reason read from the answer's error field)</summary>
		private async Task<string> LogInToJobs(string queue, string login, string rpc, string redirect, string error)
		{
			var (title, other) = await PrintTwo(queue, "asmith");
			var (status, page) = await m_server.Get(login);
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("<form", page);

			var (_, body, _) = await m_server.Post(rpc, "{" + Credentials + "}");
			Assert.True(body.Get<string>(redirect, (string) null) != null, body.ToJson());
			string jobs = new Uri(new Uri("http://127.0.0.1" + login), body.Get<string>(redirect)).PathAndQuery;
			await Listing(() => m_server.Get(jobs), title, other);

			await Refused(rpc, error);
			// the login screen's script shows the refusal, read under the name that the answer gives it
			Assert.Matches(@"\." + error + @"\b", page);
			return jobs;
		}

		[Fact]
		public async Task HP_Panel_Logs_A_User_In_From_Its_Login_Screen_To_His_Jobs_And_Choice_And_Refuses_A_Wrong_Password()
		{
			// before any login, the choice screen sends the panel to the unknown user's screen, whose message the pack of the 2.0 screens (wes) gives
			var (_, page) = await m_server.Get("/dsp/HP/2.0/Web/Choice?queueId=hp1");
			Assert.Contains("Login?queueId=hp1", page);
			Assert.Contains("Utilisateur inconnu", page);

			Assert.Equal("/dsp/HP/2.0/Web/Jobs?queueId=hp1", await LogInToJobs("hp1", "/dsp/HP/2.0/Web/Login?queueId=hp1", "/dsp/HP/2.0/Rpc/Login?queueId=hp1", "url", "error"));
			(_, page) = await m_server.Get("/dsp/HP/2.0/Web/Choice?queueId=hp1");
			Assert.Contains("asmith: 2<", page);
		}

		[Fact]
		public async Task OpenPlatform_Choice_Screen_Sends_A_Logged_In_User_With_No_Self_Registration_To_His_Jobs()
		{
			var (title, other) = await PrintTwo("tosh2", "asmith");
			var (_, body, _) = await m_server.Post("/dsp/OpenPlatform/2.0/Rpc/Login?queueId=tosh2", "{" + Credentials + "}");
			Assert.True(body.Get<string>("Success", (string) null) == "Success", body.ToJson());
			// no self-registration is under way: the choice screen goes on to the jobs' screen, which lists both
			await Listing(() => m_server.Get("/dsp/OpenPlatform/2.0/Web/Choice?queueId=tosh2"), title, other);
		}

		[Theory]
		[InlineData("hp1", null, "/dsp/HP/2.0/Rpc/Login?queueId=hp1", "/dsp/HP/2.0/Web/Jobs?queueId=hp1")]
		[InlineData("kyo1", "KYO01", "/dsp/Kyocera/HyPAS/1.0/Auth/Login", "/dsp/Kyocera/HyPAS/1.0/Web/Jobs?DeviceId=KYO01&UISessionID=")]
		[InlineData("lxk1", "LXK01", "/dsp/Lexmark/Esf/1.0/Auth/Login", "/dsp/Lexmark/Esf/2.0/Web/Jobs?DeviceId=LXK01&UISessionID=")]
		public async Task Jobs_Screen_Of_A_User_Who_Has_One_Held_Job_Opens_Its_Details(string queue, string device, string login, string jobs)
		{
			string title = "Letter " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob(queue, "jdoe", title));
			var (_, body, _) = await m_server.Post(login, "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}", deviceId: device);
			string session = device == null ? "" : Uri.EscapeDataString(body.GetObject("Result").Get<string>("SessionId"));

			// the list sends the panel to the job's screen, in the session that it was given
			var page = await Listing(() => m_server.Get(jobs + session), title, title);
			Assert.Contains("rpc('Delete'", page);
			// its Print posts the body that the maker's RPC controller (WesWebRpcV2Controller) reads: the job's id as a key
			Assert.Matches("rpc\\('Print', \\{ '[^']+': \\[\\] \\}", page);
		}

		[Fact]
		public async Task Xerox_Panel_Logs_A_User_In_From_Its_Login_Screen_To_His_Jobs_And_Refuses_A_Wrong_Or_Missing_Password()
		{
			await LogInToJobs("xrx1", "/dsp/Xerox/EIP/2.0/xrx1/Web/LoginUser", "/dsp/Xerox/EIP/2.0/xrx1/Rpc/Login", "Action", "Error");
			var (status, body, _) = await m_server.Post("/dsp/Xerox/EIP/2.0/xrx1/Rpc/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"\"}");
			Assert.Equal((HttpStatusCode.BadRequest, "password"), (status, body.GetObject("Error").Get<string>("Param")));
		}

		[Fact]
		public async Task Epson_Panel_Logs_A_User_In_From_Its_Login_Screen_To_His_Jobs_And_Refuses_A_Wrong_Password()
		{
			// a user who has held jobs goes straight to them
			await LogInToJobs("eps1", "/dsp/Epson/1.0/Web/Login?queueId=eps1", "/dsp/Epson/1.0/Rpc/Login?queueId=eps1", "redirect", "err");
			// the error screen opens with its generic message
			var (status, page) = await m_server.Get("/dsp/Epson/1.0/Web/Error?queueId=eps1");
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("Login?queueId=eps1", page);
		}

		[Theory]
		[InlineData("hp2", "/dsp/HP/2.0/Rpc/", "url")]
		[InlineData("eps1", "/dsp/Epson/1.0/Rpc/", "redirect")]
		public async Task Panel_Releases_From_Its_Details_Screen_One_Of_The_Two_Held_Jobs_Of_A_User_To_The_Printer_Once_And_Deletes_The_Other(string queue, string rpc, string redirect)
		{
			var (title, other) = await PrintTwo(queue, "asmith");
			var (_, body, _) = await m_server.Post(rpc + "Login?queueId=" + queue, "{" + Credentials + "}");
			string url = body.Get<string>(redirect), jobs = await Listing(() => m_server.Get(url), title, other);

			// the job's details, whose Print posts the body that the maker's RPC controller reads: the job's id as a key, with its modifications
			var (_, page) = await m_server.Get(WebUtility.HtmlDecode(Regex.Match(jobs, "<a href=\"([^\"]*)\">" + title + "<").Groups[1].Value));
			Assert.Contains("<dd>" + title + "</dd>", page);
			string print = rpc + "Print?queueId=" + queue, release = "{\"" + Regex.Match(page, "return rpc\\('Print', \\{ '([^']*)': \\[\\] \\}").Groups[1].Value + "\":[]}";
			var (status, result, _) = await m_server.Post(print, release);
			Assert.True(status == HttpStatusCode.OK && result.Get<int>("TotalJobsCount") == 1, result.ToJson());
			Assert.Contains("showpage", await m_server.Sent());
			// tapped again once it has left the held jobs: nothing more is printed
			for (int i = 0; i < 50 && page.Contains(">" + title + "<"); i++, await Task.Delay(200)) (_, page) = await m_server.Get(url);
			(_, result, _) = await m_server.Post(print, release);
			Assert.Equal(0, result.Get<int>("TotalJobsCount"));
			Assert.False(m_server.Device.Pending());

			// the other one, deleted from its details
			(_, page) = await m_server.Get(WebUtility.HtmlDecode(Regex.Match(jobs, "<a href=\"([^\"]*)\">" + other + "<").Groups[1].Value));
			(_, result, _) = await m_server.Post(rpc + "Delete?queueId=" + queue, "{\"Ids\":[\"" + Regex.Match(page, "return rpc\\('Delete', \\{ Ids: \\['([^']*)'\\] \\}").Groups[1].Value + "\"]}");
			Assert.Equal("Success", result.GetObject("Data").GetArray("Results").GetObject(0).Get<string>("Result"));
		}

		/// <summary>The edit screen of the job of that title, opened from the jobs screen (or the details to which it sends a user who has one job), and the Edit of the RPC controller to which it posts, naming the job by its id</summary>
		public static async Task<string> EditOf(WesServerBase server, string jobs, string title, string rpc)
		{
			var (_, page) = await server.Get(WebUtility.HtmlDecode(Regex.Match(jobs, title + "<.*?<a href=\"([^\"]*)\">JobEdit<", RegexOptions.Singleline).Groups[1].Value));
			Assert.Contains("return rpc('Edit?id=' + encodeURIComponent('", page);
			return rpc + "Edit?id=" + Uri.EscapeDataString(Regex.Match(page, "rpc\\('Edit\\?id=' \\+ encodeURIComponent\\('([^']*)'\\), \\{ Ids: ").Groups[1].Value) + "&";
		}

		[Fact]
		public async Task HP_Panel_Edit_Screen_Refuses_A_Page_That_The_Job_Lacks_Then_Deletes_One_Of_Its_Two_Pages_And_Releases_It_To_The_Printer()
		{
			string title = "Slides " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("hp2", "asmith", title, 2));
			var (_, body, _) = await m_server.Post("/dsp/HP/2.0/Rpc/Login?queueId=hp2", "{" + Credentials + "}");
			string edit = await EditOf(m_server, await Listing(() => m_server.Get(body.Get<string>("url")), title, title), title, "/dsp/HP/2.0/Rpc/") + "queueId=hp2";

			// pages count from 0: a third one is refused, and the job stays held
			var (status, _, _) = await m_server.Post(edit, "{\"Ids\":[2]}");
			Assert.Equal(HttpStatusCode.BadRequest, status);
			// the second deleted: the pages to delete go on the job's finishing ticket, and it is released to the printer (whole: a queue that sends raw edits no spool, README)
			(status, body, _) = await m_server.Post(edit, "{\"Ids\":[1]}");
			Assert.True(status == HttpStatusCode.OK && body.GetObject("Data").GetArray("Results").GetObject(0).Get<string>("Result") == "Success", body.ToJson());
			Assert.Contains("showpage", await m_server.Sent());
		}

		[Theory]
		[InlineData("oki1", "/dsp/sXP2/2.0/Web/Login?QueueId=oki1", "/dsp/sXP2/2.0/Rpc/Login?QueueId=oki1", "Result")]
		[InlineData("km1", "/dsp/KonicaMinolta/2.0/km1/Web/Login", "/dsp/KonicaMinolta/2.0/Rpc/Login?queueId=km1", "Success")]
		public async Task Panel_Logs_A_User_In_From_Its_Login_Screen_On_The_Device_To_His_Jobs_And_Refuses_A_Wrong_Password(string queue, string login, string rpc, string redirect)
		{
			// the server logs the user in on the device (Oki's sXP-2 panel, KM's authentication application) before it sends him to his jobs
			await LogInToJobs(queue, login, rpc, redirect, "Error");
		}

		[Fact]
		public async Task Sharp_Panel_Once_Its_Device_Said_Hello_Logs_A_User_In_From_Its_Login_Screen_To_His_Jobs_And_Shows_The_Error_Screen()
		{
			// the device, started, says hello to the server (OSA), which subscribes to its events and answers
			string answer;
			using (var client = new WebClient())
			{
				client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
				client.Headers["SOAPAction"] = "\"\"";
				answer = await client.UploadStringTaskAsync($"http://127.0.0.1:{m_server.Port}/dsp/Sharp/Osa/1.0/Service", "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><Hello generic=\"1.0.0.19\" xmlns=\"urn:schemas-sc-jp:mfp:osa-1-1\">"
					+ "<credentials><account-id>admin</account-id><metadata><password>admin</password></metadata></credentials><device-info uuid=\"SHARP01\" osa-version=\"4.0\"><network-address>127.0.0.1</network-address></device-info>"
					+ "<xml-doc-acl><mfp-feature sys-name=\"PRINT\" allow=\"false\"/></xml-doc-acl><xml-doc-limits><limits sys-name=\"PRINT\"/></xml-doc-limits></Hello></s:Body></s:Envelope>");
			}
			Assert.Contains("<HelloResponse xmlns=\"urn:schemas-sc-jp:mfp:osa-1-1\">", answer);

			Assert.Equal("/dsp/Sharp/Osa/2.0/Web/Jobs?DeviceId=SHARP01", await LogInToJobs("sharp1", "/dsp/Sharp/Osa/2.0/Web/Login?DeviceId=SHARP01", "/dsp/Sharp/Osa/2.0/Rpc/Login?DeviceId=SHARP01", "redirect", "Error"));
			var (status, page) = await m_server.Get("/dsp/Sharp/Osa/2.0/Web/Error?DeviceId=SHARP01");
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("deviceId=SHARP01", page);
		}

		[Fact]
		public async Task Samsung_Application_Logs_A_User_In_And_Its_Browser_Shows_His_Jobs_Only_In_The_Session_It_Was_Given()
		{
			var (title, other) = await PrintTwo("sam1", "asmith");
			var (_, body, _) = await m_server.Post("/dsp/Samsung/Xoa/1.0/Auth/Login", "{" + Credentials + "}", deviceId: "SAM01");
			string session = body.GetObject("Result").Get<string>("SessionId");
			await Listing(() => m_server.Get("/dsp/Samsung/Xoa/1.0/Web/Jobs", deviceId: "SAM01", sessionId: session), title, other);

			// a session that the server did not give opens no screen
			var (status, _) = await m_server.Get("/dsp/Samsung/Xoa/1.0/Web/Jobs", deviceId: "SAM01", sessionId: Guid.NewGuid().ToString());
			Assert.Equal(HttpStatusCode.InternalServerError, status);
			await Refused("/dsp/Samsung/Xoa/1.0/Auth/Login", "Error", "SAM01");
		}

		[Theory]
		[InlineData("/dsp/Kyocera/HyPAS", "KYO01", "kyo1", "/dsp/Kyocera/HyPAS/1.0/Web/Jobs?DeviceId=KYO01&UISessionID=")]
		[InlineData("/dsp/Lexmark/Esf", "LXK01", "lxk1", "/dsp/Lexmark/Esf/2.0/Web/Jobs?DeviceId=LXK01&UISessionID=")]
		public async Task Java_Application_Logs_A_User_In_And_Its_Browser_Shows_The_Login_Screen_And_His_Jobs(string app, string device, string queue, string jobs)
		{
			var (title, other) = await PrintTwo(queue, "asmith");
			var (status, page) = await m_server.Get(app + "/3.0/Web/ClassicalLogin?deviceId=" + device);
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("<form", page);

			var (_, body, _) = await m_server.Post(app + "/1.0/Auth/Login", "{" + Credentials + "}", deviceId: device);
			string session = body.GetObject("Result").Get<string>("SessionId");
			await Listing(() => m_server.Get(jobs + Uri.EscapeDataString(session)), title, other);

			await Refused(app + "/1.0/Auth/Login", "Error", device);
		}

		[Fact]
		public async Task Ricoh_Panel_Logs_A_User_In_From_Its_Login_Screen_To_His_Jobs_And_Shows_The_Refusal_Of_A_Wrong_Password()
		{
			var (title, other) = await PrintTwo("ric1", "asmith");
			var (status, page) = await m_server.Get("/dsp/Ricoh/Sop/3.0/Web/ClassicalLogin?deviceId=RIC01");
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("<form", page);

			var (_, body, _) = await m_server.Post("/dsp/Ricoh/Sop/3.0/Rpc/Login?deviceId=RIC01", "{" + Credentials + "}");
			Assert.Equal(("Success", "Redirect"), (body.Get<string>("Result"), body.Get<string>("Action")));
			// the jobs screen gives the nonce with which its script lists the jobs
			(status, page) = await m_server.Get("/dsp/Ricoh/Sop/3.0/Web/Jobs?deviceId=RIC01");
			Assert.True(status == HttpStatusCode.OK, page);
			string nonce = Regex.Match(page, "var nonce = '([^']+)'").Groups[1].Value;
			await Listing(() => m_server.Get("/dsp/Ricoh/Sop/3.0/Rpc/Jobs?deviceId=RIC01", auth: nonce), title, other);
			// without it, the list is refused
			(status, _) = await m_server.Get("/dsp/Ricoh/Sop/3.0/Rpc/Jobs?deviceId=RIC01");
			Assert.Equal(HttpStatusCode.BadRequest, status);

			await Refused("/dsp/Ricoh/Sop/3.0/Rpc/Login?deviceId=RIC01", "Error");
			(_, page) = await m_server.Get("/dsp/Ricoh/Sop/3.0/Web/ClassicalLogin?deviceId=RIC01&error=InvalidUserCredentials");
			Assert.Contains("InvalidUserCredentials", page);
		}

		[Fact]
		public async Task Toshiba_Panel_Logs_A_User_In_From_Its_Login_Screen_To_His_Jobs_And_Refuses_A_Wrong_Password()
		{
			var (title, other) = await PrintTwo("tosh1", "asmith");
			var (status, page) = await m_server.Get("/dsp/OpenPlatform/3.0/Web/ClassicalLogin?deviceId=tosh1");
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("<form", page);
			// its banner (blank art)
			Assert.Equal(HttpStatusCode.OK, (await m_server.Get(Regex.Match(page, "<img src=\"([^\"]+)\"").Groups[1].Value)).Status);

			// the login leads to a page that opens, and the choice sends the user of the session to his jobs' screen
			var (_, body, cookie) = await m_server.Post("/dsp/OpenPlatform/3.0/Rpc/Login?deviceId=tosh1", "{" + Credentials + "}");
			Assert.True(body.Get<string>("Result") == "Success", body.ToJson());
			(status, page) = await m_server.Get(body.Get<string>("ActionParam"), cookie);
			Assert.True(status == HttpStatusCode.OK, page);
			(status, page) = await m_server.Get("/dsp/OpenPlatform/3.0/Web/Choice?deviceId=tosh1", cookie);
			Assert.True(status == HttpStatusCode.OK && page.Contains("rpc(\"Jobs\""), page);
			await Listing(() => m_server.Get("/dsp/OpenPlatform/3.0/Rpc/Jobs?deviceId=tosh1", cookie), title, other);

			await Refused("/dsp/OpenPlatform/3.0/Rpc/Login?deviceId=tosh1", "Error");
			// a workflow that the device stopped shows its reason
			(_, page) = await m_server.Get("/dsp/OpenPlatform/3.0/Web/WorkflowError?deviceId=tosh1&StatusReason=WaitNextOriginal");
			Assert.Contains("Jobs?queueId=tosh1", page);
		}

		[Fact]
		public async Task Toshiba_Panel_Logs_The_Administrator_In_With_The_Device_Password_Only()
		{
			// the device's password (the profile's default) logs the administrator in on the device; another is refused
			var (status, body, _) = await m_server.Post("/dsp/OpenPlatform/3.0/Rpc/AdminLogin?deviceId=tosh3", "{\"Password\":\"admin\"}");
			Assert.True(status == HttpStatusCode.OK, status + " " + body?.ToJson());
			(status, body, _) = await m_server.Post("/dsp/OpenPlatform/3.0/Rpc/AdminLogin?deviceId=tosh3", "{\"Password\":\"guess\"}");
			Assert.True(status == HttpStatusCode.Unauthorized, status + " " + body?.ToJson());
		}

		[Fact]
		public async Task Konica_Minolta_3_0_Jobs_Page_Lists_The_Two_Held_Jobs_And_Releases_One_And_Deletes_The_Other_Each_Call_With_The_Nonce_Of_The_Last_Answer()
		{
			var (title, other) = await PrintTwo("km1", "asmith");
			var (_, body, _) = await m_server.Post("/dsp/KonicaMinolta/3.0/Rpc/Login?deviceId=km1", "{" + Credentials + "}");
			Assert.True(body.Get<string>("Result") == "Success", body.ToJson());
			var (status, page) = await m_server.Get("/dsp/KonicaMinolta/3.0/km1/Web/Jobs");
			Assert.True(status == HttpStatusCode.OK, page);
			// the page's script sends the page's nonce, then that of each answer: the session accepts only the latest one that it issued
			string nonce = Regex.Match(page, "var nonce = '([^']+)'").Groups[1].Value;
			Assert.Matches(@"if \(r\.nonce \|\| r\.Nonce\) nonce = r\.nonce \|\| r\.Nonce;", page);
			async Task<JsonObject> Rpc(string action, string json = null)
			{
				string path = "/dsp/KonicaMinolta/3.0/Rpc/" + action + "?deviceId=km1";
				var answer = json == null ? CrystalJson.ParseObject((await m_server.Get(path, auth: nonce)).Body) : (await m_server.Post(path, json, auth: nonce)).Body;
				Assert.True(answer.Get<string>("nonce", (string) null) != null, answer.ToJson());
				nonce = answer.Get<string>("nonce");
				return answer;
			}

			JsonObject[] jobs = null;
			for (int i = 0; i < 100 && !(jobs?.Count(job => job.Get<string>("Title") == title || job.Get<string>("Title") == other) == 2); i++, await Task.Delay(100))
				jobs = (await Rpc("Jobs")).GetArray("Data").Select(job => job.AsObject()).ToArray();
			string released = jobs.Single(job => job.Get<string>("Title") == title).Get<string>("Id"), deleted = jobs.Single(job => job.Get<string>("Title") == other).Get<string>("Id");
			Assert.Equal(1, (await Rpc("Print", "{\"Jobs\":{\"" + released + "\":{}}}")).GetObject("Result").Get<int>("UnblockedJobsCount"));
			Assert.Contains("showpage", await m_server.Sent());
			await Rpc("Jobs");
			Assert.Equal("Success", (await Rpc("Delete", "{\"Ids\":[\"" + deleted + "\"]}")).GetObject("Result").GetArray("Deleted")[0].AsObject().Get<string>("Status"));
			Assert.DoesNotContain((await Rpc("Jobs")).GetArray("Data"), job => job.AsObject().Get<string>("Id") == deleted);
		}
	}
}
