namespace Renvolia.Watchdoc.Monitoring
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Networking.Snmp;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text;

	/// <summary>Utility class for writing walk files</summary>
	public class SnmpWalkWriter : IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SNMP", "SnmpWalkWriter");

		/// <summary>File format</summary>
		public enum FileFormat
		{
			/// <summary>Raw format (just dumps all data blocks encoded in their transport formal, without delialization or retransmission). Ideal for integration tests and event logging</summary>
			Raw = 0,
			/// <summary>Text format (same as a snmp walk output, but with extra diagnostic info. Ideal for human readability)</summary>
			Text = 1,
			/// <summary>Walk format (best suited to store walks on the field. preserver retry counts and query time)</summary>
			Walk = 2,
		}

		/// <summary>Flags used to describe the walk file</summary>
		[Flags]
		public enum WalkFileFlags
		{
			/// <summary>Default settings</summary>
			Default = 0,
			SlowDevice = 1,
			/// <summary>If set, the device is reach through a V6 address</summary>
			IPv6 = 2,
			/// <summary>If set, the response of the device is spread across more than one walk packet</summary>
			MultiFrame = 4
		}

		/// <summary>
		/// Stored as an int in the header, so the numeric values have to stay stable.
		/// </summary>
		public enum WalkStatus
		{
			Running = 0,
			CompletedSuccessfully = 1,
			AbortedTooManyRetries = 2,
			AbortedInternalError = 3,
			AbortedByUser = 4
		}

		#region Private Members

		private FileFormat m_format;
		private BufferedBinaryStream m_stream;
		private bool m_ownsStream;

		// file header
		private long m_headerOffset;

		// output
		private long m_dataOffset;

		// packets counts and sizes
		private int m_packetsCount;
		private int m_packetsSize;
		private bool m_mustWrapUp;

		// meta data table
		private long m_metaOffset;

		private byte[] m_preamble;
		#endregion

		#region Constructors...

		/// <summary>Writes to an existing stream</summary>
		/// <param name="format">File format to use</param>
		/// <param name="output">Stream where to write the walk file</param>
		/// <param name="ownStream">If true, the writer owns the stream (and will take care of closing it).</param>
		public SnmpWalkWriter(FileFormat format, BufferedBinaryStream output, bool ownStream)
		{
			if (output == null) throw new ArgumentNullException("output");
			if (!output.CanWrite) throw new ArgumentException("The output stream must be writable", "output");
			switch (format)
			{
				case FileFormat.Raw:
				case FileFormat.Walk:
				case FileFormat.Text:
					break;

				default:
					throw new ArgumentException("Unknown format '" + format.ToString() + "'", "format");
			}
			// Walk needs seeking because WriteMetaTable and WrapUp go back and fill placeholders
			// written earlier.
			if (format == FileFormat.Walk && !output.CanSeek) throw new ArgumentException("The output stream must be seekable", "output");

			m_format = format;
			m_stream = output;
			m_ownsStream = ownStream;
		}

		/// <summary>Writes to a new file located on the disk</summary>
		/// <param name="format">File format to use</param>
		/// <param name="path">Location where the file will be created (any existing file will be overwritten)</param>
		public SnmpWalkWriter(FileFormat format, string path)
		{
			var fs = File.Create(path);
			var stream = new BufferedBinaryStream(fs, 0);

			switch (format)
			{
				case FileFormat.Raw:
				case FileFormat.Walk:
				case FileFormat.Text:
					break;

				default:
					throw new ArgumentException("Unknown format '" + format.ToString() + "'", "format");
			}

			m_format = format;
			m_stream = stream;
			m_ownsStream = true;
			// Only Text gets UTF-8 and a preamble; the stream constructor never writes one.
			if (format == FileFormat.Text)
			{
				stream.Encoding = Encoding.UTF8;
				m_preamble = stream.Encoding.GetPreamble();
			}
		}

		#endregion

		#region Public Methods...

		/// <summary>File format</summary>
		public FileFormat Format { get { return m_format; } }

		/// <summary>Current stream position</summary>
		public long Position
		{
			get { return m_stream != null ? m_stream.Position : 0; }
		}

		/// <summary>Number of packets that have been written in the output stream</summary>
		public long PacketsCount
		{
			get { return m_packetsCount; }
		}

		/// <summary>Total size of all packets written in the output stream</summary>
		public long PacketSize
		{
			get { return m_packetsSize; }
		}

		/// <summary>Underlying output stream</summary>
		public BufferedBinaryStream BaseStream
		{
			get { return m_stream; }
		}

		/// <summary>True if the writer owns and manages the stream</summary>
		public bool OwnsStream
		{
			get { return m_ownsStream; }
		}

		/// <summary>True if we still have things to write or manage</summary>
		public bool NeedsWrapUp
		{
			get { return m_mustWrapUp; }
		}

		/// <summary>Return the default extension used for a given file format</summary>
		/// <param name="format"></param>
		/// <returns></returns>
		public static string GetExtension(FileFormat format)
		{
			switch (format)
			{
				case FileFormat.Raw:
					return ".bin";
				case FileFormat.Text:
					return ".txt";
				case FileFormat.Walk:
					return ".wlk";
				default:
					throw new ArgumentException("Invalid format '" + format.ToString() + "'", "format");
			}
		}

		/// <summary>Write a new header, and initialize the given walk file with an given start position</summary>
		public void Initialize(IPAddress address, string community, WalkFileFlags flags)
		{
			if (address == null) throw new ArgumentNullException("address");
			if (m_stream == null) throw ThrowHelper.ObjectDisposedException(GetType());

			// The preamble is only set by the path constructor in Text format, so the byte order
			// mark comes before the first text line.
			if (m_preamble != null && m_preamble.Length > 0)
			{
				m_stream.Write(m_preamble, 0, m_preamble.Length);
			}

			// Raw needs no wrap-up, so Dispose writes no final status for it.
			if (m_format == FileFormat.Raw)
			{ // nothing special for writing raw captures...
				m_mustWrapUp = false;
				return;
			}

			if (m_format == FileFormat.Text)
			{
				m_stream.WriteLine("# SNMPWalk of " + address.ToString() + " started " + DateTime.Now.ToString("o") + " on " + Environment.MachineName);
				m_mustWrapUp = true;
				return;
			}

			// An IPv6 address always sets the IPv6 flag, while an IPv4 address with that flag is
			// rejected.
			if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
			{
				flags = flags | WalkFileFlags.IPv6;
			}
			if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && flags.HasFlag(WalkFileFlags.IPv6))
			{
				throw new ArgumentException(String.Format("The flags should not have WalkFileFlags.IPv6 set to 1 because {0} is an IPv4", address.ToString()), "flags");
			}

			// A null community is recorded as "public".
			if (community == null) community = "public";

			// Kept so that WrapUp can seek back; the header need not start at position zero.
			m_headerOffset = m_stream.Position;

			m_packetsCount = 0;
			m_packetsSize = 0;

			// File signature
			m_stream.WriteDWord(0x524B4C57 /*"WLKR"*/);

			// total header length
			int headerSize = 40;

			// Write IP address
			var ip = address.GetAddressBytes();
			// IPv4 gives 4 bytes and IPv6 16. An IPv4 device with "public" stores 40 + 4 + 7 = 51.
			headerSize += ip.Length;

			// write community string
			var strCommunity = Encoding.UTF8.GetBytes(community);
			// The extra byte is the one-byte length prefix written before the community text.
			headerSize += strCommunity.Length + 1;
			m_stream.WriteDWord(headerSize);

			// Version of the format
			m_stream.WriteDWord(0x00010000);

			// flags
			m_stream.WriteDWord((int)flags);

			// write timestamp of file creation
			m_stream.WriteQWord((ulong)DateTime.Now.Ticks);

			// create Placeholders for final status
			m_stream.WriteQWord(0);

			m_stream.WriteDWord(0); // Placeholder for status code
			m_stream.WriteDWord(0); // Placeholder for data section offset
			m_stream.WriteDWord(0); // Placeholder for meta-data section
			m_stream.WriteDWord(0); // Placeholder for END-OF-FILE offset

			// Address
			m_stream.Write(ip, 0, ip.Length);

			// Community
			m_stream.WriteByte((byte)strCommunity.Length);
			m_stream.Write(strCommunity, 0, strCommunity.Length);

			m_mustWrapUp = true;
		}

		/// <summary>Write a list of meta-data associated with this file</summary>
		public void WriteMetaTable(IDictionary<string, string> metas)
		{
			if (metas == null) throw new ArgumentNullException("metas");
			switch (m_format)
			{
				case FileFormat.Raw: // no meta data support
					break;

				case FileFormat.Text: // output a simple list
					foreach (var kvp in metas)
					{
						m_stream.WriteLine("# " + kvp.Key + " = " + kvp.Value);
					}
					break;

				case FileFormat.Walk:
					{
						m_metaOffset = m_stream.Position;

						// "META" block signature
						m_stream.WriteDWord(0x4154454D /*META*/);
						// placeholder (later: total size of metatable)
						m_stream.WriteDWord(0);

						// Number of entries in meta-table
						m_stream.WriteDWord(metas.Count);

						var posAfter = m_stream.Position;
						foreach (var kvp in metas)
						{
							string value = kvp.Value;
							if (value != null && value.Length > 255) value = value.Substring(0, 255); // SHOULD NOT HAPPEN!
							var buffer = Encoding.UTF8.GetBytes(kvp.Key);
							m_stream.WriteByte((byte)buffer.Length);
							m_stream.Write(buffer, 0, buffer.Length);

							// Null and empty values are both written as a zero-length string.
							if (String.IsNullOrEmpty(value))
							{
								m_stream.WriteByte(0);
							}
							else
							{
								buffer = Encoding.UTF8.GetBytes(value);
								int len = Math.Min(buffer.Length, byte.MaxValue);
								while (len > 0 && len < buffer.Length && (buffer[len] & 0xC0) == 0x80) --len;
								m_stream.WriteByte((byte)len);
								m_stream.Write(buffer, 0, len);
							}
						}

						long posEnd = m_stream.Position;
						// The size counts only the entries, not the 12-byte block head. One entry
						// "a" = "bc" gives 1 + 1 + 1 + 2 = 5.
						long blockSize = posEnd - posAfter;
						Contract.Assert(blockSize >= 0 && blockSize <= 65535);

						// fill placeholder
						m_stream.Seek(m_metaOffset + 4, SeekOrigin.Begin);
						m_stream.WriteDWord(blockSize);

						// Returns to the end so that later writes append after the table.
						m_stream.Seek(posEnd, SeekOrigin.Begin); 
					}
					break;

				default:
					throw new InvalidOperationException();
			}
		}

		/// <summary>Mark the point where packet data begins</summary>
		public void BeginPackets()
		{
			if (m_stream == null) throw ThrowHelper.ObjectDisposedException(GetType());

			if (m_format != FileFormat.Walk) return;
			// A zero offset means the packet block has not been started yet.
			if (m_dataOffset != 0) throw ThrowHelper.InvalidOperationException("BeginPackets already called before!");

			m_dataOffset = m_stream.Position;

			// "PKTS" block signature
			m_stream.WriteDWord(0x53544B50 /*PKTS*/);
			// placeholder (later: total size of packet data)
			m_stream.WriteDWord(0);
			// Placeholder (later: number of packets)
			m_stream.WriteDWord(0);
		}

		/// <summary>Writes an SnmpPacket to the walk file</summary>
		/// <param name="packet">Packet to write</param>
		/// <param name="time">Delay between the request and the response packet</param>
		/// <param name="retries">Number of retries before receiving the packet (0 if unique response, >0 if some retransmissions were needed)</param>
		public void WritePacket(SnmpPacket packet, TimeSpan time, int retries)
		{
			if (m_stream == null) throw ThrowHelper.ObjectDisposedException(GetType());
			if (packet == null) throw new ArgumentNullException("packet");

			switch (m_format)
			{
				case FileFormat.Raw:
					Slice binaryBlocks = packet.DumpDataBlocks();
					m_stream.Write(binaryBlocks.Array, binaryBlocks.Offset, binaryBlocks.Count);
					// Raw size counts data blocks only; Text never adds to the size.
					m_packetsSize += binaryBlocks.Count;
					break;

				case FileFormat.Text:
					// Only the first data block of the packet is written as text.
					var firstDataBlock = packet[0];
					if (firstDataBlock != null)
					{
						m_stream.WriteLine(firstDataBlock.ToString());
					}
					else
					{
						m_stream.WriteLine("# empty datablock (" + packet.ErrorStatus.ToString() + ")");
					}
					break;

				case FileFormat.Walk:
					if (m_dataOffset == 0)
					{
						throw new InvalidOperationException("You must call BeginPackets() before writing packets!");
					}
					else
					{
						Slice blocks = packet.DumpDataBlocks();

						// size of the packet, with data
						m_stream.WriteWord(blocks.Count);

						//Is packet valid
						m_stream.WriteByte((byte)(packet.IsValid ? 1 : 0));

						// number of retries
						m_stream.WriteByte((byte)(retries > byte.MaxValue ? byte.MaxValue : (retries < 0 ? 0 : retries)));

						// time in ticks
						long ticks = time.Ticks;
						// Capped to fit 32 bits, which is about 429.5 seconds at 100 ns per tick.
						if (ticks > 0xFFFFFFFFL) ticks = 0xFFFFFFFFL;
						m_stream.WriteDWord(ticks);

						// data blocks (format should be identical to the binary raw dump mode for sockets)
						m_stream.Write(blocks);

						// The 8 is the record head: 2-byte size, valid byte, retries byte and
						// 4-byte time.
						m_packetsSize += blocks.Count + 8;
					}
					break;

				default:
					throw new InvalidOperationException("Unexpected file format '" + m_format.ToString() + "'");

			}

			// The packet is counted in every format, Raw and Text included.
			++m_packetsCount;
		}

		/// <summary>Writes the final status (default status = CompletedSuccessfuly), and flushes the output stream</summary>
		public void WrapUp()
		{
			WrapUp(WalkStatus.CompletedSuccessfully);
		}

		/// <summary>Writes the final status, and flushes the output stream</summary>
		public void WrapUp(WalkStatus status)
		{
			if (m_stream == null) throw ThrowHelper.ObjectDisposedException(GetType());

			if (m_format != FileFormat.Raw)
			{
				switch (m_format)
				{
					case FileFormat.Text:
						{
							// Running and CompletedSuccessfully add no STOPPED line.
							switch (status)
							{
								case WalkStatus.AbortedByUser:
									m_stream.WriteLine("# STOPPED: ABORTED BY USER!");
									break;
								case WalkStatus.AbortedInternalError:
									m_stream.WriteLine("# STOPPED: INTERNAL ERROR!");
									break;
								case WalkStatus.AbortedTooManyRetries:
									m_stream.WriteLine("# STOPPED: TOO MANY RETRIES!");
									break;
							}
							m_stream.WriteLine("# Ended " + DateTime.Now + " with " + m_packetsCount + " packet(s) received");
						}
						break;

					case FileFormat.Walk:
						{
							var endOfFile = m_stream.Position;

							// Update the header with correct counts
							// status code at 24 bytes from file start..
							m_stream.Seek(m_headerOffset + 24, SeekOrigin.Begin);
							m_stream.WriteQWord((ulong)DateTime.Now.Ticks); // timstamp of end of file
							m_stream.WriteDWord((int)status); // status code
							m_stream.WriteDWord(m_dataOffset);
							m_stream.WriteDWord(m_metaOffset);
							m_stream.WriteDWord(endOfFile);

							// update the data section
							if (m_dataOffset != 0)
							{
								m_stream.Seek(m_dataOffset + 4, SeekOrigin.Begin);
								// The stored size covers the 4-byte count field plus all packet
								// records. For example, 3 packets of 20 data bytes give 84, stored
								// as 88.
								m_stream.WriteDWord(m_packetsSize + 4); // size of the packets, in bytes
								m_stream.WriteDWord(m_packetsCount); // count of packets
							}

							// Go back to end of file
							m_stream.Seek(endOfFile, SeekOrigin.Begin);

							// Write TAG (for safety)
							m_stream.WriteDWord(0x454E4F44 /*DONE*/);
							m_stream.WriteDWord(0);
						}
						break;
				}
			}
			// The flag is cleared before flushing, so a failing flush does not lead Dispose to
			// wrap up a second time.
			m_mustWrapUp = false;
			m_stream.Flush();
		}
		#endregion

		#region IDisposable Members

		/// <summary>Wrapup the file and close the underlying stream</summary>
		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Wrapup the file and close the underlying stream</summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// A file left unfinished is closed with AbortedInternalError.
				if (m_mustWrapUp && m_stream != null) WrapUp(SnmpWalkWriter.WalkStatus.AbortedInternalError);
				if (m_ownsStream && m_stream != null) m_stream.Dispose();
			}
			// A null stream marks the writer as disposed: later calls throw
			// ObjectDisposedException and Position returns 0.
			m_stream = null;
			m_mustWrapUp = false;
		}

		#endregion
	}
}
