namespace Renvolia.WES.Elatec.Server
{
	using System;
	using System.Net.Sockets;
	using System.Threading;

	/// <summary>
	/// Contains a SocketAsyncEventArgs-Object which is reused for everey operation.
	/// Additionally a counter is used to identify each event during the lifetime of the server for easier debugging.
	/// </summary>
	public class DspTcpConvUserTokenInfo
	{
		#region Private Fields

		/// <summary>
		/// Shared by all connections and incremented atomically, so ids are unique until reset.
		/// </summary>
		private static long _connectionCounter = 0;
		private static int _defaultBufferSize = 2048;

		private long _counter;

		private SocketAsyncEventArgs _socketEventArgs;
		private byte[] _receiveBuffer;

		private byte[] _message;
		#endregion

		#region Constructor/Statics/Getter/Setter

		public DspTcpConvUserTokenInfo(SocketAsyncEventArgs socketEventArgs)
		{
			_socketEventArgs = socketEventArgs;
			_receiveBuffer = new byte[_defaultBufferSize];

			// Empty until ProcessReceive appends received bytes.
			_message = new byte[0];

			_counter = Interlocked.Increment(ref _connectionCounter);
		}

		/// <summary>
		/// Gibt die Seriennummer zurück.
		/// </summary>
		public long SerialId
		{
			get
			{
				return _counter;
			}
		}

		public SocketAsyncEventArgs SocketEventArgs
		{
			get
			{
				return _socketEventArgs;
			}
		}

		public byte[] ReceiveBuffer
		{
			get
			{
				return _receiveBuffer;
			}
			set
			{
				_receiveBuffer = value;
			}
		}

		public byte[] Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
			}
		}

		/// <summary>
		/// The next connection after a reset gets id 1.
		/// </summary>
		public static void ResetSerialCounter()
		{
			Interlocked.Exchange(ref _connectionCounter, 0);
		}

		#endregion
	}
}
