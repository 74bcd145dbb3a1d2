namespace Renvolia.Printing.Ipp
{
	/// <summary>Values of "printer-state" (RFC 8011, section 5.4.11)</summary>
	public enum IppPrinterState
	{
		Idle = 3,
		Processing = 4,
		Stopped = 5,
	}
}
