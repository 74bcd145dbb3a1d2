/*
 * Checks that the server's notifications mail through SMTP by writing a configuration whose SMTP
 * server is a loopback TcpListener, loading it with Config and setting up a WatchdocContext in the
 * order the server's start uses. A small SMTP responder answers one session per call and returns
 * every line the client sent, so tests can search it for the envelope, the headers and the base64
 * bodies. Each test starts ReceiveOneMail before it triggers a send, then awaits the session.
 * Dispose stops the listener, unloads the configuration and deletes the folder, so each test
 * instance gets its own port and config file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Reports;
using Renvolia.Watchdoc.SpoolMonitor.Reports.Models;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Events
{
	/// <summary>An event of the server mails its notification to its target through the configured SMTP server (a loopback listener here)</summary>
	public class MailNotificationTests : IDisposable
	{
		/// <summary>
		/// A GUID in "N" format (32 hex digits) makes the folder unique, so concurrent test
		/// instances never share a config.xml.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-events-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Port 0 lets the system pick a free port; StartNotifications reads the real one from
		/// LocalEndpoint.
		/// </summary>
		private readonly TcpListener m_smtp = new TcpListener(IPAddress.Loopback, 0);

		public MailNotificationTests()
		{
			Directory.CreateDirectory(m_folder);
			// Started here so the port is bound before StartNotifications reads it, and a client
			// that connects before AcceptTcpClientAsync runs waits in the backlog.
			m_smtp.Start();
		}

		public void Dispose()
		{
			m_smtp.Stop();
			// The configuration loaded from config.xml is unloaded before its folder is deleted.
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		private Task<string> ReceiveOneMail() => ReceiveOneMail(m_smtp);

		/// <summary>Answers one SMTP session on a loopback listener and returns what the client sent</summary>
		internal static async Task<string> ReceiveOneMail(TcpListener smtp)
		{
			// One client only; the session ends on QUIT or when the client closes the connection,
			// which makes ReadLineAsync return null.
			using var client = await smtp.AcceptTcpClientAsync();
			var stream = client.GetStream();
			var reader = new StreamReader(stream, Encoding.ASCII);
			// SMTP replies need CRLF line ends, and AutoFlush sends each reply at once; a buffered
			// reply would leave the client waiting and stall the exchange.
			var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
			var session = new StringBuilder();
			// The 220 greeting comes first, because an SMTP client waits for it before its first
			// command.
			await writer.WriteLineAsync("220 127.0.0.1 ready");
			// True between the DATA command and the lone "." line; message lines in that span are
			// recorded but get no reply.
			bool data = false;
			string line;
			while ((line = await reader.ReadLineAsync()) != null)
			{
				// Commands and message lines alike are kept, so the result holds MAIL FROM and
				// RCPT TO as well as headers and body.
				session.AppendLine(line);
				if (data)
				{
					// A line holding only "." ends the message, which SMTP acknowledges with a 250
					// reply.
					if (line == ".") { data = false; await writer.WriteLineAsync("250 queued"); }
				}
				else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase)) { data = true; await writer.WriteLineAsync("354 go on"); }
				else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase)) { await writer.WriteLineAsync("221 bye"); break; }
				else await writer.WriteLineAsync("250 ok");
			}
			return session.ToString();
		}

		/// <summary>The server's notifications, as its start sets them up, mailing through the loopback listener</summary>
		private WatchdocContext StartNotifications()
		{
			int port = ((IPEndPoint) m_smtp.LocalEndpoint).Port;
			var path = Path.Combine(m_folder, "config.xml");
			File.WriteAllText(path, "<config><notifications><config><mail-enabled>true</mail-enabled><mail-from>printing@example.org</mail-from><smtp-server>127.0.0.1</smtp-server><smtp-port>" + port + "</smtp-port></config>"
				+ "<mails><mail id='test'><subject>Service test</subject><body>The service answers.</body><html>false</html></mail></mails>"
				+ "<events><event id='$SERVICETEST'><mail id='test' enabled='true' target='admin@example.org'/></event></events></notifications></config>");
			Config.Load(path);
			// as the server's start does: its configuration nodes, language pack and local server, then its events
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			context.WmlInit();
			context.Server = context.CreateLocalServer();
			context.Notifications.Init();
			return context;
		}

		/// <summary>The HTML body of the mail that a session carried (UTF-8, in base64)</summary>
		private static string Body(string session)
		{
			// Starts at the first base64 transfer-encoding header, skips that line and the one
			// after it, and keeps the lines up to the "." that ends DATA; for a multipart mail
			// this is the first base64 part only.
			var lines = session.Substring(session.IndexOf("Content-Transfer-Encoding: base64", StringComparison.Ordinal)).Split('\n').Skip(2).TakeWhile(line => line != ".");
			return Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(lines)));
		}

		[Fact]
		public async Task A_Scan_And_A_Printing_Report_Are_Mailed_In_The_Bodies_That_Their_Views_Write()
		{
			var context = StartNotifications();
			try
			{
				var mails = new MailEngine(context);
				// Accepting starts before the send, so the engine's connection is answered; the
				// task is awaited after the send returns.
				var received = ReceiveOneMail();
				// "ScanMail" names the view that writes the body from the model; the empty
				// callback ignores the outcome.
				await mails.SendMailAsync(new ScanMailModel { From = "printing@example.org", SendTo = "alice@example.org", Subject = "Scan", Message = "Your scan of 2 pages", FileUris = new[] { "https://127.0.0.1/scans/1.pdf" } }, "ScanMail", (mail, error, state) => { }, CancellationToken.None);
				var body = Body(await received);
				Assert.Contains("<p>Your scan of 2 pages</p>", body);
				// Each file URI becomes a link whose text is the URI itself.
				Assert.Contains("<a href=\"https://127.0.0.1/scans/1.pdf\">https://127.0.0.1/scans/1.pdf</a>", body);

				// A new session for the second mail, as each ReceiveOneMail answers just one.
				received = ReceiveOneMail();
				var report = new UserReportModel { From = "printing@example.org", SendTo = "alice@example.org", Subject = "Your printing", User = new UserModel { FullName = "Alice Martin" }, HasCost = false,
					CurrentPeriod = new PrintDuringPeriod { Pages = 42, Sheets = 30 }, PreviousPeriod = new PrintDuringPeriod { Pages = 7, Sheets = 7 } };
				await mails.SendMailAsync(report, "UserReportMail", (mail, error, state) => { }, CancellationToken.None);
				body = Body(await received);
				Assert.Contains("<p>Alice Martin</p>", body);
				Assert.Contains("<tr><td>Pages</td><td>42</td><td>7</td></tr>", body);
				// With HasCost false, no cost column or label shows up anywhere in the body.
				Assert.DoesNotContain("Cost", body);
			}
			finally
			{
				// In finally so the notifications shut down even when an assertion throws.
				context.Notifications.Shutdown();
			}
		}

		[Fact]
		public async Task The_Service_Test_Event_Mails_Its_Notification_To_Its_Target()
		{
			var context = StartNotifications();
			try
			{
				var received = ReceiveOneMail();
				context.Notifications.SendServiceTestEvent(Token.Create());
				// If the 20-second delay finishes first, Assert.Same fails instead of the test
				// hanging on a mail that never comes.
				Assert.Same(received, await Task.WhenAny(received, Task.Delay(TimeSpan.FromSeconds(20))));

				string session = await received;
				Assert.Contains("MAIL FROM:<printing@example.org>", session);
				Assert.Contains("RCPT TO:<admin@example.org>", session);
				Assert.Contains("Subject: Service test", session);
				// the body goes in base64, as its encoding is UTF-8
				Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("The service answers.")), session);

				// a mail without target is discarded and counted as failed
				var mails = context.Notifications.Mails;
				mails.SendMail("", "Nobody", "body", false, System.Net.Mail.MailPriority.Normal);
				// One failure, since the service test mail before it went through.
				Assert.Equal(1, mails.TotalFailed);
				Assert.True(mails.LastHasFailed);

				// a mail that the SMTP server does not take faults its send and counts as failed too
				m_smtp.Stop();
				// With the listener stopped the connection is refused, so the send faults and the
				// failure count reaches 2.
				await Assert.ThrowsAnyAsync<Exception>(() => mails.SendMailAsync(new System.Net.Mail.MailMessage("printing@example.org", "alice@example.org", "Scan", "body"), CancellationToken.None));
				Assert.Equal(2, mails.TotalFailed);
			}
			finally
			{
				context.Notifications.Shutdown();
			}
		}
	}
}
