/*
 * Writes captured SNMP packets in one of three formats: raw concatenated packet bytes, UTF-8 text
 * lines, or a binary walk file made of tagged sections (header, optional META, PKTS, DONE). Calls
 * go Initialize, optionally WriteMetaTable, then BeginPackets (required for walk), WritePacket or
 * WritePacketAsync repeatedly, and finally WrapUp. In walk format, length and offset fields are
 * first written as zeros and later patched by seeking back, which is why that format needs a
 * seekable stream. Dispose runs WrapUp with an internal-error status if it was skipped, and closes
 * the stream only when the writer owns it.
 */
namespace Renvolia.Monitoring.ExpertSystem
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Diagnostics.Logging; 
	using Renvolia.Networking.Snmp;

	[DebuggerDisplay("Format={m_format}, Packets={m_packetsCount}, TotalSize={m_packetsSize}")]
	public sealed class SnmpWalkWriter : IDisposable
	{

		// This class allows writing walk files

		#region Fields...

		private readonly FileFormat m_format;
		/// <summary>
		/// Set to null by Dispose; each writing method checks it and throws ObjectDisposedException
		/// when it is null.
		/// </summary>
		private BufferedBinaryStream? m_stream;
		private readonly bool m_ownsStream;
		private long m_headerOffset;
		/// <summary>
		/// Zero means no PKTS section yet; BeginPackets and the walk branch of WritePacket rely on
		/// this to detect a missing or repeated BeginPackets call.
		/// </summary>
		private long m_dataOffset;
		private int m_packetsCount;
		/// <summary>
		/// Bytes of packet records written so far; in walk format each record also counts its
		/// 8-byte prefix.
		/// </summary>
		private int m_packetsSize;
		/// <summary>
		/// Set by Initialize for Text and Walk formats, and cleared by WrapUp and Dispose.
		/// </summary>
		private bool m_mustWrapUp;
		private long m_metaOffset;
		/// <summary>
		/// UTF-8 byte order mark, set only by the path constructor for Text format; Initialize
		/// writes it before anything else.
		/// </summary>
		private readonly byte[]? m_preamble;
		private readonly Logger? Logger;

		#endregion

		#region Constructor...

		/// <summary>
		/// Uses an existing buffered stream as it is; logProvider only selects where the logger
		/// comes from.
		/// </summary>
		public SnmpWalkWriter(FileFormat format, BufferedBinaryStream output, bool ownStream, ILogProvider? logProvider = null)
		{
			Contract.NotNull(output);
			if (!output.CanWrite) throw new ArgumentException("The output stream must be writable", nameof(output));

			switch(format)
			{
				case FileFormat.Raw:
				case FileFormat.Walk:
				case FileFormat.Text:
					break;
				default:
					throw new ArgumentException($"Unknown format '{format}'", nameof(format));
			}

			if (format == FileFormat.Walk && !output.CanSeek)
			{
				throw new ArgumentException("The output stream must be seekable", nameof(output));
			}

			this.Logger = (logProvider ?? LogProviders.Default).CreateLogger<SnmpWalkWriter>();
			this.m_format = format;
			this.m_stream = output;
			this.m_ownsStream = ownStream;
		}

		/// <summary>
		/// Wraps a plain stream in a new BufferedBinaryStream; Dispose disposes that wrapper only
		/// when ownStream is true.
		/// </summary>
		public SnmpWalkWriter(FileFormat format, Stream output, bool ownStream = false)
		{
			Contract.NotNull(output);
			if (!output.CanWrite) throw new ArgumentException("The output stream must be writable", nameof(output));

			switch(format)
			{
				case FileFormat.Raw:
				case FileFormat.Walk:
				case FileFormat.Text:
					break;
				default:
					throw new ArgumentException("Unknown format '" + format.ToString() + "'", nameof(format));
			}

			if (format == FileFormat.Walk && !output.CanSeek)
			{
				throw new ArgumentException("The output stream must be seekable", nameof(output));
			}

			this.m_format = format;
			this.m_stream = new BufferedBinaryStream(output);
			this.m_ownsStream = ownStream;
		}

		/// <summary>
		/// File.Create creates or overwrites the file, and the writer always owns it. If setup
		/// throws, the file stream is disposed before the exception is rethrown.
		/// </summary>
		public SnmpWalkWriter(FileFormat format, string path)
		{
			switch(format)
			{
				case FileFormat.Raw:
				case FileFormat.Walk:
				case FileFormat.Text:
					break;
				default:
					throw new ArgumentException("Unknown format '" + format.ToString() + "'", nameof(format));
			}

			FileStream? stream = null;
			try
			{
				stream = File.Create(path);
				var bs = new BufferedBinaryStream(stream, 0);

				this.m_format = format;
				this.m_stream = bs;
				this.m_ownsStream = true;
				if (format == FileFormat.Text)
				{
					bs.Encoding = Encoding.UTF8;
					this.m_preamble = bs.Encoding.GetPreamble();
				}
			}
			catch (Exception)
			{
				stream?.Dispose();
				throw;
			}
		}

		#endregion

		#region Properties...

		public FileFormat Format => this.m_format;

		/// <summary>
		/// Returns 0 once the writer is disposed.
		/// </summary>
		public long Position => this.m_stream?.Position ?? 0;

		public long PacketsCount => this.m_packetsCount;

		public long PacketSize => this.m_packetsSize;

		public BufferedBinaryStream BaseStream => this.m_stream!;

		public bool OwnsStream => this.m_ownsStream;

		/// <summary>Returns true if WrapUp() should be called before the file is closed. Calling WrapUp() more than once on the same instance will fail</summary>
		public bool NeedsWrapUp => this.m_mustWrapUp;

		#endregion

		public static string GetExtension(FileFormat format)
		{
			return format switch
			{
				FileFormat.Raw => ".bin",
				FileFormat.Text => ".txt",
				FileFormat.Walk => ".wlk",
				_ => throw new ArgumentException($"Invalid format '{format}'", nameof(format)),
			};
		}

		/// <summary>Initializes the writer with the specified ip address and flags</summary>
		/// <param name="address"></param>
		/// <param name="community"></param>
		/// <param name="flags"></param>
		public void Initialize(IPAddress address, string? community, WalkFileFlags flags)
		{
			Contract.NotNull(address);

			var stream = this.m_stream;
			if (stream == null) ThrowHelper.ThrowObjectDisposedException(this);

			// we need to write the UTF8 byte order mark manually
			if (this.m_preamble != null && this.m_preamble.Length != 0)
			{
				stream!.Write(this.m_preamble, 0, this.m_preamble.Length);
			}

			// Raw output has no header and nothing to finish later.
			if (this.m_format == FileFormat.Raw)
			{
				this.m_mustWrapUp = false;
				return;
			}

			if (this.m_format == FileFormat.Text)
			{
				stream!.WriteLine($"# SNMPWalk of {address} started {DateTime.Now:o} on {Environment.MachineName}");
				this.m_mustWrapUp = true;
				return;
			}

			//SNMP WALK
			#region Walk Format...

			if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
			{
				// The IPv6 flag is forced on for IPv6 addresses, while an IPv4 address with that
				// flag set is rejected.
				flags |= WalkFileFlags.IPv6;
			}
			else if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && flags.HasFlag(WalkFileFlags.IPv6))
			{
				throw new ArgumentException($"The flags should not have WalkFileFlags.IPv6 set to 1 because {address} is an IPv4", nameof(flags));
			}
			community ??= "public";

			// Saved so WrapUp can seek back to the reserved header fields.
			this.m_headerOffset = stream!.Position;
			this.m_packetsCount = 0;
			this.m_packetsSize = 0;

			// must write the header...
			// there header is not compressed

			stream.WriteDWord(0x524B4C57); // WLKR
			// len counts the header bytes after the magic and length fields: 4 version, 4 flags, 8
			// start ticks, 8 end ticks and four 4-byte fields make 40, plus the address bytes and
			// a length-prefixed community. For IPv4 with "public" this is 40 + 4 + (1 + 6) = 51.
			int len = 40;

			// <IP_ADDRESS_BYTES>
			byte[] ip = address.GetAddressBytes();
			len += ip.Length;

			// <Len><COMMUNITY_BYTES>
			byte[] comm = Encoding.UTF8.GetBytes(community);
			len += comm.Length + 1;

			stream.WriteDWord(len);
			stream.WriteDWord(65536); // version
			stream.WriteDWord((int) flags);
			stream.WriteQWord((ulong) DateTime.Now.Ticks);
			// Zero placeholders for the end time, then status, data offset, meta offset and end
			// offset, all patched by WrapUp.
			stream.WriteQWord(0);
			stream.WriteDWord(0);
			stream.WriteDWord(0);
			stream.WriteDWord(0);
			stream.WriteDWord(0);

			stream.Write(ip, 0, ip.Length);
			stream.WriteByte((byte) comm.Length);
			stream.Write(comm, 0, comm.Length);

			this.m_mustWrapUp = true;

			#endregion
		}

		/// <summary>Add a collection of meta-data to the file header</summary>
		/// <param name="metas"></param>
		public void WriteMetaTable(IDictionary<string, string> metas)
		{
			Contract.NotNull(metas);

			var stream = this.m_stream;
			if (stream == null) ThrowHelper.ThrowObjectDisposedException(this);

			switch(this.m_format)
			{
				// Text writes each pair as a comment line, then jumps to the Raw case, which
				// returns; Raw writes no metadata.
				case FileFormat.Text:
				{
					foreach(var kvp in metas)
					{
						stream!.WriteLine("# " + kvp.Key + " = " + kvp.Value);
					}
					goto case FileFormat.Raw;
				}

				case FileFormat.Walk:
				{
					this.m_metaOffset = stream!.Position;
					stream.WriteDWord(0x4154454D); // META

					// Placeholder for the byte length of the entries, patched once they are
					// written.
					stream.WriteDWord(0);

					stream.WriteDWord(metas.Count);
					long posStart = stream.Position;
					foreach(string tmpKey in metas.Keys)
					{
						string tmpValue = metas[tmpKey];
						// Values are cut to 255 characters, and keys and values to 255 UTF-8 bytes.
						// Each key and value carries a single length byte.
						if (tmpValue != null && tmpValue.Length > 255) tmpValue = tmpValue.Substring(0, 255);

						byte[] strKey = Encoding.UTF8.GetBytes(tmpKey);
						int keyLen = Utf8Prefix(strKey);
						stream.WriteByte((byte) keyLen);
						stream.Write(strKey, 0, keyLen);

						// A null or empty value is stored as a zero length byte with no following
						// bytes.
						if (string.IsNullOrEmpty(tmpValue))
						{
							stream.WriteByte(0);
						}
						else
						{
							strKey = Encoding.UTF8.GetBytes(tmpValue);
							int valueLen = Utf8Prefix(strKey);
							stream.WriteByte((byte) valueLen);
							stream.Write(strKey, 0, valueLen);
						}
					}

					long posEnd = stream.Position;
					long len = posEnd - posStart;

					// Seeks back to the placeholder and stores the entry length, which excludes
					// the count field, then returns to the end so later sections follow.
					stream.Seek(m_metaOffset + 4, SeekOrigin.Begin);
					stream.WriteDWord(len);
					stream.Seek(posEnd, SeekOrigin.Begin);
					break;
				}
				case FileFormat.Raw: return;

				default: throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Returns how many leading bytes fit behind a single length byte without splitting a UTF-8
		/// character. Arrays of up to 255 bytes are kept whole; otherwise it starts at 255 and
		/// steps back while bytes[len] is a continuation byte (10xxxxxx). Example: 300 bytes where
		/// bytes[255] and bytes[254] are continuations and bytes[253] is a lead byte gives 253.
		/// </summary>
		private static int Utf8Prefix(byte[] bytes)
		{
			if (bytes.Length <= byte.MaxValue) return bytes.Length;
			int len = byte.MaxValue;
			while (len > 0 && (bytes[len] & 0xC0) == 0x80) len--;
			return len;
		}

		/// <summary>Start writing SNMP packets</summary>
		public void BeginPackets()
		{
			var stream = this.m_stream;
			if (stream == null) ThrowHelper.ThrowObjectDisposedException(this);

			// Only walk format has a packet section header; Raw and Text write nothing here.
			if (this.m_format == FileFormat.Walk)
			{
				if (this.m_dataOffset != 0) throw ThrowHelper.InvalidOperationException("BeginPackets already called before!");

				this.m_dataOffset = stream!.Position;
				stream.WriteDWord(0x53544B50); // PKTS
				// Size and count placeholders, filled by WrapUp.
				stream.WriteDWord(0);
				stream.WriteDWord(0);
			}
		}

		/// <summary>Write an SNMP packet</summary>
		public void WritePacket(SnmpPacket packet, TimeSpan time, int retries)
		{
			Contract.NotNull(packet);
			Contract.Positive(retries);

			var stream = this.m_stream;
			if (stream == null) ThrowHelper.ThrowObjectDisposedException(this);

			switch(this.m_format)
			{
				case FileFormat.Raw:
				{
					// Raw packets are concatenated with no framing.
					var data = packet.DumpDataBlocks();
					stream!.Write(data.Array!, data.Offset, data.Count);
					this.m_packetsSize += data.Count;
					break;
				}
				case FileFormat.Text:
				{
					// Text keeps only the first data block's text, or a comment line with the
					// error status when there is none.
					var blk = packet[0];
					if (blk != null)
						stream!.WriteLine(blk.ToString());
					else
						stream!.WriteLine($"# empty datablock ({packet.ErrorStatus})");
					break;
				}
				case FileFormat.Walk:
				{
					if (this.m_dataOffset == 0) throw new InvalidOperationException("You must call BeginPackets() before writing packets!");

					var data = packet.DumpDataBlocks();
					// Each walk record is 2 bytes length, 1 byte validity, 1 byte retries and 4
					// bytes time, an 8-byte prefix before the data.
					stream!.WriteWord(data.Count); // len		// note: ushort in native byte order.
					stream.WriteByte(packet.IsValid ? (byte) 1 : (byte) 0); // valid
					// Retries are clamped to the 0–255 range of one byte.
					stream.WriteByte((byte) ((retries > byte.MaxValue) ? byte.MaxValue : ((retries < 0) ? 0 : retries)));

					long ticks = time.Ticks;
					// Time is clamped to uint.MaxValue ticks, about 429.5 seconds.
					if (ticks > uint.MaxValue) ticks = uint.MaxValue;
					stream.WriteDWord(ticks); // time
					stream.Write(data); // data

					// Example: a 100-byte packet adds 108.
					this.m_packetsSize += data.Count + 8;
					break;
				}
				default:
				{
					throw new InvalidOperationException($"Unexpected file format '{this.m_format}'");
				}
			}
			// Counted in all three formats.
			++this.m_packetsCount;
		}

		/// <summary>Write an SNMP packet</summary>
		public async Task WritePacketAsync(SnmpPacket packet, TimeSpan time, int retries)
		{
			Contract.NotNull(packet);

			var stream = this.m_stream;
			if (stream == null) ThrowHelper.ThrowObjectDisposedException(this);

			switch (this.m_format)
			{
				case FileFormat.Raw:
				{
					var data = packet.DumpDataBlocks();
					await stream!.WriteAsync(data.Array!, data.Offset, data.Count).ConfigureAwait(false);
					this.m_packetsSize += data.Count;
					break;
				}
				case FileFormat.Text:
				{
					var blk = packet[0];
					byte[] line;
					if (blk != null)
						line = Encoding.UTF8.GetBytes(blk.ToString() + Environment.NewLine);
					else
						line = Encoding.UTF8.GetBytes($"# empty datablock ({packet.ErrorStatus})" + Environment.NewLine);
					await stream!.WriteAsync(line, 0, line.Length).ConfigureAwait(false);
					break;
				}
				case FileFormat.Walk:
				{
					if (this.m_dataOffset == 0) throw new InvalidOperationException("You must call BeginPackets() before writing packets!");

					// Writes the same record as WritePacket, built from separate byte arrays for
					// the async writes.
					var data = packet.DumpDataBlocks();
					byte[] tmp;

					tmp = BitConverter.GetBytes((ushort) data.Count);
					await stream!.WriteAsync(tmp, 0, tmp.Length).ConfigureAwait(false); // len		// note: ushort in native byte order.

					tmp = packet.IsValid ? new byte[] { 1 } : new byte[] { 0 };
					await stream.WriteAsync(tmp, 0, 1).ConfigureAwait(false); // valid

					tmp = new byte[] { (byte) ((retries > 255) ? 255 : ((retries < 0) ? 0 : retries)) };
					await stream.WriteAsync(tmp, 0, 1).ConfigureAwait(false);

					long ticks = time.Ticks;
					if (ticks > uint.MaxValue) ticks = uint.MaxValue;
					// GetBytes gives 8 bytes and only the first 4 are written, which on
					// little-endian platforms are the low 32 bits matching the clamp above.
					tmp = BitConverter.GetBytes(ticks);

					await stream.WriteAsync(tmp, 0, 4).ConfigureAwait(false); // time
					await stream.WriteAsync(data.Array!, data.Offset, data.Count).ConfigureAwait(false);

					this.m_packetsSize += data.Count + 8;
					break;
				}
				default:
				{
					throw new InvalidOperationException($"Unexpected file format '{this.m_format}'");
				}
			}
			++this.m_packetsCount;
		}

		public void WrapUp()
		{
			// Convenience overload that records a successful completion.
			WrapUp(WalkStatus.CompletedSuccessfully);
		}

		/// <summary>Stop writing and flushes the data currently in memory</summary>
		public void WrapUp(WalkStatus status)
		{
			var stream = this.m_stream;
			if (stream == null) ThrowHelper.ThrowObjectDisposedException(this);

			if (this.m_format != FileFormat.Raw)
			{
				if (this.m_format == FileFormat.Text)
				{
					// A status line is written only for the three abort statuses; other statuses
					// get just the end line.
					switch(status)
					{
						case WalkStatus.AbortedByUser: stream!.WriteLine("# STOPPED: ABORTED BY USER!"); break;
						case WalkStatus.AbortedInternalError: stream!.WriteLine("# STOPPED: INTERNAL ERROR!"); break;
						case WalkStatus.AbortedTooManyRetries: stream!.WriteLine("# STOPPED: TOO MANY RETRIES!"); break;
					}
					stream!.WriteLine($"# Ended {DateTime.Now} with {this.m_packetsCount:N0} packet(s) received");
				}
				else if (this.m_format == FileFormat.Walk)
				{
					// The current end becomes the offset of the DONE trailer.
					long pos = stream!.Position;

					// Offset 24 skips the magic, length, version, flags and start ticks
					// (4+4+4+4+8). The end ticks, status, data offset, meta offset and end offset
					// then follow in the order Initialize reserved them.
					stream.Seek(this.m_headerOffset + 24, SeekOrigin.Begin);
					stream.WriteQWord((ulong) DateTime.Now.Ticks);

					stream.WriteDWord((int) status);
					stream.WriteDWord(this.m_dataOffset);
					stream.WriteDWord(this.m_metaOffset);
					stream.WriteDWord(pos);

					// The PKTS fields are patched only if BeginPackets was called.
					if (this.m_dataOffset != 0)
					{
						stream.Seek(this.m_dataOffset + 4, SeekOrigin.Begin);
						// Stores the packet bytes plus 4, the width of the count field that
						// follows.
						stream.WriteDWord(this.m_packetsSize + 4);
						stream.WriteDWord(this.m_packetsCount);
					}
					// Returns to the end so the DONE trailer is appended after the last section.
					stream.Seek(pos, SeekOrigin.Begin);

					stream.WriteDWord(0x454E4F44); // DONE
					stream.WriteDWord(0);
				}
			}

			// Raw output reaches here directly and is only flushed.
			this.m_mustWrapUp = false;
			stream!.Flush();
		}

		public void Dispose()
		{
			// A writer disposed without WrapUp still gets its trailer, marked as an internal
			// error.
			if (this.m_mustWrapUp && this.m_stream != null)
			{
				WrapUp(WalkStatus.AbortedInternalError);
			}

			if (this.m_ownsStream)
			{
				this.m_stream?.Dispose();
			}
			// Clearing the stream makes later writes throw, and together with the cleared flag it
			// makes a second Dispose do nothing.
			this.m_stream = null;

			this.m_mustWrapUp = false;
		}

		public enum FileFormat
		{
			/// <summary>Packets are written sequentially in raw format</summary>
			Raw = 0,
			/// <summary>Packets are written sequentially in text format</summary>
			Text,
			/// <summary>Packets are written in the 'walk' format</summary>
			Walk
		}

		[Flags]
		public enum WalkFileFlags
		{
			Default = 0,		// default file flags
			SlowDevice = 1,      // walk writes could be slow (typically write on the network)
			IPv6 = 2,			// the ip address refers to an IPv6 device
			MultiFrame = 4       // the packets will be compressed using multi-framed compression
		}

		/// <summary>
		/// WrapUp stores the status value as a 4-byte field in the walk header.
		/// </summary>
		public enum WalkStatus
		{
			Running = 0,
			CompletedSuccessfully = 1,
			AbortedTooManyRetries = 2,
			AbortedInternalError = 3,
			AbortedByUser = 4,
		}
	}
}
