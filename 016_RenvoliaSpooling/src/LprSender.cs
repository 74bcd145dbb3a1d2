/*
 * Sends a print spool to a printer over TCP using the LPR line printer daemon exchange, with one
 * connection per spool. Init reads the printer address, the port (515 by default) and the queue
 * name from the config, then marks the sender Ready. SendSpool opens the connection under
 * ConnectTimeout and GlobalTimeout, and the overload then runs four steps: announce a job for the
 * queue, announce and send a control file, announce the data file with its length, then stream the
 * data and a terminating zero byte. Each step waits for a one-byte reply and throws
 * InvalidOperationException unless that byte is zero. One BinaryWriteBuffer is reset and reused
 * for the commands and replies.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Spooling.SpoolSenders;
using Renvolia.Threading;
using Renvolia.Threading.Scheduling;
using Renvolia.Watchdoc.Printing;
using Renvolia.Web.Client;

namespace Renvolia.Spooling
{

	/// <summary>Sends a spool to a device using the LPR.</summary>
	public class LprSender : SpoolSender
	{

		#region Fields...

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("SPLR", nameof(LprSender));

		public const string PROTOCOL = "tcp";

		public const int DEFAULT_PORT = 515;

		/// <summary>
		/// Format slots are 0 host, 1 user, 2 job name and 3 source file name. The control file
		/// names the data file dfA plus the job name and ends with a zero byte, which the length
		/// announcement leaves out.
		/// </summary>
		public const string ControlWithSrcFileName = "H{0}\nP{1}\nJ{3}\nldfA{2}\nUdfA{2}\nN{3}\n\0";

		/// <summary>
		/// Same as ControlWithSrcFileName but without the J and N lines, so only slots 0 to 2 are
		/// filled.
		/// </summary>
		public const string ControlWithoutSrcFileName = "H{0}\nP{1}\nldfA{2}\nUdfA{2}\n\0";

		/// <summary>Current status displayed by the spooler</summary>
		private int m_status;

		/// <summary>Lock to serialize JobId access</summary>
		private static readonly object s_jobCntLock = new object();

		/// <summary>Counter used to generate JobIds</summary>
		private static int s_jobCnt;

		#endregion

		#region Properties...

		/// <summary>Protocol handled by this sender</summary>
		public override SendSpoolProtocol Protocol => SendSpoolProtocol.Lpr;

		/// <summary>Current status of the spooler</summary>
		public override SenderStatus Status => (SenderStatus) m_status;

		/// <summary>Host the sender is connected to.</summary>
		public string HostName { get; private set; }

		/// <summary>Queue's name</summary>
		public string QueueName { get; private set; }

		/// <summary>Port to use to connect with host</summary>
		public int? Port { get; private set; }

		/// <summary>Timeout associated with connect</summary>
		public TimeoutQueue ConnectTimeout { get; }

		/// <summary>Global timeout on all operation</summary>
		public TimeoutQueue GlobalTimeout { get; }

		#endregion

		#region Constructor...

		/// <summary>
		/// connectTimeout bounds only the connection attempt; a null globalTimeoutMs gives an
		/// infinite queue, so only the caller's token can end the whole send.
		/// </summary>
		public LprSender(TimeSpan connectTimeout, int? globalTimeoutMs)
		{
			ConnectTimeout = TimeoutManager.GetGlobalQueue(connectTimeout);
			GlobalTimeout = globalTimeoutMs != null ? TimeoutManager.GetGlobalQueue(globalTimeoutMs.Value) : TimeoutQueue.Infinite;
		}

		#endregion

		/// <summary>Init the sender.</summary>
		public override Task Init(SpoolingQueueConfig config, CancellationToken ct)
		{
			Contract.NotNull(config, nameof(config));

			HostName = config.PrinterAddress;
			
			var lprConfig = config.GetConfigForProtocol<LprConfig>(this.Protocol);
			// Init fails when the config has no LPR section, rather than leaving the sender half
			// set up.
			if (lprConfig == null)
			{
				throw new InvalidOperationException($"Cannot init {this} sender, {this.Protocol} is not enabled in config...");
			}

			// A port missing from the LPR config falls back to 515 here, so Port is non-null once
			// Init has run.
			Port = lprConfig.Port ?? DEFAULT_PORT;
			QueueName = lprConfig.QueueName;

			// Status is kept as an int so it can be swapped atomically and read back through the
			// cast in Status.
			Interlocked.Exchange(ref m_status, (int)SenderStatus.Ready);
			return Task.CompletedTask;
		}

		/// <summary>Send a spool to the queue.</summary>
		public override async Task SendSpool(SpoolTicket ticket, TimeSpan sendTimeout, CancellationToken ct, Func<SpoolStatus, long, long, string?, Task>? reportProgress = null, bool isRetry = false)
		{
			Contract.NotNull(ticket, nameof(ticket));

			// A new connection is made for every spool and disposed when the method ends, so the
			// sender holds no socket between calls. Port is only null before Init, and the
			// fallback covers that case.
			using var cnx = new DspClientConnection(LprSender.PROTOCOL, this.HostName, this.Port ?? LprSender.DEFAULT_PORT, SslProtocols.None);
			var sw = Stopwatch.StartNew();

			using (var globalTts = new TimeoutTokenSource(this.GlobalTimeout, ct))
			{

				// Connecting here under ConnectTimeout, linked to the global token, means the
				// overload below finds the connection open and skips its own connect.
				if (!cnx.Connected)
				{
					using (var tts = new TimeoutTokenSource(this.ConnectTimeout, globalTts.Token))
					{
						await cnx.ConnectAsync(tts).ConfigureAwait(false);
					}
				}

				// sendTimeout bounds each single send or receive, while globalTts bounds the whole
				// exchange.
				var sendQueue = TimeoutManager.GetGlobalQueue(sendTimeout);
				using (var s = ticket.GetReadStream())
				{
					// The ticket id serves as the spool id, as the source name written in the J
					// and N lines and as the file name.
					await this.SendSpool(ticket.Id, s, this.QueueName, ticket.UserName, ticket.SrcHostName, ticket.Id, cnx, sendQueue, globalTts.Token, fileName: ticket.Id, reportProgress, isRetry: isRetry);
				}
			}

			if (Sioux.IsDebug) Sioux.Debug($"Spool {ticket.Id} ({ticket.TotalSpoolSize:N0} bytes) sent to {this.HostName}, took {sw.ElapsedMilliseconds:N1} ms");
		}

		/// <summary>Send a spool to the queue.</summary>
		public async Task SendSpool(string spoolId, Stream spool, string queueName, string userName, string srcHost, string srcFileName, DspClientConnection cnx, TimeoutQueue sendQueue, CancellationToken ct, string? fileName = null, Func<SpoolStatus, long, long, string?, Task>? reportProgress = null, bool isRetry = false)
		{
			Contract.NotNull(spool, nameof(spool));
			Contract.NotNullOrEmpty(queueName, nameof(queueName));
			Contract.NotNullOrEmpty(userName, nameof(userName));
			Contract.NotNullOrEmpty(srcHost, nameof(srcHost));
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNull(sendQueue, nameof(sendQueue));

			// Chunk buffer size is the spool length capped at 65,536 and at least 1. For example,
			// a 10,000-byte spool is read in one 10,000-byte chunk, a 1 MB spool in 64 KiB chunks,
			// and an empty spool still gets a 1-byte buffer for the final zero.
			long size = Math.Max(1L, Math.Min(spool.Length, 1 << 16));
			// Shared by the commands and replies below; it is reset before each command, and every
			// one-byte reply is read into its index 0.
			var writer = new BinaryWriteBuffer(128);

			if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] preparing to retry send");

			//Ouverture de la connection
			if (!cnx.Connected)
			{
				if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] connecting...");
				using (var tts = new TimeoutTokenSource(sendQueue, ct))
				{
					await cnx.ConnectAsync(tts).ConfigureAwait(false);
				}
			}

			//Envoi de la commande "Receive a printer job" pour vérifier que l'imprimante est disponible
			if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "]sending [receive] cmd");
			// First step asks the remote queue to receive a job; a non-zero reply means the queue
			// refused, and nothing else is sent.
			byte res = await SendReceiveCmd(queueName, cnx, sendQueue, ct, writer).ConfigureAwait(false);
			if (!IsAck(res))
			{
				if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] non ack for [receive] cmd...");
				ThrowHelper.ThrowInvalidOperationException("non ack returned for receive command [{0}]", res);
			}

			//Envoi du control file
			writer.Reset();
			// The job name ties the control file to the data file, and both announcements below
			// carry it.
			var jobName = ComputeJobName();
			var controlFile = BuildControlFile(srcHost, userName, jobName, srcFileName);
			if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "]sending [receive control file] cmd");
			// The announcement must be acknowledged before any control file bytes are sent.
			res = await SendReceiveControlFile(controlFile, writer, jobName, cnx, sendQueue, ct).ConfigureAwait(false);
			if (!IsAck(res))
			{
				if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "]non ack for receive control file...");
				ThrowHelper.ThrowInvalidOperationException("non ack returned for receive controlFile [{0}]", res);
			}

			writer.Reset();
			if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] sending [control file]");
			res = await SendControlFile(controlFile, writer.Buffer, cnx, sendQueue, ct).ConfigureAwait(false);
			if (!IsAck(res))
			{
				if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] non ack for [control file]...");
				ThrowHelper.ThrowInvalidOperationException("non ack returned for send controlFile [{0}]", res);
			}

			writer.Reset();
			// Progress is first reported as zero of the full length, before the data announcement.
			if (reportProgress != null) await reportProgress(SpoolStatus.Sending, 0, spool.Length, $"0/{spool.Length}");

			//Envoi du spool
			if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] sending [receive spool] cmd");
			// The announced size is the full stream length, which the bytes streamed next are
			// expected to match.
			res = await SendReceiveSpool(writer, spool.Length, jobName, cnx, sendQueue, ct).ConfigureAwait(false);
			if (!IsAck(res))
			{
				if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] non ack for [receive spool] cmd...");
				ThrowHelper.ThrowInvalidOperationException("non ack returned for send receive spool [{0}]", res);
			}

			writer.Reset();
			// An ack is read after the data and its terminating zero byte.
			await this.SendSpoolInternal(spoolId, spool, cnx, sendQueue, ct, new byte[size], reportProgress, isRetry: isRetry).ConfigureAwait(false);
			using (var tts = new TimeoutTokenSource(sendQueue, ct))
			{
				// The final reply is read only after the data and the terminating zero have been
				// flushed.
				await cnx.ReceiveDataAsync(writer.Buffer, 0, 1, tts).ConfigureAwait(false);
			}
			res = writer.Buffer[0];
			if (!IsAck(res))
			{
				if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + spoolId + "] non ack for [spool data]...");
				ThrowHelper.ThrowInvalidOperationException("non ack returned for send spool data [{0}]", res);
			}
		}

		/// <summary>Get the current status of the printer. This command is not defined in RFC so use it at your own risk...</summary>
		public async Task<string> GetCurrentStatus(string hostName, string queueName, DspClientConnection cnx, TimeoutTokenSource timeoutSrc)
		{
			// Connects with the caller's timeout source if needed; this method takes no separate
			// cancellation token.
			if (!cnx.Connected)											await cnx.ConnectAsync(timeoutSrc).ConfigureAwait(false);

			// The message is command byte 3, the queue name and a LF, counted as one byte per
			// character.
			int msgSize = queueName.Length + 2;
			var writer = new BinaryWriteBuffer(msgSize);
			writer.WriteByte(3);
			var cmdDoubleCote = queueName + '\n';
			writer.WriteMagicString(cmdDoubleCote);
			await cnx.SendAsync(writer.Buffer, 0, msgSize, timeoutSrc);
			await cnx.FlushAsync();

			var buf = new byte[2048];
			var read = await cnx.ReceiveAsync(buf, 0, buf.Length, timeoutSrc);

			return System.Text.Encoding.ASCII.GetString(buf);
		}

		/// <summary>
		/// Sends command byte 2 with the queue name and a LF, then reads the one-byte reply over
		/// the same buffer. msgSize counts the command byte, the name and the LF, so queue "lp"
		/// gives 4 bytes. A null writer gets a buffer sized exactly for the message.
		/// </summary>
		private async Task<byte> SendReceiveCmd(string queueName, DspClientConnection cnx, TimeoutQueue timeoutQueue, CancellationToken ct, BinaryWriteBuffer? writer = null)
		{
			Contract.NotNullOrEmpty(queueName, nameof(queueName));
			Contract.NotNull(cnx, nameof(cnx));

			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			int msgSize = queueName.Length + 2;
			writer ??= new BinaryWriteBuffer(msgSize);

			//Envoi de la commande
			writer.WriteByte(2);
			writer.WriteMagicString(queueName + '\n');
			// ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.SendAsync(writer.Buffer, 0, msgSize, tts).ConfigureAwait(false);
			}
			// Flushed before the reply is awaited, so the command is not left buffered while the
			// read waits.
			await cnx.FlushAsync().ConfigureAwait(false);

			//Reception de la confirmation
			// ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.ReceiveDataAsync(writer.Buffer, 0, 1, tts).ConfigureAwait(false);
			}

			return writer.Buffer[0];
		}

		/// <summary>
		/// Announces the control file with subcommand 2, its length and its name, cfA plus the job
		/// name.
		/// </summary>
		private async Task<byte> SendReceiveControlFile(byte[] controlFile, BinaryWriteBuffer writer, string jobName, DspClientConnection cnx, TimeoutQueue timeoutQueue, CancellationToken ct)
		{
			Contract.NotNull(controlFile, nameof(controlFile));
			Contract.NotNull(cnx, nameof(cnx));

			//Envoi de la commande
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
			Contract.NotNullOrEmpty(jobName, nameof(jobName));

			// The length leaves out the trailing zero byte of the control file. With host srv,
			// user bob, job 001PC and no source name, the control file is 31 characters, so the
			// line is "30 cfA001PC" plus LF; msgSize adds the subcommand byte.
			var controlFileAnnounce = $"{controlFile.Length - 1} cfA{jobName}\n";
			int msgSize = controlFileAnnounce.Length + 1;
			writer.WriteByte(2);
			writer.WriteMagicString(controlFileAnnounce);
			// ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.SendAsync(writer.Buffer, 0, msgSize, tts).ConfigureAwait(false);
			}
			await cnx.FlushAsync().ConfigureAwait(false);

			//Reception de la confirmation
			// ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.ReceiveDataAsync(writer.Buffer, 0, 1, tts).ConfigureAwait(false);
			}

			return writer.Buffer[0];
		}

		/// <summary>
		/// Sends the whole control file, including its trailing zero, and reads the reply into
		/// buffer[0]; the caller passes the shared writer's buffer.
		/// </summary>
		private async Task<byte> SendControlFile(byte[] controlFile, byte[] buffer, DspClientConnection cnx, TimeoutQueue timeoutQueue, CancellationToken ct)
		{
			Contract.NotNull(controlFile, nameof(controlFile));
			Contract.NotNull(cnx, nameof(cnx));

			//Envoi de la commande
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.SendAsync(controlFile, 0, controlFile.Length, tts).ConfigureAwait(false);
			}
			await cnx.FlushAsync().ConfigureAwait(false);

			//Reception de la confirmation
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.ReceiveDataAsync(buffer, 0, 1, tts).ConfigureAwait(false);
			}

			return buffer[0];
		}

		/// <summary>
		/// Announces the data file with subcommand 3, the byte count and the name dfA plus the job
		/// name, which matches the dfA lines of the control file.
		/// </summary>
		private async Task<byte> SendReceiveSpool(BinaryWriteBuffer writer, long spoolSize, string jobName, DspClientConnection cnx, TimeoutQueue timeoutQueue, CancellationToken ct)
		{
			Contract.NotNull(cnx, nameof(cnx));
			Contract.NotNullOrEmpty(jobName, nameof(jobName));

			//Envoi de la commande
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
			var spoolFileAnnounce = $"{spoolSize} dfA{jobName}\n";
			int msgSize = spoolFileAnnounce.Length + 1;
			writer.WriteByte(3);
			writer.WriteMagicString(spoolFileAnnounce);
			// ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.SendAsync(writer.Buffer, 0, msgSize, tts).ConfigureAwait(false);
			}
			await cnx.FlushAsync().ConfigureAwait(false);

			//Reception de la confirmation
			// ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.ReceiveDataAsync(writer.Buffer, 0, 1, tts).ConfigureAwait(false);
			}

			return writer.Buffer[0];
		}

		/// <summary>
		/// Streams the spool in chunks the size of buffer and reports progress after each chunk. It
		/// then sends one zero byte to mark the end and flushes; the server's reply is read by the
		/// caller.
		/// </summary>
		private async Task SendSpoolInternal(string spoolId, Stream spool, DspClientConnection cnx, TimeoutQueue timeoutQueue, CancellationToken ct, byte[] buffer, Func<SpoolStatus, long, long, string?, Task>? reportAction = null, bool isRetry = false)
		{
			Contract.NotNull(spool, nameof(spool));
			Contract.NotNull(cnx, nameof(cnx));

			//Envoi du spool par blocs de taille variable
			if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

			int bufferSize = buffer.Length;
			if (isRetry && Sioux.IsInfo) Sioux.Info($"Spool[{spoolId}] will retry send with buffer size of {bufferSize}. Spool size is {spool.Length}");

			long pos = 0L;
			// The loop ends once the bytes read reach spool.Length; an empty spool goes straight
			// to the zero byte.
			while (pos < spool.Length)
			{
				// Reads from the stream's current position, while pos counts from 0, so the stream
				// should start at its beginning.
				int read = await spool.ReadAsync(buffer, 0, bufferSize, ct).ConfigureAwait(false);
				if (isRetry && Sioux.IsDebug) Sioux.Info($"Spool[{spoolId}] will send a buffer of {read} from pos={pos}");
				pos += read;
				using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
				{
					await cnx.SendAsync(buffer, 0, read, tts);
				}
				if (isRetry && Sioux.IsDebug) Sioux.Info($"Spool[" + spoolId + "] buffer sent");
				if (reportAction != null) await reportAction(SpoolStatus.Sending, pos, spool.Length, $"{pos}/{spool.Length}").ConfigureAwait(false);
			}

			//Envoi du 0x0 pour prévenir la fin du spool
			buffer[0] = 0;
			if (isRetry && Sioux.IsDebug) Sioux.Info("Spool[" + spoolId + "] sending final 0x0");
			using (var tts = new TimeoutTokenSource(timeoutQueue, ct))
			{
				await cnx.SendAsync(buffer, 0, 1, tts);
			}
			if (isRetry && Sioux.IsDebug) Sioux.Info("Spool[" + spoolId + "] will flush connection");
			await cnx.FlushAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Picks the format with J and N lines only when a source file name is given, and writes
		/// the formatted text into a buffer sized to the text length.
		/// </summary>
		private byte[] BuildControlFile(string hostName, string userName, string jobName, string? sourceFileName = null)
		{
			Contract.NotNullOrEmpty(hostName, nameof(hostName));
			Contract.NotNullOrEmpty(userName, nameof(userName));
			Contract.NotNullOrEmpty(jobName, nameof(jobName));


			string controlFileContent = string.IsNullOrEmpty(sourceFileName) ?
					$"{ControlWithoutSrcFileName}" :
					$"{ControlWithSrcFileName}";
			string jobCtrlFile = string.IsNullOrEmpty(sourceFileName) ?
				string.Format(controlFileContent, hostName, userName, jobName) :
				string.Format(controlFileContent, hostName, userName, jobName, sourceFileName);
			var jobCtrlBuffer = new BinaryWriteBuffer(jobCtrlFile.Length);
			jobCtrlBuffer.WriteMagicString(jobCtrlFile);

			return jobCtrlBuffer.Buffer;
		}

		/// <summary>
		/// An LPR reply byte of zero means success; any other value is treated as a refusal.
		/// </summary>
		private static bool IsAck(byte res)
		{
			return res == 0;
		}

		/// <summary>
		/// Produces a counter formatted to at least three digits, followed by the machine name. The
		/// counter is shared by all instances under s_jobCntLock and runs from 1 to 1000. It starts
		/// at 0, so the first name is 001 plus the machine name; the call after the value 1000 sets
		/// it back to 1.
		/// </summary>
		private string ComputeJobName()
		{
			int jobCnt;
			lock (s_jobCntLock)
			{
				if (s_jobCnt++ >= 1000) s_jobCnt = 1;
				jobCnt = s_jobCnt;
			}
			return $"{jobCnt:000}{Environment.MachineName}";
		}

		/// <summary>
		/// Nothing to release, because connections are created and disposed inside each SendSpool
		/// call.
		/// </summary>
		public override void Dispose()
		{
		}
		public override string ToString()
		{
			// Shows 515 when Port is still unset before Init.
			return $"LPR[{this.HostName}:{this.Port ?? LprSender.DEFAULT_PORT}/{this.QueueName}]";
		}
		
	}
}
