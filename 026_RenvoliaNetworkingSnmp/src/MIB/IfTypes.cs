namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>IANAifType (RFC 2863's ifType): the kind of a network interface, by its IANA number</summary>
	public enum IfTypes
	{
		other = 1,
		ethernetCsmacd = 6,
		iso88023Csmacd = 7,
		ppp = 23,
		softwareLoopback = 24,
		ieee80211 = 71,
		tunnel = 131,
		l2vlan = 135,
	}

}
