/*
 * Holds an IPP rangeOfInteger as two signed 32-bit bounds. It is serialized as a 2-byte length of
 * 8 followed by both bounds big-endian, and parsed back from exactly those 8 value bytes.
 * Instances come only from Return, ParseFrom or the two static presets, and compare equal when
 * both bounds match.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	[DebuggerDisplay("{From}..{To}")]
	public sealed class IppRangeOfInteger : IppValue
	{
		public int From { get; }

		public int To { get; }

		private IppRangeOfInteger(int from, int to)
		{
			this.From = from;
			this.To = to;
		}

		public static IppRangeOfInteger Return(int from, int to) => new IppRangeOfInteger(from, to);

		public override IppTag Tag => IppTag.RangeOfInteger;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			// Reserves 10 bytes (2 for the length, 4 per bound) and fills them in place;
			// Advance(10) then moves the writer past exactly what was written.
			var dst = writer.GetSpanWriter(10);
			dst.WriteUInt16BE(8);
			dst.WriteInt32BE(this.From);
			dst.WriteInt32BE(this.To);
			writer.Advance(10);
		}

		public static IppRangeOfInteger ParseFrom(in ReadOnlySpan<byte> value)
		{
			if (value.Length == 8)
			{
				var reader = new SpanReader(value);
				// Each bound is read unsigned and cast to int, so in the default unchecked context
				// FF FF FF FF comes back as -1.
				int min = (int)reader.ReadUInt32BE();
				int max = (int)reader.ReadUInt32BE();
				return new IppRangeOfInteger(min, max);
			}
			throw new FormatException("Invalid size for Ipp RangeOfInteger");
		}

		public override string ToString()
		{
			return StringConverters.ToString(this.From) + "-" + StringConverters.ToString(this.To);
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppRangeOfInteger x && Equals(x);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppRangeOfInteger value) => value.From == this.From && value.To == this.To;

		/// <summary>
		/// Parsed as (From * 31) ^ To; for the range 1..5 that is 31 ^ 5 = 26.
		/// </summary>
		public override int GetHashCode() => this.From * 31 ^ this.To;

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => JsonArray.Create(JsonNumber.Return(this.From), JsonNumber.Return(this.To));

		public static readonly IppRangeOfInteger Empty = new IppRangeOfInteger(0, 0);
		public static readonly IppRangeOfInteger Positives = new IppRangeOfInteger(0, int.MaxValue);
	}

}
