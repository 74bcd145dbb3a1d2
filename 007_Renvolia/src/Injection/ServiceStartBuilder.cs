/*
 * Fluent wrapper that fills in the lifecycle callbacks of a StartableService; each method stores
 * one delegate on it and returns the same builder so calls can be chained.
 */
namespace Renvolia.Injection
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	public sealed class ServiceStartBuilder<TService>
	{
		private StartableService<TService> Startable { get; }

		internal ServiceStartBuilder(StartableService<TService> startable)
		{
			this.Startable = startable;
		}

		public ServiceStartBuilder<TService> OnStart(Action<TService> callback)
		{
			this.Startable.OnServiceStart = callback;
			return this;
		}

		/// <summary>
		/// Both OnStart overloads write the same property, so whichever is called last wins; the
		/// start logic then tells them apart by delegate type.
		/// </summary>
		public ServiceStartBuilder<TService> OnStart(Func<TService, CancellationToken, Task> callback)
		{
			this.Startable.OnServiceStart = callback;
			return this;
		}

		public ServiceStartBuilder<TService> OnStop(Action<TService> callback)
		{
			this.Startable.OnServiceStop = callback;
			return this;
		}

		/// <summary>
		/// As with OnStart, a later OnStop replaces the earlier one, sync or async.
		/// </summary>
		public ServiceStartBuilder<TService> OnStop(Func<TService, CancellationToken, Task> callback)
		{
			this.Startable.OnServiceStop = callback;
			return this;
		}

		public ServiceStartBuilder<TService> OnApplicationReady(Action<TService, IServiceProvider> callback)
		{
			this.Startable.OnApplicationReady = callback;
			return this;
		}

		public ServiceStartBuilder<TService> OnApplicationShutdown(Action<TService, IServiceProvider> callback)
		{
			this.Startable.OnApplicationShutdown = callback;
			return this;
		}

	}

}
