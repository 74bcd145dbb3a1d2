namespace Renvolia.Tools.Networking.SNMP.SnmpMIB
{
	/// <summary>
	/// Status of a hardware or software inventory entry, as the device reads it (column 5).
	/// </summary>
	public readonly struct LexmarkStatusTC
	{
		public LexmarkStatusTC(int value)
		{
			this.Value = value;
		}

		public int Value { get; }
	}
}
