/*
 * Runs a TCP LDAP listener built on the SocketAsyncEventArgs pattern. Start creates and pools one
 * accept args and one receive/send args per allowed connection, binds the listener and posts the
 * first accept. Each accepted socket gets a pooled read/write args carrying a DspLdapConnection as
 * UserToken, and that one args alternates between receiving and sending: ProcessReceive assembles
 * a request through the connection's MessageHandler, the connection processes it, StartSend and
 * ProcessSend write the reply in buffer-sized chunks, and then the next receive is posted. A
 * semaphore sized to MaxConnections is taken before every accept and given back when a connection
 * closes or an accept fails, which caps open clients. Received and sent packets can be hex-dumped
 * to per-address daily files.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renvolia.Web;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.IO;

namespace Renvolia.Ldap.Server
{
	public class DspLdapServer
	{
		private readonly ILdapResponder LdapResponderInternal;

		private static readonly SiouxSink Sioux = new SiouxSink("LDAP", "DspLdapServer");

		public ILdapResponder LdapResponder
		{
			get { return this.LdapResponderInternal; }
		}

		public DspLdapServer(DspLdapServerConfig config)
		{
			this._isRunning = false;

			this.LdapResponderInternal = config.LdapResponder;

			// Only the non-SSL endpoint from the config is bound here, using its address with
			// PublicPort.
			this._endpoint = new IPEndPoint(config.Endpoint.Address, config.Endpoint.PublicPort);
			// The config timeout is in seconds, so the default 10 becomes 10000 ms on the
			// listener's send and receive timeouts.
			this._timeout = new TimeSpan(0, 0, config.Timeout);
			this._receiveBufferSize = config.ReceiveBufferSize;
			this._maxConnections = config.MaxConnections;
			// Initial and maximum counts are both MaxConnections: every accept takes a slot, and
			// every closed connection or failed accept returns one.
			this._maxAcceptedConnections = new Semaphore(config.MaxConnections, config.MaxConnections);

			// Each read/write args gets ReceiveBufferSize times two bytes, room for a receive
			// window at the connection's _bufferReceiveOffset and a send window at its
			// _bufferSendOffset; with the defaults 1024 and 1000 connections the block is
			// 1024*1000*2 = 2,048,000 bytes, handed out in 2048-byte slices.
			this._bufferManager = new BufferManager((config.ReceiveBufferSize * config.MaxConnections) * _operationsToPreAlloc, config.ReceiveBufferSize * _operationsToPreAlloc);
			this._connections = new List<DspLdapConnection>();
			this._acceptEventArgsPool = new SocketAsyncEventArgsPool(config.MaxConnections);
			this._readWriteEventArgsPool = new SocketAsyncEventArgsPool(config.MaxConnections);

			CardSearchAttributeName = config.CardSearchAttributeName;
			PINSearchAttributeName = config.PINSearchAttributeName;

			// Settles DumpPacketEnable and DumpPacketPath once; dumping can be switched off here
			// if the default dump folder cannot be created.
			DumpPacketConfig(config.DumpPacketEnable, config.DumpPacketPath);
		}

		public bool DumpPacketEnable { get; private set; }
		public string DumpPacketPath { get; private set; }

		public string CardSearchAttributeName { get; }
		public string PINSearchAttributeName { get; }

		public IPEndPoint Endpoint
		{
			get { return this._endpoint; }
		}

		public bool IsRunning
		{
			get { return this._isRunning; }
		}

		/// <summary>
		/// Fills both pools with MaxConnections args each and gives every read/write args its slice
		/// of the buffer manager's block; Start calls it. Any error, including a call while already
		/// running, is logged as a warning and not rethrown, so Start carries on.
		/// </summary>
		public void Initialize()
		{
			try
			{
				if (this._isRunning)
					throw new InvalidOperationException("server already running.");

				this._bufferManager.Initialize();

				for (int i = 0; i < this._maxConnections; i++)
				{
					// pre-allocate a set of acceptEventArgs 
					SocketAsyncEventArgs acceptEventArgs = new SocketAsyncEventArgs();

					// The handler stays attached while the args lives in the pool; Stop detaches
					// it before disposing.
					acceptEventArgs.Completed += OnAcceptEventArgsCompleted;

					// add SocketAsyncEventArg to the pool
					this._acceptEventArgsPool.Push(acceptEventArgs);

					// pre-alloc 2 (receive and send) SocketAsyncEventArgs per connections
					// the identity of an operation is determined by the LastOperation property 
					// of SocketAsyncEventArgs
					SocketAsyncEventArgs readWriteEventArgs = new SocketAsyncEventArgs();
					this._bufferManager.SetBuffer(readWriteEventArgs);

					// One args serves both directions, so OnReadWriteEventArgsCompleted tells
					// receive from send by LastOperation.
					readWriteEventArgs.Completed += OnReadWriteEventArgsCompleted;

					// add SocketAsyncEventArg to the pool
					this._readWriteEventArgsPool.Push(readWriteEventArgs);
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("LdapServer::Initialize -> " + e.Message, e);
			}
		}

		public void Start()
		{
			try
			{
				if (Sioux.IsVerbose) Sioux.Verbose($"Starting LDAP Server on port {_endpoint.Port}...");
				this.Initialize();

				this._listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
				{
					ReceiveBufferSize = this._receiveBufferSize,
					ReceiveTimeout = (int)this._timeout.TotalMilliseconds,
					SendBufferSize = this._receiveBufferSize,
					SendTimeout = (int)this._timeout.TotalMilliseconds,
					Blocking = false,
					NoDelay = true
				};

				this._listenerSocket.Bind(this._endpoint);
				// Up to 100 pending connections can wait in the backlog while no accept is posted.
				this._listenerSocket.Listen(100);

				// IsRunning becomes true only after bind and listen succeeded; the catch below
				// sets it back to false on any failure.
				this._isRunning = true;
				StartAccept();

				if (Sioux.IsInfo) Sioux.Info($"LDAP Server started on port {_endpoint.Port}.");
			}
			catch (Exception e)
			{
				this._isRunning = false;
				if (Sioux.IsFatal) Sioux.Warning($"LDAP Server failed to start on end point {_endpoint}", e);
				// Only fatal errors propagate; bind or listen failures are logged and Start
				// returns with IsRunning false.
				if (e.IsFatalError()) throw;
			}
		}

		public void Stop()
		{
			if (Sioux.IsVerbose) Sioux.Verbose("Stopping LDAP Server...");
			try
			{
				// Closing existing connections
				try
				{
					// Each CloseClientConnection call removes the connection it closes from
					// _connections, so index 0 moves on to the next connection until the list is
					// empty.
					while (_connections.Count > 0)
					{
						DspLdapConnection connection = _connections[0];
						CloseClientConnection(connection.SocketEventArgs);
					}

					_connections.Clear();
				}
				catch (Exception e)
				{
					Sioux.Warning("Failed to close exisiting LDAP Server connections", e);
				}

				// Only args currently sitting in the pools are disposed here; an args held by a
				// live operation is not in its pool.
				while (this._acceptEventArgsPool.Count > 0)
				{
					SocketAsyncEventArgs socket = this._acceptEventArgsPool.Pop();
					if (socket != null)
					{
						socket.Completed -= OnAcceptEventArgsCompleted;
						socket.Dispose();
					}
				}

				while (this._readWriteEventArgsPool.Count > 0)
				{
					SocketAsyncEventArgs socket = this._readWriteEventArgsPool.Pop();
					if (socket != null)
					{
						socket.Completed -= OnReadWriteEventArgsCompleted;
						socket.Dispose();
					}
				}

				try
				{
					// Shutdown runs only on a connected socket, while Close in finally runs
					// whether or not Shutdown threw, so the listener is released either way.
					if (this._listenerSocket.Connected) this._listenerSocket.Shutdown(SocketShutdown.Both);
				}
				catch (Exception e)
				{
					Sioux.Warning("Failed to shutdown LDAP Server socket", e);
				}
				finally
				{
					this._listenerSocket.Close();
				}

				this._isRunning = false;
				if (Sioux.IsInfo) Sioux.Info("LDAP Server has been stopped");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (e.IsLikelyBug())
					{
						Sioux.Error("Failed to stop LDAP Server", e);
					}
					else
					{
						Sioux.Error("Failed to stop LDAP Server: [" + e.GetType().Name + "] " + e.Message);
					}
				}
			}
		}

		internal void OnAcceptEventArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			this.ProcessAccept(e);
		}

		internal void OnReadWriteEventArgsCompleted(object sender, SocketAsyncEventArgs socket)
		{
			// The same args alternates between receive and send for its connection, so the
			// completed operation type decides the handler.
			switch (socket.LastOperation)
			{
				case SocketAsyncOperation.Receive:
				case SocketAsyncOperation.ReceiveFrom:
				case SocketAsyncOperation.ReceiveMessageFrom:
					this.ProcessReceive(socket);
					break;
				case SocketAsyncOperation.Send:
				case SocketAsyncOperation.SendPackets:
				case SocketAsyncOperation.SendTo:
					this.ProcessSend(socket);
					break;
				default:
					throw new InvalidOperationException("Last operation was neither send nor receive.");
			}
		}

		/// <summary>
		/// Posts one accept. If Pop throws, a fresh args is built with the same handler. WaitOne
		/// blocks the calling thread while MaxConnections clients are open, so after an accept it
		/// runs on a pool thread and not on the one that serves the accepted client.
		/// </summary>
		internal void StartAccept()
		{
			try
			{
				SocketAsyncEventArgs acceptEventArgs;

				try
				{
					acceptEventArgs = this._acceptEventArgsPool.Pop();
				}
				catch
				{
					acceptEventArgs = new SocketAsyncEventArgs();
					acceptEventArgs.Completed += OnAcceptEventArgsCompleted;
				}

				// Blocks while all MaxConnections slots are taken, until CloseClientConnection or
				// a failed accept releases one.
				this._maxAcceptedConnections.WaitOne();

				// AcceptAsync returns false when it completed synchronously; no Completed event is
				// raised then, so ProcessAccept is called here directly.
				bool willRaiseEvent = this._listenerSocket.AcceptAsync(acceptEventArgs);

				if (!willRaiseEvent)
				{
					this.ProcessAccept(acceptEventArgs);
				}
			}
			catch (ObjectDisposedException)
			{
				// Reached once Stop has closed the listener; the accept loop ends quietly.
				if (Sioux.IsDebug) Sioux.Debug("LdapServer::StartAccept socked has been closed");
				return;
			}
			catch (Exception e)
			{
				// Any other error is logged and no further accept is posted from this call.
				if (Sioux.IsWarning) Sioux.Warning("Failed to accept incoming LDAP Server socket: [" + e.GetType().Name + "] " + e.Message);
			}
		}

		internal void ProcessAccept(SocketAsyncEventArgs acceptEventArgs)
		{
			try
			{
				// Verify connection has been accepted
				if (acceptEventArgs.SocketError != SocketError.Success)
				{
					// The failed accept gives back its slot before the next accept takes one.
					this._maxAcceptedConnections.Release();
					StartAccept();
					HandleAcceptError(acceptEventArgs);
                    return;
				}


				// Changed with Interlocked because accepts and closes run on different pool
				// threads.
				Interlocked.Increment(ref this._connectedSockets);
				ThreadPool.QueueUserWorkItem(_ => StartAccept()); // prepare before giving the bad guys a chance to work...

				// Setting children's ReceiveEventArgs
				SocketAsyncEventArgs receiveSendEventArgs = this._readWriteEventArgsPool.Pop();
				receiveSendEventArgs.AcceptSocket = acceptEventArgs.AcceptSocket;

				DspLdapConnection connection = new DspLdapConnection(this, receiveSendEventArgs);
				// The connection travels as UserToken so every later completion on this args can
				// reach its state.
				receiveSendEventArgs.UserToken = connection;
				this._connections.Add(connection);

				if (Sioux.IsVerbose) Sioux.Verbose($"New connection accepted. Id #{connection.SerialId}. {this._connectedSockets} connections to the server.");

				// AcceptEventArg object can be freed up for the next connection
				acceptEventArgs.AcceptSocket = null;
				this._acceptEventArgsPool.Push(acceptEventArgs);

				// Starting Receive loop
				StartReceive(receiveSendEventArgs);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (e.IsLikelyBug())
					{
						Sioux.Error($"Failed to process incoming LDAP Server connection from {acceptEventArgs.RemoteEndPoint}", e);
					}
					else
					{
						Sioux.Error($"Failed to process incoming LDAP Server connection from {acceptEventArgs.RemoteEndPoint}: [{e.GetType().Name}] {e.Message}");
					}
				}
			}
		}

		/// <summary>
		/// Closes the socket of a failed accept and returns the args to the accept pool; errors
		/// here are only logged.
		/// </summary>
		private void HandleAcceptError(SocketAsyncEventArgs acceptEventArgs)
		{
			try
			{
				acceptEventArgs.AcceptSocket.Close();
				acceptEventArgs.AcceptSocket = null;
				this._acceptEventArgsPool.Push(acceptEventArgs);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning($"LdapServer::HandleAcceptError failed for {acceptEventArgs.RemoteEndPoint}", e);
			}
		}

		/// <summary>
		/// Points the shared buffer at this connection's receive window, ReceiveBufferSize bytes
		/// from _bufferReceiveOffset, before every receive, because StartSend moves it to the send
		/// window.
		/// </summary>
		internal void StartReceive(SocketAsyncEventArgs rwEventArgs)
		{
			try
			{
				DspLdapConnection connection = (DspLdapConnection)rwEventArgs.UserToken;

				// This is the position that will be filled by the next receive operation.
				rwEventArgs.SetBuffer(connection._bufferReceiveOffset, this._receiveBufferSize);

				// A synchronous completion returns false and raises no event, so ProcessReceive
				// runs inline on this thread.
				bool willRaiseEvent = rwEventArgs.AcceptSocket.ReceiveAsync(rwEventArgs);
				if (!willRaiseEvent)
				{
					this.ProcessReceive(rwEventArgs);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (e.IsLikelyBug())
					{
						Sioux.Error($"LdapServer::{nameof(this.ProcessReceive)} failed for {rwEventArgs.RemoteEndPoint}", e);
					}
					else
					{
						Sioux.Warning($"LdapServer::{nameof(this.ProcessReceive)} failed for {rwEventArgs.RemoteEndPoint}: [{e.GetType().Name}] {e.Message}");
					}
				}
			}
		}

		/// <summary>
		/// Handles one receive completion: zero bytes or a socket error closes the connection;
		/// otherwise the bytes go to the MessageHandler, first for the header and then the body,
		/// and receives are posted again until a full message is assembled, processed and answered.
		/// </summary>
		private void ProcessReceive(SocketAsyncEventArgs rwEventArgs)
		{
			try
			{
				DspLdapConnection connection = (DspLdapConnection)rwEventArgs.UserToken;

				// Check if the remote host closed the connection
				if (rwEventArgs.BytesTransferred > 0 && rwEventArgs.SocketError == SocketError.Success)
				{
					// offset starts as the byte count just received; HandleHeader returns the
					// value handed on to HandleBody, and a zero from it posts another receive
					// without calling HandleBody.
					int offset = rwEventArgs.BytesTransferred;
					if (connection.MessageHandler.HeaderBytesDone < connection.MessageHandler.HeaderLength)
					{
						offset = connection.MessageHandler.HandleHeader(rwEventArgs, offset);
						if (offset == 0)
						{
							this.StartReceive(rwEventArgs);
							return;
						}
					}

					bool receivedOk = connection.MessageHandler.HandleBody(rwEventArgs, offset);
					if (receivedOk)
					{
						// GetMessage yields the assembled request, which is dumped and then parsed
						// by TryExtractLdapMessages; false from that parse closes the connection.
						connection.ReceiveBuffer = connection.MessageHandler.GetMessage();
						if (DumpPacketEnable)
							DumpPacketReceivedIfNecessary(connection, connection.ReceiveBuffer);

						if (connection.TryExtractLdapMessages(true))
						{
							// After Success the handler is reset for the next request, then the
							// reply is sent (its send may post the next receive at once). The error
							// states are answered with the result of the request's operation, then
							// throw with the raw request bytes attached, and the catch below only
							// logs them.
							DspLdapRequest.RequestState state = connection.ProcessPendingRequest();
							switch (state)
							{
								case DspLdapRequest.RequestState.Success:
									connection.MessageHandler.Reset();
									this.StartSend(rwEventArgs);
									break;
								case DspLdapRequest.RequestState.UnbindRequested:
									if (Sioux.IsInfo) Sioux.Info($"Unbind request received, closing LDAP connection for {(connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}.");
									this.CloseClientConnection(rwEventArgs);
									break;
								case DspLdapRequest.RequestState.InvalidRequest:
									this.SendError(rwEventArgs, connection, state);
									throw new InvalidLdapRequestException($"Invalid incoming LDAP request from {(connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}", connection.ProcessingRequest.Data);
								case DspLdapRequest.RequestState.NotSupported:
									this.SendError(rwEventArgs, connection, state);
									throw new NotSupportedLdapRequestException($"LDAP request not supported, deviceIP={(connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}", connection.ProcessingRequest.Data);
								case DspLdapRequest.RequestState.Failed:
									this.SendError(rwEventArgs, connection, state);
									throw new LdapRequestOperationException($"Could not process the LDAP request from {(connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}", connection.ProcessingRequest.Data);
								case DspLdapRequest.RequestState.None:
								default:
									connection.MessageHandler.Reset();
									break;
							}
						}
						else
						{
							if (Sioux.IsInfo) Sioux.Info($"Closing LDAP connection for {(connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}");
							this.CloseClientConnection(rwEventArgs);
						}
					}
					else
					{
						// The message is still incomplete: the body continues at the start of the
						// receive window next time, and this operation's header byte count is
						// cleared before the next receive is posted.
						connection.MessageHandler.BodyOffset = rwEventArgs.Offset;
						connection.MessageHandler.HeaderBytesDoneThisOp = 0;
						this.StartReceive(rwEventArgs);
					}
				}
				else
				{
					if (Sioux.IsInfo) Sioux.Info($"Closing LDAP connection for {(connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}, socket status={rwEventArgs.SocketError.ToString()}");
					this.CloseClientConnection(rwEventArgs);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (e.IsLikelyBug())
					{
						Sioux.Error($"ProcessReceive failed for {rwEventArgs.RemoteEndPoint}", e);
					}
					else
					{
						Sioux.Warning($"ProcessReceive failed for {rwEventArgs.RemoteEndPoint}: [{e.GetType().Name}] {e.Message}");
					}
				}
				// a request longer than the handler accepts is not read: its connection is closed, so that its slot is freed
				if (e is OverflowException) this.CloseClientConnection(rwEventArgs);
			}
		}

		/// <summary>
		/// Answers a request that failed with the result of its operation, whose code says why, and
		/// reads on. A request whose operation has no result (an abandon) gets no answer.
		/// </summary>
		private void SendError(SocketAsyncEventArgs rwEventArgs, DspLdapConnection connection, DspLdapRequest.RequestState state)
		{
			connection.MessageHandler.Reset();
			if (connection.ProcessingRequest.ProcessError(state) == DspLdapRequest.RequestState.Success)
				this.StartSend(rwEventArgs);
			else
				this.StartReceive(rwEventArgs);
		}

		/// <summary>
		/// Copies the next chunk of the pending reply into the send window and sends it; no chunk
		/// exceeds ReceiveBufferSize. A 2500-byte reply with the default 1024 goes out as 1024,
		/// 1024 and 452 bytes, with ProcessSend moving Offset and RemainingBytesCount between
		/// chunks.
		/// </summary>
		internal void StartSend(SocketAsyncEventArgs rwEventArgs)
		{
			try
			{
				DspLdapConnection connection = (DspLdapConnection)rwEventArgs.UserToken;
				if (DumpPacketEnable)
					DumpPacketSentIfNecessary(connection, connection.SendDataHolder.Data);

				// A remainder that fits goes out in one send sized to it; a larger one fills the
				// whole window.
				if (connection.SendDataHolder.RemainingBytesCount <= this._receiveBufferSize)
				{
					rwEventArgs.SetBuffer(connection._bufferSendOffset, connection.SendDataHolder.RemainingBytesCount);
					Buffer.BlockCopy(connection.SendDataHolder.Data, connection.SendDataHolder.Offset, rwEventArgs.Buffer, rwEventArgs.Offset, connection.SendDataHolder.RemainingBytesCount);
				}
				else
				{
					rwEventArgs.SetBuffer(connection._bufferSendOffset, this._receiveBufferSize);
					Buffer.BlockCopy(connection.SendDataHolder.Data, connection.SendDataHolder.Offset, rwEventArgs.Buffer, rwEventArgs.Offset, this._receiveBufferSize);
				}

				// On synchronous completion no event is raised, so ProcessSend runs inline.
				bool willRaiseEvent = rwEventArgs.AcceptSocket.SendAsync(rwEventArgs);
				if (!willRaiseEvent)
				{
					this.ProcessSend(rwEventArgs);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (e.IsLikelyBug())
					{
						Sioux.Error($"{nameof(this.StartSend)} failed for {rwEventArgs.RemoteEndPoint}", e);
					}
					else
					{
						Sioux.Warning($"{nameof(this.StartSend)} failed for {rwEventArgs.RemoteEndPoint}: [{e.GetType().Name}] {e.Message}");
					}
				}
			}
		}

		/// <summary>
		/// After a send, subtracts what went out: a zero remainder posts the receive for the next
		/// request, otherwise Offset advances by the bytes sent and StartSend copies the next
		/// chunk. A send that moved fewer bytes than asked is handled the same way, since only
		/// BytesTransferred moves the counters.
		/// </summary>
		private void ProcessSend(SocketAsyncEventArgs rwEventArgs)
		{
			try
			{
				DspLdapConnection connection = (DspLdapConnection)rwEventArgs.UserToken;
				if (rwEventArgs.SocketError == SocketError.Success)
				{
					connection.SendDataHolder.RemainingBytesCount -= rwEventArgs.BytesTransferred;
					if (connection.SendDataHolder.RemainingBytesCount == 0)
					{
						this.StartReceive(rwEventArgs);
					}
					else
					{
						connection.SendDataHolder.Offset += rwEventArgs.BytesTransferred;
						this.StartSend(rwEventArgs);
					}
				}
				else
				{
					// A socket error drops the rest of the reply and closes the connection.
					if (Sioux.IsWarning) Sioux.Warning($"Error responding to {(connection.Socket.RemoteEndPoint as IPEndPoint)?.Address}, socket error {rwEventArgs.SocketError.ToString()}, closing connection.");
					connection.SendDataHolder.Reset();
					this.CloseClientConnection(rwEventArgs);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (e.IsLikelyBug())
					{
						Sioux.Error($"{nameof(this.ProcessSend)} failed for {rwEventArgs.RemoteEndPoint}", e);
					}
					else
					{
						Sioux.Warning($"{nameof(this.ProcessSend)} failed for {rwEventArgs.RemoteEndPoint}: [{e.GetType().Name}] {e.Message}");
					}
				}
			}
		}

		/// <summary>
		/// Tears one client down: shutdown with errors only logged, removal from _connections,
		/// close, clearing UserToken so the pooled args holds no old connection, return to the
		/// pool, then the counter and the semaphore slot, which can wake a StartAccept blocked in
		/// WaitOne.
		/// </summary>
		internal void CloseClientConnection(SocketAsyncEventArgs socket)
		{
			try
			{
				DspLdapConnection connection = (DspLdapConnection)socket.UserToken;
				try
				{
					socket.AcceptSocket.Shutdown(SocketShutdown.Both);
				}
				catch (Exception e)
				{
					if (Sioux.IsWarning) Sioux.Warning("CloseClientConnection failed to shutdown client socket: [" + e.GetType().Name + "] " + e.Message);
				}

				_connections.Remove(connection);

				socket.AcceptSocket.Close();
				socket.UserToken = null;

				// push SocketAsyncEventArgs back to pool
				this._readWriteEventArgsPool.Push(socket);
				Interlocked.Decrement(ref this._connectedSockets);
				this._maxAcceptedConnections.Release();

				if (Sioux.IsVerbose) Sioux.Verbose($"Closing connexion #{connection.SerialId}. {this._connectedSockets} connections to the server.");
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("CloseClientConnection failed to remove connection from pool: [" + e.GetType().Name + "] " + e.Message);
			}
		}

		/// <summary>
		/// Turns the configured path into a format string used by DspLdapServer's dump methods.
		/// With no path, dumps go to an LDAP folder beside the trace file, and if that folder
		/// cannot be created dumping is switched off.
		/// </summary>
		private void DumpPacketConfig(bool enable, string path)
		{
			DumpPacketEnable = enable;
			DumpPacketPath = String.Empty;
			if (DumpPacketEnable)
			{
				DumpPacketPath = path;
				if (String.IsNullOrEmpty(DumpPacketPath))
				{
					DumpPacketPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SiouxTrace.Instance.Path), "LDAP");
					if (!System.IO.Directory.Exists(DumpPacketPath))
					{
						try
						{
							System.IO.Directory.CreateDirectory(DumpPacketPath);
						}
						catch (Exception ex)
						{
							if (Sioux.IsError) Sioux.Error("Exception thrown during creation of directory for ldap packet dump (directory: " + DumpPacketPath + ")", ex);
							DumpPacketEnable = false;
							DumpPacketPath = String.Empty;
						}
					}
				}
				// {0} takes the remote address and {1} today's date as yyyyMMdd, giving one log
				// file per day inside a folder per address.
				DumpPacketPath += "/{0}/{1:yyyyMMdd}.log";
			}
		}

		private void DumpPacketReceivedIfNecessary(DspLdapConnection connection, byte[] data)
		{
			if (!DumpPacketEnable)
				return;

			IPAddress ipaddress = (connection.Socket.RemoteEndPoint as IPEndPoint)?.Address;
			if (DumpPacketCreateDirectoryIfNecessary(ipaddress, out string filename))
			{
				// Append with WriteThrough adds one line per packet and writes it straight to
				// disk; FileShare.Write lets other writers open the same file.
				using (var fs = new System.IO.FileStream(filename, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Write, 4096, System.IO.FileOptions.WriteThrough))
				using (var sw = new System.IO.StreamWriter(fs, System.Text.Encoding.UTF8))
				{
					// Each line holds the time with five fractional digits, the connection serial
					// padded to four digits and the bytes hex-encoded.
					sw.WriteLine("{0:HH:mm:ss.fffff}: Connection #{1:0000} - Received - [{2}]", DateTime.Now, connection.SerialId, data.HexEncode());
				}
			}
		}

		private void DumpPacketSentIfNecessary(DspLdapConnection connection, byte[] data)
		{
			if (!DumpPacketEnable)
				return;

			IPAddress ipaddress = (connection.Socket.RemoteEndPoint as IPEndPoint)?.Address;
			if (DumpPacketCreateDirectoryIfNecessary(ipaddress, out string filename))
			{
				using (var fs = new System.IO.FileStream(filename, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Write, 4096, System.IO.FileOptions.WriteThrough))
				using (var sw = new System.IO.StreamWriter(fs, System.Text.Encoding.UTF8))
				{
					sw.WriteLine("{0:HH:mm:ss.fffff}: Connection #{1:0000} -   Sent   - [{2}]", DateTime.Now, connection.SerialId, data.HexEncode());
				}
			}
		}

		/// <summary>
		/// Builds the dump file name for an address and makes sure its folder exists; false means
		/// the folder could not be created, and the caller then writes nothing.
		/// </summary>
		private bool DumpPacketCreateDirectoryIfNecessary(IPAddress remoteAddress, out string filename)
		{
			// Colons are not allowed in Windows file names, so an IPv6 address such as fe80::1
			// becomes fe80..1; a missing address becomes "unknown".
			string ipFixed = (remoteAddress?.ToString().Replace(':', '.')) ?? "unknown";
			filename = String.Format(DumpPacketPath, ipFixed, DateTime.Today);
			string directory = System.IO.Path.GetDirectoryName(filename);
			if (!System.IO.Directory.Exists(directory))
			{
				try
				{
					System.IO.Directory.CreateDirectory(directory);
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning) Sioux.Warning("Exception thrown during creation of directory for ldap packet dump of ip " + ipFixed + " (directory: " + directory + ")", ex);
					return false;
				}
			}
			return true;
		}

		#region Private fields

		private int _receiveBufferSize;
		private int _maxConnections;
		/// <summary>
		/// Open client count, changed only through Interlocked.
		/// </summary>
		private int _connectedSockets;
		private Semaphore _maxAcceptedConnections;

		private SocketAsyncEventArgsPool _acceptEventArgsPool;
		private SocketAsyncEventArgsPool _readWriteEventArgsPool;
		private BufferManager _bufferManager;
		/// <summary>
		/// Multiplier for each read/write args' buffer slice: one receive window plus one send
		/// window.
		/// </summary>
		private static int _operationsToPreAlloc = 2;

		private IPEndPoint _endpoint;
		private Socket _listenerSocket;
		private bool _isRunning;
		private TimeSpan _timeout;

		private List<DspLdapConnection> _connections;

		#endregion
	}
}
