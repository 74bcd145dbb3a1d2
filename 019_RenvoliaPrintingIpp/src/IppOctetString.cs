/*
 * Wraps raw IPP octetString bytes in a Slice. Both Return overloads collapse zero-length input
 * onto the shared Empty instance, and the constructor is private, so Return is the only way to
 * create one.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;

	public sealed class IppOctetString : IppValue
	{
		public static readonly IppOctetString Empty = new IppOctetString(Slice.Empty);

		public Slice Value { get; }

		public static IppOctetString Return(byte[] data) => data.Length != 0 ? new IppOctetString(data.AsSlice()) : Empty;

		public static IppOctetString Return(Slice data) => data.Count != 0 ? new IppOctetString(data) : Empty;

		private IppOctetString(Slice value) => this.Value = value;

		public override IppTag Tag => IppTag.OctetString;

		/// <summary>
		/// Writes a 2-byte big-endian length and then the bytes; the checked cast throws
		/// OverflowException for more than 65535 bytes, for example a 70000-byte value.
		/// </summary>
		public override void SerializeTo(ref BufferFormatter writer)
		{
			writer.WriteUInt16BE(checked((ushort)this.Value.Count));
			writer.WriteBytes(this.Value.Span);
		}

		public override string ToString()
		{
			return "`" + this.Value.ToString() + "`";
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppOctetString x && Equals(x);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppOctetString value)
		{
			return value.Value.Equals(this.Value);
		}

		public override int GetHashCode()
		{
			return (int) IppFrameReader.GetHashCode(this.Value.Span);
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return(this.Value.ToString());
		}
	}

}
