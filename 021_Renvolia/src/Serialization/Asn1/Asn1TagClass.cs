namespace Renvolia.Serialization.Asn1
{

	/// <summary>Class of an ASN.1 tag (the two high bits of the tag byte, X.690 §8.1.2.2)</summary>
	public enum Asn1TagClass
	{
		Universal = 0,
		Application = 1,
		ContextSpecific = 2,
		Private = 3,
	}

}
