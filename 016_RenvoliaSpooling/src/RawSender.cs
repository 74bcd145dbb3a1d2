/*
 * Sends a print spool to a printer over a plain TCP connection, on port 9100 unless configured
 * otherwise. Init copies the host, port and buffer settings from the queue config and marks the
 * sender Ready. SendSpool then runs PerformSend on a long-running task so the blocking socket
 * calls stay off the caller. PerformSend connects with retries and a jittered, doubling back-off,
 * then hands the connected socket to SendFile. SendFile streams the spool in chunks while reading
 * printer replies, half-closes, and waits for the printer to close. The wait event and the socket
 * are released in PerformSend's finally block, whether the send succeeds or throws.
 */
namespace Renvolia.Spooling
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Spooling.SpoolSenders;
	using Renvolia.Watchdoc.Printing;

	public class RawSender : SpoolSender
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SPLR","RawSender");

		public const string PROTOCOL = "tcp";
		public const int DEFAULT_PORT = 9100;
		/// <summary>
		/// 256 KiB is used both as the socket send buffer size and as the chunk size when
		/// BufferSize is not configured.
		/// </summary>
		public const int DEFAULT_BUFFER_SIZE = 1024 * 256;

		public override SendSpoolProtocol Protocol => SendSpoolProtocol.Raw;
		#region Configuration...

		/// <summary>
		/// These settings are set only by Init, so Init must complete before SendSpool.
		/// </summary>
		public string HostName { get; private set; } //NOTE: updated in INIT
		public int? Port { get; private set; } //NOTE: updated in INIT
		public TimeSpan ConnectTimeout { get; }
		public TimeSpan? GlobalTimeout { get; }
		public int? BufferSize { get; private set; } //NOTE: updated in INIT
		public int? BufferTempoMs { get; private set; } //NOTE: updated in INIT

		#endregion

		/// <summary>
		/// Holds a SenderStatus as an int so that Interlocked.Exchange can update it; Status casts
		/// it back.
		/// </summary>
		private int m_status;

		public override SenderStatus Status => (SenderStatus) m_status;

		public RawSender(TimeSpan connectTimeout, int? globalTimeoutMs)
		{
			this.ConnectTimeout = connectTimeout;
			// A null timeout leaves GlobalTimeout null, which removes the overall time limit from
			// the reply-draining wait in SendFile, the only place it is checked.
			this.GlobalTimeout = globalTimeoutMs == null ? new TimeSpan?() : TimeSpan.FromMilliseconds(globalTimeoutMs.Value);
		}

		public override Task Init(SpoolingQueueConfig config, CancellationToken ct)
		{
			this.HostName = config.PrinterAddress;
			var protoConfig = config.GetConfigForProtocol<RawConfig>(this.Protocol);
			// Raw must be enabled in the queue config; otherwise Init throws before the status is
			// changed.
			if (protoConfig == null) throw new InvalidOperationException($"Cannot init {this} sender, {this.Protocol} is not enabled in config...");
			// For example, a config with no port gives 9100.
			this.Port = protoConfig.Port ?? DEFAULT_PORT;
			this.BufferSize = protoConfig.BufferSize;
			this.BufferTempoMs = protoConfig.BufferTempoMs;
			Interlocked.Exchange(ref m_status, (int) SenderStatus.Ready);
			return Task.CompletedTask;
		}

		/// <summary>Envoi d'un spool à l'imprimante</summary>
		/// <remarks>Cette méthode ne devrait jamais lever d'exception!</remarks>
		public override Task SendSpool(SpoolTicket ticket, TimeSpan sendTimeout, CancellationToken ct, Func<SpoolStatus, long, long, string, Task> reportProgress = null, bool isRetry = false)
		{
			//note: l'envoi est bloquant, donc il faut faire un Task.Run pour qu'il ne bloque pas SendSpool() !
			return Task.Factory.StartNew(() => PerformSend(ticket, sendTimeout, ct, reportProgress, isRetry), ct, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
		}

		/// <summary>Performs the actual send operation</summary>
		private async Task PerformSend(SpoolTicket ticket, TimeSpan sendTimeout, CancellationToken ct, Func<SpoolStatus, long, long, string, Task> reportProgress = null, bool isRetry = false)
		{
			Contract.NotNull(ticket, nameof(ticket));

			// global times the whole call; it stamps every log line and is compared with
			// GlobalTimeout while replies are drained.
			var global = Stopwatch.StartNew();

			// prepare the endpoint
			EndPoint target = IPAddress.TryParse(this.HostName, out var hostAddress)
				? new IPEndPoint(hostAddress, this.Port ?? DEFAULT_PORT)
                : new DnsEndPoint(this.HostName, this.Port ?? DEFAULT_PORT);

			// The 8192-byte reply buffer also sets the socket receive buffer size below.
			Slice recvBuffer = Slice.Zero(8192);
			Socket socket = null;

			var rnd = new Random();
			// The connect callback signals mre; it is reset before each attempt so that an earlier
			// signal is not taken as the new result.
			var mre = new ManualResetEventSlim();

			try
			{
				// sw is a scratch stopwatch that this method and SendFile restart to time
				// individual steps.
				var sw = Stopwatch.StartNew();

				int attempt = 0;
				bool connected = false;

				// setup the connect event args
				var saea = new SocketAsyncEventArgs();
				saea.RemoteEndPoint = target;
				saea.UserToken = mre;
				// This handler fires only when ConnectAsync completes asynchronously; it just
				// wakes the waiter, and the outcome is read afterwards from saea.SocketError.
				saea.Completed += (sender, args) =>
				{
					if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][t+{global.Elapsed}]: Connect callback {args.SocketError} called !");
					((ManualResetEventSlim) args.UserToken).Set();
				};

				var globalCnx = Stopwatch.StartNew();

				// The back-off base doubles after each failed attempt and is capped at
				// ConnectTimeout.
				TimeSpan reconnectDelay = TimeSpan.FromSeconds(2); //2sec
				TimeSpan reconnectDelayMax = this.ConnectTimeout;

				// The loop ends on a successful connect (break) or on cancellation; failed
				// attempts either retry or throw.
				while (!connected && !ct.IsCancellationRequested)
				{
					// A socket is created only when none exists, so a failed attempt reuses the
					// same socket unless the give-up path cleared it.
					if (socket == null)
					{
						// The socket is IPv4 TCP, non-blocking, with Nagle's algorithm disabled so
						// small writes go out at once.
						socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
						socket.Blocking = false;
						socket.NoDelay = true;
						socket.SendBufferSize = this.BufferSize != null ? this.BufferSize.Value : DEFAULT_BUFFER_SIZE;
						socket.ReceiveBufferSize = recvBuffer.Count;
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
					}

					mre.Reset();

					if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][t+{global.Elapsed}]: Connection attempt #{attempt} to {target} ({globalCnx.Elapsed}) ...");
					var cnxSW = Stopwatch.StartNew();
					// A false result means the connect finished synchronously and Completed will
					// not fire, so the result is read directly below.
					bool pending = socket.ConnectAsync(saea);

					if (pending)
					{
						// in pending mode, we wait for the completion
						while (!ct.IsCancellationRequested)
						{
							if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][t+{global.Elapsed}]: waiting for connect! ({sw.Elapsed})....");
							// Waits in one-second slices so a pending connect can be logged; Wait
							// throws OperationCanceledException when ct is cancelled.
							if (mre.Wait(1000, ct))
							{ // connect completed (maybe with an error..)
								if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][t+{global.Elapsed}]: stopped waiting for connect after {cnxSW.Elapsed} ({globalCnx.Elapsed})");
								break;
							}
							// still connecting...
							if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][t+{global.Elapsed}]: connect still pending after {cnxSW.Elapsed} ({globalCnx.Elapsed})");
							// A connect pending for more than 10 seconds is cancelled and the
							// socket is dropped, so the next attempt builds a fresh one.
							if (cnxSW.Elapsed.TotalSeconds > 10)
							{
								//GIVE UP
								if (Sioux.IsInfo) Sioux.Info($"Spool[{ticket.Id}][t+{global.Elapsed}]: GIVE UP after {cnxSW.Elapsed} ({globalCnx.Elapsed}) #####");
								Socket.CancelConnectAsync(saea);
								socket = null;
							}
						}
					}
					else
					{
						if (Sioux.IsInfo) Sioux.Info($"Spool[{ticket.Id}][t+{global.Elapsed}]: ConnectAsync() completed inline?");
					}
					cnxSW.Stop();

					// Only Success counts as connected; any other error falls through to the retry
					// accounting.
					if (saea.SocketError == System.Net.Sockets.SocketError.Success)
					{
						if (socket == null || !socket.Connected) throw new InvalidOperationException("Socket is not in expected state while connecting");
						if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][t+{global.Elapsed}]: Connected successfully after {cnxSW.Elapsed}!");
						connected = true;
						break;
					}

					if (Sioux.IsInfo) Sioux.Info($"Spool[{ticket.Id}][t+{global.Elapsed}]: Connection failed after {cnxSW.Elapsed}: {saea.SocketError}");
					attempt++;
					// At most 5 attempts are made, and no new attempt starts once 120 seconds of
					// connecting have passed; either limit throws.
					if (attempt >= 5 || globalCnx.Elapsed.TotalSeconds > 120)
					{ // game over!
						if (Sioux.IsWarning) Sioux.Warning($"Spool[{ticket.Id}][t+{global.Elapsed}]: GIVE UP connect after {attempt} attempts ({sw.Elapsed})");
						throw new InvalidOperationException($"Spool[{ticket.Id}][t+{global.Elapsed}]: GIVE UP connect after {attempt} attempts ({sw.Elapsed})");
					}

					if (Sioux.IsProfile) Sioux.Profile($"Spool[{ticket.Id}][t+{global.Elapsed}]: waiting a bit before retrying...");
					// The delay is random, between 1x and 2x the base: the first retry waits 2–4 s
					// and the second 4–8 s. For example, with ConnectTimeout at 5 s the base goes
					// 2, 4, then 5 and stays at 5.
					await Task.Delay(TimeSpan.FromMilliseconds((rnd.NextDouble() + 1) * reconnectDelay.TotalMilliseconds), ct);
					reconnectDelay += reconnectDelay;
					if (reconnectDelay > reconnectDelayMax) reconnectDelay = reconnectDelayMax;
				}

				globalCnx.Stop();
				// If cancellation ended the loop before connecting, this check throws
				// InvalidOperationException before the cancellation check below is reached.
				if (!connected || socket == null || !socket.Connected) throw new InvalidOperationException("Socket is not in expected state after connection attempt!");
				ct.ThrowIfCancellationRequested();

				if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][t+{global.Elapsed}]: Connected to {socket.RemoteEndPoint} in {globalCnx.Elapsed.TotalMilliseconds:N3} ms");

				using (var spool = ticket.GetReadStream())
				{
					// sendTimeout is passed as drainTimeout, which bounds how long SendFile waits
					// in silence for the printer after the spool is sent; an unset BufferSize
					// gives 256 KiB chunks.
					var (sent, received) = await SendFile(ticket.Id, global, sw, recvBuffer, spool, socket, this.BufferSize ?? DEFAULT_BUFFER_SIZE, this.BufferTempoMs, ct, reportProgress, isRetry, sendTimeout);

					if (Sioux.IsProfile) Sioux.Profile($"Spool[{ticket.Id}][{global.Elapsed}|{sent,15:N0}|{received,10:N0}]: Shutdown RECEIVE");
					sw.Restart();
					// SendFile has already shut down the send side, so this closes both
					// directions; Close(0) then closes without lingering.
					socket.Shutdown(SocketShutdown.Receive);
					sw.Stop();
					if (Sioux.IsProfile) Sioux.Profile($"Spool[{ticket.Id}][{global.Elapsed}|{sent,15:N0}|{received,10:N0}]: Shutdown RECEIVE completed in {sw.Elapsed}?");
					if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][{global.Elapsed}|{sent,15:N0}|{received,10:N0}]: Close(5)");
					socket.Close(0);
					if (Sioux.IsDebug) Sioux.Debug($"Spool[{ticket.Id}][{global.Elapsed}|{sent,15:N0}|{received,10:N0}]: It's dead, Jim!");
					global.Stop();
					if (Sioux.IsInfo) Sioux.Info($"Spool[{ticket.Id}][{global.Elapsed}|{sent,15:N0}|{received,10:N0}]: DONE! in {global.Elapsed.TotalSeconds:N1} sec");
				}
			}
			finally
			{
				// Runs on success, failure and cancellation alike.
				mre.Dispose();
				// jet my socket away!
				if (socket != null)
				{
					if (Sioux.IsDebug) Sioux.Debug($"S[{global.Elapsed}]: Disposing socket...");
					socket.Dispose();
				}
			}
		}

		/// <summary>
		/// Streams the spool in chunks of up to bufferSize bytes, reading printer replies in the
		/// same loop. The loop ends at end of stream, on cancellation, or when the printer
		/// disconnects. The send side is then half-closed and replies are drained until the printer
		/// closes or stays silent for drainTimeout. Returns the total bytes sent and received.
		/// </summary>
		public async Task<(long Sent, long Reveived)> SendFile(string spoolId, Stopwatch global, Stopwatch sw, Slice recvBuffer, Stream spool, Socket socket, int bufferSize, int? bufferTempoMs, CancellationToken ct, Func<SpoolStatus, long, long, string, Task> reportProgress, bool isRetry = false, TimeSpan? drainTimeout = null)
		{
			// remaining counts the bytes of the current chunk still to send; 0 forces a new read
			// from the spool.
			int remaining = 0;

			if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][t+{global.Elapsed}]: Sending {remaining:N0} in {BufferSize ?? DEFAULT_BUFFER_SIZE:N0} bytes chunks with {BufferSize ?? DEFAULT_BUFFER_SIZE:N0} send buffersize!");

			bool receivedShutdownFromRemote = false;
			// cursor is the offset of the next unsent byte within buffer, not a position in the
			// spool.
			int cursor = 0;
			long received = 0;
			long sent = 0;

			var buffer = new byte[bufferSize];
			var inputs = new System.Collections.Generic.List<Socket>(1);
			var outputs = new System.Collections.Generic.List<Socket>(1);
			// Each pass waits up to one second for the socket to become readable or writable. It
			// then reads any reply and sends as much of the pending chunk as the socket accepts.
			while (!ct.IsCancellationRequested)
			{
				if (remaining == 0)
				{
					// A zero-byte read is the end of the spool and ends the loop; a new chunk is
					// read only once the previous one has been fully sent.
					remaining = spool.Read(buffer, 0, buffer.Length);
					if (remaining == 0) break;
					cursor = 0;
				}

				inputs.Clear();
				// Once the printer has finished sending, the socket is no longer watched for
				// reads, so Select does not keep reporting it as readable.
				if (!receivedShutdownFromRemote) inputs.Add(socket);
				outputs.Clear();
				outputs.Add(socket);

				if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: Selecting ({inputs.Count},{outputs.Count}) at {cursor,15:N0} bytes sent");
				sw.Restart();

				try
				{
					// Select removes sockets that are not ready from the lists, so the counts
					// below show which directions are ready; the timeout is in microseconds, so
					// 1,000,000 is one second.
					Socket.Select(inputs, outputs, null, 1000000);
				}
				catch (SocketException x)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: error Select()ing: {x.SocketErrorCode}");
					throw;
				}
				catch (Exception x)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: error Select()ing: {x}");
					throw;
				}

				sw.Stop();
				if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: Selected ({inputs.Count},{outputs.Count}) in {sw.Elapsed} ms");
				ct.ThrowIfCancellationRequested();

				// Both lists empty means the one-second timeout passed with nothing ready; the
				// loop simply tries again.
				if (inputs.Count + outputs.Count == 0)
				{
					if (Sioux.IsInfo) Sioux.Info($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: no activity!");
				}
				else
				{

					if (inputs.Count > 0)
					{
						int n;
						SocketError se;
						try
						{
							if (Sioux.IsProfile) Sioux.Profile($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: reading {socket.Available:N0} from client #########################");
							sw.Restart();
							n = socket.Receive(recvBuffer.Array, recvBuffer.Offset, recvBuffer.Count, SocketFlags.None, out se);
							sw.Stop();
							received += n;
							if (Sioux.IsProfile) Sioux.Profile($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: read {n:N0}, {se} (in {sw.Elapsed})");
						}
						catch (SocketException x)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: error reading from client: {x.SocketErrorCode}");
							throw;
						}
						catch (Exception x)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: error reading from client: {x}");
							throw;
						}
						// Zero bytes means the printer closed its sending side; the loop stops
						// only if the socket also reports disconnected, otherwise sending
						// continues.
						if (n <= 0)
						{
							if (Sioux.IsProfile) Sioux.Profile($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: client has no more things to say (in {sw.Elapsed}) ??? #########################");
							receivedShutdownFromRemote = true;
							if (!socket.Connected)
							{
								if (Sioux.IsWarning) Sioux.Warning($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: client has left us hanging (in {sw.Elapsed}!");
								break;
							}
						}
						else
						{
							// Only the n bytes just read are passed on.
							var buf = recvBuffer.Substring(0, n);
							NotifyBackChannel(buf.Span);
							if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: {se} read {n:N0} bytes in {sw.Elapsed} from target: <{System.Text.Encoding.Default.GetString(buf.GetBytes())}>");
						}
					}

					if (outputs.Count > 0)
					{
						int n;
						if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: Sending {remaining:N0} at {cursor,15:N0}...");
						try
						{
							sw.Restart();
							// A non-blocking send may accept fewer bytes than asked for, so cursor
							// and remaining advance by the amount accepted. For example, remaining
							// 262144 and n 65536 give cursor 65536 and remaining 196608, and the
							// rest goes on later passes.
							n = socket.Send(buffer, cursor, remaining, SocketFlags.None);
							sw.Stop();
							sent += n;
						}
						catch (SocketException x)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: error sending {remaining:N0} to client after {sw.Elapsed}: {x.SocketErrorCode}");
							throw;
						}
						catch (Exception x)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Spool[{spoolId}][t+{global.Elapsed}|{cursor,15:N0}|{received,10:N0}|{socket.Connected}]: error sending {remaining:N0} to client after {sw.Elapsed}: {x}");
							throw;
						}

						if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][t+{global.Elapsed}|{cursor + n,15:N0}|{received,10:N0}|{socket.Connected}]: Sent {n:N0} out of {remaining:N0} to client in {sw.Elapsed}");
						cursor += n;
						remaining -= n;
					}

					// An optional pause after each pass throttles the send rate; it applies only
					// when the value is positive.
					if (bufferTempoMs != null && bufferTempoMs.Value > 0)
					{
						await Task.Delay(bufferTempoMs.Value, ct);
					}
				}
			}

			if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][{global.Elapsed}|{cursor,15:N0}|{received,10:N0}]: Shutdown SEND");
			sw.Restart();
			// Half-closing lets the printer see the end of the data while its replies can still be
			// read.
			socket.Shutdown(SocketShutdown.Send);
			sw.Stop();
			if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][{global.Elapsed}|{cursor,15:N0}|{received,10:N0}]: Shutdown SEND completed in {sw.Elapsed}?");

			// Draining is skipped when the printer already ended its side during sending.
			if (!receivedShutdownFromRemote)
			{
				if (Sioux.IsDebug) Sioux.Debug("Spool[" + spoolId + "] Wait for socket close from the other side");
				sw.Restart();
				var idle = Stopwatch.StartNew();

				while (!ct.IsCancellationRequested)
				{
					if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][{global.Elapsed}|{cursor,15:N0}|{received,10:N0}]: polling {sw.Elapsed}...");
					if (this.GlobalTimeout != null && global.Elapsed > this.GlobalTimeout.Value) break;
					// A null drainTimeout compares as false and so sets no idle limit; idle
					// restarts each time bytes arrive.
					if (drainTimeout > TimeSpan.Zero && idle.Elapsed > drainTimeout.Value) break;
					// Poll reports readable with 0 bytes available once the printer closes. That,
					// cancellation, the global timeout or drainTimeout without a reply ends this wait.
					if (socket.Poll(1000000, SelectMode.SelectRead))
					{
						if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][{global.Elapsed}|{cursor,15:N0}|{received,10:N0}]: received something? {sw.Elapsed}");
						sw.Restart();
						SocketError se;
						int n = socket.Receive(recvBuffer.Array, recvBuffer.Offset, recvBuffer.Count, SocketFlags.None, out se);
						sw.Stop();
						// A zero-byte read after Poll reported the socket readable means the
						// printer closed the connection.
						if (n == 0) break;
						idle.Restart();

						received += n;
						var buf = recvBuffer.Substring(0, n);
						if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][{global.Elapsed}|{cursor,15:N0}|{received,10:N0}]: read {n:N0} bytes from target: <{System.Text.Encoding.Default.GetString(buf.GetBytes())}>");
						NotifyBackChannel(buf.Span);
					}
					else
					{
						if (Sioux.IsDebug) Sioux.Debug($"Spool[{spoolId}][{global.Elapsed}|{cursor,15:N0}|{received,10:N0}]: Still waiting ...");
					}
				}
			}
			return (sent, received);
		}

		/// <summary>
		/// Called with each chunk of printer replies, from both the send loop and the drain wait.
		/// </summary>
		public void NotifyBackChannel(ReadOnlySpan<byte> received)
		{
		}

		public override string ToString()
		{
			// For example, HostName printer1 with no port gives RAW[printer1:9100].
			return $"RAW[{this.HostName}:{this.Port ?? DEFAULT_PORT}]";
		}
	}
}
