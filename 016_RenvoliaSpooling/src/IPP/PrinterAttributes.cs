/*
 * Attribute groups that can be selected; zero, the default, selects All.
 */
namespace Renvolia.Spooling.IPP
{
	public enum PrinterAttributes
	{
		JobTemplate = 0x01,
		PrinterDescription = 0x02,
		All = 0x00
	}
}
