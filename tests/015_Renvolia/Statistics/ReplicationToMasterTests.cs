/*
 * Checks that statistics rows recorded on a domain member reach the domain master's database
 * through replication. Each of the two server processes gets a freshly created statistics database
 * and its own spool folder. The member also gets a one-user directory, a held queue whose raw
 * output goes to a local TCP listener, and export settings that turn replication on. Two jobs are
 * printed over IPP and released through the print API after a three-step authorization, then
 * polled for in the member's documents table. Only then does an admin session start replication
 * and the test poll the master's table for the same rows; Dispose drops both databases.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Renvolia.Data;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Renvolia.Tests.WES;
using Renvolia.Tests.Watchdoc.Queues;
using Renvolia.Tests.Watchdoc.Servers;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;
using PrintApi = Renvolia.Tests.Watchdoc.DSP.PrintApiServerTests;

namespace Renvolia.Tests.Watchdoc.Statistics
{
	/// <summary>Statistics to the master: a server that joined a domain sends the rows of its statistics to its master's database by the replication (remote-type MASTERSERVER), both servers as their start runs them, each with a statistics database of its own; the slave's secure port is 5753, where the master calls it</summary>
	[Collection("port 5753")]
	public class ReplicationToMasterTests : IDisposable
	{
		/// <summary>
		/// The random suffix of 8 lowercase hex characters keeps the database names unique per test
		/// instance, and its characters are safe to concatenate unquoted into the CREATE and DROP
		/// statements.
		/// </summary>
		private readonly string m_master = "repl_a_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly string m_slave = "repl_b_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		/// <summary>
		/// The environment variable overrides the local default, but only the Host, Port, Username,
		/// Password and Database keys are read later, so an override must supply all five or the
		/// indexer throws.
		/// </summary>
		private readonly DbConnectionStringBuilder m_settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
		/// <summary>
		/// Port 0 lets the system pick a free port; the test starts the listener first, and the
		/// queue configuration then reads the chosen port from LocalEndpoint.
		/// </summary>
		private readonly TcpListener m_printer = new TcpListener(IPAddress.Loopback, 0);

		/// <summary>
		/// Port is parsed with int.Parse, so a non-numeric value in the settings throws here rather
		/// than at connection time.
		/// </summary>
		private SqlProxy Proxy(string database) => new SqlProxy(SqlServerType.PostgreSQL, (string) m_settings["Host"], int.Parse((string) m_settings["Port"]), null, database, (string) m_settings["Username"], (string) m_settings["Password"]);

		public void Dispose()
		{
			// Stopping the listener first releases its port even when the test failed mid-way.
			m_printer.Stop();
			var proxy = Proxy((string) m_settings["Database"]);
			// IF EXISTS lets cleanup run when the test failed before creating a database, and
			// FORCE ends connections the server processes may still hold.
			foreach (var database in new[] { m_master, m_slave }) proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)"));
		}

		/// <summary>A statistics database of its own for a server, and its spooler's store</summary>
		private void Statistics(System.Xml.XmlDocument config, string database, string folder)
		{
			var proxy = Proxy((string) m_settings["Database"]);
			// Creation goes through the database named in the settings, since the new one cannot
			// be connected to before it exists.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE DATABASE " + database));
			// The schema script is read from a Statistics folder beside the parent of the shipped
			// configuration's directory and runs in the new database.
			Proxy(database).ExecuteNonQuery(Proxy(database).CreateRawQuery(File.ReadAllText(Path.Combine(Path.GetDirectoryName(ServerProcess.ShippedConfig()), "..", "Statistics", "stats.pgsql.sql"))));
			// Spool database and storage go under the server's own folder so the two processes
			// never share a store; a missing node in the configuration makes SelectSingleNode
			// return null and this line throw.
			config.SelectSingleNode("config/renvolia-spooler/local/spool-db-path").InnerText = folder;
			config.SelectSingleNode("config/renvolia-spooler/local/spool-storage").InnerText = Path.Combine(folder, "Spools");
			config.SelectSingleNode("config/stats/stats-enabled").InnerText = "true";
			config.SelectSingleNode("config/stats/stats-config/statssql/database").InnerText = database;
			config.SelectSingleNode("config/stats/stats-config/statssql/password").InnerText = (string) m_settings["Password"];
		}

		/// <summary>
		/// Asserting 200 here means a failed step of the authorization chain stops the test at that
		/// step instead of at a later token read.
		/// </summary>
		private static JsonObject Post(ServerProcess server, string path, string body)
		{
			var (status, answer) = PrintApi.PostTo(server, path, body);
			Assert.Equal(HttpStatusCode.OK, status);
			return answer;
		}

		[Fact]
		public async Task Two_Jobs_Printed_On_A_Slave_Reach_The_Masters_Documents_By_The_Replication()
		{
			// The listener must be started before the queue configuration below reads its port and
			// before any job is released.
			m_printer.Start();
			string folderA = ServerProcess.NewFolder(), folderB = ServerProcess.NewFolder(), users = Path.Combine(folderB, "users.xml");
			// The password written here is the one that userAuthorize sends later for this
			// account.
			File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password></user></users></directory>");
			using var servers = new DomainServers(config =>
			{
				Statistics(config, m_master, folderA);
				// the address that the master gives of itself in its domain, where its members send their statistics
				config.SelectSingleNode("config/server/local").AppendChild(config.CreateElement("domain-uri")).InnerText = "http://127.0.0.1:" + config.SelectSingleNode("config/dsp/web/plain-port").InnerText + "/watchdoc/server";
			}, config =>
			{
				Statistics(config, m_slave, folderB);
				// These settings go only to the member, which is the server that receives the IPP
				// jobs on port 5753.
				config.SelectSingleNode("config/general").AppendChild(config.CreateElement("server-dns")).InnerText = "127.0.0.1";
				config.SelectSingleNode("config/dsp/ipp/server-enabled").InnerText = "true";
				var export = config.CreateDocumentFragment();
				// Only the member's configuration enables export with the MASTERSERVER remote
				// type; the master has none, which the refused start further down relies on.
				export.InnerXml = "<export><replication-enabled>true</replication-enabled><replication><remote-type>MASTERSERVER</remote-type></replication></export>";
				config.SelectSingleNode("config/stats").AppendChild(export);
				// A Block queue holds each job until it is unblocked, and its raw sending targets
				// the listener's port on the loopback address.
				DomainServers.Add(config, "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
					+ "<queues><queue id='hall'><queue-type>Block</queue-type><queue-name>hall</queue-name><prn-shared>hall_IN</prn-shared><prn-shadow>hall_OUT</prn-shadow><queue-config><spool-sending><printer-address>127.0.0.1</printer-address><raw><port>" + ((IPEndPoint) m_printer.LocalEndpoint).Port + "</port></raw></spool-sending></queue-config></queue></queues>");
			});
			ServerProcess master = servers.Master, slave = servers.Slave;
			// The domain must exist on the master before the member joins it.
			servers.CreateDomain();
			servers.Join();

			// two jobs printed on the slave, held and released by their user, are accounted in its statistics
			foreach (var title in new[] { "first.ps", "second.ps" }) Assert.Equal(IppStatusCode.SuccessfulOk, await WesServer.PrintJob(5753, "hall", "jdoe", title, PrintSystem.PostScript));
			// The client token from clientAuthorize is fed into userAuthorize with the account's
			// password, and authorize exchanges that user token for the one carried by jobList and
			// jobsUnblock.
			string client = Post(slave, "/api/print/1.0/clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }").GetObject("clientAuthorize").Get<string>("token");
			string user = Post(slave, "/api/print/1.0/userAuthorize", "{ \"version\": \"1.0\", \"userAuthorize\": { \"source\": \"PASSWORD\", \"token\": \"" + client + "\", \"user\": { \"account\": \"jdoe\", \"password\": \"s3cret\" } } }").GetObject("userAuthorize").Get<string>("token");
			string token = Post(slave, "/api/print/1.0/authorize", "{ \"version\": \"1.0\", \"authorize\": { \"token\": \"" + user + "\" } }").GetObject("authorize").Get<string>("token");
			JsonArray jobs = null;
			// Polls at most 300 times, 100 ms apart (about 30 s), until at least two jobs are
			// listed; the loop keeps the last list read, so fewer jobs only surface in the later
			// assertions.
			for (int i = 0; i < 300 && (jobs = PrintApi.PostTo(slave, "/api/print/1.0/jobList", "{ \"version\": \"1.0\", \"jobList\": { \"targetDeviceId\": \"hall\" } }", token).Body.GetObject("jobList").GetArray("jobs")).Count < 2; i++) await Task.Delay(100);
			foreach (JsonObject job in jobs)
			{
				// Accepting starts before the unblock request so that the printer connection it
				// triggers is not missed.
				var printed = m_printer.AcceptTcpClientAsync();
				Assert.Equal(HttpStatusCode.OK, PrintApi.PostTo(slave, "/api/print/1.0/jobsUnblock", "{ \"version\": \"1.0\", \"jobsUnblock\": { \"deviceId\": \"hall\", \"format\": \"json\", \"commands\": { \"" + job.Get<string>("jobId") + "\": { } } } }", token).Status);
				// The accept is given 30 s, and the accepted client is then disposed so the
				// server's sending can complete.
				Assert.True(await Task.WhenAny(printed, Task.Delay(30_000)) == printed, "nothing reached the printer");
				(await printed).Dispose();
			}
			// string_agg joins title:status of printed rows sorted by title into one string, such
			// as "first.ps:Printed,second.ps:Printed"; with no rows it yields NULL, which "as
			// string" turns into null.
			string Printed(string database) => Proxy(database).ExecuteScalar(Proxy(database).CreateRawQuery("SELECT string_agg(doctitle || ':' || docstatus, ',' ORDER BY doctitle) FROM documents WHERE docprinted = 1")) as string;
			// Polls about 30 s for both rows, since accounting is written after the job reaches
			// the printer.
			for (int i = 0; i < 300 && Printed(m_slave) != "first.ps:Printed,second.ps:Printed"; i++) await Task.Delay(100);
			Assert.Equal("first.ps:Printed,second.ps:Printed", Printed(m_slave));

			// the slave's administrator starts the replication; the rows reach the master's database
			var crystal = slave.Crystal();
			// The maintenance password logs in the built-in admin, and the returned session
			// authorizes the replication start.
			string session = crystal.Login("$admin", "FORM", "root", "$MAINTENANCE", DomainServers.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
			Assert.True(crystal.AdminStatsReplicationStart(session));
			// the master's, where the replication is not enabled, starts none
			Assert.False(master.Crystal().AdminStatsReplicationStart(master.Crystal().Login("$admin", "FORM", "root", "$MAINTENANCE", DomainServers.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null)));
			// Replication gets up to 600 polls of 100 ms, about a minute, to copy the rows to the
			// master.
			for (int i = 0; i < 600 && Printed(m_master) != "first.ps:Printed,second.ps:Printed"; i++) await Task.Delay(100);
			Assert.Equal("first.ps:Printed,second.ps:Printed", Printed(m_master));
			// through the 2.0 client, which the master's versionCheck chose: the master opened a replication session for it
			using (var log = new StreamReader(new FileStream(Path.Combine(master.Process.StartInfo.WorkingDirectory, "data", "Logs", "Watchdoc.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				// The log is opened with ReadWrite sharing because the running master keeps it
				// open for writing; only the presence of the line is checked.
				Assert.Contains("New SessionState created", log.ReadToEnd());
			}
		}
	}
}
