namespace Renvolia.Injection
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Module of an application, that exports services to the modules that import it, and starts and stops with the <see cref="ApplicationHost"/></summary>
	public interface IServiceModule
	{
		/// <summary>Unique name of the module</summary>
		string Name { get; }

		/// <summary>Names of the modules whose exports this module needs</summary>
		IReadOnlyList<string> Imports { get; }

		/// <summary>Adds the services exported by this module</summary>
		/// <param name="env">Services exported by the modules initialized before this one</param>
		/// <param name="app">Collection that receives the exports of this module</param>
		/// <param name="ct">Cancellation</param>
		void Configure(IServiceProvider env, ServiceCollection app, CancellationToken ct);

		Task StartAsync(IServiceProvider env, CancellationToken ct);

		Task StopAsync(IServiceProvider env, CancellationToken ct);
	}

}
