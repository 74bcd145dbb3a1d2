using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia.Tests.Watchdoc.SpoolMonitor;

namespace Renvolia.Tests.Watchdoc.Servers
{
	/// <summary>Two servers started by their own program (ServerProcess), as a domain is set up: the master SRVA, which creates the domain DOM1 (control/create-domain), and SRVB, which joins it (control/join-domain) on the secure port 5753 on which its master calls it, at this machine's loopback (local/join-domain-with-dns). The tests that start one hold port 5753: run them under 'flock /tmp/port-5753.lock', in the collection "port 5753"</summary>
	public sealed class DomainServers : IDisposable
	{
		public const string DomainId = "DOM1";
		public const string MaintenancePassword = "maintenance-tests";

		public ServerProcess Master { get; }
		public ServerProcess Slave { get; }

		public DomainServers(Action<XmlDocument> master = null, Action<XmlDocument> slave = null)
		{
			this.Master = new ServerProcess(config => { Named(config, "SRVA"); master?.Invoke(config); });
			try
			{
				// the connections of a server that used port 5753 before linger there for a while after it ended, and the port cannot be bound until they are gone
				var tcp = IPGlobalProperties.GetIPGlobalProperties();
				WaitFor(() => !tcp.GetActiveTcpConnections().Any(c => c.LocalEndPoint.Port == 5753) && !tcp.GetActiveTcpListeners().Any(l => l.Port == 5753));
				this.Slave = new ServerProcess(config =>
				{
					Named(config, "SRVB");
					config.SelectSingleNode("config/dsp/web/server-port").InnerText = "5753";
					slave?.Invoke(config);
				});
			}
			catch
			{
				this.Master.Dispose();
				throw;
			}
		}

		/// <summary>Gives a server its id, its maintenance password and the loopback address with which it joins a domain</summary>
		public static void Named(XmlDocument config, string id)
		{
			var local = (XmlElement) config.SelectSingleNode("config/server/local");
			local.SetAttribute("id", id);
			local.SelectSingleNode("site-name").InnerText = id;
			local.AppendChild(config.CreateElement("join-domain-with-dns")).InnerText = "127.0.0.1";
			config.SelectSingleNode("config/general").AppendChild(config.CreateElement("maintenance-password")).InnerText = MaintenancePassword;
		}

		/// <summary>Adds the XML of a section (or several) to a configuration</summary>
		public static void Add(XmlDocument config, string xml)
		{
			var fragment = config.CreateDocumentFragment();
			fragment.InnerXml = xml;
			config.DocumentElement.AppendChild(fragment);
		}

		/// <summary>SRVA creates the domain; its descriptor</summary>
		public string CreateDomain() => Expect(Post(this.Master, "control/create-domain", "{\"Domain\":{\"Id\":\"" + DomainId + "\",\"Name\":\"Domain 1\",\"Description\":\"tests\"}}"));

		/// <summary>SRVB joins the domain of SRVA, reached at its plain port; its descriptor</summary>
		public string Join() => Expect(Post(this.Slave, "control/join-domain", "{\"Domain\":{\"Id\":\"" + DomainId + "\"},\"MasterUri\":\"http://127.0.0.1:" + this.Master.PlainPort + "/watchdoc/server\",\"Force\":false}"));

		private static string Expect((HttpStatusCode Status, string Reason, string Body) answer)
		{
			if (answer.Status != HttpStatusCode.OK) throw new InvalidOperationException($"{(int) answer.Status} {answer.Reason}");
			return answer.Body;
		}

		/// <summary>Posts JSON to an action of a server's API (/watchdoc/server/) at its plain port</summary>
		public static (HttpStatusCode Status, string Reason, string Body) Post(ServerProcess server, string action, string json)
		{
			var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{server.PlainPort}/watchdoc/server/{action}");
			request.Method = "POST";
			request.ContentType = "application/json";
			request.Timeout = 180_000;
			var body = Encoding.UTF8.GetBytes(json);
			using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
			return Answer(request);
		}

		/// <summary>GETs an action of a server's API (/watchdoc/server/) at its plain port</summary>
		public static string Get(ServerProcess server, string action)
		{
			var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{server.PlainPort}/watchdoc/server/{action}");
			request.Timeout = 60_000;
			return Expect(Answer(request));
		}

		private static (HttpStatusCode, string, string) Answer(HttpWebRequest request)
		{
			try
			{
				using (var response = (HttpWebResponse) request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					return (response.StatusCode, response.StatusDescription, reader.ReadToEnd());
				}
			}
			catch (WebException e) when (e.Response is HttpWebResponse refused)
			{
				using (refused) return (refused.StatusCode, refused.StatusDescription, null);
			}
		}

		/// <summary>Waits until a condition holds (the slave works with its master on a thread of its own), at most the given time</summary>
		public static bool WaitFor(Func<bool> condition, int seconds = 120)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.Elapsed.TotalSeconds > seconds) return false;
				Thread.Sleep(1000);
			}
			return true;
		}

		public void Dispose()
		{
			if (this.Slave != null)
			{ // port 5753 is free once the slave has ended
				if (!this.Slave.Process.HasExited) this.Slave.Process.Kill();
				this.Slave.Process.WaitForExit(30_000);
				this.Slave.Dispose();
			}
			this.Master.Dispose();
		}
	}
}
