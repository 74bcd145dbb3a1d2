namespace Renvolia.Serialization.Asn1
{

	/// <summary>Number of a tag of the Universal class (the five low bits of the tag byte, X.680 §8.4)</summary>
	public enum Asn1TagType
	{
		EndOfContent = 0,
		Bool = 1,
		Integer = 2,
		BitString = 3,
		OctetString = 4,
		NullObj = 5,
		Oid = 6,
		ObjectDescriptor = 7,
		ExternalInstanceOf = 8,
		Real = 9,
		Enumerated = 10,
		EmbeddedPDV = 11,
		Utf8String = 12,
		Sequence = 16,
		Set = 17,
		NumericString = 18,
		PrintableString = 19,
		T61String = 20,
		IA5String = 22,
		UtcTime = 23,
		GeneralizedTime = 24,
		GraphicString = 25,
		VisibleString = 26,
		GeneralString = 27,
		UniversalString = 28,
		CharacterString = 29,
		BmpString = 30,
	}

}
