/*
 * Each test starts the real server through ServerProcess, on the shipped configuration with a
 * maintenance password added under config/general, then reaches it over HTTP on its plain port or
 * over .NET Remoting through Crystal, and ends it by typing "stop", which must give exit code 0.
 * If an assertion throws first, Stop is skipped and the using's Dispose kills the process. The
 * last test skips ServerProcess's constructor and calls Start directly on a missing and on a
 * malformed file, since no server ever runs there.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>The server as its start runs it: Renvolia.exe under Mono with the shipped configuration, on loopback ports</summary>
	public class ServerStartTests
	{
		/// <summary>Password of the maintenance account (root, $MAINTENANCE) that the tests' configurations set</summary>
		public const string MaintenancePassword = "maintenance-tests";

		/// <summary>Runs the shipped configuration, on ports of its own, until the server says it runs, calls the action, then types "stop"</summary>
		private static void RunServer(Action<ServerProcess> whileRunning)
		{
			// The change runs before ServerProcess saves config.xml, so the password is in the
			// file the server reads; the root/$MAINTENANCE logins below rely on it.
			using (var server = new ServerProcess(config => config.SelectSingleNode("config/general").AppendChild(config.CreateElement("maintenance-password")).InnerText = MaintenancePassword))
			{
				whileRunning(server);
				// Stop sits inside the using: when whileRunning throws, it is never reached and
				// Dispose kills the server instead.
				server.Stop();
			}
		}

		[Fact]
		public void The_Shipped_Configuration_Starts_A_Server_Whose_Web_Server_Answers_On_Loopback_Then_Stops()
		{
			RunServer(server =>
			{
				var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{server.PlainPort}/");
				request.Timeout = 30_000;
				// Any HTTP answer passes: a 200, or a WebException that carries a response with a
				// status code; an exception with no response, such as a refused connection or a
				// timeout, is not caught and fails the test.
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

		[Fact]
		public void Crystal_Answers_Over_Remoting_Refuses_A_Session_That_Did_Not_Log_In_And_Answers_The_Maintenance_Account()
		{
			RunServer(server =>
			{
				var crystal = server.Crystal();

				Assert.False(string.IsNullOrEmpty(crystal.MRTGGetUptime()));
				// ThrowsAny accepts any exception type, so only the message below is pinned.
				var refused = Assert.ThrowsAny<Exception>(() => crystal.AdminQueuesSearch("not-a-session", null, null, null, null, null, false));
				Assert.Equal("Accès refusé", refused.Message); // security/access/denied of the shipped language pack

				// The session token that this login returns lets the same search succeed where the
				// made-up one was refused.
				string session = crystal.Login("$admin", "FORM", "root", "$MAINTENANCE", MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
				var queues = new XmlDocument();
				queues.LoadXml(crystal.AdminQueuesSearch(session, null, null, null, null, null, false));
				Assert.Equal("crystal", queues.DocumentElement.LocalName);
			});
		}

		[Fact]
		public void Crystal_Censors_The_Group_Passwords_In_The_Security_Info_Of_A_Grouped_Queue()
		{
			using (var server = new ServerProcess(config =>
			{
				config.SelectSingleNode("config/general").AppendChild(config.CreateElement("maintenance-password")).InnerText = MaintenancePassword;
				var extra = config.CreateDocumentFragment();
				// The group holds a password-typed smtp-password, and queue hall names floor2 as
				// its queue-group, so the queue's security info carries the group's configuration.
				extra.InnerXml = "<queue-groups><group id='floor2'><group-name>Second floor</group-name><queue-type>USESERVER</queue-type><smtp-password type='password'>s3cret</smtp-password></group></queue-groups>"
					+ "<queues><queue id='hall'><queue-type>Block</queue-type><queue-name>hall</queue-name><queue-group>floor2</queue-group><prn-shared>hall_IN</prn-shared><prn-shadow>hall_OUT</prn-shadow></queue></queues>";
				config.DocumentElement.AppendChild(extra);
			}))
			{
				var crystal = server.Crystal();
				string session = crystal.Login("$admin", "FORM", "root", "$MAINTENANCE", MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
				var info = new XmlDocument();
				info.LoadXml(crystal.AdminQueuesGetSecurityInfo(session, "hall"));
				// local-name() matches whatever namespace the answer uses; the ?. turns a missing
				// node into null, so Equal fails on the value rather than with a
				// NullReferenceException.
				Assert.Equal("********", info.SelectSingleNode("//*[local-name()='group-config']//*[@type='password']")?.InnerText);
				server.Stop();
			}
		}

		[Fact]
		public void A_Missing_Or_Corrupted_Configuration_Ends_The_Start_With_The_Loaders_Message()
		{
			var dir = ServerProcess.NewFolder();
			var missing = Path.Combine(dir, "none.xml");
			using (var server = ServerProcess.Start(missing, dir))
			{
				// Reading standard error to its end before WaitForExit keeps the server from
				// blocking on a full redirected pipe.
				string error = server.StandardError.ReadToEnd();
				server.WaitForExit();
				Assert.Equal(1, server.ExitCode);
				Assert.Contains("The configuration file '" + missing + "' was not found!", error);
			}

			var corrupted = Path.Combine(dir, "config.xml");
			// The unclosed server element makes the file malformed XML.
			File.WriteAllText(corrupted, "<config><server></config>");
			using (var server = ServerProcess.Start(corrupted, dir))
			{
				string error = server.StandardError.ReadToEnd();
				server.WaitForExit();
				Assert.Equal(1, server.ExitCode);
				Assert.Contains("is corrupted", error);
			}
		}
	}
}
