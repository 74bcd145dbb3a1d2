/*
 * Checks that servers form one domain, each server started as its own program. The master creates
 * DOM1 and the slave joins it over the master's plain port, and each side's lists are then read
 * through the HTTP API or through Crystal over Remoting. Replication runs on the servers' own
 * threads, so checks poll with DomainServers.WaitFor for up to 120 seconds. The last test converts
 * a queue element in process, without a server.
 */
using System.IO;
using System.Linq;
using System.Net;
using Renvolia.Serialization.Json;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Servers
{
	/// <summary>Servers as one domain, each started by its own program: one creates the domain, another joins it, takes its configuration, sends it its local queues and leaves; and a master's refusals of a hello</summary>
	[Collection("port 5753")]
	public class DomainTests
	{
		/// <summary>The active members that the master lists (domain/choose)</summary>
		private static JsonObject[] Members(ServerProcess master) => CrystalJson.ParseObject(DomainServers.Get(master, "domain/choose?count=10")).GetArray("Results", true).AsObjects().ToArray();

		[Fact]
		public void A_Server_Joins_The_Domain_That_Another_Created_Is_Listed_With_Its_Address_Once_It_Said_Hello_And_Leaves_It()
		{
			// Disposing the pair kills the slave first and waits for it to exit, which frees port
			// 5753 for the next test of the collection.
			using (var servers = new DomainServers())
			{
				// The create-domain answer lists exactly one domain, in which SRVA has role 1;
				// Single throws on none or several.
				Assert.Equal(1, CrystalJson.ParseObject(servers.CreateDomain()).GetArray("Domains", true).AsObjects().Single().Get<int>("Role"));
				// The slave's Dns is matched against the master's listing below, and its domain's
				// Guid is needed to leave the domain.
				var slave = CrystalJson.ParseObject(servers.Join());
				var domain = slave.GetArray("Domains", true).AsObjects().Single();
				Assert.Equal(2, domain.Get<int>("Role"));

				// its hello tells the master its name, and its joining its address at port 5753 of the loopback
				Assert.True(DomainServers.WaitFor(() => Members(servers.Master).Any(m => m.Get<string>("Id") == "SRVB" && m.Get<string>("Dns") == slave.Get<string>("Dns"))), "the master does not list the slave after its hello");
				Assert.Equal("https://127.0.0.1:5753/watchdoc/server", Members(servers.Master).Single().Get<string>("Uri"));

				// past its hello and its first synchronization, the slave asks its master for its tools certificate before its first ping, and keeps it
				var saved = Path.Combine(Path.GetDirectoryName(servers.Slave.Process.StartInfo.Arguments.Split('"')[3]), "config.xml");
				// saved is the slave's ConfigPath. Its Arguments read as a quoted exe path, a
				// space, then a quoted config path, so splitting on the quote gives five parts,
				// with the config path at index 3.
				Assert.True(DomainServers.WaitFor(() => ReadShared(saved).Contains("<certificate id=\"tools\"")), "the slave keeps no certificate of its master");

				var left = DomainServers.Post(servers.Slave, "control/leave-domain", "{\"Domain\":{\"Id\":\"" + DomainServers.DomainId + "\",\"Guid\":\"" + domain.Get<string>("Guid") + "\"}}");
				Assert.Equal(HttpStatusCode.OK, left.Status);
				Assert.Null(CrystalJson.ParseObject(left.Body).GetArray("Domains"));
				// This is checked at once, without WaitFor: the master must have dropped SRVB by
				// the time leave-domain answers OK.
				Assert.Empty(Members(servers.Master));
			}
		}

		/// <summary>
		/// Opens with FileShare.ReadWrite so the read is allowed while the running slave keeps the
		/// file open to write it back.
		/// </summary>
		private static string ReadShared(string path)
		{
			using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
		}

		[Fact]
		public void The_Slave_Takes_The_Settings_And_Queue_Groups_Of_Its_Master_And_Sends_It_Its_Local_Queues()
		{
			// The master gets a global notifications section and a global queue group, and the
			// slave a local Block queue; each must reach the other server.
			using (var servers = new DomainServers(
				master => DomainServers.Add(master, "<notifications><is-global>true</is-global><config><smtp-server>smtp.example.org</smtp-server></config></notifications>"
					+ "<queue-groups><group id='floor2'><group-name>Second floor</group-name><queue-type>USESERVER</queue-type><is-global>true</is-global></group></queue-groups>"),
				slave => DomainServers.Add(slave, "<queues><queue id='hall'><queue-type>Block</queue-type><queue-name>hall</queue-name><prn-shared>hall_IN</prn-shared><prn-shadow>hall_OUT</prn-shadow></queue></queues>")))
			{
				servers.CreateDomain();
				servers.Join();

				var slave = servers.Slave.Crystal();
				// Logs in as root by the $MAINTENANCE method, with the password that
				// DomainServers.Named wrote into each server's general section.
				string slaveSession = slave.Login("$admin", "FORM", "root", "$MAINTENANCE", DomainServers.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
				Assert.True(DomainServers.WaitFor(() => slave.AdminQueuesSearch(slaveSession, null, null, null, null, null, false).Contains("queue-group id=\"floor2\" name=\"Second floor\"")), "the master's queue group did not reach the slave");
				// Read once, with no wait: by the time the queue group has arrived, the
				// notification settings are expected to be there too.
				Assert.Contains("<smtp-server>smtp.example.org</smtp-server>", slave.AdminServiceGetConfig(slaveSession, "notifications"));

				var master = servers.Master.Crystal();
				string masterSession = master.Login("$admin", "FORM", "root", "$MAINTENANCE", DomainServers.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
				// On the master, the slave's queue shows as External, owned by server and site
				// SRVB, in the default group.
				Assert.True(DomainServers.WaitFor(() => master.AdminQueuesSearch(masterSession, null, null, null, null, null, false).Contains("<awd:queue id=\"hall\" name=\"hall\" group=\"default\" server=\"SRVB\" site=\"SRVB\" type=\"External\"")), "the slave's queue did not reach its master");
			}
		}

		[Fact]
		public void The_Slave_Adds_The_Global_Data_Source_Of_Its_Master()
		{
			// Only the master's configuration holds DS_ROOMS, so finding its name in the slave's
			// list shows that it came through the domain.
			using (var servers = new DomainServers(master => DomainServers.Add(master, "<datasources><datasource id='DS_ROOMS' type='xmlinline' item-guid='d5a7e1c0-0000-4000-8000-000000000001' item-version='1' item-etag='e1'><datasource-name>Rooms</datasource-name><is-global>true</is-global><repository><codes><code value='R1'/></codes></repository></datasource></datasources>")))
			{
				servers.CreateDomain();
				servers.Join();

				var slave = servers.Slave.Crystal();
				string slaveSession = slave.Login("$admin", "FORM", "root", "$MAINTENANCE", DomainServers.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
				Assert.True(DomainServers.WaitFor(() => slave.AdminDataSourceList(slaveSession).Contains("<awd:datasource id=\"DS_ROOMS\" name=\"Rooms\"")), "the master's data source did not reach the slave");
			}
		}

		[Fact]
		public void A_Master_Refuses_The_Hello_Of_A_Server_That_It_Does_Not_List_Or_Of_Another_Domain()
		{
			using (var master = new ServerProcess(config => DomainServers.Named(config, "SRVA")))
			{
				DomainServers.Post(master, "control/create-domain", "{\"Domain\":{\"Id\":\"" + DomainServers.DomainId + "\",\"Name\":\"Domain 1\"}}");

				string Hello(string domain) => "{\"From\":\"SRVX\",\"Domain\":\"" + domain + "\",\"Version\":\"6.1\",\"Descriptor\":{\"Id\":\"SRVX\",\"Guid\":\"g-x\"}}";
				// With the right domain id, the unknown sender SRVX is refused as not recognized;
				// the domain id OTHER gets Invalid Domain instead. Both are 403, told apart only
				// by the reason phrase.
				Assert.Equal((HttpStatusCode.Forbidden, "Slave Not Recognized"), Refusal(DomainServers.Post(master, "hello", Hello(DomainServers.DomainId))));
				Assert.Equal((HttpStatusCode.Forbidden, "Invalid Domain"), Refusal(DomainServers.Post(master, "hello", Hello("OTHER"))));
			}
		}

		private static (HttpStatusCode, string) Refusal((HttpStatusCode Status, string Reason, string Body) answer) => (answer.Status, answer.Reason);

		[Fact]
		public void An_Administrator_Joins_A_Single_Server_To_The_Domain_Of_The_Master_Whose_Address_He_Gives()
		{
			using (var servers = new DomainServers())
			{
				servers.CreateDomain();

				var slave = servers.Slave.Crystal();
				string session = slave.Login("$admin", "FORM", "root", "$MAINTENANCE", DomainServers.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
				// The master is given by its plain HTTP address, as in DomainServers.Join, but the
				// request goes through Crystal on the slave rather than control/join-domain.
				Assert.Contains("<success>true</success>", slave.AdminDomainJoinAsSlave(session, "<master><address>http://127.0.0.1:" + servers.Master.PlainPort + "/watchdoc/server</address></master>"));
				Assert.True(DomainServers.WaitFor(() => Members(servers.Master).Any(m => m.Get<string>("Id") == "SRVB")), "the master does not list the server that joined it");
			}
		}

		[Fact]
		public void A_Paused_Queue_Sent_As_External_Comes_In_Running_With_Its_Device_Name_And_Its_Source_Stays_As_It_Was()
		{
			var source = new System.Xml.XmlDocument();
			source.LoadXml("<queue id='hall' enabled='false' paused='true' disabled-reason='Updated'><queue-type>Block</queue-type><queue-name>hall</queue-name><prn-shared>hall_IN</prn-shared></queue>");
			var external = Renvolia.Watchdoc.Queues.ExternalQueue.ConvertToExternal(source.DocumentElement);

			// The external copy is enabled, not paused, and has an empty disabled-reason, whatever
			// the source said; the source's prn-shared value becomes its device name.
			Assert.Equal(("true", "false", ""), (external.GetAttribute("enabled"), external.GetAttribute("paused"), external.GetAttribute("disabled-reason")));
			Assert.Equal("hall_IN", external.SelectSingleNode("assets/device-name")?.InnerText);
			// The source element keeps its attributes and gets no assets child, so the conversion
			// works on a copy.
			Assert.Equal(("false", "true", "Updated"), (source.DocumentElement.GetAttribute("enabled"), source.DocumentElement.GetAttribute("paused"), source.DocumentElement.GetAttribute("disabled-reason")));
			Assert.Null(source.DocumentElement.SelectSingleNode("assets"));
		}
	}
}
