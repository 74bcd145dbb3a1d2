namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Print counters of the device, named in a print count request</summary>
	public enum PrinterCounterNameTypes
	{
	}
}
