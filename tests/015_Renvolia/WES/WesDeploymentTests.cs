/*
 * Starts a server process, configured per test with an XML user directory, an admin filter, WES
 * instances and Block queues, and drives its deployment API over HTTPS through Call. Call carries
 * the session token in the X-WDAuth header in both directions. The tests check that only the
 * administrator lists and installs terminals, that a wrong password gets no token and that a call
 * without a token is refused. The last test runs without a server process and checks which scan
 * handler class each instance type gets, with Canon MEAP throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Serialization.Json;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Scan;
using Renvolia.WES.Scan.HP;
using Renvolia.WES.Scan.KonicaMinolta;
using Renvolia.WES.Scan.Xerox;
using Renvolia.WES.Sharp.OSA;
using Renvolia.Watchdoc.SpoolMonitor.WES.Kyocera.HyPAS;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>The WES deployment API (/wes/deployment/1.0) of a started server, over HTTPS, on queues of its own spooler whose terminals are Konica Minolta's and Lexmark's: the KM device is the SOAP stand-in; and the scan handler that a configured instance's type selects, as the deployment's installers are selected by it</summary>
	public class WesDeploymentTests
	{
		/// <summary>
		/// Each instance uses WES version 4 with keyboard login and password turned on; more is
		/// inserted inside the instance element, as the KM instance does with its device port.
		/// </summary>
		private static string Instance(string id, string type, string more = "") => "<instance id='" + id + "' type='" + type + "' wesversion='4'><auth><keyb enabled='true'><loginpwd_enabled>true</loginpwd_enabled></keyb></auth>" + more + "</instance>";

		/// <summary>
		/// For an id such as "lab1", this gives shared printer lab1_IN, shadow printer lab1_OUT and
		/// box id LAB1; more goes before the netpod element and netpod goes inside it.
		/// </summary>
		private static string Queue(string id, string profile, string more = "", string netpod = "") => "<queue id='" + id + "'><queue-type>Block</queue-type><queue-name>" + id + "</queue-name><prn-shared>" + id + "_IN</prn-shared><prn-shadow>" + id + "_OUT</prn-shadow>" + more
			+ "<netpod><box-enabled>true</box-enabled><box-id>" + id.ToUpperInvariant() + "</box-id><netpod-profile>" + profile + "</netpod-profile>" + netpod + "</netpod></queue>";

		/// <summary>
		/// Sends a GET when json is null and a POST otherwise, and returns the status, the body and
		/// the response's X-WDAuth header, which is null when the server sets none.
		/// </summary>
		private static async Task<(HttpStatusCode Status, string Body, string Token)> Call(int port, string action, string json = null, string token = null)
		{
			var request = (HttpWebRequest) WebRequest.Create($"https://127.0.0.1:{port}/wes/deployment/1.0/{action}");
			// The callback returns true for every certificate, so the handshake with the loopback
			// server passes whatever certificate it presents.
			request.ServerCertificateValidationCallback = (_, _, _, _) => true;
			if (token != null) request.Headers["X-WDAuth"] = token;
			if (json != null)
			{
				request.Method = "POST";
				request.ContentType = "application/json";
				var bytes = Encoding.UTF8.GetBytes(json);
				using (var body = await request.GetRequestStreamAsync()) await body.WriteAsync(bytes, 0, bytes.Length);
			}
			HttpWebResponse response;
			// A non-success status arrives as a WebException carrying the response, and unwrapping
			// it lets tests assert on codes such as 401; an exception with no response, such as a
			// refused connection, still propagates.
			try { response = (HttpWebResponse) await request.GetResponseAsync(); }
			catch (WebException e) when (e.Response != null) { response = (HttpWebResponse) e.Response; }
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return (response.StatusCode, await reader.ReadToEndAsync(), response.Headers["X-WDAuth"]);
			}
		}

		[Fact]
		public async Task An_Administrator_Lists_The_Terminal_Queues_And_Installs_One()
		{
			int securePort = ServerProcess.FreePort();
			string users = Path.Combine(ServerProcess.NewFolder(), "users.xml");
			File.WriteAllText(users, "<directory><users><user id=\"admin\"><password>adm1n</password></user><user id=\"jdoe\"><password>s3cret</password></user></users></directory>");
			using var device = new SoapDevice();
			using var server = new ServerProcess(config =>
			{
				// The deployment API is served on this port, which Call reaches over HTTPS.
				config.SelectSingleNode("config/dsp/web/server-port").InnerText = securePort.ToString();
				var extra = config.CreateDocumentFragment();
				// The $ROLE_ADMIN filter names only admin; the assertions below show jdoe refused
				// with 401 and admin let through.
				extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
					+ "<filters><filter id='$ROLE_ADMIN'><rules type='reject'><rule action='userNameMatch' param='admin'/></rules></filter></filters>"
					+ "<instances>" + Instance("simu", "NetPod") + Instance("lexmark", "WesLexmarkESF") + Instance("km", "WesKMOpenAPI", "<device><ssl-soap>false</ssl-soap><port>" + device.Port + "</port></device>") + "</instances>"
					+ "<queues>" + Queue("lab1", "simu") + Queue("lxk1", "lexmark") + Queue("km1", "km", "<device-infos><device-ip>127.0.0.1</device-ip></device-infos>", "<km><openapi><status-auth><app-name>" + SoapDevice.AuthApplication + "</app-name></status-auth></openapi></km>") + "</queues>";
				config.DocumentElement.AppendChild(extra);
			});

			// a user who is no administrator is refused the list
			var user = await Call(securePort, "login", "{ \"Login\": \"jdoe\", \"Password\": \"s3cret\", \"Domain\": \"corp\" }");
			// The jdoe token is valid, so the 401 comes from the role check and not from a missing
			// session.
			Assert.Equal(HttpStatusCode.Unauthorized, (await Call(securePort, "queues", token: user.Token)).Status);

			var admin = await Call(securePort, "login", "{ \"Login\": \"admin\", \"Password\": \"adm1n\", \"Domain\": \"corp\" }");
			Assert.Equal(HttpStatusCode.OK, admin.Status);
			var queues = await Call(securePort, "queues", token: admin.Token);
			// the queues whose terminal can be installed remotely; the simulator's is not one
			Assert.Equal(new[] { "km1", "lxk1" }, CrystalJson.ParseArray(queues.Body).Select(q => q.ToString()).OrderBy(q => q));

			// "nowhere" is not configured, yet the call still returns a report for each requested
			// queue, and km1 is installed regardless.
			var install = await Call(securePort, "install", "{ \"Queues\": [ \"km1\", \"nowhere\" ] }", admin.Token);
			// ToDictionary would throw if two reports shared a QueueId.
			var reports = CrystalJson.ParseArray(install.Body).Cast<JsonObject>().ToDictionary(r => r.Get<string>("QueueId"));
			// the device registers the authentication and the pull print applications
			Assert.True(reports["km1"].Get<bool>("IsSuccess"), install.Body);
			// The task names are compared exactly, including the trailing space in "Setup Auth ".
			Assert.Equal(new[] { "Setup Auth ", "Setup PullPrint" }, reports["km1"].GetArray("Reports").Cast<JsonObject>().Select(r => r.Get<string>("TaskName")));
			Assert.False(reports["nowhere"].Get<bool>("IsSuccess"));
			Assert.Equal("QueueNotFound", reports["nowhere"].Get<string>("Error"));
		}

		[Fact]
		public async Task A_Wrong_Password_Gets_No_Session_And_A_Check_Without_Session_Is_Refused()
		{
			int securePort = ServerProcess.FreePort();
			string users = Path.Combine(ServerProcess.NewFolder(), "users.xml");
			File.WriteAllText(users, "<directory><users><user id=\"admin\"><password>adm1n</password></user></users></directory>");
			using var server = new ServerProcess(config =>
			{
				config.SelectSingleNode("config/dsp/web/server-port").InnerText = securePort.ToString();
				var extra = config.CreateDocumentFragment();
				extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
					+ "<filters><filter id='$ROLE_ADMIN'><rules type='reject'><rule action='userNameMatch' param='admin'/></rules></filter></filters>"
					+ "<instances>" + Instance("lexmark", "WesLexmarkESF") + "</instances><queues>" + Queue("lxk1", "lexmark") + "</queues>";
				config.DocumentElement.AppendChild(extra);
			});

			var login = await Call(securePort, "login", "{ \"Login\": \"admin\", \"Password\": \"wrong\", \"Domain\": \"corp\" }");
			Assert.NotEqual(HttpStatusCode.OK, login.Status);
			// A refused login returns no X-WDAuth header, so there is no token to reuse.
			Assert.Null(login.Token);

			// No token is sent, so check is refused before the queue is looked at.
			Assert.Equal(HttpStatusCode.Unauthorized, (await Call(securePort, "check", "{ \"Queues\": [ \"lxk1\" ] }")).Status);
		}

		[Fact]
		public void The_Scan_Handler_Of_A_Configured_Instance_Is_That_Of_Its_Maker()
		{
			string folder = ServerProcess.NewFolder();
			// Replace turns q1 into a WATCHDOCGATEWAY queue on remote server REMOTE1 while it
			// keeps the KM profile.
			File.WriteAllText(Path.Combine(folder, "config.xml"), "<config><instances>" + Instance("km", "WesKMOpenAPI") + Instance("lexmark", "WesLexmarkESF") + Instance("sharp", "WesSharpOSA") + Instance("xerox", "WesXeroxEIP")
				+ Instance("kyocera", "WesKyoceraHyPAS") + Instance("hp", "WesHPOXPD") + Instance("canon", "WesCanonMEAP") + "</instances><queues>" + Queue("q1", "km").Replace("<queue id='q1'><queue-type>Block", "<queue id='q1' remote-server='REMOTE1'><queue-type>WATCHDOCGATEWAY") + "</queues></config>");
			// the queue's configuration is saved as it loads
			Config.Load(Path.Combine(folder, "config.xml"));
			// Config is static, so the finally block unloads it and deletes the folder even when
			// an assertion fails, keeping it from leaking into other tests.
			try
			{
				var context = new WatchdocContext();
				// as the server's start does: its configuration nodes, language pack and local server, then its instances
				context.SetupInternalConfig();
				context.WmlInit();
				context.Server = context.CreateLocalServer();
				context.Instances.Init();
				var queue = (JobQueue) PrinterQueue.CreateInstance(context, Config.SelectSingleNode("queues/queue"), false);

				// Resolves the instance by its id and asks for the scan handler that q1 uses with
				// that instance's type.
				WesScanHandler Handler(string instance) => WesScanHandler.GetScanHandler(context, queue, context.Instances.GetWesInstance(instance));
				Assert.IsType<KmOpenApiScanHandler>(Handler("km"));
				Assert.IsType<LexmarkScanHandler>(Handler("lexmark"));
				Assert.IsType<SharpScanHandler>(Handler("sharp"));
				Assert.IsType<XeroxEipScanHandler>(Handler("xerox"));
				Assert.IsType<KyoceraScanHandler>(Handler("kyocera"));
				Assert.IsType<HpOxpdScanHandler>(Handler("hp"));
				// a maker whose terminal has no scan
				Assert.Equal("WesScan is not implemented on WesCanonMEAP", Assert.Throws<NotImplementedException>(() => Handler("canon")).Message);
			}
			finally
			{
				Config.Unload();
				Directory.Delete(folder, true);
			}
		}
	}
}
