using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.WES.Simulator
{
	/// <summary>The WES simulators (2.0 and 3.0) of the server's web server, playing a terminal on a queue as a device calls their RPC entries</summary>
	public class SimulatorTests : IClassFixture<SimulatorTests.Server>
	{

		/// <summary>The server, started by its own program from the shipped configuration, with an XML directory holding 'jdoe' and 'asmith', a WES profile that allows login and password, and a gateway queue 'lab1' (a queue of this server that needs no Windows spooler) on that profile</summary>
		public sealed class Server : IDisposable
		{
			private readonly Process m_process;
			private readonly string m_folder = Path.Combine(Path.GetTempPath(), "simu-" + Guid.NewGuid().ToString("N"));

			public int Port { get; } = FreePort();

			public Server()
			{
				string root = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
				Directory.CreateDirectory(m_folder);
				string users = Path.Combine(m_folder, "users.xml");
				File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password></user><user id=\"asmith\"><password>pa55</password></user></users></directory>");

				var config = new XmlDocument();
				config.Load(Path.Combine(root, "015_Renvolia/src/Watchdoc/Configuration/config.xml"));
				config.SelectSingleNode("config/dsp/web/server-port").InnerText = FreePort().ToString();
				config.SelectSingleNode("config/dsp/web/plain-port").InnerText = this.Port.ToString();
				config.SelectSingleNode("config/server/local/remoting-port").InnerText = FreePort().ToString();
				// no statistics: the tests of the statistics schema change the database meanwhile
				config.SelectSingleNode("config/stats/stats-enabled").InnerText = "false";
				var extra = config.CreateDocumentFragment();
				extra.InnerXml =
					"<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
					+ "<instances><instance id='simu' type='NetPod' wesversion='4'><auth><keyb enabled='true'><loginpwd_enabled>true</loginpwd_enabled></keyb></auth></instance></instances>"
					+ "<queues><queue id='lab1' remote-server='REMOTE1'><queue-type>WATCHDOCGATEWAY</queue-type><queue-name>lab1</queue-name>"
					+ "<netpod><box-enabled>true</box-enabled><box-id>SIMU01</box-id><netpod-profile>simu</netpod-profile></netpod></queue></queues>";
				config.DocumentElement.AppendChild(extra);
				config.Save(Path.Combine(m_folder, "config.xml"));

				m_process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" config.xml")
				{
					WorkingDirectory = m_folder,
					UseShellExecute = false,
					RedirectStandardInput = true,
				});
				var started = Stopwatch.StartNew();
				while (!Accepts(this.Port))
				{
					if (m_process.HasExited || started.Elapsed > TimeSpan.FromSeconds(90)) throw new InvalidOperationException("The server did not start");
					Thread.Sleep(250);
				}
			}

			private static int FreePort()
			{
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				int port = ((IPEndPoint) listener.LocalEndpoint).Port;
				listener.Stop();
				return port;
			}

			private static bool Accepts(int port)
			{
				try
				{
					using var client = new TcpClient();
					client.Connect(IPAddress.Loopback, port);
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			}

			public void Dispose()
			{
				if (!m_process.HasExited)
				{
					m_process.StandardInput.WriteLine("stop");
					if (!m_process.WaitForExit(30_000)) m_process.Kill();
				}
				m_process.Dispose();
				try { Directory.Delete(m_folder, true); } catch (IOException) { }
			}
		}

		private readonly Server m_server;

		public SimulatorTests(Server server) => m_server = server;

		/// <summary>Posts a JSON body as the simulator's page does, and reads the status and the JSON answer</summary>
		private async Task<(HttpStatusCode Status, JsonObject Body, string Cookie)> Post(string path, string json, string cookie = null)
		{
			var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{m_server.Port}{path}");
			request.Method = "POST";
			request.ContentType = "application/json";
			if (cookie != null) request.Headers[HttpRequestHeader.Cookie] = cookie;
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

		[Fact]
		public async Task Simulator_Logs_A_User_In_And_Sends_It_To_Its_Jobs()
		{
			var (status, body, _) = await Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}");

			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal("Success", body.Get<string>("Success"));
			Assert.Equal("/dsp/Simulator/2.0/Web/Jobs?queueId=lab1", body.Get<string>("Url"));
		}

		[Fact]
		public async Task Simulator_Refuses_A_Wrong_Password_An_Unknown_Mode_And_A_Missing_Password()
		{
			var (status, body, _) = await Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"guess\",\"Domain\":null}");
			Assert.Equal("InvalidUserCredentials", body.GetObject("Error").Get<string>("Reason"));

			(status, body, _) = await Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"retina\",\"Login\":\"jdoe\"}");
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("InvalidArgument", "Mode"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));

			(status, body, _) = await Post("/dsp/Simulator/2.0/Rpc/Login?queueId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":null,\"Domain\":null}");
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("MissingArgument", "password"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}

		[Fact]
		public async Task Simulator30_Logs_A_User_In_With_Its_Cookie_And_Takes_The_Release_Of_Its_Jobs()
		{
			var (status, body, _) = await Post("/dsp/WES30/Simulator/Rpc/Print?deviceId=lab1", "{\"Jobs\":{\"j1\":{}}}");
			// no release before the user logged in
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal("InvalidSessionId", body.GetObject("Error").Get<string>("Reason"));

			(status, body, var cookie) = await Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab1", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"pa55\"}");
			Assert.True(body.Get<string>("Result") == "Success", body.ToJson());
			Assert.Equal(("Success", "Redirect", "/dsp/WES30/Simulator/Jobs?deviceId=lab1"), (body.Get<string>("Result"), body.Get<string>("Action"), body.Get<string>("ActionParam")));
			Assert.StartsWith("WESAuth=", cookie);

			// the session's cookie takes the release to the queue, which has no output device to print on here
			(status, body, _) = await Post("/dsp/WES30/Simulator/Rpc/Print?deviceId=lab1", "{\"Jobs\":{\"j1\":{}}}", cookie);
			Assert.Equal(HttpStatusCode.InternalServerError, status);
			Assert.Contains("no Shadow device", body.GetObject("error").Get<string>("Message"));
		}

		[Fact]
		public async Task Simulator30_Refuses_A_Login_Mode_That_The_Profile_Turns_Off()
		{
			var (_, body, _) = await Post("/dsp/WES30/Simulator/Rpc/Login?deviceId=lab1", "{\"Mode\":\"card\",\"Login\":\"04A1B2C3\"}");

			Assert.Equal("Error", body.Get<string>("Result"));
			Assert.Equal(("InvalidArgument", "LoginMode"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}
	}
}
