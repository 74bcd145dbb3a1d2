/*
 * Encodes a Log as one binary record: a 32-byte header followed by the UTF-8 thread, module,
 * message, exception and extra text, back to back. WriteTo measures the strings, fills the header
 * through the Map struct laid over the buffer and copies the text after it; GetByteCount gives the
 * same size in advance. Readers find each string from the header's sizes and rebuild the timestamp
 * from an origin instant given by the caller, so writing and reading need the same origin.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Renvolia;
using Renvolia.Diagnostics.Logging;
using Renvolia.Logging.Distributed;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Text;
using NodaTime;

namespace Renvolia.Logging.Distributed.Stores
{
	public readonly partial struct TextLogEntry
	{

		/// <summary>
		/// Equals Map.SizeOf and the packed size of Map's fields: 1 + 1 + 2 + 8 + 5 × 4 = 32.
		/// </summary>
		private const int SIZE_OF_HEADER = 32;

		/// <summary>
		/// DeltaNanos is stored in nanoseconds; dividing by 100 gives BCL ticks back.
		/// </summary>
		private const ulong NANOS_PER_BCL_TICK = 100;

		public readonly Slice Buffer;

		public LogLevel Level => (LogLevel) AsMap().Level;

		public Utf8String Thread => GetUtf8String(AsMap().Thread);

		public Utf8String Module => GetUtf8String(AsMap().Module);

		public Utf8String Message => GetUtf8String(AsMap().Message);

		public Utf8String Exception => GetUtf8String(AsMap().Exception);

		public Utf8String Extra => GetUtf8String(AsMap().Extra);

		public TextLogEntry(Slice buffer)
		{
			this.Buffer = buffer;
		}

		/// <summary>
		/// Timestamp is origin plus the stored delta, shown at the stored offset.
		/// </summary>
		public OffsetDateTime GetServerTimeStamp(Instant origin)
		{
			ref var map = ref AsMap();
			return (origin + map.TimeStampDelta).WithOffset(map.TimeZoneOffset);
		}

		/// <summary>
		/// The id comes from the caller, not the record, and is narrowed to int; Thread and Module
		/// are read with the given table, Message always without one.
		/// </summary>
		public Log ToLog(long id, Instant origin, StringTable table = default)
		{
			ref var map = ref AsMap();
			return new Log()
			{
				Identifier = (int) id,
				Type = LogType.TEXT,
				Level = (LogLevel) map.Level,
				ServerTimeStamp = (origin + map.TimeStampDelta).WithOffset(map.TimeZoneOffset),
				Thread = GetStringOrEmpty(map.Thread, table),
				Module = GetStringOrEmpty(map.Module, table),
				Message = GetStringOrEmpty(map.Message, null),
				Exception = GetStringOrNull(map.Exception),
				AdditionalMessage = GetStringOrNull(map.Extra),
			};
		}

		private static unsafe void AppendUtf8String(ref Map map, ref byte* ptr, string txt, int byteCount)
		{
			// A zero byteCount skips the string, which also covers null text since WriteTo
			// measures null as empty; ptr advances by exactly the counted bytes so the next string
			// lands where Map expects it.
			if (byteCount > 0)
			{
				fixed(char* ptrTxt = txt)
				{
					Encoding.UTF8.GetBytes(ptrTxt, txt.Length, ptr, byteCount);
				}
				ptr += byteCount;
			}
		}

		public static unsafe TextLogEntry WriteTo(ref SliceWriter writer, Log log, Instant origin)
		{
			var utf8 = Encoding.UTF8;
			int txtSize = utf8.GetByteCount(log.Thread ?? "");
			int modSize = utf8.GetByteCount(log.Module ?? "");
			int msgSize = utf8.GetByteCount(log.Message ?? "");
			int excSize = utf8.GetByteCount(log.Exception ?? "");
			int extSize = utf8.GetByteCount(log.AdditionalMessage ?? "");

			// For Thread "T1", Module "Db", Message "Hi" and no exception or extra, the record is
			// 32 + 2 + 2 + 2 = 38 bytes.
			int bufSize = SIZE_OF_HEADER
			              + txtSize
			              + modSize
			              + msgSize
			              + excSize
			              + extSize;

			var buf = writer.Allocate(bufSize);

			// The header is written in place over the first 32 bytes of the allocated slice.
			ref var map = ref Unsafe.AsRef<Map>(Unsafe.AsPointer(ref buf.DangerousGetPinnableReference()));
			map.Type = 1;
			map.Level = (sbyte) log.Level;
			var ts = log.ServerTimeStamp;
			// Offset in minutes: +02:00 is 7,200,000 ms / 60,000 = 120.
			map.TzOffset = (short) (ts.Offset.Milliseconds / NodaConstants.MillisecondsPerMinute); // msec / min
			// The delta goes from 100-ns ticks to nanoseconds and is cast to ulong, so it
			// round-trips only for timestamps at or after origin.
			map.DeltaNanos = (ulong) ((ts.ToInstant() - origin).BclCompatibleTicks * NodaConstants.NanosecondsPerTick);
			map.ThreadSize = txtSize;
			map.ModuleSize = modSize;
			map.MessageSize = msgSize;
			map.ExceptionSize = excSize;
			map.ExtraSize = extSize;

			byte* ptr = ((byte*) Unsafe.AsPointer(ref map)) + SIZE_OF_HEADER;

			// This order must match Map's Thread, Module, Message, Exception, Extra offsets.
			AppendUtf8String(ref map, ref ptr,  log.Thread, txtSize);
			AppendUtf8String(ref map, ref ptr, log.Module, modSize);
			AppendUtf8String(ref map, ref ptr, log.Message, msgSize);
			AppendUtf8String(ref map, ref ptr, log.Exception, excSize);
			AppendUtf8String(ref map, ref ptr, log.AdditionalMessage, extSize);

			return new TextLogEntry(buf);
		}

		/// <summary>
		/// Same total as WriteTo's bufSize, so callers can reserve room before writing.
		/// </summary>
		public static int GetByteCount(Log log)
		{
			var utf8 = Encoding.UTF8;
			return SIZE_OF_HEADER
			       + utf8.GetByteCount(log.Thread ?? "")
			       + utf8.GetByteCount(log.Module ?? "")
			       + utf8.GetByteCount(log.Message ?? "")
			       + utf8.GetByteCount(log.Exception ?? "")
			       + utf8.GetByteCount(log.AdditionalMessage ?? "");
		}

		/// <summary>Lightweight representation of a shared log, mapped to a binary blob</summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		private struct Map
		{
			/// <summary>Size of the header, in bytes</summary>
			public const int SizeOf = 32;

			/// <summary>Type de log (text, binaire,...)</summary>
			public byte Type;

			/// <summary>Niveau de log</summary>
			public sbyte Level;

			/// <summary>Timezone offset of this log, in minutes</summary>
			public short TzOffset;

			/// <summary>Nanoseconds past to origin</summary>
			public ulong DeltaNanos;

			/// <summary>Size of the 'thread' text</summary>
			public int ThreadSize;

			public int ModuleSize;

			public int MessageSize;

			public int ExceptionSize;

			public int ExtraSize;

			/// <summary>
			/// Sits at offset 32, where the thread text begins, and is not counted in SizeOf.
			/// </summary>
			public byte StringDataStart;

			/// <summary>
			/// Turns nanoseconds back into ticks: 1,500 ns gives 15 ticks.
			/// </summary>
			public Duration TimeStampDelta => Duration.FromTicks((long) (this.DeltaNanos / NANOS_PER_BCL_TICK));

			/// <summary>
			/// 120 stored minutes becomes an offset of +02:00.
			/// </summary>
			public Offset TimeZoneOffset => Offset.FromTicks(this.TzOffset * TimeSpan.TicksPerMinute);

			public (int Start, int Size) Thread => (SizeOf, this.ThreadSize);

			/// <summary>
			/// Each string starts where the previous one ends: with ThreadSize 2, Module starts at
			/// 34 and Message at 34 + ModuleSize.
			/// </summary>
			public (int Start, int Size) Module => (SizeOf + this.ThreadSize, this.ModuleSize);

			public (int Start, int Size) Message => (SizeOf + this.ThreadSize + this.ModuleSize, this.MessageSize);

			public (int Start, int Size) Exception => (SizeOf + this.ThreadSize + this.ModuleSize + this.MessageSize, this.ExceptionSize);

			public (int Start, int Size) Extra => (SizeOf + this.ThreadSize + this.ModuleSize + this.MessageSize + this.ExceptionSize, this.ExtraSize);

		}

	}
}
