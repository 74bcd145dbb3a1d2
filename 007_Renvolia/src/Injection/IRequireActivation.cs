namespace Renvolia.Injection
{
	using System;

	/// <summary>Service that must be started once created, and stopped before it is released (see <see cref="IServiceActivator"/>)</summary>
	public interface IRequireActivation
	{
		void Startup(IServiceProvider provider);

		void Shutdown(IServiceProvider provider);
	}

}
