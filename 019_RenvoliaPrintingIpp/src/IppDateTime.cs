/*
 * Converts IPP dateTime attribute values between DateTimeOffset and an 11-byte wire form, and
 * exposes them as text and JSON. ParseFrom reads the fields in order and builds the instance
 * through Return, which hands back shared instances for the minimum and epoch values. SerializeTo
 * writes a two-byte length and then the same field layout. Equality and hashing follow the wrapped
 * DateTimeOffset.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Renvolia.Memory;
using Renvolia.Serialization.Json;

namespace Renvolia.Printing.Ipp;

/// <summary>IPP DateTime</summary>
[SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
public sealed class IppDateTime : IppValue
{
	#region Constants...

	private static readonly DateTimeOffset DateTimeEpoch = new(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

	#endregion

	#region Constructors...

	public static readonly IppDateTime MinValue = new(DateTimeOffset.MinValue);

	public static readonly IppDateTime Epoch = new(DateTimeEpoch);

	/// <summary>Return a cached instance of a DateTime that is likely to be reused</summary>
	public static IppDateTime Return(DateTimeOffset value)
	{
		if (value == DateTimeOffset.MinValue) return MinValue;
		if (value == DateTimeEpoch) return Epoch;
		return new IppDateTime(value);
	}

	private IppDateTime(DateTimeOffset value)
	{
		this.Value = value;
	}

	#endregion

	public DateTimeOffset Value { get; }

	/// <inheritdoc />
	public override IppTag Tag => IppTag.DateTime;

	/// <inheritdoc />
	public override void SerializeTo(ref BufferFormatter writer)
	{
		// Reserves 13 bytes: the 2-byte length prefix plus the 11 value bytes, matching the
		// Advance below.
		var span = writer.GetSpanWriter(8 + 5);
		span.WriteUInt16BE(11);
		var dt = this.Value;
		span.WriteUInt16BE(checked((ushort) dt.Year));
		span.WriteByte((byte) dt.Month);
		span.WriteByte((byte) dt.Day);
		span.WriteByte((byte) dt.Hour);
		span.WriteByte((byte) dt.Minute);
		span.WriteByte((byte) dt.Second);
		// Only tenths of a second are kept, so 987 ms is written as 9 and parses back as 900 ms.
		span.WriteByte((byte) (dt.Millisecond / 100));
		var offset = this.Value.Offset;
		// The offset goes out as a sign byte followed by absolute hours and minutes, so -05:30
		// becomes '-', 5, 30.
		span.WriteByte(offset < TimeSpan.Zero ? '-' : '+');
		span.WriteByte((byte) Math.Abs(offset.Hours));
		span.WriteByte((byte) Math.Abs(offset.Minutes));
		writer.Advance(8 + 5);
	}

	/// <summary>Parse a buffer for a new DateTime value</summary>
	public static IppDateTime ParseFrom(in ReadOnlySpan<byte> value)
	{
		// The length prefix is not part of this span, so exactly the 11 value bytes are expected.
		if (value.Length != 8 + 3)
		{
			throw new FormatException("Invalid size for IPP DateTime");
		}

		var reader = new SpanReader(value);
		int year = reader.ReadUInt16BE();
		int month = reader.ReadByte();
		int day = reader.ReadByte();
		int hour = reader.ReadByte();
		int minute = reader.ReadByte();
		int seconds = reader.ReadByte();
		int ms = reader.ReadByte() * 100;
		int os = reader.ReadByte() == '-' ? -1 : +1;
		int hours = reader.ReadByte();
		int mins = reader.ReadByte();

		// The offset is rebuilt in minutes; '-', 5, 30 gives -1 * (5 * 60 + 30) = -330.
		return Return(new DateTimeOffset(year, month, day, hour, minute, seconds, ms, TimeSpan.FromMinutes(os * (hours * 60 + mins))));
	}

	/// <inheritdoc />
	public override string ToString()
	{
		return this.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <inheritdoc />
	public override bool Equals(IppValue? value)
	{
		return value is IppDateTime dt && Equals(dt);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool Equals(IppDateTime value)
	{
		return value.Value == this.Value;
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		return this.Value.GetHashCode();
	}

	/// <inheritdoc />
	public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
	{
		return JsonDateTime.Return(this.Value);
	}

}
