namespace Renvolia.WES.Elatec.Server
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Text;
	using System.Threading;
	using Renvolia.Diagnostics;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Threading.Tasks;

	/// <summary>
	/// Listens on a given port for messages sent by ELATEC Readers
	/// </summary>
	public class DspTcpConvListener
	{
		#region Private Fields...

		private Int32 _receiveBufferSize;
		private Int32 _maxConnections;
		private Int32 _connectedSockets;

		private Semaphore _maxAcceptedConnections;

		private SocketAsyncEventArgsPool _acceptEventArgsPool;
		private SocketAsyncEventArgsPool _readEventArgsPool;

		private Boolean _isInitialized;
		private Boolean _isRunning;

		private Socket _listenerSocket;
		private IPEndPoint _endpoint;

		private TimeSpan _timeout;

		private List<DspTcpConvUserTokenInfo> _connections;

		private readonly IElatecResponder _responder;

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "DspTcpConvListener");
		#endregion

		#region Constructor, Initialize...

		public DspTcpConvListener(DspTcpConvListenerConfig config)
		{
			_isInitialized = false;
			_isRunning = false;

			_responder = config.TcpConvResponder; //The Responder will gather the reader responses and handle the operations

			_endpoint = new IPEndPoint(config.Endpoint.Address, config.Endpoint.PublicPort);

			_timeout = new TimeSpan(0, 0, config.Timeout);

			_receiveBufferSize = config.ReceiveBufferSize;
			_maxConnections = config.MaxConnections;

			_maxAcceptedConnections = new Semaphore(config.MaxConnections, config.MaxConnections);
			_connections = new List<DspTcpConvUserTokenInfo>();

			_acceptEventArgsPool = new SocketAsyncEventArgsPool(config.MaxConnections);
			_readEventArgsPool = new SocketAsyncEventArgsPool(config.MaxConnections);
		}

		public IPEndPoint Endpoint
		{
			get
			{
				return _endpoint;
			}
		}

		public Boolean IsRunning
		{
			get
			{
				return _isRunning;
			}
		}

		public IElatecResponder Responder
		{
			get
			{
				return _responder;
			}
		}

		public void Initialize()
		{
			try
			{
				if (_isInitialized)
					throw new InvalidOperationException("Server already initialized.");
		
				if (_isRunning)
					throw new InvalidOperationException("Server already running.");

				IncreaseAcceptPoolCapacity(_maxConnections);
				IncreaseReadPoolCapacity(_maxConnections);

				_isInitialized = true;
			}
			catch (Exception x)
			{
				_isInitialized = false;

				if (x.IsFatalError()) throw;

				if (x.IsLikelyBug()) { Sioux.Error("Failed to initialize TcpConv Server", x); }
				else { Sioux.Error("Failed to initialize TcpConv Server: [" + x.GetType().Name + "] " + x.Message); }
			}
		}

		#endregion

		#region Public Methods...

		/// <summary>
		/// Starts the server by setting up a listener socket and starting to accept incoming connections.
		/// </summary>
		public void Start()
		{
			try
			{
				if (Sioux.IsVerbose) Sioux.Verbose($"Starting TcpConv Server on port {_endpoint.Port}...");

				if (!_isInitialized)
				{
					Initialize();
				}

				_listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
				{
					ReceiveBufferSize = _receiveBufferSize,
					ReceiveTimeout = (int)_timeout.TotalMilliseconds,
					Blocking = false,
					NoDelay = true,
					LingerState = new LingerOption(enable: false, seconds: (int)_timeout.TotalSeconds),
				};
				_listenerSocket.Bind(_endpoint);
				_listenerSocket.Listen(100);

				_isRunning = true;

				StartAccept(_listenerSocket);

				if (Sioux.IsInfo) Sioux.Info($"TcpConv Server started on port {_endpoint.Port}.");
			}
			catch (Exception x)
			{
				_isRunning = false;

				Sioux.Fatal($"Failed to start TcpConv Server on port {_endpoint.Port}", x);

				if (x.IsFatalError()) throw;
			}
		}

		/// <summary>
		/// Stops the listener and closes all connected sockets
		/// </summary>
		public void Stop()
		{
			if (Sioux.IsVerbose) Sioux.Verbose("Stopping TcpConv Server...");

			try
			{
				//Just to be sure, remove all connections
				try
				{
					lock (this)
					{
						while (_connections.Count > 0)
						{
							var tokenInfo = _connections[0];
							if (!CloseClientConnection(tokenInfo.SocketEventArgs))
							{
								_connections.Remove(tokenInfo);
							}
						}
					}

					_connections.Clear();
				}
				catch (Exception x)
				{
					Sioux.Warning("Failed to close exisiting TcpConv connections", x);
				}

				//Close all Async-Objects in the two pools
				while (_acceptEventArgsPool.Count > 0)
				{
					SocketAsyncEventArgs acceptEventArgs = _acceptEventArgsPool.Pop();
					if (acceptEventArgs != null)
					{
						acceptEventArgs.Completed -= OnAcceptEventArgsCompleted;
						acceptEventArgs.Dispose();
					}
				}

				while (_readEventArgsPool.Count > 0)
				{
					SocketAsyncEventArgs readEventArgs = _readEventArgsPool.Pop();
					if (readEventArgs != null)
					{
						readEventArgs.Completed -= OnReadEventArgsCompleted;
						readEventArgs.Dispose();
					}
				}

				//Shutdown the listener-socket
				try
				{
					if (_listenerSocket.Connected)
					{
						_listenerSocket.Shutdown(SocketShutdown.Both);
					}
				}
				catch (Exception x)
				{
					Sioux.Warning("Failed to shutdown TcpConv Server socket", x);
				}
				finally
				{
					lock (_listenerSocket) _listenerSocket.Close();
				}

				_isRunning = false;
				_isInitialized = false;

				if (Sioux.IsInfo) Sioux.Info("TcpConv Server has been stopped");
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (Sioux.IsWarning)
					{
						if (x.IsLikelyBug()) { Sioux.Error("Failed to stop TcpConv Server", x); }
						else { Sioux.Error("Failed to stop TcpConv Server: [" + x.GetType().Name + "] " + x.Message); }
					}
				}
			}
		}

		#endregion

		#region Pool Methodes...

		private void IncreaseAcceptPoolCapacity(int count)
		{
			for (int i = 0; i < count; i++)
			{
				var acceptEventArgs = new SocketAsyncEventArgs();
				acceptEventArgs.Completed += OnAcceptEventArgsCompleted;
				lock (_acceptEventArgsPool)
				{
					_acceptEventArgsPool.Push(acceptEventArgs);
				}
			}

		}

		private void IncreaseReadPoolCapacity(int count)
		{
			for (int i = 0; i < count; i++)
			{
				var readEventArgs = new SocketAsyncEventArgs();
				readEventArgs.Completed += OnReadEventArgsCompleted;
				lock (_readEventArgsPool)
				{
					_readEventArgsPool.Push(readEventArgs);
				}
			}
		}

		#endregion

		#region Event-Methodes...

		internal void OnAcceptEventArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			ProcessAccept(e);
		}

		internal void OnReadEventArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			SocketAsyncOperation lastOperation = e.LastOperation;

			switch (lastOperation)
			{
				case SocketAsyncOperation.Receive:
				case SocketAsyncOperation.ReceiveFrom:
				case SocketAsyncOperation.ReceiveMessageFrom:
					ProcessReceive(e);
					break;
				default:
					throw new InvalidOperationException("Last operation was not a receive operation.");
			}
		}

		#endregion

		#region Accept-Register-Close-Methodes...

		/// <summary>
		/// Accepts on the given listener, the one of the Start that began this chain, so that an accept left over from before a restart ends on its closed socket and takes no permit of the new one
		/// </summary>
		internal void StartAccept(Socket listenerSocket)
		{
			try
			{
				SocketAsyncEventArgs acceptEventArgs;
				try
				{
					acceptEventArgs = _acceptEventArgsPool.Pop();
				}
				catch
				{
					//If an exception occurs, there are no free buffers left. Create a new event.
					acceptEventArgs = new SocketAsyncEventArgs();
					acceptEventArgs.Completed += OnAcceptEventArgsCompleted;
				}

				acceptEventArgs.UserToken = listenerSocket;
				_maxAcceptedConnections.WaitOne();
				bool willRaiseEvent;
				lock (listenerSocket) willRaiseEvent = listenerSocket.AcceptAsync(acceptEventArgs); // not while Stop closes it, else the accept may never complete and its permit is lost
				if (!willRaiseEvent)
				{
					ProcessAccept(acceptEventArgs);
				}
			}
			catch (ObjectDisposedException)
			{
				//Expected if server is shut down while a new incoming socket was pending: the permit taken for this accept is given back, so that a new Start finds it
				_maxAcceptedConnections.Release();
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("Failed to accept incoming TCPConv socket: [" + x.GetType().Name + "] " + x.Message);
			}
		}

		internal void ProcessAccept(SocketAsyncEventArgs acceptEventArgs)
		{
			try
			{
				var listenerSocket = (Socket)acceptEventArgs.UserToken;
				if (acceptEventArgs.SocketError != SocketError.Success)
				{
					_maxAcceptedConnections.Release();
					StartAccept(listenerSocket);
					HandleAcceptError(acceptEventArgs);
					return;
				}
				Interlocked.Increment(ref _connectedSockets);

				// directly accept next client
				ThreadPool.QueueUserWorkItem(_ => StartAccept(listenerSocket));

				SocketAsyncEventArgs readEventArgs = _readEventArgsPool.Pop();
				readEventArgs.AcceptSocket = acceptEventArgs.AcceptSocket;

				DspTcpConvUserTokenInfo tokenInfo = new DspTcpConvUserTokenInfo(readEventArgs);
				readEventArgs.UserToken = tokenInfo;

				// update information
				lock (this)
				{
					_connections.Add(tokenInfo);
				}

				if (Sioux.IsVerbose) Sioux.Verbose($"New TCPConv connection accepted. Id #{tokenInfo.SerialId}. {_connectedSockets} connections to the server.");
				
				// push back the acceptEvent (will be used by next clients incoming requests)
				acceptEventArgs.AcceptSocket = null;
				_acceptEventArgsPool.Push(acceptEventArgs);

				StartReceive(readEventArgs);
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (x.IsLikelyBug()) { Sioux.Error($"Failed to process incoming TCPConv connection from {acceptEventArgs.RemoteEndPoint}", x); }
					else { Sioux.Error($"Failed to process incoming TCPConv connection from {acceptEventArgs.RemoteEndPoint}: [" + x.GetType().Name + "] " + x.Message); }
				}
			}
		}

		private void HandleAcceptError(SocketAsyncEventArgs acceptEventArgs)
		{
			try
			{
				acceptEventArgs.AcceptSocket.Close();
				acceptEventArgs.AcceptSocket = null;
				_acceptEventArgsPool.Push(acceptEventArgs);
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning($"HandleAcceptError failed for {acceptEventArgs.RemoteEndPoint}", x);
			}
		}

		internal void StartReceive(SocketAsyncEventArgs readEventArgs)
		{
			try
			{
				var tokenInfo = (DspTcpConvUserTokenInfo)readEventArgs.UserToken;
				readEventArgs.SetBuffer(tokenInfo.ReceiveBuffer, 0, tokenInfo.ReceiveBuffer.Length);

				bool willRaiseEvent = readEventArgs.AcceptSocket.ReceiveAsync(readEventArgs);
				if (!willRaiseEvent)
				{
					ProcessReceive(readEventArgs);
				}
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (Sioux.IsWarning) Sioux.Warning($"StartReceive failed for {readEventArgs.RemoteEndPoint}", x);
				}
			}
		}

		private void ProcessReceive(SocketAsyncEventArgs readEventArgs)
		{
			try
			{
				var tokenInfo = (DspTcpConvUserTokenInfo)readEventArgs.UserToken;

				if (readEventArgs.BytesTransferred > 0 && readEventArgs.SocketError == SocketError.Success)
				{
					var nrOfBytes = readEventArgs.BytesTransferred;

					var index = Array.IndexOf(readEventArgs.Buffer, (byte)13);

					if (index == -1)
					{
						if (tokenInfo.Message.Length + nrOfBytes > tokenInfo.ReceiveBuffer.Length)
						{ // a badge number is far shorter: this is no reader's message
							if (Sioux.IsWarning) Sioux.Warning($"TCPConv message from {readEventArgs.AcceptSocket.RemoteEndPoint} has no carriage return within {tokenInfo.ReceiveBuffer.Length} bytes, closing the connection");
							CloseClientConnection(readEventArgs);
							return;
						}
						var newTokenMessage = new byte[tokenInfo.Message.Length + nrOfBytes];
						Buffer.BlockCopy(tokenInfo.Message, 0, newTokenMessage, 0, tokenInfo.Message.Length); //copy existing user-token buffer
						//Copies bytes from the readeventArgs buffer to the (bigger) userToken buffer
						Buffer.BlockCopy(readEventArgs.Buffer, 0, newTokenMessage, tokenInfo.Message.Length, nrOfBytes);
						tokenInfo.Message = newTokenMessage;
						StartReceive(readEventArgs);
					}
					else
					{
						var newTokenMessage = new byte[tokenInfo.Message.Length + index];
						Buffer.BlockCopy(tokenInfo.Message, 0, newTokenMessage, 0, tokenInfo.Message.Length); //copy existing user-token buffer
						//Copies bytes from the readeventArgs buffer to the (bigger) userToken buffer
						Buffer.BlockCopy(readEventArgs.Buffer, 0, newTokenMessage, tokenInfo.Message.Length, index);
						tokenInfo.Message = newTokenMessage;
						ProcessReceivedMessage(tokenInfo);
						CloseClientConnection(readEventArgs);
						return;
					}
				}
				else
				{
					CloseClientConnection(readEventArgs);
				}
			}
			catch(Exception x) when (!x.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (x.IsLikelyBug()) { Sioux.Error($"ProcessReceive failed for {readEventArgs.RemoteEndPoint}", x); }
					else { Sioux.Warning($"ProcessReceive failed for {readEventArgs.RemoteEndPoint}: [" + x.GetType().Name + "] " + x.Message); }
				}
			}
		}

		private void ProcessReceivedMessage(DspTcpConvUserTokenInfo tokenInfo)
		{
			try
			{
				var readerIp = ((IPEndPoint)(tokenInfo.SocketEventArgs.AcceptSocket.RemoteEndPoint)).Address.ToString();
				var cardValue = Encoding.UTF8.GetString(tokenInfo.Message);

				_responder.TryLoginCard(readerIp, cardValue, CancellationToken.None).AwaitCompletion();
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating)
				{
					if (x.IsLikelyBug()) { Sioux.Error($"ProcessReceiveMessage failed for {tokenInfo?.SocketEventArgs?.AcceptSocket?.RemoteEndPoint}", x); }
					else { Sioux.Warning($"ProcessReceiveMessage failed for {tokenInfo?.SocketEventArgs?.AcceptSocket?.RemoteEndPoint}: [" + x.GetType().Name + "] " + x.Message); }
				}
			}
		}

		internal bool CloseClientConnection(SocketAsyncEventArgs socketEventArgs)
		{
			bool result = false;

			try
			{
				var tokenInfo = (DspTcpConvUserTokenInfo)socketEventArgs.UserToken;

				if (socketEventArgs.AcceptSocket != null)
				{
					//Test whether socket is alive.
					bool isSocketValid = false;

					//Since haven't found any chance to test the socket other than by try-and-catch the operations,
					//look into the socket for the SafeHandle property and check whether this is valid via reflection.
					Socket socket = socketEventArgs.AcceptSocket;
					PropertyInfo propertyInfo = socket.GetType().GetProperty("SafeHandle", BindingFlags.Instance | BindingFlags.NonPublic);
					object socketHandle = propertyInfo.GetValue(socket, index: null);
					if (socketHandle != null)
					{
						PropertyInfo isInvalidPropInfo = socketHandle.GetType().GetProperty("IsInvalid");
						object isInvalid = isInvalidPropInfo.GetValue(socketHandle, index: null);
						if (isInvalid != null)
						{
							isSocketValid = (bool)isInvalid;
						}
					}

					//Shutdown the socket, if it is valid
					if (_isRunning && !isSocketValid)
					{
						try
						{
							socketEventArgs.AcceptSocket.Shutdown(SocketShutdown.Both);
						}
						catch (Exception x) when (!x.IsFatalError())
						{
							//The peer may already have closed the connection; continue closing the socket.
						}
					}
				}

				//Unregister the tokenInfo; a connection that its receive and Stop both close is closed once
				lock (this)
				{
					result = _connections.Remove(tokenInfo);
				}
				if (!result) return false;

				//Close the socket associated with the client
				if (socketEventArgs.AcceptSocket != null)
				{
					socketEventArgs.AcceptSocket.Close();
				}

				socketEventArgs.UserToken = null;
				_readEventArgsPool.Push(socketEventArgs);

				//Decrement connection counter
				Interlocked.Decrement(ref _connectedSockets);
				_maxAcceptedConnections.Release(); // Throttle maximum accepted connections
				if (Sioux.IsVerbose) { Sioux.Verbose($"Closed connexion #{tokenInfo.SerialId} from {socketEventArgs.RemoteEndPoint}. {_connectedSockets} connections to the server."); }
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.ShouldTraceExceptIfProcessIsTerminating && Sioux.IsWarning)
				{
					Sioux.Warning($"CloseClientConnection failed for {socketEventArgs.RemoteEndPoint}", x);
				}
			}

			//Return true, if the tokenInfo could be removed from the list
			return result;
		}

		#endregion

	}
}
