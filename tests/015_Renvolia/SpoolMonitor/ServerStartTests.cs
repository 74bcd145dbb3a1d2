using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>The server as its start runs it: Renvolia.exe under Mono with the shipped configuration, on loopback ports</summary>
	public class ServerStartTests
	{
		private static readonly string AppFolder = AppDomain.CurrentDomain.BaseDirectory;

		private static string ShippedConfig()
		{
			var shipped = Path.Combine("015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml");
			var dir = new DirectoryInfo(AppFolder);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, shipped))) dir = dir.Parent;
			return Path.Combine(dir!.FullName, shipped);
		}

		/// <summary>Starts the server on a copy of the file, in a folder of its own</summary>
		private static Process Start(string configPath, string workDir)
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

		private static string NewFolder()
		{
			var dir = Path.Combine(Path.GetTempPath(), "renvolia-start-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Runs the shipped configuration until the server says it runs, calls the action, then types "stop"</summary>
		private static void RunServer(Action whileRunning)
		{
			var dir = NewFolder();
			var config = Path.Combine(dir, "config.xml");
			File.Copy(ShippedConfig(), config);
			using (var server = Start(config, dir))
			{
				try
				{
					var stderr = server.StandardError.ReadToEndAsync();
					string line;
					while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("is running")) { }
					if (line == null) Assert.Fail("the server ended before it ran: " + stderr.Result);

					whileRunning();

					server.StandardInput.WriteLine("stop");
					Assert.True(server.WaitForExit(60_000), "the server did not stop");
					Assert.Equal(0, server.ExitCode);
				}
				finally
				{
					if (!server.HasExited) server.Kill();
				}
			}
		}

		[Fact]
		public void The_Shipped_Configuration_Starts_A_Server_Whose_Web_Server_Answers_On_Loopback_Then_Stops()
		{
			RunServer(() =>
			{
				var request = (HttpWebRequest) WebRequest.Create("http://127.0.0.1:5754/");
				request.Timeout = 30_000;
				try
				{
					using (var response = (HttpWebResponse) request.GetResponse())
					{
						Assert.Equal(HttpStatusCode.OK, response.StatusCode);
					}
				}
				catch (WebException e) when (e.Response is HttpWebResponse answered)
				{
					Assert.True((int) answered.StatusCode > 0);
				}
			});
		}

		private static bool s_clientChannel;

		[Fact]
		public void Crystal_Answers_Over_Remoting_And_Refuses_To_List_Queues_To_A_Session_That_Did_Not_Log_In()
		{
			RunServer(() =>
			{
				if (!s_clientChannel)
				{
					ChannelServices.RegisterChannel(new TcpClientChannel(new Hashtable { ["timeout"] = 30_000 }, null), false);
					s_clientChannel = true;
				}
				var crystal = (CrystalAWD) Activator.GetObject(typeof(CrystalAWD), "tcp://127.0.0.1:5744/Watchdoc");

				Assert.False(string.IsNullOrEmpty(crystal.MRTGGetUptime()));
				var refused = Assert.ThrowsAny<Exception>(() => crystal.AdminQueuesSearch("not-a-session", null, null, null, null, null, false));
				Assert.Equal("Accès refusé", refused.Message); // security/access/denied of the shipped language pack
			});
		}

		[Fact]
		public void A_Missing_Or_Corrupted_Configuration_Ends_The_Start_With_The_Loaders_Message()
		{
			var dir = NewFolder();
			var missing = Path.Combine(dir, "none.xml");
			using (var server = Start(missing, dir))
			{
				string error = server.StandardError.ReadToEnd();
				server.WaitForExit();
				Assert.Equal(1, server.ExitCode);
				Assert.Contains("The configuration file '" + missing + "' was not found!", error);
			}

			var corrupted = Path.Combine(dir, "config.xml");
			File.WriteAllText(corrupted, "<config><server></config>");
			using (var server = Start(corrupted, dir))
			{
				string error = server.StandardError.ReadToEnd();
				server.WaitForExit();
				Assert.Equal(1, server.ExitCode);
				Assert.Contains("is corrupted", error);
			}
		}
	}
}
