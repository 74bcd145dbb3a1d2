/*
 * Holds an IPP resolution made of X and Y values and a unit byte. Return hands out the shared
 * Dpi600 or Dpi300 instance when the arguments match exactly, and a new object otherwise.
 * ParseFrom goes through Return, so parsed values reuse those instances too. Equality compares all
 * three fields.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Globalization;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;

	public sealed class IppResolution : IppValue
	{

		public static readonly IppResolution Dpi600 = new IppResolution(600, 600, IppResolutionUnit.Dpi);
		public static readonly IppResolution Dpi300 = new IppResolution(300, 300, IppResolutionUnit.Dpi);

		public int X { get; }

		public int Y { get; }

		public IppResolutionUnit Unit { get; }

		public static IppResolution Return(int x, int y, IppResolutionUnit unit)
		{
			return x == 600 && y == 600 && unit == IppResolutionUnit.Dpi ? Dpi600
				: x == 300 && y == 300 && unit == IppResolutionUnit.Dpi ? Dpi300
				: new IppResolution(x, y, unit);
		}

		private IppResolution(int x, int y, IppResolutionUnit unit)
		{
			this.X = x;
			this.Y = y;
			this.Unit = unit;
		}

		public override IppTag Tag => IppTag.Resolution;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			// Reserves 11 bytes: a 2-byte length of 9, two 4-byte big-endian values and one unit
			// byte. Advance(11) then commits them.
			var dst = writer.GetSpanWriter(11);
			dst.WriteUInt16BE(9);
			dst.WriteInt32BE(this.X);
			dst.WriteInt32BE(this.Y);
			dst.WriteByte((byte) this.Unit);
			writer.Advance(11);
		}

		public static IppResolution ParseFrom(in ReadOnlySpan<byte> value)
		{
			// Accepts only the 9-byte body with no length prefix; any other size throws a
			// FormatException without a message.
			if (value.Length == 9)
			{
				var reader = new SpanReader(value);
				int x = reader.ReadInt32BE();
				int y = reader.ReadInt32BE();
				var unit = (IppResolutionUnit) reader.ReadByte();
				return Return(x, y, unit);
			}
			throw new FormatException();
		}

		public override string ToString()
		{
			// Equal axes print once: 600 by 600 gives "600" plus the unit name, while 600 by 300
			// gives "600x300" plus the unit name.
			return this.X != this.Y ? $"{this.X}x{this.Y}{this.Unit}" : $"{this.X}{this.Unit}";
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppResolution x && Equals(x);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppResolution value)
		{
			return value.X == this.X
				&& value.Y == this.Y
				&& value.Unit == this.Unit;
		}

		public override int GetHashCode()
		{
			return unchecked(((byte)this.Unit * 31) ^ this.X) * 31 ^ this.Y;
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return($"{this.X.ToString(CultureHelpers.Invariant)}x{this.Y.ToString(CultureHelpers.Invariant)}.{this.Unit}");
		}

	}

}
