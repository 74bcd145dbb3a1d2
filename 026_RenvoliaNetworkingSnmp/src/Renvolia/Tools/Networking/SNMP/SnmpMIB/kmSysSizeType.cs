namespace Renvolia.Tools.Networking.SNMP.SnmpMIB
{
	/// <summary>km-system-MIB: paper size of a size counter row (column 4 of the size counter table), the integer the device reports</summary>
	public enum kmSysSizeType
	{
	}
}
