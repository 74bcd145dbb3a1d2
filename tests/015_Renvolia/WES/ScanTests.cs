using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Tests.Watchdoc.Events;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>The server, started by its own program, with a Konica Minolta OpenAPI profile that scans (its device played by the SOAP stand-in, which uploads what it scans by WebDav as the start of its job tells it), a queue of the device 'km1' and one of the 3.0 simulator 'simu1' on it, a Xerox EIP profile whose device (the same stand-in) the server polls for the pages of a scan and its queue 'xrx1', a Folder destination (the privileged service's stand-in writes its files) and a Mail destination (a loopback SMTP listener stands for the mail server)</summary>
	public sealed class ScanServer : WesServerBase, IDisposable
	{
		private readonly ServerProcess m_server;
		private readonly Process m_privileged;

		public override int Port => m_server.PlainPort;

		public TcpListener Smtp { get; } = new TcpListener(IPAddress.Loopback, 0);

		public SoapDevice Device { get; } = new SoapDevice();

		/// <summary>The target of the Folder destination</summary>
		public string Folder { get; } = ServerProcess.NewFolder();

		public ScanServer()
		{
			this.Smtp.Start();
			m_privileged = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(ServerProcess.AppFolder, "PrivilegedService.exe")}\"") { UseShellExecute = false, RedirectStandardOutput = true });
			m_privileged.StandardOutput.ReadLine();
			string users = Path.Combine(ServerProcess.NewFolder(), "users.xml");
			File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password><email>jdoe@example.org</email></user></users></directory>");
			m_server = new ServerProcess(config =>
			{
				var extra = config.CreateDocumentFragment();
				extra.InnerXml = "<notifications><config><mail-enabled>true</mail-enabled><mail-from>printing@example.org</mail-from><smtp-server>127.0.0.1</smtp-server><smtp-port>" + ((IPEndPoint) this.Smtp.LocalEndpoint).Port + "</smtp-port></config></notifications>"
					+ "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
					// the device reaches the server's WebDav folder at the address that the profile gives it
					+ "<instances><instance id='km' type='WesKMOpenAPI' wesversion='4'><auth><keyb enabled='true'><loginpwd_enabled>true</loginpwd_enabled></keyb></auth><scan enabled='true'/><device><ssl-soap>false</ssl-soap><port>" + this.Device.Port + "</port><address-type>static-address</address-type><static-address>127.0.0.1</static-address></device></instance>"
					// the Xerox device's scan service, which the server polls for the pages of a job
					+ "<instance id='xerox' type='WesXeroxEIP' wesversion='4'><auth><keyb enabled='true'><loginpwd_enabled>true</loginpwd_enabled></keyb></auth><scan enabled='true'><file-polling><min-ms>100</min-ms></file-polling></scan><device><soap-port>" + this.Device.Port + "</soap-port></device></instance></instances>"
					// the applications that the device's setup registered: authentication and scan
					+ "<queues>" + Queue("km1", "KM01") + Queue("simu1", "SIMU01") + Queue("xrx1", "XRX01", "xerox") + "</queues>"
					+ "<scan-destinations><scan-destination id='tofolder' type='Folder'><folder><target value='" + this.Folder + "'/><sub-folder value='$ACCOUNT'/></folder></scan-destination>"
					+ "<scan-destination id='tomail' type='Mail'><mail><to-mails can-edit='true'><mail value='jdoe@example.org'/></to-mails><mail-object value='Your scan'/><mail-body-message value='Here is your scan'/></mail></scan-destination></scan-destinations>";
				config.DocumentElement.AppendChild(extra);
			});
		}

		private static string Queue(string id, string boxId, string profile = "km") => "<queue id='" + id + "' remote-server='REMOTE1'><queue-type>WATCHDOCGATEWAY</queue-type><queue-name>" + id + "</queue-name><device-infos><device-ip>127.0.0.1</device-ip></device-infos>"
			+ "<netpod><box-enabled>true</box-enabled><box-id>" + boxId + "</box-id><netpod-profile>" + profile + "</netpod-profile><km><openapi><status-auth><app-name>" + SoapDevice.AuthApplication + "</app-name></status-auth><status-scan><app-id>WatchdocScan</app-id><app-num>3</app-num></status-scan></openapi></km></netpod></queue>";

		public void Dispose()
		{
			m_server.Dispose();
			m_privileged.Kill();
			m_privileged.Dispose();
			this.Device.Dispose();
			this.Smtp.Stop();
		}

		/// <summary>The nonce that a panel's scan screen gives its scripts (X-WD-AUTH), the next one coming with each answer</summary>
		public async Task<string> ScanScreenNonce(string path, string cookie = null)
		{
			var (status, page) = await this.Get(path, cookie);
			Assert.True(status == HttpStatusCode.OK, page);
			return Regex.Match(page, "var nonce = '([^']+)'").Groups[1].Value;
		}

		/// <summary>The file that a destination wrote, once it is there</summary>
		public async Task<byte[]> Arrived(string path)
		{
			path = Path.Combine(this.Folder, path);
			for (int i = 0; i < 100 && !File.Exists(path); i++) await Task.Delay(200);
			Assert.True(File.Exists(path), path);
			return File.ReadAllBytes(path);
		}
	}

	/// <summary>Scans from the program's start, to the destinations that the user picks</summary>
	public class ScanTests : IClassFixture<ScanServer>
	{
		private readonly ScanServer m_server;

		public ScanTests(ScanServer server) => m_server = server;

		/// <summary>The Folder destination as the scan screen sends it back: its values as the server gave them, the sub-folder chosen</summary>
		private string Folder(string subfolder) => "{\"Id\":\"tofolder\",\"SelectedDestinationType\":\"Folder\",\"Folder\":{\"Target\":" + JsonValue.FromValue(m_server.Folder).ToJson() + ",\"Subfolder\":\"" + subfolder + "\",\"FileName\":\"\"}}";

		[Fact]
		public async Task Simulator30_Scans_A_Page_To_A_Folder_And_One_By_Mail_And_Refuses_A_Scan_Without_Destination()
		{
			var mail = MailNotificationTests.ReceiveOneMail(m_server.Smtp);
			var (_, body, cookie) = await m_server.Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=simu1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\"}");
			Assert.Equal("Success", body.Get<string>("Result"));
			string nonce = await m_server.ScanScreenNonce("/dsp/WES30/Simulator/Scan?deviceId=simu1", cookie);

			// the scan screen: the profile that the start synchronized from the shipped data, the device's settings (supported_km.xml) and both destinations
			(_, body, _) = await m_server.Post("/dsp/WES30/Simulator/Scan/Rpc/GetScanSettings?deviceId=simu1", "{}", cookie, auth: nonce);
			var profile = body.GetObject("AvailableProfileDetails").GetObject("Scan");
			Assert.True(profile != null, body.ToJson());
			Assert.Equal(new[] { "tofolder", "tomail" }, profile.GetObject("AvailableDestinations").Keys);
			Assert.Equal(1, profile.GetObject("AvailableSettings").GetObject("OutFileType").Get<int>("DefaultValue"));

			// a device that no queue names gets the error as an answer
			HttpStatusCode status;
			(status, var error, _) = await m_server.Post("/dsp/WES30/Simulator/Scan/Rpc/GetScanSettings?deviceId=nosuch", "{}");
			Assert.Equal((HttpStatusCode.InternalServerError, "ServerError"), (status, error.GetObject("error")?.Get<string>("Code")));

			(status, body, _) = await m_server.Post("/dsp/WES30/Simulator/Scan/Rpc/StartScanning?deviceId=simu1", "{\"SelectedProfile\":\"Scan\",\"SelectedSettingsValues\":{},\"Destinations\":[]}", cookie, auth: body.Get<string>("Nonce"));
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("MissingArgument", "Destination"), (body.GetObject("error").Get<string>("Reason"), body.GetObject("error").Get<string>("Param")));

			// the page on the glass reaches the user's folder, then his mailbox
			(_, body, _) = await m_server.Post("/dsp/WES30/Simulator/Scan/Rpc/StartScanning?deviceId=simu1", "{\"SelectedProfile\":\"Scan\",\"SelectedSettingsValues\":{},\"Destinations\":[" + Folder("$ACCOUNT") + "]}", cookie, auth: body.Get<string>("Nonce"));
			Assert.True(body.Get<string>("ScanTicketId") != null, body.ToJson());
			var page = File.ReadAllBytes(Path.Combine(ServerProcess.AppFolder, "data", "ScanSimulatorFiles", "marketing.jpg"));
			Assert.Equal(page, await m_server.Arrived(Path.Combine("jdoe", "Scan_1.jpg")));

			(_, body, _) = await m_server.Post("/dsp/WES30/Simulator/Scan/Rpc/StartScanning?deviceId=simu1", "{\"SelectedProfile\":\"Scan\",\"SelectedSettingsValues\":{},\"Destinations\":[{\"Id\":\"tomail\",\"SelectedDestinationType\":\"Mail\",\"Mail\":{\"ToMails\":[\"jdoe@example.org\"],\"CopyMails\":[],\"MailObject\":\"Your scan\",\"BodyMessage\":\"Here is your scan\",\"FileName\":\"\"}}]}", cookie, auth: body.Get<string>("Nonce"));
			Assert.True(body.Get<string>("ScanTicketId") != null, body.ToJson());
			Assert.Same(mail, await Task.WhenAny(mail, Task.Delay(20000)));
			string session = await mail;
			Assert.Contains("RCPT TO:<jdoe@example.org>", session);
			Assert.Contains("Subject: Your scan", session);
			Assert.Contains("filename=Scan_1.jpg", session);
			Assert.Contains(Convert.ToBase64String(page).Substring(0, 76), session);
		}

		[Fact]
		public async Task KonicaMinolta_Device_Uploads_Its_Scan_By_WebDav_As_The_Job_Start_Tells_It_And_An_Unknown_Ticket_Is_Refused()
		{
			// the device: the job that the server starts on it names the server's WebDav folder of the ticket, and the hash token that its control file carries back
			var scanned = Encoding.ASCII.GetBytes("%PDF-1.4 a scanned page");
			var uploads = new TaskCompletionSource<HttpStatusCode[]>();
			string folder = null;
			m_server.Device.Requested = request =>
			{
				var job = Regex.Match(request, "<WebDavConfiguration><Address>(.*?)</Address><PortNo>(.*?)</PortNo><Folder>(.*?)</Folder>");
				if (!job.Success) return;
				folder = $"https://{job.Groups[1].Value}:{job.Groups[2].Value}{job.Groups[3].Value}/";
				string hashToken = Regex.Match(request, "<ValueList><ID>hashtoken</ID>.*?<Value>(.*?)</Value>").Groups[1].Value;
				Task.Run(async () => uploads.SetResult(new[]
				{
					await Put(folder + "job.kmcf", Encoding.UTF8.GetBytes("<ControlFile1><JobID>42</JobID></ControlFile1>")),
					await Put(folder + "Scan_1.pdf", scanned),
					await Put(folder + "job.kmcf", Encoding.UTF8.GetBytes("<ControlFile2><ScanSideNumber>1</ScanSideNumber><SendFileNumber>1</SendFileNumber><hashtoken>" + hashToken + "</hashtoken></ControlFile2>")),
				})).ContinueWith(t => uploads.TrySetException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
			};

			var (_, body, _) = await m_server.Post("/dsp/KonicaMinolta/2.0/Rpc/Login?queueId=km1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}");
			Assert.True(body.Get<string>("Success", (string) null) != null, body.ToJson());
			string nonce = await m_server.ScanScreenNonce("/dsp/KonicaMinolta/3.0/km1/Web/Scan");
			(_, body, _) = await m_server.Post("/dsp/KonicaMinolta/Scan/1.0/Rpc/StartScanning?deviceId=km1", "{\"SelectedProfile\":\"Scan\",\"SelectedSettingsValues\":{\"OutFileType\":1},\"Destinations\":[" + Folder("km") + "]}", auth: nonce);
			string ticket = body.Get<string>("ScanTicketId", (string) null);
			Assert.True(ticket != null, body.ToJson());

			Assert.Same(uploads.Task, await Task.WhenAny(uploads.Task, Task.Delay(20000)));
			Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK }, await uploads.Task);
			Assert.Equal(scanned, await m_server.Arrived(Path.Combine("km", "Scan_1.pdf")));

			// a control file for a ticket that the server did not give is refused
			Assert.Equal(HttpStatusCode.InternalServerError, await Put(folder.Replace(ticket, "0000000000000000") + "job.kmcf", Encoding.UTF8.GetBytes("<ControlFile1><JobID>43</JobID></ControlFile1>")));
		}

		[Fact]
		public async Task Xerox_Device_Gives_The_Page_Of_Its_Scan_Job_To_The_Server_That_Polls_It_And_The_Page_Reaches_The_Folder()
		{
			// the device's scan service: the job's page (its bytes in a section of the answer that its reference names), then the end of the job
			const string Page = "a scanned page";
			int polls = 0;
			m_server.Device.Replies = name => name != "GetImageFileRequest" ? null : Interlocked.Increment(ref polls) == 1
				? ("multipart/related; boundary=MIME_boundary; type=\"text/xml\"", "--MIME_boundary\r\nContent-Type: text/xml\r\n\r\n<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><GetImageFileResponse xmlns=\"http://www.xerox.com/webservices/scanservice/2\"><Image><Name>scan.jpg</Name><Bytes><Include href=\"cid:File1\"/></Bytes></Image></GetImageFileResponse></s:Body></s:Envelope>\r\n"
					+ "--MIME_boundary\r\nContent-Type: image/jpeg\r\nContent-ID: <File1>\r\n\r\n" + Page + "\r\n--MIME_boundary--\r\n")
				: ("application/soap+xml", "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><s:Fault><s:Code><s:Value>s:Receiver</s:Value><s:Subcode><s:Value>NoMoreImagesForJob</s:Value></s:Subcode></s:Code><s:Reason><s:Text>No more images</s:Text></s:Reason></s:Fault></s:Body></s:Envelope>");

			var (_, body, _) = await m_server.Post("/dsp/Xerox/EIP/2.0/xrx1/Rpc/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\"}");
			string nonce = await m_server.ScanScreenNonce("/dsp/Xerox/EIP/3.0/xrx1/Web/Scan");
			(_, body, _) = await m_server.Post("/dsp/Xerox/EIP/Scan/1.0/Rpc/StartScanning?deviceId=xrx1", "{\"SelectedProfile\":\"Scan\",\"SelectedSettingsValues\":{},\"Destinations\":[" + Folder("xrx") + "]}", auth: nonce);
			// the device is to run the ticket's job
			string ticket = body.Get<string>("TicketId", (string) null);
			Assert.True(ticket != null && body.Get<string>("ScanJobTicket", (string) null) != null, body.ToJson());

			// the device ran the ticket's job; the user then ends his scan
			(_, body, _) = await m_server.Post("/dsp/Xerox/EIP/Scan/1.0/Rpc/ScanStarted?deviceId=xrx1", "{\"Status\":\"Success\",\"JobId\":\"J1\",\"TicketId\":\"" + ticket + "\"}", auth: body.Get<string>("Nonce"));
			(_, body, _) = await m_server.Post("/dsp/Xerox/EIP/Scan/1.0/Rpc/EndScanTicket?deviceId=xrx1", "{\"TicketId\":\"" + ticket + "\"}", auth: body.Get<string>("NonceToken"));
			Assert.True(body.Get<string>("NonceToken", (string) null) != null, body.ToJson());

			Assert.Equal(Encoding.UTF8.GetBytes(Page), await m_server.Arrived(Path.Combine("xrx", "Scan_1.jpg")));
		}

		/// <summary>An upload of the device to the server's WebDav folder (HTTPS, the server's own certificate)</summary>
		private static async Task<HttpStatusCode> Put(string url, byte[] content)
		{
			var request = (HttpWebRequest) WebRequest.Create(url);
			request.Method = "PUT";
			request.ServerCertificateValidationCallback = (_, _, _, _) => true;
			using (var body = await request.GetRequestStreamAsync()) await body.WriteAsync(content, 0, content.Length);
			try
			{
				using (var response = (HttpWebResponse) await request.GetResponseAsync()) return response.StatusCode;
			}
			catch (WebException e) when (e.Response is HttpWebResponse response)
			{
				using (response) return response.StatusCode;
			}
		}
	}
}
