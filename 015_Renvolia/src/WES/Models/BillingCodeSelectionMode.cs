namespace Renvolia.WES.Models
{
	/// <summary>How a user gives a billing code</summary>
	public enum BillingCodeSelectionMode
	{
		None,
		FullList,
		FilteredList,
		FreeText,
	}
}
