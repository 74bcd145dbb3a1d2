/*
 * Runs a registered factory delegate to produce a service. LambdaCallSite first serves through a
 * small adapter Handler that invokes the delegate. Optimize later replaces that Handler once with
 * one compiled by ServiceProvider.CompileExpression from ToExpression. ToExpression calls the
 * delegate's method directly on its target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using Renvolia.Serialization;

namespace Renvolia.Injection.Services
{

	[DebuggerDisplay("{Descriptor." + nameof(ServiceDescriptor.ServiceType) + ".Name}")]
	internal sealed class FactoryService : IService
	{
		public FactoryService(ServiceDescriptor descriptor)
		{
			this.Descriptor = descriptor;
		}

		#region IService...

		string? IService.Name => this.Descriptor.Name;

		Type IService.ServiceType => this.Descriptor.ServiceType;

		ServiceLifetime IService.Lifetime => this.Descriptor.Lifetime;

		public ServiceDescriptor Descriptor { get; }

		public IServiceCallSite CreateCallSite(ServiceProvider provider, ISet<Type> callChain)
		{
			return new LambdaCallSite(this.Descriptor.ServiceType, this.Descriptor.InstanceFactory!);
		}

		[DebuggerDisplay("[{" + nameof(Type) + ".Name}]")]
		private sealed class LambdaCallSite : IServiceCallSite
		{

			private System.Delegate Factory { get; }

			private Type Type { get; }

			public LambdaCallSite(Type type, Delegate factory)
			{
				this.Factory = factory;
				this.Type = type;

				// The generic argument count gives the delegate's shape: Func<object> has one and
				// Func<IServiceProvider, object> has two. Three or more means extra inputs, which
				// are rejected.
				var args = this.Factory.GetType().GetGenericArguments();
				if (args.Length > 2)
				{
					throw new NotSupportedException($"Delegates with more than 1 input arguments are not supported for type {TypeHelper.GetFriendlyName(type)} !");
				}

				if (args.Length == 1)
				{
					this.Handler = MakeSimpleHandler((Func<object>) factory);
				}
				else
				{
					// Every count other than one lands here. A delegate not convertible to
					// Func<IServiceProvider, object> makes this cast throw InvalidCastException.
					this.Handler = MakeSimpleHandler((Func<IServiceProvider, object>) factory);
				}
			}

			private static Func<ServiceProvider, object> MakeSimpleHandler(Func<object> factory)
			{
				return (ServiceProvider _) => factory();
			}

			private static Func<ServiceProvider, object> MakeSimpleHandler(Func<System.IServiceProvider, object> factory)
			{
				return (ServiceProvider provider) => factory(provider!);
			}

			public Func<ServiceProvider, object?> Handler { get; private set; }

			private volatile bool m_compiled;

			public void Optimize()
			{
				if (m_compiled) return;
				// The flag is set before compiling, so later calls return at once. The adapter
				// Handler keeps serving until the compiled one is assigned.
				m_compiled = true;
				this.Handler = ServiceProvider.CompileExpression(this.Type, this);
			}

			public Expression ToExpression(Expression builder)
			{
				// One generic argument means Func<object>, so the method is called with no
				// arguments. A static method has no Target, hence the null instance expression.
				if (this.Factory.GetType().GenericTypeArguments.Length == 1)
				{
					return Expression.Call(
						this.Factory.Target != null ? Expression.Constant(this.Factory.Target) : null,
						this.Factory.Method);
				}

				// Otherwise the builder expression is passed as the single argument, standing for
				// the provider the factory receives.
				return Expression.Call(
					this.Factory.Target != null ? Expression.Constant(this.Factory.Target) : null,
					this.Factory.Method,
					builder);
			}
		}

		#endregion

	}

}
