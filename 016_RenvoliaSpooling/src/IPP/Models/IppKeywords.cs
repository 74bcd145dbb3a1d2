/*
 * Converts between IPP keyword strings and enum values using per-type lookup tables in
 * KeywordArrays, keyed by the enum's simple type name. The static fields hold those simple names
 * so callers can use them as the same keys. Enum to keyword indexes the table by the enum's
 * integer value. Keyword to enum hashes the string into a slot and confirms it by equality. Every
 * lookup needs the type's table, and the string-to-enum direction also needs its multiplier,
 * registered under that name.
 */
namespace Renvolia.Spooling.IPP.Models
{
	using System;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;

	public static class IppKeywords
	{
		/// <summary>
		/// Type.Name has no namespace, so two enums with the same simple name would map to the same
		/// key.
		/// </summary>
		public static readonly string JobStateReason = typeof(JobStateReason).Name;
		public static readonly string Compression = typeof(Compression).Name;
		public static readonly string MultipleDocHandling = typeof(MultipleDocHandling).Name;
		public static readonly string Sides = typeof(Sides).Name;

		public static readonly string ColorMode = typeof(ColorMode).Name;
		public static readonly string WhichJobs = typeof(WhichJobs).Name;
		public static readonly string UriAuthSupported = typeof(UriAuthSupported).Name;
		public static readonly string UriSecuSupported = typeof(UriSecuSupported).Name;
		public static readonly string PrinterStateReasons = typeof(PrinterStateReasons).Name;
		public static readonly string IppVersions = typeof(IppVersions).Name;
		public static readonly string PdlOverrideSupported = typeof(PdlOverrideSupported).Name;

		public static readonly string PrinterAttributes = typeof(PrinterAttributes).Name;
		public static readonly string JobAttributes = typeof(JobAttributes).Name;
		public static readonly string OperationAttributes = typeof(OperationAttributes).Name;
		public static readonly string JobTemplatesAttributes = typeof(JobTemplatesAttributes).Name;
		public static readonly string PrtJobTemplatesAttributes = typeof(PrtJobTemplatesAttributes).Name;
		public static readonly string JobDescAttributes = typeof(JobDescAttributes).Name;
		public static readonly string PrinterDescriptionAttributes = typeof(PrinterDescriptionAttributes).Name;


		/// <summary>
		/// An AsciiString is returned as is, and a string becomes a writable AsciiString. An enum
		/// returns the table entry at its integer value, so value 2 yields the third entry. The
		/// unboxing cast needs the enum's underlying type to be int.
		/// </summary>
		public static AsciiString AsAsciiString<T>(T value)
		{
			if (typeof(T) == typeof(AsciiString))
				return (AsciiString)(object)value;
			if (typeof(T) == typeof(string))
				return AsciiString.FromString((string)(object)value, isReadOnly: false);
			if (typeof(T).IsEnum == false)
				throw new InvalidOperationException("Serialisation error: cannot serialize " + typeof(T).Name + " as Keyword...");

			string enumTypeName = typeof(T).Name;
			AsciiString[] arr;
			if (KeywordArrays.ArraysDictionary.TryGetValue(enumTypeName, out arr) == false)
				throw new InvalidOperationException("Serialisation error, unknown keyword type " + enumTypeName);
			return arr[(int)(object)value];
		}


		public static T AsKeywordEnum<T>(AsciiString value)
		{
			if (typeof(T).IsEnum == false)
				throw new InvalidOperationException("Serialisation error: cannot serialize " + typeof(T).Name + " as Keyword...");
			string enumTypeName = typeof(T).Name;
			AsciiString[] arr;
			long mult;
			if (KeywordArrays.ArraysDictionary.TryGetValue(enumTypeName, out arr) == false
			  || KeywordArrays.ParamsDictionary.TryGetValue(enumTypeName, out mult) == false)
				throw new InvalidOperationException("Serialisation error, unknown keyword type " + enumTypeName);
			// The hash is made non-negative, multiplied by the type's multiplier as a long,
			// reduced modulo Prime and then by the table length. For instance, with multiplier 3,
			// Prime 11 and 4 entries, a hash of -7 becomes 7, 21 % 11 = 10 and 10 % 4 = 2, giving
			// slot 2.
			int hc = value.GetHashCode();
			hc = hc < 0 ? -hc : hc;
			int idx = (int)((mult * hc % KeywordArrays.Prime) % arr.Length);
			var retv = arr[idx];
			// The slot is only a candidate, so equality rejects strings that land on a filled
			// slot. The slot index is returned as the enum value, so each table position must
			// match its enum ordinal, as AsAsciiString also assumes.
			if (value.Equals(retv))
				return (T)(object)idx;
			throw new InvalidOperationException(string.Format("InvalidConversion, could not map value {0} to enum of type {1}", value, typeof(T).Name));
		}

		/// <summary>
		/// Same lookup as AsKeywordEnum, but it reports through message instead of throwing and
		/// does not check that T is an enum.
		/// </summary>
		public static bool CheckIsKeyword<T>(AsciiString value, out string message)
		{
			string enumTypeName = typeof(T).Name;
			AsciiString[] arr;
			long mult;
			if (KeywordArrays.ArraysDictionary.TryGetValue(enumTypeName, out arr) == false
			  || KeywordArrays.ParamsDictionary.TryGetValue(enumTypeName, out mult) == false)
			{
				message = "unknown enum type " + enumTypeName;
				return false;
			}
			int hc = value.GetHashCode();
			hc = hc < 0 ? -hc : hc;
			int idx = (int)((mult * hc % KeywordArrays.Prime) % arr.Length);
			var retv = arr[idx];
			if (value.Equals(retv))
			{
				message = null;
				return true;
			}
			message = string.Format("could not map {0} to enum type {1}", value, enumTypeName);
			return false;
		}

	}

}
