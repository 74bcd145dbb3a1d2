/*
 * Opens child scopes by building a new ServiceProvider from the one the factory was given and
 * wrapping it in a ServiceScope, whose Dispose disposes that child provider. The factory also acts
 * as an unnamed IServiceScopeFactory service, and its call site hands back this same factory
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Renvolia.Injection.Services;

namespace Renvolia.Injection
{

	internal sealed class ServiceScope : IServiceScope
	{

		public ServiceScope(ServiceProvider provider)
		{
			this.Provider = provider;
		}

		private ServiceProvider Provider { get; }

		public IServiceProvider ServiceProvider
		{
			get { return this.Provider; }
		}

		public void Dispose()
		{
			this.Provider.Dispose();
		}

	}

	internal sealed class ServiceScopeFactory : IServiceScopeFactory, Renvolia.Injection.Services.IService
	{

		public ServiceScopeFactory(ServiceProvider provider)
		{
			this.Provider = provider;
		}

		private ServiceProvider Provider { get; }

		public IServiceScope CreateScope()
		{
			// Each call builds a separate provider, and the returned scope owns it and disposes
			// it.
			return new ServiceScope(new ServiceProvider(this.Provider));
		}

		#region IService...

		string? Renvolia.Injection.Services.IService.Name => null;

		System.Type Renvolia.Injection.Services.IService.ServiceType => typeof(IServiceScopeFactory);

		ServiceLifetime Renvolia.Injection.Services.IService.Lifetime => ServiceLifetime.Transient;

		IServiceCallSite Renvolia.Injection.Services.IService.CreateCallSite(ServiceProvider provider, ISet<System.Type> callChain)
		{
			return new ServiceScopeCallSite(this);
		}

		private sealed class ServiceScopeCallSite : Renvolia.Injection.Services.IServiceCallSite
		{

			public ServiceScopeCallSite(ServiceScopeFactory factory)
			{
				Handler = (_) => factory;
			}
			Expression Renvolia.Injection.Services.IServiceCallSite.ToExpression(Expression builder)
			{
				// Passing null! works because the lambda set up in the constructor ignores its
				// argument. The factory is therefore embedded as a constant typed as
				// IServiceScopeFactory.
				return Expression.Constant(Handler(null!), typeof(IServiceScopeFactory));
			}

			public System.Func<ServiceProvider, object?> Handler { get; }
			public void Optimize()
			{ }
		}

		#endregion

	}

}
