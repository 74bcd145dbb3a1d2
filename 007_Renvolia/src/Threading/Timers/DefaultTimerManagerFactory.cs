namespace Renvolia.Threading.Timers
{
	using System;
	using System.Collections.Generic;
	using NodaTime;

	/// <summary>Default instance of a Timer Manager factory</summary>
	public sealed class DefaultTimerManagerFactory : ITimerManagerFactory
	{

		public DefaultTimerManagerFactory() {}

		public static DefaultTimerManagerFactory Instance { get; } = new();

		/// <summary>Creates the default instance of a Timer Manager, that uses <see cref="GlobalClock.FastTicks"/> as default time source, and with background thread for processing timers</summary>
		public TimerManager CreateTimerManager(IClock clock, string label)
		{
			// A null clock is passed as null rather than wrapped.
			return new TimerManager(clock is not null ? TimerManager.WrapClock(clock) : null, label);
		}

		/// <summary>Lookup, by name, or create a new instance of a shared timer manager</summary>
		/// <param name="name">Name of the shared manager</param>
		/// <returns>Instance of the associated timer manager</returns>
		/// <remarks>This method is intended for shared managers that will run in perpetuity. Private usages should use dependency injection or be started manually in a background task.</remarks>
		public TimerManager GetTimerManager(string? name = null)
		{
			// A null name returns TimerManager.Default, which is never stored in Managers.
			if (name is null)
			{
				return TimerManager.Default;
			}

			// Lookup, creation and Start all happen under one lock, so concurrent callers asking
			// for the same name get a single started manager. Names compare ordinally, so matching
			// is case-sensitive. Entries are never removed.
			lock (Managers)
			{
				if (!Managers.TryGetValue(name, out var manager))
				{
					manager = new TimerManager(clock: null, label: name);
					manager.Start();
					Managers[name] = manager;
				}
				return manager;
			}
		}

		private Dictionary<string, TimerManager> Managers { get; } = new(StringComparer.Ordinal);
	}

}
