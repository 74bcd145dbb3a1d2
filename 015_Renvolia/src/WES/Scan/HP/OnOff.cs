namespace Renvolia.WES.Scan.HP
{
	/// <summary>On/off switch of a scan option. The member names are the text sent and read on the wire.</summary>
	public enum OnOff
	{
		On,
		Off,
	}
}
