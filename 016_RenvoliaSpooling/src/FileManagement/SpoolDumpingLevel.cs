/*
 * Ranks how many spools get dumped, from None to All; the plural names are aliases.
 */
namespace Renvolia.Spooling.FileManagement
{
	public enum SpoolDumpingLevel
	{
		None = 0,
		Error = 1,
		Edited = 2,
		All = 3,
		Errors = Error,
		Successes = Edited,
		Everything = All,
	}

}
