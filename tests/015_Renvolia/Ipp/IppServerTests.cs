using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Memory;
using IppFrameReader = Renvolia.Printing.Ipp.IppFrameReader;
using IppResponseFrame = Renvolia.Printing.Ipp.IppResponseFrame;
using PrintingIpp = Renvolia.Printing.Ipp;
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP;
using Renvolia.Spooling.IPP.Serialisation;
using Renvolia.Spooling.IPP.Models;
using OperationAttributes = Renvolia.Spooling.IPP.OperationAttributes;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Ipp
{
	/// <summary>The server's IPP printers (IppServerManager), started as the program starts them, asked by the IPP client of the spooler (016)</summary>
	public class IppServerTests : IClassFixture<IppServerTests.Server>
	{

		/// <summary>The server, started by its own program from the shipped configuration, with the IPP server on, a universal queue 'lab1' and free loopback ports</summary>
		public sealed class Server : IDisposable
		{
			private readonly Process m_process;
			private readonly string m_folder = Path.Combine(Path.GetTempPath(), "ipp-" + Guid.NewGuid().ToString("N"));

			public int Port { get; } = FreePort();

			public Server()
			{
				string root = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

				var config = new XmlDocument();
				config.Load(Path.Combine(root, "015_Renvolia/src/Watchdoc/Configuration/config.xml"));
				config.SelectSingleNode("config/dsp/web/server-port").InnerText = this.Port.ToString();
				config.SelectSingleNode("config/dsp/web/plain-port").InnerText = FreePort().ToString();
				config.SelectSingleNode("config/server/local/remoting-port").InnerText = FreePort().ToString();
				config.SelectSingleNode("config/dsp/ipp/server-enabled").InnerText = "true";
				// the printer URIs name this machine's loopback
				config.SelectSingleNode("config/general").AppendChild(config.CreateElement("server-dns")).InnerText = "127.0.0.1";
				var queue = (XmlElement) config.DocumentElement.AppendChild(config.CreateElement("queues")).AppendChild(config.CreateElement("queue"));
				queue.SetAttribute("id", "lab1");
				queue.AppendChild(config.CreateElement("queue-type")).InnerText = "UNIVERSAL";
				queue.AppendChild(config.CreateElement("queue-name")).InnerText = "lab1";
				Directory.CreateDirectory(m_folder);
				config.Save(Path.Combine(m_folder, "config.xml"));

				m_process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" config.xml")
				{
					WorkingDirectory = m_folder,
					UseShellExecute = false,
					RedirectStandardInput = true,
				});
				var started = Stopwatch.StartNew();
				while (!Accepts(this.Port))
				{
					if (m_process.HasExited || started.Elapsed > TimeSpan.FromSeconds(90)) throw new InvalidOperationException("The server did not start");
					Thread.Sleep(250);
				}
			}

			private static int FreePort()
			{
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				int port = ((IPEndPoint) listener.LocalEndpoint).Port;
				listener.Stop();
				return port;
			}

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

			public void Dispose()
			{
				if (!m_process.HasExited)
				{
					m_process.StandardInput.WriteLine("stop");
					if (!m_process.WaitForExit(30_000)) m_process.Kill();
				}
				m_process.Dispose();
				try { Directory.Delete(m_folder, true); } catch (IOException) { }
			}
		}

		private readonly Server m_server;

		public IppServerTests(Server server) => m_server = server;

		/// <summary>Sends a request as the spooler's IPP client encodes it, over HTTPS that accepts the server's own self-signed certificate, and reads the answer as the IPP library (019) does</summary>
		private async Task<IppResponseFrame> Send(string printer, ushort version, ushort operation)
		{
			string uri = $"https://127.0.0.1:{m_server.Port}/ipp/printers/{printer}";
			var message = new IppMessage(IppMessageType.Request)
			{
				VersionNumber = version,
				RequestId = 1,
				StatusOrOperationId = operation,
				Charset = "utf-8",
				LangCode = "en-us",
				OperationAttributes = new Dictionary<AsciiString, IIppValue>(AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppValue.FromValue(uri, IppValueTags.Uri) },
				},
			};
			var request = (HttpWebRequest) WebRequest.Create(uri);
			request.Method = "POST";
			request.ContentType = "application/ipp";
			request.ServerCertificateValidationCallback = (_, _, _, _) => true;
			using (var body = await request.GetRequestStreamAsync())
			using (var stream = IppStream.FromIppMessage(message))
			{
				await stream.CopyToAsync(body);
			}
			using var response = (HttpWebResponse) await request.GetResponseAsync();
			var bytes = new MemoryStream();
			await response.GetResponseStream().CopyToAsync(bytes);
			return IppFrameReader.ParseResponse(bytes.ToArray().AsMemory());
		}

		[Fact]
		public async Task Get_Printer_Attributes_Answers_With_The_Queue_As_Printer()
		{
			var response = await Send("lab1", IPPConsts.IPP11, (ushort) IppOperationId.GetPrinterAttributes);

			Assert.Equal(PrintingIpp.IppStatusCode.SuccessfulOk, response.StatusCode);
			Assert.Equal(PrintingIpp.IppValues.Name("lab1"), response.PrinterAttributes[0].Get("printer-name"));
			Assert.Equal(PrintingIpp.IppValues.Boolean(true), response.PrinterAttributes[0].Get("printer-is-accepting-jobs"));
		}

		[Fact]
		public async Task An_Unsupported_Version_Operation_Or_Printer_Is_Refused_With_Its_Status()
		{
			Assert.Equal(PrintingIpp.IppStatusCode.ServerErrorVersionNotSupported, (await Send("lab1", 0x0900, (ushort) IppOperationId.GetPrinterAttributes)).StatusCode);
			Assert.Equal(PrintingIpp.IppStatusCode.ServerErrorOperationNotSupported, (await Send("lab1", IPPConsts.IPP11, 0x3333)).StatusCode);
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorNotFound, (await Send("nowhere", IPPConsts.IPP11, (ushort) IppOperationId.GetPrinterAttributes)).StatusCode);
		}
	}
}
