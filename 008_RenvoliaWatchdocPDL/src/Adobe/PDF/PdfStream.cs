/*
 * Describes a PDF stream by the byte offset and size of its data plus its dictionary; it does not
 * hold the data itself. Filters and DecodeParams read the dictionary's Filter and DecodeParms
 * entries on each access. ToString and both JSON forms show offset, size and dictionary, with JSON
 * wrapping them under a "$stream" key. Equality and hashing combine all three.
 */
using System;
using System.Linq;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF value Stream</summary>
	public sealed class PdfStream : PdfValue
	{
		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.Stream;

		public long Offset { get; }
		public long Size { get; }
		public PdfDict Dict { get; }

		public PdfStream(long offset, long size, PdfDict dict)
		{
			this.Offset = offset;
			this.Size = size;
			this.Dict = dict;
		}

		public string[] Filters
		{
			get
			{
				var filter = this.Dict["Filter"];
				// A single filter name becomes a one-element array.
				if (filter is PdfName named)
				{
					return new [] { named.Value };
				}
				if (filter is PdfArray a)
				{
					// Array items that are not names become null entries, so positions still line
					// up with the original array.
					return a.Items.Select(x => (x as PdfName)?.Value).ToArray();
				}
				// Any other value for Filter gives an empty array.
				return Array.Empty<string>();
			}
		}

		/// <summary>
		/// This is null whenever DecodeParms is not a dictionary, including when it is an array.
		/// </summary>
		public PdfDict DecodeParams =>  this.Dict["DecodeParms"] as PdfDict;

		public override string ToString(string format)
		{
			// For example, this produces "stream:120:4096:[FlateDecode]" for a stream with one
			// filter.
			return $"stream:{this.Offset}:{this.Size}:[{String.Join("|", this.Filters)}]";
		}

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			var bucket = writer.BeginObject();
			writer.WriteName("$stream");
			var inner = writer.BeginObject();
			writer.WriteField("Offset", this.Offset);
			writer.WriteField("Size", this.Size);
			writer.WriteName("Dict");
			this.Dict.JsonSerialize(writer);
			writer.EndObject(inner);
			writer.EndObject(bucket);
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonObject.Create("$stream", JsonObject.Create("Offset", this.Offset, "Size", this.Size, "Dict", this.Dict.JsonPack(settings, resolver)));
		}

		public override int GetHashCode()
		{
			return HashCodes.Combine(this.Offset.GetHashCode(), this.Size.GetHashCode(), this.Dict.GetHashCode());
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfStream;
			// Dictionary equality is delegated to PdfDict.Equals.
			return o != null && (o.Offset == this.Offset && o.Size == this.Size && o.Dict.Equals(this.Dict));
		}
	}
}
