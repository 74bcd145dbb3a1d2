namespace Renvolia.Injection
{
	using System;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Service provider that reports every use of the underlying injection container</summary>
	public sealed class ObservedServiceProvider : IServiceProvider, INamedServiceProvider
	{

		/// <summary>Inner provider that actually resolves the requested services</summary>
		public IServiceProvider Provider { get; }

		/// <summary>Handler that will be invoked for every request to this service provider</summary>
		private Action<Type, string> Handler { get; }

		/// <summary>
		/// Both arguments are required; passing null to either one throws.
		/// </summary>
		public ObservedServiceProvider(IServiceProvider provider, Action<Type, string> handler)
		{
			Contract.NotNull(provider, nameof(provider));
			Contract.NotNull(handler, nameof(handler));

			this.Provider = provider;
			this.Handler = handler;
		}

		public object GetService(Type serviceType)
		{
			// The handler runs before resolution, so it also sees lookups that return null or
			// throw.
			this.Handler(serviceType, null);
			return this.Provider.GetService(serviceType);
		}

		public object GetService(Type serviceType, string name)
		{ 
			var p = this.Provider as INamedServiceProvider;
			// Named lookups throw before the handler runs when the inner provider cannot resolve
			// by name, so they are not reported.
			if (p == null) throw FailNamedServicesNotSupported();

			this.Handler(serviceType, name);

			return p.GetService(serviceType, name);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailNamedServicesNotSupported()
		{
			return new NotSupportedException("This ServiceProvider does not support named services");
		}
	}
}
