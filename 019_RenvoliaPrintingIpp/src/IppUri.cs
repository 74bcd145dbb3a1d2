/*
 * Wraps a System.Uri as an IPP uri value. Return(string) and ParseFrom both construct the Uri
 * directly, so malformed or relative text throws UriFormatException at that point. Serialization
 * writes an absolute address in its escaped AbsoluteUri form, while JSON packing uses
 * OriginalString, so the two outputs can differ.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Serialization.Json;

	public sealed class IppUri : IppValue
	{

		public static IppUri Return(string value)
		{
			return new IppUri(new Uri(value));
		}

		public static IppUri Return(Uri uri)
		{
			return new IppUri(uri);
		}

		public static IppUri ParseFrom(in ReadOnlySpan<byte> value)
		{
			return new IppUri(new Uri(Encoding.ASCII.GetString(value)));
		}

		public Uri Value { get; }

		public IppUri(Uri value)
		{
			this.Value = value;
		}

		public override IppTag Tag => IppTag.Uri;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			string valueStr = this.Value is { IsAbsoluteUri: true } ? this.Value.AbsoluteUri : (this.Value?.OriginalString ?? string.Empty);
			// Written from the escaped form of the address, so escapes are kept and non-ASCII
			// characters are percent-encoded.
			IppFrameWriter.WriteTextAscii(ref writer, valueStr.AsSpan());
		}

		public override string ToString()
		{
			return this.Value?.ToString() ?? string.Empty;
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppUri x && Equals(x);
		}

		/// <summary>
		/// Uses Uri's equality operator, which compares the addresses rather than the object
		/// references.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppUri value)
		{
			return value.Value == this.Value;
		}

		public override int GetHashCode()
		{
			// Returns -1 when no Uri is held.
			return this.Value?.GetHashCode() ?? -1;
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return(this.Value?.OriginalString);
		}

	}

}
