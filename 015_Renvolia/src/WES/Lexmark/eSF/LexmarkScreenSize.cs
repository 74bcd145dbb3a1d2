namespace Renvolia.WES.Lexmark.eSF
{
	/// <summary>Screen size of a Lexmark device, guessed from its family id.</summary>
	public enum LexmarkScreenSize
	{
		Unknown,
		Small,
		Large
	}
}
