namespace Renvolia.Serialization.Asn1
{

	/// <summary>Marks the ASN.1 objects that write their own encoding (see Asn1Object.SerializeTo)</summary>
	public interface IAsn1Serializable
	{
	}

}
