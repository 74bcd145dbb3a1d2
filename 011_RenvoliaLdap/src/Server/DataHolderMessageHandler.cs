/*
 * Reassembles length-prefixed messages in BER tag-length form from chunks received through
 * SocketAsyncEventArgs buffers. HandleHeader collects the tag byte and the length bytes first.
 * Once the second byte shows how many length bytes follow, it grows the header array, then works
 * out the full message length and where the body starts in the current buffer. HandleBody copies
 * body bytes from that offset until the body array is full, and GetMessage joins header and body.
 * Reset returns every counter and buffer to its starting state so another message can be read.
 */
using System;
using System.Net.Sockets;

namespace Renvolia.Ldap.Server
{
	public class DataHolderMessageHandler
	{

		/// <summary>
		/// The tag byte plus one length byte: the least any header can be, and enough to learn the
		/// real header length.
		/// </summary>
		public static readonly int DefaultHeaderLength = 2;

		/// <summary>Largest request accepted, header included: a longer one is refused before its body is allocated</summary>
		public static readonly int MaxMessageLength = 1024 * 1024;

		/// <summary>
		/// Starts at two bytes and grows to DetermineHeaderLength of the second byte once that byte
		/// has arrived.
		/// </summary>
		private byte[] _header;

		/// <summary>
		/// Header bytes stored so far across calls; the header is complete when this equals
		/// _headerLength.
		/// </summary>
		private int _headerBytesDone;

		/// <summary>
		/// Header bytes taken from the current buffer, used to place _bodyOffset after them.
		/// </summary>
		private int _headerBytesDoneThisOp;

		private int _headerLength;

		/// <summary>
		/// Tells if the header size was already determined or not
		/// </summary>
		private bool _headerLengthRead;

		/// <summary>
		/// Whole message size including the header, as computed by DetermineMessageLength.
		/// </summary>
		private int _messageLength;

		private byte[] _body;

		private int _bodyBytesDone;

		/// <summary>
		/// Index in rwEventArgs.Buffer where HandleBody starts copying.
		/// </summary>
		private int _bodyOffset;

		public DataHolderMessageHandler()
		{
			_headerBytesDone = 0;
			_header = new byte[DefaultHeaderLength];
			_headerLength = DefaultHeaderLength;
			_headerLengthRead = false;
		}

		public int HeaderBytesDone
		{
			get { return _headerBytesDone; }
		}

		public int HeaderBytesDoneThisOp
		{
			get { return _headerBytesDoneThisOp; }
			set { _headerBytesDoneThisOp = value; }
		}

		public int MessageLength
		{
			get { return _messageLength; }
		}

		public int HeaderLength
		{
			get { return _headerLength; }
		}

		public int BodyOffset
		{
			get { return _bodyOffset; }
			set { _bodyOffset = value; }
		}

		public void Reset()
		{
			_header = new byte[DefaultHeaderLength];
			_body = null;
			_headerBytesDone = 0;
			_headerBytesDoneThisOp = 0;
			_headerLength = DefaultHeaderLength;
			_headerLengthRead = false;
			_messageLength = 0;
			_bodyBytesDone = 0;
			_bodyOffset = 0;
		}

		/// <summary>
		/// _body is null until HandleBody has run after Reset, so that must happen first. Returns a
		/// new array holding the header bytes followed by the body bytes.
		/// </summary>
		public byte[] GetMessage()
		{
			byte[] temp = new byte[_header.Length + _body.Length];
			Buffer.BlockCopy(_header, 0, temp, 0, _header.Length);
			Buffer.BlockCopy(_body, 0, temp, _header.Length, _body.Length);
			return temp;
		}

