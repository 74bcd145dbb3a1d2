namespace Renvolia.Injection
{
	using System;

	/// <summary>Service provider that also resolves services registered under a name</summary>
	public interface INamedServiceProvider
	{
		/// <summary>Returns the service of type <paramref name="serviceType"/> registered under <paramref name="name"/> (null for the unnamed one), or null</summary>
		object GetService(Type serviceType, string name);
	}

}
