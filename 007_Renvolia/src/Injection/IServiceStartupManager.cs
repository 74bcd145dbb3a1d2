namespace Renvolia.Injection
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Starts the startable services of the application, and stops them in reverse order</summary>
	public interface IServiceStartupManager
	{
		Task StartAllAsync(CancellationToken ct);

		Task StopAllAsync(CancellationToken ct);
	}

}
