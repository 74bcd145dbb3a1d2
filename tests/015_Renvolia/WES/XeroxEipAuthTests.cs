using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace Renvolia.Tests.WES.Xerox
{
	/// <summary>The SOAP requests that a Xerox EIP device sends to its entry of the server (SmartAuthorization), naming its queue in the path</summary>
	[Collection(WesServer.Collection)]
	public class XeroxEipAuthTests
	{
		private readonly WesServer m_server;

		public XeroxEipAuthTests(WesServer server) => m_server = server;

		private async Task<(HttpStatusCode Status, string Body)> PostSoap(string path, string body)
		{
			var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{m_server.Port}{path}");
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.Headers["SOAPAction"] = "\"\"";
			var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>" + body + "</SOAP-ENV:Body></SOAP-ENV:Envelope>");
			using (var stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
			HttpWebResponse response;
			try { response = (HttpWebResponse) await request.GetResponseAsync(); }
			catch (WebException e) when (e.Response != null) { response = (HttpWebResponse) e.Response; }
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return (response.StatusCode, await reader.ReadToEndAsync());
			}
		}

		[Fact]
		public async Task Device_Starts_A_Login_Is_Called_Back_Over_Https_And_A_Session_It_Was_Not_Given_Is_Aborted()
		{
			// a Xerox device posts SOAP 1.1 (with its SOAPAction header) to the path that names its queue; the keyboard login's request is empty
			var (status, text) = await PostSoap("/dsp/Xerox/EIP/EipAuthController/xrx1", "<InitAuthenticationSessionRequest xmlns=\"http://www.xerox.com/webservices/office/smart_auth/1\"/>");
			Assert.True(status == HttpStatusCode.OK, status + " " + text);
			Assert.Contains("<VoidResponse xmlns=\"http://www.xerox.com/webservices/office/smart_auth/1\" />", text);

			// the server then hands the session to the device (InitiateLogin) at the queue's address and the instance's SOAP port, over TLS only: the device's certificate is checked, so the exchange stops at the handshake
			var accept = m_server.XeroxDevice.AcceptTcpClientAsync();
			Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
			using (var client = accept.Result)
			{
				var first = new byte[1];
				Assert.Equal(1, await client.GetStream().ReadAsync(first, 0, 1));
				Assert.Equal(0x16, first[0]);
			}

			// the device's next request carries a session that the server did not give: the login is aborted
			(status, text) = await PostSoap("/dsp/Xerox/EIP/EipAuthController/xrx1", "<ValidateAndContinueRequest xmlns=\"http://www.xerox.com/webservices/office/smart_auth/1\"><SessionID>not-given</SessionID><LastFieldID/><LastFieldValue/></ValidateAndContinueRequest>");
			Assert.Equal(HttpStatusCode.InternalServerError, status);
			var fault = new XmlDocument();
			fault.LoadXml(text);
			var abort = fault.GetElementsByTagName("detail")[0].FirstChild;
			Assert.Equal(("AbortException", "InvalidSessionId"), (abort.LocalName, abort["ResidualText"].InnerText));
		}

		[Fact]
		public async Task Request_That_The_Service_Does_Not_Know_Gets_A_Soap_Fault()
		{
			var (status, text) = await PostSoap("/dsp/Xerox/EIP/EipAuthController/xrx1", "<GetDeviceCapabilitiesRequest xmlns=\"http://www.xerox.com/webservices/office/smart_auth/1\"/>");
			Assert.Equal(HttpStatusCode.InternalServerError, status);
			Assert.Contains("Method Not Found", text);
		}
	}
}
