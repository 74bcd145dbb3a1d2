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
	/// <summary>The events of a Toshiba OpenPlatform device, sent as the device sends them, and the addresses that the server then sets on the device's browser, followed as the browser does</summary>
	[Collection(WesServer.Collection)]
	public class OpenPlatformEventTests
	{
		private readonly WesServer m_server;

		public OpenPlatformEventTests(WesServer server) => m_server = server;

		private async Task<(string Title, string Other)> PrintTwo(string queue)
		{
			string title = "Report " + Guid.NewGuid().ToString("N"), other = "Memo " + Guid.NewGuid().ToString("N");
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob(queue, "asmith", title));
			Assert.Equal(IppStatusCode.SuccessfulOk, await m_server.PrintJob(queue, "asmith", other));
			return (title, other);
		}

		/// <summary>Posts an event of the device (user or workflow) as it sends it, to the address that the server subscribes it to, and gives the address on this server that the server then set on the device's browser (changeEWBURL) naming the given page, if one is given</summary>
		private async Task<string> Event(string queue, string kind, string fields, string page = null)
		{
			int sent = m_server.SoapDevice.Requests.Count;
			using (var client = new WebClient())
			{
				client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
				client.Headers["SOAPAction"] = $"\"http://www.toshibatec.co.jp/e-STUDIO/EventService/{kind}EventNotification\"";
				await client.UploadStringTaskAsync($"http://127.0.0.1:{m_server.Port}/dsp/OpenPlatform/2.1/EventNotification/ToshibaV1{char.ToUpper(kind[0]) + kind.Substring(1)}EventDispatch/{queue}",
					$"<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:event=\"http://www.toshibatec.co.jp/e-STUDIO/EventService\"><SOAP-ENV:Body><event:{kind}EventNotification>{fields}</event:{kind}EventNotification></SOAP-ENV:Body></SOAP-ENV:Envelope>");
			}
			return page == null ? null : Browser(sent, page);
		}

		private string Browser(int sent, string page)
		{
			var url = m_server.SoapDevice.Requests.Skip(sent).Select(r => Regex.Match(r, $"http://127\\.0\\.0\\.1:{m_server.Port}(/dsp/OpenPlatform[^<]*{Regex.Escape(page)}[^<]*)")).FirstOrDefault(m => m.Success);
			Assert.True(url != null, "no browser address naming " + page + " in " + string.Join("\n", m_server.SoapDevice.Requests.Skip(sent)));
			return WebUtility.HtmlDecode(url.Groups[1].Value);
		}

		private Task<string> Card(string card, string page = null) => Event("tosh3", "user", "<UserEvent><Name>CardReading</Name><AccessType>Panel</AccessType><DeviceID>TOSH03</DeviceID><CardInformation>" + card + "</CardInformation></UserEvent>", page);

		[Fact]
		public async Task Toshiba_Card_Login_Sets_The_Session_Cookie_Of_The_Browser_Which_Goes_On_To_The_Two_Held_Jobs_And_An_Unknown_Card_Is_Sent_To_Self_Registration()
		{
			var (title, other) = await PrintTwo("tosh3");
			string setCookie = await Card("04A1B2C3", "/3.0/Web/SetCookie?");

			// the page posts the session that it was given to the RPC controller, as the device's browser runs its script
			var (status, page) = await m_server.Get(setCookie);
			Assert.True(status == HttpStatusCode.OK, page);
			string rpc = new Uri(new Uri("http://127.0.0.1" + setCookie), Regex.Match(page, "r.open\\('POST', '([^']+)'").Groups[1].Value).PathAndQuery;
			string session = Regex.Match(page, "SessionId: '([^']*)'").Groups[1].Value;
			// another session gets no cookie
			var (_, body, cookie) = await m_server.Post(rpc, "{\"SessionId\":\"" + Guid.NewGuid() + "\"}");
			Assert.True(cookie == null && body.Get<string>("redirect", (string) null) == null, body.ToJson());
			(_, body, cookie) = await m_server.Post(rpc, "{\"SessionId\":\"" + session + "\"}");
			Assert.True(cookie != null && cookie.StartsWith("WESAuth="), body.ToJson());

			// the redirect after the login sends the device's browser to the jobs' screen, which lists both
			int sent = m_server.SoapDevice.Requests.Count;
			Assert.Equal(HttpStatusCode.OK, (await m_server.Get(body.Get<string>("redirect"), cookie)).Status);
			Assert.Equal("/dsp/OpenPlatform/3.0/Web/Jobs?deviceId=tosh3", Browser(sent, "/3.0/Web/Jobs?"));
			(status, page) = await m_server.Get("/dsp/OpenPlatform/3.0/Web/Jobs?deviceId=tosh3", cookie);
			Assert.True(status == HttpStatusCode.OK && page.Contains("rpc(\"Jobs\""), page);
			(status, page) = await m_server.Get("/dsp/OpenPlatform/3.0/Rpc/Jobs?deviceId=tosh3", cookie);
			for (int i = 0; i < 100 && !(page.Contains(title) && page.Contains(other)); i++, await Task.Delay(100)) (status, page) = await m_server.Get("/dsp/OpenPlatform/3.0/Rpc/Jobs?deviceId=tosh3", cookie);
			Assert.True(status == HttpStatusCode.OK && page.Contains(title) && page.Contains(other), page);

			// a card swiped while its user is logged in logs him out; a card that no user holds opens the self-registration
			await Card("04A1B2C3");
			(status, page) = await m_server.Get(await Card("5EE0FF11", "/3.0/Web/Selfreg?CardId=5EE0FF11"));
			Assert.True(status == HttpStatusCode.OK, page);
		}

		[Theory]
		[InlineData("tosh3", "/3.0/Web/WorkflowError?")]
		[InlineData("tosh2", "/2.0/Web/WorkflowError?")]
		public async Task Print_Workflow_That_The_Device_Suspends_Opens_The_Error_Screen(string queue, string screen)
		{
			string error = await Event(queue, "workflow", "<WorkflowEvent><Name>Suspend</Name><DeviceID>" + queue.ToUpperInvariant() + "</DeviceID><WorkflowID>7</WorkflowID><WorkflowName>Print</WorkflowName><WorkflowStatus>Suspended</WorkflowStatus><UserName>asmith</UserName><WorkflowStatusReason>Unknown</WorkflowStatusReason></WorkflowEvent>", screen);

			var (status, page) = await m_server.Get(error);
			Assert.True(status == HttpStatusCode.OK, page);
			Assert.Contains("Jobs?queueId=" + queue, page);
		}

		[Fact]
		public async Task Suspended_Workflow_That_The_Device_Then_Reports_Finished_Is_Dropped_And_Not_Asked_For_Again()
		{
			string id = new Random().Next(1000, 1000000).ToString();
			await Event("tosh2", "workflow", "<WorkflowEvent><Name>Suspend</Name><DeviceID>TOSH02</DeviceID><WorkflowID>" + id + "</WorkflowID><WorkflowName>Scan</WorkflowName><WorkflowStatus>Suspended</WorkflowStatus><UserName>asmith</UserName><WorkflowStatusReason>Unknown</WorkflowStatusReason></WorkflowEvent>");
			// the device now reports it finished; each login screen checks the stored suspended workflows, then the device's list
			m_server.SoapDevice.Answers = name => name == "getWorkflow" ? "<Workflow><BasicInfo><Status>Finished</Status></BasicInfo></Workflow>" : null;
			try
			{
				for (int check = 0; check < 2; check++)
				{
					int sent = m_server.SoapDevice.Requests.Count;
					await m_server.Get("/dsp/OpenPlatform/2.0/Web/Login?queueId=tosh2");
					string[] requests = null;
					for (int i = 0; i < 100 && !(requests = m_server.SoapDevice.Requests.Skip(sent).ToArray()).Any(r => r.Contains("getAllWorkflow")); i++) await Task.Delay(100);
					Assert.True(requests.Any(r => r.Contains("getAllWorkflow")) && requests.Any(r => r.Contains("getWorkflow") && r.Contains(">" + id + "<")) == (check == 0), string.Join("\n", requests));
				}
			}
			finally { m_server.SoapDevice.Answers = null; }
		}
	}
}
