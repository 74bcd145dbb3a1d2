/*
 * Runs the real server as a separate process, once per test class, through a fixture. The fixture
 * also creates a throwaway PostgreSQL database for statistics and quotas, and a loopback TCP
 * listener that every queue prints to. Tests talk to the server over HTTP through Call and Rpc.
 * They submit jobs by IPP, release them through the print API's chain of three tokens, and read
 * what reaches the listener with Printed. The fixture is shared, so the spool-control test prints
 * to hall and lab and the report test to desk, which keeps each test's jobs apart. Polling loops
 * of up to 300 tries, 100 ms apart, wait for the server's asynchronous work.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Data;
using Renvolia.Serialization.Json;
using Renvolia.Tests.WES;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Telemetry.Models;
using Xunit;
using PrintApi = Renvolia.Tests.Watchdoc.DSP.PrintApiServerTests;

namespace Renvolia.Tests.Watchdoc.DSP
{
	/// <summary>The server's other web services, as its start publishes them: the spool control API (/Spooler/1.0/Rpc), the user report pages (/dsp/Reports) and the certificate API (/restapi/1.0)</summary>
	public class WebServicesServerTests : IClassFixture<WebServicesServerTests.Server>
	{

		/// <summary>The server started by its program (ServerProcess), with the IPP server on, an XML directory that gives the mail of 'jdoe' and 'asmith', three printer queues ('hall' and 'lab' for the spool control, 'desk' for the report) that print to a loopback listener, a custom logo and its statistics in a database of its own</summary>
		public sealed class Server : IDisposable
		{
			/// <summary>
			/// The settings come from RENVOLIA_PGSQL when it is set, otherwise from a local
			/// default; only Host, Port, Username, Password and Database are read from them.
			/// </summary>
			private readonly DbConnectionStringBuilder m_settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			/// <summary>
			/// An 8-hex-digit suffix gives each fixture its own database. The constructor creates
			/// it, and Dispose drops it with FORCE.
			/// </summary>
			private readonly string m_database = "services_" + Guid.NewGuid().ToString("N").Substring(0, 8);

			public ServerProcess Process { get; }
			/// <summary>
			/// The free port is taken once, so the same number goes into the configuration and into
			/// every HTTPS call and IPP job.
			/// </summary>
			public int SecurePort { get; } = ServerProcess.FreePort();
			/// <summary>
			/// Port 0 lets the system choose a free port; the queues read the real number from
			/// LocalEndpoint once the listener has started.
			/// </summary>
			public TcpListener Printer { get; } = new TcpListener(IPAddress.Loopback, 0);
			/// <summary>A blank PNG image of one pixel</summary>
			public byte[] Logo { get; } = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

			/// <summary>The server's statistics database, that also holds its quotas</summary>
			public SqlProxy Statistics() => Proxy(m_database);

			/// <summary>
			/// Builds a new proxy on each call from the parsed settings; a Port that is not an
			/// integer makes int.Parse throw, and the fixture fails.
			/// </summary>
			private SqlProxy Proxy(string database) => new SqlProxy(SqlServerType.PostgreSQL, (string) m_settings["Host"], int.Parse((string) m_settings["Port"]), null, database, (string) m_settings["Username"], (string) m_settings["Password"]);

			public Server()
			{
				// The database named in the settings is used only to create the test database and,
				// in Dispose, to drop it.
				var proxy = Proxy((string) m_settings["Database"]);
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE DATABASE " + m_database));
				var stats = Proxy(m_database);
				// The scripts are found relative to the shipped configuration: first the
				// statistics schema, then the pmv script from the 023_RenvoliaPaymentPmv project,
				// both in the same database. That is why Statistics can also read quota
				// transactions.
				stats.ExecuteNonQuery(stats.CreateRawQuery(File.ReadAllText(Path.Combine(Path.GetDirectoryName(ServerProcess.ShippedConfig()), "..", "Statistics", "stats.pgsql.sql"))));
				stats.ExecuteNonQuery(stats.CreateRawQuery(File.ReadAllText(Path.Combine(Path.GetDirectoryName(ServerProcess.ShippedConfig()), "..", "..", "..", "..", "023_RenvoliaPaymentPmv", "sql", "pmv.pgsql.sql"))));
				// The listener must start before the configuration is built, because LocalEndpoint
				// reports port 0 until then.
				this.Printer.Start();
				string folder = ServerProcess.NewFolder(), users = Path.Combine(folder, "users.xml"), logo = Path.Combine(folder, "logo.png");
				// An XML directory with two accounts, one with a full name and one without;
				// PrintAndRelease signs in with the passwords written here.
				File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password><fullName>John Doe</fullName><email>jdoe@corp.local</email></user><user id=\"asmith\"><password>pa55</password><email>asmith@corp.local</email></user></users></directory>");
				File.WriteAllBytes(logo, this.Logo);
				this.Process = new ServerProcess(config =>
				{
					// Before the server starts, the callback edits the shipped configuration: it
					// sets the HTTPS port, turns IPP on, moves spool storage into the temp folder
					// and points statistics at the test database.
					config.SelectSingleNode("config/dsp/web/server-port").InnerText = this.SecurePort.ToString();
					config.SelectSingleNode("config/dsp/ipp/server-enabled").InnerText = "true";
					config.SelectSingleNode("config/general").AppendChild(config.CreateElement("server-dns")).InnerText = "127.0.0.1";
					config.SelectSingleNode("config/renvolia-spooler/local/spool-db-path").InnerText = folder;
					config.SelectSingleNode("config/renvolia-spooler/local/spool-storage").InnerText = Path.Combine(folder, "Spools");
					config.SelectSingleNode("config/stats/stats-enabled").InnerText = "true";
					config.SelectSingleNode("config/stats/stats-config/statssql/database").InnerText = m_database;
					config.SelectSingleNode("config/stats/stats-config/statssql/password").InnerText = (string) m_settings["Password"];
					var extra = config.CreateDocumentFragment();
					// Each of hall, lab and desk is a Block queue whose raw spool sending targets
					// the listener's port. The pmv section uses the test database, with a rule
					// whose initial value is 10 and a code 7 for users; the credit test depends on
					// both.
					extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path><email-method>XML</email-method></directory></directories>"
						+ "<queues>" + string.Concat(Queues.Append("desk").Select(queue => "<queue id='" + queue + "'><queue-type>Block</queue-type><queue-name>" + queue + "</queue-name><prn-shared>" + queue + "_IN</prn-shared><prn-shadow>" + queue + "_OUT</prn-shadow><queue-config><spool-sending><printer-address>127.0.0.1</printer-address><raw><port>" + ((IPEndPoint) this.Printer.LocalEndpoint).Port + "</port></raw></spool-sending></queue-config></queue>")) + "</queues>"
						+ "<notifications><config><themes><theme id='default'><custom-logo-path>" + logo + "</custom-logo-path></theme></themes></config></notifications>"
						+ "<pmv><pmv-enabled>true</pmv-enabled><pmv-config><pmvsql><dbmtype>pgsql</dbmtype><server>" + m_settings["Host"] + "</server><port>" + m_settings["Port"] + "</port><database>" + m_database + "</database><login>" + m_settings["Username"] + "</login><password>" + m_settings["Password"] + "</password></pmvsql></pmv-config></pmv>"
						+ "<checkout><pmv-rules><pmv-rule id='1'><name>Purse</name><initial-value>10</initial-value></pmv-rule></pmv-rules><pmv-codes><pmv-code id='7'><code-name>Print</code-name><conditions><condition filter='$ISUSER' type='1'/></conditions></pmv-code></pmv-codes></checkout>";
					config.DocumentElement.AppendChild(extra);
				});
			}

			public void Dispose()
			{
				// The process stops before the database is dropped, and FORCE closes any
				// connection still open on it.
				this.Process.Stop();
				this.Process.Dispose();
				this.Printer.Stop();
				var proxy = Proxy((string) m_settings["Database"]);
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP DATABASE IF EXISTS " + m_database + " WITH (FORCE)"));
			}
		}

		/// <summary>
		/// Only these two are paused and resumed; desk is appended to them when the configuration
		/// is written.
		/// </summary>
		private static readonly string[] Queues = [ "hall", "lab" ];

		private readonly Server m_server;

		public WebServicesServerTests(Server server) => m_server = server;

		/// <summary>A PostScript document of one page that carries its title</summary>
		private static byte[] Document(string title) => Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%Title: " + title + "\n%%Pages: 1\n%%EndComments\n%%Page: 1 1\nshowpage\n%%EOF\n");

		/// <summary>Calls the server over HTTP (plain port, or HTTPS on the secure one with a client certificate) and reads its answer</summary>
		private (HttpStatusCode Status, string Body, byte[] Bytes) Call(string method, string path, string body = null, X509Certificate2 certificate = null, bool secure = false)
		{
			// Secure calls go to the HTTPS port the fixture chose, and the others to the plain
			// port the process reports.
			var http = (HttpWebRequest) WebRequest.Create(secure ? $"https://127.0.0.1:{m_server.SecurePort}{path}" : $"http://127.0.0.1:{m_server.Process.PlainPort}{path}");
			http.Method = method;
			http.Timeout = 60_000;
			// a connection of its own: one kept alive keeps the client certificate of its handshake
			http.KeepAlive = false;
			// The callback accepts whatever certificate the server presents, so the handshake does
			// not need a trusted chain.
			http.ServerCertificateValidationCallback = (_, _, _, _) => true;
			if (certificate != null) http.ClientCertificates.Add(certificate);
			if (body != null)
			{
				var data = Encoding.UTF8.GetBytes(body);
				using (var stream = http.GetRequestStream()) stream.Write(data, 0, data.Length);
			}
			else if (method == "POST") http.ContentLength = 0;
			HttpWebResponse response;
			try { response = (HttpWebResponse) http.GetResponse(); }
			catch (WebException e) when (e.Response is HttpWebResponse refused) { response = refused; }
			using (response)
			{
				var bytes = new MemoryStream();
				response.GetResponseStream()!.CopyTo(bytes);
				// The body comes back both as UTF-8 text and as raw bytes; the bytes are used to
				// compare the logo image.
				return (response.StatusCode, Encoding.UTF8.GetString(bytes.ToArray()), bytes.ToArray());
			}
		}

		private (HttpStatusCode Status, JsonObject Body) Rpc(string method, string action, string body = null)
		{
			var (status, text, _) = Call(method, "/Spooler/1.0/Rpc/" + action, body);
			// The body is parsed only for a 200 answer that starts with a JSON object, so a bare
			// success or an error gives null.
			return (status, status == HttpStatusCode.OK && text.StartsWith("{") ? CrystalJson.ParseObject(text) : null);
		}

		/// <summary>The access token of a user signed in on a print client (print API)</summary>
		private string Token(string account, string password)
		{
			// Each step passes its token to the next: a client token, then a user token obtained
			// with the password, then the access token that jobList and jobsUnblock require.
			string client = PrintApi.PostTo(m_server.Process, "/api/print/1.0/clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }").Body.GetObject("clientAuthorize").Get<string>("token");
			string user = PrintApi.PostTo(m_server.Process, "/api/print/1.0/userAuthorize", "{ \"version\": \"1.0\", \"userAuthorize\": { \"source\": \"PASSWORD\", \"token\": \"" + client + "\", \"user\": { \"account\": \"" + account + "\", \"password\": \"" + password + "\" } } }").Body.GetObject("userAuthorize").Get<string>("token");
			return PrintApi.PostTo(m_server.Process, "/api/print/1.0/authorize", "{ \"version\": \"1.0\", \"authorize\": { \"token\": \"" + user + "\" } }").Body.GetObject("authorize").Get<string>("token");
		}

		/// <summary>Prints the titled jobs by IPP into a queue as the user, and once the queue holds them all, releases them through the print API</summary>
		private async Task PrintAndRelease(string queue, string user, string password, params string[] titles)
		{
			// Every IPP job must be accepted with SuccessfulOk before any release is tried.
			foreach (var title in titles) Assert.Equal(Renvolia.Printing.Ipp.IppStatusCode.SuccessfulOk, await WesServer.PrintJob(m_server.SecurePort, queue, user, title, Document(title)));
			string token = Token(user, password);
			JsonArray jobs = null;
			// Polls jobList up to 300 times, 100 ms apart (about 30 seconds), until it lists as
			// many jobs as were printed; the loop then keeps the last list it got, and every job
			// in it is released.
			for (int i = 0; i < 300 && (jobs = PrintApi.PostTo(m_server.Process, "/api/print/1.0/jobList", "{ \"version\": \"1.0\", \"jobList\": { \"targetDeviceId\": \"" + queue + "\" } }", token).Body.GetObject("jobList").GetArray("jobs")).Count < titles.Length; i++) await Task.Delay(100);
			foreach (JsonObject job in jobs)
			{
				// Each job gets its own jobsUnblock call, with an empty command under its jobId.
				Assert.Equal(HttpStatusCode.OK, PrintApi.PostTo(m_server.Process, "/api/print/1.0/jobsUnblock", "{ \"version\": \"1.0\", \"jobsUnblock\": { \"deviceId\": \"" + queue + "\", \"format\": \"json\", \"commands\": { \"" + job.Get<string>("jobId") + "\": { } } } }", token).Status);
			}
		}

		/// <summary>The titles of the next documents that reach the printer</summary>
		private async Task<string[]> Printed(int count)
		{
			var titles = new List<string>();
			while (titles.Count < count)
			{
				// Each document arrives on its own connection, which is read until the sender
				// closes it.
				var accept = m_server.Printer.AcceptTcpClientAsync();
				// Waits up to 30 seconds for a connection; if none comes, the test fails with this
				// message.
				Assert.True(await Task.WhenAny(accept, Task.Delay(30_000)) == accept, "nothing reached the printer");
				using var client = accept.Result;
				var bytes = new MemoryStream();
				await client.GetStream().CopyToAsync(bytes);
				// The title is on the second line of what Document writes, after the prefix; for
				// hall-1 that line is "%%Title: hall-1".
				titles.Add(Encoding.ASCII.GetString(bytes.ToArray()).Split('\n')[1].Substring("%%Title: ".Length));
			}
			// The titles are sorted, so the comparison does not depend on the order in which the
			// documents arrive.
			return titles.OrderBy(title => title).ToArray();
		}

		[Fact]
		public async Task Two_Paused_Queues_Keep_Their_Released_Jobs_Two_Are_Cancelled_By_CancelJob_And_CancelJobs_And_Once_Resumed_The_Others_Print()
		{
			// each action answers the full status, with its links, where the queue shows its state
			void AssertStatus((HttpStatusCode Status, JsonObject Body) answer, string queue, bool paused)
			{
				Assert.Equal(HttpStatusCode.OK, answer.Status);
				Assert.Equal("/Spooler/1.0/Rpc/PauseAllQueues", answer.Body.GetObject("Actions").Get<string>("PauseAllQueues"));
				// Only the named queue's status is compared with the Paused value; other queues in
				// the answer are ignored.
				Assert.Equal(paused, answer.Body.GetArray("Queues").Cast<JsonObject>().Single(status => status.Get<string>("QueueId") == queue).Get<int>("Status") == (int) SpoolerQueueStatus.Paused);
			}
			// Both queues are paused before printing, so released jobs stay in the spooler where
			// they can be cancelled.
			foreach (var queue in Queues) AssertStatus(Rpc("POST", "PauseQueue?queueId=" + queue), queue, true);
			AssertStatus(Rpc("GET", "FullStatus"), "hall", true);

			await PrintAndRelease("hall", "asmith", "pa55", "hall-1", "hall-2");
			await PrintAndRelease("lab", "asmith", "pa55", "lab-1", "lab-2");
			// the released jobs wait in the spooler's paused queues
			JsonArray Waiting() => CrystalJson.ParseArray(Call("GET", "/Spooler/1.0/Rpc/JobStatuses").Body);
			JsonArray waiting = null;
			// Four jobs, two per queue, must appear in JobStatuses, and the listener must have no
			// pending connection, because paused queues send nothing.
			for (int i = 0; i < 300 && (waiting = Waiting()).Count < 4; i++) await Task.Delay(100);
			Assert.Equal(4, waiting.Count);
			Assert.False(m_server.Printer.Pending());
			// Finds a title's spooler job id by searching the jobs of every queue; Single throws
			// if the title is missing or appears twice.
			string Spool(string title) => Rpc("GET", "FullStatus").Body.GetArray("Queues").Cast<JsonObject>().SelectMany(queue => queue.GetArray("QueueJobs").Cast<JsonObject>()).Single(job => job.Get<string>("Title") == title).Get<string>("Id");

			// CancelJob takes one id in the query, while CancelJobs takes a JSON array of ids as
			// its body. After both calls, only hall-1 and lab-2 are left.
			AssertStatus(Rpc("POST", $"CancelJob?queueId=hall&jobId={Spool("hall-2")}"), "hall", true);
			AssertStatus(Rpc("POST", "CancelJobs?queueId=lab", $"[\"{Spool("lab-1")}\"]"), "lab", true);
			// CancelJobs without its list of jobs cancels nothing, and answers a bare success
			var (status, bare) = Rpc("POST", "CancelJobs?queueId=lab");
			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Null(bare);
			Assert.Equal(2, Waiting().Count);

			// Resuming sends the two remaining jobs, one from each queue, to the listener.
			foreach (var queue in Queues) AssertStatus(Rpc("POST", "ResumeQueue?queueId=" + queue), queue, false);
			Assert.Equal(new[] { "hall-1", "lab-2" }, await Printed(2));
		}

		[Fact]
		public async Task A_Users_Report_Page_Shows_The_Pages_Of_His_Two_Printed_Jobs_Under_The_Custom_Logo_And_An_Unknown_User_Is_Refused()
		{
			// desk is never paused, so both released jobs print at once.
			await PrintAndRelease("desk", "jdoe", "s3cret", "report-1", "report-2");
			Assert.Equal(new[] { "report-1", "report-2" }, await Printed(2));

			// The period runs from a day before now to a day after, so it contains the jobs just
			// printed.
			string period = $"startDate={DateTime.Now.AddDays(-1):yyyy-MM-dd}&endDate={DateTime.Now.AddDays(1):yyyy-MM-dd}";
			(HttpStatusCode Status, string Body, byte[] Bytes) page = default;
			// Statistics are recorded after printing, so the page is fetched again, up to 300
			// times, until it shows 2 pages.
			for (int i = 0; i < 300 && !(page = Call("GET", "/dsp/Reports/UserReport?domain=corp&user=jdoe&" + period)).Body.Contains("<td>Pages</td><td>2</td>"); i++) await Task.Delay(100);
			Assert.Equal(HttpStatusCode.OK, page.Status);
			Assert.Contains("<p>John Doe</p>", page.Body);
			Assert.Contains("<td>Pages</td><td>2</td>", page.Body);
			Assert.Contains("<img src=\"CustomLogo\"", page.Body);
			var logo = Call("GET", "/dsp/Reports/CustomLogo");
			// The logo is served exactly as the fixture wrote it to the file.
			Assert.Equal(m_server.Logo, logo.Bytes);

			// An account that is not in the directory gives 500, not an empty report.
			Assert.Equal(HttpStatusCode.InternalServerError, Call("GET", "/dsp/Reports/UserReport?domain=corp&user=nobody&" + period).Status);
		}

		[Fact]
		public async Task A_Tool_Holding_The_Servers_Tools_Certificate_Pings_And_Reads_A_Configuration_Node_And_A_Call_Without_Certificate_Is_Refused()
		{
			// the server makes its tools certificate at its start, and keeps it in its configuration
			XmlNode node = null;
			// The certificate appears in the configuration file only after the server has started,
			// so the file is read again until the node exists; FileShare.ReadWrite lets it open
			// while the server holds it open.
			for (int i = 0; i < 300 && node == null; i++)
			{
				var config = new XmlDocument();
				using (var stream = new FileStream(m_server.Process.ConfigPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) config.Load(stream);
				if ((node = config.SelectSingleNode("config/certificates/certificate[@id='tools']")) == null) await Task.Delay(100);
			}
			// The node's text is base64 certificate data, opened with the password held in the key
			// attribute.
			var tools = new X509Certificate2(Convert.FromBase64String(node.InnerText), node.Attributes["key"].Value);

			Assert.Equal(HttpStatusCode.OK, Call("GET", "/restapi/1.0/ping", certificate: tools, secure: true).Status);
			// The slash in the node path is encoded as %2F, so the path travels as one segment.
			// The answer is the dsp/web node, and its server-port must be the fixture's HTTPS
			// port.
			var web = Call("GET", "/restapi/1.0/config/dsp%2Fweb.xml", certificate: tools, secure: true);
			Assert.Equal(HttpStatusCode.OK, web.Status);
			Assert.Equal(m_server.SecurePort.ToString(), Xml(web.Body).SelectSingleNode("web/server-port").InnerText);

			// The same ping without a client certificate is answered with 401.
			Assert.Equal(HttpStatusCode.Unauthorized, Call("GET", "/restapi/1.0/ping", secure: true).Status);
		}

		[Fact]
		public void A_Credit_Of_A_Users_Quota_Through_The_Rest_Api_Is_Logged_With_The_Balance_Before_And_After_It()
		{
			// Credits 5 to quota code 7 for asmith in the corp directory; with details=true, the
			// answer includes the operation that is read below.
			var http = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{m_server.Process.PlainPort}/api/1.0/users/corp/asmith/quotas/7/credit?amount=5&details=true");
			http.Method = "POST";
			http.ContentLength = 0;
			http.Accept = "text/xml";
			// the account of the REST API's supervision, with the password that the server's code holds
			http.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("SUPERVISION_ADMIN:<SUPERVISION_ADMIN_PASSWORD>"));
			XmlNode operation;
			using (var response = (HttpWebResponse) http.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream()!)) operation = Xml(reader.ReadToEnd()).SelectSingleNode("quota/operation");
			// The rule's initial value of 10 plus the credit of 5 gives 15.
			Assert.Equal("15", operation.Attributes["after"].Value);

			// the transaction, committed before the answer, holds the balance of the quota's new account before the credit and after it
			using (var cnx = m_server.Statistics().Connect(true))
			using (var command = cnx.CreateCommand())
			{
				// The row is found by the tid attribute of the answer, and its before and after
				// values are joined, so 10 and 15 give "10:15".
				command.CommandText = "SELECT trbefore || ':' || trafter FROM transactions WHERE trid = @tid";
				var tid = command.CreateParameter();
				tid.ParameterName = "tid";
				tid.Value = long.Parse(operation.Attributes["tid"].Value);
				command.Parameters.Add(tid);
				Assert.Equal("10:15", command.ExecuteScalar());
			}
		}

		/// <summary>
		/// Parses an answer body; anything that is not well-formed XML throws XmlException.
		/// </summary>
		private static XmlDocument Xml(string xml)
		{
			var document = new XmlDocument();
			document.LoadXml(xml);
			return document;
		}
	}
}
