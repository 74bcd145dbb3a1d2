namespace Renvolia.Watchdoc.Simulation
{

	/// <summary>
	/// The comments list the name parts in order, with any middle names following the first name.
	/// </summary>
	public enum NameOrdering
	{
		// Firs [Middle[s]] Last
		FirstLast = 0,
		// Last Firs [Middle[s]]
		LastFirst = 1,

		// Last, Firs [Middle[s]]
		LastCommaFirst = 2,
	}
}
