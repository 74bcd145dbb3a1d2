/*
 * Starts a ServerProcess whose configuration adds IPP on a free port, a directory of two password
 * users and a blocking 'hall' queue that sends raw data to a loopback listener, with statistics in
 * a PostgreSQL database created for each test instance and dropped in Dispose. The test prints two
 * documents by IPP and signs in through the print API. It polls the job list until both jobs are
 * analysed, checks their arrival times and that the other user sees neither, then releases each
 * and compares the bytes the listener receives. Finally it polls the statistics until both
 * documents are accounted as printed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.Text;
using Renvolia.Data;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Renvolia.Tests.WES;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;
using PrintApi = Renvolia.Tests.Watchdoc.DSP.PrintApiServerTests;

namespace Renvolia.Tests.Watchdoc.Queues
{
	/// <summary>A printer queue of the configuration ('hall', Block) in the server as its start runs it, on the stand-in print system: jobs come in by IPP, are held, listed by the print API and released to the printer (a loopback listener); the statistics in a database of their own</summary>
	public class PrinterQueueServerTests : IDisposable
	{
		/// <summary>
		/// "queue_" plus eight hex digits of a GUID, for example queue_1a2b3c4d: only letters,
		/// digits and underscores, so it can go unquoted into CREATE and DROP.
		/// </summary>
		private readonly string m_database = "queue_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		/// <summary>
		/// Taken from RENVOLIA_PGSQL when set; its Database is the one through which the test's own
		/// database is created and dropped.
		/// </summary>
		private readonly DbConnectionStringBuilder m_settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
		/// <summary>
		/// Port 0 lets the system pick a free port, read back from LocalEndpoint once started.
		/// </summary>
		private readonly TcpListener m_printer = new TcpListener(IPAddress.Loopback, 0);

		private SqlProxy Proxy(string database) => new SqlProxy(SqlServerType.PostgreSQL, (string) m_settings["Host"], int.Parse((string) m_settings["Port"]), null, database, (string) m_settings["Username"], (string) m_settings["Password"]);

		public void Dispose()
		{
			m_printer.Stop();
			var proxy = Proxy((string) m_settings["Database"]);
			// IF EXISTS lets this run when the test failed before creating the database; FORCE
			// ends sessions still open on it, such as the server's statistics connection.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP DATABASE IF EXISTS " + m_database + " WITH (FORCE)"));
		}

		/// <summary>The next document that reaches the printer</summary>
		private async Task<byte[]> Printed()
		{
			var accept = m_printer.AcceptTcpClientAsync();
			// Whichever task ends first wins; if the 30-second delay does, the test fails with
			// this message.
			Assert.True(await Task.WhenAny(accept, Task.Delay(30_000)) == accept, "nothing reached the printer");
			using var client = accept.Result;
			var bytes = new MemoryStream();
			// Copies until the server closes the connection, so one connection carries one whole
			// document.
			await client.GetStream().CopyToAsync(bytes);
			return bytes.ToArray();
		}

		[Fact]
		public async Task Two_Jobs_Sent_By_IPP_Are_Held_Listed_With_Their_Arrival_And_Released_One_After_The_Other_To_The_Printer_And_Accounted_As_Printed()
		{
			var proxy = Proxy((string) m_settings["Database"]);
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE DATABASE " + m_database));
			var stats = Proxy(m_database);
			// Loads the statistics schema from the script that lies, relative to the shipped
			// configuration's folder, in ../Statistics.
			stats.ExecuteNonQuery(stats.CreateRawQuery(File.ReadAllText(Path.Combine(Path.GetDirectoryName(ServerProcess.ShippedConfig()), "..", "Statistics", "stats.pgsql.sql"))));
			m_printer.Start();
			string folder = ServerProcess.NewFolder(), users = Path.Combine(folder, "users.xml");
			File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password></user><user id=\"asmith\"><password>pa55</password></user></users></directory>");
			int ippPort = ServerProcess.FreePort();
			using var server = new ServerProcess(config =>
			{
				config.SelectSingleNode("config/dsp/web/server-port").InnerText = ippPort.ToString();
				config.SelectSingleNode("config/dsp/ipp/server-enabled").InnerText = "true";
				config.SelectSingleNode("config/general").AppendChild(config.CreateElement("server-dns")).InnerText = "127.0.0.1";
				// its spooler's store of its own, where no job of another run waits
				config.SelectSingleNode("config/renvolia-spooler/local/spool-db-path").InnerText = folder;
				config.SelectSingleNode("config/renvolia-spooler/local/spool-storage").InnerText = Path.Combine(folder, "Spools");
				config.SelectSingleNode("config/stats/stats-enabled").InnerText = "true";
				config.SelectSingleNode("config/stats/stats-config/statssql/database").InnerText = m_database;
				config.SelectSingleNode("config/stats/stats-config/statssql/password").InnerText = (string) m_settings["Password"];
				var extra = config.CreateDocumentFragment();
				// The default directory checks sign-ins against the users file written above; the
				// queue sends to the listener's port.
				extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
					+ "<queues><queue id='hall'><queue-type>Block</queue-type><queue-name>hall</queue-name><prn-shared>hall_IN</prn-shared><prn-shadow>hall_OUT</prn-shadow><queue-config><spool-sending><printer-address>127.0.0.1</printer-address><raw><port>" + ((IPEndPoint) m_printer.LocalEndpoint).Port + "</port></raw></spool-sending></queue-config></queue></queues>";
				config.DocumentElement.AppendChild(extra);
			});

			var documents = new Dictionary<string, byte[]>
			{
				["report.ps"] = PrintSystem.PostScript,
				["report.pcl"] = Encoding.ASCII.GetBytes("\x1B" + "E\x1B&l26AReport\f\x1B" + "E"),
			};
			// Taken before printing; arrivals must fall between one minute before it and the time
			// of the check.
			var sent = SystemClock.Instance.GetCurrentInstant();
			foreach (var document in documents) Assert.Equal(IppStatusCode.SuccessfulOk, await WesServer.PrintJob(ippPort, "hall", "jdoe", document.Key, document.Value));

			// the user, signed in on a print client, lists his held jobs once they are analysed; another user sees none of them
			string Token(string account, string password)
			{
				// The client token is exchanged, with account and password, for a user token,
				// which authorize turns into the token used for listing and releasing.
				string client = PrintApi.PostTo(server, "/api/print/1.0/clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }").Body.GetObject("clientAuthorize").Get<string>("token");
				string user = PrintApi.PostTo(server, "/api/print/1.0/userAuthorize", "{ \"version\": \"1.0\", \"userAuthorize\": { \"source\": \"PASSWORD\", \"token\": \"" + client + "\", \"user\": { \"account\": \"" + account + "\", \"password\": \"" + password + "\" } } }").Body.GetObject("userAuthorize").Get<string>("token");
				return PrintApi.PostTo(server, "/api/print/1.0/authorize", "{ \"version\": \"1.0\", \"authorize\": { \"token\": \"" + user + "\" } }").Body.GetObject("authorize").Get<string>("token");
			}
			JsonArray List(string token) => PrintApi.PostTo(server, "/api/print/1.0/jobList", "{ \"version\": \"1.0\", \"jobList\": { \"targetDeviceId\": \"hall\" } }", token).Body.GetObject("jobList").GetArray("jobs");
			string jdoe = Token("jdoe", "s3cret");
			JsonArray jobs = null;
			// Up to 300 tries 100 ms apart, about 30 seconds; if the second job never shows, the
			// key check below fails.
			for (int i = 0; i < 300 && (jobs = List(jdoe)).Count < 2; i++) await Task.Delay(100);
			// Job names map to ids; ToDictionary throws on a repeated name, so the two documents
			// need distinct names.
			var held = jobs.Select(job => (JsonObject) job).ToDictionary(job => job.Get<string>("jobName"), job => job.Get<string>("jobId"));
			Assert.Equal(documents.Keys.OrderBy(name => name), held.Keys.OrderBy(name => name));
			foreach (JsonObject job in jobs)
			{
				var arrival = InstantPattern.ExtendedIso.Parse(job.Get<string>("jobArrival")).Value;
				Assert.InRange(arrival, sent - Duration.FromMinutes(1), SystemClock.Instance.GetCurrentInstant());
			}
			Assert.Empty(List(Token("asmith", "pa55")));

			foreach (var document in documents)
			{
				// The accept is started before the release is posted, so the 30-second wait covers
				// the whole release.
				var printed = Printed();
				// The commands object has the held job's id as its key, with an empty object as
				// its value.
				Assert.Equal(HttpStatusCode.OK, PrintApi.PostTo(server, "/api/print/1.0/jobsUnblock", "{ \"version\": \"1.0\", \"jobsUnblock\": { \"deviceId\": \"hall\", \"format\": \"json\", \"commands\": { \"" + held[document.Key] + "\": { } } } }", jdoe).Status);
				// Byte-for-byte equality shows the queue sent the document on unchanged.
				Assert.Equal(document.Value, await printed);
			}

			// each is accounted as printed
			string Accounted() => (string) stats.ExecuteScalar(stats.CreateRawQuery("SELECT string_agg(doctitle || ':' || docstatus, ',' ORDER BY doctitle) FROM documents WHERE docprinted = 1"));
			// string_agg, ordered by title, puts report.pcl before report.ps since 'c' sorts
			// before 's'. Accounting may come after printing, so this polls for up to about 30
			// seconds.
			for (int i = 0; i < 300 && Accounted() != "report.pcl:Printed,report.ps:Printed"; i++) await Task.Delay(100);
			Assert.Equal("report.pcl:Printed,report.ps:Printed", Accounted());
			// Stops the server before the test ends, so it is no longer writing statistics when
			// Dispose drops the database.
			server.Stop();
		}
	}
}
