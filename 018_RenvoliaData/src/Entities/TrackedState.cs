/*
 * Lists the change-tracking states an entity can report; Unchanged is zero.
 */
namespace Renvolia.Data.Entities
{

	public enum TrackedState
	{
		Unchanged = 0,
		UnknownState = 1,
		New = 2,
		Modified = 3,
		ModifiedLocally = 4,
		Deleted = 5,
		Dead = 6
	}
}
