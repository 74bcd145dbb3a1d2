namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Counters of the device, named in a counter request</summary>
	public enum CounterNameTypes
	{
	}
}
