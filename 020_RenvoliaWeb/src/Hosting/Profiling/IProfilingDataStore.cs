namespace Renvolia.Web.Hosting.Profiling
{
	using System.Linq;

	/// <summary>Storage of the profiling reports of completed requests</summary>
	public interface IProfilingDataStore
	{
		/// <summary>Stores the report of a session</summary>
		void Store(string id, ProfilingReport report);

		/// <summary>Report of a session, or null if it is not (or no longer) stored</summary>
		ProfilingReport Retrieve(string id);

		IQueryable<ProfilingReport> Reports { get; }
	}

}
