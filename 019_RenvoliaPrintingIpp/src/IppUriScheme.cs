/*
 * Represents an IPP uriScheme value, with shared instances for the empty scheme and five common
 * ones, found through a token map keyed by their UTF-8 bytes. Return and ParseFrom give back the
 * shared instance on a match and a new one otherwise. Serialization writes the text as ASCII.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Runtime;

	public sealed class IppUriScheme : IppString
	{

		public static readonly IppUriScheme None = new IppUriScheme(string.Empty);
		public static readonly IppUriScheme Http = new IppUriScheme("http");
		public static readonly IppUriScheme Https = new IppUriScheme("https");
		public static readonly IppUriScheme Ipp = new IppUriScheme("ipp");
		public static readonly IppUriScheme Ipps = new IppUriScheme("ipps");
		public static readonly IppUriScheme Ftp = new IppUriScheme("ftp");

		/// <summary>
		/// Must stay below the scheme fields and above Tokens, because static initializers run in
		/// order and an earlier position would capture nulls.
		/// </summary>
		private static readonly IppUriScheme[] Schemes = [
			None,
			Http,
			Https,
			Ipp,
			Ipps,
			Ftp,
		];

		private static readonly ByteStringTokenMap<IppUriScheme> Tokens = new ByteStringTokenMap<IppUriScheme>(Schemes, x => x.Value, Encoding.UTF8);

		public static IppUriScheme Return(string value)
		{
			return Tokens.TryGetValue(value, out var cachedValue) ? cachedValue : new IppUriScheme(value);
		}

		public IppUriScheme(string value)
            : base(value)
		{
		}

		public override IppTag Tag => IppTag.UriScheme;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextAscii(ref writer, this.Value.AsSpan());
		}

		public static IppUriScheme ParseFrom(in ReadOnlySpan<byte> value)
		{
			return Tokens.TryGetValue(in value, out var cachedValue) ? cachedValue : new IppUriScheme(Encoding.UTF8.GetString(value));
		}

		public override string ToString()
		{
			return this.Value;
		}

		public override bool Equals(object? obj)
		{
			return obj is IppUriScheme x ? Equals(x)
				: obj is string st ? base.Equals(st)
				: false;
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppUriScheme x && Equals(x);
		}

		/// <summary>
		/// Ordinal comparison of the text, so new IppUriScheme("ipp") equals the shared Ipp
		/// instance even though they are different objects.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppUriScheme value)
		{
			return value != null && value.Value == this.Value;
		}

		public override int GetHashCode()
		{
			return this.Value.GetHashCode();
		}

	}

}
