using System;
using System.Collections.Generic;

namespace Renvolia.Injection.Services
{

	/// <summary>Registration of a service in a <see cref="ServiceProvider"/>, that builds the call site resolving it</summary>
	internal interface IService
	{
		string? Name { get; }

		Type ServiceType { get; }

		ServiceLifetime Lifetime { get; }

		/// <summary>Returns the call site that produces the service, or null if it cannot be built; <paramref name="callChain"/> holds the types being resolved, to find cycles</summary>
		IServiceCallSite? CreateCallSite(ServiceProvider provider, ISet<Type> callChain);
	}

}
