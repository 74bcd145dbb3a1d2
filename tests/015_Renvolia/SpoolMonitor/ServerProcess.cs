using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>The server as its start runs it: Renvolia.exe under Mono, in a folder of its own, on the shipped configuration with loopback ports that it picks and the changes a test makes</summary>
	public sealed class ServerProcess : IDisposable
	{
		public static readonly string AppFolder = AppDomain.CurrentDomain.BaseDirectory;

		public int PlainPort { get; } = FreePort();
		public int RemotingPort { get; } = FreePort();
		public int PodPort { get; } = FreePort();
		public Process Process { get; }
		/// <summary>The configuration file that the server started with, and writes back</summary>
		public string ConfigPath { get; }
		private readonly Task<string> m_error;

		public ServerProcess(Action<XmlDocument> change = null)
		{
			var config = new XmlDocument();
			config.Load(ShippedConfig());
			config.SelectSingleNode("config/dsp/web/server-port").InnerText = FreePort().ToString();
			config.SelectSingleNode("config/dsp/web/plain-port").InnerText = this.PlainPort.ToString();
			config.SelectSingleNode("config/server/local/remoting-port").InnerText = this.RemotingPort.ToString();
			// no statistics: the tests of the statistics schema, and those of other runs, change the database meanwhile
			config.SelectSingleNode("config/stats/stats-enabled").InnerText = "false";
			config.DocumentElement.AppendChild(config.CreateElement("netpod")).AppendChild(config.CreateElement("podserver-port")).InnerText = this.PodPort.ToString();
			change?.Invoke(config);
			var dir = NewFolder();
			this.ConfigPath = Path.Combine(dir, "config.xml");
			config.Save(this.ConfigPath);

			this.Process = Start(this.ConfigPath, dir);
			m_error = this.Process.StandardError.ReadToEndAsync();
			string line;
			while ((line = this.Process.StandardOutput.ReadLine()) != null && !line.Contains("is running")) { }
			if (line == null) Assert.Fail("the server ended before it ran: " + m_error.Result);
			// the start opens the web ports (plain and secure) before it says that the server runs: a port that does not accept failed to open, and the server's log says why
			int securePort = int.Parse(config.SelectSingleNode("config/dsp/web/server-port").InnerText);
			if (!(Accepts(this.PlainPort) && Accepts(securePort)))
			{
				this.Process.Kill();
				using (var log = new StreamReader(new FileStream(Path.Combine(dir, "data", "Logs", "Watchdoc.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					Assert.Fail($"the web ports {this.PlainPort} and {securePort} do not both accept; the server's log says:\n" + string.Join("\n", log.ReadToEnd().Split('\n').Where(l => l.StartsWith("**FATAL") || l.StartsWith("* ERROR") || l.StartsWith("# Error"))));
				}
			}
		}

		public static string ShippedConfig()
		{
			var shipped = Path.Combine("015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml");
			var dir = new DirectoryInfo(AppFolder);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, shipped))) dir = dir.Parent;
			return Path.Combine(dir!.FullName, shipped);
		}

		/// <summary>Starts the server on a configuration file, in the given working folder</summary>
		public static Process Start(string configPath, string workDir)
		{
			var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppFolder, "Renvolia.exe")}\" \"{configPath}\"")
			{
				WorkingDirectory = workDir,
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(psi)!;
		}

		public static string NewFolder()
		{
			var dir = Path.Combine(Path.GetTempPath(), "renvolia-start-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		private static bool Accepts(int port)
		{
			try
			{
				using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return true; }
			}
			catch (SocketException) { return false; }
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static bool s_clientChannel;

		/// <summary>The server's Crystal, reached over .NET Remoting as its clients reach it</summary>
		public CrystalAWD Crystal()
		{
			lock (typeof(ServerProcess))
			{
				if (!s_clientChannel) ChannelServices.RegisterChannel(new TcpClientChannel(new Hashtable { ["timeout"] = 120_000 }, null), false);
				s_clientChannel = true;
			}
			return (CrystalAWD) Activator.GetObject(typeof(CrystalAWD), $"tcp://127.0.0.1:{this.RemotingPort}/Watchdoc");
		}

		/// <summary>Types "stop" and checks that the server ends by itself</summary>
		public void Stop()
		{
			this.Process.StandardInput.WriteLine("stop");
			Assert.True(this.Process.WaitForExit(60_000), "the server did not stop");
			Assert.Equal(0, this.Process.ExitCode);
		}

		public void Dispose()
		{
			if (!this.Process.HasExited) this.Process.Kill();
			this.Process.Dispose();
		}
	}
}
