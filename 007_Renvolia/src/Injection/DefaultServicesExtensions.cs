/*
 * Registers two default services, each only if its type is not yet present: the system clock as
 * IClock, and a text ILogProvider.
 */
namespace Renvolia.Injection
{
	using System;
	using Renvolia.Diagnostics.Logging;
	using NodaTime;
	using System.IO;

	public static class DefaultServicesExtensions
	{
		public static IServiceCollection AddNodaTime(this IServiceCollection services)
		{
			return services.TryAddSingleton<IClock>(SystemClock.Instance);
		}

		public static IServiceCollection AddTextLogProvider(this IServiceCollection services, TextWriter output, LogLevel level)
		{
			// The clock is resolved through the provider when the log provider is created, and
			// falls back to the system clock if that resolution yields null.
			return services.TryAddSingleton<ILogProvider>((IServiceProvider sp) => new TextLogProvider(output, level, sp.Resolve<IClock>() ?? SystemClock.Instance));
		}

	}

}
