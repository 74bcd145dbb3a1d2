namespace Renvolia.WES.Web.Models
{
	/// <summary>How the billing codes page shows the codes: flat, full or as a hierarchy, or an error</summary>
	public enum BillingCodesViewType
	{
		Error,
		Flat,
		Full,
		Hierarchical,
	}
}
