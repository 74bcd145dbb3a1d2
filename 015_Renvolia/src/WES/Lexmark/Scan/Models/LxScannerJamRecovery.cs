namespace Renvolia.WES.Lexmark.Scan.Models
{
	/// <summary>Values of the LxScannerJamRecovery scan setting, keyed by their int codes in the reverse lookup table.</summary>
	public enum LxScannerJamRecovery
	{
	}
}
