/*
 * Stores one captured SNMP walk as a possibly compressed binary buffer, together with its host id,
 * tags and creation instant, and turns that buffer into text or into a plain byte stream. Both
 * readers first decompress according to the given format (LZ4 by default). They then walk a run of
 * records, each an 8-byte header whose first two bytes give the payload length followed by that
 * many payload bytes, until the four MetaDelimiter bytes appear. ToHumanReadable also reads the
 * section after the delimiter: two 32-bit numbers, then length-prefixed key/value strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Renvolia.IO.Compression;
using Renvolia.Networking.Snmp;
using NodaTime;

namespace Renvolia.Monitoring.Walking
{
	public class SnmpWalk
	{

			public Slice RawData { get; }

			public IEnumerable<string> Tags { get; }

			public Instant CreationDate { get; }

			public Guid HostId { get; }

			public SnmpWalk(Slice rawData, Guid hostId, IEnumerable<string> tags, Instant creation)
			{
				this.RawData = rawData;
				this.Tags = tags;
				this.CreationDate = creation;
				this.HostId = hostId;
			}

			public string ToHumanReadable(CompressionFormat format = CompressionFormat.Lz4)
			{
				return ToHumanReadable(this.RawData, format);
			}

			/// <summary>
			/// Collects the output of the TextWriter overload into a single string.
			/// </summary>
			public static string ToHumanReadable(Slice rawData, CompressionFormat format = CompressionFormat.Lz4)
			{
				using(var strw = new StringWriter())
				{
					ToHumanReadable(rawData, strw, format);
					return strw.ToString();
				}
			}

			public static void ToHumanReadable(Slice rawData, TextWriter output, CompressionFormat format = CompressionFormat.Lz4)
			{
				Slice src;

				switch(format)
				{
					case CompressionFormat.NotCompressed:
						src = rawData;
						break;
					case CompressionFormat.Lz4:
						src = LZ4.DecompressUnknownOutputSize(rawData.Array, rawData.Offset, rawData.Count).AsSlice();
						break;
					case CompressionFormat.Gzip:
						src = GZipHelper.DecompressBuffer(rawData.Array, rawData.Offset, rawData.Count).AsSlice();
						break;
					default:
						throw new InvalidOperationException(string.Format("unknown compression format {0}", format));
				}
				int pos = 0;

				StringBuilder sb = new StringBuilder();
				// The loop has no end-of-buffer check, so the record list must end with the
				// MetaDelimiter bytes.
				while(!IsMetaDelimiter(src, pos))
				{
					var len = src.ReadUInt16(pos, 2);
					// Moves to offset 3; the header byte at offset 2 is not read.
					pos += 3;

					var retry = src[pos];
					pos += 1;

					var elapsedMs = src.ReadUInt32(pos, 4);
					pos += 4;

					var block = SnmpDataBlock.Parse(src.Substring(pos), 0);
					sb.Append(block);
					// Timing is shown only for slow or retried requests: 30 ms with no retry adds
					// nothing, while 120 ms with 2 retries adds "\t// 120ms [R=2]".
					if(elapsedMs >= 50 || retry > 0)
					{
						sb.Append("\t// ").Append(elapsedMs).Append("ms");
					}
					if(retry > 0)
					{
						sb.Append(" [R=").Append(retry).Append(']');
					}
					sb.AppendLine();

					// Flushing once the builder holds 4096 characters keeps memory bounded for
					// long walks.
					if(sb.Length >= 4096)
					{
						output.Write(sb.ToString());
						sb.Clear();
					}

					// The payload length excludes the 8 header bytes that have already been
					// skipped.
					pos += len;
				}

				// meta
				pos += 4;
				// The delimiter's four bytes are skipped first; the next two 32-bit values are
				// read but not printed.
				var numResults = src.ReadUInt32(pos, 4);
				pos += 4;
				var elapsedTotal = src.ReadUInt32(pos, 4);
				pos += 4;

				sb.AppendLine("{");
				int count = 0;
				// Each entry is a one-byte length plus a UTF-8 key, then a one-byte length plus a
				// UTF-8 value, so each string is at most 255 bytes.
				while(pos + 1 < src.Count)
				{
					var len = src[pos]; pos += 1;
					string key = Encoding.UTF8.GetString(src.Array, src.Offset + pos, len); pos += len;
					len = src[pos]; pos += 1;
					string value = Encoding.UTF8.GetString(src.Array, src.Offset + pos, len); pos += len;
					++count;
					sb.Append("\t{ ").Append(key).Append(": ").Append(value).AppendLine(" }");
				}

				sb.AppendLine("}");

				output.Write(sb.ToString());
			}

			public static void ConvertToLegacyFormat(Stream output, Slice rawData, CompressionFormat format = CompressionFormat.Lz4)
			{
				Slice src;

				switch(format)
				{
					case CompressionFormat.NotCompressed:
						src = rawData;
						break;
					case CompressionFormat.Lz4:
						src = LZ4.DecompressUnknownOutputSize(rawData.Array, rawData.Offset, rawData.Count).AsSlice();
						break;
					case CompressionFormat.Gzip:
						src = GZipHelper.DecompressBuffer(rawData.Array, rawData.Offset, rawData.Count).AsSlice();
						break;
					default:
						throw new InvalidOperationException(string.Format("unknown compression format {0}", format));
				}
				int pos = 0;
				while(!IsMetaDelimiter(src, pos))
				{
					var len = src.ReadUInt16(pos, 2);

					// Skips the whole 8-byte header and copies only payloads, so the output holds
					// records back to back with no lengths, timings or meta section.
					pos += 8;

					Slice data = src.Substring(pos, len);
					pos += len;

					output.Write(data.Array, data.Offset, data.Count);
				}

			}

			/// <summary>
			/// The four bytes of this int in the machine's byte order, as BitConverter returns
			/// them; they mark the end of the records.
			/// </summary>
			public static readonly byte[] MetaDelimiter = BitConverter.GetBytes(0x4154454D);

			public static bool IsMetaDelimiter(Slice src, int pos)
			{
				// Reads four bytes starting at pos, so pos + 3 must lie inside src.
				return src[pos] == MetaDelimiter[0] && src[pos + 1] == MetaDelimiter[1] && src[pos + 2] == MetaDelimiter[2] && src[pos + 3] == MetaDelimiter[3];
			}

	}

}