		/// <summary>
		/// Copies header bytes from the start of the buffer and returns how many of bytesToProcess
		/// are left after them.
		/// </summary>
		public int HandleHeader(SocketAsyncEventArgs rwEventArgs, int bytesToProcess)
		{
			if (_headerBytesDone == 0)
			{
				_header = new byte[DefaultHeaderLength];
			}
			if (bytesToProcess >= (_headerLength - _headerBytesDone))
			{
				Buffer.BlockCopy(rwEventArgs.Buffer, rwEventArgs.Offset, _header, _headerBytesDone, (_headerLength - _headerBytesDone));// needed bytes
				bytesToProcess = bytesToProcess - (_headerLength - _headerBytesDone);// remaining bytes

				_headerBytesDoneThisOp = (_headerLength - HeaderBytesDone);
				_headerBytesDone += _headerBytesDoneThisOp;

				if (!_headerLengthRead)// First time once per data Transfer
				{
					// With header 0x30 0x84, DetermineHeaderLength gives 6, so the array grows to
					// six bytes. The four length bytes are read from this buffer if they are
					// present; otherwise what is there is kept and the rest comes on a later call.
					int intededHeaderLength = DetermineHeaderLength(_header[1]);
					if (intededHeaderLength == _headerLength)
					{
						_messageLength = DetermineMessageLength(_header);
						// The body starts right after the header bytes taken from this buffer.
						_bodyOffset = rwEventArgs.Offset + _headerBytesDoneThisOp;
						_headerLengthRead = true;
					}
					else// update the header; don't fill the header completely, try to fill the body
					{
						_headerLength = intededHeaderLength;
						byte[] newHeader = new byte[_headerLength];
						Buffer.BlockCopy(_header, 0, newHeader, 0, _header.Length);
						_header = newHeader;
						if (bytesToProcess >= (_headerLength - _headerBytesDone))
						{
							Buffer.BlockCopy(rwEventArgs.Buffer, rwEventArgs.Offset + _headerBytesDoneThisOp, _header, _headerBytesDone, (_headerLength - HeaderBytesDone)); // needed bytes
							bytesToProcess = bytesToProcess - (_headerLength - _headerBytesDone);// remaining bytes

							_headerBytesDoneThisOp = (_headerBytesDoneThisOp + _headerLength - HeaderBytesDone);
							_headerBytesDone = (_headerBytesDone + _headerLength - HeaderBytesDone);

							_messageLength = DetermineMessageLength(_header);
							_bodyOffset = rwEventArgs.Offset + _headerBytesDoneThisOp;
							_headerLengthRead = true;
						}
						else
						{
							Buffer.BlockCopy(rwEventArgs.Buffer, rwEventArgs.Offset + _headerBytesDoneThisOp, _header, _headerBytesDone, bytesToProcess); // needed bytes
							_headerBytesDoneThisOp += bytesToProcess;
							_headerBytesDone += bytesToProcess;
							bytesToProcess = 0;
						}
					}
				}
			}
			else
			{
				// The buffer is too short to finish the header, so all of it is kept and zero is
				// reported as left.
				Buffer.BlockCopy(rwEventArgs.Buffer, rwEventArgs.Offset, _header, _headerBytesDone, bytesToProcess);// fill header
				_headerBytesDoneThisOp = bytesToProcess;
				_headerBytesDone += _headerBytesDoneThisOp;
				bytesToProcess = 0;
			}

			if (bytesToProcess == 0)
			{
				// No bytes remain for the body, so _bodyOffset is moved back by the header bytes
				// taken here and the per-call count is cleared.
				_bodyOffset -= _headerBytesDoneThisOp;
				_headerBytesDoneThisOp = 0;
			}

			return bytesToProcess;
		}


		/// <summary>
		/// Returns true only when the bytes given bring the stored body to exactly its allocated
		/// size; otherwise they are appended and false is returned.
		/// </summary>
		public  bool HandleBody(SocketAsyncEventArgs rwEventArgs, int bytesToProcess)
		{
			bool doneReading = false;
			if (_bodyBytesDone == 0) // inits the body length to the needed length
			{
				// Example: a 262-byte message with a 6-byte header gets a 256-byte body.
				_body = new byte[_messageLength - _headerLength];
			}
			if (bytesToProcess + _bodyBytesDone == _body.Length)// all body bytes here
			{
				Buffer.BlockCopy(rwEventArgs.Buffer, _bodyOffset, _body, _bodyBytesDone, bytesToProcess);
				doneReading = true;
			}
			else// fill body and try to retreive the Header part of next message.
			{
				Buffer.BlockCopy(rwEventArgs.Buffer, _bodyOffset, _body, _bodyBytesDone, bytesToProcess);

				_bodyOffset -= _headerBytesDoneThisOp;
				_bodyBytesDone += bytesToProcess;
			}
			return doneReading;
		}

		/// <summary>
		/// A byte of 0x80 or above is long form: its low seven bits count the length bytes after
		/// the first two, so 0x82 gives 4. Anything below 0x80 gives 2.
		/// </summary>
		public static int DetermineHeaderLength(byte sizeByte)
		{
			int intededHeaderLength;
			if (sizeByte >= 0x80)
			{
				intededHeaderLength = 2 + (sizeByte - 0x80);
			}
			else
			{
				intededHeaderLength = 2;
			}
			return intededHeaderLength;
		}

		public static int DetermineMessageLength(byte[] header)
		{
			if (header[1] < 0x80) // short definite form tag length
			{
				// Example: 0x30 0x0C gives 12 + 2 = 14.
				return header[1] + 2; // Type byte + length byte + length 
			}
			else // long definite form tag length
			{
				int num_length_bytes = header[1] - 0x80;
				long length = 0;

				// The length is big-endian: each byte shifts the sum left by eight, so 00 00 01 00
				// gives 256.
				for (int i = 0; i < num_length_bytes; i++)
				{
					length <<= 8;
					length |= header[2 + i];
					// The check runs after every byte, so a long run of length bytes stops as soon
					// as the value passes int range.
					if (length > int.MaxValue)
					{
						throw new OverflowException("Message length exceeds the supported size.");
					}
				}
				// Example: 256 + 2 + 4 = 262.
				length = length + 2 + num_length_bytes;// Type byte + Length bytes + Actual length
				// Refuses an oversized declared length here, before HandleBody would allocate a
				// body for it.
				if (length > MaxMessageLength)
				{
					throw new OverflowException("Message length exceeds the supported size.");
				}
				return (int)length;
			}
		}
	}
}
