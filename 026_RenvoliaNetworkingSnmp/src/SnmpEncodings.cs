/*
 * Implements ISnmpEncoding so that raw SNMP string bytes can be turned into text through
 * TryDecode, which returns false instead of throwing when the bytes do not fit. Simple adapters
 * wrap a .NET Encoding or the SCSU and Roman8 decoders. The composite types choose between inner
 * encodings: by an HP two-byte header, by retrying with a fallback, or by a caller-supplied
 * predicate. Because each composite takes ISnmpEncoding instances, they can be nested. The Decode
 * extension turns a false result into a FormatException for callers that need a string or an
 * error.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Text;

namespace Renvolia.Networking.Snmp
{
	/// <summary>Encoding qui ne supporte pas de faire du décodage</summary>
	[DebuggerDisplay("Name={Name}")]
	public sealed class NotSupportedSnmpEncoding : ISnmpEncoding
	{

		public string Name { get; }

		public string WebName { get; }

		public int CodePage { get; }

		public NotSupportedSnmpEncoding(string name, string webName = null)
		{
			Contract.NotNull(name, nameof(name));
			this.Name = name;
			// WebName falls back to Name when it is not given.
			this.WebName = webName ?? name;
		}

		public bool TryDecode(Slice buffer, out string value)
		{
			// Decoding fails every time, so Decode throws FormatException, and a
			// FallbackSnmpEncoding moves on to its fallback.
			value = null;
			return false;
		}

		public void Encode(ref SliceWriter output, string value, int offset, int count)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>Encoding qui utilise une System.Encoding qui lève une exception si la chaîne est illégale (cf Encoding.Utf8)</summary>
	[DebuggerDisplay("Name={Name}")]
	public sealed class SnmpEncoding : ISnmpEncoding
	{
		#region Static Helpers...

#pragma warning disable CA1065 // Les propriétés ne doivent pas lever d'exceptions
		/// <summary>
		/// Setting throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException, which
		/// TryDecode turns into false. Without it, bad bytes would decode to replacement characters
		/// and count as success.
		/// </summary>
		public static ISnmpEncoding Utf8 { get; } = new SnmpEncoding(new UTF8Encoding(false, throwOnInvalidBytes: true));
#pragma warning restore CA1065 // Les propriétés ne doivent pas lever d'exceptions

#pragma warning disable CA1065 // Les propriétés ne doivent pas lever d'exceptions
		/// <summary>
		/// Code page 20127 with exception fallbacks makes any byte above 0x7F a decoding failure
		/// instead of a '?'.
		/// </summary>
		public static ISnmpEncoding Ascii { get; } = new SnmpEncoding(Encoding.GetEncoding(20127, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback));
#pragma warning restore CA1065 // Les propriétés ne doivent pas lever d'exceptions

		/// <summary>
		/// These code pages keep the default replacement fallback, so invalid bytes become
		/// substitute characters and TryDecode still returns true.
		/// </summary>
		public static ISnmpEncoding Iso8859Latin1 { get; } = new SnmpEncoding(Encoding.GetEncoding(28591));
		public static ISnmpEncoding Iso8859Latin2 { get; } = new SnmpEncoding(Encoding.GetEncoding(28592));
		public static ISnmpEncoding Iso8859Latin3 { get; } = new SnmpEncoding(Encoding.GetEncoding(28593));
		public static ISnmpEncoding Iso8859Latin4 { get; } = new SnmpEncoding(Encoding.GetEncoding(28594));
		public static ISnmpEncoding Iso8859Latin5 { get; } = new SnmpEncoding(Encoding.GetEncoding(28599));
		public static ISnmpEncoding Windows1251 { get; } = new SnmpEncoding(Encoding.GetEncoding(1251));
		public static ISnmpEncoding Windows1252 { get; } = new SnmpEncoding(Encoding.GetEncoding(1252));
		public static ISnmpEncoding Windows1253 { get; } = new SnmpEncoding(Encoding.GetEncoding(1253));
		public static ISnmpEncoding Windows1254 { get; } = new SnmpEncoding(Encoding.GetEncoding(1254));
		public static ISnmpEncoding Windows1255 { get; } = new SnmpEncoding(Encoding.GetEncoding(1255));
		public static ISnmpEncoding Windows1256 { get; } = new SnmpEncoding(Encoding.GetEncoding(1256));
		public static ISnmpEncoding Windows1257 { get; } = new SnmpEncoding(Encoding.GetEncoding(1257));
		public static ISnmpEncoding Windows1258 { get; } = new SnmpEncoding(Encoding.GetEncoding(1258));
		public static ISnmpEncoding Windows31J { get; } = new SnmpEncoding(Encoding.GetEncoding(932));
		public static ISnmpEncoding Big5 { get; } = new SnmpEncoding(Encoding.GetEncoding(950));

		/// <summary>
		/// Returns the shared Roman8 instance rather than creating a new one.
		/// </summary>
		public static ISnmpEncoding Roman8 => Roman8SnmpEncoding.Default;

		#endregion

		public SnmpEncoding(Encoding encoding)
		{
			Contract.NotNull(encoding, nameof(encoding));
			this.Encoding = encoding;
		}

		public string Name => this.Encoding.EncodingName;

		public string WebName => this.Encoding.WebName;

		public int CodePage => this.Encoding.CodePage;

		/// <summary>Underlying Encoding instance</summary>
		public Encoding Encoding { get; }

		public bool TryDecode(Slice buffer, out string value)
		{
			// Decodes only the slice's window of the backing array. For example, under Utf8 the
			// bytes C3 28 raise DecoderFallbackException and yield false. Other exception types,
			// such as those from an out-of-range slice, are not caught and propagate.
			try
			{
				value = this.Encoding.GetString(buffer.Array, buffer.Offset, buffer.Count);
				return true;
			}
			catch (DecoderFallbackException)
			{
				value = null;
				return false;
			}
		}

		public void Encode(ref SliceWriter output, string value, int offset, int count)
		{
			throw new NotImplementedException();
		}

	}

	public static class SnmpEncodingExtensions
	{

		public static string Decode(this ISnmpEncoding self, Slice buffer)
		{
			// Callers that treat undecodable text as an error use this; the message carries the
			// encoding name and byte count, not the bytes themselves.
			if (!self.TryDecode(buffer, out var str))
			{ // bad encoding !
				throw new FormatException($"Failed to decode string as {self.Name} ({buffer.Count} bytes)");
			}
			return str;
		}

	}

	/// <summary>Encoding qui décode les chaînes au format SCSU</summary>
	[DebuggerDisplay("Name={Name}")]
	public sealed class ScsuSnmpEncoding : ISnmpEncoding
	{

		public ScsuSnmpEncoding()
		{
		}

		public string Name => "SCSU";

		public string WebName => "SCSU";

		public int CodePage => 1011;

		public bool TryDecode(Slice buffer, out string value)
		{
			// Returns true every time; any exception thrown by ScsuEncoding.GetString propagates
			// instead of becoming false.
			value = ScsuEncoding.GetString(buffer.Array, buffer.Offset, buffer.Count);
			return true;
		}

		public void Encode(ref SliceWriter output, string value, int offset, int count)
		{
			throw new NotImplementedException();
		}
	}

	[DebuggerDisplay("Name={Name}")]
	public sealed class Roman8SnmpEncoding : ISnmpEncoding
	{

#pragma warning disable CA2211 // Les champs non constants ne doivent pas être visibles
		/// <summary>
		/// A single shared instance; the private constructor keeps other code from creating more.
		/// </summary>
		public static Roman8SnmpEncoding Default { get; } = new Roman8SnmpEncoding();
#pragma warning restore CA2211 // Les champs non constants ne doivent pas être visibles

		private Roman8SnmpEncoding()
		{
		}

		public string Name => "Roman8";

		public string WebName => "Roman8";

		public int CodePage => 2004;

		public bool TryDecode(Slice buffer, out string value)
		{
			// As with SCSU, success is reported unconditionally and exceptions are not caught.
			value = Roman8Encoding.GetString(buffer.Array, buffer.Offset, buffer.Count);
			return true;
		}

		public void Encode(ref SliceWriter output, string value, int offset, int count)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>Encoding qui détecte automatiquement les caractères spéciaux de certaines imprimantes HP</summary>
	[DebuggerDisplay("Name={Name}")]
	public sealed class HpAutoDetectEncoding : ISnmpEncoding
	{

		public HpAutoDetectEncoding(ISnmpEncoding encoding)
		{
			Contract.NotNull(encoding, nameof(encoding));
			this.Encoding = encoding;
		}

		public ISnmpEncoding Encoding { get; }

		/// <summary>
		/// Only Name is marked as HP; WebName and CodePage report the wrapped encoding's values
		/// unchanged.
		/// </summary>
		public string Name => "HP[" + this.Encoding.Name + "]";

		public string WebName => this.Encoding.WebName;

		public int CodePage => this.Encoding.CodePage;

		public bool TryDecode(Slice buffer, out string value)
		{
			// Reads the first two bytes as a big-endian header. For example, bytes 01 15 41 give
			// 0x0115, so the remaining byte 41 is decoded as Roman8, and bytes FD E8 send the rest
			// to strict UTF-8. The listed national-charset headers, any other header value, and
			// buffers shorter than two bytes all fall through to the wrapped encoding with the
			// full buffer, header included.
			if (buffer.Count >= 2)
			{
				int entete = buffer.Substring(0, 2).ToUInt16BE();
				switch (entete)
				{
					case 0x000E: // AFNOR_X3_41
					case 0x004E: // DIN_31651
					case 0x00AE: // DS2089
					case 0x010B: // ISO_10_SOUTH_EUROPE (identified as DIN_31652)
					case 0x014E: // ISO_15_ITALIAN (identified as DIN_31652)
					case 0x024E: // IBM_434_VIERTE_AUSGABE (identified as DIN_31652)
					{
						break;
					}
					case 0x0115: // ROMAN_8
					{
						// The header is stripped, and the Roman8 result is returned as is, with no
						// retry on the wrapped encoding.
						return Roman8SnmpEncoding.Default.TryDecode(buffer.Substring(2), out value);
					}
					case 0xFDE8: // UTF8
					{
						// If this strict UTF-8 decode fails, the method returns false here rather
						// than trying the wrapped encoding.
						return SnmpEncoding.Utf8.TryDecode(buffer.Substring(2), out value);
					}
				}
			}
			// this is not HP encoding, use standard
			return this.Encoding.TryDecode(buffer, out value);
		}

		public void Encode(ref SliceWriter output, string value, int offset, int count)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>Try to decode with an encoding. If it fails, falls back to another encoding scheme</summary>
	[DebuggerDisplay("Name={Name}, Fallback={FallbackEncoding.Name}")]
	public sealed class FallbackSnmpEncoding : ISnmpEncoding
	{

		public FallbackSnmpEncoding(ISnmpEncoding @try, ISnmpEncoding fallback, string name = null, string webName = null, int? codePage = null)
		{
			Contract.NotNull(@try, "@try");
			Contract.NotNull(fallback, nameof(fallback));
			this.TryEncoding = @try;
			this.FallbackEncoding = fallback;
			// Name, WebName and CodePage default to the primary encoding's values, so the wrapper
			// reports itself as that encoding.
			this.Name = name ?? @try.Name;
			this.WebName = webName ?? @try.WebName;
			this.CodePage = codePage ?? @try.CodePage;
		}

		public ISnmpEncoding TryEncoding { get; }

		public ISnmpEncoding FallbackEncoding { get; }

		public string Name { get; }

		public string WebName { get; }

		public int CodePage { get; }

		public bool TryDecode(Slice buffer, out string value)
		{
			// Tries the primary first and uses the fallback only when the primary returns false;
			// exceptions from the primary are not caught. For example, with Utf8 then Windows1252,
			// the lone byte E9 fails as UTF-8 and decodes as 'é' under Windows-1252. If both fail,
			// value is whatever the fallback left, which is null for this file's encodings.
			if (this.TryEncoding.TryDecode(buffer, out value))
			{
				return true;
			}
			if (this.FallbackEncoding.TryDecode(buffer, out value))
			{
				return true;
			}
			return false;
		}

		public void Encode(ref SliceWriter output, string value, int offset, int count)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>Decodes a buffer using an encoding if a condition is met, or another encoding</summary>
	[DebuggerDisplay("Name={Name}, Then={ThenEncoding.Name}, Else={ElseEncoding.Name}")]
	public sealed class ConditionalSnmpEncoding : ISnmpEncoding
	{

		public ConditionalSnmpEncoding(Func<Slice, bool> condition, ISnmpEncoding then, ISnmpEncoding @else, string name = null, string webName = null, int? codePage = null)
		{
			Contract.NotNull(condition, nameof(condition));
			Contract.NotNull(then, nameof(then));
			Contract.NotNull(@else, "@else");
			this.Condition = condition;
			this.ThenEncoding = then;
			this.ElseEncoding = @else;
			// Descriptive properties default to the then encoding's values, as in
			// FallbackSnmpEncoding.
			this.Name = name ?? then.Name;
			this.WebName = webName ?? then.WebName;
			this.CodePage = codePage ?? then.CodePage;
		}

		public ISnmpEncoding ThenEncoding { get; }

		public ISnmpEncoding ElseEncoding { get; }

		public Func<Slice, bool> Condition { get; }

		public string Name { get; }

		public string WebName { get; }

		public int CodePage { get; }

		public bool TryDecode(Slice buffer, out string value)
		{
			// The predicate is given the whole buffer and picks exactly one branch. Unlike
			// FallbackSnmpEncoding, a failing branch is not retried with the other encoding, and
			// the chosen branch's result is returned as is.
			if (!this.Condition(buffer))
			{
				return this.ElseEncoding.TryDecode(buffer, out value);
			}
			return this.ThenEncoding.TryDecode(buffer, out value);
		}

		public void Encode(ref SliceWriter output, string value, int offset, int count)
		{
			throw new NotImplementedException();
		}

	}

}
