/*
 * Represents the IPP out-of-band values as four shared, tag-only instances, and the private
 * constructor keeps that set closed. Each serializes as an empty value with a 2-byte zero length.
 * JSON packing maps Unknown to missing, NoValue to null, Zero to 0 and Unsupported to an error
 * marker.
 */
namespace Renvolia.Printing.Ipp
{
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;

	public sealed class IppSpecial : IppValue
	{
		public static readonly IppSpecial Zero = new IppSpecial(IppTag.Zero);
		public static readonly IppSpecial NoValue = new IppSpecial(IppTag.NoValue);
		public static readonly IppSpecial Unknown = new IppSpecial(IppTag.Unknown);
		public static readonly IppSpecial Unsupported = new IppSpecial(IppTag.Unsupported);

		private IppSpecial(IppTag tag)
		{
			this.Tag = tag;
		}

		public override IppTag Tag { get; }

		public override void SerializeTo(ref BufferFormatter writer)
		{
			writer.WriteUInt16BE(0);
		}

		public override string ToString()
		{
			return "<" + this.Tag + ">";
		}

		public override bool Equals(IppValue? value)
		{
			// Compares tags only; a null argument yields a null tag, which never matches.
			return value?.Tag == this.Tag;
		}

		public override int GetHashCode()
		{
			return (byte) this.Tag;
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return this.Tag switch
			{
				IppTag.Unknown => JsonNull.Missing,
				IppTag.NoValue => JsonNull.Null,
				IppTag.Zero => JsonNumber.Zero,
				_ => JsonNull.Error,
			};
		}

	}

}
