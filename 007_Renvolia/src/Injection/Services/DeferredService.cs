/*
 * Turns a deferred registration into a call site. The descriptor's InstanceSingleton is cast to
 * Deferred, and resolution asks that box for its instance with required set to true. The Handler
 * delegate and the expression form both call the box at resolution time, not when the call site is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;

namespace Renvolia.Injection.Services
{

	[DebuggerDisplay("{Descriptor." + nameof(ServiceDescriptor.ServiceType) + ".Name}")]
	internal sealed class DeferredService : IService
	{

		public DeferredService(ServiceDescriptor descriptor)
		{
			this.Descriptor = descriptor;
		}

		#region IService...

		string? IService.Name => this.Descriptor.Name;

		Type IService.ServiceType => this.Descriptor.ServiceType;

		ServiceLifetime IService.Lifetime => this.Descriptor.Lifetime;

		public ServiceDescriptor Descriptor { get; }

		public IServiceCallSite? CreateCallSite(ServiceProvider provider, ISet<Type> callChain)
		{
			// An explicit cast: a singleton that is not a Deferred makes this throw
			// InvalidCastException when the call site is built.
			return new DeferredCallSite(this.Descriptor.ServiceType, (Deferred) this.Descriptor.InstanceSingleton!);
		}

		[DebuggerDisplay("[{" + nameof(Type) + ".Name}]")]
		private sealed class DeferredCallSite : IServiceCallSite
		{

			private Deferred Box { get; }

			private Type Type { get; }

			public DeferredCallSite(Type type, Deferred box)
			{
				this.Type = type;
				this.Box = box;
				this.Handler = (ServiceProvider provider) => box.GetInstance(required: true);
			}

			Expression IServiceCallSite.ToExpression(Expression builder)
			{
				// Expression.Constant<Deferred>(...) => cast to a <TService> because Deferred is internal !
				return Expression.Call(Expression.Constant(this.Box, this.Type), nameof(Deferred<object>.GetInstance), Type.EmptyTypes, Expression.Constant(true));
			}

			public Func<ServiceProvider, object?> Handler { get; }

			public void Optimize()
			{ }
		}

		#endregion

	}

}
