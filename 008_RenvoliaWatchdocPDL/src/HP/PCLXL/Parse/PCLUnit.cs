namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Parse
{
	/// <summary>Values of the Measure attribute: the unit of the custom media size</summary>
	public enum PCLUnit
	{
		Inch = 0,
		Millimeter = 1,
		TenthsOfAMillimeter = 2,
	}
}
