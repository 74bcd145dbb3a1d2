/*
 * Represents a document's MIME media type as an IPP value and reuses shared instances for common
 * types. The named fields fill MediaTypes, which builds an ASCII-keyed ByteStringTokenMap. Return
 * looks up strings and ParseFrom looks up wire bytes in that map, and both create a new instance
 * only when no entry matches. The value is written as length-prefixed ASCII and packed into JSON
 * as a string.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Serialization.Json;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System;

namespace Renvolia.Printing.Ipp
{
	/// <summary>Mime types, specifically used for desccribing the content of a file asset (document being printed)</summary>
	public sealed class IppMimeMediaType : IppValue, IEquatable<string>
	{

		/// <summary>
		/// A null value is rejected by the contract check before the lookup.
		/// </summary>
		public static IppMimeMediaType Return(string value)
		{
			Contract.NotNull(value, nameof(value));
			return Tokens.TryGetValue(value, out var iv) ? iv : new(value);
		}

		public static readonly IppMimeMediaType Empty = new("");
		public static readonly IppMimeMediaType PlainText = new("text/plain");
		public static readonly IppMimeMediaType Html = new("text/html");
		public static readonly IppMimeMediaType OctetStream = new("application/octet-stream");
		public static readonly IppMimeMediaType Pdf = new("application/pdf");
		public static readonly IppMimeMediaType Postscript = new("application/postscript");
		public static readonly IppMimeMediaType Pcl = new("application/vnd.hp-PCL");
		public static readonly IppMimeMediaType PclXl = new("application/vnd.hp-PCLXL");
		public static readonly IppMimeMediaType Jpeg = new("image/jpeg");
		public static readonly IppMimeMediaType Png = new("image/png");
		public static readonly IppMimeMediaType AppleRaster = new("image/urf");
		public static readonly IppMimeMediaType PwgRaster = new("image/pwg-raster");

		private static readonly IppMimeMediaType[] MediaTypes =
		[
			Empty,
			PlainText,
			Html,
			OctetStream,
			Pdf,
			Postscript,
			Pcl,
			PclXl,
			Jpeg,
			Png,
			AppleRaster,
			PwgRaster,
		];

		/// <summary>
		/// Declared after MediaTypes so that the table is already filled when this static
		/// initializer runs.
		/// </summary>
		private static readonly ByteStringTokenMap<IppMimeMediaType> Tokens = new(MediaTypes, x => x.Value, System.Text.Encoding.ASCII);

		public string Value { get; }

		public IppMimeMediaType(string value)
		{
			this.Value = value;
		}

		public override IppTag Tag => IppTag.MimeMediaType;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextAscii(ref writer, this.Value.AsSpan());
		}

		/// <summary>
		/// On a miss the bytes are decoded as ASCII into a new instance that is not added to the
		/// map.
		/// </summary>
		public static IppMimeMediaType ParseFrom(scoped in ReadOnlySpan<byte> value)
		{
			if (!Tokens.TryGetValue(value, out var result))
			{ // slow path?
#pragma warning disable MA0081
				result = new IppMimeMediaType(System.Text.Encoding.ASCII.GetString(value));
#pragma warning restore MA0081
			}
			return result;
		}

		public override string ToString() => this.Value;

		/// <summary>
		/// Matches either another IppMimeMediaType or a raw string with the same Value.
		/// </summary>
		public override bool Equals(object? obj)
		{
			return obj switch
			{
				IppMimeMediaType media => this.Equals(media),
				string media => this.Equals(media),
				_ => false
			};
		}

		public override bool Equals(IppValue? value) => value is IppMimeMediaType other && this.Equals(other);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppMimeMediaType? value) => value is not null && value.Value == this.Value;

		/// <summary>
		/// Ordinal string comparison, so "text/plain" and "Text/Plain" are not equal.
		/// </summary>
		public bool Equals(string? other) => other is not null && this.Value == other;

		public override int GetHashCode() => this.Value.GetHashCode();

		/// <summary>Packs this value into a JSON value</summary>
		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver? resolver) => JsonString.Return(this.Value);

	}

}
