/*
 * Registers the shared timer manager and its factory as singleton services on a service
 * collection.
 */
namespace Renvolia.Threading.Timers
{
	using Renvolia.Injection;

	/// <summary>Extension methods that register the timer manager services</summary>
	public static class TimerManagerProviderExtensions
	{

		public static IServiceCollection AddTimerManager(this IServiceCollection services)
		{
			// The TimerManager singleton is resolved through a delegate that returns the existing
			// TimerManager.Default instead of constructing a new manager.
			return services
				.TryAddSingleton<TimerManager>(() => TimerManager.Default)
				.TryAddSingleton<ITimerManagerFactory, DefaultTimerManagerFactory>();
		}

	}
}
