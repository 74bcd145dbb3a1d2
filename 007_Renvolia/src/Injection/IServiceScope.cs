namespace Renvolia.Injection
{
	using System;

	/// <summary>Scope of the scoped services; disposing it releases them</summary>
	public interface IServiceScope : IDisposable
	{
		/// <summary>Provider that resolves the services of this scope</summary>
		IServiceProvider ServiceProvider { get; }
	}

}
