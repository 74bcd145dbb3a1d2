namespace Renvolia.Serialization.Asn1
{

	/// <summary>A value that can be written as ASN.1, by turning itself into an <see cref="Asn1Object"/></summary>
	public interface IAsn1Bindable
	{
		Asn1Object ToAsn1Object();
	}

}
