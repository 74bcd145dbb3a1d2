/*
 * Holds an IPP textWithoutLanguage value, decoded and encoded as UTF-8. Return and ParseFrom map
 * empty input to the shared Empty instance, while the public constructor always allocates.
 * Equality accepts either another IppText or a plain string with the same text.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;

	public sealed class IppText : IppString
	{

		public static readonly IppText Empty = new IppText(string.Empty);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppText Return(string value) => value.Length == 0 ? Empty : new IppText(value);

		public static IppText ParseFrom(in ReadOnlySpan<byte> value)
		{
			return value.Length == 0 ? Empty : new IppText(Encoding.UTF8.GetString(value));
		}

		public IppText(string value)
			: base(value)
		{
		}

		public override IppTag Tag => IppTag.TextWithoutLanguage;

		public override bool Equals(object? obj)
		{
			return obj is IppText t ? Equals(t)
				: obj is string str ? base.Equals(str)
				: false;
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppText x && Equals(x);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppText value)
		{
			return value != null && value.Value == this.Value;
		}

		public override int GetHashCode()
		{
			return this.Value.GetHashCode();
		}

		public override string ToString()
		{
			// Wraps the text in double quotes for display; quotes inside the text are not escaped.
			return '\"' + this.Value + '\"';
		}

		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextUtf8(ref writer, this.Value.AsSpan());
		}

	}

}
