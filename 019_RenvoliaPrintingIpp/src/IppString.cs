/*
 * Abstract base for the string-valued IPP types, holding the text and packing it into JSON as a
 * string; subclasses must supply their own Equals(object) and GetHashCode.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;

	public abstract class IppString : IppValue, IEquatable<string>
	{

		public string Value { get; }

		protected IppString(string value)
		{
			this.Value = value;
		}

		public override abstract bool Equals(object? obj);

		public override abstract int GetHashCode();

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return(this.Value);
		}

		/// <summary>
		/// Ordinal comparison; a null argument matches only a null Value.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(string value)
		{
			return value == this.Value;
		}
	}

}
