namespace Renvolia.Injection
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Service that the startup manager starts with the application, and stops with it, in reverse order</summary>
	internal interface IStartableService
	{
		bool IsStarted { get; }

		Task StartAsync(IServiceProvider provider, CancellationToken ct);

		Task StopAsync(IServiceProvider provider, CancellationToken ct);

		/// <summary>Called once every startable service has started</summary>
		void NotifyApplicationReady(IServiceProvider provider);

		/// <summary>Called before the startable services are stopped</summary>
		void NotifyApplicationShutdown(IServiceProvider provider);
	}

	/// <summary>Startable state of the service <typeparamref name="TService"/>, registered under this type (see <see cref="ServiceCollectionExtensions"/>)</summary>
	internal interface IStartableService<TService> : IStartableService
	{
	}

}
