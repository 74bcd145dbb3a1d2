namespace Renvolia.Web.Hosting.Profiling
{
	using System;

	/// <summary>Records the performance steps of a web request</summary>
	public interface IProfiler
	{
		/// <summary>True while a session is started and not yet stopped</summary>
		bool Enabled { get; }

		/// <summary>Session of the request, or null if profiling was not started</summary>
		ProfilingSession Session { get; }

		/// <summary>Step in progress, or null</summary>
		ProfilingStep Current { get; }

		/// <summary>Starts profiling (if not already started), and returns the session, or null if profiling has already stopped</summary>
		ProfilingSession Start();

		/// <summary>Stops profiling; the session is thrown away if <paramref name="allowDiscard"/> is true, else it is closed and its report is stored</summary>
		void Stop(bool allowDiscard = false);

		/// <summary>Begins a step that ends when the returned value is disposed (null if not profiling)</summary>
		IDisposable Step(string label, ProfiledAction kind = ProfiledAction.Info, object data = null);
	}

}
