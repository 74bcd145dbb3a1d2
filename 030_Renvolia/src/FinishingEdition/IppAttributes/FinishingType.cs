
/*
 * Two-member enum: InputTray is 0 and Unknown is 1.
 */
namespace Renvolia.FinishingEdition.IppAttributes
{
	public enum FinishingType
	{
		InputTray,
		Unknown
	}
}
