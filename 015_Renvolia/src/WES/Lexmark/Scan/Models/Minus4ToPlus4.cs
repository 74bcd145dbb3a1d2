namespace Renvolia.WES.Lexmark.Scan.Models
{
	/// <summary>Values of the Minus4ToPlus4 scan setting, keyed by their int codes in the reverse lookup table.</summary>
	public enum Minus4ToPlus4
	{
		Minus4 = -4,
		Minus3 = -3,
		Minus2 = -2,
		Minus1 = -1,
		Zero = 0,
		Plus1 = 1,
		Plus2 = 2,
		Plus3 = 3,
		Plus4 = 4
	}
}
