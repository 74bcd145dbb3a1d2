/*
 * Runs each spool sender (RawSender, LprSender and IppSender) against a small server on loopback
 * that records what it receives, and compares that record with a fixed document. Ticket and Queue
 * build the input that every test shares. Ticket gives a ticket whose factory opens a new
 * MemoryStream over Document. Queue gives a queue named lab1 whose only specific config is the one
 * for the tested protocol. The order is always the same: start the server task, create the sender,
 * call Init with the queue, call SendSpool with a ticket, then await the server task for what it
 * received. Lpd acts as a line printer daemon with selectable refusals, and IppPrinter as an HTTP
 * endpoint answering with a chosen IPP status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Memory;
using Renvolia.Spooling;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Spooling.SpoolSenders;
using Renvolia.Watchdoc.Printing;
using Xunit;
using PrintingIpp = Renvolia.Printing.Ipp;

namespace Renvolia.Tests.Spooling
{
	/// <summary>The RAW, LPR and IPP spool senders, sending a ticket to a printer that listens on loopback</summary>
	public class SpoolSenderTests
	{
		/// <summary>
		/// Every test compares what the server got with this array byte for byte. Its length is
		/// also the ticket's total size, the count the LPR data file must announce, and the last
		/// value expected in progress.
		/// </summary>
		private static readonly byte[] Document = Encoding.ASCII.GetBytes("\x1B%-12345X@PJL JOB NAME=\"report\"\r\n\x1B" + "E" + new string('x', 5000) + "\f\x1B%-12345X");

		/// <summary>
		/// The factory returns a new stream on every call, so each opening of the spool starts at
		/// its first byte.
		/// </summary>
		private static SpoolTicket Ticket() => new SpoolTicket(() => new MemoryStream(Document))
		{
			Id = "job42",
			UserName = "alice",
			SrcHostName = "station1",
			TotalSpoolSize = Document.Length,
		};

		/// <summary>
		/// SpecificConfigs holds only the given protocol. The last test relies on this when it
		/// hands an LPR-only queue to a Raw sender.
		/// </summary>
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
			// Port 0 lets the system pick a free port; the tests read it back from LocalEndpoint.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				// Accepting runs on its own task before the sender connects. CopyToAsync ends only
				// when the sender closes its side, so the awaited bytes are the whole spool.
				var received = Task.Run(async () =>
				{
					using var client = await listener.AcceptTcpClientAsync();
					var ms = new MemoryStream();
					await client.GetStream().CopyToAsync(ms);
					return ms.ToArray();
				});

				var sender = new RawSender(TimeSpan.FromSeconds(5), null);
				await sender.Init(Queue(SendSpoolProtocol.Raw, new RawConfig { Port = ((IPEndPoint) listener.LocalEndpoint).Port }), CancellationToken.None);
				// Init must leave the sender Ready before anything is sent.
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
		public async Task The_Raw_Sender_Ends_When_The_Printer_Keeps_The_Connection_Open()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Left incomplete until the send has finished, so the fake printer keeps the
			// connection open after reading everything.
			var open = new TaskCompletionSource<bool>();
			try
			{
				var received = Task.Run(async () =>
				{
					using var client = await listener.AcceptTcpClientAsync();
					var ms = new MemoryStream();
					await client.GetStream().CopyToAsync(ms);
					// The server has already read to the end of the stream, but waits here before
					// disposing the client, so the socket stays open.
					await open.Task;
					return ms.ToArray();
				});

				var sender = new RawSender(TimeSpan.FromSeconds(5), null);
				await sender.Init(Queue(SendSpoolProtocol.Raw, new RawConfig { Port = ((IPEndPoint) listener.LocalEndpoint).Port }), CancellationToken.None);

				var send = sender.SendSpool(Ticket(), TimeSpan.FromSeconds(2), CancellationToken.None);
				// The 30-second delay turns a hang into a failed assertion: send must complete
				// first, even though the printer never closes the connection.
				Assert.Same(send, await Task.WhenAny(send, Task.Delay(TimeSpan.FromSeconds(30))));
				// Awaiting the task rethrows any failure, so the send must also succeed and not
				// merely end.
				await send;
				open.SetResult(true);
				Assert.Equal(Document, await received);
			}
			finally
			{
				// TrySetResult frees the server task if an assertion failed before SetResult; the
				// Try form does not throw when the result was already set.
				open.TrySetResult(true);
				listener.Stop();
			}
		}

		/// <summary>A line printer daemon on loopback (RFC 1179): answers the receive command with <paramref name="ack"/>, then takes the control file and the data file, answering the data with <paramref name="dataAck"/></summary>
		private static Task<(string Command, string Control, byte[] Data)> Lpd(TcpListener listener, byte ack, byte dataAck = 0) => Task.Run(async () =>
		{
			using var client = await listener.AcceptTcpClientAsync();
			var stream = client.GetStream();
			// The first line is the receive-job command carrying the queue name; the byte written
			// next is the daemon's answer to it.
			string command = ReadLine(stream);
			stream.WriteByte(ack);
			// On a refusal the daemon stops at once, and Control and Data stay null.
			if (ack != 0) return (command, null, null);
			// The control file comes first and the data file second; ReadFile parses each one's
			// announce line.
			string control = Encoding.ASCII.GetString(ReadFile(stream, ReadLine(stream)));
			byte[] data = ReadFile(stream, ReadLine(stream), dataAck);
			return (command, control, data);
		});

		private static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();
			// Reads single bytes up to '\n'; the newline is not part of the returned string.
			for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte()) line.Append((char) b);
			return line.ToString();
		}

		/// <summary>Acknowledges a file's announce ("\x02count name" or "\x03count name"), reads its bytes and the zero after them, answers them with <paramref name="ack"/></summary>
		private static byte[] ReadFile(Stream stream, string announce, byte ack = 0)
		{
			stream.WriteByte(0);
			// Substring(1) drops the command byte, and the first space-separated field is the byte
			// count. One is added for the zero that ends the file, so a count of 5025 gives a
			// 5026-byte buffer.
			var bytes = new byte[int.Parse(announce.Substring(1).Split(' ')[0]) + 1];
			// Read may return fewer bytes than asked, so it loops until the count and the
			// terminator are all in.
			for (int read = 0; read < bytes.Length; ) read += stream.Read(bytes, read, bytes.Length - read);
			// The answer is sent only after the whole file has been read; a nonzero value makes
			// the sender fail, as the data-refusal test expects.
			stream.WriteByte(ack);
			// Drops the terminating zero so the result can be compared with the document.
			return bytes.Take(bytes.Length - 1).ToArray();
		}

		[Fact]
		public async Task The_Lpr_Sender_Sends_The_Control_File_And_The_Spool_To_The_Printer_Queue()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				var received = Lpd(listener, 0);
				var sender = new LprSender(TimeSpan.FromSeconds(5), 20_000);
				await sender.Init(Queue(SendSpoolProtocol.Lpr, new LprConfig { QueueName = "PASSTHRU", Port = ((IPEndPoint) listener.LocalEndpoint).Port }), CancellationToken.None);
				var progress = new List<long>();

				// The callback records the sent count on each report; the last one must equal the
				// document's length.
				await sender.SendSpool(Ticket(), TimeSpan.FromSeconds(10), CancellationToken.None, (status, sent, total, _) => { progress.Add(sent); return Task.CompletedTask; });

				var (command, control, data) = await received;
				// The expected receive-job command is byte 2 followed by the queue name from
				// LprConfig.
				Assert.Equal("\x02PASSTHRU", command);
				// H comes from SrcHostName, P from UserName and J from the ticket Id, followed by
				// the l line naming a dfA file. StartsWith leaves the rest of that name and the
				// remaining lines unchecked.
				Assert.StartsWith("Hstation1\nPalice\nJjob42\nldfA", control);
				Assert.Equal(Document, data);
				Assert.Equal(Document.Length, progress.Last());
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public async Task The_Lpr_Sender_Fails_When_The_Printer_Refuses_The_Queue()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				// Ack 1 refuses the queue, and Lpd returns right after reading the command.
				var received = Lpd(listener, 1);
				var sender = new LprSender(TimeSpan.FromSeconds(5), 20_000);
				await sender.Init(Queue(SendSpoolProtocol.Lpr, new LprConfig { QueueName = "NOSUCHQUEUE", Port = ((IPEndPoint) listener.LocalEndpoint).Port }), CancellationToken.None);

				await Assert.ThrowsAsync<InvalidOperationException>(() => sender.SendSpool(Ticket(), TimeSpan.FromSeconds(10), CancellationToken.None));
				// The command is still recorded, which shows the refusal came after the sender
				// named the queue.
				Assert.Equal("\x02NOSUCHQUEUE", (await received).Command);
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public async Task The_Lpr_Sender_Fails_When_The_Printer_Refuses_The_Data_File()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				// The queue and control file are accepted; only the data file is refused, after
				// all of it has been read, so Data can still be compared.
				var received = Lpd(listener, 0, dataAck: 1);
				var sender = new LprSender(TimeSpan.FromSeconds(5), 20_000);
				await sender.Init(Queue(SendSpoolProtocol.Lpr, new LprConfig { QueueName = "PASSTHRU", Port = ((IPEndPoint) listener.LocalEndpoint).Port }), CancellationToken.None);

				// The refusal of the data file must surface as an exception even though every byte
				// was delivered.
				await Assert.ThrowsAsync<InvalidOperationException>(() => sender.SendSpool(Ticket(), TimeSpan.FromSeconds(10), CancellationToken.None));
				Assert.Equal(Document, (await received).Data);
			}
			finally
			{
				listener.Stop();
			}
		}

		/// <summary>An IPP printer on loopback: keeps each request's body and answers it with <paramref name="status"/> (the first, Get-Printer-Attributes, always succeeds)</summary>
		private static async Task<List<byte[]>> IppPrinter(HttpListener listener, ushort status, int requests)
		{
			var bodies = new List<byte[]>();
			for (int i = 0; i < requests; i++)
			{
				var context = await listener.GetContextAsync();
				var body = new MemoryStream();
				await context.Request.InputStream.CopyToAsync(body);
				bodies.Add(body.ToArray());
				// With the two requests StartIpp asks for, request 0 always gets status 0 and
				// request 1 gets the status under test. Index 1 is the Print-Job body that the
				// tests parse.
				ushort code = i == 0 ? (ushort) 0 : status;
				var answer = new MemoryStream();
				// Version 1.1, then the status code in two bytes, high byte first: 0x040A gives
				// 0x04, 0x0A.
				answer.Write(new byte[] { 1, 1, (byte) (code >> 8), (byte) code }, 0, 4);
				// Bytes 4 to 7 of the request are its request id, copied so the answer matches the
				// request.
				answer.Write(body.ToArray(), 4, 4); // request-id
				// 0x01 opens the operation attributes group, as RFC 8010 encodes it.
				answer.WriteByte(0x01);
				// Each attribute is written as a value tag, a two-byte name length, the name, a
				// two-byte value length and the value. The high length byte is 0 because every
				// string here is shorter than 256 bytes.
				foreach (var (tag, name, value) in new[] { (0x47, "attributes-charset", "utf-8"), (0x48, "attributes-natural-language", "en-us"), (0x41, "status-message", "refused") })
				{
					answer.WriteByte((byte) tag);
					answer.Write(new byte[] { 0, (byte) name.Length }, 0, 2);
					answer.Write(Encoding.ASCII.GetBytes(name), 0, name.Length);
					answer.Write(new byte[] { 0, (byte) value.Length }, 0, 2);
					answer.Write(Encoding.ASCII.GetBytes(value), 0, value.Length);
				}
				// 0x03 ends the attributes; the answer carries no data after it.
				answer.WriteByte(0x03);
				context.Response.ContentType = "application/ipp";
				// The length is set before the body is written.
				context.Response.ContentLength64 = answer.Length;
				await context.Response.OutputStream.WriteAsync(answer.ToArray(), 0, (int) answer.Length);
				context.Response.Close();
			}
			return bodies;
		}

		private static async Task<(Task<List<byte[]>> Printer, IppSender Sender)> StartIpp(HttpListener listener, ushort status)
		{
			// HttpListener prefixes need an explicit port, so one is taken from FreePort.
			int port = FreePort();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/ipp/print/");
			listener.Start();
			// The printer task starts before Init, so it is already listening when Init sends the
			// first request.
			var printer = IppPrinter(listener, status, 2);
			var queue = Queue(SendSpoolProtocol.Ipp, new IppConfig { PrinterUri = $"ipp://127.0.0.1:{port}/ipp/print" });
			var sender = new IppSender(false, TimeSpan.FromSeconds(5), new IppClientFactory((_, _) => Task.FromResult(queue), (_, _) => { }));
			await sender.Init(queue, CancellationToken.None);
			return (printer, sender);
		}

		private static int FreePort()
		{
			// Port 0 gets a free port from the system; stopping the listener releases it for the
			// HttpListener.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public async Task The_Ipp_Sender_Sends_Print_Job_With_The_Spool_To_The_Printer()
		{
			var listener = new HttpListener();
			try
			{
				var (printer, sender) = await StartIpp(listener, 0);
				var ticket = Ticket();
				// Title is what the printer must see as job-name, as checked below.
				ticket.Title = "report";

				await sender.SendSpool(ticket, TimeSpan.FromSeconds(10), CancellationToken.None);

				var frame = new PrintingIpp.IppRequestFrame();
				// Index 1 is the Print-Job body. It is parsed with the server-side reader from
				// Renvolia.Printing.Ipp.
				var data = PrintingIpp.IppFrameReader.ParseFrame((await printer)[1].AsSlice(), frame, CancellationToken.None);
				Assert.Equal(PrintingIpp.IppOperationId.PrintJob, frame.OperationId);
				Assert.Equal(Document, data.GetBytesOrEmpty());
				Assert.True(PrintingIpp.IppMessageParser.TryParseRequest(frame, out var request));
				var job = Assert.IsType<PrintingIpp.IppPrintJobRequest>(request);
				// The requesting-user-name comes from the ticket's UserName.
				Assert.Equal("alice", job.RequestingUserName);
				Assert.Equal("report", job.JobName);
			}
			finally
			{
				listener.Close();
			}
		}

		[Fact]
		public async Task The_Ipp_Sender_Fails_With_The_Status_The_Printer_Refuses_With()
		{
			var listener = new HttpListener();
			try
			{
				var (printer, sender) = await StartIpp(listener, 0x040A);

				var error = await Assert.ThrowsAsync<InvalidOperationException>(() => sender.SendSpool(Ticket(), TimeSpan.FromSeconds(10), CancellationToken.None));
				// The message joins the status name with the status-message value "refused" that
				// IppPrinter writes, separated by " | ".
				Assert.Equal("CliErrDocFormatNotSupported | refused", error.Message);
			}
			finally
			{
				listener.Close();
			}
		}

		[Fact]
		public async Task A_Sender_Refuses_A_Queue_That_Does_Not_Enable_Its_Protocol()
		{
			// No port is given, because the test expects Init itself to throw for a queue that
			// enables only LPR.
			var queue = Queue(SendSpoolProtocol.Lpr, new LprConfig { QueueName = "PASSTHRU" });

			await Assert.ThrowsAsync<InvalidOperationException>(() => new RawSender(TimeSpan.FromSeconds(5), null).Init(queue, CancellationToken.None));
		}
	}
}
