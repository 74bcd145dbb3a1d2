/*
 * Represents an IPP charset value as a string, with None, utf-8 and us-ascii kept as shared
 * instances in a token map keyed by their ASCII bytes. Return and ParseFrom look the input up in
 * that map first, so known names give the shared instance. Unknown names give a new instance each
 * time. Serialization writes the value back as ASCII, and equality compares the string against
 * other charsets or plain strings.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Renvolia.Memory;
using Renvolia.Serialization.Json;
using Renvolia.Text;

namespace Renvolia.Printing.Ipp
{

	public sealed class IppCharset : IppValue, IEquatable<string>
	{
		/// <summary>Valeur <c>&lt;Null&gt;</c></summary>
		public static readonly IppCharset None = new IppCharset(string.Empty);
		/// <summary>Encodage <c>utf-8</c></summary>
		public static readonly IppCharset Utf8 = new IppCharset("utf-8");
		/// <summary>Encodage <c>us-ascii</c></summary>
		public static readonly IppCharset UsAscii = new IppCharset("us-ascii");

		/// <summary>
		/// Static initializers run in textual order, so this array must follow the three fields
		/// above or it would hold nulls.
		/// </summary>
		private static readonly IppCharset[] Charsets = new[] { None, Utf8, UsAscii };
		private static readonly ByteStringTokenMap<IppCharset> Tokens = new ByteStringTokenMap<IppCharset>(Charsets, x => x.Value, Encoding.ASCII);

		public static IppCharset Return(string value)
		{
			return Tokens.TryGetValue(value, out var token) ? token : new IppCharset(value);
		}

		public string Value { get; }

		public IppCharset(string value)
		{
			this.Value = value;
		}

		public override IppTag Tag => IppTag.Charset;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextAscii(ref writer, this.Value.AsSpan());
		}

		public static IppCharset ParseFrom(in ReadOnlySpan<byte> value)
		{
			// A known byte sequence returns the shared instance without building a string.
			if (Tokens.TryGetValue(value, out var charset))
			{
				return charset;
			}

			unsafe
			{
				fixed (byte* ptr = &value.GetPinnableReference())
				{
					return new IppCharset(Encoding.ASCII.GetString(ptr, value.Length));
				}
			}
		}

		public override string ToString()
		{
			return this.Value;
		}

		public override bool Equals(object? obj)
		{
			return obj switch
			{
				IppCharset val => this.Equals(val),
				string st => this.Equals(st),
				_ => false
			};
		}

		public override bool Equals(IppValue? value) => value switch
		{
			IppCharset ippCharset => this.Equals(ippCharset),
			_ => false
		};

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppCharset? value)
		{
			// String equality here is ordinal and case-sensitive, so "UTF-8" does not equal Utf8.
			return value is not null && value.Value == this.Value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(string? value)
		{
			return value == this.Value;
		}

		public override int GetHashCode()
		{
			// Hashing the value keeps charsets that are equal by Equals(IppCharset) in the same
			// hash bucket.
			return this.Value.GetHashCode();
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return(this.Value);
		}
	}

}
