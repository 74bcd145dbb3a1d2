using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Memory.Text;
using IppFrameReader = Renvolia.Printing.Ipp.IppFrameReader;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP;
using Renvolia.Spooling.IPP.Models;
using Renvolia.Spooling.IPP.Serialisation;
using OperationAttributes = Renvolia.Spooling.IPP.OperationAttributes;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.WES
{
	[CollectionDefinition(WesServer.Collection)]
	public sealed class WesServerCollection : ICollectionFixture<WesServer> { }

	/// <summary>The server, started by its own program (ServerProcess) from the shipped configuration, with an XML directory holding 'jdoe' (PUK 778899) and 'asmith' (PIN 4321), a badge directory that maps the badge 04A1B2C3 to 'asmith', a WES profile that allows login and password (and PIN), one that allows badges, and gateway queues (queues of this server that need no Windows spooler): 'lab1' and 'lab2' on those profiles for the simulators, and one on each maker's profile (two on HP's), its device named by its box id; the queues are printers of its IPP server as well</summary>
	public sealed class WesServer : WesServerBase, IDisposable
	{
		public const string Collection = "WES server";

		private readonly ServerProcess m_server;

		public override int Port => m_server.PlainPort;

		public int SecurePort { get; } = ServerProcess.FreePort();

		/// <summary>The device of 'lab1', 'lab2', 'canon1', 'hp2', 'eps1' and 'sam1', to which their queues send released jobs (raw): a loopback listener</summary>
		public TcpListener Device { get; } = new TcpListener(IPAddress.Loopback, 0);

		/// <summary>The Xerox device of 'xrx1', which the server calls back (SOAP over HTTPS): a loopback listener</summary>
		public TcpListener XeroxDevice { get; } = new TcpListener(IPAddress.Loopback, 0);

		/// <summary>The Oki device of 'oki1', the Sharp device of 'sharp1' and the KM device of 'km1', which the server calls (SOAP over HTTP, at the queue's or the profile's SOAP port)</summary>
		public SoapDevice SoapDevice { get; } = new SoapDevice();

		public WesServer()
		{
			this.XeroxDevice.Start();
			string users = Path.Combine(ServerProcess.NewFolder(), "users.xml");
			string badges = Path.Combine(Path.GetDirectoryName(users), "badges.txt");
			File.WriteAllText(badges, "04A1B2C3=asmith\n");
			this.Device.Start();
			File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password><puk>778899</puk></user><user id=\"asmith\"><password>pa55</password><pin>4321</pin></user></users></directory>");
			const string ip = "<device-infos><device-ip>127.0.0.1</device-ip></device-infos>";
			string soap = "<wes><overrides soap-port='true'/><soap-port>" + this.SoapDevice.Port + "</soap-port></wes>";
			m_server = new ServerProcess(config =>
			{
				config.SelectSingleNode("config/dsp/web/server-port").InnerText = this.SecurePort.ToString();
				// its queues are printers of its IPP server too, whose URIs name this machine's loopback
				config.SelectSingleNode("config/dsp/ipp/server-enabled").InnerText = "true";
				config.SelectSingleNode("config/general").AppendChild(config.CreateElement("server-dns")).InnerText = "127.0.0.1";
				string device = "<queue-config><spool-sending><printer-address>127.0.0.1</printer-address><connect-timeout-ms>1000</connect-timeout-ms><raw><port>" + ((IPEndPoint) this.Device.LocalEndpoint).Port + "</port></raw></spool-sending></queue-config>";
				var extra = config.CreateDocumentFragment();
				extra.InnerXml =
					"<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory>"
					+ "<directory id='badges'><authority>ALIASAUTH</authority><repository-path>" + badges + "</repository-path></directory></directories>"
					+ "<instances>" + Instance("simu", "NetPod") + "<instance id='simucard' type='NetPod' wesversion='4'><domain>badges</domain><auth><card enabled='true'/></auth></instance>" + Instance("kyocera", "WesKyoceraHyPAS") + Instance("canon", "WesCanonMEAP") + Instance("lexmark", "WesLexmarkESF") + Instance("ricoh", "WesRicohSop") + Instance("brother", "WesBrother") + Instance("hp", "WesHPOXPD") + Instance("epson", "WesEpsonHello") + Instance("samsung", "WesSamsungXOA") + Instance("toshiba", "WesToshibaOP") + Instance("oki", "WesOkisXP2") + Instance("sharp", "WesSharpOSA") + Instance("km", "WesKMOpenAPI").Replace("</auth>", "</auth><device><ssl-soap>false</ssl-soap><port>" + this.SoapDevice.Port + "</port></device>") + Instance("xerox", "WesXeroxEIP").Replace("</auth>", "</auth><device><soap-port>" + ((IPEndPoint) this.XeroxDevice.LocalEndpoint).Port + "</soap-port></device>") + "</instances>"
					+ "<queues>" + Queue("lab1", "SIMU01", "simu", device) + Queue("lab2", "SIMU02", "simucard", device) + Queue("kyo1", "KYO01", "kyocera") + Queue("canon1", "CANON01", "canon", device) + Queue("lxk1", "LXK01", "lexmark") + Queue("ric1", "RIC01", "ricoh") + Queue("bro1", "BRO01", "brother") + Queue("hp1", "HP01", "hp", ip) + Queue("hp2", "HP02", "hp", ip + device) + Queue("eps1", "EPS01", "epson", ip + device) + Queue("sam1", "SAM01", "samsung", ip + device) + Queue("tosh1", "TOSH01", "toshiba", ip) + Queue("oki1", "OKI01", "oki", ip, soap) + Queue("sharp1", "SHARP01", "sharp", ip, soap) + Queue("km1", "KM01", "km", ip, "<km><openapi><status-auth><app-name>" + SoapDevice.AuthApplication + "</app-name></status-auth></openapi></km>") + Queue("xrx1", "XRX01", "xerox", "<device-infos><device-ip>127.0.0.1</device-ip></device-infos>") + "</queues>";
				config.DocumentElement.AppendChild(extra);
			});
		}

		private static string Instance(string id, string type) => "<instance id='" + id + "' type='" + type + "' wesversion='4'><auth><keyb enabled='true'><loginpwd_enabled>true</loginpwd_enabled></keyb></auth></instance>";

		private static string Queue(string id, string boxId, string profile, string more = "", string netpod = "") => "<queue id='" + id + "' remote-server='REMOTE1'><queue-type>WATCHDOCGATEWAY</queue-type><queue-name>" + id + "</queue-name>" + more
			+ "<netpod><box-enabled>true</box-enabled><box-id>" + boxId + "</box-id><netpod-profile>" + profile + "</netpod-profile>" + netpod + "</netpod></queue>";

		public void Dispose()
		{
			m_server.Dispose();
			this.Device.Stop();
			this.XeroxDevice.Stop();
			this.SoapDevice.Dispose();
		}

		/// <summary>What a release sends to the device: the bytes of the next connection that it accepts</summary>
		public async Task<string> Sent()
		{
			var accept = this.Device.AcceptTcpClientAsync();
			Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(20000)));
			using (var device = await accept)
			using (var spool = new StreamReader(device.GetStream()))
			{
				return await spool.ReadToEndAsync();
			}
		}

		/// <summary>Prints a document (of one page, or of the pages given) on a queue as an IPP client does (Print-Job, as the spooler's IPP client encodes it), for a user named by requesting-user-name</summary>
		public Task<Renvolia.Printing.Ipp.IppStatusCode> PrintJob(string queue, string user, string title, int pages = 1) => PrintJob(this.SecurePort, queue, user, title, Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%Pages: " + pages + "\n%%EndComments\n" + string.Concat(Enumerable.Range(1, pages).Select(p => "%%Page: " + p + " " + p + "\nshowpage\n")) + "%%EOF\n"));

		/// <summary>Prints a document on a queue of the server whose IPP printers answer on the given port</summary>
		public static async Task<Renvolia.Printing.Ipp.IppStatusCode> PrintJob(int port, string queue, string user, string title, byte[] document)
		{
			string uri = $"https://127.0.0.1:{port}/ipp/printers/{queue}";
			var message = new IppMessage(IppMessageType.Request)
			{
				VersionNumber = IPPConsts.IPP11,
				RequestId = 1,
				StatusOrOperationId = (ushort) IppOperationId.PrintJob,
				Charset = "utf-8",
				LangCode = "en-us",
				OperationAttributes = new Dictionary<AsciiString, IIppValue>(AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppValue.FromValue(uri, IppValueTags.Uri) },
					{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppValue.FromValue(user, IppValueTags.NameWithoutLang) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobName), IppValue.FromValue(title, IppValueTags.NameWithoutLang) },
				},
				SpoolData = new MemoryStream(document),
			};
			var request = (HttpWebRequest) WebRequest.Create(uri);
			request.Method = "POST";
			request.ContentType = "application/ipp";
			request.ServerCertificateValidationCallback = (_, _, _, _) => true;
			using (var body = await request.GetRequestStreamAsync())
			using (var stream = IppStream.FromIppMessage(message))
			{
				await stream.CopyToAsync(body);
			}
			using (var response = (HttpWebResponse) await request.GetResponseAsync())
			{
				var bytes = new MemoryStream();
				await response.GetResponseStream().CopyToAsync(bytes);
				return IppFrameReader.ParseResponse(bytes.ToArray().AsMemory()).StatusCode;
			}
		}
	}

	/// <summary>The requests of a device or of the simulator's page to a server's web server</summary>
	public abstract class WesServerBase
	{
		public abstract int Port { get; }

		/// <summary>Gets a page or an RPC answer as a device does, with the session's cookie or its device, session and nonce headers, and reads the status and the body</summary>
		public async Task<(HttpStatusCode Status, string Body)> Get(string path, string cookie = null, string deviceId = null, string sessionId = null, string auth = null)
		{
			var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{this.Port}{path}");
			// a page that fails closes its connection
			request.KeepAlive = false;
			if (cookie != null) request.Headers[HttpRequestHeader.Cookie] = cookie;
			if (deviceId != null) request.Headers["X-WES-DeviceID"] = deviceId;
			if (sessionId != null) request.Headers["X-WES-SessionID"] = sessionId;
			if (auth != null) request.Headers["X-WD-AUTH"] = auth;
			HttpWebResponse response;
			try { response = (HttpWebResponse) await request.GetResponseAsync(); }
			catch (WebException e) when (e.Response != null) { response = (HttpWebResponse) e.Response; }
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return (response.StatusCode, await reader.ReadToEndAsync());
			}
		}

		/// <summary>Posts a JSON body as a device or the simulator's page does, with its headers, and reads the status and the JSON answer</summary>
		public async Task<(HttpStatusCode Status, JsonObject Body, string Cookie)> Post(string path, string json, string cookie = null, string deviceId = null, string auth = null)
		{
			var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{this.Port}{path}");
			request.Method = "POST";
			request.ContentType = "application/json";
			if (cookie != null) request.Headers[HttpRequestHeader.Cookie] = cookie;
			if (deviceId != null) request.Headers["X-WES-DeviceID"] = deviceId;
			if (auth != null) request.Headers["X-WD-AUTH"] = auth;
			var bytes = Encoding.UTF8.GetBytes(json);
			using (var body = await request.GetRequestStreamAsync()) await body.WriteAsync(bytes, 0, bytes.Length);
			HttpWebResponse response;
			try { response = (HttpWebResponse) await request.GetResponseAsync(); }
			catch (WebException e) when (e.Response != null) { response = (HttpWebResponse) e.Response; }
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return (response.StatusCode, CrystalJson.ParseObject(await reader.ReadToEndAsync()), response.Headers[HttpResponseHeader.SetCookie]?.Split(';')[0]);
			}
		}
	}
}