using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Renvolia.Memory;
using Renvolia.Serialization.Json;

namespace Renvolia.Printing.Ipp;

/// <summary>IPP Enum (32-bits integer)</summary>
[SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
public sealed class IppEnum : IppValue
{

	/// <summary>List of small integers from 0 to 31</summary>
	private static readonly IppEnum[] SmallIntegers = ComputeSmallIntegers();

	/// <summary>Zero is often used for bitmasks of no options</summary>
	public static readonly IppEnum Zero = SmallIntegers[0];

	#region Constructors...

	private static IppEnum[] ComputeSmallIntegers()
	{
		var tmp = new IppEnum[32];
		for (int i = 0; i < tmp.Length; i++)
		{
			tmp[i] = new IppEnum(i);
		}
		return tmp;
	}

	/// <summary>Return a cached instance of a Enum that is likely to be reused</summary>
	public static IppEnum Return(int value)
	{
		// The unsigned cast turns negative values into large ones, so one comparison rejects both
		// negatives and values of 32 or more.
		return unchecked((uint) value) < SmallIntegers.Length ? SmallIntegers[value] : new IppEnum(value);
	}

	#endregion

	/// <inheritdoc />
	public override IppTag Tag => IppTag.Enum;

	/// <summary>Raw integer</summary>
	public int Value { get; }

	private IppEnum(int value)
	{
		this.Value = value;
	}

	/// <summary>Convert this value to a C# enum</summary>
	/// <typeparam name="TEnum">C# type of the enum with the same underlying numeric value</typeparam>
	public TEnum As<TEnum>() where TEnum : struct, Enum
	{
		// Unboxing works only when TEnum's underlying type is int; other underlying types throw
		// InvalidCastException.
		return (TEnum) (object) this.Value;
	}

	/// <inheritdoc />
	public override string ToString()
	{
		// The pipes set enum values apart from plain integers in dumps.
		return "|" + this.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
	}

	/// <inheritdoc />
	public override bool Equals(IppValue? value)
	{
		return value is IppEnum i && Equals(i);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public bool Equals(IppEnum value)
	{
		return value.Value == this.Value;
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// Stays consistent with Equals, since equal values give equal hashes; 0 hashes to -1.
		return ~this.Value;
	}

	/// <inheritdoc />
	public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
	{
		return JsonNumber.Return(this.Value);
	}

	/// <inheritdoc />
	public override void SerializeTo(ref BufferFormatter writer)
	{
		writer.WriteUInt16BE(4);
		// Negative values go out as two's complement, so -1 is written FF FF FF FF.
		writer.WriteUInt32BE((uint) this.Value);
	}

	/// <summary>Parse a buffer of bytes into an IppEnum</summary>
	public static IppEnum ParseFrom(in ReadOnlySpan<byte> value)
	{
		return value.Length switch
		{
			0 => Zero,
			4 => Return((value[0] << 24) | (value[ 1] << 16) | (value[ 2] << 8) | value[ 3]),
			_ => throw new FormatException()
		};
	}

}
