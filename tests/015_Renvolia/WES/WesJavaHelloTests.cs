/*
 * Runs one Java terminal session against the shared server fixture. Two jobs are first printed
 * over IPP on queue 'canon1' for 'asmith'. The device then posts Hello under its id and takes
 * every later path from the 'actions' links in that answer. With the session id that the login
 * returns, it polls the job list, releases one job, deletes the other and logs out. A Hello from
 * an unknown device id is refused.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.WES.Java
{
	/// <summary>A Java terminal of a platform that no maker's application registers, which says Hello to the server's entry point and follows the links that it gets back</summary>
	[Collection(WesServer.Collection)]
	public class WesJavaHelloTests
	{
		private readonly WesServer m_server;

		public WesJavaHelloTests(WesServer server) => m_server = server;

		/// <summary>
		/// Only DeviceId varies between calls; CANON01 is the box id of queue 'canon1'.
		/// </summary>
		private static string Hello(string device) => "{\"ProtocolVer\":\"1.0\",\"DeviceId\":\"" + device + "\",\"WesVer\":\"1.0\",\"PlatformId\":\"GenericJava\",\"PlatformVer\":\"1.0\",\"DeviceVendor\":\"Any\",\"DeviceModel\":\"Terminal\"}";

		[Fact]
		public async Task Terminal_Says_Hello_And_Through_Its_Links_Logs_A_User_In_Lists_His_Two_Held_Jobs_And_Releases_One_And_An_Unknown_Device_Is_Refused()
		{
			// Each title carries a fresh GUID, so these jobs are told apart from those of other
			// tests on the same shared queue.
			string title = "Report " + Guid.NewGuid().ToString("N"), other = "Memo " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("canon1", "asmith", title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob("canon1", "asmith", other));

			var (status, hello, _) = await m_server.Post("/Wes/Hello", Hello("CANON01"));
			Assert.True(status == HttpStatusCode.OK, hello?.ToJson());
			var actions = hello.GetObject("actions");
			var (_, body, _) = await m_server.Post(actions.Get<string>("login"), "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"pa55\",\"Domain\":null}", deviceId: "CANON01");
			string session = body.GetObject("Result").Get<string>("SessionId");

			// once the server has analysed them
			JsonObject[] jobs = null;
			// Polls at most 100 times, 100 ms apart (about 10 seconds), until both titles are
			// listed; while jobs is still null the condition is true, so the first pass always
			// reads a list.
			for (int i = 0; i < 100 && !(jobs?.Count(job => job.Get<string>("Title") == title || job.Get<string>("Title") == other) == 2); i++, await Task.Delay(100))
			{
				string text;
				(status, text) = await m_server.Get(actions.Get<string>("jobs"), deviceId: "CANON01", sessionId: session);
				Assert.True(status == HttpStatusCode.OK, text);
				jobs = CrystalJson.ParseObject(text).GetObject("Result").GetArray("Jobs").Select(job => job.AsObject()).ToArray();
			}
			var held = jobs.Single(job => job.Get<string>("Title") == title);
			var kept = jobs.Single(job => job.Get<string>("Title") == other);

			(status, body, _) = await m_server.Post(held.GetObject("Actions").Get<string>("unblock") + "?UISessionID=" + Uri.EscapeDataString(session), "{}", deviceId: "CANON01");
			Assert.True(status == HttpStatusCode.OK, body.ToJson());
			// The released job was printed with the one-page default, so 1 page is unblocked and
			// the device listener receives its PostScript.
			Assert.Equal(1, body.GetObject("Result").Get<int>("UnblockedPages"));
			Assert.Contains("showpage", await m_server.Sent());
			// the other is deleted, as the device's other tests expect no held job
			Assert.Equal(HttpStatusCode.NoContent, (await m_server.Post(kept.GetObject("Actions").Get<string>("delete") + "?UISessionID=" + Uri.EscapeDataString(session), "{}", deviceId: "CANON01")).Status);
			await m_server.Post(actions.Get<string>("logout"), "{}", deviceId: "CANON01");

			// NOPE01 is the box id of no queue in the fixture, so the Hello is answered 403.
			Assert.Equal(HttpStatusCode.Forbidden, (await m_server.Post("/Wes/Hello", Hello("NOPE01"))).Status);
		}
	}
}
