namespace Renvolia.Injection
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Creates objects with their dependencies, and starts or stops the services that ask for it</summary>
	public interface IServiceActivator
	{
		/// <summary>New instance of <paramref name="instanceType"/>, built from its constructor with the registered services</summary>
		object CreateObject(Type instanceType);

		void ActivateObject(IRequireActivation instance);

		Task ActivateObjectAsync(IRequireAsyncActivation instance, CancellationToken ct);

		void ShutdownObject(IRequireActivation instance);

		Task ShutdownObjectAsync(IRequireAsyncActivation instance, CancellationToken ct);
	}

}
