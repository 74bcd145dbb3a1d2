using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Spooling;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Spooling.SpoolSenders;
using Renvolia.Watchdoc.Printing;
using Xunit;

namespace Renvolia.Tests.Spooling
{
	/// <summary>The RAW spool sender, sending a ticket to a printer that listens on loopback</summary>
	public class SpoolSenderTests
	{
		private static readonly byte[] Document = Encoding.ASCII.GetBytes("\x1B%-12345X@PJL JOB NAME=\"report\"\r\n\x1B" + "E" + new string('x', 5000) + "\f\x1B%-12345X");

		private static SpoolTicket Ticket() => new SpoolTicket(() => new MemoryStream(Document))
		{
			Id = "job42",
			UserName = "alice",
			SrcHostName = "station1",
			TotalSpoolSize = Document.Length,
		};

		private static SpoolingQueueConfig Queue(SendSpoolProtocol protocol, ISpoolingMethodConfig method) => new SpoolingQueueConfig
		{
			Name = "lab1",
			PrinterAddress = "127.0.0.1",
			DefaultProtocol = protocol,
			SpecificConfigs = { [protocol] = method },
		};

		[Fact]
		public async Task The_Raw_Sender_Sends_The_Spool_To_The_Printer_Port()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				var received = Task.Run(async () =>
				{
					using var client = await listener.AcceptTcpClientAsync();
					var ms = new MemoryStream();
					await client.GetStream().CopyToAsync(ms);
					return ms.ToArray();
				});

				var sender = new RawSender(TimeSpan.FromSeconds(5), null);
				await sender.Init(Queue(SendSpoolProtocol.Raw, new RawConfig { Port = ((IPEndPoint) listener.LocalEndpoint).Port }), CancellationToken.None);
				Assert.Equal(SenderStatus.Ready, sender.Status);

				await sender.SendSpool(Ticket(), TimeSpan.FromSeconds(10), CancellationToken.None);

				Assert.Equal(Document, await received);
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public async Task A_Sender_Refuses_A_Queue_That_Does_Not_Enable_Its_Protocol()
		{
			var queue = Queue(SendSpoolProtocol.Lpr, new LprConfig { QueueName = "PASSTHRU" });

			await Assert.ThrowsAsync<InvalidOperationException>(() => new RawSender(TimeSpan.FromSeconds(5), null).Init(queue, CancellationToken.None));
		}
	}
}
