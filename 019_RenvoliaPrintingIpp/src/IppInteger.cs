using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Renvolia.Memory;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.Printing.Ipp
{
	public sealed class IppInteger : IppValue
	{

		/// <summary>
		/// Static fields initialize in textual order, so this must stay above Zero and One, or they
		/// would index a null array during type initialization.
		/// </summary>
		private static readonly IppInteger[] SmallIntegers = ComputeSmallIntegers();

		/// <summary>Constant with the value 0</summary>
		public static readonly IppInteger Zero = SmallIntegers[0];

		/// <summary>Constant with the value 1</summary>
		public static readonly IppInteger One = SmallIntegers[1];

		public static readonly IppInteger ThreeHundred = new(300);

		public static readonly IppInteger SixHundred = new(600);

		private static IppInteger[] ComputeSmallIntegers()
		{
			var tmp = new IppInteger[101];
			for (int i = 0; i < tmp.Length; i++) tmp[i] = new IppInteger(i);
			return tmp;
		}

		/// <summary>Returns a static instance with a value in the specified range</summary>
		public static IppInteger Return(int value)
		{
			// The unsigned cast rejects negatives in one compare: -1 becomes 4294967295, which is
			// above 101. Values 0..100, 300 and 600 return shared instances.
			if ((uint) value < (uint) SmallIntegers.Length) return SmallIntegers[value];
			switch (value)
			{
				case 300: return ThreeHundred;
				case 600: return SixHundred;
			}
			return new IppInteger(value);
		}

		public override IppTag Tag => IppTag.Integer;

		/// <summary>Raw value of the integer</summary>
		public int Value { get; }

		private IppInteger(int value)
		{
			this.Value = value;
		}

		public override string ToString() => StringConverters.ToString(this.Value);

		public override bool Equals(IppValue? value) => value is IppInteger other && this.Equals(other);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppInteger? value) => value is not null && value.Value == this.Value;

		public override int GetHashCode() => this.Value;

		/// <summary>Packs this value into a JSON value</summary>
		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver? resolver) => JsonNumber.Return(this.Value);

		public override void SerializeTo(ref BufferFormatter writer)
		{
			// length
			writer.WriteUInt16BE(4);
			// Negative values go out as two's complement through the uint cast.
			writer.WriteUInt32BE((uint) this.Value);
		}


		public static IppInteger ParseFrom(scoped in ReadOnlySpan<byte> value)
		{
			switch (value.Length)
			{
				// A zero-length value is accepted as 0.
				case 0: return Zero;
				// Big-endian decode. The shift into bit 31 makes FF FF FF FF decode to -1.
				case 4: return Return((value[0] << 24) | (value[1] << 16) | (value[2] << 8) | value[3]);
				default: throw new FormatException();
			}
		}

		/// <summary>Converts a duration into the IPP representation (which is encoded as an integer, of number of seconds)</summary>
		public static int ToTime(TimeSpan duration)
		{
			// Rounds half away from zero, then saturates. 1.5 s gives 2 and -1.5 s gives -2, and
			// spans beyond the int range clamp to int.MinValue or int.MaxValue.
			return (int) Math.Min(Math.Max(Math.Round(duration.TotalSeconds, MidpointRounding.AwayFromZero), int.MinValue), int.MaxValue);
		}

	}

}
