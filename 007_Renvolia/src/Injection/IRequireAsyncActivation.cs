namespace Renvolia.Injection
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Service that must be started asynchronously once created, and stopped before it is released (see <see cref="IServiceActivator"/>)</summary>
	public interface IRequireAsyncActivation
	{
		Task StartupAsync(IServiceProvider provider, CancellationToken ct);

		Task ShutdownAsync(IServiceProvider provider, CancellationToken ct);
	}

}
