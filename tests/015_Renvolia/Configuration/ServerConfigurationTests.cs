/*
 * Runs the server's own program under mono on an edited copy of the shipped config.xml and reads
 * back the configuration it saved. Each test copies the shipped file with free loopback ports,
 * edits it and saves it into a per-test temporary folder. It then starts the process in that
 * folder and polls the plain web port until it accepts a TCP connection. Once it does, the test
 * writes "stop" to the program's standard input and loads the file the server wrote. The saved
 * file is only inspected after the process has exited or been killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Configuration
{
	/// <summary>The configuration as the server's own program loads it, completes it with its typed sections and saves it</summary>
	public class ServerConfigurationTests : IDisposable
	{
		/// <summary>
		/// A new Guid per instance gives each test, and each parallel run, a folder of its own.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-srvcfg-" + Guid.NewGuid().ToString("N"));

		public ServerConfigurationTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			// An IOException during cleanup is swallowed, so a folder that cannot be removed never
			// fails a test.
			try { Directory.Delete(m_folder, true); } catch (IOException) { }
		}

		/// <summary>
		/// Binding to port 0 makes the system choose a free port, which is read back and released
		/// at once so the server can bind it.
		/// </summary>
		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Connect succeeds only once something listens on the port; a refused connection throws
		/// SocketException and gives false.
		/// </summary>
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

		/// <summary>The shipped config.xml with free loopback ports</summary>
		private XmlDocument ShippedConfig(out int port)
		{
			// Climbs from the test's base directory, one parent at a time, until it reaches the
			// folder holding Renvolia.csproj, which the shipped configuration path is relative to.
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			var config = new XmlDocument();
			config.Load(Path.Combine(root, "015_Renvolia/src/Watchdoc/Configuration/config.xml"));
			port = FreePort();
			// The plain port is the one handed back through port, which the tests poll to see
			// whether the server has started; the other two ports are also set to free ones.
			config.SelectSingleNode("config/dsp/web/plain-port").InnerText = port.ToString();
			config.SelectSingleNode("config/dsp/web/server-port").InnerText = FreePort().ToString();
			config.SelectSingleNode("config/server/local/remoting-port").InnerText = FreePort().ToString();
			// no statistics: the tests of the statistics schema change the database meanwhile
			config.SelectSingleNode("config/stats/stats-enabled").InnerText = "false";
			return config;
		}

		[Fact]
		public void First_Start_Adds_The_Default_Pools_And_Groups_And_Repairs_A_Group()
		{
			// The second port chosen inside ShippedConfig goes to server-port and is not returned;
			// only the plain port is needed to detect startup.
			var config = ShippedConfig(out int port);
			// a pool without id, and a default group of a 4.0 configuration that both pays for printing and defers to the server
			var pools = config.DocumentElement.AppendChild(config.CreateElement("job-pools"));
			pools.AppendChild(config.CreateElement("job-pool")).AppendChild(config.CreateElement("pool-name")).InnerText = "No id";
			var groups = config.DocumentElement.AppendChild(config.CreateElement("queue-groups"));
			var group = (XmlElement) groups.AppendChild(config.CreateElement("group"));
			group.SetAttribute("id", "default");
			group.AppendChild(config.CreateElement("queue-type")).InnerText = "USESERVER";
			var checkout = group.AppendChild(config.CreateElement("checkout"));
			checkout.AppendChild(config.CreateElement("pay-for-printing")).InnerText = "true";
			checkout.AppendChild(config.CreateElement("use-server")).InnerText = "true";
			config.Save(Path.Combine(m_folder, "config.xml"));

			// Program's assembly runs under mono with the relative name config.xml, which resolves
			// inside m_folder because it is the working directory; redirecting standard input is
			// what lets the test send "stop".
			using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" config.xml") { WorkingDirectory = m_folder, UseShellExecute = false, RedirectStandardInput = true }))
			{
				var started = Stopwatch.StartNew();
				// Polls every 250 ms and fails at once if the process exits, or after 90 seconds
				// without a listener.
				while (!Accepts(port))
				{
					Assert.False(process.HasExited || started.Elapsed > TimeSpan.FromSeconds(90), "The server did not start");
					Thread.Sleep(250);
				}
				process.StandardInput.WriteLine("stop");
				// A server that has not exited 30 seconds after "stop" is killed.
				if (!process.WaitForExit(30_000)) process.Kill();
			}

			var saved = new XmlDocument();
			saved.Load(Path.Combine(m_folder, "config.xml"));
			// After the first start, the pools "local" and "global" exist with their is-global
			// flags, and the pool added without an id is still there.
			Assert.Equal("false", saved.SelectSingleNode("config/job-pools/job-pool[@id='local']/is-global")?.InnerText);
			Assert.Equal("true", saved.SelectSingleNode("config/job-pools/job-pool[@id='global']/is-global")?.InnerText);
			Assert.NotNull(saved.SelectSingleNode("config/job-pools/job-pool[not(@id)]"));

			// The default group stays single, loses use-server and keeps pay-for-printing; the
			// groups remote, external and universal are added with their types and timeout.
			Assert.Equal(1, saved.SelectNodes("config/queue-groups/group[@id='default']").Count);
			Assert.Null(saved.SelectSingleNode("config/queue-groups/group[@id='default']/checkout/use-server"));
			Assert.Equal("true", saved.SelectSingleNode("config/queue-groups/group[@id='default']/checkout/pay-for-printing")?.InnerText);
			Assert.Equal("REMOTE", saved.SelectSingleNode("config/queue-groups/group[@id='remote']/queue-type")?.InnerText);
			Assert.Equal("EXTERNAL", saved.SelectSingleNode("config/queue-groups/group[@id='external']/queue-type")?.InnerText);
			Assert.Equal("8", saved.SelectSingleNode("config/queue-groups/group[@id='universal']/timeout-delay[@unit='h']")?.InnerText);
		}

		[Fact]
		public void Upgrade_Keeps_The_Lookups_Of_An_Older_Configuration()
		{
			var config = ShippedConfig(out int port);
			// a 7.1.0 configuration: the lookups under queues, and a print client without follow-me beside one with its queue there
			config.SelectSingleNode("config/general").AppendChild(config.CreateElement("server-version")).InnerText = "7.1.0";
			// These elements go under config/queues, where the 7.1.0 layout keeps the lookups.
			var queues = config.DocumentElement.AppendChild(config.CreateElement("queues"));
			queues.AppendChild(config.CreateElement("reverse-lookup")).InnerText = "true";
			queues.AppendChild(config.CreateElement("dns-lookup")).InnerText = "true";
			var clients = config.DocumentElement.AppendChild(config.CreateElement("print-clients"));
			clients.AppendChild(config.CreateElement("print-client"));
			clients.AppendChild(config.CreateElement("print-client")).AppendChild(config.CreateElement("follow-me")).AppendChild(config.CreateElement("queue")).InnerText = "Q1";
			config.Save(Path.Combine(m_folder, "config.xml"));

			using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" config.xml") { WorkingDirectory = m_folder, UseShellExecute = false, RedirectStandardInput = true }))
			{
				var started = Stopwatch.StartNew();
				while (!Accepts(port))
				{
					Assert.False(process.HasExited || started.Elapsed > TimeSpan.FromSeconds(90), "The server did not start");
					Thread.Sleep(250);
				}
				process.StandardInput.WriteLine("stop");
				if (!process.WaitForExit(30_000)) process.Kill();
			}

			var saved = new XmlDocument();
			saved.Load(Path.Combine(m_folder, "config.xml"));
			// After the upgrade, reverse-lookup is found under general/lookup, dns-lookup appears
			// there as forward-lookup, and general has no reverse-lookup of its own.
			Assert.Equal("true", saved.SelectSingleNode("config/general/lookup/reverse-lookup")?.InnerText);
			Assert.Equal("true", saved.SelectSingleNode("config/general/lookup/forward-lookup")?.InnerText);
			Assert.Null(saved.SelectSingleNode("config/general/reverse-lookup"));
		}
	}
}
