namespace Renvolia.WES.Models
{
	/// <summary>Order of the users of the gallery</summary>
	public enum WesGalleryUserListSorting
	{
		Smart,
		LastConnection,
		Frequency,
	}
}
