namespace Renvolia.WES.Lexmark.Scan.Models
{
	/// <summary>Values of the LxOnOff scan setting, keyed by their int codes in the reverse lookup table.</summary>
	public enum LxOnOff
	{
		Off = 0,
		On = 1
	}
}
