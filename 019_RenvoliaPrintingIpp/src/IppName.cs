using System.Text;
using System;
using System.Runtime.CompilerServices;
using Renvolia.Memory;
using Renvolia.Memory.Text;

namespace Renvolia.Printing.Ipp
{

	/// <summary>Name data type, as defined by IETF RFC 8011 Internet Printing Protocol: Requests (Section 5.1.2),
	/// without language. Can contain any <see href="https://www.iana.org/assignments/character-sets/character-sets.xml">allowed characteer set</see>,
	/// but historically mostly ASCII.</summary>
	/// <see href="https://datatracker.ietf.org/doc/html/rfc8011#section-5.1.2">IETF RFC 8011 - Name</see>
	public sealed class IppName : IppString
	{

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppName Return(string value)
		{
			// There is no token table for names, so every non-empty value allocates. Only the
			// empty string maps to the shared instance.
			if (value.Length != 0)
			{ // most common case
				return new IppName(value);
			}
			return Empty;
		}

		public static IppName ParseFrom(scoped in ReadOnlySpan<byte> value)
		{
			// An empty wire value maps to the shared Empty instance.
			if (value.Length == 0) return Empty;

#pragma warning disable MA0081
			// Decoded as UTF-8 to match SerializeTo. Invalid byte sequences decode to replacement
			// chars instead of throwing.
			return new IppName(Encoding.UTF8.GetString(value));
#pragma warning restore MA0081
		}

		//note: yes, you can store the empty string with no language=!
		public static readonly IppName Empty = new(string.Empty);

		public IppName(string value)
			: base(value)
		{ }

		public override IppTag Tag => IppTag.NameWithoutLanguage;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			// The 65535 limit counts UTF-8 bytes, so names with multibyte chars hit it at fewer
			// chars.
			IppFrameWriter.WriteTextUtf8(ref writer, this.Value.AsSpan());
		}

		public override string ToString() => "'" + this.Value + "'";

		public override bool Equals(object? obj)
		{
			return obj switch
			{
				IppName kw => this.Equals(kw),
				string str => base.Equals(str),
				_ => false
			};
		}

		public override bool Equals(IppValue? value) => value is IppName other && this.Equals(other);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppName? value) => value is not null && value.Value == this.Value;

		public override int GetHashCode() => this.Value.GetHashCode();
	}

}
