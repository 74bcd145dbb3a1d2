using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.WES.Canon
{
	/// <summary>The requests that a Canon MEAP device (a Java terminal) sends to its entry of the server, naming itself by its device id</summary>
	[Collection(WesServer.Collection)]
	public class CanonMeapTests
	{
		private readonly WesServer m_server;

		public CanonMeapTests(WesServer server) => m_server = server;

		[Fact]
		public async Task Device_Logs_A_User_In_And_Refuses_A_Login_Without_Password()
		{
			var (status, body, _) = await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"pa55\",\"Domain\":null}", deviceId: "CANON01");

			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal("asmith", body.GetObject("Result").GetObject("User").Get<string>("Login"));
			Assert.False(body.GetObject("Result").Get<bool>("HasJobs"));

			(status, body, _) = await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":null,\"Domain\":null}", deviceId: "CANON01");
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("MissingArgument", "Request.Password"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}

		[Fact]
		public async Task Device_Downloads_Its_Language_Packs_Lists_The_Held_Jobs_Of_Its_User_Until_It_Logs_Out()
		{
			// the Java terminal's language pack (1.0) and that of its 3.0 screens, in the server's default culture
			var (status, text) = await m_server.Get("/dsp/Canon/Meap/1.0/LangPacks?format=properties", deviceId: "CANON01");
			Assert.True(status == HttpStatusCode.OK, text);
			(_, text) = await m_server.Get(CrystalJson.ParseObject(text).GetObject("Result").GetObject("urls").Get<string>("fr-FR"), deviceId: "CANON01");
			Assert.Contains("\r\ncommon.notsupported.message.color=Ce p\\u00e9riph\\u00e9rique n'imprime pas en couleur\r\n", text);
			(_, text) = await m_server.Get("/dsp/Canon/Meap/3.0/LangPack?culture=fr-FR&format=properties", deviceId: "CANON01");
			Assert.Contains("\r\njobIsPrintingKey=Impression en cours\r\n", text);

			var (_, body, _) = await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}", deviceId: "CANON01");
			string session = body.GetObject("Result").Get<string>("SessionId");

			(status, text) = await m_server.Get("/dsp/Canon/Meap/1.0/Print/Jobs", deviceId: "CANON01", sessionId: session);
			Assert.True(status == HttpStatusCode.OK, text);
			Assert.Empty(CrystalJson.ParseObject(text).GetObject("Result").GetArray("Jobs"));
			// the request of a device that forgot its session
			(status, text) = await m_server.Get("/dsp/Canon/Meap/1.0/Print/Jobs", deviceId: "CANON01");
			Assert.Equal("MissingSessionId", CrystalJson.ParseObject(text).GetObject("Error").Get<string>("Reason"));

			// once logged out, the session reads no more jobs
			await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Logout", "{}", deviceId: "CANON01");
			(status, text) = await m_server.Get("/dsp/Canon/Meap/1.0/Print/Jobs", deviceId: "CANON01", sessionId: session);
			Assert.Equal(HttpStatusCode.Unauthorized, status);
			Assert.Equal("InvalidSessionId", CrystalJson.ParseObject(text).GetObject("Error").Get<string>("Reason"));
		}

		[Fact]
		public async Task Device_Lists_A_Held_Job_With_Its_Actions_And_Releases_It_By_Its_Unblock_Action()
		{
			string title = "Letter " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("canon1", "asmith", title));
			var (_, body, _) = await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"pa55\",\"Domain\":null}", deviceId: "CANON01");
			string session = body.GetObject("Result").Get<string>("SessionId");

			// the list names each job's actions by the id that they look it up by, once the server has analysed it
			JsonObject job = null;
			for (int i = 0; i < 100 && job == null; i++, await Task.Delay(100)) job = await HeldJob(session, title);
			Assert.NotNull(job);
			var (status, text) = await m_server.Get(job.GetObject("Actions").Get<string>("details"), deviceId: "CANON01", sessionId: session);
			Assert.True(status == HttpStatusCode.OK, text);
			Assert.Equal(title, CrystalJson.ParseObject(text).GetObject("Result").Get<string>("Title"));

			// its unblock action releases it: it reaches the device and leaves the list
			(status, body, _) = await m_server.Post(job.GetObject("Actions").Get<string>("unblock") + "?UISessionID=" + Uri.EscapeDataString(session), "{}", deviceId: "CANON01");
			Assert.True(status == HttpStatusCode.OK, body.ToJson());
			Assert.Equal(1, body.GetObject("Result").Get<int>("UnblockedPages"));
			Assert.Contains("showpage", await m_server.Sent());
			for (int i = 0; i < 50 && job != null; i++, await Task.Delay(200)) job = await HeldJob(session, title);
			Assert.Null(job);
			await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Logout", "{}", deviceId: "CANON01");
		}

		/// <summary>The job of that title in the list of held jobs that the device reads with its session</summary>
		private async Task<JsonObject> HeldJob(string session, string title)
		{
			var (status, text) = await m_server.Get("/dsp/Canon/Meap/1.0/Print/Jobs", deviceId: "CANON01", sessionId: session);
			Assert.True(status == HttpStatusCode.OK, text);
			return CrystalJson.ParseObject(text).GetObject("Result").GetArray("Jobs").Select(job => job.AsObject()).FirstOrDefault(job => job.Get<string>("Title") == title);
		}
	}
}
