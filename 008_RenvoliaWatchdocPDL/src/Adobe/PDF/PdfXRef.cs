/*
 * Represents an indirect reference, an object number plus a generation, as a PdfValue. Equality
 * and hashing use only those two numbers. Both JSON forms write an object whose single "$xref" key
 * holds the array [number, gen].
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF;

using System;
using Renvolia.Serialization.Json;

/// <summary>Describes the position of an object with PDF file.</summary>
public sealed class PdfXRef : PdfValue
{

	public int Number { get; }

	public int Gen { get; }

	public PdfXRef(int number, int gen)
	{
		this.Number = number;
		this.Gen = gen;
	}

	public override string ToString(string? format)
	{
		// The format argument is ignored; object 12 generation 0 prints as "xref:12:0".
		return $"xref:{this.Number}:{this.Gen}";
	}

	public override void JsonSerialize(CrystalJsonWriter writer)
	{
		var tsObject = writer.BeginObject();
		writer.WriteName("$xref");
		var tsArray = writer.BeginArray();
		writer.WriteHeadSeparator();
		writer.WriteValue(this.Number);
		writer.WriteTailSeparator();
		writer.WriteValue(this.Gen);
		writer.EndArray(tsArray);
		writer.EndObject(tsObject);
	}

	public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver? resolver)
	{
		return JsonObject.Create("$xref", JsonArray.Create(this.Number, this.Gen));
	}

	public override int GetHashCode()
	{
		return HashCodes.Combine(this.Number, this.Gen);
	}

	public override bool Equals(PdfValue? other)
	{
		return other is PdfXRef xr && xr.Number == this.Number && xr.Gen == this.Gen;
	}

	public override PdfValueType Type => PdfValueType.XRef;
}
