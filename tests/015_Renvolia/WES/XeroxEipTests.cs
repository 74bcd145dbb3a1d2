using System;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Renvolia.WES.Xerox.EIP;
using Xunit;

namespace Renvolia.Tests.WES.Xerox
{
	/// <summary>The AccessAllowed answer that a Xerox EIP device gets for a user that logged in, and the jobs read from its accounting log</summary>
	public class XeroxEipTests
	{
		[Fact]
		public void Access_Allowed_Names_The_User_And_How_It_Was_Authenticated()
		{
			var allowed = new XeroxAccessAllowedType
			{
				NetworkUserName = "jdoe",
				AuthenticationType = XrxAuthenticationType.xeLDAP,
				AcctUserId = "1234",
			};

			var xml = new XmlDocument();
			xml.LoadXml(allowed.AccessAllowed.GetBody());
			var root = xml.DocumentElement;

			Assert.Equal("AccessAllowed", root.Name);
			Assert.Equal("jdoe", root["NetworkUserName"].InnerText);
			Assert.Equal("xeLDAP", root["AuthenticationType"].InnerText);
			Assert.Equal("1234", root["AcctUserID"].InnerText);
			// an empty password is left out rather than sent blank
			Assert.Null(root["NetworkPassword"]);
		}

		[Fact]
		public async Task Accounting_Log_Of_An_A3_Page_Longer_Side_First_Is_Landscape()
		{
			int port = ServerProcess.FreePort();
			using var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/acct/");
			listener.Start();
			_ = Task.Run(async () =>
			{
				// the device's JBA log: its record range, then one job record with its attributes; then the purge of the jobs read
				var context = await listener.GetContextAsync();
				var bytes = Encoding.ASCII.GetBytes("1 1 1\n\n\"jdoe\",1,\"jdoe\"\n    job-identifier=\"dev:7\"\n    jba-media-block-1=\"1,A3,420 X 297,2\"\n");
				await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
				context.Response.Close();
				context = await listener.GetContextAsync();
				context.Response.Close();
			});

			var jobs = await new XeroxJbaMonitor("q1", "127.0.0.1", port, false).PollNewLogs(SslProtocols.Tls12, CancellationToken.None);
			Assert.Equal("A3", Assert.Single(jobs).Media);
			Assert.True(jobs[0].IsLandscape);
		}

		[Fact]
		public void Access_Allowed_Without_User_Is_Refused()
		{
			var allowed = new XeroxAccessAllowedType { NetworkPassword = "secret" };
			Assert.False(allowed.IsValid);
			Assert.Throws<InvalidOperationException>(() => allowed.AccessAllowed);
		}

		[Fact]
		public void Prompt_Asks_For_The_Field_With_The_Optional_Parts_That_Are_Set()
		{
			var prompt = new XeroxPromptType("Watchdoc", "PIN code", "pin") { MaskInput = true };

			var xml = new XmlDocument();
			xml.LoadXml(prompt.Prompt.GetBody());
			var root = xml.DocumentElement;

			Assert.Equal("Prompt", root.Name);
			Assert.Equal("Watchdoc", root["WindowTitle"].InnerText);
			Assert.Equal("PIN code", root["FieldName"].InnerText);
			Assert.Equal("pin", root["FieldID"].InnerText);
			Assert.Equal("true", root["MaskInput"].InnerText);
			Assert.Null(root["ShortMessage"]);
			Assert.Null(root["DefaultValue"]);

			// the numeric prompt needs its text as well
			Assert.Throws<InvalidOperationException>(() => new XeroxNumericPromptType("Watchdoc", "Code", "code", null).Prompt);
		}
	}
}
