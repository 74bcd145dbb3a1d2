namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Toshiba.Custom
{
	/// <summary>Function of a Toshiba page counter, in the order of the device's page counter columns</summary>
	public enum ToshibaFunctionMode
	{
		Print,
		Copy,
		FaxSend,
		FaxReceive,
		FaxPrint,
		Scan,
		CopyScan,
		FaxScan,
		ListPrint,
	}
}
