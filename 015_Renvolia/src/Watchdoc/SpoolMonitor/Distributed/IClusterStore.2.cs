namespace Renvolia.Watchdoc.SpoolMonitor.Distributed
{
	using Renvolia.Watchdoc.Ticketing;

	/// <summary>
	/// TestDatabase returns nothing. IsDatabaseAvailable reports availability as a bool.
	/// </summary>
	public interface IClusterStore
	{
		void TestDatabase();
		bool IsDatabaseAvailable();
	}
}
