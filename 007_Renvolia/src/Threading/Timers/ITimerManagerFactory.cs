namespace Renvolia.Threading.Timers
{
	using NodaTime;

	/// <summary>Factory for <see cref="TimerManager"/> instances</summary>
	public interface ITimerManagerFactory
	{

		/// <summary>Creates the default instance of a Timer Manager, that uses <see cref="GlobalClock.FastTicks"/> as default time source, and with background thread for processing timers</summary>
		TimerManager CreateTimerManager(IClock clock, string label);

	}

}
