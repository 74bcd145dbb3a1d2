/*
 * Collects the raw bytes read from one client socket, cuts complete BER-framed LDAP messages out
 * of them and handles the resulting requests one at a time. MergeToBuffer appends each received
 * chunk. TryExtractLdapMessages turns every whole message in the buffer into a parsed
 * DspLdapRequest, queues it in arrival order and trims it off, keeping a trailing partial message
 * for the next chunk. ProcessPendingRequest dequeues one request, records it as ProcessingRequest
 * and dispatches it by operation type to DspLdapRequest, which leaves any reply bytes in
 * SendDataHolder.
 */
using Renvolia.Diagnostics;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Renvolia.Ldap.Server
{
    /// <summary>
	/// Ldap connection is queuing the requests received from one endpoint and processing them one at a time.
	/// Also it is holding the information about the endpoint.
	/// </summary>
	public class DspLdapConnection
    {

        #region private static members

        private static readonly SiouxSink Sioux = new SiouxSink("LDAP", "DspLdapConnection");

        /// <summary>
        /// Shared by all connections and incremented atomically in the constructor, so the first
        /// connection after start or after ResetSerialCounter gets SerialId 1.
        /// </summary>
        private static long _connectionCounter = 0L;
        private static Object _lockObject = new object();

        #endregion

        #region private members

        private long _counter;
        private DspLdapServer _ldapServer;

        private SocketAsyncEventArgs _socketEventArgs;

        private Socket _socket;
        private int _totalBytesRead;
        private byte[] _receiveBuffer;
        /// <summary>
        /// Guards swapping of _receiveBuffer; the buffer is never changed in place, a new array
        /// replaces it under this lock.
        /// </summary>
        private readonly object _receiveBufferLock = new object();

        /// <summary>
        /// Requests parsed but not yet handled, in arrival order; ProcessPendingRequest removes
        /// exactly one per call.
        /// </summary>
        private Queue<DspLdapRequest> _ldapRequests;
        private DspLdapRequest _processingRequest;

        private bool _isAuthenticated;

        // Diagnostic fields
        internal int _bufferReceiveOffset;
        internal int _bufferSendOffset;

        private DataHolder _sendDataHolder;
        private DataHolder _receiveDataHolder;
        private DataHolderMessageHandler _messageHandler;

        #endregion

        #region constructor | destructor

        public DspLdapConnection()
        {
            _ldapRequests = new Queue<DspLdapRequest>(); 
            _receiveBuffer = Array.Empty<byte>();
            _counter = Interlocked.Increment(ref _connectionCounter);
            _messageHandler = new DataHolderMessageHandler();
        }

        public DspLdapConnection(DspLdapServer server, SocketAsyncEventArgs socketEventArgs)
            : this()
        {
            _ldapServer = server;
            _socketEventArgs = socketEventArgs;
            // The client socket is taken from the accept event args; a later assignment through
            // the Socket property replaces it.
            _socket = socketEventArgs.AcceptSocket;
        }

        #endregion

        #region public properties

        public long SerialId
        {
            get { return _counter; }
        }

        public DspLdapServer LdapServer
        {
            get { return _ldapServer; }
            set { _ldapServer = value; }
        }

        public SocketAsyncEventArgs SocketEventArgs
        {
            get { return _socketEventArgs; }
        }

        public Socket Socket
        {
            get { return _socket; }
            set { _socket = value; }
        }

        public int TotalBytesRead
        {
            get { return _totalBytesRead; }
        }

        public byte[] ReceiveBuffer
        {
            get { return _receiveBuffer; }
            set { _receiveBuffer = value; }
        }

        public IList<DspLdapRequest> LdapRequests
        {
            get
            {
                // Returns a copy of the queue contents, so callers can inspect pending requests
                // without dequeuing them.
                return _ldapRequests.ToArray();
            }
        }

        public bool IsAuthenticated
        {
            get { return _isAuthenticated; }
            set { _isAuthenticated = value; }
        }

        public DspLdapRequest ProcessingRequest
        {
            get { return _processingRequest; }
        }

        public DataHolder ReceiveDataHolder
        {
            get { return _receiveDataHolder; }
            set { _receiveDataHolder = value; }
        }

        public DataHolderMessageHandler MessageHandler
        {
            get { return _messageHandler; }
            set { _messageHandler = value; }
        }

        public DataHolder SendDataHolder
        {
            get { return _sendDataHolder; }
            set { _sendDataHolder = value; }
        }

        #endregion

        #region diagnostic members

        internal int AddBytesRead(int count)
        {
            return Interlocked.Add(ref _totalBytesRead, count);
        }

        #endregion
        #region internal members

        internal void MergeToBuffer(byte[] buffer)
        {
            MergeToBuffer(buffer, 0, buffer.Length);
        }

        internal void MergeToBuffer(byte[] buffer, int offset, int count)
        {
            lock (_receiveBufferLock)
            {
                // Appends by allocating an array of old length plus count and copying both parts;
                // e.g. 10 stored bytes plus a 6-byte chunk give 16 bytes with the chunk starting
                // at index 10.
                byte[] newRecBuffer = new byte[_receiveBuffer.Length + count];
                Buffer.BlockCopy(_receiveBuffer, 0, newRecBuffer, 0, _receiveBuffer.Length);
                Buffer.BlockCopy(buffer, offset, newRecBuffer, _receiveBuffer.Length, count);
                _receiveBuffer = newRecBuffer;
            }
            // The running total only grows; ResetReceiveBuffer clears the stored bytes but leaves
            // this count.
            Interlocked.Add(ref _totalBytesRead, count);
        }

        internal void ResetReceiveBuffer()
        {
            lock (_receiveBufferLock)
            {
                _receiveBuffer = Array.Empty<byte>();
            }
        }


        internal bool TryExtractLdapMessages(bool parseRequest = false)
        {
            try
            {
                int bufferLength = _receiveBuffer.Length;
                int offset = 0;
                int prefixLength = 0;
                // At least three bytes from offset must remain before a prefix is tried; shorter
                // tails wait for more data.
                while (offset < (bufferLength - 2))
                {
                    if (!DspLdapRequest.TryGetMessagePrefix(_receiveBuffer, offset, out prefixLength))
                    {
                        // Bytes that do not start a SEQUENCE are skipped one at a time and only
                        // dropped once a complete message after them is cut out.
                        offset++;
                        continue;
                    }

                    byte[] msgData = null;
                    // Fails while the buffer does not yet hold the whole message, e.g. a 14-byte
                    // message with 10 bytes present; the loop stops and the bytes stay for the
                    // next merge.
                    if (!DspLdapRequest.TryGetMessage(_receiveBuffer, offset, prefixLength, out msgData))
                        break;

                    // Parsed at once; a message that cannot be decoded is still queued and later
                    // reported as InvalidRequest.
                    _ldapRequests.Enqueue(new DspLdapRequest(this, msgData, true));

                    lock (_receiveBufferLock)
                    {
                        // Drops the skipped bytes plus the message: with 20 bytes, offset 2 and a
                        // 14-byte message, the 4 bytes from index 16 become the new buffer and
                        // scanning restarts at 0.
                        byte[] newRecBuffer = new byte[_receiveBuffer.Length - (prefixLength + offset)];
                        Buffer.BlockCopy(_receiveBuffer, offset + prefixLength, newRecBuffer, 0, newRecBuffer.Length);
                        _receiveBuffer = newRecBuffer;
                        offset = 0;
                        bufferLength = _receiveBuffer.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("LdapConnection::TryExtractLdapMessages -> " + ex.Message, ex);
                }
            }
            // True whenever the queue holds anything, including requests left from earlier calls,
            // even if this call found none or threw.
            return _ldapRequests.Count > 0;
        }

        internal DspLdapRequest.RequestState ProcessPendingRequest()
        {
            try
            {
                if (_ldapRequests.Count == 0)
                {
                    return DspLdapRequest.RequestState.None;
                }

                // Assigned before any check, so ProcessingRequest also points at requests then
                // reported as invalid or unsupported.
                _processingRequest = _ldapRequests.Dequeue();

                // Checked first because Message may be null when parsing failed.
                if (_processingRequest.IsValid == false)
                {
                    return DspLdapRequest.RequestState.InvalidRequest;
                }

                if (_processingRequest.Message.ProtocolOp is Common.UnbindRequest)
                {
                    // No response is built for an unbind; the caller only gets the state.
                    return DspLdapRequest.RequestState.UnbindRequested;
                }
                else if (_processingRequest.Message.ProtocolOp is Common.BindRequest)
                {
                    return DspLdapRequest.ProcessBindRequest(_processingRequest);
                }
                else if (_processingRequest.Message.ProtocolOp is Common.SearchRequest)
                {
                    return DspLdapRequest.ProcessSearchRequest(_processingRequest);
                }

                return DspLdapRequest.RequestState.NotSupported;
            }
            catch (Exception ex)
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning("LdapConnection::ProcessPendingRequest -> " + ex.Message, ex);
                }
                // Cleared before rethrowing so the failed request is not left as the current one.
                _processingRequest = null;
                throw ex;
            }
        }

        #endregion

        #region public methods

        public static void ResetSerialCounter()
        {
            // The next connection created afterwards gets serial 1.
            Interlocked.Exchange(ref _connectionCounter, 0L);
        }

        #endregion

    } // end of class DspLdapConnection
}
