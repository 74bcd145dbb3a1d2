/*
 * Extension methods that check a PdfValue against one expected concrete type and unwrap it. Each
 * Expect method returns the value when it already has the wanted type, returns null when the value
 * is missing and not required, and otherwise throws an ArgumentException built by the Error_
 * helpers at the end. The Decode methods call an Expect method and then read the primitive from
 * the result, so they share its missing and mismatch rules. The TryAdapt methods never throw and
 * return null on any mismatch.
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF;

using System;
using System.Runtime.CompilerServices;

public static class PdfValueExtensions
{

	public static PdfBoolean? ExpectBoolean(this PdfValue? value, bool required = false)
	{
		if (value is PdfBoolean b) return b;
		// A null reference and a PdfValue whose Type is Null both count as missing, so an explicit
		// PDF null behaves like an absent entry.
		if (value == null || value.Type == PdfValueType.Null)
		{
			if (required) throw Error_MissingRequiredValueOfType(PdfValueType.Boolean);
			return null;
		}

		// Any other type ends here, for example a PdfNumber where a boolean was expected, so a
		// wrong type throws even when required is false.
		throw Error_InvalidPdfValueType(value, PdfValueType.Boolean);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool? DecodeAsBoolean(this PdfValue? value, bool required = false)
	{
		return value.ExpectBoolean(required)?.Value;
	}

	public static PdfNumber? ExpectNumber(this PdfValue? value, bool required = false)
	{
		if (value is PdfNumber number) return number;
		if (value == null || value.Type == PdfValueType.Null)
		{
			if (required) throw Error_MissingRequiredValueOfType(PdfValueType.Number);
			return null;
		}

		throw Error_InvalidPdfValueType(value, PdfValueType.Number);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int DecodeAsInt32(this PdfValue? value)
	{
		// Passing required as true makes ExpectNumber throw rather than return null, so the result
		// can be dereferenced directly.
		return value.ExpectNumber(true)!.ReadAsInt32();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int? DecodeAsInt32(this PdfValue? value, bool required)
	{
		return value.ExpectNumber(required)?.ReadAsInt32();
	}
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int? TryAdaptToInt32(this PdfValue? value)
	{
		// Unlike DecodeAsInt32, a missing value or one of another type yields null instead of an
		// exception.
		return value is PdfNumber n ? n.ReadAsInt32() : null;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static long DecodeAsInt64(this PdfValue? value)
	{
		return value.ExpectNumber(true)!.ReadAsInt64();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static long? DecodeAsInt64(this PdfValue? value, bool required)
	{
		return value.ExpectNumber(required)?.ReadAsInt64();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static double? DecodeAsDouble(this PdfValue? value)
	{
		// Required is fixed to true, so a missing value throws, and the nullable return type never
		// actually carries null here.
		return value.ExpectNumber(true)!.ReadAsDouble();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static double? DecodeAsDouble(this PdfValue? value, bool required)
	{
		return value.ExpectNumber(required)?.ReadAsDouble();
	}

	public static PdfString? ExpectString(this PdfValue? value, bool required = false)
	{
		if (value is PdfString text) return text;
		if (value == null || value.Type == PdfValueType.Null)
		{
			if (required) throw Error_MissingRequiredValueOfType(PdfValueType.String);
			return null;
		}

		throw Error_InvalidPdfValueType(value, PdfValueType.String);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static string DecodeAsString(this PdfValue? value)
	{
		return value.ExpectString(true)!.Value;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static string? DecodeAsString(this PdfValue? value, bool required)
	{
		return value.ExpectString(required)?.Value;
	}
	
	public static PdfDict? ExpectDictionary(this PdfValue? value, bool required = false)
	{
		if (value is PdfDict dict) return dict;
		if (value == null || value.Type == PdfValueType.Null)
		{
			if (required) throw Error_MissingRequiredValueOfType(PdfValueType.Dict);
			return null;
		}

		throw Error_InvalidPdfValueType(value, PdfValueType.Dict);
	}
	
	/// <summary>
	/// Three textual kinds are accepted: literal strings, hex strings decoded to text, and names.
	/// Every other type yields null without throwing.
	/// </summary>
	internal static string? TryAdaptToString(this PdfValue? value)
	{
		return value switch
		{
			PdfString s => s.Value,
			PdfHexString hs => hs.DecodeAsString(),
			PdfName n => n.Value,
			_ => null
		};
	}

	public static PdfArray ExpectArray(this PdfValue? value, bool required = false)
	{
		if (value is PdfArray array) return array;
		if (value == null || value.Type == PdfValueType.Null)
		{
			if (required) throw Error_MissingRequiredValueOfType(PdfValueType.Array);
			// The declared return type is non-nullable, but this path still returns null, so
			// callers that pass required as false must test the result.
			return null!;
		}

		throw Error_InvalidPdfValueType(value, PdfValueType.Array);
	}

	public static PdfStream ExpectStream(this PdfValue? value, bool required = false)
	{
		if (value is PdfStream s) return s;
		if (value == null || value.Type == PdfValueType.Null)
		{
			if (required) throw Error_MissingRequiredValueOfType(PdfValueType.Stream);
			return null!;
		}

		throw Error_InvalidPdfValueType(value, PdfValueType.Stream);
	}

	#region Exceptions...

	/// <summary>
	/// The helpers return the exception instead of throwing it, so each call site reads "throw" and
	/// flow analysis sees the path end. NoInlining keeps the message building out of the small
	/// inlined callers.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static Exception Error_MissingRequiredValueOfType(PdfValueType expected)
		=> new ArgumentException("Missing required " + expected + " PDF object.");

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static Exception Error_MissingRequiredField(string name, PdfValueType expected)
		=> new ArgumentException("Missing required field '" + name + "' of type " + expected + " in PDF object.");

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static Exception Error_InvalidPdfValueType(PdfValue value, PdfValueType expected)
		=> new ArgumentException("Expected " + expected + " PDF object, but found type " + value.Type + " instead.");

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static Exception Error_InvalidFieldType(string name, PdfValue value, PdfValueType expected)
		=> new ArgumentException("Expected field '" + name + "' of type " + expected + " in PDF object, but found type " + value.Type + " instead.");

	/// <summary>
	/// The index names the offending element's position in the array, for example offset 2 for the
	/// third element.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static Exception Error_InvalidIndexType(int index, PdfValue value, PdfValueType expected)
		=> new ArgumentException($"Expected element of type {expected} at offset {index} in PDF array, but found type {value.Type} instead.");

	#endregion

}
