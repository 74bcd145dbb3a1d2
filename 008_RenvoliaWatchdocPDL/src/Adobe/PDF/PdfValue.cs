/*
 * The abstract base of every PDF value. Subclasses supply a type tag, a text form, two JSON
 * outputs (streaming and packed) and value equality. ToString() is sealed and forwards to
 * ToString(null), so the debugger display and every plain string conversion go through each
 * subclass's formatted override. Reading a PdfValue back from JSON is not supported.
 */
using System;
using System.Diagnostics;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Base class of all PDF values</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public abstract class PdfValue : IJsonSerializable, IJsonPackable, IEquatable<PdfValue>
	{

		/// <summary>Get the type of this primitive value</summary>
		public abstract PdfValueType Type { get; }

		public abstract void JsonSerialize(CrystalJsonWriter writer);

		public abstract JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver);

		void IJsonSerializable.JsonDeserialize(JsonObject value, Type declaredType, ICrystalJsonTypeResolver resolver)
		{
			// Values can only be written to JSON; deserializing one always throws.
			throw new NotSupportedException();
		}

		public abstract string ToString(string format);
		public sealed override string ToString()
		{
			return ToString(null);
		}

		public abstract override int GetHashCode();
		public override bool Equals(object obj)
		{
			var other = obj as PdfValue;
			// Any PdfValue argument is passed to the typed Equals, and any other object or null
			// gives false.
			return other != null && Equals(other);
		}

		public abstract bool Equals(PdfValue other);
	}

}
