/*
 * Builds a domain master in-process from a configuration listing one slave, SLAVE1 with guid g-1,
 * in domain DOMAIN, then sends it hellos through its proxy. A hello that matches all three is
 * answered with the master's id and domain, and the slave's version and DNS name are recorded.
 * Changing any one of guid, id or domain makes the master throw SecurityException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using Renvolia.Configuration;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Servers
{
	/// <summary>A domain master answers the hello of a slave server that its domain lists, and keeps what the slave tells of itself</summary>
	public class SlaveHelloTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-hello-" + Guid.NewGuid().ToString("N"));

		public SlaveHelloTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		/// <summary>
		/// The id is set both as the sender and in the descriptor, so a test changes both together.
		/// </summary>
		private static SlaveHelloRequest Hello(string domain, string id, string guid)
		{
			return new SlaveHelloRequest { From = id, Domain = domain, Version = "6.1", Descriptor = new ServerDescriptor { Id = id, Guid = guid, Dns = "slave1.example.org" } };
		}

		[Fact]
		public void The_Master_Answers_A_Listed_Slave_And_Refuses_Another_Or_Wrong_Credentials()
		{
			var path = Path.Combine(m_folder, "config.xml");
			File.WriteAllText(path, "<config><server><local id=\"MASTER\"><site-mode>MASTER</site-mode></local></server><domains><domain><domain-info id=\"DOMAIN\"><primary-server>MASTER</primary-server></domain-info>"
				+ "<master><slaves><slave id=\"SLAVE1\" guid=\"g-1\"><uri>http://127.0.0.1:9/</uri></slave></slaves></master></domain></domains></config>");
			Config.Load(path);
			// as the server's start does: its configuration nodes, then the local server that site-mode names
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			var master = new MasterServer(context);
			// The domain controller must load its slave list before any hello, or the master
			// cannot recognise SLAVE1.
			master.MasterDomainController.Load();
			context.Server = master;

			var response = master.Proxy.SlaveHello(Hello("DOMAIN", "SLAVE1", "g-1"));

			Assert.Equal("MASTER", response.From);
			Assert.Equal("DOMAIN", response.Domain);
			var slave = master.MasterDomainController.Slaves.Single();
			Assert.Equal("SLAVE1", slave.Id);
			Assert.Equal("6.1", slave.Version);
			Assert.Equal("slave1.example.org", slave.Dns);

			// Each refused hello changes a single value from the accepted one: the guid, then the
			// id, then the domain.
			Assert.Throws<SecurityException>(() => master.Proxy.SlaveHello(Hello("DOMAIN", "SLAVE1", "g-2")));
			Assert.Throws<SecurityException>(() => master.Proxy.SlaveHello(Hello("DOMAIN", "SLAVE2", "g-1")));
			Assert.Throws<SecurityException>(() => master.Proxy.SlaveHello(Hello("OTHER", "SLAVE1", "g-1")));
		}
	}
}
